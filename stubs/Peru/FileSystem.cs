// Stand-in for the Peru library: folder listing (cursors, file objects, root volumes) over System.IO.
using IO = global::System.IO;
using IntPtr = global::System.IntPtr;

// Peru.Enum is seen only by Common's folder tree, so "Enum" keeps meaning System.Enum elsewhere.
[assembly: global::System.Runtime.CompilerServices.InternalsVisibleTo("Common")]

namespace Peru.Interfaces
{
    public interface IFileSystemVolumeListener
    {
        void OnVolumeAdded(string uri);
        void OnVolumeRemoved(string uri);
    }
}

namespace Peru.FileSystems
{
    public class FileSystemWin32 : global::System.IDisposable
    {
        /// <summary>The file: URI behind a URI; a URI that names no file-system place gives null.</summary>
        public Uri ToFileUri(Uri uri)
        {
            if (uri == null || uri.Scheme != "file")
                return null;
            return uri;
        }

        public void Dispose()
        {
        }
    }
}

namespace Peru
{
    /// <summary>An enumeration handle (root volumes).</summary>
    internal class Enum : global::System.IDisposable
    {
        internal readonly string[] m_aItems;
        internal int m_nPos;

        internal Enum(string[] aItems)
        {
            m_aItems = aItems;
        }

