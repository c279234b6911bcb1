/*
 * Builds a codec-checking MediaFile description for a URI, one at a time. It returns null for a
 * null, empty or folder URI and when loading or construction throws.
 */
using Amf2_Mediainfo.Interop;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Interop;
using System;

namespace MovieStudio.Classes
{
    public static class MediaInfoManager
    {
        static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        static object _mediaFileCreatorLock = new object();

        public static MediaFile GetMediaFileInfo(Peru.Uri uri)
        {
            if (uri == null || uri.IsEmpty || uri.IsFolder)
                return null;

            MediaFile mediaFileInfo = null;

            // One lock serializes loading the DLL and constructing MediaFile across all calling
            // threads.
            lock (_mediaFileCreatorLock)
            {
                try
                {
                    Moviestudio.Instance.LoadMediaInfoDllIfNeeded();
                    mediaFileInfo = new MediaFile(uri, MediaFile.CheckerType.GetCodec);
                }
                catch (Exception e)
                {
                    // Failures are logged at info level and the caller receives null.
                    log.Info("Error getting Mediainfo file instance for: " + uri.ToString());
                    log.Exception(e);
                    mediaFileInfo = null;
                }
            }

            return mediaFileInfo;
        }
    }
}
