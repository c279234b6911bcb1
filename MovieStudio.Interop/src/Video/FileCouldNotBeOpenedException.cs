/*
 * Reports a media file that could not be opened, and appends the file's URI and media info text
 * for logging to the exception message.
 */
using System;
using MovieStudio.Interop.MediaInfo;
using Peru;

namespace MovieStudio.Interop.Video
{
    public class FileCouldNotBeOpenedException : Exception
    {
        string  m_sMediaInfoOutput = null;
        string  m_sUri             = null;

        public FileCouldNotBeOpenedException(string sMessage, Peru.Uri uri)
        :   base(sMessage)
        {
            // Failures while gathering these diagnostics are swallowed, so the fields that were
            // not filled stay null.
            try
            {
                m_sUri = uri.ToString();
                m_sMediaInfoOutput = MediaInfoFetcher.FetchMediaInfoForLogging(uri);
            }
            catch(Exception)
            {

            }
        }

        public override
        string
        Message
            => base.Message + "\nuri: " + m_sUri + "\n\nsMediainfo:\n"+ m_sMediaInfoOutput;
    }
}
