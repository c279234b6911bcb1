/*
 * Creates MediaFile instances for a Peru.Uri one at a time under a static lock and loads the media
 * info library first when needed. Null, empty and folder uris return null, and so does any
 * exception during creation, which is logged.
 */
using Amf2_Mediainfo.Interop;
using Common;
using Common.Logging;
using System;
using System.Windows;
using System.Windows.Threading;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Peru;


using MovieStudio.Classes;

namespace MovieStudio.Classes
{
    using MovieStudio.Interop;
    /// <summary>
    /// manager-class for mediainfo-files. creates the mediainfo-instances
    /// one at a time.
    /// </summary>
    public static class MediaInfoManager
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        private static object _mediaFileCreatorLock = new object();

        public static MediaFile GetMediaFileInfo(Peru.Uri uri)
        {
            if ((uri == null) || uri.IsEmpty || uri.IsFolder)
                return null;

            MediaFile mediaInfoFile = null;

            // The lock serialises both the library load and the constructor across threads, so
            // concurrent callers wait in turn.
            lock (_mediaFileCreatorLock)
            {
                try
                {
                    Moviestudio.Instance.LoadMediaInfoDllIfNeeded();
                    mediaInfoFile = new MediaFile(uri, MediaFile.CheckerType.CheckType_Ironsafe_Movie);
                }
                catch (Exception E)
                {
                    //logging-output in the logwindow
                    log.Info("Error getting Mediainfo file instance for: " + uri.ToString());
                    log.Exception(E);
                    mediaInfoFile = null;
                }
            }
            return mediaInfoFile;
        }
    }
}
