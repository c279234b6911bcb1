/*
 * Keeps preview data for media files as files in the application's video cache folder, one file
 * per source and kind. The file name is an MD5 hash of the source's size, URI, modified time and,
 * for short-term frames, a snapped timestamp, followed by a kind extension. A changed source file
 * therefore gets a new name and its old entries are simply no longer found. Items are written and
 * read with BinaryFormatter, and read and write failures are logged and then treated as a cache
 * miss. One lazily created instance is shared, and its public methods are synchronized on it, so
 * calls never overlap.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using System.Windows;
using Common.Logging.Classes;
using Common.Logging.Interfaces;

namespace MovieStudio.Classes
{
    internal class VideoPreviewItemCache
    {
        private static object m_instanceLock = new Object();
        private static VideoPreviewItemCache m_instance;
        static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        public static VideoPreviewItemCache Instance
        {
            get {
                lock (m_instanceLock)
                {
                    // The instance is created on first use, inside the static lock, so two threads
                    // asking at once still get the same object.
                    if (m_instance == null)
                        m_instance = new VideoPreviewItemCache();
                    return m_instance;
                }
             }
        }
        private VideoPreviewItemCache()
        {

        }
        /// <summary>
        /// Clear cache directory from all video preview cache items
        /// </summary>
        /// 
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CleanupCache()
        {
            // A maximum age of 0 makes every matching cache file eligible for deletion, whatever
            // its age.
            cleanupCacheInt(0);
        }
        static bool shouldItemBeDeleted(long nMaxAge, Peru.FileObjectCursor cursor)
        {
            // Age is the current TimeMicros minus the file's modified time, both in microseconds,
            // and an item is deleted only when strictly older than nMaxAge.
            if (nMaxAge != 0)
            {

                long fileModifiedMicros = cursor.GetModifiedTimeMicros();
                long elapsedMicros = Peru.TimeManager.TimeMicros - fileModifiedMicros;
                return elapsedMicros > nMaxAge;
            }
            return true;
        }
        static void cleanupCacheInt(long nMaxAge)
        {
            // Walks the entries of the cache base folder and acts only on files; if no cursor can
            // be created, nothing is deleted.
            using (var cursor = Peru.FileSystemManager.CreateFolderContentsCursor(((App)Application.Current).VideoCacheBaseUri, null))
            {
                if (cursor != null)
                {
                    while (cursor.Next())
                    {
                        // Runs a full garbage collection and waits for finalizers before each
                        // entry is examined.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        if (cursor.IsFile())
                        {
                            Peru.Uri uri = cursor.GetURI();
                            // Full video and audio items are checked against the age limit, but
                            // short-term frames and error entries further down are deleted on
                            // every cleanup, whatever their age.
                            if (uri.FileExtension.ToLower().Equals(GlobalDefines.VideoCacheFileExtension) && shouldItemBeDeleted(nMaxAge, cursor))
                            {
                                Peru.System.DeleteFile(uri);
                            }
                            else if (uri.FileExtension.ToLower().Equals(GlobalDefines.AudioCacheFileExtension) && shouldItemBeDeleted(nMaxAge, cursor))
                            {
                                Peru.System.DeleteFile(uri);
                            }
                            else if (uri.FileExtension.ToLower().Equals(GlobalDefines.VideoShortCacheFileExtension))
                            {
                                Peru.System.DeleteFile(uri);
                            }
                            else if (uri.FileExtension.ToLower().Equals(GlobalDefines.VideoCacheFileExtensionErr))
                            {
                                Peru.System.DeleteFile(uri);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Clear old items from cache directory
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CleanupCacheOldItems()
        {

            // Despite its name the value is in microseconds, to match TimeMicros; for example, an
            // age limit of 1 day gives 1 × 24 × 60 × 60 × 1000 × 1000 = 86,400,000,000.
            double maxItemAgeMs = GlobalDefines.MaxVideoFileCacheAgeDays * 24 /*hours/day*/ * 60 /*minutes/hour*/ * 60 /*secs/min*/ * 1000 /*ms/sec*/ * 1000 /*us/ms*/; ;
             
            cleanupCacheInt((long)maxItemAgeMs);
 
        }
        /// <summary>
        /// Get cache file uri for a given source URI with the timestamp snapped to the given delta
        /// </summary>
        Peru.Uri getSnappedCacheFileUri(Peru.Uri sourceURI, double fTimestamp, int nSnapDelta, string sExtension)
        {
            // Timestamps that snap to the same value produce the same hash, so nearby frames share
            // one cache file.
            return getCacheFileUri(sourceURI, utils.getSnappedTime(fTimestamp, nSnapDelta), sExtension);
        }
        /// <summary>
        /// Get cache file name including full path for a given source URI
        /// </summary>
        /// <param name="sourceURI">URI of the video file</param>
        /// <returns>The cache URI</returns>
        Peru.Uri getCacheFileUri(Peru.Uri sourceURI, double fTimestamp, string sExtension)
        {
            //GetFileSize
            long lFileSize = Peru.System.GetFileSize(sourceURI);
            // With no running application there is no cache folder to point into, so an empty URI
            // is returned.
            if (Application.Current == null)
                return new Peru.Uri();
            Peru.Uri cacheBaseUri = ((App)Application.Current).VideoCacheBaseUri;
            string sMd5Hash = string.Empty;
            using (var ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms))
                {
                    // The hash input is the file size, the URI text, the modified time when a file
                    // object is available, and the timestamp when one is given; a change to any of
                    // them changes the name.
                    bw.Write(lFileSize);
                    bw.Write(sourceURI.ToString());
                    using (var fileObject = Peru.FileSystemManager.GetFileObject(sourceURI))
                    {
                        if (fileObject != null)
                            bw.Write(fileObject.GetModifiedTimeMicros());
                        if (fTimestamp >= 0)
                        {
                            // The timestamp is stored as a whole number of thousandths, so 2.5 is
                            // written as 2500, and a negative value such as -1 leaves it out
                            // entirely.
                            long lTimeStamp = (long)(fTimestamp * 1000d);
                            bw.Write(lTimeStamp);
                        }
                        var md5 = System.Security.Cryptography.MD5.Create();
                        // The stream is rewound because after the writes its position is at the
                        // end, and ComputeHash reads from the current position onward.
                        ms.Seek(0, SeekOrigin.Begin);
                        var hash = md5.ComputeHash(ms);
                        // The 16 hash bytes become 32 lowercase hex characters, and the extension
                        // appended below marks the kind of entry.
                        sMd5Hash = BitConverter.ToString(hash).Replace("-", "").ToLower();
                    }
                }
            }
            sMd5Hash += sExtension;
            return new Peru.Uri(cacheBaseUri, new Peru.Uri(sMd5Hash));
        }
        /// <summary>
        /// write item to cache file
        /// </summary>
        void writeCacheFile(string sCacheFile, Object cacheItem)
        {
            try
            {
                // FileMode.Create overwrites any existing entry with the same name.
                using (Stream stream = new FileStream(sCacheFile, FileMode.Create))
                {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    bFormatter.Serialize(stream, cacheItem);
                    stream.Close();
                }
            }
            catch (Exception e)
            {
                // Failures are only logged, so callers cannot tell whether the item reached disk.
                log.Exception(e);
            }
        }
        /// <summary>
        /// Cache data item
        /// </summary>
        /// <param name="item">video data</param>
        /// <param name="bError">true: status is error, false: success</param>
        /// 
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CacheItem(Classes.AccordionItems.VideoPreviewItem item, bool bError)
        {
            string sCacheFile = string.Empty;
            // Failed and successful previews use different extensions, so an error entry can be
            // found again yet is removed by every cleanup.
            if( bError )
                sCacheFile = Peru.Pathes.UriToNativePath(getCacheFileUri(item.Uri, -1, GlobalDefines.VideoCacheFileExtensionErr));
            else
                sCacheFile = Peru.Pathes.UriToNativePath(getCacheFileUri(item.Uri, -1, GlobalDefines.VideoCacheFileExtension));
            writeCacheFile(sCacheFile, item);
        }
        /// <summary>
        /// Cache audio item 
        /// </summary>
        /// <param name="item">cache audio item</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CacheItem(Classes.AccordionItems.AudioPreviewItem item)
        {
            string sCacheFile = Peru.Pathes.UriToNativePath(getCacheFileUri(item.Uri, -1, GlobalDefines.AudioCacheFileExtension));
            writeCacheFile(sCacheFile, item);
        }
        /// <summary>
        /// Cache a short term bitmap on given uri and timestamp. This is used as a helper
        /// to create preview images on given video file URIs on given timestamps 
        /// </summary>
        /// <param name="uri">URI of video file</param>
        /// <param name="source">Decoded image</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CacheShortTermItem(Peru.Uri uri, BitmapSource source, double fTimestamp, int nSnapDelta)
        {
            // The bitmap is wrapped in a serializable type before it is written, and the reader
            // below unwraps the same type.
            var imageSerializable = new BitmapSourceSerializable(source);
            string sCacheFile = Peru.Pathes.UriToNativePath(getSnappedCacheFileUri(uri, fTimestamp, nSnapDelta, GlobalDefines.VideoShortCacheFileExtension));
            writeCacheFile(sCacheFile, imageSerializable);
        }
        /// <summary>
        /// Get a short term bitmap on given uri and timestamp. This is used as a helper
        /// to create preview images on given video file URIs on given timestamps 
        /// </summary>
        /// <param name="uri">URI of video file</param>
        /// <returns>The decoded image</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public BitmapSource GetShortTermCachedItemIntervall(Peru.Uri uri, double fStartTimestamp, double fEndTimeStamp, int nSnapDelta)
        {
            // Probes snapped timestamps from start to end in steps of nSnapDelta and returns the
            // first frame found; for start 0, end 250 and step 100 it tries 0, 100 and 200, then
            // stops at 300. The loop moves forward only when nSnapDelta is positive.
            while (fStartTimestamp <= fEndTimeStamp)
            {
                var cacheUri = getSnappedCacheFileUri(uri, fStartTimestamp, nSnapDelta, GlobalDefines.VideoShortCacheFileExtension);
                BitmapSourceSerializable item = null;
                try
                {
                    //FileExists
                    if (Peru.System.FileExists(cacheUri))
                    {
                        string sCacheFile = Peru.Pathes.UriToNativePath(cacheUri);
                        using (Stream stream = new FileStream(sCacheFile, FileMode.Open))
                        {
                            var bFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                            item = (BitmapSourceSerializable)bFormatter.Deserialize(stream);
                            stream.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    // A file that cannot be read counts as a miss, and the search goes on with the
                    // next timestamp.
                    log.Exception(e);
                }
                if (item != null)
                    return item.Source;
                fStartTimestamp += nSnapDelta;
            }
            return null;
        }

        /// <summary>
        /// Get a cached data item 
        /// </summary>
        /// <param name="uri">item uri</param>
        /// <returns>the cached item or null if no item is cached</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public Classes.AccordionItems.VideoPreviewItem GetCachedItem(Peru.Uri uri)
        {
            var cacheUri = getCacheFileUri(uri, -1, GlobalDefines.VideoCacheFileExtension);
            var cacheUriErr = getCacheFileUri(uri, -1, GlobalDefines.VideoCacheFileExtensionErr);
            Classes.AccordionItems.VideoPreviewItem item = null;
            try
            {
                //FileExists
                if (Peru.System.FileExists(cacheUri) || Peru.System.FileExists(cacheUriErr))
                {
                    string sCacheFile = string.Empty;
                    // The success entry is preferred, and the error entry is read only when no
                    // success entry exists.
                    if (Peru.System.FileExists(cacheUri))
                        sCacheFile = Peru.Pathes.UriToNativePath(cacheUri);
                    else
                        sCacheFile = Peru.Pathes.UriToNativePath(cacheUriErr);
                    using (Stream stream = new FileStream(sCacheFile, FileMode.Open))
                    {
                        var bFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                        item = (Classes.AccordionItems.VideoPreviewItem)bFormatter.Deserialize(stream);
                        stream.Close();
                        //Check if version is up to date
                        if (!string.IsNullOrWhiteSpace(item.AssemblyVersion))
                        {
                            // An item recorded with a different assembly full name is treated as
                            // stale, its success file is deleted and null is returned; an item
                            // with an empty version is accepted as it is.
                            if (!item.AssemblyVersion.Equals(System.Reflection.Assembly.GetExecutingAssembly().FullName))
                            {
                                Peru.System.DeleteFile(cacheUri);
                                return null;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Exception(e);
            }
            return item;
        }
        /// <summary>
        /// Get a cached audio item
        /// </summary>
        /// <param name="uri">item uri</param>
        /// <returns>the cached item or null if no item is cached</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public MovieStudio.Classes.AccordionItems.AudioPreviewItem GetCachedAudioItem(Peru.Uri uri)
        {
            // Audio has only one entry kind, so there is no error file to fall back on.
            var cacheUri = getCacheFileUri(uri, -1, GlobalDefines.AudioCacheFileExtension);
            Classes.AccordionItems.AudioPreviewItem item = null;
            try
            {
                //FileExists
                if (Peru.System.FileExists(cacheUri))
                {
                    string sCacheFile = Peru.Pathes.UriToNativePath(cacheUri);
                    using (Stream stream = new FileStream(sCacheFile, FileMode.Open))
                    {
                        var bFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                        item = (Classes.AccordionItems.AudioPreviewItem)bFormatter.Deserialize(stream);
                        stream.Close();
                        //Check if version is up to date
                        if (!string.IsNullOrWhiteSpace(item.AssemblyVersion))
                        {
                            // Uses the same version rule as video items: a mismatch deletes the
                            // entry and reports a miss.
                            if (!item.AssemblyVersion.Equals(System.Reflection.Assembly.GetExecutingAssembly().FullName))
                            {
                                Peru.System.DeleteFile(cacheUri);
                                return null;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Exception(e);
            }
            return item;
        }
    }
}
