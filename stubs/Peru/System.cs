// Stand-in for the Peru library: file, folder and process helpers (callers write Peru.System.X).
using IO = global::System.IO;
using Env = global::System.Environment;

namespace Peru
{
    /// <summary>Bits for System.SetThreadExecutionState: keep the system (and display) awake.</summary>
    [global::System.Flags]
    public enum ThreadExecutionState
    {
        ContinousRequired = 2,
        DisplayRequired = 4,
        SystemRequired = 8
    }

    /// <summary>The same bits as ThreadExecutionState under their Win32 names.</summary>
    [global::System.Flags]
    public enum SystemExecutionState
    {
        ES_CONTINUOUS = 2,
        ES_DISPLAY_REQUIRED = 4,
        ES_SYSTEM_REQUIRED = 8
    }

    public static class System
    {
        public enum UserFilesFolderTypes
        {
            USER_DCIM,
            NETWORK_PLACES,
            VIDEOS,
            UserFolderTypeVideo = VIDEOS,
            eVideo = VIDEOS
        }

        /// <summary>Called while copying; returning false cancels the copy.</summary>
        public delegate bool CopyFileProgressCallback(long position, long maxBytes);

        /// <summary>True for an existing file or folder: the dialogs ask it of the last folder used.</summary>
        public static bool FileExists(Uri uri)
        {
            return uri != null && (IO.File.Exists(Pathes.UriToNativePath(uri)) || IO.Directory.Exists(Pathes.UriToNativePath(uri)));
        }

        public static bool FolderExists(Uri uri)
        {
            return uri != null && IO.Directory.Exists(Pathes.UriToNativePath(uri));
        }

        public static bool DeleteFile(Uri uri)
        {
            try
            {
                string s = Pathes.UriToNativePath(uri);
                if (!IO.File.Exists(s))
                    return false;
                IO.File.Delete(s);
                return true;
            }
            catch (global::System.Exception)
            {
                return false;
            }
        }

        /// <summary>Creates the folder with all missing parents; false when it cannot be made (or exists and bFailIfExists).</summary>
        public static bool CreateFolder(Uri uri, bool bFailIfExists = false)
        {
            string s = Pathes.UriToNativePath(uri);
            if (IO.Directory.Exists(s))
                return !bFailIfExists;
            try
            {
                IO.Directory.CreateDirectory(s);
                return true;
            }
            catch (global::System.Exception)
            {
                return false;
            }
        }

        public static long GetFileSize(Uri uri)
        {
            var fi = new IO.FileInfo(Pathes.UriToNativePath(uri));
            return fi.Exists ? fi.Length : 0;
        }

        public static Uri GetUserFilesFolder(UserFilesFolderTypes type)
        {
            Env.SpecialFolder f;
            switch (type)
            {
                case UserFilesFolderTypes.USER_DCIM: f = Env.SpecialFolder.MyPictures; break;
                case UserFilesFolderTypes.NETWORK_PLACES: f = Env.SpecialFolder.NetworkShortcuts; break;
                default: f = Env.SpecialFolder.MyVideos; break;
            }
            string s = Env.GetFolderPath(f);
            if (s.Length == 0)
                return new Uri();
            return FolderUri(s);
        }

        private static Uri FolderUri(string sNative)
        {
            Uri u = Pathes.NativePathToUri(sNative);
            return u.IsFolder ? u : new Uri(u.ToString() + "/");
        }

        public static Uri GetMainExecutableFile()
        {
            var a = global::System.Reflection.Assembly.GetEntryAssembly();
            string s = a != null ? a.Location : global::System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            return Pathes.NativePathToUri(s);
        }

        /// <summary>Creates an empty file with a unique name in the temp folder.</summary>
        public static Uri CreateTempFile(string sPrefix, string sSuffix)
        {
            string sFolder = IO.Path.GetTempPath();
            while (true)
            {
                string s = IO.Path.Combine(sFolder, sPrefix + global::System.Guid.NewGuid().ToString("N").Substring(0, 8) + sSuffix);
                try
                {
                    using (new IO.FileStream(s, IO.FileMode.CreateNew)) { }
                    return Pathes.NativePathToUri(s);
                }
                catch (IO.IOException)
                {
                    if (IO.File.Exists(s))
                        continue;
                    throw;
                }
            }
        }

