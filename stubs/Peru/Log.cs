// Stand-in for the Peru library: text-file logs, the global log manager, crash file, debugger output.
using IO = global::System.IO;
using IntPtr = global::System.IntPtr;
using DateTime = global::System.DateTime;

namespace Peru
{
    public class Log : global::System.IDisposable
    {
        public enum LogLevel
        {
            LEVEL_DEBUG,
            LEVEL_INFO,
            LEVEL_WARNING,
            LEVEL_ERROR
        }

        private IO.StreamWriter m_writer;
        private int m_nRefs = 1;
        private readonly object m_lock = new object();

        public LogLevel MinLogLevel { get; set; }

        private Log(IO.StreamWriter writer)
        {
            m_writer = writer;
            MinLogLevel = LogLevel.LEVEL_INFO;
        }

        /// <summary>
        /// Opens a text log. With sLockMode "lock" the file is held exclusively for writing, so a file another
        /// log holds throws IOException. An existing file is kept as up to nBackups older copies named with
        /// sBackupMarker ("log_backup_1.txt"), or, when bBackup is false, appended to.
        /// </summary>
        public static Log CreateTextFileLog(Uri file, string sLockMode, string sBackupMarker, int nBackups, bool bBackup)
        {
            string s = Pathes.UriToNativePath(file);
            IO.FileShare share = sLockMode == "lock" ? IO.FileShare.Read : IO.FileShare.ReadWrite;
            IO.FileMode mode = IO.FileMode.Append;
            if (bBackup && nBackups > 0 && IO.File.Exists(s))
            {
                string sBase = IO.Path.Combine(IO.Path.GetDirectoryName(s), IO.Path.GetFileNameWithoutExtension(s)) + sBackupMarker;
                string sExt = IO.Path.GetExtension(s);
                // A held file stays where it is: the open below then throws.
                using (new IO.FileStream(s, IO.FileMode.Open, IO.FileAccess.ReadWrite, IO.FileShare.None)) { }
                IO.File.Delete(sBase + nBackups + sExt);
                for (int i = nBackups - 1; i >= 1; --i)
                    if (IO.File.Exists(sBase + i + sExt))
                        IO.File.Move(sBase + i + sExt, sBase + (i + 1) + sExt);
                IO.File.Move(s, sBase + 1 + sExt);
                mode = IO.FileMode.CreateNew;
            }
            var stream = new IO.FileStream(s, mode, IO.FileAccess.Write, share);
            return new Log(new IO.StreamWriter(stream, new global::System.Text.UTF8Encoding(false)) { AutoFlush = true });
        }

        internal void AddRef()
        {
            lock (m_lock)
                ++m_nRefs;
        }

        internal void write(LogLevel level, string sComponent, string sText)
        {
            if (level < MinLogLevel)
                return;
            lock (m_lock)
            {
                if (m_writer == null)
                    return;
                string sLevel = level.ToString().Substring(6);
                foreach (string sLine in (sText ?? "").Split('\n'))
                    m_writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, sLevel, sComponent, sLine.TrimEnd('\r'));
            }
        }

        public void logException(string sComponent, string sText)
        {
            write(LogLevel.LEVEL_ERROR, sComponent, sText);
        }

