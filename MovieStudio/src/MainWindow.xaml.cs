/*
 * Runs the application's main window. It keeps one active module (a wizard) in its content area,
 * switches between the animated main menu and that module, and routes menu commands, project
 * loading and saving, and the autosave timer through it. Startup happens in order: Loaded restores
 * the bounds and initializes the native GUI, then ContentRendered shows startup errors, offers the
 * autosave restore, builds the menu and shortcuts, and calls ShowStartupWindow. Projects are
 * loaded and saved through Moviestudio.Instance, and settings keys keep the current project path
 * in step with the autosave and last-project copies. Long blocking work runs under a progress
 * overlay that can have an abort button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using Ash_Inet;
using Ash_Lang2;
using Ash_Lang2.Interop;
using Common;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using LangID2.Interop;
using MovieStudio.Classes;
using MovieStudio.Controls;
using MovieStudio.Dialogs;
using MovieStudio.Interfaces;
using MovieStudio.Interop;
using MovieStudio.Interop.ItemData;
using Peru;
using utils = MovieStudio.Classes.utils;
using Uri = Peru.Uri;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Classes.ChromelessShortCutWindow
    {
        #region Members

        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Set by the constructor to the window being built and read through Instance; code in this
        /// class often calls Instance rather than this.
        /// </summary>
        private static MainWindow g_MainWindow = null;

        private FilterEffectsProvider m_FilterEffectsProvider;

        private TransitionDetailProvider m_TransitionDetailProvider;

        private EffectsDetailProvider m_EffectsDetailProvider;

        /// <summary>
        /// Created, replaced or dropped by UpdateProjectAutoSave, and null while autosave is
        /// disabled in the settings, so every use checks it for null first.
        /// </summary>
        private DispatcherTimer m_autoSaveTimer;

        /// <summary>
        /// The wizard shown in contentControl. Saving, loading, unsaved-change checks, aborts and
        /// unlisted commands all go through it. The wizard starters set it, and the fade-out in
        /// ShowStartupWindow clears it.
        /// </summary>
        private IMainWindowModule m_activeModule;

        /// <summary>
        /// The operation RunLongOperationWithEndlessProgress is waiting on, which the abort button
        /// signals; null when nothing is running.
        /// </summary>
        private LongOperation m_longOperation;

        /// <summary>
        /// Path that the next user Save writes to. Null makes Save fall back to Save As. After an
        /// autosave or last-project copy is loaded, it holds the path recorded in the settings, not
        /// the copy's own path.
        /// </summary>
        private Uri m_currentProjectURI;

        /// <summary>
        /// Timeline control of the active wizard. Only the two create-movie starters set it and
        /// ShowStartupWindow clears it, so it is null while the convert or cut-commercials wizard
        /// runs.
        /// </summary>
        internal MainWindowUserControl m_mainWindowUserControl;

        /// <summary>
        /// Becomes true on the first ContentRendered; MainWindow_Closed stores the window bounds
        /// only when it is set.
        /// </summary>
        private bool m_bWasVisible;

        public bool bScreenResoultionChecked;

        /// <summary>
        /// Backing field of AutoSaveAllowed; the tick handler and UpdateProjectAutoSave both read
        /// it to decide whether the timer runs.
        /// </summary>
        private bool m_bAutoSaveAllowed;

        /// <summary>
        /// Shared enable state for the New and Save menu items, passed to ProjectButton and the
        /// menu factory in InitMainMenu and switched by the load and startup paths.
        /// </summary>
        private MenuItemData m_MenuItemData = new MenuItemData();

        /// <summary>
        /// Cache for DefaultPictureItemLength; -1, or any value not above zero, means it has not
        /// yet been read from the settings.
        /// </summary>
        private double m_fDefaultPictureItemLength = -1;

        /// <summary>
        /// Cache for DefaultTransitionItemLength, with the same -1 meaning of not yet read.
        /// </summary>
        private double m_fDefaultTransitionItemLength = -1;

        /// <summary>
        /// Cache for DefaultOverlayItemLength, with the same -1 meaning of not yet read.
        /// </summary>
        private double m_fDefaultOverlayItemLength = -1;

        /// <summary>
        /// Set in ContentRendered from App's crash-log check.
        /// </summary>
        public bool HadCrashLastTime { get; set; }

        /// <summary>
        /// Replaced by a fresh instance in initSettings before each wizard start or project load.
        /// </summary>
        public DisplaySettings Settings { get; set; }

        /// <summary>
        /// Setting the same value returns at once. Otherwise an existing timer is started or
        /// stopped to match. With no timer yet, only the flag changes, and UpdateProjectAutoSave
        /// applies it when it builds the timer.
        /// </summary>
        public bool AutoSaveAllowed
        {
            get
            {
                return m_bAutoSaveAllowed;
            }
            set
            {
                if (m_bAutoSaveAllowed == value)
                    return;

                m_bAutoSaveAllowed = value;

                if (m_autoSaveTimer != null)
                {
                    if (m_bAutoSaveAllowed && !m_autoSaveTimer.IsEnabled)
                        m_autoSaveTimer.Start();
                    else if (!m_bAutoSaveAllowed && m_autoSaveTimer.IsEnabled)
                        m_autoSaveTimer.Stop();
                }
            }
        }

        public static MainWindow Instance
        {
            get { return g_MainWindow; }
        }

        #endregion Members

        #region Constructor

        /// <summary>
        /// Instance is assigned before InitializeComponent and Init, so Instance already returns
        /// this window while they run. Autosave starts disallowed, and the handlers wired here
        /// drive the startup order: Loaded, then ContentRendered.
        /// </summary>
        public MainWindow()
        {
            m_bAutoSaveAllowed = false;
            bScreenResoultionChecked = false;
            g_MainWindow = this;
            InitializeComponent();
            Title = Codeman.ApplicationName;

            HadCrashLastTime = false;

            Init();
            AllowsTransparency = false;

            TopMovableArea = 30;

            ResizeBorderSize = 8;

            ContentRendered += MainWindow_ContentRendered;
            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
            Closing += MainWindow_Closing;
            StateChanged += MainWindow_StateChanged;

            // The logo starts at its big position outside the top; ShowStartupWindow later moves
            // it to the main-menu position.
            logoControl.GotoPosition(LogoControl.LogoPositions.Big_TopOut, null);
        }

        #endregion Constructor

        #region Override Methods


        /// <summary>
        /// Runs one operation under the endless progress overlay and blocks the caller until it
        /// finishes. An operation still recorded from earlier is waited for and disposed first, so
        /// at most one is tracked at a time. Returns false only for null; otherwise true once the
        /// operation has been waited on and disposed.
        /// </summary>
        public bool RunLongOperationWithEndlessProgress(LongOperation operation)
        {
            if (operation == null)
                return false;

            if (m_longOperation != null)
            {
                WaitUntilLongOperationFinished(m_longOperation);
                m_longOperation = null;
            }

            m_longOperation = operation;
            // The abort button is shown only if the operation asks for it; its click sets the
            // operation's AbortSignal.
            LongProgressAbortButton.Visibility = m_longOperation.ShowAbortButton ? Visibility.Visible : Visibility.Collapsed;
            
            m_longOperation.Start();
            // Dispatcher.Invoke runs the start animation synchronously, so the overlay's begin
            // storyboard has started before this method blocks in the wait below.
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    this.BeginStoryboard((Storyboard)Resources["beginLengthyProgress"]);
                }));

            // Waits, disposes and queues the end animation. The field is cleared afterwards so the
            // abort button's null check no longer finds the disposed operation.
            WaitUntilLongOperationFinished(m_longOperation);
            m_longOperation = null;
            
            return true;
        }

        /// <summary>
        /// Wait on the result of the "longOperation", disposes the operation 
        /// and perform an end end operation in the dispatcher thread to run a storyboard.
        /// </summary>
        /// <param name="operation"></param>
        private void WaitUntilLongOperationFinished(LongOperation operation)
        {
            if (operation == null)
                return;

            LongOperation op = operation;
            op.WaitUntilFinished();
            op.Dispose();

            // BeginInvoke only queues the end storyboard; it starts when the dispatcher reaches it
            // after the current work.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                this.BeginStoryboard((Storyboard)Resources["endLengthyProgress"]);
            }), null);
        }

        /// <summary>
        /// Convenience message, to create a LongOperation instance with 'action' and also to automatically show this instances' progressOverlay.
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        public bool RunLongOperationWithEndlessProgress(Action<ManualResetEvent> action, bool bShowAbortButton = false)
        {
            // Wraps the action in a new LongOperation; the abort button stays hidden unless
            // bShowAbortButton is true.
            return RunLongOperationWithEndlessProgress(new LongOperation(bShowAbortButton, action));
        }

        /// <summary>
        /// Confirms if changes should be dismissed before e.g. creating a new movie.
        /// </summary>
        /// <returns>False if action was not confirmed because changes were unsaved - True if no changes were done or change loss was desired</returns>
        private bool EnsureChangesSaved()
        {
            // Asks only when a module is active and reports unsaved changes; with no module or no
            // changes it returns true without a dialog. A No answer returns false, and callers
            // then leave the current work in place.
            if ((m_activeModule != null) && (m_activeModule.HasUnsavedChanges()))
            {
                if (MessageDialog.Show(Lang._("Moviestudio.MainWindow.Warning.UnsavedChangesLoss", "Do you really want to abort the process?\nAny unsaved data will be lost."), Codeman.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    return true;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing for the module when none is active. With an active one, the user is asked
        /// only when the exit option is JustExit; any other option counts as Yes. Closing is
        /// cancelled on No, or if the module cannot abort its running processes; otherwise the
        /// module cleans up.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (m_activeModule != null)
            {
                // Trigger abort of processes when trying to close the program
                MessageBoxResult result = MessageBoxResult.Yes;
                if (utils.ApplicationOnExitAction == AshApplication.ExitOptions.JustExit)
                    result = MessageDialog.Show(Lang._("Moviestudio.MainWindow.Warning.UnsavedChangesLoss", "Do you really want to abort the process?\nAny unsaved data will be lost."), Codeman.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }

                if ((m_activeModule != null) && (!m_activeModule.AbortRunningProcesses()))
                {
                    //if the abort failed, its probably better to not exit than having an application with a not responding exit-process
                    e.Cancel = true;
                    return;
                }

                // CleanUp runs only after the abort succeeded, on the path where closing goes on.
                if (m_activeModule != null)
                    m_activeModule.CleanUp();
            }

            // Stopping the timer and clearing the flag keeps a later tick from saving while the
            // window closes.
            if (m_autoSaveTimer != null)
                m_autoSaveTimer.Stop();

            m_bAutoSaveAllowed = false;
        }

        /// <summary>
        /// Sent as a main command; it reaches the default branch of HandleMainCommand and so goes
        /// to the active module, if one exists.
        /// </summary>
        void MainWindow_StateChanged(object sender, EventArgs e)
        {
            HandleMainCommand(MainCommands.WindowStateChanged);
        }

        /// <summary>
        /// Bounds are stored only if the window was ever rendered, so a window closed before it
        /// showed leaves the saved position untouched.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            if (m_bWasVisible)
                storeWindowPosition();
        }

        /// <summary>
        /// TryFindResource returns null when the key is missing, and callers use the result without
        /// a check.
        /// </summary>
        public Storyboard DefaultFadeInStoryboard { get { return TryFindResource("defaultFadeInStoryboard") as Storyboard; } }

        public Storyboard DefaultFadeOutStoryboard { get { return TryFindResource("defaultFadeOutStoryboard") as Storyboard; } }

        /// <summary>
        /// Restores the window position and initializes the native GUI part
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            restoreWindowPostition();
            Title = Codeman.ApplicationName;

            // Reading the first-start flag also clears it in the settings, so it is true for one
            // launch only.
            bool bIsFirstStart = CheckFirstStart();
            Moviestudio.Instance.InitGUI(Codeman.ApplicationName, Codeman.ProductNumber, Codeman.UpdateVersionShort, false, Codeman.WindowsRegistryKey, AshLangManager.CurrentLanguage.FullID);
            VideoPreviewItemCache.Instance.CleanupCacheOldItems();

            dolbyLogoBorder.Visibility = Visibility.Collapsed;

            // A failure creating the taskbar info is logged and leaves TaskbarItemInfo null, so
            // loading still completes.
            try
            {
                log.Info("Init TaskbarItemInfo");
                TaskbarItemInfo = new TaskbarItemInfo();
            }
            catch (Exception ee)
            {
                TaskbarItemInfo = null;
                log.Exception(ee);
            }
        }

        /// <summary>
        /// The logo is shown only when the native side reports NvEncSupport as ES_TRUE; otherwise
        /// the border keeps its current visibility.
        /// </summary>
        public void ShowCudaLogo()
        {
            if (Moviestudio.Instance.NvEncSupport == Constants.MovieStudioNvEncSupport.ES_TRUE)
            {
                cudaLogoBorder.Visibility = Visibility.Visible;
                
                cudaLogoBorder.BeginStoryboard(DefaultFadeInStoryboard);
            }
        }

        /// <summary>
        /// The shared fade-out resource is cloned so the Completed handler attaches to a private
        /// copy and does not build up on the resource. The border collapses only after the fade
        /// ends.
        /// </summary>
        public void HideCudaLogo()
        {
            Storyboard cloned = DefaultFadeOutStoryboard.Clone();
            cloned.Completed += (s, e) =>
            {
                cudaLogoBorder.Visibility = Visibility.Collapsed;
            };
            cudaLogoBorder.BeginStoryboard(cloned);
        }

        /// <summary>
        /// The border and the logo inside it are both made visible before the fade-in starts.
        /// </summary>
        public void ShowDolbyLogo()
        {
            dolbyLogoBorder.Visibility = Visibility.Visible;
            dolbyLogo.Visibility = Visibility.Visible;

            dolbyLogoBorder.BeginStoryboard(DefaultFadeInStoryboard);
        }

        /// <summary>
        /// Uses the same clone-then-collapse steps as HideCudaLogo, for the other logo border.
        /// </summary>
        public void HideDolbyLogo()
        {
            Storyboard cloned = DefaultFadeOutStoryboard.Clone();
            cloned.Completed += (s, e) =>
            {
                dolbyLogoBorder.Visibility = Visibility.Collapsed;
            };
            dolbyLogoBorder.BeginStoryboard(cloned);
        }

        #region Autosave

        /// <summary>
        /// Stops the timer while saving, so the next interval counts from the end of this save.
        /// Failures are logged and do not end autosave. If autosave was disallowed in the meantime,
        /// the timer stays stopped until the AutoSaveAllowed setter restarts it.
        /// </summary>
        void m_autoSaveTimer_Tick(object sender, EventArgs e)
        {
            var timer = (DispatcherTimer)sender;
            timer.Stop();

            Peru.Debug.OutputDebugString("autosavetimer tick\n");
            if (m_bAutoSaveAllowed)
            {
                try
                {
                    // saveProjectToURI returns without writing when no module is active, so ticks
                    // on the main menu do nothing.
                    saveProjectToURI(Moviestudio.Instance.AutosaveURI, ProjectSaveType.st_AutoStore, false);
                }
                catch (Exception ex)
                {
                    log.Exception(ex);
                }

                timer.Start();
            }
        }

        #endregion Autosave

        #endregion Override Methods

        #region Methods

        ///<summary> Brings the accordion view to the front</summary>
        ///<param name="m_TrackType">The type of track to show</param>
        internal void switchAccordionView(TrackType m_TrackType)
        {
            if (m_mainWindowUserControl != null)
                m_mainWindowUserControl.switchAccordionView(m_TrackType);
        }

        /// <summary>
        /// Passes the current project through the copy at SwitchToExpertUri. It saves with
        /// st_SwitchToExpertMode, then loads that copy back, which picks a wizard from the stored
        /// project type and rebuilds the module. If the load fails, the missing files are listed
        /// and the startup window is queued. Exceptions are only logged.
        /// </summary>
        public void SwitchToExpertMode()
        {
            if (MessageDialog.Show(Lang._("Moviestudio.MainWindow.Warning.SwitchingToExpertMode", "Do you really want to enter expert mode?"), Codeman.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                log.Info("Switching to expert mode...");
                DoAnalytics(GlobalDefines.AnalyticsSwitchToExpertMode);

                Uri uri = Moviestudio.Instance.SwitchToExpertUri;
                saveProjectToURI(uri, ProjectSaveType.st_SwitchToExpertMode, false);

                Dictionary<Uri, int> dict = new Dictionary<Uri, int>();
                bool result = loadProjectFromURI(uri, ProjectSaveType.st_SwitchToExpertMode, ref dict, false);
                if (!result)
                {
                    showMissingFilesDialog(dict);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ShowStartupWindow();
                    }), null);
                }
            }
            catch (Exception ex)
            {
                log.Exception(ex);
            }
        }

        /// <summary>
        /// Always discards the old timer, and builds a new one only when autosave is enabled in the
        /// settings (default on). The interval is clamped to 1 to 30 minutes: a stored 45 gives 30
        /// (1800 s) and 0 gives 1 (60 s). The new timer starts only if autosave is currently
        /// allowed.
        /// </summary>
        internal void UpdateProjectAutoSave()
        {
            if (m_autoSaveTimer != null)
                m_autoSaveTimer.Stop();

            m_autoSaveTimer = null;

            if (Instance.LoadInt(GlobalDefines.REG_AUTOSAVE_ENABLED, 1) != 0)
            {
                m_autoSaveTimer = new DispatcherTimer();
                int nMinutes = Math.Max(1, Math.Min(Instance.LoadInt(GlobalDefines.REG_AUTOSAVE_EVERY_X_MINUTE, 5), 30));
                m_autoSaveTimer.Interval = TimeSpan.FromSeconds(nMinutes * 60);
                m_autoSaveTimer.Tick += m_autoSaveTimer_Tick;
                if (m_bAutoSaveAllowed)
                    m_autoSaveTimer.Start();
            }
        }

        /// <summary>
        /// Writes the maximized flag and the window's left, top, width and height, truncated to
        /// integers; restoreWindowPostition reads the same keys.
        /// </summary>
        private void storeWindowPosition()
        {
            bool bMinimized = this.Maximized;

            StoreInt(GlobalDefines.REG_LAST_WINDOW_MAXIMIZED, bMinimized ? 1 : 0);
            StoreInt(GlobalDefines.REG_LAST_WINDOW_POSITION_X, (int)this.Left);
            StoreInt(GlobalDefines.REG_LAST_WINDOW_POSITION_Y, (int)this.Top);
            StoreInt(GlobalDefines.REG_LAST_WINDOW_SIZE_W, (int)this.Width);
            StoreInt(GlobalDefines.REG_LAST_WINDOW_SIZE_H, (int)this.Height);
        }

        /// <summary>
        /// The default size is 80% of the primary screen's working area, centred in it. For
        /// example, a 1920 by 1040 area at 0,0 gives 1536 by 832 at 192,104. Stored values replace
        /// these defaults and pass through correctWindowCoordinates before they are applied.
        /// </summary>
        private void restoreWindowPostition()
        {
            const double fPercentMult = 0.8;

            int nWidth = (int)(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width * fPercentMult);
            int nHeight = (int)(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height * fPercentMult);

            int nDefaultX = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Left + (System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width - nWidth) / 2;
            int nDefaultY = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Top + (System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height - nHeight) / 2;


            //Value: zero = nicht maximiert; Nonzero = maximiert
            bool bMaximized = LoadInt(GlobalDefines.REG_LAST_WINDOW_MAXIMIZED, 0) != 0;

            int nWindowPosX = LoadInt(GlobalDefines.REG_LAST_WINDOW_POSITION_X, nDefaultX);
            int nWindowPosY = LoadInt(GlobalDefines.REG_LAST_WINDOW_POSITION_Y, nDefaultY);
            int nWidth2 = LoadInt(GlobalDefines.REG_LAST_WINDOW_SIZE_W, nWidth);
            int nHeight2 = LoadInt(GlobalDefines.REG_LAST_WINDOW_SIZE_H, nHeight);

            correctWindowCoordinates(ref nWindowPosX, ref nWindowPosY, ref nWidth2, ref nHeight2, false);
            Width = nWidth2;
            Height = nHeight2;
            Left = nWindowPosX;
            Top = nWindowPosY;
        }

        /// <summary>
        /// The default of 1 means a missing key counts as the first start. Storing 0 straight away
        /// makes every later call return false.
        /// </summary>
        private bool CheckFirstStart()
        {
            bool bIsFirstStart = LoadInt(GlobalDefines.REG_FIRSTSTART, 1) != 0;
            StoreInt(GlobalDefines.REG_FIRSTSTART, 0);

            return bIsFirstStart;
        }

        /// <summary>
        /// Builds and sends a problem report through Ash_Inet2. It can first clear earlier files,
        /// then adds log files, slave logs and a temporary ADAV log, and sends with this window's
        /// handle. Log files are added only when bForceAllFiles is set or crash logs exist. Forcing
        /// takes all logs and crashes; otherwise it takes the current log and all crashes.
        /// </summary>
        public void SendReport(bool bClearOldLogs, string sThoughts, string sSpecialTitle, bool bForceAllFiles)
        {
            if (bClearOldLogs)
            {
                Ash_Inet.Ash_Inet2.ainet_ProblemReportClearFiles();
            }

            if (bForceAllFiles || ((App)App.Current).HasCrashLogs())
            {
                //filter logfiles
                string[] files;
                if (bForceAllFiles)
                {
                    files = ((App)App.Current).GetLogFileList_AllLogsAndAllCrashes();
                }
                else
                {
                    files = ((App)App.Current).GetLogFileList_ActualLogAndAllCrashes();
                }

                //add to report
                foreach (string file in files)
                {
                    Ash_Inet.Ash_Inet2.ainet_ProblemReportAddFile(file);
                }
            }

            Moviestudio.Instance.AddSlaveLogs();

            //adav log
            Uri adavLogUri = Peru.System.CreateTempFile("adavlog_", ".log");

            if (adavLogUri != null)
            {
                if (Adav2.Interop.ADAV.IsInitialized)
                {
                    string sSystemInfoText = Adav2.Interop.ADAV.SystemInfoText;
                    string sLogText = Adav2.Interop.ADAV.LogText;
                    try
                    {
                        using (StreamWriter w = new StreamWriter(Pathes.UriToNativePath(adavLogUri)))
                        {
                            w.WriteLine(sSystemInfoText);
                            w.WriteLine(sLogText);
                        }
                    }
                    catch (Exception)
                    {
                        //ignore
                    }
                }

                try
                {
                    Ash_Inet.Ash_Inet2.ainet_ProblemReportAddFile(Pathes.UriToNativePath(adavLogUri));
                }
                catch (Exception)
                {
                    //ignore
                }
            }

            // EnsureHandle creates the native window handle if none exists yet, so the send gets
            // this window as parent.
            Ash_Inet.Ash_Inet2.ainet_ProblemReportSend(AshInetInteropWindow.EnsureHandle());
        }

        /// <summary>
        /// Starts from the system language, using en-us when that ID is empty, and lets the stored
        /// setting override it. The result becomes the current UI language and is also set as the
        /// Ash_Inet2 product language.
        /// </summary>
        private void setCurrentLanguage()
        {
            string sLang = LangID2.Interop.LanguageID.SystemLanguageID.FullID;
            if (sLang.Length == 0)
                sLang = "en-us";

            sLang = Moviestudio.Instance.LoadString(GlobalDefines.REG_CURRENT_LANGUAGE, sLang);
            LangID2.Interop.LanguageID langID = new LangID2.Interop.LanguageID(sLang);

            log.Info("PoApp setting the current language to " + sLang);

            AshLangManager.CurrentLanguage = new LangID2.Interop.LanguageID(sLang);

            Ash_Inet.Ash_Inet2.ainet_SetProductLang(langID.FullID);
        }

        /// <summary>
        /// Only an accepted dialog changes anything. The current language after the dialog is
        /// stored and passed to Ash_Inet2, and the main menu is rebuilt so its texts follow.
        /// </summary>
        private void OnChangeLanguage()
        {
            LanguageDialog dlg = new LanguageDialog("MovieStudioCS", "", "");
            dlg.CenterOnParent(this);
            dlg.Header = new Controls.HeaderUserControl();
            if (dlg.HandleShowModal())
            {
                StoreString(GlobalDefines.REG_CURRENT_LANGUAGE, AshLangManager.CurrentLanguage.FullID);
                Ash_Inet.Ash_Inet2.ainet_SetProductLang(AshLangManager.CurrentLanguage.FullID);

                //update menu
                InitMainMenu();
            }
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// Provides a native interop helper to access the window handle
        /// </summary>
        public WindowInteropHelper AshInetInteropWindow
        {
            // Created on first use and reused, so every caller shares one helper for this window.
            get
            {
                if (m_ashInetWindowInteropHelper == null)
                    m_ashInetWindowInteropHelper = new WindowInteropHelper(this);

                return m_ashInetWindowInteropHelper;
            }
        }

        private WindowInteropHelper m_ashInetWindowInteropHelper = null;

        /// <summary>
        /// Set once the deferred startup work in ContentRendered has run, so a later
        /// ContentRendered does not repeat it.
        /// </summary>
        private bool m_bShownHandled = false;

        #endregion Properties

        #region Event Handlers

        /// <summary>
        /// Occurs after the window is displayed for the first time
        /// May perform startup checks like crashhandling, license checks, update checks
        /// </summary>
        private void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            // The crash flag is taken from App before the deferred work queued below runs.
            if (Application.Current != null)
                HadCrashLastTime = ((App)Application.Current).HasCrashLogs();

            m_bWasVisible = true;
            // Queued with BeginInvoke so the startup dialogs come after the first rendered frame
            // and not inside the event.
            Dispatcher.BeginInvoke(new Action(() =>
              {
                  // App.OnExit deletes the autosave file, so one found here was left by a
                  // session that did not end normally: offer to restore it.
                  bool bShowCrashDialogAgain = true;
                  if (!m_bShownHandled)
                  {

                      bool bForceApplicationClose = false;
                      // A startup error is logged and shown with an icon chosen by its type:
                      // exclamation for a warning, error for an error, information for any other
                      // type. Ignorable errors go through ShowIfNotIgnored under a key built from
                      // dialogs.show. plus their registry key. Yes is offered only when a report
                      // can be sent, and it sends a full report with old files cleared.
                      if (((App)App.Current).StartupError != null)
                      {
                          var appState = ((App)App.Current).StartupError;
                          log.Error(appState.ErrorType.ToString());
                          log.Error(appState.ErrorDescription);
                          string sCaption = appState.ErrorCaption;
                          string sDesc = appState.ErrorMessage;

                          if (appState.CanSendProblemReport)
                          {
                              sDesc = sDesc + "\n\n" + Lang._("MovieStudio.SendpropblemReport", "To help us diagnose and fix the problem, you can send us a report.\n\nDo you want to send the report now?");
                          }

                          MessageBoxImage img = MessageBoxImage.Information;
                          if (appState.ErrorType == StartupErrorCheck.StartupErrorType.Warning)
                          {
                              img = MessageBoxImage.Exclamation;
                          }
                          else
                          {
                              if (appState.ErrorType == StartupErrorCheck.StartupErrorType.Error)
                              {
                                  img = MessageBoxImage.Error;
                              }
                          }

                          MessageBoxResult result = MessageBoxResult.None;
                          if (appState.IsIgnorable)
                          {
                              result = MessageDialog.ShowIfNotIgnored(sDesc, sCaption, appState.CanSendProblemReport ? MessageBoxButton.YesNo : MessageBoxButton.OK, img, "dialogs.show." + appState.RegistryKey, MessageBoxResult.None);
                          }
                          else
                          {
                              result = MessageDialog.Show(sDesc, sCaption, appState.CanSendProblemReport ? MessageBoxButton.YesNo : MessageBoxButton.OK, img);
                          }

                          if (result == MessageBoxResult.Yes)
                          {
                              Instance.SendReport(true, appState.ErrorType + " " + appState.ErrorDescription, "Crash Report %APPNAME%", true);
                          }

                          // The forced close is read after the dialog and the report, so the user
                          // can still send a report before the app closes.
                          bForceApplicationClose = appState.ForceApplicationClose;
                      }

                      if (bForceApplicationClose)
                      {
                          CloseApp("forced by appcheck 1");
                          return;
                      }

                      // The restore offer only records the autosave path in App.AutoStoreFile;
                      // handleOpenFile loads it later, when ShowStartupWindow runs.
                      if (bShowCrashDialogAgain)
                      {
                          if (Peru.System.FileExists(Moviestudio.Instance.AutosaveURI))
                          {
                              String sCaptionOnCrash = Lang._("MovieStudio.Mainwindow.Autosavefound.Title", "Autosave file found");
                              if (MessageDialog.Show(Lang._("MovieStudio.Mainwindow.Autosavefound.Message", "An autosave file was found. Would you like to restore your previous session?"), sCaptionOnCrash, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                              {
                                  ((App)App.Current).AutoStoreFile = Pathes.UriToNativePath(Moviestudio.Instance.AutosaveURI);
                              }
                          }
                      }

                      //if no autosave file found, delete the key
                      if (!Peru.System.FileExists(Moviestudio.Instance.AutosaveURI))
                      {
                          StoreString(GlobalDefines.REG_STORE_AUTOSAVE, "");
                      }

                      //update autosavetimer
                      UpdateProjectAutoSave();


                      //call shown handler
                      m_bShownHandled = true;
                      // If the native side rejects the shown window, the app closes before the
                      // menu, shortcuts and startup window are set up.
                      if (!Moviestudio.Instance.OnWindowShown(Instance))
                      {
                          CloseApp("forced by appcheck 2");
                          return;
                      }

                      InitMainMenu();

                      InitMainWindowShortCuts();

                      // Besides showing the menu, this loads a file passed to the app or an
                      // accepted autosave, through handleOpenFile.
                      ShowStartupWindow();
                  }
              }), null);
        }

        /// <summary>
        /// Reads both pending paths from App and clears them, so each is acted on once. An autosave
        /// path wins over an open-file path and marks the load as st_AutoStore, which makes
        /// loadProjectFromURI restore the recorded project path. Returns true only when a file
        /// existed and loaded; a failed load also shows the missing-files dialog.
        /// </summary>
        private bool handleOpenFile(bool bLogProject)
        {
            string sOpenfile = ((App)App.Current).Openfile;
            ((App)App.Current).Openfile = String.Empty;

            string sAutoStore = ((App)App.Current).AutoStoreFile;
            ((App)App.Current).AutoStoreFile = String.Empty;

            ProjectSaveType saveType = ProjectSaveType.st_InitiatedByUser;
            if (sAutoStore.Length > 0)
                saveType = ProjectSaveType.st_AutoStore;
            string sWorkfile = (sAutoStore.Length > 0 ? sAutoStore : sOpenfile);

            if (!String.IsNullOrWhiteSpace(sWorkfile))
            {
                var uri = Pathes.NativePathToUri(sWorkfile);
                if (Peru.System.FileExists(uri))
                {
                    Dictionary<Uri, int> dict = new Dictionary<Uri, int>();
                    bool bok = loadProjectFromURI(uri, saveType, ref dict, bLogProject);
                    if (!bok)
                    {
                        showMissingFilesDialog(dict);
                    }
                    return bok;
                }
            }
            return false;
        }

        

        /// <summary>
        /// Returns to the main menu. Menu items, logos, settings and autoplay are reset at once. If
        /// the window is not visible it stops there, before touching the module. Otherwise running
        /// processes are aborted and the timeline control left. After the fade-out, the module is
        /// cleaned up and dropped, and any pending open file is loaded in place of the menu.
        /// </summary>
        public void ShowStartupWindow()
        {
            m_MenuItemData.EnableNewProject = false;
            m_MenuItemData.EnableSaveProject = false;

            Instance.HideDolbyLogo();
            Instance.HideCudaLogo();

            Mouse.OverrideCursor = null;

            //clear main animation settings
            initSettings();

            //do not autoplay
            Moviestudio.Instance.StopCancelAutoplay();

            if (!IsVisible)
                return;

            if (m_activeModule != null)
                m_activeModule.AbortRunningProcesses();

            if (m_mainWindowUserControl != null)
                m_mainWindowUserControl.OnLeave(false);

            m_mainWindowUserControl = null;

            // Tearing down the module waits for the fade-out to complete, so the old content stays
            // in place while it fades.
            var sb = (Storyboard)Resources["fadeOutMainForm"];
            var storyboard = sb.Clone();
            storyboard.Completed += (s, e) =>
            {
                m_bUpdateMouseMovedBackgrounds = false;
                if (m_activeModule != null)
                    m_activeModule.CleanUp();

                m_activeModule = null;
                // The collection and pending finalizers run on the UI thread before any next file
                // or menu is loaded.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                //reset current project uri
                m_currentProjectURI = null;

                //check for autostart
                if (handleOpenFile(true))
                    return;

                // A pending file that loads replaces the menu; the menu is built only if none did
                // and the window is still visible.
                if (!Instance.IsVisible)
                    return;

                //just show menu, hide the darker rect
                contentGridDarker.Visibility = Visibility.Collapsed;
                m_bUpdateMouseMovedBackgrounds = true;
                contentControl.Content = new MainMenuControl();
                // At this point m_actionToCall is None, so the logo callback only fades the main
                // form in.
                logoControl.GotoPosition(LogoControl.LogoPositions.Big_MainMenu, logoControl_PositionChangedCallback);
            };

            BeginStoryboard(storyboard);
        }

        private bool m_bUpdateMouseMovedBackgrounds = false;

        /// <summary>
        /// Does not run the action directly. After the fade-out it stores the action in
        /// m_actionToCall and moves the logo to its small position, and
        /// logoControl_PositionChangedCallback picks the action up when that move ends. If the
        /// window became hidden during the fade, the action is never stored.
        /// </summary>
        public void CallMainMenuFunction(MainMenuControl.MainMenuAction action)
        {
            var sb = (Storyboard)Resources["fadeOutMainForm"];
            var storyboard = sb.Clone();
            storyboard.Completed += (s, e) =>
            {
                m_bUpdateMouseMovedBackgrounds = false;
                if (!Instance.IsVisible)
                    return;

                contentGridDarker.Visibility = Visibility.Visible;
                contentControl.Content = null;

                m_actionToCall = action;
                logoControl.GotoPosition(LogoControl.LogoPositions.Small_ActiveWizard, logoControl_PositionChangedCallback);
            };

            BeginStoryboard(storyboard);
        }

        /// <summary>
        /// Resets the display settings to fixed starting values before every wizard or load; the
        /// maximum video width and height start at int.MaxValue, so no limit is set here.
        /// </summary>
        private void initSettings()
        {
            Settings = new DisplaySettings();
            Settings.FrameRateNum = 1;
            Settings.FrameRateDen = 25;
            Settings.Is169 = true;
            Settings.IsPal = true;

            Settings.MaxVideoHeight = int.MaxValue;
            Settings.MaxVideoWidth = int.MaxValue;
        }


        /// <summary>
        /// Main-menu action waiting for the logo to reach its small position; None means the
        /// callback only fades in the main form.
        /// </summary>
        private MainMenuControl.MainMenuAction m_actionToCall = MainMenuControl.MainMenuAction.None;

        // called when uishaped png has a new, smaller position
        void logoControl_PositionChangedCallback(object sender, EventArgs e)
        {
            // Read and cleared first, so a later position change does not run the same action
            // again.
            var action = m_actionToCall;
            m_actionToCall = MainMenuControl.MainMenuAction.None;

            if (action == MainMenuControl.MainMenuAction.None)
                ((Storyboard)Resources["fadeInMainForm"]).Begin(this);
            else
            {
                //give the UI the chance to follow uishaped pngs progress
                Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // New and Save are enabled once the action returns. A ShowStartupWindow
                        // that the action queued, for example after a cancelled open, runs
                        // afterwards and disables them again.
                        switch (action)
                        {
                            case MainMenuControl.MainMenuAction.None:
                                CloseApp("Action none - should not happen");
                                break;
                            case MainMenuControl.MainMenuAction.CreateMovie:
                                startCreateMovie(TimelineModes.TimelineMode_Expert);
                                break;
                            case MainMenuControl.MainMenuAction.CreateMovieEx:
                                startCreateMovieEx(TimelineModes.TimelineMode_Expert);
                                break;
                            case MainMenuControl.MainMenuAction.OpenProject:
                                loadProject(true);
                                break;
                            case MainMenuControl.MainMenuAction.CutCommercials:
                                cutCommercials();
                                break;
                            case MainMenuControl.MainMenuAction.ConvertFiles:
                                convertFiles();
                                break;
                            case MainMenuControl.MainMenuAction.LoadLastProject:
                                loadLastProject();
                                break;
                            case MainMenuControl.MainMenuAction.CreateStoryboardMovie:
                                startCreateMovie(TimelineModes.TimelineMode_Storyboard);
                                break;
                            case MainMenuControl.MainMenuAction.CreateStoryboardMovieEx:
                                startCreateMovieEx(TimelineModes.TimelineMode_Storyboard);
                                break;
                        }

                        m_MenuItemData.EnableNewProject = true;
                        m_MenuItemData.EnableSaveProject = true;
                    }), null);
            }
        }

        /// <summary>
        /// Each wizard starter resets the settings, records analytics, makes the new wizard the
        /// active module and content, and fades the main form in. This starter and cutCommercials
        /// leave m_mainWindowUserControl as it was.
        /// </summary>
        private void convertFiles()
        {
            log.Info("Start wizard: ConvertWizard");
            initSettings();
            DoAnalytics(GlobalDefines.AnalyticsConvertWizard);
            var wiz = new Convert.ConvertWizard();
            m_activeModule = wiz;
            contentControl.Content = wiz;
            BeginStoryboard((Storyboard)Resources["fadeInMainForm"]);
        }

        private void cutCommercials()
        {
            log.Info("Start wizard: CutCommercialsWizard");
            initSettings();
            DoAnalytics(GlobalDefines.AnalyticsCutCommercialsWizard);
            var wiz = new CutCommercial.CutCommercialsWizard();
            m_activeModule = wiz;
            contentControl.Content = wiz;
            BeginStoryboard((Storyboard)Resources["fadeInMainForm"]);
        }

        /// <summary>
        /// The create-movie starters also take the wizard's timeline control, so
        /// switchAccordionView and ActualTimelineMode work while it runs. The mode name is appended
        /// to the analytics key.
        /// </summary>
        private void startCreateMovie(TimelineModes mode)
        {
            log.Info("Start wizard: MainWindowWizard @ " + mode.ToString());
            initSettings();
            DoAnalytics(GlobalDefines.AnalyticsWizardNormal + mode.ToString());
            var wiz = new MainWindowWizard(mode);
            m_mainWindowUserControl = wiz.MainWindowUserControl;
            contentControl.Content = wiz;
            m_activeModule = wiz;
            BeginStoryboard((Storyboard)Resources["fadeInMainForm"]);
        }

        /// <summary>
        /// Same steps as startCreateMovie, but builds a CreateMovieWizard under the expert
        /// analytics key.
        /// </summary>
        private void startCreateMovieEx(TimelineModes mode)
        {
            log.Info("Start wizard: CreateMovieWizard @ " + mode.ToString());
            initSettings();
            DoAnalytics(GlobalDefines.AnalyticsWizardExpert + mode.ToString());
            var wiz = new CreateMovie.CreateMovieWizard(mode);
            m_mainWindowUserControl = wiz.MainWindowUserControl;
            m_activeModule = wiz;
            contentControl.Content = wiz;
            BeginStoryboard((Storyboard)Resources["fadeInMainForm"]);
        }

        #region Member MainWindow.iMainWindow

        /// <summary>
        /// Null when no module is active.
        /// </summary>
        public ImageSource CurrentModuleImageSource
        {
            get
            {
                if (m_activeModule == null)
                    return null;
                return m_activeModule.CurrentModuleImageSource;
            }
        }

        public object loadResource(string sResourceName)
        {
            return TryFindResource(sResourceName);
        }

        /// <summary>
        /// Close raises Closing, where the active module may still cancel the close.
        /// </summary>
        public void CloseApp(string reason)
        {
            log.Info("CloseApp called - reason: " + reason);
            Close();
        }

        public Menu WindowMainMenu { get { return MainMenu; } }

        /// <summary>
        /// Rebuilds the project button and the main menu from the shared m_MenuItemData; also
        /// called again after a language change.
        /// </summary>
        public void InitMainMenu()
        {
            ProjectButton.Init(m_MenuItemData);
            CMainMenuFactory mma = new CMainMenuFactory(m_MenuItemData);
            mma.Init(MainMenu);
        }

        /// <summary>
        /// This and the folder getters below return the paths App holds; the providers further down
        /// pass the effects folders to their constructors or Init.
        /// </summary>
        public Uri GetPreviewSkinPathUri()
        {
            return ((App)App.Current).PreviewSkinUri;
        }

        public Uri GetEffectsPrimaryFolder()
        {
            return ((App)App.Current).EffectsPrimaryUri;
        }

        public Uri GetEffectsSecondaryFolder()
        {
            return ((App)App.Current).EffectsSecondaryUri;
        }

        public Uri GetThemesPrimaryFolder()
        {
            return ((App)App.Current).ThemesPrimaryUri;
        }

        public Uri GetThemesSecondaryFolder()
        {
            return ((App)App.Current).ThemesSecondaryUri;
        }

        public Uri GetAnimationsPrimaryFolder()
        {
            return ((App)App.Current).AnimationsPrimaryUri;
        }

        public Uri GetAnimationsSecondaryFolder()
        {
            return ((App)App.Current).AnimationsSecondaryUri;
        }

        public Uri GetStickersPrimaryFolder()
        {
            return ((App)App.Current).StickersPrimaryUri;
        }

        public Uri GetStickersSecondaryFolder()
        {
            return ((App)App.Current).StickersSecondaryUri;
        }

        public Uri GetAmfAudioEffectsPrimaryFolder()
        {
            return ((App)App.Current).AmfAudioEffectsPrimaryUri;
        }

        public Uri GetAmfAudioEffectsSecondaryFolder()
        {
            return ((App)App.Current).AmfAudioEffectsSecondaryUri;
        }

        /// <summary>
        /// Decides by extension only. If picture, movie or audio is among the requested types, each
        /// requested type's cached extension list is checked against the lower-cased extension.
        /// Otherwise effects, themes and filters accept .xml in any case. Because the first branch
        /// wins, a request mixing ftMovie and ftEffects accepts .xml only if a cached list holds
        /// it. No requested type returns false.
        /// </summary>
        public bool GuessCanHandleFile(Uri uri, params Filetypes[] filetype)
        {
            //check extensions
            string sExtension = Pathes.GetFileExtension(uri);

            if (filetype.Contains(Filetypes.ftPicture) || filetype.Contains(Filetypes.ftMovie) || filetype.Contains(Filetypes.ftAudio))
            {
                foreach (Filetypes item in filetype)
                {
                    List<string> ext = FileExtensionCache.Instance.GetExtensions(item);

                    // A null list skips that type and moves on to the next.
                    if (ext != null)
                        if (ext.Contains(sExtension.ToLower()))
                            return true;
                }
            }
            else if (filetype.Contains(Filetypes.ftEffects) || filetype.Contains(Filetypes.ftMainThemes) || filetype.Contains(Filetypes.fFilters))
            {
                if (String.Compare(sExtension, ".xml", true) == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Doubles are kept as integers in thousandths: the default is multiplied by 1000 and
        /// truncated, and the stored int is divided by 1000. For example, 0.8 is kept as 800 and
        /// reads back as 0.8, while 0.1237 is kept as 123 and reads back as 0.123.
        /// </summary>
        public double LoadDouble(string sName, double fDefault)
        {
            int nDefaultAsInt = (int)(fDefault * 1000);
            return LoadInt(sName, nDefaultAsInt) / 1000.0;
        }

        /// <summary>
        /// Same scaling as LoadDouble; the cast truncates toward zero, so 2.9996 is stored as 2999.
        /// </summary>
        public void StoreDouble(string sName, double fValue)
        {
            int nValue = (int)(fValue * 1000);
            StoreInt(sName, nValue);
        }

        /// <summary>
        /// Settings access goes through Moviestudio.Instance; this method and the three below only
        /// forward to it.
        /// </summary>
        public Int32 LoadInt(string sName, Int32 nDefault)
        {
            return Moviestudio.Instance.LoadInt(sName, nDefault);
        }

        public void StoreInt(string sName, Int32 nValue)
        {
            Moviestudio.Instance.StoreInt(sName, nValue);
        }

        public void StoreString(string sName, string sValue)
        {
            Moviestudio.Instance.StoreString(sName, sValue);
        }

        public String LoadString(string sName, string sDefault)
        {
            return Moviestudio.Instance.LoadString(sName, sDefault);
        }

        /// <summary>
        /// sModule is used directly as the settings key.
        /// </summary>
        public String LoadLastFolder(string sModule, string sDefault)
        {
            return LoadString(sModule, sDefault);
        }

        /// <summary>
        /// Stores the parent folder of the given path as a native path; a path with no parent
        /// folder stores nothing.
        /// </summary>
        public void StoreLastFolder(string sModule, string sfileUri)
        {
            Uri uri = Pathes.NativePathToUri(sfileUri);
            if (Pathes.HasParentFolder(uri))
            {
                Uri parent = Pathes.GetParentFolderUri(uri);

                StoreString(sModule, Pathes.UriToNativePath(parent));
            }
        }

        /// <summary>
        /// Volume is read in thousandths with a default of 0.8 and clamped to 0 to 1, so a stored
        /// 1250 gives 1.0 and -50 gives 0.
        /// </summary>
        public double LoadDefaultPreviewAudioVolume()
        {
            double fVolume = LoadDouble(GlobalDefines.REG_LAST_VOlUME_VALUE, 0.8);
            fVolume = Math.Min(1, fVolume);
            fVolume = Math.Max(0, fVolume);
            return fVolume;
        }

        /// <summary>
        /// returns scale for file list item display icon scaling
        /// </summary>
        public double GetVideoFileListItemScaleValue()
        {
            return GlobalDefines.VideoFileListScaleValue;
        }

        public double GetOverlayFileListItemScaleValue()
        {
            return GlobalDefines.OverlayFileListScaleValue;
        }

        public double GetEffectListItemScaleValue()
        {
            return GlobalDefines.EffectFileListScaleValue;
        }

        public double GetThemeMainListItemScaleValue()
        {
            return GlobalDefines.ThemeMainListScaleValue;
        }

        public double GetThemeSubListItemScaleValue()
        {
            return GlobalDefines.ThemeSubListScaleValue;
        }

        #region LoadProject

        /// <summary>
        /// Lists missing files under a generic error. Up to three are listed in full. Four or more
        /// show the first two, a (...) line and the last one, in the dictionary's key order, so
        /// five files give file 1, file 2, (...), file 5. An empty dictionary shows the generic
        /// text alone.
        /// </summary>
        private void showMissingFilesDialog(Dictionary<Uri, int> missingFileDictionary)
        {
            List<Uri> uriList = missingFileDictionary.Keys.ToList();
            string sCaption = Lang._("MovieStudio.loadProject.Error.Caption", "Error loading project");
            string sMsg = Lang._("MovieStudio.loadProject.Error.Message", "Could not load project file:\n The project is either invalid or missing files.");
            if (uriList.Count > 0)
            {
                sMsg += "\n\n";
                if (uriList.Count < 4)
                {
                    for (int i = 0; i < uriList.Count; i++)
                    {
                        if (i != 0)
                            sMsg += "\n";
                        sMsg += Pathes.UriToNativePath(uriList[i]);
                    }
                }
                else
                {
                    for (int i = 0; i < 2; i++)
                    {
                        if (i != 0)
                            sMsg += "\n";
                        sMsg += Pathes.UriToNativePath(uriList[i]);
                    }
                    sMsg += "\n(...)\n";
                    sMsg += Pathes.UriToNativePath(uriList[uriList.Count - 1]);
                }
            }
            MessageDialog.Show(sMsg, sCaption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Loads only if changes may be dropped and the last-project copy exists; otherwise, or
        /// after a failed load, the startup window is queued. st_LastProjectStore makes the load
        /// replace the copy's path with the recorded project path.
        /// </summary>
        private void loadLastProject()
        {
            DoAnalytics(GlobalDefines.AnalyticsLoadLastProject);
            if (EnsureChangesSaved() && Peru.System.FileExists(Moviestudio.Instance.LastProjectUri))
            {
                initSettings();
                m_currentProjectURI = null;
                Dictionary<Uri, int> dict = new Dictionary<Uri, int>();
                bool result = loadProjectFromURI(Moviestudio.Instance.LastProjectUri, ProjectSaveType.st_LastProjectStore, ref dict, true);
                if (!result)
                {
                    showMissingFilesDialog(dict);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ShowStartupWindow();
                    }), null);
                }
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowStartupWindow();
                }), null);
            }
        }

        /// <summary>
        /// Lets the user pick a project file and loads it as a user save type; if the user keeps
        /// unsaved changes nothing happens. bReturnToStartupWindow matters only on cancel. The main
        /// menu passes true, so a cancel returns to the menu; the Open command passes false, so the
        /// current view stays. Load failures and exceptions always queue the startup window.
        /// </summary>
        private void loadProject(Boolean bReturnToStartupWindow)
        {
            log.Info("calling load project");
            DoAnalytics(GlobalDefines.AnalyticsLoadProject);
            if (EnsureChangesSaved())
            {
                //clear current project uri
                m_currentProjectURI = null;

                //show dialog
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.DefaultExt = GlobalDefines.MovieEditorProjectExtension; // Default file extension
                dlg.Filter = utils.GetFilterStringForProject();
                dlg.CheckFileExists = true;
                dlg.CheckPathExists = true;
                dlg.Multiselect = false;

                string sLastProjectFolder = Instance.LoadLastFolder(GlobalDefines.REG_LAST_FOLDER_LOADPROJECT, System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal));
                // The remembered folder becomes the starting folder only if Peru.System.FileExists
                // reports it as present; otherwise the dialog picks its own.
                if (Peru.System.FileExists(Pathes.NativePathToUri(sLastProjectFolder)))
                    dlg.InitialDirectory = sLastProjectFolder;

                try
                {
                    if (dlg.ShowDialog() == true)
                    {
                        // The folder is remembered before the file is checked or loaded.
                        Instance.StoreLastFolder(GlobalDefines.REG_LAST_FOLDER_LOADPROJECT, dlg.FileName);
                        Uri uri = Pathes.NativePathToUri(dlg.FileName);
                        if (Peru.System.FileExists(uri))
                        {
                            initSettings();

                            Dictionary<Uri, int> dict = new Dictionary<Uri, int>();
                            bool result = loadProjectFromURI(uri, ProjectSaveType.st_InitiatedByUser, ref dict, true);
                            if (!result)
                            {
                                showMissingFilesDialog(dict);
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    ShowStartupWindow();
                                }), null);
                            }
                        }
                        //no else need, because file was already checked by the dialog
                    }
                    else
                    {
                        if (bReturnToStartupWindow)
                            Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    ShowStartupWindow();
                                }), null);
                    }
                }
                catch (Exception ex)
                {
                    log.Exception(ex);
                    Dispatcher.BeginInvoke(new Action(() =>
                         {
                             ShowStartupWindow();
                         }), null);
                }
            }
        }

        /// <summary>
        /// Checks the URI of every audio, video and picture item and records each missing one
        /// through utils.addUriToMissingFileDictionary, without stopping at the first. Other item
        /// types are not checked. Returns true when nothing was missing, which includes an empty
        /// list.
        /// </summary>
        private bool CheckProject(List<ItemData> aItemDatas, ref Dictionary<Uri, int> missingFileDictionary)
        {
            bool bMissing = false;
            for (int i = 0; i < aItemDatas.Count; i++)
            {
                // Casts are tried as AudioItemData, then VideoItemData, then PictureItemData; an
                // item matching an earlier cast is checked under that type only.
                AudioItemData id = aItemDatas[i] as AudioItemData;
                if (id != null)
                {
                    if (!Peru.System.FileExists(id.URI))
                    {
                        log.Warning("MainWindow.CheckProject: Uri for AudioItemData could not be found: " + id.URI);
                        utils.addUriToMissingFileDictionary(id.URI, ref missingFileDictionary);
                        bMissing = true;
                    }
                }
                else
                {
                    VideoItemData vid = aItemDatas[i] as VideoItemData;
                    if (vid != null)
                    {
                        if (!Peru.System.FileExists(vid.URI))
                        {
                            log.Warning("MainWindow.CheckProject: Uri for VideoItemData could not be found: " + vid.URI);
                            utils.addUriToMissingFileDictionary(vid.URI, ref missingFileDictionary);
                            bMissing = true;
                        }
                    }
                    else
                    {
                        PictureItemData pid = aItemDatas[i] as PictureItemData;
                        if (pid != null)
                        {
                            if (!Peru.System.FileExists(pid.URI))
                            {
                                log.Warning("MainWindow.CheckProject: Uri for PictureItemData could not be found: " + pid.URI);
                                utils.addUriToMissingFileDictionary(pid.URI, ref missingFileDictionary);
                                bMissing = true;
                            }
                        }
                    }
                }
            }
            return !bMissing;
        }

        /// <summary>
        /// Loads a project through Moviestudio.Instance and checks its media files, then starts the
        /// wizard named by the stored project type and hands it the items and properties. The
        /// project path is cleared first, so any failure leaves none. Missing files return false
        /// with their URIs in missingFileDictionary. On success New and Save are enabled and the
        /// logo jumps to its small position without animation.
        /// </summary>
        private bool loadProjectFromURI(Uri uri, ProjectSaveType projectSaveType, ref Dictionary<Uri, int> missingFileDictionary, bool bLogProject)
        {
            if (uri == null)
            {
                log.Error("error loading project - uri is null");
                return false;
            }

            log.Info("MainWindow.loadProjectFromURI: uri=" + uri.ToString());

            //clear current project uri
            m_currentProjectURI = null;

            ValueStore ExtPropStore;
            List<ItemData> aItemDatas;
            if (Moviestudio.Instance.LoadProject(uri, out aItemDatas, out ExtPropStore, bLogProject))
            {
                log.Info("native MainWindow.loadProject successful");

                //check for missing files
                if (!CheckProject(aItemDatas, ref missingFileDictionary))
                    return false;

                //store new project uri
                m_currentProjectURI = uri;

                // An absent type key gives an empty string, which falls through to the default
                // branch below.
                string sProjectType = ExtPropStore.LoadString(GlobalDefines.ProjectTypeKey, string.Empty);

                #region evaluate Projecttype
                if (sProjectType.Equals(GlobalDefines.ProjectType_CutCommercials))
                {
                    cutCommercials();
                }

                    // if an ex-Project
                else if (sProjectType.Equals(GlobalDefines.ProjectType_CreateMovieEx))
                {
                    startCreateMovieEx(TimelineModes.TimelineMode_Expert);
                }

                // if a conversion Project
                else if (sProjectType.Equals(GlobalDefines.ProjectType_Convert))
                {
                    convertFiles();
                }

                    // if a Storyboard-Project
                else if (sProjectType.Equals(GlobalDefines.ProjectType_CreateStoryboardMovie))
                {
                    startCreateMovie(TimelineModes.TimelineMode_Storyboard);
                }
                else if (sProjectType.Equals(GlobalDefines.ProjectType_CreateStoryboardMovieEx))
                {
                    startCreateMovieEx(TimelineModes.TimelineMode_Storyboard);
                }

                // default - if type is unknown
                else
                {
                    // An unknown or empty type opens MainWindowWizard in expert mode, the same
                    // wizard the CreateMovie menu action starts.
                    startCreateMovie(TimelineModes.TimelineMode_Expert);
                }

                #endregion


                // m_activeModule was just set by the starter called above, so the items go to the
                // new wizard.
                m_activeModule.LoadProject(aItemDatas, ExtPropStore);

                // An autosave or last-project copy is loaded from its own file. The current
                // project path is then replaced with the path recorded when that copy was written,
                // so a later Save goes to the user's project file and not to the copy. An empty
                // record leaves no path, so the next Save falls back to Save As.
                // The copy written for the switch to expert mode is handled the same way.
                switch (projectSaveType)
                {
                    case ProjectSaveType.st_AutoStore:
                        string sAutoStoreName = LoadString(GlobalDefines.REG_STORE_AUTOSAVE, "");
                        if (sAutoStoreName.Length < 1)
                            m_currentProjectURI = null;
                        else
                            m_currentProjectURI = new Uri(sAutoStoreName);
                        break;
                    case ProjectSaveType.st_LastProjectStore:
                        string sLastProjectStoreName = LoadString(GlobalDefines.REG_STORE_LASTSAVE, "");
                        if (sLastProjectStoreName.Length < 1)
                            m_currentProjectURI = null;
                        else
                            m_currentProjectURI = new Uri(sLastProjectStoreName);
                        break;
                    case ProjectSaveType.st_SwitchToExpertMode:
                        string sSwitchToExpertName = LoadString(GlobalDefines.REG_STORE_SWITCHTOEXPERT, "");
                        if (sSwitchToExpertName.Length < 1)
                            m_currentProjectURI = null;
                        else
                            m_currentProjectURI = new Uri(sSwitchToExpertName);
                        break;
                }

                // The property store is disposed once the module has loaded from it.
                if (ExtPropStore != null)
                    ExtPropStore.Dispose();
                ExtPropStore = null;
                logoControl.CurrentLogoPosition = LogoControl.LogoPositions.Small_ActiveWizard;
                m_MenuItemData.EnableNewProject = true;
                m_MenuItemData.EnableSaveProject = true;

                return true;
            }

            log.Info("native MainWindow.loadProject failed");
            return false;
        }

        #endregion LoadProject

        #region SaveProject

        /// <summary>
        /// Saves the active module's project to up to two places and records the project path under
        /// a settings key. A user save makes uri the project path and also writes the last-project
        /// copy. Autosave, switch-to-expert and last-project saves write uri as the secondary copy.
        /// Returns silently without a uri or module; save exceptions reach the caller.
        /// </summary>
        public void saveProjectToURI(Uri uri, ProjectSaveType projectSaveType, bool bLogProject)
        {
            if (uri == null)
            {
                log.Error("error saving project - uri is null");
                return;
            }

            if (m_activeModule == null)
            {
                log.Error("error saving project - no active project");
                return;
            }

            log.Info("MainWindow.saveProjectToURI: uri=" + uri.ToString());

            // Default key, kept by user and last-project saves; autosave and switch-to-expert use
            // their own keys.
            string sCurrentProjectType = GlobalDefines.REG_STORE_LASTSAVE;

            Uri uriSecondarySave = null;

            switch (projectSaveType)
            {
                case ProjectSaveType.st_InitiatedByUser:
                    m_currentProjectURI = uri;
                    uriSecondarySave = Moviestudio.Instance.LastProjectUri;
                    break;
                case ProjectSaveType.st_AutoStore:
                    uriSecondarySave = uri;
                    sCurrentProjectType = GlobalDefines.REG_STORE_AUTOSAVE;
                    break;
                case ProjectSaveType.st_SwitchToExpertMode:
                    uriSecondarySave = uri;
                    sCurrentProjectType = GlobalDefines.REG_STORE_SWITCHTOEXPERT;
                    break;
                case ProjectSaveType.st_LastProjectStore:
                    uriSecondarySave = uri;
                    break;
            }

            ValueStore ExtPropStore = ValueStore.CreateEmptyXmlValueStore();

            List<ItemData> aItemDatas;
            m_activeModule.SaveProject(out aItemDatas, ExtPropStore, projectSaveType);

            // When a project path is set it is written for every save but the autosave, which
            // writes only its own copy, so the user's file keeps what the user last saved. The
            // secondary write then adds the copy at uriSecondarySave. Both writes share one item
            // list and one property store, which are disposed only after both have run.
            if (m_currentProjectURI != null && projectSaveType != ProjectSaveType.st_AutoStore)
                Moviestudio.Instance.SaveProject(m_currentProjectURI, aItemDatas, ExtPropStore, bLogProject);

            if (uriSecondarySave != null)
                Moviestudio.Instance.SaveProject(uriSecondarySave, aItemDatas, ExtPropStore, bLogProject);

            if (ExtPropStore != null)
                ExtPropStore.Dispose();

            // The recorded value is the project path, not the copy's path, and loadProjectFromURI
            // reads it back for the matching load type. For example, after a user save to uri,
            // REG_STORE_LASTSAVE holds uri and LastProjectUri holds a copy, so loading that copy
            // later restores uri as the project path. An empty string records that there is no
            // project path.
            if (m_currentProjectURI == null)
                StoreString(sCurrentProjectType, "");
            else
                StoreString(sCurrentProjectType, m_currentProjectURI.ToString());
        }

        /// <summary>
        /// Asks for a path, remembers its folder, deletes any existing file there and saves as a
        /// user save, which also makes it the project path. Returns true only when the save
        /// completed. Cancel returns false silently; errors are logged and reported with a queued
        /// message.
        /// </summary>
        private bool saveProjectAs()
        {
            bool bSaved = false;

            // Configure save file dialog box
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.DefaultExt = GlobalDefines.MovieEditorProjectExtension; // Default file extension
            dlg.Filter = utils.GetFilterStringForProject(); // Filter files by extension
            dlg.OverwritePrompt = true;

            string sLastProjectFolder = Instance.LoadLastFolder(GlobalDefines.REG_LAST_FOLDER_SAVEPROJECT, System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal));
            if (Peru.System.FileExists(Pathes.NativePathToUri(sLastProjectFolder)))
                dlg.InitialDirectory = sLastProjectFolder;

            try
            {
                if (dlg.ShowDialog() == true)
                {
                    Instance.StoreLastFolder(GlobalDefines.REG_LAST_FOLDER_SAVEPROJECT, dlg.FileName);

                    Uri uri = Pathes.NativePathToUri(dlg.FileName);

                    if (Peru.System.FileExists(uri))
                    {
                        // The dialog has already confirmed the overwrite, so the old file is
                        // removed before the new one is written.
                        Peru.System.DeleteFile(uri);
                    }

                    try
                    {
                        saveProjectToURI(uri, ProjectSaveType.st_InitiatedByUser, true);
                        bSaved = true;
                    }
                    catch (Exception ex)
                    {
                        log.Exception(ex);
                        showCouldNotSaveProject();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Exception(ex);
                showCouldNotSaveProject();
            }

            return bSaved;
        }

        /// <summary>
        /// Queued on the dispatcher, so the message appears after the failing save path has
        /// returned and not inside it.
        /// </summary>
        private void showCouldNotSaveProject()
        {
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    string sCaption = Lang._("MovieStudio.CouldNotSaveProjectFile.Caption", "Could not save project file");
                    MessageDialog.Show(Lang._("MovieStudio.CouldNotSaveProjectFile.Mesage", "The project file could not be saved to your designated location."), sCaption, MessageBoxButton.OK, MessageBoxImage.Error);
                }), new object[0]);
        }

        /// <summary>
        /// With no project path this is Save As. Otherwise the parent folder must exist; if it does
        /// not, the error message is shown and false is returned. Returns true only after a save
        /// that did not throw.
        /// </summary>
        private bool saveProject()
        {
            if (m_currentProjectURI == null)
            {
                return saveProjectAs();
            }
            else
            {
                bool bSaved = false;
                try
                {
                    if (!Peru.System.FolderExists(m_currentProjectURI.ParentFolderURI))
                    {
                        showCouldNotSaveProject();
                    }
                    else
                    {
                        saveProjectToURI(m_currentProjectURI, ProjectSaveType.st_InitiatedByUser, true);
                        bSaved = true;
                    }
                }
                catch (Exception ex)
                {
                    log.Exception(ex);
                    showCouldNotSaveProject();
                }
                return bSaved;
            }
        }

        #endregion SaveProject

        private void EditSettings()
        {
            SettingsDialog settings = new SettingsDialog();
            settings.HandleShowModal();
        }

        #endregion Methods

        #region Command Handler

        /// <summary>
        /// Commands containing every bit of GlobalDefines.ainetprefix go to Ash_Inet2, with the
        /// prefix subtracted to give the menu index; the value prefix plus 17 sends a full problem
        /// report instead. An AppRestart result shuts the application down. Other commands are
        /// handled here, and any not listed, such as WindowStateChanged, go to the active module if
        /// one exists.
        /// </summary>
        public void HandleMainCommand(MainCommands command)
        {
            if (((uint)command & GlobalDefines.ainetprefix) == GlobalDefines.ainetprefix)
            {
                if (command == (MainCommands)(17 + GlobalDefines.ainetprefix))
                {
                    Instance.SendReport(true, "", "", true);
                }
                else
                {
                    Ash_Inet2.AinetResult result = Ash_Inet2.AinetResult.InternalError;
                    IntPtr hwnd = Instance.AshInetInteropWindow.EnsureHandle();
                    // For example, with a prefix value P, command P plus 3 passes menu index 3 to
                    // ainet_ProcessMenuItem.
                    int i = (int)command - (int)GlobalDefines.ainetprefix;
                    result = (Ash_Inet2.AinetResult)Ash_Inet2.ainet_ProcessMenuItem(hwnd, i);
                    if (result == Ash_Inet2.AinetResult.AppRestart)
                    {
                        Application.Current.Shutdown();
                    }
                }
            }
            else
            {
                switch (command)
                {
                    case MainCommands.loadproject:
                        loadProject(false);
                        break;

                    case MainCommands.saveproject:
                        saveProject();
                        break;

                    case MainCommands.settings:
                        EditSettings();
                        break;

                    case MainCommands.saveprojectas:
                        saveProjectAs();
                        break;

                    case MainCommands.newproject:
                        newProject();
                        break;

                    case MainCommands.exitprogram:
                        CloseApp("called by system menu");
                        break;

                    case MainCommands.language:
                        OnChangeLanguage();
                        break;

                    // The active module's help topic wins; null or empty falls back to the
                    // contents topic.
                    case MainCommands.helpcontents:
                        String sHelptoshow = null;
                        if (m_activeModule != null) sHelptoshow = m_activeModule.CurrentHelpTopic;
                        if (String.IsNullOrEmpty(sHelptoshow)) sHelptoshow = GlobalDefines.HelpIDContents;
                        ShowHelp(IntPtr.Zero, sHelptoshow);
                        break;

                    case MainCommands.helpabout:
                        ShowAboutDialog();
                        break;

                    default:
                        if (m_activeModule != null)
                            m_activeModule.HandleMainCommand(command);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns to the startup window after dropping the project path, unless the user keeps
        /// unsaved changes.
        /// </summary>
        private void newProject()
        {
            log.Info("Calling new project");
            DoAnalytics(GlobalDefines.AnalyticsNewProject);
            if (EnsureChangesSaved())
            {
                m_currentProjectURI = null;
                ShowStartupWindow();
            }
        }

        /// <summary>
        /// A zero parent handle means this window, and EnsureHandle creates its native handle if
        /// needed. Help opens in online mode for the current language, and focus is then requested
        /// back for this window.
        /// </summary>
        public void ShowHelp(IntPtr hParentWnd, String sHelpTopic)
        {
            DoAnalytics(GlobalDefines.AnalyticsShowHelp + sHelpTopic);
            IntPtr hwnd = hParentWnd;
            if (hwnd == IntPtr.Zero)
            {
                WindowInteropHelper helper = new WindowInteropHelper(this);
                hwnd = helper.EnsureHandle();
            }

            log.Info("Calling help: " + sHelpTopic);

            Moviestudio.Instance.ShowHelp(hwnd, AshLangManager.CurrentLanguage.FullID, sHelpTopic, Moviestudio.MS_HelpMode.MS_HM_online);

            Focus();
        }


        public void ShowAboutDialog()
        {

            AboutDialog aboutDialog = new AboutDialog(false);
            aboutDialog.Title = Codeman.ApplicationName + " (" + Codeman.VersionLong + ")";

            aboutDialog.addFreeImageText();
            aboutDialog.addFfmpegText();
            aboutDialog.addFreeSfxText();
            aboutDialog.addStaticTextBlock("");
            aboutDialog.addStaticTextBlock("Manufactured under license from Dolby Laboratories. Dolby, Dolby Audio, and the double-D symbol are trademarks of Dolby Laboratories. Confidential unpublished works. Copyright 1992-2014 Dolby Laboratories. All rights reserved.");
            
            
            StackPanel sp = new StackPanel();
            sp.HorizontalAlignment = HorizontalAlignment.Left;
            sp.Orientation = Orientation.Horizontal;
            sp.Margin = new Thickness(0,15,0,0);
            Border b = new Border();
            b.Width = 100;
            b.Height = 90;
            b.Background = (DrawingBrush)System.Windows.Application.Current.Resources["Dolby__Audio__Vertical__IP"];
            sp.Children.Add(b);
            
            aboutDialog.addElement(sp);

            aboutDialog.ProductText = Codeman.ApplicationName + " (" + Codeman.VersionLong + ")";
            aboutDialog.ProductCopyright = Codeman.ApplicationCopyright;
            aboutDialog.Header = new Controls.HeaderUserControl();
            aboutDialog.Width = 640;
            aboutDialog.Height = 525;
            aboutDialog.CenterOnParent(this);
            aboutDialog.ShowDialog();

        }


        /// <summary>
        /// Returns an image at most 50 pixels high. The later Stretch.Uniform replaces the first
        /// Stretch.None, so the image scales to fit, with high-quality bitmap scaling.
        /// </summary>
        private static System.Windows.Controls.Image createImageForAboutDialog(ImageSource imageSource)
        {
            System.Windows.Controls.Image canvasImage = new System.Windows.Controls.Image();

            canvasImage.HorizontalAlignment = HorizontalAlignment.Center;
            canvasImage.Stretch = Stretch.None;
            
            canvasImage.Source = imageSource;
            canvasImage.MaxHeight = 50;
            canvasImage.Stretch = Stretch.Uniform;

            RenderOptions.SetBitmapScalingMode(canvasImage, BitmapScalingMode.HighQuality);

            return canvasImage;

        }

        #endregion Command Handler

        #region member mainwindow iMainWindow

        /// <summary>
        /// returns a reference to a create/update instance
        /// </summary>
        public Controls.EffectsDetailProvider GeEffectsDetailProvider()
        {
            if (m_EffectsDetailProvider == null)
            {
                m_EffectsDetailProvider = new EffectsDetailProvider();
                m_EffectsDetailProvider.Init(MainWindow.Instance.GetEffectsPrimaryFolder(), MainWindow.Instance.GetEffectsSecondaryFolder());
            }
            return m_EffectsDetailProvider;
        }

        /// <summary>
        /// returns a reference to a create/update instance
        /// </summary>
        public Controls.TransitionDetailProvider GetTransitionDetailProvider()
        {
            if (m_TransitionDetailProvider == null)
            {
                m_TransitionDetailProvider = new TransitionDetailProvider();
                m_TransitionDetailProvider.Init(MainWindow.Instance.GetEffectsPrimaryFolder(), MainWindow.Instance.GetEffectsSecondaryFolder());
            }
            return m_TransitionDetailProvider;
        }

        /// <summary>
        /// returns a reference to a singleton that has all effects/transitions cached
        /// </summary>
        public Controls.FilterEffectsProvider GetEffectsProvider()
        {
            if (m_FilterEffectsProvider == null)
            {
                m_FilterEffectsProvider = new FilterEffectsProvider(MainWindow.Instance.GetEffectsPrimaryFolder(), MainWindow.Instance.GetEffectsSecondaryFolder());
            }
            return m_FilterEffectsProvider;
        }

        /// <summary>
        /// Queued on the dispatcher, so the trial-restriction message can be raised from any
        /// thread; %PRODUCTNAME% in the localized text becomes the application name.
        /// </summary>
        public void ShowDolbyTrialErrorEncoder()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                string sCaption = Lang._("MovieStudio.DolbyTrialError.Caption", "Dolby Digital stream detected");
                MessageDialog.Show(Lang._("MovieStudio.DolbyTrialError.Encoder.Msg", "Due to licensing restrictions, Dolby Digital audio streams are not supported in the trial phase of %PRODUCTNAME%.").Replace("%PRODUCTNAME%",Codeman.ApplicationName), sCaption, MessageBoxButton.OK, MessageBoxImage.Error);
            }), null);
        }

        /// <summary>
        /// Same queueing and name replacement as the encoder message, shown as a warning instead of
        /// an error.
        /// </summary>
        public void ShowDolbyTrialErrorDecoder()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                string sCaption = Lang._("MovieStudio.DolbyTrialError.Caption", "Dolby Digital stream detected");
                MessageDialog.Show(Lang._("MovieStudio.DolbyTrialError.Decoder.Msg", "Due to trial licensing restrictions, Dolby Digital audio streams are limited to a duration of 30 seconds.").Replace("%PRODUCTNAME%", Codeman.ApplicationName), sCaption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }), null);
        }


        /// <summary>
        /// Default caption and text, used when no file names are known.
        /// </summary>
        public void GetCodecErrorStringDefault(out string sCaption,out string sMessage)
        {
            sCaption = Lang._("MovieStudio.CodecNotSupported.Caption", "Could not open video file");
            sMessage = Lang._("MovieStudio.CodecNotSupported.Message", "The video file could not be opened.\nEither the format is not supported because the codec is missing from your system or the file is corrupted.");
        }

        /// <summary>
        /// The text holds a %FILESLIST% placeholder that ShowCodecError fills in.
        /// </summary>
        public void GetCodecErrorStringFilesList(out string sCaption, out string sMessage)
        {
            sCaption = Lang._("MovieStudio.CodecNotSupported.Caption", "Could not open video file");
            sMessage = Lang._("MovieStudio.CodecNotSupportedFiles.Message", "The following video file could not be opened.\nThe format is not supported because the codec is missing on your system or the file is corrupted.\n\n%FILESLIST%");
        }

        /// <summary>
        /// Shows the message later on the dispatcher. A null or empty list gives the generic text.
        /// Otherwise the first five names are listed one per line, with a ... line added when there
        /// are more, so seven names list names one to five and then ...
        /// </summary>
        public void ShowCodecError(List<String> FilesWithCodecError)
        {
            List<String> MyFilesWithCodecError = FilesWithCodecError;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                string sCaption,sMessage;

                if (MyFilesWithCodecError == null || MyFilesWithCodecError.Count == 0)
                {
                    GetCodecErrorStringDefault(out sCaption, out sMessage);
                }
                else
                {
                    GetCodecErrorStringFilesList(out sCaption, out sMessage);

                    string files = "";

                    for (int i = 0; i < Math.Min(5, MyFilesWithCodecError.Count); i++)
                    {
                        files += MyFilesWithCodecError[i];
                        files += "\n";
                    }
                    if (MyFilesWithCodecError.Count > 5)
                    {
                        files += "...\n";
                    }

                    sMessage = sMessage.Replace("%FILESLIST%", files);
                }

                MessageDialog.Show(sMessage, sCaption, MessageBoxButton.OK, MessageBoxImage.Error);
            }), null);
        }

        #endregion member MainWindow.iMainWindow

        #region Longrunning Operations

        /// <summary>
        /// Only sends the signal; the operation decides when to stop, and
        /// RunLongOperationWithEndlessProgress still waits for it to finish.
        /// </summary>
        private void LongProgressAbortButton_Click(object sender, RoutedEventArgs e)
        {
            if (m_longOperation != null && m_longOperation.AbortSignal != null)
                m_longOperation.AbortSignal.Set();
        }

        #endregion

        #region Handler

        /// <summary>
        /// The background and logo follow the mouse only while the main menu is shown;
        /// ShowStartupWindow sets the flag and the fade-outs clear it.
        /// </summary>
        private void Mainwindow_MouseMove(object sender, MouseEventArgs e)
        {
            if (m_bUpdateMouseMovedBackgrounds)
            {
                mouseMovedBackgroundControl.UpdateOnMouseMove(e);
                logoControl.UpdateOnMouseMove(e);
            }
        }

        private void MinimizeButton_Click(object sender, EventArgs e)
        {
            Minimized = true;
        }

        /// <summary>
        /// Goes through Closing, like CloseApp, so the active module can still cancel.
        /// </summary>
        private void CloseButton_Click(object sender, EventArgs e)
        {
            log.Info("close button clicked");
            Close();
        }

        /// <summary>
        /// While maximized the content margin is removed, otherwise it is 8 on every side, and the
        /// maximize and restore buttons swap visibility to match.
        /// </summary>
        private void MaximizeButton_Click(object sender, EventArgs e)
        {
            Maximized = !Maximized;
            updateMaximizedGuiStatus();
        }

        private void updateMaximizedGuiStatus()
        {
            if (Maximized)
            {
                MainContentGrid.Margin = new Thickness(0, 0, 0, 0);
                MaximizeButton.Visibility = Visibility.Collapsed;
                ToWindowButton.Visibility = Visibility.Visible;
            }
            else
            {
                MainContentGrid.Margin = new Thickness(8, 8, 8, 8);
                MaximizeButton.Visibility = Visibility.Visible;
                ToWindowButton.Visibility = Visibility.Collapsed;
            }
        }

        #endregion Handler

        #region Styles of the Mainwindow

        /// <summary>
        /// Mainwindow during 'normal situations'
        /// </summary>
        public void DarkenBackground()
        {
            ((Storyboard)Resources["darkenBackground"]).Begin(this);
        }

        /// <summary>
        /// mainwindow during progress animation
        /// </summary>
        public void BlurBackground()
        {
            // The blur stays on the grid until onRevertBackgroundCompleted removes it.
            if (MainContentGrid.Effect == null)
                MainContentGrid.Effect = new BlurEffect();

            ((Storyboard)Resources["darkenAndBlurBackground"]).Begin(this);
        }

        /// <summary>
        /// Callback for the revert in progress. A second RevertBackground before completion
        /// replaces it, so only the last caller's callback runs, on the first completion.
        /// </summary>
        private EventHandler _nextRevertFinishedTransition = null;

        public void RevertBackground()
        {
            RevertBackground(null);
        }
        /// <summary>
        /// Runs a clone of the revert storyboard, so the Completed subscription belongs to that
        /// copy and not to the shared resource.
        /// </summary>
        public void RevertBackground(EventHandler finishedTransition)
        {
            _nextRevertFinishedTransition = finishedTransition;

            if (MainContentGrid.Effect == null)
                MainContentGrid.Effect = new BlurEffect();

            var storyboard = ((Storyboard)Resources["revertBackground"]).Clone();
            storyboard.Completed += onRevertBackgroundCompleted;
            BeginStoryboard(storyboard);
        }
        /// <summary>
        /// Unsubscribes from its storyboard, removes the grid effect, then runs and clears the
        /// pending callback.
        /// </summary>
        private void onRevertBackgroundCompleted(object s, EventArgs e)
        {
            var seg = (s as Storyboard);
            if (seg != null)
            {
                seg.Completed -= onRevertBackgroundCompleted;
                seg = null;
            }
            MainContentGrid.Effect = null;

            if (_nextRevertFinishedTransition != null)
                _nextRevertFinishedTransition.Invoke(this, null);
            _nextRevertFinishedTransition = null;
        }

        #endregion Styles of the Mainwindow

        /// <summary>
        /// Sets the help topic to the contents page and binds F1 to Help.
        /// </summary>
        private void InitMainWindowShortCuts()
        {
            m_Helptopic = GlobalDefines.HelpIDContents;
            AddShortCut(new KeyGesture(Key.F1), "Help", "");
        }

        /// <summary>
        /// HandleOnPreviewMouseDown is raised only for presses inside contentGrid's bounds,
        /// measured from its top-left corner. A subscriber that sets Handled stops the base preview
        /// handling.
        /// </summary>
        protected override void OnPreviewMouseDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            if (HandleOnPreviewMouseDown != null)
            {
                Point p = e.GetPosition(contentGrid);
                if (p.X >= 0 && p.Y >= 0 && p.X <= contentGrid.ActualWidth && p.Y <= contentGrid.ActualHeight)
                {
                    HandleOnPreviewMouseDown(this, e);
                }
            }

            if (!e.Handled)
            {
                base.OnPreviewMouseDown(e);
            }
        }

        /// <summary>
        /// Subscribers receive this window as sender and the original event args.
        /// </summary>
        public event MouseButtonEventHandler HandleOnPreviewMouseDown;

        /// <summary>
        /// Read from the settings on first use and cached. Parsing is culture-invariant, and a
        /// parse failure gives 0, which the MinItemLength floor raises. The setter applies the same
        /// floor and stores one decimal with any comma turned into a dot, so 2.5 is stored as 2.5
        /// whether the culture writes 2.5 or 2,5.
        /// </summary>
        public double DefaultPictureItemLength
        {
            get
            {
                if (m_fDefaultPictureItemLength <= 0)
                {
                    double.TryParse(LoadString(GlobalDefines.REG_DEFAULT_LENGTH_PICTURE, GlobalDefines.DefaultPictureItemLengthAsString), NumberStyles.Any, CultureInfo.InvariantCulture, out m_fDefaultPictureItemLength);
                    m_fDefaultPictureItemLength = Math.Max(GlobalDefines.MinItemLength, m_fDefaultPictureItemLength);
                }

                return m_fDefaultPictureItemLength;
            }
            set
            {
                m_fDefaultPictureItemLength = value;
                m_fDefaultPictureItemLength = Math.Max(GlobalDefines.MinItemLength, m_fDefaultPictureItemLength);
                StoreString(GlobalDefines.REG_DEFAULT_LENGTH_PICTURE, m_fDefaultPictureItemLength.ToString("N1").Replace(",", "."));
            }
        }
        /// <summary>
        /// Same caching, floor and storage rules as DefaultPictureItemLength, under the transition
        /// key.
        /// </summary>
        public double DefaultTransitionItemLength
        {
            get
            {
                if (m_fDefaultTransitionItemLength <= 0)
                {
                    double.TryParse(LoadString(GlobalDefines.REG_DEFAULT_LENGTH_TRANSITION, GlobalDefines.DefaultTransitionItemLengthAsString), NumberStyles.Any, CultureInfo.InvariantCulture, out m_fDefaultTransitionItemLength);
                    m_fDefaultTransitionItemLength = Math.Max(GlobalDefines.MinItemLength, m_fDefaultTransitionItemLength);
                }

                return m_fDefaultTransitionItemLength;
            }
            set
            {
                m_fDefaultTransitionItemLength = value;
                m_fDefaultTransitionItemLength = Math.Max(GlobalDefines.MinItemLength, m_fDefaultTransitionItemLength);
                StoreString(GlobalDefines.REG_DEFAULT_LENGTH_TRANSITION, m_fDefaultTransitionItemLength.ToString("N1").Replace(",", "."));
            }
        }
        /// <summary>
        /// Same caching, floor and storage rules as DefaultPictureItemLength, under the overlay
        /// key.
        /// </summary>
        public double DefaultOverlayItemLength
        {
            get
            {
                if (m_fDefaultOverlayItemLength <= 0)
                {
                    double.TryParse(LoadString(GlobalDefines.REG_DEFAULT_LENGTH_OVERLAY, GlobalDefines.DefaultOverlayItemLengthAsString), NumberStyles.Any, CultureInfo.InvariantCulture, out m_fDefaultOverlayItemLength);
                    m_fDefaultOverlayItemLength = Math.Max(GlobalDefines.MinItemLength, m_fDefaultOverlayItemLength);
                }

                return m_fDefaultOverlayItemLength;
            }
            set
            {
                m_fDefaultOverlayItemLength = value;
                m_fDefaultOverlayItemLength = Math.Max(GlobalDefines.MinItemLength, m_fDefaultOverlayItemLength);
                StoreString(GlobalDefines.REG_DEFAULT_LENGTH_OVERLAY, m_fDefaultOverlayItemLength.ToString("N1").Replace(",", "."));
            }
        }
        /// <summary>
        /// Reads the timeline control directly, so it is valid only while a create-movie wizard is
        /// active; with none it throws NullReferenceException.
        /// </summary>
        public TimelineModes ActualTimelineMode
        {
            get
            {
                return m_mainWindowUserControl.TimelineMode;
            }
        }

        #region public methods

        /// <summary>
        /// write an entry to lastruninformation
        /// </summary>
        public void DoAnalytics(string sModule)
        {
            Moviestudio.Instance.DoAnalytics(sModule);
        }

        #endregion public methods

        #endregion Event Handlers
    }
}