        /// <summary>Creates parent/prefix{n}suffix/ for the first free n and returns its folder URI.</summary>
        public static Uri CreateFolderWithUniqueName(Uri parent, string sPrefix, string sSuffix)
        {
            string sParent = Pathes.UriToNativePath(parent);
            for (int n = 0; ; ++n)
            {
                string s = IO.Path.Combine(sParent, sPrefix + n + sSuffix);
                if (IO.Directory.Exists(s) || IO.File.Exists(s))
                    continue;
                IO.Directory.CreateDirectory(s);
                return FolderUri(s);
            }
        }

        /// <summary>Copies in blocks, reporting progress; false when the target exists (and !bOverwrite) or the callback cancels.</summary>
        public static bool CopyFile(Uri from, Uri to, bool bOverwrite, CopyFileProgressCallback callback)
        {
            string sTo = Pathes.UriToNativePath(to);
            if (!bOverwrite && IO.File.Exists(sTo))
                return false;
            bool bCancelled = false;
            using (var src = new IO.FileStream(Pathes.UriToNativePath(from), IO.FileMode.Open, IO.FileAccess.Read))
            using (var dst = new IO.FileStream(sTo, IO.FileMode.Create, IO.FileAccess.Write))
            {
                byte[] buf = new byte[1 << 20];
                long nMax = src.Length;
                long nPos = 0;
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    dst.Write(buf, 0, n);
                    nPos += n;
                    if (callback != null && !callback(nPos, nMax))
                    {
                        bCancelled = true;
                        break;
                    }
                }
            }
            if (bCancelled)
                IO.File.Delete(sTo);
            return !bCancelled;
        }

        private const string InvalidFilenameChars = "\\/:*?\"<>|";

        /// <summary>Replaces characters Windows does not allow in a file name (and control characters) by sReplacement.</summary>
        public static string FixInvalidCharsInFilename(string sFilename, string sReplacement = "")
        {
            return Fix(sFilename, sReplacement, InvalidFilenameChars, 0);
        }

        /// <summary>As FixInvalidCharsInFilename, but keeps '\' and '/'; with bIsFullPath a leading drive "C:" keeps its ':'.</summary>
        public static string FixInvalidCharsInPath(string sPath, string sReplacement, bool bIsFullPath)
        {
            int nKeep = bIsFullPath && sPath.Length >= 2 && sPath[1] == ':' && char.IsLetter(sPath[0]) ? 2 : 0;
            return Fix(sPath, sReplacement, ":*?\"<>|", nKeep);
        }

        private static string Fix(string s, string sReplacement, string sInvalid, int nKeep)
        {
            if (s == null)
                return s;
            var sb = new global::System.Text.StringBuilder(s.Substring(0, nKeep));
            for (int i = nKeep; i < s.Length; ++i)
            {
                if (s[i] < ' ' || sInvalid.IndexOf(s[i]) >= 0)
                    sb.Append(sReplacement);
                else
                    sb.Append(s[i]);
            }
            return sb.ToString();
        }

        [global::System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
        private static extern uint Win32SetThreadExecutionState(uint esFlags);

        /// <summary>Keeps the system (and display) awake while the Continous bit is set with others; the Continous bit alone ends it.</summary>
        private static void SetExecutionState(int nState)
        {
            if (Env.OSVersion.Platform != global::System.PlatformID.Win32NT)
                return;
            uint es = 0;
            if ((nState & (int)ThreadExecutionState.ContinousRequired) != 0) es |= 0x80000000u;
            if ((nState & (int)ThreadExecutionState.SystemRequired) != 0) es |= 0x1u;
            if ((nState & (int)ThreadExecutionState.DisplayRequired) != 0) es |= 0x2u;
            Win32SetThreadExecutionState(es);
        }

        public static void SetThreadExecutionState(ThreadExecutionState state)
        {
            SetExecutionState((int)state);
        }

        public static void SetThreadExecutionState(SystemExecutionState state)
        {
            SetExecutionState((int)state);
        }
    }
}
