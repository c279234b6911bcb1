using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Ash_Lang2;
using System.Windows.Threading;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using System.Diagnostics;
using Peru;
using String = System.String;
using System.ComponentModel;
using System.Security.Permissions;
using System.Reflection;
using LangID2.Interop;
using Ash_Lang2.Interop;
using Common.Trace;
using Common.Classes_and_Structs;
using System.Runtime.InteropServices;

namespace Common
{
    /// <summary>
    /// Application base that runs startup checks, splash, logging and crash handling, and an
    /// optional shutdown on exit.
    /// </summary>
    public class AshApplication : Application
    {
        //member variables
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Delegate used to filter startup action. Delegate must return true, to make app proceed.
        /// </summary>
        public delegate bool AshStartupEventHandler(object sender, StartupEventArgs e);

        /// <summary>
        /// Event invoked at application startup before Taskbar progress, 
        /// splashscreen and possible exception handeling is initialized.
        /// </summary>
        public event AshStartupEventHandler BeforeStartup;

        /// <summary>
        /// Event invoked at application startup after Taskbar progress, 
        /// splash screen and possible exception handling is initialized.
        /// </summary>
        public event AshStartupEventHandler AfterStartup;

        /// <summary>
        /// Current.Dispatcher is used here, so the application instance must already exist, which
        /// holds inside the Application constructor chain.
        /// </summary>
        protected AshApplication(Features features = Features.EnableExceptionHandling)
        {
            m_features = features;
            m_doOnExit = ExitOptions.JustExit;
            BindingErrorTraceListener.SetTrace();

            LogFolderOverridePath = null;

            // Ticks every 500 ms at idle priority; the timer is constructed started.
            m_idleTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.ApplicationIdle, (s, e) =>
                {
                    Thread.Sleep(0);
                }, Current.Dispatcher);
        }

