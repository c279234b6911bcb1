/*
 * Persists video, audio and short-term bitmap previews as BinaryFormatter files under the
 * application's VideoCacheBaseUri and reads them back. Each file name is the lowercase hex MD5 of
 * the source file's size, URI text, modification time and optional truncated timestamps, so a
 * changed source file produces a new name and its old entries are no longer found. One lazily
 * created instance is shared, and its public methods are marked Synchronized, so calls on it run
 * one at a time. Exceptions while writing or reading are logged rather than thrown, and cleanup
 * deletes entries by extension and age.
 */
using MovieStudio.Classes.AccordionItems;
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Peru;
using System.Windows;
using System.Security.Cryptography;
using MovieStudio.Classes;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Runtime.CompilerServices;
using Uri = Peru.Uri;

namespace MovieStudio.Classes
{
    /// <summary>
    /// VideoPreviewItemCache item cache for VideoPreviewItems. Class is implemented as thread safe singleton
    /// </summary>
    class VideoPreviewItemCache
    {
		/// <summary>
		/// VideoPreviewItemCache file log instance
		/// </summary>
		private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// holds singleton instance
        /// </summary>
        private static VideoPreviewItemCache m_instance;

        /// <summary>
        /// static object for thread safe singleton initialisation
        /// </summary>
        private static object m_instanceLock = new Object();

        /// <summary>
        /// Thread safe singleton instance getter
        /// </summary>
        public static VideoPreviewItemCache Instance
        {
            // Takes the lock on every access, not only the first, so concurrent first calls still
            // create exactly one instance.
            get
            {
                lock (m_instanceLock)
                {
                    if (m_instance == null)
                    {
                        m_instance = new VideoPreviewItemCache();
                    }
                    return m_instance;
                }
            }
        }

        /// <summary>
        /// Private so that Instance is the only way to obtain the cache.
        /// </summary>
        private VideoPreviewItemCache()
        {
        }


        /// <summary>
        /// A maximum age of zero makes shouldItemBeDeleted return true for everything, so every
        /// file with one of the four cache extensions is removed.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CleanupCache()
        {
            cleanupCacheInt(0);
        }

