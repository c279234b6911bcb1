/*
 * Builds an exception for a media file that failed to open, capturing the URI text and a media
 * info dump at construction and appending both to Message.
 */
namespace MovieStudio.Interop.Video
{
    using System;
    using Amf2_Mediainfo.Interop;

    using Peru;

    public class FileCouldNotBeOpenedException : Exception
    {
        private string m_sMediaInfoOutput;
        private string m_sUri;
        public FileCouldNotBeOpenedException(string sMessage, Peru.Uri uri) : base(sMessage)
        {
            // Any failure here is swallowed; a field set before the failure keeps its value, the
            // other stays null and prints as empty text.
            try
            {
                m_sUri = uri.ToString();
                m_sMediaInfoOutput = MediaInfoFetcher.FetchMediaInfoForLogging(uri);
            }
            catch (Exception)
            {
                // cannot do anything here, mediainfo.dll is missing?!
            }
        }

        public override string Message
        {
            get
            {
                return base.Message + "\nuri: " + m_sUri + "\n\nsMediainfo:\n" + m_sMediaInfoOutput;
            }
        }
    }
}
