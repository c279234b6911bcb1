/*
 * Keeps one numbered log folder per program run under a parent directory. Initialize scans the
 * five-digit folders of earlier runs and deletes the oldest ones beyond a limit. It then creates a
 * folder for this run with the next number and opens the main application log there through the
 * Peru log manager. Later calls build module and crash file names inside that folder and record
 * them, so GetLogAndAllCrashes can return this run's files together with files from earlier runs.
 * The folder, id and time string are all set by Initialize, so every filename method and
 * LogException depend on it having run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common.Logging.Interfaces;
using Peru;
using System.Diagnostics;
using Microsoft.Win32;

namespace Common.Logging.Classes
{
    public class LogfileManager : ILogfileManager
    {
        /// <summary>
        /// Describes one earlier run: its folder, numeric id, creation time, and the log and crash
        /// files found in it.
        /// </summary>
        private class LogGeneration
        {
            /// <summary>
            /// Set from the folder's UTC creation time. SortByDate uses it to put the newest run
            /// first.
            /// </summary>
            public DateTime creationTime;
            public int nInstanceId;
            public string ParentFolder;
            public List<string> logFiles;
            public List<string> crashFiles;
            public LogGeneration()
            {
                logFiles = new List<string>();
                crashFiles = new List<string>();
            }
        }

        /// <summary>
        /// Holds the numbered run folders. After Initialize it ends with a directory separator,
        /// because all paths are built by plain string concatenation.
        /// </summary>
        string m_sParentPath;

        /// <summary>
        /// Both patterns match anywhere in a file name, so "applicationLog_..." and
        /// "&lt;module&gt;Log_..." count as logs and "&lt;name&gt;Crash_..." counts as a crash.
        /// </summary>
        string m_sLogFilePattern = "*Log_*";
        string m_sCrashFilePattern = "*Crash_*";

        /// <summary>
        /// The number of earlier runs to keep; Cleanup uses it as the highest index it keeps.
        /// </summary>
        int m_nMaxVersionFiles = 20;
        
        /// <summary>
        /// Earlier runs found by CollectFiles, newest first once sorted. The current run's folder
        /// is created after the scan, so it is not in this list.
        /// </summary>
        List<LogGeneration> m_Logs = new List<LogGeneration>();

        static readonly string BACKUPLOGFILE_MARKER = "_backup_";

        /// <summary>
        /// Total crash files across earlier runs, counted in getLogdirectories. HasCrashes reads
        /// it.
        /// </summary>
        int m_nCrashLogCount;

        /// <summary>
        /// File names built for the current run. GetLogAndAllCrashes returns only those that exist
        /// on disk.
        /// </summary>
        List<string> aActualLogFiles = new List<string>(); 

        /// <summary>
        /// Set by Initialize and reused by every name builder, so all files of one run share the
        /// same folder, id and time string.
        /// </summary>
        string m_sActualTargetPath;
        string m_sActualId;
        /// <summary>
        /// Numbers the crash files that LogException writes during this run, starting at 0.
        /// </summary>
        int m_nActualCrashCount;
        string m_sTimeString;

        static ILogfileManager _instance = null;

        /// <summary>
        /// Created on first access. The constructor is private, so this property is the only way to
        /// get an instance.
        /// </summary>
        public static ILogfileManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LogfileManager();
                }
                return _instance;
            }
        }

        private LogfileManager()
        {
        }

        /// <summary>
        /// The local date and time followed by TimeManager.TimeMillis. It is computed once per run
        /// and appears in every file name of that run.
        /// </summary>
        private string getCurrentTimestring()
        {
            return DateTime.Now.ToString("yyyy-dd-MM_H-mm-ss-") + TimeManager.TimeMillis;
        }

        /// <summary>
        /// Must be called before any filename method or LogException. Without targetPath, files go
        /// under the temp folder in a subfolder named after the application; with targetPath, that
        /// folder is used directly. CollectFiles and Cleanup must run before an id is picked,
        /// because GetNextInstanceId derives the id from m_Logs.
        /// </summary>
        public void Initialize(string sApplicationName, string component, LogLevel level, string targetPath = null)
        {
            string usePath = string.IsNullOrEmpty(targetPath) ? Path.GetTempPath() : targetPath;

            // ensure path ends with "\"
            if (!usePath.EndsWith(Path.DirectorySeparatorChar + ""))
            {
                usePath += "" + Path.DirectorySeparatorChar;
            }

            // parent path = folder / application name /
            if (string.IsNullOrEmpty(targetPath))
            {
                m_sParentPath = usePath + sApplicationName + Path.DirectorySeparatorChar;
            }
            else
            {
                m_sParentPath = usePath;
            }

            // The parent folder is created before CollectFiles enumerates it.
            Peru.Uri logFolderUri = Pathes.NativePathToUri(m_sParentPath);

            Peru.System.CreateFolder(logFolderUri, false);

            // Resets per-run state in case Initialize runs more than once.
            aActualLogFiles.Clear();

            m_nCrashLogCount = 0;

            // collect existing log files, and perform cleanup if neccerssary
            CollectFiles();
            Cleanup();

            // init counter
            m_nActualCrashCount = 0;

            // find next free instance id
            int nTry = 0;
            bool bFoundFreeID = false;
            // Allows up to 10 attempts. When reading the new folder throws
            // UnauthorizedAccessException, the loop tries again. After 10 failures Initialize
            // throws.
            while (!bFoundFreeID && nTry < 10/*maxtries*/)
            {
                nTry++;

                // get next logfolder id
                int nNextID = GetNextInstanceId();

                // 0 padding
                m_sActualId = string.Format("{0:00000}", nNextID);

                // get time string
                m_sTimeString = getCurrentTimestring();

                // create folder for this instance
                m_sActualTargetPath = m_sParentPath + m_sActualId + Path.DirectorySeparatorChar;

                // Example: earlier folders 00003 and 00007 give id 8, formatted "00008", so the
                // target is "<parent>00008" plus a separator.
                Peru.Uri actualLogFolderUri = Pathes.NativePathToUri(m_sActualTargetPath);
                Peru.System.CreateFolder(actualLogFolderUri, false);

                // ensure that we may read/write from the file
                try
                {
                    // Enumerating the folder is only a check that it can be read; the result is
                    // discarded.
                    DirectoryInfo di = new DirectoryInfo(m_sActualTargetPath);
                    di.EnumerateFiles(m_sLogFilePattern);
                    bFoundFreeID = true;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }
            }

            if (!bFoundFreeID)
                throw new Exception("could not create logfile");


            // create filename
            string logGenFile;

            // For example "applicationLog_00008_<time>.txt". The name contains "Log_", so later
            // runs collect it as a log file.
            logGenFile = m_sActualTargetPath + "applicationLog_" + m_sActualId + "_" + m_sTimeString + ".txt";

            Peru.Log l;

            using (l = createPeruTextlogFile(logGenFile))
            {

                aActualLogFiles.Add(logGenFile);

                // DEBUG and Trace both map to LEVEL_DEBUG. Any other value leaves the Peru log at
                // its own default level.
                switch (level)
                {
                    case LogLevel.ERROR:
                        l.MinLogLevel = Peru.Log.LogLevel.LEVEL_ERROR;
                        break;
                    case LogLevel.WARNING:
                        l.MinLogLevel = Peru.Log.LogLevel.LEVEL_WARNING;
                        break;
                    case LogLevel.INFO:
                        l.MinLogLevel = Peru.Log.LogLevel.LEVEL_INFO;
                        break;
                    case LogLevel.DEBUG:
                    case LogLevel.Trace:
                        l.MinLogLevel = Peru.Log.LogLevel.LEVEL_DEBUG;
                        break;
                }
                // Registers the log under the component name first, so the info lines and the .NET
                // listing that follow are written to it.
                Peru.LogManager.Instance.addLog(component, l);
                Peru.LogManager.Instance.addAllInfos(component);

                addDotNetVersionInfos(component);
            }

        }

        /// <summary>
        /// Checks the release value against fixed thresholds from highest to lowest and returns the
        /// label of the first one met. For example, 379893 returns "4.5.2 or later", and anything
        /// below 378389 returns the "No 4.5" text.
        /// </summary>
        static string CheckFor45DotVersion(int releaseKey)
        {
            if (releaseKey >= 393273)
            {
                if ((releaseKey == 393295) || (releaseKey == 393297))
                    return "4.6 or later";
                return "4.6 RC or later";
            }
            if (releaseKey >= 379893)
                return "4.5.2 or later";
            if (releaseKey >= 378675)
                return "4.5.1 or later";
            if (releaseKey >= 378389)
                return "4.5 or later";
            
            // This code should never execute. A non-null release key should mean
            // that 4.5 or later is installed.
            return "No 4.5 or later version detected";
        }

        /// <summary>
        /// Builds an indented text tree of one registry key. A key with a Version value gets a
        /// single line, plus a Release line when one exists. A key without a Version recurses into
        /// every subkey, one level deeper each time.
        /// </summary>
        static string traverseDotNetRegKey(RegistryKey parentKey, string sKeyName, int nSubLevel = 1)
        {
            // sanity
            if (parentKey == null || sKeyName == null)
                return "";

            // build prefix with spaces
            string prefix = new string(' ', nSubLevel * 2);
            // Indentation is two spaces per level: a key at level 1 gets 2 spaces and its subkeys
            // get 4.
            string reval = prefix + sKeyName;

            try
            {
                // get the key
                using (RegistryKey kCurrent = parentKey.OpenSubKey(sKeyName))
                {
                    // get its value
                    string value = (string) kCurrent.GetValue("Version", "");

                    if (!string.IsNullOrEmpty(value))
                    {
                        // if we have a version key,
                        // add service pack and install status
                        reval += "  (Version: " + value;
                        // The service pack is appended only when the Install value is "1".
                        if (kCurrent.GetValue("Install", "").ToString() == "1")
                        {
                            value = kCurrent.GetValue("SP", "").ToString();
                            if (!string.IsNullOrEmpty(value))
                                reval += " SP" + value;
                        }
                        reval += ")";

                        // netfx4 has release key
                        value = kCurrent.GetValue("Release", "").ToString();
                        if (!string.IsNullOrEmpty(value))
                        {
                            // add values
                            prefix = new string(' ', (nSubLevel + 1) * 2);
                            // The Release line is indented one level deeper than its own key.
                            reval += "\n" + prefix + "Release: " + value;

                            int releaseKey = 0;
                            if (int.TryParse(value, out releaseKey))
                            {
                                reval += " (" + CheckFor45DotVersion(releaseKey) + ")";
                            }
                        }
                    }
                    else
                    {
                        // no version key, continue with subkeys
                        string[] subKeys = kCurrent.GetSubKeyNames();

                        // traverse subkeys
                        foreach (string subKey in subKeys)
                        {
                            // Each child's text starts on a new line under this key.
                            reval += "\n" + traverseDotNetRegKey(kCurrent, subKey, nSubLevel + 1);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure appends this marker instead of throwing, so one unreadable key does
                // not stop the listing. This includes a subkey that OpenSubKey cannot find (null)
                // and a non-string Version value.
                reval += " (Exception @ check)";
            }

            return reval;
        }

        /// <summary>
        /// Builds the whole .NET listing as one string, then logs it line by line. Any exception is
        /// logged instead of being thrown.
        /// </summary>
        private void addDotNetVersionInfos(string component)
        {
            string sDotNetInfo = "--------------\n.NET Framework\n--------------";
            
            try
            {
                // get framework version
                sDotNetInfo += "\nEnvironment Version = " + Environment.Version.ToString(4) +
                                   "\nInstalled versions  =\n";

                // this should be the same as the environment version property, but lets check the registry
                using (RegistryKey hklm = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, ""))
                using (RegistryKey parent = hklm.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
                {
                    // When the NDP key is missing, the method returns before logging anything,
                    // including the header.
                    if (parent == null)
                        return;

                    // loop over versions
                    string[] aVersions = parent.GetSubKeyNames();

                    // Only subkeys whose names start with "v" are version entries.
                    foreach (string sVers in aVersions)
                    {
                        // only versions
                        if (sVers.StartsWith("v"))
                        {
                            sDotNetInfo += traverseDotNetRegKey(parent, sVers) + "\n";
                        }
                    }
                }
                sDotNetInfo += "--------------";

                // add to log
                string[] sSplitted = sDotNetInfo.Split(new char[] { '\n' });

                // Each line is logged as its own info entry.
                foreach(string sZeile in sSplitted)
                {
                    Peru.LogManager.Instance.logInfo(component, sZeile);
                }
            }
            catch( Exception e )
            {
                Peru.LogManager.Instance.logInfo(component, "Exception on .NET logging:" + Environment.NewLine + e.ToString() + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Tries up to 10 times to open a text log. The first attempt uses the requested name.
        /// After each exception it waits a random 0–249 ms and switches to a name with a random
        /// suffix from 100000 to 199999. If the call returns null without throwing, the same name
        /// is tried again. It throws once all attempts fail.
        /// </summary>
        private Peru.Log createPeruTextlogFile(string sFilenameIn)
        {
            string logGenFile = sFilenameIn;

            Peru.Log l = null;

            // retry a few times
            int nFindRealFilenameTry = 0;
            bool bFoundRealFilename = false;

            Random r = new Random();

            while ((bFoundRealFilename == false) && (nFindRealFilenameTry < 10))
            {
                nFindRealFilenameTry++;
                try
                {
                    l = Peru.Log.CreateTextFileLog(Pathes.NativePathToUri(logGenFile), "lock", BACKUPLOGFILE_MARKER, 1, true);
                    if (l != null)
                    {
                        bFoundRealFilename = true;
                    }
                }
                catch (Exception)
                {
                    // something went wrong, wait
                    System.Threading.Thread.Sleep(r.Next(250));
                    // and try a standby file
                    int nNum = (int)((r.NextDouble() * 100000) + 100000);
                    logGenFile = m_sActualTargetPath + "applicationLog_" + m_sActualId + "_" + m_sTimeString + "_" + nNum + ".txt";
                }
            }

            if (!bFoundRealFilename)
                throw new Exception("could not create logfile on application startup");

            return l;

        }

        /// <summary>
        /// Returns a name such as "&lt;module&gt;Log_&lt;id&gt;_&lt;time&gt;.txt" in the current
        /// run folder and records it; the file itself is not created here. Depends on Initialize
        /// having set the folder, id and time string.
        /// </summary>
        public string CreateLogFilenameForModule(string sModuleName)
        {
            string logGenFileComponent;
            logGenFileComponent = m_sActualTargetPath + sModuleName + "Log_" + m_sActualId + "_" + m_sTimeString + ".txt";
            aActualLogFiles.Add(logGenFileComponent);
            return logGenFileComponent;
        }

        /// <summary>
        /// Builds and records "&lt;library&gt;Crash_&lt;id&gt;_&lt;time&gt;.txt". The "Crash_" part
        /// lets later runs count the file as a crash.
        /// </summary>
        public string CreateCrashlogFilenameForLibrary(string sLibraryName)
        {
            string crashGenFileComponent;
            crashGenFileComponent = m_sActualTargetPath + sLibraryName + "Crash_" + m_sActualId + "_" + m_sTimeString + ".txt";
            aActualLogFiles.Add(crashGenFileComponent);
            return crashGenFileComponent;
        }

        public void LogException(System.Exception exception)
        {
            LogException(ExceptionLogger.getExceptionStringForLogging(exception));
        }

        /// <summary>
        /// Each call writes a new crash file named by the run's counter: the first is
        /// "00000Crash_&lt;id&gt;_&lt;time&gt;.txt", the second "00001Crash_...". The next run
        /// finds these files, and HasCrashes then returns true.
        /// </summary>
        public void LogException(string sText)
        {
            string str = string.Format("{0:00000}", m_nActualCrashCount);
            m_nActualCrashCount++;

            // create logfile
            string crashGenFilename = CreateCrashlogFilenameForLibrary(str);
            
            Peru.Log l = Peru.Log.CreateTextFileLog(Pathes.NativePathToUri(crashGenFilename), "lock", BACKUPLOGFILE_MARKER, 1, true);
            l.MinLogLevel = Peru.Log.LogLevel.LEVEL_INFO;
            l.logException("", sText);
        }

        /// <summary>
        /// Returns this run's existing files first, then files from earlier runs that still exist.
        /// </summary>
        string[] GetLogAndAllCrashes(bool bGetAllLogs)
        {
            List<string> collect = new List<string>();

            foreach (string l in aActualLogFiles)
            {
                if (Peru.System.FileExists(Pathes.NativePathToUri(l)))
                    collect.Add(l);
            }

            foreach(LogGeneration lg in m_Logs)
            {
                // In all-logs mode every earlier run is included. Otherwise only runs that have at
                // least one crash file are included, and for those both crash and log files are
                // returned.
                if (bGetAllLogs || (lg.crashFiles.Count > 0))
                { 
                    foreach (string s in lg.crashFiles)
                    {
                        // add only crashes if we are in "all log mode" or if we have crashed
                            if (Peru.System.FileExists(Pathes.NativePathToUri(s)))
                                collect.Add(s);
                    }

                    foreach (string s in lg.logFiles)
                    {
                        if (Peru.System.FileExists(Pathes.NativePathToUri(s)))
                            collect.Add(s);
                    }


                }
            }

            return collect.ToArray() ;
        }

        public string[] AllLogsAndAllCrashes()
        {
            return GetLogAndAllCrashes(true);
        }

        public string[] ActualLogAndAllCrashes()
        {
            return GetLogAndAllCrashes(false);
        }

        /// <summary>
        /// Deletes crash files left by earlier runs and ignores files that cannot be deleted.
        /// m_nCrashLogCount and the recorded lists stay as they are: HasCrashes keeps its value,
        /// and GetLogAndAllCrashes drops deleted files through its existence check.
        /// </summary>
        public void CleanupLastCrashes()
        {
            foreach(LogGeneration lg in m_Logs)
            {
                if ( lg.crashFiles.Count > 0 )
                {
                    foreach (string s in lg.crashFiles)
                    {
                        try
                        {
                            if (Peru.System.FileExists(Pathes.NativePathToUri(s)))
                                Peru.System.DeleteFile(Pathes.NativePathToUri(s));
                        }
                        catch (Exception)
                        {
                            // ignore if we have a locked logfile here
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reflects crash files from earlier runs found during Initialize, not crashes logged
        /// during this run.
        /// </summary>
        public bool HasCrashes()
        {
            return (m_nCrashLogCount > 0);
        }

        public ILog GetLog(string component)
        {
            return new Log(component);
        }

        /// <summary>
        /// Frame 0 is this method and frame 1 is its caller. The caller's declaring type name
        /// becomes the log component.
        /// </summary>
        public ILog GetCurrentClassLogger()
        {
            StackTrace stackTrace = new StackTrace();           // get call stack
            StackFrame[] stackFrames = stackTrace.GetFrames();  // get method calls (frames)

            // get method name in last method frame
            // and cut of the actual object / class name
            return new Log(stackFrames[1].GetMethod().DeclaringType.ToString());
        }

        /// <summary>
        /// Assumes m_Logs is sorted newest first. It deletes from the end down to index
        /// m_nMaxVersionFiles + 1, keeping indices 0 through m_nMaxVersionFiles. Example: 25 runs
        /// with a limit of 20 removes indices 24 to 21 and leaves 21 entries.
        /// </summary>
        void Cleanup()
        {
            // do nothing if we are not full
            if (m_Logs.Count <= m_nMaxVersionFiles)
                return;

            // cleanup the oldest one
            int nLast = m_Logs.Count - 1;
            for (int n = nLast; n > m_nMaxVersionFiles; n--)
            {
                // be defensive, if the folder is locked, warn but dont
                // crash the application!
                try
                {
                    // Deletes the run folder and everything in it. If that fails, the entry is
                    // still removed from m_Logs below.
                    DirectoryInfo di = new DirectoryInfo(m_Logs[n].ParentFolder);
                    di.Delete(true);
                }
                catch (Exception e)
                {
                    string sExceptionString = ExceptionLogger.getExceptionStringForLogging(e);

                    // we dont have a log available here
                }

                m_Logs.RemoveAt(n);
            }
        }

        /// <summary>
        /// Newer runs sort first. The method never returns 0, even for equal times.
        /// </summary>
        static int SortByDate(LogGeneration a, LogGeneration b)
        {
            return (a.creationTime > b.creationTime) ? -1 : 1;
        }

        /// <summary>
        /// Returns one more than the highest id among earlier runs, or 0 when there are none. A
        /// result above 99999 wraps to 0 so ids stay at five digits.
        /// </summary>
        int GetNextInstanceId()
        {
            // check if we want to cleanup, should not happen unless someone started
            // this module several times, but to be safe, it is done anyway...
            if (m_Logs.Count >= m_nMaxVersionFiles)
                Cleanup();

            int nHighest = -1;
            foreach (LogGeneration g in m_Logs)
                nHighest = Math.Max(nHighest, g.nInstanceId);
            nHighest++;

            // roll over on 5 digits
            if (nHighest > 99999)
                nHighest = 0;


            return nHighest;
        }

        /// <summary>
        /// Rebuilds m_Logs and the crash count from scratch, then sorts them newest first for
        /// Cleanup.
        /// </summary>
        void CollectFiles()
        {
            m_Logs.Clear();
            m_nCrashLogCount = 0;

            DirectoryInfo di = new DirectoryInfo(m_sParentPath);
            // "?????" matches any five-character folder name. Names that do not parse as
            // numbers are skipped below.
            getLogdirectories(di, "?????");

            // sort by date
            m_Logs.Sort(SortByDate);
        }

        /// <summary>
        /// Adds one LogGeneration per folder with a numeric name. If a folder cannot be read, it is
        /// still added, with whatever files were listed before the failure.
        /// </summary>
        void getLogdirectories(DirectoryInfo ParentDi, string sDirPattern)
        {
            IEnumerable<DirectoryInfo> aDirs = ParentDi.EnumerateDirectories(sDirPattern);

            foreach (DirectoryInfo di in aDirs)
            {
                // get id
                int nId;
                if (!int.TryParse(di.Name, out nId))
                    continue;

                LogGeneration lg = new LogGeneration();
                lg.creationTime = di.CreationTimeUtc;
                lg.ParentFolder = di.FullName;
                if (!lg.ParentFolder.EndsWith(Path.DirectorySeparatorChar + ""))
                    lg.ParentFolder += Path.DirectorySeparatorChar;

                lg.nInstanceId = nId;

                try
                {
                    DirectoryInfo diLog = new DirectoryInfo(di.FullName);
                    IEnumerable<FileInfo> aLogs = diLog.EnumerateFiles(m_sLogFilePattern);

                    foreach (FileInfo fi in aLogs)
                    {
                        lg.logFiles.Add(fi.FullName);
                    }

                    aLogs = diLog.EnumerateFiles(m_sCrashFilePattern);

                    foreach (FileInfo fi in aLogs)
                    {
                        m_nCrashLogCount++;
                        lg.crashFiles.Add(fi.FullName);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    // no access on this directory, skip it
                    Peru.Debug.OutputDebugString("Exception in collectFiles(): " + ExceptionLogger.getExceptionStringForLogging(ex));
                }

                m_Logs.Add(lg);
            }
        }
    }
}