        /// <summary>
        /// Zero means "delete regardless"; otherwise the entry is deleted when it was modified more
        /// than nMaxAge microseconds before now. Example: nMaxAge 1000000 and a file modified
        /// 1500000 microseconds ago gives age 1500000 &gt; 1000000, so it is deleted.
        /// </summary>
        private static bool shouldItemBeDeleted(long nMaxAge, FileObjectCursor cursor)
        {
            if (nMaxAge == 0)
            {
                return true;
            }

            long nModifiedTime = cursor.GetModifiedTimeMicros();
            long nAge = TimeManager.TimeMicros - nModifiedTime;
            if (nAge > nMaxAge)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Walks the cache folder: video and audio entries are deleted only when
        /// shouldItemBeDeleted agrees, while short-term and error entries are deleted on every run
        /// regardless of age. Folders and files with other extensions are left untouched.
        /// </summary>
        private static void cleanupCacheInt(long nMaxAge)
        {
            using (FileObjectCursor cursor = FileSystemManager.CreateFolderContentsCursor(((App)Application.Current).VideoCacheBaseUri, null))
            {
                // A null cursor means the folder could not be listed, and nothing is deleted.
                if (cursor != null)
                {
                    while (cursor.Next())
                    {
                        // Runs a full collection and waits for finalizers before each entry, so
                        // finalizers of unreachable objects have run before a delete is attempted.
                        System.GC.Collect();
                        System.GC.WaitForPendingFinalizers();

                        if (cursor.IsFile())
                        {
                            Uri currUri = cursor.GetURI();

                            // Extensions are lowercased before comparing, so a GlobalDefines
                            // extension only matches if it is lowercase itself.
                            if (currUri.FileExtension.ToLower().Equals(GlobalDefines.VideoCacheFileExtension) &&
                                shouldItemBeDeleted(nMaxAge, cursor))
                            {
                                Peru.System.DeleteFile(currUri);
                            }
                            else if (currUri.FileExtension.ToLower().Equals(GlobalDefines.AudioCacheFileExtension) &&
                                shouldItemBeDeleted(nMaxAge, cursor))
                            {
                                Peru.System.DeleteFile(currUri);
                            }
                            else if (currUri.FileExtension.ToLower().Equals(GlobalDefines.VideoShortCacheFileExtension))
                            {
                                Peru.System.DeleteFile(currUri);
                            }
                            else if (currUri.FileExtension.ToLower().Equals(GlobalDefines.VideoCacheFileExtensionErr))
                            {
                                Peru.System.DeleteFile(currUri);
                            }
                        }
                    }
                }
            }
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CleanupCacheOldItems()
        {
            // Converts days to microseconds in double before the cast; for example 7 days gives 7
            // × 86400 × 1000000 = 604800000000.
            cleanupCacheInt((long)(GlobalDefines.MaxVideoFileCacheAgeDays * 24d * 60d * 60d * 1000d * 1000d));
        }

        /// <summary>
        /// gets a snapped cache uri (same uris for nearby timestamps)
        /// </summary>
        private Uri getSnappedCacheFileUri(Uri sourceURI, double fTimestamp, int nSnapDelta, string sExtension)
        {
            // Timestamps that getSnappedTime maps to the same value share one cache file; passing
            // -1 as the second time leaves it out of the hash.
            double fTS = utils.getSnappedTime(fTimestamp, nSnapDelta);
            string cacheFile = getCacheFileNameNoExt(sourceURI, fTS, -1);
            return createCacheFileUri(cacheFile, sExtension);
        }

        /// <summary>
        /// creates a cache Uri from a cache file name and a file style extension
        /// </summary>
        private Uri createCacheFileUri(string sFilename, string sExtension)
        {
            // An empty name, which getCacheFileNameNoExt returns when Application.Current is null,
            // or an empty extension yields a default-constructed Uri instead of a path in the
            // cache folder.
            if (sFilename.Length == 0 || sExtension.Length == 0)
            {
                return new Uri();
            }

            sFilename += sExtension;
            // Resolving against VideoCacheBaseUri keeps every entry in the one folder that
            // cleanupCacheInt scans.
            return new Uri(((App)Application.Current).VideoCacheBaseUri, new Uri(sFilename));
        }

        /// <summary>
        /// calculates a cache uri from a source uri and a timestamp
        /// </summary>
        private Uri getCacheFileUriWithExt(Uri sourceURI, double fTimestamp, double fTime2, string sExtension)
        {
            string cacheFile = getCacheFileNameNoExt(sourceURI, fTimestamp, fTime2);
            return createCacheFileUri(cacheFile, sExtension);
        }

        /// <summary>
        /// calculates a filename for a given a uri and a timestamp
        /// </summary>
        private string getCacheFileNameNoExt(Uri sourceURI, double fTimestamp, double fTime2)
        {
            // The size, URI text, modification time and any non-negative times are written to a
            // memory stream and hashed together; callers drop a time from the key by passing a
            // negative value such as -1.
            long nSize = Peru.System.GetFileSize(sourceURI);
            if (Application.Current == null)
            {
                return "";
            }

            using (MemoryStream mem = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(mem))
                {
                    writer.Write(nSize);
                    writer.Write(sourceURI.ToString());
                    using (FileObject source = FileSystemManager.GetFileObject(sourceURI))
                    {
                        // A missing file object leaves the modification time out of the hash
                        // rather than failing.
                        if (source != null)
                        {
                            writer.Write(source.GetModifiedTimeMicros());
                        }
                    }

                    if (fTimestamp >= 0)
                    {
                        // Times are multiplied by 1000 and truncated, e.g. 12.3456 becomes 12345,
                        // so times that differ only after the third decimal map to the same name.
                        long nTS = (long)(fTimestamp * 1000);
                        writer.Write(nTS);
                    }

                    if (fTime2 >= 0)
                    {
                        long nTS2 = (long)(fTime2 * 1000);
                        writer.Write(nTS2);
                    }

                    MD5 md5Hash = MD5.Create();
                    // ComputeHash reads from the current position, which is at the end after
                    // writing, so the stream must be rewound first.
                    mem.Position = 0;
                    // Yields 32 lowercase hex characters; for example bytes 0A FF become "0aff"
                    // once the dashes are removed.
                    return BitConverter.ToString(md5Hash.ComputeHash(mem)).Replace("-", "").ToLower();
                }
            }
        }

        /// <summary>
        /// serializes and saves an object to a given the filename
        /// </summary>
        private void writeCacheFile(string sCacheFile, object cacheItem)
        {
            try
            {
                // FileMode.Create overwrites an existing entry with the same key.
                using (Stream s = new FileStream(sCacheFile, FileMode.Create))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(s, cacheItem);
                    s.Close();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so callers cannot tell whether the item was stored.
                log.Exception(ex);
            }
        }

        /// <summary>
        /// saves a cache item to a file
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CacheItem(VideoPreviewItem item, bool bError, bool bUseItemDurations, double fOverrideTimeStamp, double fOverrideDuration)
        {
            // The item's own start time and duration form the key unless bUseItemDurations is
            // false; readers must pass the same pair to GetCachedItem to find the entry.
            double timeStamp = item.VideoStartTime;
            double duration = item.Duration;

            if (bUseItemDurations == false)
            {
                timeStamp = fOverrideTimeStamp;
                duration = fOverrideDuration;
            }

            string sFile = string.Empty;

            // Error results are stored under the same hashed name with a separate extension;
            // GetCachedItem falls back to them, and every cleanup run deletes them.
            if (bError)
            {
                sFile = Pathes.UriToNativePath(getCacheFileUriWithExt(item.Uri, timeStamp, duration, GlobalDefines.VideoCacheFileExtensionErr));
            }
            else
            {
                sFile = Pathes.UriToNativePath(getCacheFileUriWithExt(item.Uri, timeStamp, duration, GlobalDefines.VideoCacheFileExtension));
            }

            writeCacheFile(sFile, item);
        }

        /// <summary>
        /// saves an audio preview item to a file
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CacheItem(AudioPreviewItem item)
        {
            // Audio entries are keyed by the source file alone, with both times set to -1 so no
            // timestamp enters the hash.
            string sFile = Pathes.UriToNativePath(getCacheFileUriWithExt(item.Uri, -1, -1, GlobalDefines.AudioCacheFileExtension));
            writeCacheFile(sFile, item);
        }

       /// <summary>
       /// Stores a bitmap under a snapped key; both cleanup methods delete these files regardless
       /// of age.
       /// </summary>
       [MethodImpl(MethodImplOptions.Synchronized)]
        public void CacheShortTermItem(Uri uri, BitmapSource source, double fTimestamp, int nSnapDelta)
        {
            BitmapSourceSerializable item = new BitmapSourceSerializable(source);
            string sFile = Pathes.UriToNativePath(getSnappedCacheFileUri(uri, fTimestamp, nSnapDelta, GlobalDefines.VideoShortCacheFileExtension));
            writeCacheFile(sFile, item);
        }

        /// <summary>
        /// Probes snapped keys from fStartTimestamp to fEndTimeStamp in steps of nSnapDelta and
        /// returns the first bitmap found, or null. Example: start 0, end 10, delta 4 probes 0, 4
        /// and 8. nSnapDelta must be positive, or the loop does not end while start ≤ end.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public BitmapSource GetShortTermCachedItemIntervall(Uri uri, double fStartTimestamp, double fEndTimeStamp, int nSnapDelta)
        {
            while (fStartTimestamp <= fEndTimeStamp)
            {
                var cachedFileUri = getSnappedCacheFileUri(uri, fStartTimestamp, nSnapDelta, GlobalDefines.VideoShortCacheFileExtension);

                BitmapSourceSerializable BitmapSourceSerializableItem = null;
                try
                {
                    if (Peru.System.FileExists(cachedFileUri))
                    {
                        using (Stream s = new FileStream(Pathes.UriToNativePath(cachedFileUri), FileMode.Open))
                        {
                            BinaryFormatter formatter = new BinaryFormatter();
                            BitmapSourceSerializableItem = (BitmapSourceSerializable)formatter.Deserialize(s);
                            s.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An unreadable file at one step is logged and the search continues with the
                    // next step.
                    log.Exception(ex);
                }

                if (BitmapSourceSerializableItem != null)
                {
                    return BitmapSourceSerializableItem.Source;
                }

                fStartTimestamp += nSnapDelta;
            }

            return null;
        }


        /// <summary>
        /// get a video preview item from the cache
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public VideoPreviewItem GetCachedItem(Uri uri, double fTimeStamp, double fDuration)
        {
            // Both extensions share one hashed name, so the key is computed once.
            string sNoExt = getCacheFileNameNoExt(uri, fTimeStamp, fDuration);
            Uri cachedFileUri = createCacheFileUri(sNoExt, GlobalDefines.VideoCacheFileExtension);
            Uri cachedFileUriErr = createCacheFileUri(sNoExt, GlobalDefines.VideoCacheFileExtensionErr);

            VideoPreviewItem item = null;
            try
            {
                if (Peru.System.FileExists(cachedFileUri) || (Peru.System.FileExists(cachedFileUriErr)))
                {
                    string sFile = string.Empty;
                    // The normal entry takes precedence over the error entry when both exist.
                    if (Peru.System.FileExists(cachedFileUri))
                    {
                        sFile = Pathes.UriToNativePath(cachedFileUri);
                    }
                    else
                    {
                        sFile = Pathes.UriToNativePath(cachedFileUriErr);
                    }

                    using (Stream s = new FileStream(sFile, FileMode.Open))
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        item = (VideoPreviewItem)formatter.Deserialize(s);
                        s.Close();

                        // Items with an empty AssemblyVersion skip this check; when the stored
                        // name differs from the running assembly's full name, the normal-extension
                        // file is deleted and null is returned.
                        if (!string.IsNullOrWhiteSpace(item.AssemblyVersion))
                        {
                            if (item.AssemblyVersion.Equals(Assembly.GetExecutingAssembly().FullName) == false)
                            {
                                Peru.System.DeleteFile(cachedFileUri);
                                return null;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Exception(ex);
            }

            return item;
        }

        /// <summary>
        /// get a audio preview item from the cache
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public AudioPreviewItem GetCachedAudioItem(Uri uri)
        {
            // Same key as CacheItem(AudioPreviewItem): the source file only, with no timestamps.
            string sNoExt = getCacheFileNameNoExt(uri, -1, -1);
            Uri cachedFileUri = createCacheFileUri(sNoExt, GlobalDefines.AudioCacheFileExtension);
            AudioPreviewItem item = null;
            try
            {
                if (Peru.System.FileExists(cachedFileUri))
                {
                    using (Stream s = new FileStream(Pathes.UriToNativePath(cachedFileUri), FileMode.Open))
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        item = (AudioPreviewItem)formatter.Deserialize(s);
                        s.Close();
                        // A stored assembly name that differs from the running one makes the entry
                        // stale, so it is deleted and null is returned; an empty name is accepted.
                        if (!string.IsNullOrWhiteSpace(item.AssemblyVersion))
                        {
                            if (item.AssemblyVersion.Equals(Assembly.GetExecutingAssembly().FullName) == false)
                            {
                                Peru.System.DeleteFile(cachedFileUri);
                                return null;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Exception(ex);
            }

            return item;
        }
    }
}