        protected void firePropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                // Sender is null; the weak event manager only ever subscribes to the current
                // application.
                PropertyChanged(null, new PropertyChangedEventArgs(name));
            }
        }

        internal event EventHandler PropertyChanged;

        /// <summary>
        /// Values follow the ExitWindowsEx flags; JustExit is -1 so it matches no flag combination.
        /// </summary>
        public enum ExitOptions
        {
            JustExit = -1,
            LogOff = 0x00,
            Shutdown = 0x00 | 0x01,
            Reboot = 0x00 | 0x02,
            // Not (EWX_LOGOFF | EWX_SHUTDOWN | EWX_REBOOT);
            ForcedLogOff = 0x04,
            ForcedShutdown = 0x04 | 0x01,
            ForcedReboot = 0x04 | 0x02,
            // Combine with EWX_REBOOT or EWX_SHUTDOWN
            PowerOff = 0x08,
            ForcedPowerOff = ForcedLogOff | PowerOff//Combined with EWX_FORCE
        };

        private SplashDialog m_splash;
        private bool m_bAutoProgress = false;

        /// <summary>
        /// Processes all pending messages of the current dispatcher.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        public void DoEvents()
        {
            // Create new nested message pump.
            DispatcherFrame frame = new DispatcherFrame();

            // Dispatch a callback to the current message queue, when getting called,
            // this callback will end the nested message loop.
            // note that the priority of this callback should be lower than the that of
            // the message that needs to be processed.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), frame);

            // pump the nested message loop, the nested message loop
            // will immediately process the messages left inside the message queue.
            Dispatcher.PushFrame(frame);

        }

        /// <summary>
        /// Ending the frame makes PushFrame in DoEvents return.
        /// </summary>
        public object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;

            return null;
        }

        /// <summary>
        /// Terminates termination savely (prints info etc)
        /// </summary>
        /// <param name="nExitCode"></param>
        public void EnvironmentExit(int nExitCode)
        {
            // The splash is closed first because Environment.Exit skips OnExit.
            CloseSplash();
            Environment.Exit(nExitCode);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            CloseSplash();
            base.OnExit(e);

            HandleExitOption();
        }

        /// <summary>
        /// Any option other than JustExit runs shutdown with the reboot, power off or log off
        /// switch, plus force where chosen; reboot and power off wait 30 seconds.
        /// </summary>
        private void HandleExitOption()
        {
            if ((m_doOnExit == ExitOptions.JustExit))
            {
                return;
            }

            string sArgs = ((m_doOnExit & ExitOptions.Reboot) != 0) ? "/r /t 30" : (((m_doOnExit & (ExitOptions.Shutdown | ExitOptions.PowerOff)) != 0) ? "/s /t 30" : "/l");
            if ((m_doOnExit & ExitOptions.ForcedLogOff) != 0)
                sArgs += " /f";

            ProcessStartInfo startInfo = new ProcessStartInfo("shutdown",
                sArgs);

            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            Process.Start(startInfo);
        }

        /// <summary>
        /// Decodes one small PNG, BMP and JPG resource; an exception from any of them fails startup
        /// with a message.
        /// </summary>
        private bool checkInvalidExternalCodecs()
        {
            try
            {
                new BitmapImage(new System.Uri("pack://application:,,,/Common;component/Resources/ImageLoadingTestPng_1616.png"));
                new BitmapImage(new System.Uri("pack://application:,,,/Common;component/Resources/ImageLoadingTestBmp_1616.bmp"));
                new BitmapImage(new System.Uri("pack://application:,,,/Common;component/Resources/ImageLoadingTestJpg_1616.jpg"));
                return true;
            }
            catch (System.Exception)
            {
                // Try loading language files
                string sCurrentDirectory = System.IO.Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).FullName;
                string sLangPath = System.IO.Path.Combine(sCurrentDirectory, "lang\\");
                AshLangManager.AddEx(Pathes.NativePathToUri(sLangPath).ToString(), "CommonCS");
                AshLangManager.CurrentLanguage = LanguageID.SystemLanguageID;

                MessageBox.Show(Lang._("Common.Ashapplication.ErrorLoadingImages.message", "Error loading image from resource. This might result from using a third-party image codec pack."), Lang._("Common.Ashapplication.ErrorLoadingImages.caption", "Cannot start application"), MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }

        /// <summary>
        /// Writes and deletes a temp file; only the create and write have to succeed, a failed
        /// delete is ignored.
        /// </summary>
        private bool checkLogfileWritableInTemp()
        {
            try
            {
                Peru.Uri uriTest = Peru.System.CreateTempFile("temp", "test");
                using (TextWriter w = new StreamWriter(Pathes.UriToNativePath(uriTest)))
                {
                    w.WriteLine(DateTime.Now);
                }

                try
                {
                    if (Peru.System.FileExists(uriTest))
                        Peru.System.DeleteFile(uriTest);
                }
                catch (Exception)
                {
                }

                return true;
            }
            catch (Exception)
            {
                // Try loading language files
                string sCurrentDirectory = System.IO.Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).FullName;
                string sLangPath = System.IO.Path.Combine(sCurrentDirectory, "lang\\");
                AshLangManager.AddEx(Pathes.NativePathToUri(sLangPath).ToString(), "CommonCS");
                AshLangManager.CurrentLanguage = LanguageID.SystemLanguageID;

                MessageBox.Show(Lang._("Common.Ashapplication.ErrorTempFolderAccess.message", "Access denied on temp folder."), Lang._("Common.Ashapplication.ErrorTempFolderAccess.caption", "Cannot start application"), MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }

        private void showTaskbarObjectMissingError()
        {
            // Try loading language files
            string sCurrentDirectory = System.IO.Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).FullName;
            string sLangPath = System.IO.Path.Combine(sCurrentDirectory, "lang\\");
            AshLangManager.AddEx(Pathes.NativePathToUri(sLangPath).ToString(), "CommonCS");
            AshLangManager.CurrentLanguage = LanguageID.SystemLanguageID;

            MessageBox.Show(Lang._("Common.Ashapplication.TaskbarCreationError.message", "Could not initialize TaskBar object. Please reinstall the .net framework."), 
                            Lang._("Common.Ashapplication.TaskbarCreationError.caption", "Cannot start application"), MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        
        /// <summary>
        /// Creates the shell taskbar COM object up front, so a broken registration ends startup
        /// with a message instead of failing later.
        /// </summary>
        private bool checkADWCleanerDestroysNetTaskbar()
        {
            // Exception handling:
            //  HRESULT: 0x80040154 if WMP 9 is not installed
            //  HRESULT: 0x80004002 Fix by adwcleaner so old DLL is not actually registered 
            //  HRESULT: 0x8000FFFF Disable all spyware driver impressions (residents files)

            // So we simply try an explicit check here
            Guid taskbarListGuid = new Guid("56FDF344-FD6D-11D0-958A-006097C9A090");
            // With throwOnError false an unknown CLSID yields null rather than an exception.
            Type typeTaskBarList = Type.GetTypeFromCLSID(taskbarListGuid, false);

            if ((object)typeTaskBarList == null)
            {
                showTaskbarObjectMissingError();
                return false;
            }

            try
            {
                object taskBarObject = Activator.CreateInstance(typeTaskBarList);
            }
            catch (COMException)
            {
                showTaskbarObjectMissingError();
                return false;
            }
            catch (OutOfMemoryException)
            {
                showTaskbarObjectMissingError();
                return false;
            }

            return true;
        }

        //this is the safest place to init logging - there are not really many places in the code
        //were you want to do it ;)
        public void InitializeLogManager()
        {
            //reinit log handler we moved it here since now we want to autoremove old logfiles etc
            string sModuleName = Util.GetFilenameFromUri(Peru.System.GetMainExecutableFile());
            // Uses the executable file name as module name and INFO level unless
            // LogLevelOverrideForRelease is set; both overrides must be set before this runs in
            // OnStartup (e.g. in BeforeStartup) to take effect.
            Common.Logging.Classes.LogfileManager.Instance.Initialize(sModuleName, "", LogLevelOverrideForRelease ?? Common.Logging.Interfaces.LogLevel.INFO, LogFolderOverridePath); 
        }

        public string LogFolderOverridePath { get; set; }

        public LogLevel? LogLevelOverrideForRelease { get; set; }

        /// <summary>
        /// The checks run in order codecs, temp folder, taskbar, then BeforeStartup; any failure
        /// exits with code 0 before the splash is shown.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            //Quit if we're called with /exit
            //Comes in handy for installers, so we can force-close the
            //application without resorting to murder
            bool forceExit = e.Args != null && (e.Args.Contains("/exit") || e.Args.Contains("-exit"));
            if (forceExit)
            {
                Util.FindAndKillProcess(ExeName);
                EnvironmentExit(0);
                return;
            }


            // Perform basic compatibility checks.
            // It is *very important* to do this check before showing the
            // splash screen, since the splash screen sometimes crashes
            // (rarely) for invalid image codecs installed on the system

            //first Check if user creates his own ImageCodec set, such as FastStone codec package overwrite some stuff so
            //that wpf doesn't load some images correctly
            if (!checkInvalidExternalCodecs())
            {
                EnvironmentExit(0);
                return;
            }

            if (!checkLogfileWritableInTemp())
            {
                EnvironmentExit(0);
                return;
            }

            if (!checkADWCleanerDestroysNetTaskbar())
            {
                EnvironmentExit(0);
                return;
            }

            if (BeforeStartup != null && !BeforeStartup(null, e))
            {
                EnvironmentExit(0);
                return;
            }

            // Does nothing unless InitSplash was called with a non-null image.
            ShowSplash();

            AllocationTracker.Instance.Init();

            // Fake progress steps 0.25, 0.66 and 1.0 are shown only when autoProgress was
            // requested and a splash exists.
            bool hasMockAsyncSplashProgress = m_bAutoProgress && (m_splash != null);
            if (hasMockAsyncSplashProgress) SplashProgress = 0.25;

            InitializeLogManager();

            // Handlers are attached only after logging is initialized, so exceptions before this
            // point are not logged here.
            if ((m_features & Features.EnableExceptionHandling) == Features.EnableExceptionHandling)
            {
                DispatcherUnhandledException += AshApplication_DispatcherUnhandledException;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                string sCrashfileName = Common.Logging.Classes.LogfileManager.Instance.CreateCrashlogFilenameForLibrary("peru.dll");
                CrashHandler.init(sCrashfileName, "peru.dll", "");
            }

            if (hasMockAsyncSplashProgress) SplashProgress = 0.66;

            if (AfterStartup != null && !AfterStartup(null, e))
            {
                EnvironmentExit(0);
                return;
            }

            if (hasMockAsyncSplashProgress)
            {
                SplashProgress = 1.0;
                // Short pause so the full progress bar is visible before the splash closes.
                Thread.Sleep(100);
            }

            //Gui may be closed
            if (m_bAutoCloseSplash == true)
                CloseSplash();
        }

        #region Crashlogs
        /// <summary>
        /// Create a valid logfilename.
        /// </summary>
        /// <param name="sModuleName">The name of the module (not file path). Original file extension is not necessary, ".log" is appended automatically</param>
        /// <returns></returns>
        public string CreateLogFilenameForModule(String sModuleName)
        {
           return  Common.Logging.Classes.LogfileManager.Instance.CreateLogFilenameForModule(sModuleName);    
        }

        /// <summary>
        /// Create a valid crashlogfilename.
        /// </summary>
        /// <param name="sModuleName">The name of the module (not file path). Original file extension is not necessary, ".log" is appended automatically</param>
        /// <returns></returns>
        public string CreateCrashlogFilenameForLibrary(String sModuleName)
        {
            return Common.Logging.Classes.LogfileManager.Instance.CreateCrashlogFilenameForLibrary(sModuleName);  
        }

        /// <summary>
        /// find out if there are crashlogfiles at all
        /// </summary>
        /// <returns></returns>
        public bool HasCrashLogs()
        {
          return Common.Logging.Classes.LogfileManager.Instance.HasCrashes();
        }

        /// <summary>
        /// Get all crashlogfilenames, including the actual log
        /// </summary>
        /// <returns></returns>
        public string[] GetLogFileList_ActualLogAndAllCrashes()
        {
            return Common.Logging.Classes.LogfileManager.Instance.ActualLogAndAllCrashes();
        }

        /// <summary>
        /// Get all logfilenames, including all crashlogfiles, and the actual log
        /// </summary>
        /// <returns></returns>
        public string[] GetLogFileList_AllLogsAndAllCrashes()
        {
            return Common.Logging.Classes.LogfileManager.Instance.AllLogsAndAllCrashes();
        }

        /// <summary>
        /// Delete all crashlogs, apart from the really important ones
        /// </summary>
        public void CleanupLastCrashes()
        {
            LogfileManager.Instance.CleanupLastCrashes();
        }
        #endregion


        [Flags]
        protected enum Features
        {
            None = 0,
            EnableExceptionHandling = 0x00000002,
        }

        /// <summary>
        /// Show splash dialog.
        /// </summary>
        /// <param name="backgroundImage">Image for background</param>
        /// <param name="betaLogo">enable to indicate Beta</param>
        /// <param name="hasProgress">enable to display progressbar</param>
        /// <param name="autoClose">Close on application startup or not</param>
        /// <remarks>Make sure to call this before the dispatcher is run. You may need to override the OnStartup method</remarks>
        public void InitSplash(ImageSource backgroundImage, bool betaLogo, bool hasProgress, bool autoClose, bool autoProgress = false)
        {
            // A null image leaves the splash unset, so ShowSplash later does nothing.
            if (backgroundImage == null)
                return;

            m_bAutoCloseSplash = autoClose;
            m_bAutoProgress = autoProgress;

            m_splash = new SplashDialog(betaLogo, hasProgress);

            if (m_splash != null)
                m_splash.SplashImage = backgroundImage;

        }

        /// <summary>
        /// Show the splash.
        /// </summary>
        protected void ShowSplash()
        {
            // Blocks until the fade-in finishes, pumping messages every 10 ms, since the fade
            // animation needs the dispatcher to run.
            if ((m_splash == null) || (m_splash.IsVisible == true))
                return;

            AutoResetEvent splashShownEvent = new AutoResetEvent(false);

            // NOTE after setting a thread to STA your GUI must not be shown by a foreign thread
            m_splash.OnFadeInComplete += (s) =>
            {
                splashShownEvent.Set();
            };

            m_splash.ShowSplash();


            while (!splashShownEvent.WaitOne(10))
                DoEvents();
        }

        public double SplashProgress
        {
            get { return m_splash != null ? m_splash.CurrentProgress : 0; }
            set
            {
                // Setting progress without a splash is ignored; reading it then returns 0.
                if (m_splash == null)
                    return;

                m_splash.CurrentProgress = value;
                DoEvents();
            }
        }

        /// <summary>
        /// Close the splash.
        /// </summary>
        public void CloseSplash()
        {
            // Clears the reference, so repeated calls and a later ShowSplash do nothing.
            if (m_splash != null)
                m_splash.HideSplash();

            m_splash = null;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (Application.Current == null)
                return;
            //Only interested in exceptions          
            //If something goes wrong in this code there isn't really a lot we can do...
            if (Common.Logging.Classes.LogfileManager.Instance != null && e.ExceptionObject is Exception)
            {
                Common.Logging.Classes.LogfileManager.Instance.LogException((Exception)e.ExceptionObject);
            }
            else if (Common.Logging.Classes.LogfileManager.Instance != null)
            {
                Common.Logging.Classes.LogfileManager.Instance.LogException("unknown exception");
            }
        }


        /// <summary>
        /// Dispatcher unhandled exception handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <remarks>set the e.Handled = true, to continue operation</remarks>
        private void AshApplication_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (Application.Current == null)
                return;

            if (Common.Logging.Classes.LogfileManager.Instance != null)
            {
                if (e.Exception != null)
                    Common.Logging.Classes.LogfileManager.Instance.LogException(e.Exception);
                else
                    Common.Logging.Classes.LogfileManager.Instance.LogException("unknown exception");
            }

            String message = Lang._("Common.Ashapplication.Error.message", "An unexpected error occured. Please restart the program and ask the user support for further assistence.");
            String caption = Lang._("Common.Ashapplication.Error.caption", "Unexpected error");

            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Hand);
            // Handled stays false, so after the message the exception still ends the application.
            e.Handled = false;
        }

        public string ExeName
        {
            get
            {
                return Util.GetFilenameFromUri(Peru.System.GetMainExecutableFile());

            }
        }

        public string ApplicationPath
        {
            get
            {
                Peru.Uri uri = Peru.System.GetMainExecutableFile();
                Peru.Uri uriParent = uri.ParentFolderURI;
                return Pathes.UriToNativePath(uriParent);
            }
        }

        public Peru.Uri ApplicationPathUri
        {
            get
            {
                Peru.Uri uri = Peru.System.GetMainExecutableFile();
                return Pathes.GetParentFolderUri(uri);
            }
        }

        protected String LanguagePath
        {
            get
            {
                // ApplicationPath is expected to end with a separator for this concatenation to
                // form a folder path.
                return ApplicationPath + "lang\\";

            }
        }


        private String skinPath;

        /// <summary>
        /// The skin path is resolved relative to the executable folder and replaces all merged
        /// dictionaries; a load failure propagates after EndInit.
        /// </summary>
        protected String SkinPath
        {
            set
            {
                skinPath = value;
                try
                {
                    Resources.BeginInit();

                    Peru.Uri uriSkin = new Peru.Uri(ApplicationPathUri, new Peru.Uri(skinPath));
                    Stream xamlStream = new FileStream(Pathes.UriToNativePath(uriSkin), FileMode.Open, FileAccess.Read);

                    ResourceDictionary skins = (ResourceDictionary)XamlReader.Load(xamlStream);
                    Resources.MergedDictionaries.Clear();
                    Resources.MergedDictionaries.Add(skins);
                }
                finally
                {
                    Resources.EndInit();
                }
            }
            get
            {
                return skinPath;

            }
        }

        private DispatcherTimer m_idleTimer;

        private bool m_bAutoCloseSplash = true;

        private readonly Features m_features;

        private ExitOptions m_doOnExit;

        public ExitOptions OnExitAction
        {
            get
            {
                return m_doOnExit;
            }
            set
            {
                // Only stored; the option is acted on in OnExit.
                if (m_doOnExit == value)
                {
                    return;
                }
                m_doOnExit = value;

            }
        }
    }
}