        /// <summary>Closes the file once this wrapper and every LogManager registration are gone.</summary>
        public void Dispose()
        {
            lock (m_lock)
            {
                if (m_writer == null || --m_nRefs > 0)
                    return;
                m_writer.Dispose();
                m_writer = null;
            }
        }
    }

    public class LogManager
    {
        private static readonly LogManager s_instance = new LogManager();
        private static global::System.Runtime.InteropServices.GCHandle s_handle;
        private readonly global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, Log>> m_logs =
            new global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, Log>>();

        public static LogManager Instance
        {
            get { return s_instance; }
        }

        /// <summary>A handle to the global log manager for native code that logs through it.</summary>
        public static IntPtr GetGlobalLogmanagerInstancePtr()
        {
            lock (s_instance)
            {
                if (!s_handle.IsAllocated)
                    s_handle = global::System.Runtime.InteropServices.GCHandle.Alloc(s_instance);
                return global::System.Runtime.InteropServices.GCHandle.ToIntPtr(s_handle);
            }
        }

        /// <summary>Messages of the component ("" for all) go to the log from now on; the log stays open while registered.</summary>
        public void addLog(string sComponent, Log log)
        {
            log.AddRef();
            lock (m_logs)
                m_logs.Add(new global::System.Collections.Generic.KeyValuePair<string, Log>(sComponent, log));
        }

        /// <summary>Logs facts about this machine and process for the component.</summary>
        public void addAllInfos(string sComponent)
        {
            var p = global::System.Diagnostics.Process.GetCurrentProcess();
            logInfo(sComponent, "OS: " + global::System.Environment.OSVersion + (global::System.Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit"));
            logInfo(sComponent, "CLR: " + global::System.Environment.Version + ", process " + (global::System.Environment.Is64BitProcess ? "64-bit" : "32-bit"));
            logInfo(sComponent, "Machine: " + global::System.Environment.MachineName + ", processors: " + global::System.Environment.ProcessorCount);
            logInfo(sComponent, "Process: " + p.ProcessName + " (" + p.Id + "), started " + p.StartTime.ToString("u"));
            logInfo(sComponent, "Culture: " + global::System.Globalization.CultureInfo.CurrentCulture.Name + ", UI " + global::System.Globalization.CultureInfo.CurrentUICulture.Name);
        }

        /// <summary>Writes to the logs registered for the component and under "" (all components), each filtered by its MinLogLevel.</summary>
        private void log(Log.LogLevel level, string sComponent, string sText)
        {
            Log[] aLogs;
            lock (m_logs)
                aLogs = m_logs.FindAll(x => x.Key == sComponent || x.Key.Length == 0).ConvertAll(x => x.Value).ToArray();
            foreach (Log l in aLogs)
                l.write(level, sComponent, sText);
        }

        public void logDebug(string sComponent, string sText)
        {
            log(Log.LogLevel.LEVEL_DEBUG, sComponent, sText);
        }

        public void logInfo(string sComponent, string sText)
        {
            log(Log.LogLevel.LEVEL_INFO, sComponent, sText);
        }

        public void logWarning(string sComponent, string sText)
        {
            log(Log.LogLevel.LEVEL_WARNING, sComponent, sText);
        }

        public void logError(string sComponent, string sText)
        {
            log(Log.LogLevel.LEVEL_ERROR, sComponent, sText);
        }

        public void logException(string sComponent, string sText)
        {
            log(Log.LogLevel.LEVEL_ERROR, sComponent, sText);
        }
    }

    public static class Debug
    {
        /// <summary>Text for an attached debugger.</summary>
        public static void OutputDebugString(string sText)
        {
            global::System.Diagnostics.Debugger.Log(0, null, sText);
        }

        public static void WriteLine(string sText)
        {
            OutputDebugString(sText + "\n");
        }
    }

    /// <summary>Writes the report of an exception that ends the process to a crash file.</summary>
    public static class CrashHandler
    {
        private static string s_sCrashFile;
        private static string s_sModule;

        public static void init(string sCrashFile, string sModule, string sExtra)
        {
            bool bFirst = s_sCrashFile == null;
            s_sCrashFile = sCrashFile;
            s_sModule = sModule;
            if (bFirst)
                global::System.AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }

        private static void OnUnhandledException(object sender, global::System.UnhandledExceptionEventArgs e)
        {
            try
            {
                IO.File.AppendAllText(s_sCrashFile,
                    DateTime.Now.ToString("u") + " crash in " + s_sModule + global::System.Environment.NewLine + e.ExceptionObject + global::System.Environment.NewLine);
            }
            catch (global::System.Exception)
            {
            }
        }
    }
}