        public bool HasMore()
        {
            return m_nPos < m_aItems.Length;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>One file or folder.</summary>
    public class FileObject : global::System.IDisposable
    {
        protected string m_sPath;
        protected bool m_bFolder;

        internal FileObject(string sPath, bool bFolder)
        {
            m_sPath = sPath;
            m_bFolder = bFolder;
        }

        internal FileObject()
        {
        }

        public Uri GetURI()
        {
            Uri u = Pathes.NativePathToUri(m_sPath);
            return m_bFolder && !u.IsFolder ? new Uri(u.ToString() + "/") : u;
        }

        public string GetName()
        {
            string s = m_sPath.TrimEnd('\\', '/');
            string n = IO.Path.GetFileName(s);
            return n.Length > 0 ? n : (s.Length > 0 ? s : m_sPath);
        }

        /// <summary>The URI whose shell icon shows this object (PeruImageObject.LoadIcon loads it).</summary>
        public Uri GetIconURI(bool bOpen)
        {
            return GetURI();
        }

        /// <summary>Last write time in microseconds, on the epoch of TimeManager.TimeMicros.</summary>
        public long GetModifiedTimeMicros()
        {
            global::System.DateTime t = m_bFolder ? IO.Directory.GetLastWriteTimeUtc(m_sPath) : IO.File.GetLastWriteTimeUtc(m_sPath);
            return TimeManager.ToMicros(t);
        }

        public bool IsFile()
        {
            return !m_bFolder;
        }

        public bool IsFolder()
        {
            return m_bFolder;
        }

        /// <summary>Real folders can hold real files; only virtual (shell) folders cannot.</summary>
        public bool MightContainNonVirtualItems()
        {
            return m_bFolder;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Walks the contents of a folder: folders first, then files; Next() moves to the next entry.</summary>
    public class FileObjectCursor : FileObject
    {
        private readonly string[] m_aFolders;
        private readonly string[] m_aFiles;
        private int m_nIndex = -1;

        internal FileObjectCursor(string[] aFolders, string[] aFiles)
        {
            m_aFolders = aFolders;
            m_aFiles = aFiles;
        }

        public bool Next()
        {
            if (m_nIndex >= m_aFolders.Length + m_aFiles.Length)
                return false;
            ++m_nIndex;
            if (m_nIndex >= m_aFolders.Length + m_aFiles.Length)
                return false;
            m_bFolder = m_nIndex < m_aFolders.Length;
            m_sPath = m_bFolder ? m_aFolders[m_nIndex] : m_aFiles[m_nIndex - m_aFolders.Length];
            return true;
        }
    }

    public static class FileSystemManager
    {
        private static readonly global::System.Collections.Generic.List<Interfaces.IFileSystemVolumeListener> s_listeners =
            new global::System.Collections.Generic.List<Interfaces.IFileSystemVolumeListener>();
        private static global::System.Threading.Timer s_volumeTimer;
        private static string[] s_aVolumes;

        /// <summary>Lists a folder; sFilter is a wildcard for the files (null: all). A folder that cannot be read gives null.</summary>
        public static FileObjectCursor CreateFolderContentsCursor(Uri folder, string sFilter = null)
        {
            string s = Pathes.UriToNativePath(folder);
            try
            {
                string[] aFolders = IO.Directory.GetDirectories(s);
                string[] aFiles = sFilter == null ? IO.Directory.GetFiles(s) : IO.Directory.GetFiles(s, sFilter);
                global::System.Array.Sort(aFolders, global::System.StringComparer.OrdinalIgnoreCase);
                global::System.Array.Sort(aFiles, global::System.StringComparer.OrdinalIgnoreCase);
                return new FileObjectCursor(aFolders, aFiles);
            }
            catch (global::System.Exception)
            {
                return null;
            }
        }

        /// <summary>As CreateFolderContentsCursor; this file system has no virtual items besides the real ones.</summary>
        public static FileObjectCursor CreateVirtualFolderContentsCursor(Uri folder)
        {
            return CreateFolderContentsCursor(folder);
        }

        /// <summary>The file or folder at the URI, null when there is none.</summary>
        public static FileObject GetFileObject(Uri uri)
        {
            string s = Pathes.UriToNativePath(uri);
            if (IO.Directory.Exists(s))
                return new FileObject(s, true);
            if (IO.File.Exists(s))
                return new FileObject(s, false);
            return null;
        }

        /// <summary>Free bytes for the user on the volume of the folder, 0 when unknown.</summary>
        public static long GetAvailableSpaceInFolder(Uri folder)
        {
            try
            {
                string s = IO.Path.GetFullPath(Pathes.UriToNativePath(folder));
                long nBest = 0;
                int nBestLen = -1;
                foreach (IO.DriveInfo d in IO.DriveInfo.GetDrives())
                {
                    string r = d.RootDirectory.FullName;
                    if (r.Length > nBestLen && s.StartsWith(r, global::System.StringComparison.OrdinalIgnoreCase) && d.IsReady)
                    {
                        nBest = d.AvailableFreeSpace;
                        nBestLen = r.Length;
                    }
                }
                return nBest;
            }
            catch (global::System.Exception)
            {
                return 0;
            }
        }

        private static string[] GetRoots()
        {
            if (IO.Path.DirectorySeparatorChar == '/')
                return new string[] { "/" };
            return IO.Directory.GetLogicalDrives();
        }

        internal static Enum GetRootURIEnum()
        {
            return new Enum(GetRoots());
        }

        internal static Uri GetNextRootURI(Enum e)
        {
            if (!e.HasMore())
                return null;
            return Pathes.NativePathToUri(e.m_aItems[e.m_nPos++]);
        }

        /// <summary>Tells the listener when a volume (drive) comes or goes; polled every 2 seconds.</summary>
        public static bool AddVolumeListener(Interfaces.IFileSystemVolumeListener listener)
        {
            lock (s_listeners)
            {
                if (!s_listeners.Contains(listener))
                    s_listeners.Add(listener);
                if (s_volumeTimer == null)
                {
                    s_aVolumes = GetRoots();
                    s_volumeTimer = new global::System.Threading.Timer(CheckVolumes, null, 2000, 2000);
                }
            }
            return true;
        }

        public static void RemoveVolumeListener(Interfaces.IFileSystemVolumeListener listener)
        {
            lock (s_listeners)
            {
                s_listeners.Remove(listener);
                if (s_listeners.Count == 0 && s_volumeTimer != null)
                {
                    s_volumeTimer.Dispose();
                    s_volumeTimer = null;
                }
            }
        }

        private static void CheckVolumes(object state)
        {
            Interfaces.IFileSystemVolumeListener[] aListeners;
            string[] aOld, aNew = GetRoots();
            lock (s_listeners)
            {
                aListeners = s_listeners.ToArray();
                aOld = s_aVolumes;
                s_aVolumes = aNew;
            }
            foreach (string s in aNew)
                if (global::System.Array.IndexOf(aOld, s) < 0)
                    foreach (var l in aListeners)
                        l.OnVolumeAdded(Pathes.NativePathToUri(s).ToString());
            foreach (string s in aOld)
                if (global::System.Array.IndexOf(aNew, s) < 0)
                    foreach (var l in aListeners)
                        l.OnVolumeRemoved(Pathes.NativePathToUri(s).ToString());
        }
    }

    /// <summary>The kind of a file as registered with the system (its program id).</summary>
    public class FileType
    {
        public FileType(string sExtension, string sProgID)
        {
            Extension = sExtension;
            ProgID = sProgID;
        }

        public string Extension { get; private set; }
        public string ProgID { get; private set; }
    }

    public static class FileTypesManager
    {
        /// <summary>The registered type of the file's extension, null when no program is associated with it.</summary>
        public static FileType GetFileTypeFromUri(Uri uri)
        {
            string sExt = uri.FileExtension;
            if (sExt.Length == 0 || global::System.Environment.OSVersion.Platform != global::System.PlatformID.Win32NT)
                return null;
            using (var key = global::Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(sExt))
            {
                string sProgID = key == null ? null : key.GetValue("") as string;
                return string.IsNullOrEmpty(sProgID) ? null : new FileType(sExt, sProgID);
            }
        }
    }
}
