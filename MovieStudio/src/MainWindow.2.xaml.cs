/*
 * Hosts the application shell. It keeps one static instance, restores and saves its own geometry
 * through persisted integer settings, and on first render handles any startup error, sets up
 * autosave and the menu, then shows the main menu. Choosing a main-menu action fades the content
 * out and moves the logo; when the logo animation finishes, its callback creates the wizard that
 * becomes m_activeModule. Loading and saving pass item data and a value store between the native
 * project layer and the active module, and track where the current project lives. Menu commands go
 * through HandleMainCommand, which either passes them to the online-services layer, handles them
 * here, or forwards them to the active module.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MovieStudio.Dialogs;
using MovieStudio.Classes;
using MovieStudio.Interfaces;
using Peru;
using MovieStudio.Interop;
using MovieStudio.Interop.ItemData;
using Ash_Lang2.Interop;
using System.Windows.Interop;
using Ash_Inet;
using Adav2.Interop;
using Peru.Interop;
using Amf2_Mediainfo.Interop;
using MovieStudio.CutCommercial;
using MovieStudio.Convert;
using MovieStudio.Controls;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.CreateMovie;
using System.Windows.Threading;
using Uri = Peru.Uri;

namespace MovieStudio
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Classes.ChromelessShortCutWindow
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Set by the constructor and returned by Instance. It is null until a MainWindow has been
        /// constructed, and the most recently constructed window replaces any earlier one.
        /// </summary>
        private static MainWindow g_MainWindow = null;
        /// <summary>
        /// Filled in MainWindow_ContentRendered from the application's crash-log check, so it reads
        /// false until the window has rendered once.
        /// </summary>
        public bool HadCrashLastTime { get; set; }
        /// <summary>
        /// Replaced with fresh defaults by initSettings every time ShowStartupWindow runs, so
        /// modules must not keep settings across a return to the main menu.
        /// </summary>
        public DisplaySettings Settings { get; set; }
        /// <summary>
        /// Created on first use by AshInetInteropWindow and then reused, so every online-layer call
        /// from this window shares one interop helper.
        /// </summary>
        private System.Windows.Interop.WindowInteropHelper m_ashInetWindowInteropHelper = null;
        /// <summary>
        /// Guards the one-time startup work queued from MainWindow_ContentRendered. It is set only
        /// after startup errors and autosave are handled, so a forced close leaves it false.
        /// </summary>
        private bool m_bShownHandled = false;
        private FilterEffectsProvider m_FilterEffectsProvider;
        private TransitionDetailProvider m_TransitionDetailProvider;
        /// <summary>
        /// Stays null while autosave is disabled in settings. UpdateProjectAutoSave drops and
        /// rebuilds it, and AutoSaveAllowed only starts or stops whatever timer currently exists.
        /// </summary>
        private DispatcherTimer m_autoSaveTimer = null;
        /// <summary>
        /// The wizard now shown in contentControl. It receives load, save, abort, cleanup and
        /// forwarded menu commands, and it is null while the main menu is shown.
        /// </summary>
        private IMainWindowModule m_activeModule = null;
        private MenuItemData m_MenuItemData = new MenuItemData();
        /// <summary>
        /// The operation RunLongOperationWithEndlessProgress is waiting on. The abort button
        /// signals it, and it is reset to null once the wait returns.
        /// </summary>
        private LongOperation m_longOperation = null;
        /// <summary>
        /// Where saveProject writes. A null value makes saveProject fall back to Save As, and
        /// saveProjectToURI records this value under the settings key that matches the save type.
        /// </summary>
        private Uri m_currentProjectURI = null;
        /// <summary>
        /// True only after a normal save, or after loading a project the user chose, as opposed to
        /// a project restored from the autosave or last-project copy.
        /// </summary>
        private bool m_bStoredToUserProjectFile = false;
        internal MainWindowUserControl m_mainWindowUserControl = null;
        /// <summary>
        /// Chooses how loadProjectFromURI and saveProjectToURI treat the current location:
        /// st_Normal is a user file, st_AutoStore the periodic autosave, and st_LastProjectStore
        /// the copy of the last project.
        /// </summary>
        public enum ProjectSaveType { st_Normal = 0, st_AutoStore = 1, st_LastProjectStore = 2 };
        /// <summary>
        /// Set on first render. MainWindow_Closed saves the geometry only when it is true, so a
        /// window that never appeared does not overwrite the stored position.
        /// </summary>
        private bool m_bWasVisible = false;
        public bool bScreenResoultionChecked = false;
        private bool m_bAutoSaveAllowed = false;
        /// <summary>
        /// -1 marks the value as not yet loaded. The DefaultPictureItemLength getter reloads from
        /// settings whenever the field is zero or less.
        /// </summary>
        private double m_fDefaultPictureItemLength = -1.0;
        private double m_fDefaultTransitionItemLength = -1.0;
        /// <summary>
        /// Mouse moves animate the background and logo only while this is true, which is while the
        /// main menu is shown.
        /// </summary>
        private bool m_bUpdateMouseMovedBackgrounds = false;

        /// <summary>
        /// Raised by OnPreviewMouseDown only for presses that fall inside contentGrid's bounds. A
        /// handler that sets Handled stops the base class from processing the press.
        /// </summary>
        public event MouseButtonEventHandler HandleOnPreviewMouseDown;

        /// <summary>
        /// The setter returns early when the value does not change. Otherwise it keeps the timer's
        /// running state in line with the flag. If no timer exists because autosave is disabled,
        /// only the flag is stored, and UpdateProjectAutoSave starts the new timer later if the
        /// flag is true.
        /// </summary>
        public bool AutoSaveAllowed
        {
            get { return m_bAutoSaveAllowed; }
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

        /// <summary>
        /// Assigns the static instance before InitializeComponent, so Instance already returns this
        /// window while the XAML is built and the handlers below are attached.
        /// </summary>
        public MainWindow()
        {
            g_MainWindow = this;
            InitializeComponent();

            this.Title = Codeman.ApplicationName;

            this.HadCrashLastTime = false;

            base.Init();

            this.AllowsTransparency = false;
            // A 30-pixel strip at the top drags the chromeless window, and an 8-pixel border
            // resizes it. The border matches the 8-pixel content margin that
            // updateMaximizedGuiStatus sets when the window is not maximized.
            TopMovableArea = 30; //px
            ResizeBorderSize = 8;
            m_bStoredToUserProjectFile = false;
            this.ContentRendered += new EventHandler(MainWindow_ContentRendered);

            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
            this.Closed += new EventHandler(MainWindow_Closed);
            this.Closing += new System.ComponentModel.CancelEventHandler(MainWindow_Closing);
            this.StateChanged += new EventHandler(MainWindow_StateChanged);
            
            // The logo starts in the Big_TopOut position. The later GotoPosition calls animate it
            // from there into the main-menu or wizard position.
            logoControl.GotoPosition(LogoControl.LogoPositions.Big_TopOut, null);
        }

        /// <summary>
        /// Runs synchronously: it returns only after the operation has finished and been disposed.
        /// If an earlier operation is still recorded, it waits for that one first. It returns false
        /// only for a null operation and true otherwise, even when the operation is aborted.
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
            LongProgressAbortButton.Visibility = m_longOperation.ShowAbortButton ? Visibility.Visible : Visibility.Collapsed;
            m_longOperation.Start();
            // Dispatcher.Invoke runs the begin-progress storyboard synchronously on the UI thread,
            // so the storyboard has started before this thread blocks in the wait below.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => this.BeginStoryboard((Storyboard)this.Resources["beginLengthyProgress"])));
            WaitUntilLongOperationFinished(m_longOperation);
            m_longOperation = null;
            return true;
        }

        /// <summary>
        /// Blocks until the operation reports it has finished, then disposes it through the using
        /// block. The end-progress storyboard is queued with BeginInvoke rather than run at once,
        /// so it plays once the dispatcher is free.
        /// </summary>
        private void WaitUntilLongOperationFinished(LongOperation operation)
        {
            if (operation == null)
                return;
            using (operation)
            {
                operation.WaitUntilFinished();
            }
            Dispatcher.BeginInvoke((Action)(() => this.BeginStoryboard((Storyboard)this.Resources["endLengthyProgress"])));
        }

        /// <summary>
        /// Wraps the action in a LongOperation that shows the abort button only when asked to, and
        /// runs it through the blocking overload above.
        /// </summary>
        public bool RunLongOperationWithEndlessProgress(Action<System.Threading.ManualResetEvent> action, bool bShowAbortButton = false)
        {
            return RunLongOperationWithEndlessProgress(new LongOperation(bShowAbortButton, action));
        }

        /// <summary>
        /// Asks before discarding work, and saves nothing itself. It returns true when there is no
        /// module, the module reports no unsaved changes, or the user answers Yes; No returns false
        /// and the caller keeps the current state.
        /// </summary>
        private bool EnsureChangesSaved()
        {
            if (m_activeModule != null && m_activeModule.HasUnsavedChanges())
            {
                MessageBoxResult res = MessageDialog.Show(Lang._("Moviestudio.MainWindow.Warning.UnsavedChangesLoss", "Do you really want to abort the process?\nAny unsaved data will be lost."), Codeman.ApplicationName, MessageBoxButton.YesNo);
                if (res != System.Windows.MessageBoxResult.Yes)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Closing is cancelled when the user answers No, or when the active module refuses to
        /// abort its running processes. When the exit-action style is not AskUser, the answer is
        /// taken as Yes without a prompt. The module is cleaned up only after it has aborted
        /// successfully.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (m_activeModule != null)
            {
                MessageBoxResult res = MessageBoxResult.Yes;
                if (utils.ApplicationOnExitAction == MovieStudio.Classes.utils.ApplicationOnExitActionStyle.AskUser)
                    res = MessageDialog.Show(Lang._("Moviestudio.MainWindow.Warning.UnsavedChangesLoss", "Do you really want to abort the process?\nAny unsaved data will be lost."), Codeman.ApplicationName, MessageBoxButton.YesNo);
                if (res != System.Windows.MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                else
                {
                    if (m_activeModule != null)
                        if (!m_activeModule.AbortRunningProcesses())
                        {
                            e.Cancel = true;
                            return;
                        }
                    if (m_activeModule != null)
                        m_activeModule.CleanUp();
                }
            }
            // The timer is stopped and autosave disallowed on every close that gets this far,
            // including when no module is active, so no autosave tick fires while the window shuts
            // down.
            if (m_autoSaveTimer != null)
                m_autoSaveTimer.Stop();
            this.m_bAutoSaveAllowed = false;
        }

        /// <summary>
        /// Passed on as a main command. HandleMainCommand's default branch forwards it to the
        /// active module, if one exists.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            HandleMainCommand(MainCommands.WindowStateChanged);
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            if (m_bWasVisible)
                storeWindowPosition();
        }

        /// <summary>
        /// TryFindResource returns null when the key is missing, rather than throwing.
        /// </summary>
        public Storyboard DefaultFadeInStoryboard
        {
            get { return (Storyboard)TryFindResource("defaultFadeInStoryboard"); }
        }

        public Storyboard DefaultFadeOutStoryboard
        {
            get { return (Storyboard)TryFindResource("defaultFadeOutStoryboard"); }
        }

        /// <summary>
        /// Order matters here. Geometry is restored before the window is shown, the first-start
        /// flag is read and cleared, and the native layer is initialised with the product data and
        /// the current language before the preview cache is cleaned.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            BuyNowBar.Visibility = System.Windows.Visibility.Collapsed;
            restoreWindowPostition();
            this.Title = Codeman.ApplicationName;
            // The result is discarded here. The call is still needed because CheckFirstStart
            // writes 0 to the stored first-start flag.
            this.CheckFirstStart();
            
            Moviestudio.Instance.InitGUI(Codeman.ApplicationName, Codeman.ProductNumber, Codeman.UpdateVersionShort, false, Codeman.WindowsRegistryKey, Ash_Lang2.AshLangManager.CurrentLanguage.FullID);
            VideoPreviewItemCache.Instance.CleanupCacheOldItems();

            // When the feature is enabled, the audio logo border starts collapsed, and
            // ShowDolbyLogo fades it in later.
            if (Moviestudio.Instance.GetFeatures().DolbyEnabled)
                dolbyLogoBorder.Visibility = System.Windows.Visibility.Collapsed;

            // Failure to create the taskbar info is logged and leaves TaskbarItemInfo null, so the
            // window still loads without taskbar integration.
            try
            {
                log.Info("Init TaskbarItemInfo");
                this.TaskbarItemInfo = new System.Windows.Shell.TaskbarItemInfo();
            }
            catch (Exception ex)
            {
                this.TaskbarItemInfo = null;
                log.Exception(ex);
            }

            this.BuyNowBar.Update();
        }

        /// <summary>
        /// The logo appears only when the encoder feature is enabled and the native layer reports
        /// the hardware encoder as available. Both conditions must hold.
        /// </summary>
        public void ShowCudaLogo()
        {
            if (Moviestudio.Instance.GetFeatures().X264Enabled && Moviestudio.Instance.NvEncSupport == MovieStudio.Interop.Constants.MovieStudioNvEncSupport.NvEnc_Available)
            {
                // cudaLogo show
                cudaLogoBorder.Visibility = System.Windows.Visibility.Visible;
                cudaLogoBorder.BeginStoryboard(this.DefaultFadeInStoryboard);
            }
        }

        public void HideCudaLogo()
        {
            // This check tests the feature flag alone, so the fade-out also runs when the logo was
            // never shown because the hardware encoder was unavailable.
            if (Moviestudio.Instance.GetFeatures().X264Enabled)
            {
                // The shared fade-out resource is cloned so that the Completed handler, which
                // collapses the border, is attached only to this copy and does not pile up on the
                // resource.
                Storyboard sb = DefaultFadeOutStoryboard.Clone();
                sb.Completed += (s, e) =>
                    {
                        // cudaLogo hide
                        cudaLogoBorder.Visibility = System.Windows.Visibility.Collapsed;
                    };
                cudaLogoBorder.BeginStoryboard(sb);
            }
        }

        /// <summary>
        /// Both the border and the inner logo are made visible before the fade-in, because
        /// HideDolbyLogo collapses only the border.
        /// </summary>
        public void ShowDolbyLogo()
        {
            if (Moviestudio.Instance.GetFeatures().DolbyEnabled)
            {
                dolbyLogoBorder.Visibility = System.Windows.Visibility.Visible;

                dolbyLogo.Visibility = System.Windows.Visibility.Visible;


                dolbyLogoBorder.BeginStoryboard(this.DefaultFadeInStoryboard);
            }
        }

        public void HideDolbyLogo()
        {
            if (Moviestudio.Instance.GetFeatures().DolbyEnabled)
            {
                Storyboard sb = DefaultFadeOutStoryboard.Clone();
                sb.Completed += (s, e) =>
                    {
                        dolbyLogoBorder.Visibility = System.Windows.Visibility.Collapsed;
                    };
                dolbyLogoBorder.BeginStoryboard(sb);
            }
        }

        /// <summary>
        /// The timer is stopped before saving so that a slow save cannot overlap the next tick. A
        /// failed save is logged and the timer is restarted anyway. When autosave is not allowed,
        /// the timer stays stopped until AutoSaveAllowed turns true.
        /// </summary>
        void m_autoSaveTimer_Tick(object sender, EventArgs e)
        {
            DispatcherTimer timer = (DispatcherTimer)sender;
            timer.Stop();
            Peru.Debug.OutputDebugString("autosavetimer tick\n");
            if (m_bAutoSaveAllowed)
            {
                try
                {
                    saveProjectToURI(Moviestudio.Instance.AutosaveURI, ProjectSaveType.st_AutoStore);
                }
                catch (Exception ex)
                {
                    log.Exception(ex);
                }
                timer.Start();
            }
        }

        internal void updateBuyNowBar()
        {
            BuyNowBar.Update();
        }

        /// <summary>
        /// Always drops the old timer. It builds a new one only when the enabled setting is
        /// non-zero (default 1), and starts it only when autosave is currently allowed.
        /// </summary>
        internal void UpdateProjectAutoSave()
        {
            if (m_autoSaveTimer != null)
                m_autoSaveTimer.Stop();
            m_autoSaveTimer = null;
            bool bAutoSaveEnabled = ((Instance.LoadInt(GlobalDefines.REG_AUTOSAVE_ENABLED, 1)) != 0);
            if (bAutoSaveEnabled)
            {
                m_autoSaveTimer = new DispatcherTimer();
                int nMinMinutes = 1;
                int nMaxMinutes = 30;
                int nLoadedMinutes = Instance.LoadInt(GlobalDefines.REG_AUTOSAVE_EVERY_X_MINUTE, 5);
                // The stored interval is clamped to 1 to 30 minutes, with a default of 5. For
                // example, a stored 0 gives 1 minute, 45 gives 30, and 5 gives an interval of 300
                // seconds.
                int nMinutes = Math.Max(nMinMinutes, Math.Min(nLoadedMinutes, nMaxMinutes));
                m_autoSaveTimer.Interval = TimeSpan.FromSeconds(nMinutes * 60);
                m_autoSaveTimer.Tick += new EventHandler(m_autoSaveTimer_Tick);
                if (m_bAutoSaveAllowed)
                    m_autoSaveTimer.Start();
            }
        }

        /// <summary>
        /// The geometry is stored as integers, with fractional device-independent pixels truncated,
        /// together with a 1/0 maximized flag that restoreWindowPostition reads back.
        /// </summary>
        private void storeWindowPosition()
        {
            bool bMaximized = this.Maximized;
            this.StoreInt(GlobalDefines.REG_LAST_WINDOW_MAXIMIZED, bMaximized ? 1 : 0);
            this.StoreInt(GlobalDefines.REG_LAST_WINDOW_POSITION_X, (int)this.Left);
            this.StoreInt(GlobalDefines.REG_LAST_WINDOW_POSITION_Y, (int)this.Top);
            this.StoreInt(GlobalDefines.REG_LAST_WINDOW_SIZE_W, (int)this.Width);
            this.StoreInt(GlobalDefines.REG_LAST_WINDOW_SIZE_H, (int)this.Height);
        }

        /// <summary>
        /// The defaults are 80% of the primary screen's working area, centred. For a 1920×1040 area
        /// at 0,0, that gives 1536×832 at x=(1920−1536)/2=192 and y=(1040−832)/2=104. Stored values
        /// replace the defaults, and correctWindowCoordinates adjusts them before they are applied.
        /// </summary>
        private void restoreWindowPostition()
        {
            int nWidth = (int)(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width * 0.8);
            int nHeight = (int)(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height * 0.8);
            int nXPos = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Left + (System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width - nWidth) / 2;
            int nYPos = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Top + (System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height - nHeight) / 2;
            int nMaximized = LoadInt(GlobalDefines.REG_LAST_WINDOW_MAXIMIZED, 0);
            bool bMaximized = (nMaximized != 0);

            int nXPosLoaded = LoadInt(GlobalDefines.REG_LAST_WINDOW_POSITION_X, nXPos);
            int nYPosLoaded = LoadInt(GlobalDefines.REG_LAST_WINDOW_POSITION_Y, nYPos);
            int nWidthLoaded = LoadInt(GlobalDefines.REG_LAST_WINDOW_SIZE_W, nWidth);
            int nHeightLoaded = LoadInt(GlobalDefines.REG_LAST_WINDOW_SIZE_H, nHeight);

            int nXPosFinal = nXPosLoaded;
            int nYPosFinal = nYPosLoaded;
            int nWidthFinal = nWidthLoaded;
            int nHeightFinal = nHeightLoaded;
            this.correctWindowCoordinates(ref nXPosFinal, ref nYPosFinal, ref nWidthFinal, ref nHeightFinal, false);
            this.Width = nWidthFinal;
            this.Height = nHeightFinal;
            this.Left = nXPosFinal;
            this.Top = nYPosFinal;

            // The maximized state is applied after the normal geometry, and
            // updateMaximizedGuiStatus then sets the content margin and swaps the maximize and
            // restore buttons to match.
            if (bMaximized)
            {
                this.Maximized = true;
                updateMaximizedGuiStatus();
            }
        }

        /// <summary>
        /// Returns true only while the stored flag is non-zero, with a default of 1 when nothing is
        /// stored. It always writes 0, so only the first call of the first run returns true.
        /// </summary>
        private bool CheckFirstStart()
        {
            int nFirstStart = LoadInt(GlobalDefines.REG_FIRSTSTART, 1);
            bool bFirstStart = (nFirstStart != 0);
            StoreInt(GlobalDefines.REG_FIRSTSTART, 0);
            return bFirstStart;
        }

        /// <summary>
        /// When bClearOldLogs is set, the report's file list is cleared first. Log files are added
        /// only when forced or when crash logs exist: forcing adds all logs and crashes, otherwise
        /// only the current log and all crashes go in. Native-layer diagnostics go into a temporary
        /// file, and then the report is sent with this window as owner.
        /// </summary>
        public void SendReport(bool bClearOldLogs, string sThoughts, string sSpecialTitle, bool bForceAllFiles)
        {
            if (bClearOldLogs)
                Ash_Inet2.ainet_ProblemReportClearFiles();

            if (bForceAllFiles || ((App)App.Current).HasCrashLogs())
            {
                string[] sFiles = null;
                if (bForceAllFiles)
                    sFiles = ((App)App.Current).GetLogFileList_AllLogsAndAllCrashes();
                else
                    sFiles = ((App)App.Current).GetLogFileList_ActualLogAndAllCrashes();
                foreach (string sFile in sFiles)
                    Ash_Inet2.ainet_ProblemReportAddFile(sFile);
            }
            Uri adavLogsUri = Peru.System.CreateTempFile("adavlog_", ".log");
            // The temporary file is added to the report even when the native layer is not
            // initialised and nothing was written to it. Write and add failures are ignored, so
            // the report is still sent.
            if (adavLogsUri != null)
            {
                if (ADAV.IsInitialized)
                {
                    string sADAVSystemInfoText = ADAV.SystemInfoText;
                    string sADAVLogText = ADAV.LogText;

                    try
                    {
                        using (System.IO.StreamWriter sw = new System.IO.StreamWriter(Pathes.UriToNativePath(adavLogsUri)))
                        {
                            sw.WriteLine(sADAVSystemInfoText);
                            sw.WriteLine(sADAVLogText);
                        }
                    }
                    catch (Exception)
                    {
                        //do nothing...
                    }
                }
                try
                {
                    Ash_Inet2.ainet_ProblemReportAddFile(Pathes.UriToNativePath(adavLogsUri));
                }
                catch (Exception)
                {
                    //do nothing...
                }
            }
            // EnsureHandle creates the native window handle if it does not exist yet, so a report
            // can be sent before the window has been shown.
            IntPtr nMyWindowHandle = AshInetInteropWindow.EnsureHandle();
            Ash_Inet2.ainet_ProblemReportSend(nMyWindowHandle);
            return;
        }

        /// <summary>
        /// The system language is used unless it is empty, in which case "en-us" is used. A
        /// language stored in settings overrides both, and the result is applied to the language
        /// manager and to the online layer.
        /// </summary>
        private void setCurrentLanguage()
        {
            string sUserLanguageID = LangID2.Interop.LanguageID.SystemLanguageID.FullID;
            if (sUserLanguageID.Length == 0)
                sUserLanguageID = "en-us";
            sUserLanguageID = Moviestudio.Instance.LoadString(GlobalDefines.REG_CURRENT_LANGUAGE, sUserLanguageID);
            LangID2.Interop.LanguageID langID = new LangID2.Interop.LanguageID(sUserLanguageID);

            MainWindow.log.Info("PoApp setting the current language to " + sUserLanguageID);
            Ash_Lang2.AshLangManager.CurrentLanguage = new LangID2.Interop.LanguageID(sUserLanguageID);
            Ash_Inet2.ainet_SetProductLang(langID.FullID);
        }

        /// <summary>
        /// After the dialog returns true, whatever AshLangManager.CurrentLanguage now holds is
        /// stored, passed to the online layer, and used to rebuild the main menu so its labels
        /// switch language.
        /// </summary>
        private void OnChangeLanguage()
        {
            Common.LanguageDialog dlg = new Common.LanguageDialog("MovieStudioCS", "", "");
            dlg.CenterOnParent(this);
            dlg.Header = new HeaderUserControl();
            if (dlg.HandleShowModal())
            {
                this.StoreString(GlobalDefines.REG_CURRENT_LANGUAGE, Ash_Lang2.AshLangManager.CurrentLanguage.FullID);
                Ash_Inet2.ainet_SetProductLang(Ash_Lang2.AshLangManager.CurrentLanguage.FullID);
                InitMainMenu();
            }
        }

        public System.Windows.Interop.WindowInteropHelper AshInetInteropWindow
        {
            get
            {
                if (m_ashInetWindowInteropHelper == null)
                {
                    m_ashInetWindowInteropHelper = new WindowInteropHelper(this);
                }
                return m_ashInetWindowInteropHelper;
            }
        }

        /// <summary>
        /// Runs on every render, but the queued block does its work only until m_bShownHandled is
        /// set. BeginInvoke defers that work until after the current render has completed.
        /// </summary>
        private void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            if (App.Current != null)
            {
                this.HadCrashLastTime = ((App)App.Current).HasCrashLogs();
            }
            m_bWasVisible = true;
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (!m_bShownHandled)
                {
                    bool bForceCloseApp = false;
                    if (((App)App.Current).StartupError != null)
                    {
                        StartupErrorCheck startupError = ((App)App.Current).StartupError;
                        bool bShowDialog = true;
                        // An ignorable error is shown only while the stored value under
                        // "dialogs.show." plus its key is 0. Checking the ignore box stores 1,
                        // which hides the error on later starts.
                        if (startupError.IsIgnorable)
                        {
                            bShowDialog = (Instance.LoadInt("dialogs.show." + startupError.RegistryKey, 0) == 0);
                        }

                        log.Error(startupError.ErrorType.ToString());
                        log.Error(startupError.ErrorDescription);

                        if (bShowDialog)
                        {
                            string sErrMsgCaption = startupError.ErrorCaption;
                            string sErrMsgText = startupError.ErrorMessage;
                            if (startupError.CanSendProblemReport)
                            {
                                sErrMsgText = sErrMsgText + "\n\n" + Lang._("MovieStudio.SendpropblemReport", "To help us diagnose and fix the problem, you can send us a crash report.\n\nDo you want to send a problem report now?");
                            }
                            // The icon is Exclamation for warnings, Hand for errors, and Asterisk
                            // for any other error type.
                            MessageBoxImage ErrMsgBoxImage = MessageBoxImage.Asterisk;
                            if (startupError.ErrorType == StartupErrorCheck.StartupErrorType.Warning)
                                ErrMsgBoxImage = MessageBoxImage.Exclamation;
                            else if (startupError.ErrorType == StartupErrorCheck.StartupErrorType.Error)
                                ErrMsgBoxImage = MessageBoxImage.Hand;

                            MessageDialog dlg = new MessageDialog();
                            if (startupError.IsIgnorable)
                            {
                                dlg.ShowIgnoreCheckbox();
                            }

                            // The dialog is owned by this window only while the window is visible.
                            // Yes/No buttons appear only when a report can be sent, and Yes sends
                            // a full report with the old files cleared first.
                            MessageBoxResult res = dlg.HandleShowModal(this.IsVisible ? this : null, sErrMsgText, sErrMsgCaption, startupError.CanSendProblemReport ? MessageBoxButton.YesNo : MessageBoxButton.OK, ErrMsgBoxImage);
                            if (res == MessageBoxResult.Yes)
                            {
                                Instance.SendReport(true, startupError.ErrorType.ToString() + " " + startupError.ErrorDescription, "Crash Report %APPNAME%", true);
                            }

                            if (startupError.IsIgnorable)
                            {
                                Instance.StoreInt("dialogs.show." + startupError.RegistryKey, dlg.IsIgnoredChecked ? 1 : 0);
                            }
                        }
                        // The forced close applies whether or not the dialog was shown, so a
                        // suppressed but fatal error still closes the application.
                        if (startupError.ForceApplicationClose == true)
                            bForceCloseApp = true;
                    }

                    if (bForceCloseApp)
                    {
                        CloseApp();
                        return;
                    }

                    // When no autosave file exists, the stored autosave location is cleared, so
                    // nothing points at a missing file.
                    if (!Peru.System.FileExists(Moviestudio.Instance.AutosaveURI))
                    {
                        StoreString(GlobalDefines.REG_STORE_AUTOSAVE, "");
                    }

                    this.UpdateProjectAutoSave();
                    // The flag is set before OnWindowShown runs, so a failure there closes the
                    // application without the startup block running again.
                    m_bShownHandled = true;

                    if (!Moviestudio.Instance.OnWindowShown(Instance))
                    {
                        //error occured
                        CloseApp();
                        return;
                    }

                    ((Common.AshApplication)App.Current).LogFolderOverridePath = AshInetManager.GetLogPath();
                    ((Common.AshApplication)App.Current).InitializeLogManager();
                    // Logging is redirected and initialised before the menu, the shortcuts and the
                    // startup view are set up.
                    this.InitMainMenu();
                    this.InitMainWindowShortCuts();
                    this.ShowStartupWindow();
                }
            }));
        }

        /// <summary>
        /// Takes the pending file from the application and clears it, so later returns to the
        /// startup view do not reopen it. Returns true only when the file exists and
        /// loadProjectFromURI succeeds.
        /// </summary>
        private bool handleOpenFile(ref List<Peru.Uri> missingFileList)
        {
            string sOpenFile = ((App)Application.Current).Openfile;
            ((App)Application.Current).Openfile = string.Empty;
            string sAutoStoreFile = ((App)Application.Current).AutoStoreFile;
            ((App)Application.Current).AutoStoreFile = string.Empty;
            ProjectSaveType st = ProjectSaveType.st_Normal;
            // A pending autosave file takes precedence over a plain open request. For example,
            // with AutoStoreFile "a" and Openfile "b", "a" is loaded as st_AutoStore and "b" is
            // dropped.
            if (sAutoStoreFile.Length > 0)
                st = ProjectSaveType.st_AutoStore;
            string sUri = sAutoStoreFile.Length > 0 ? sAutoStoreFile : sOpenFile;
            if (!string.IsNullOrWhiteSpace(sUri))
            {
                Uri fileUri = Pathes.NativePathToUri(sUri);
                if (Peru.System.FileExists(fileUri))
                {
                    return loadProjectFromURI(fileUri, st, ref missingFileList);
                }
            }
            return false;
        }

        /// <summary>
        /// The resets at the top run even when the window is hidden; only the fade-out and module
        /// teardown are skipped then. The fade-out's Completed handler cleans up the old module,
        /// tries any pending file, and otherwise shows the main menu and moves the logo into its
        /// big position.
        /// </summary>
        public void ShowStartupWindow()
        {

            m_MenuItemData.EnableNewProject = false;
            m_MenuItemData.EnableSaveProject = false;
            m_MenuItemData.EnableRedo = false;
            m_MenuItemData.EnableUndo = false;
            updateBuyNowBar();
            Instance.HideDolbyLogo();
            Instance.HideCudaLogo();
            Mouse.OverrideCursor = null;
            initSettings();
            Moviestudio.Instance.StopCancelAutoplay();
            if (!this.IsVisible)//is not visible
                return;
            if (m_activeModule != null)
                m_activeModule.AbortRunningProcesses();
            if (m_mainWindowUserControl != null)
            {
                m_mainWindowUserControl.OnLeave(false);
            }
            m_mainWindowUserControl = null;
            // Cloned so that each call's Completed handler belongs to its own storyboard instance.
            Storyboard sb = ((Storyboard)this.Resources["fadeOutMainForm"]).Clone();
            sb.Completed += (s, e) =>
                {
                    m_bUpdateMouseMovedBackgrounds = false;
                    mouseMovedOpacityMaskControl.PauseAnimation();
                    if (m_activeModule != null)
                        m_activeModule.CleanUp();
                    m_activeModule = null;
                    // Forcing a collection and waiting for finalizers lets the discarded module's
                    // finalizers run before a new project or module is created.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    List<Uri> missingFileList = new List<Uri>();
                    // A successful pending load has already installed and faded in its module, so
                    // the main menu is skipped.
                    if (handleOpenFile(ref missingFileList))
                        return;
                    if (!Instance.IsVisible)
                        return;
                    contentGridDarker.Visibility = System.Windows.Visibility.Collapsed;
                    m_bUpdateMouseMovedBackgrounds = true;
                    mouseMovedOpacityMaskControl.StartAnimation();
                    contentControl.Content = new MainMenuControl();
                    // The callback runs with m_actionToCall still None, so
                    // logoControl_PositionChangedCallback only fades the form back in.
                    logoControl.GotoPosition(LogoControl.LogoPositions.Big_MainMenu, logoControl_PositionChangedCallback);
                };
            this.BeginStoryboard(sb);
        }

        /// <summary>
        /// Passes the chosen action from CallMainMenuFunction to the logo callback. The callback
        /// reads it and resets it to None.
        /// </summary>
        private MainMenuControl.MainMenuAction m_actionToCall = MainMenuControl.MainMenuAction.None;

        /// <summary>
        /// The action does not run here. It is stored after the fade-out and run once the logo
        /// reaches the small wizard position, so the module appears only after both animations.
        /// </summary>
        public void CallMainMenuFunction(MainMenuControl.MainMenuAction action)
        {
            Storyboard sb = ((Storyboard)this.Resources["fadeOutMainForm"]).Clone();
            sb.Completed += (s, e) =>
            {
                m_bUpdateMouseMovedBackgrounds = false;
                mouseMovedOpacityMaskControl.PauseAnimation();
                if (!Instance.IsVisible)
                    return;
                contentGridDarker.Visibility = System.Windows.Visibility.Visible;
                contentControl.Content = null;

                m_actionToCall = action;
                logoControl.GotoPosition(LogoControl.LogoPositions.Small_ActiveWizard, logoControl_PositionChangedCallback);
            };
            this.BeginStoryboard(sb);
        }

        /// <summary>
        /// Defaults that the wizards start from. They are rebuilt on every return to the startup
        /// view, and int.MaxValue leaves the video size unbounded.
        /// </summary>
        private void initSettings()
        {
            this.Settings = new DisplaySettings();
            this.Settings.FrameRateNum = 1;
            this.Settings.FrameRateDen = 25;
            this.Settings.Is169 = true;
            this.Settings.IsPal = true;
            this.Settings.MaxVideoHeight = int.MaxValue;
            this.Settings.MaxVideoWidth = int.MaxValue;
        }

        /// <summary>
        /// With no pending action the form simply fades in, which is how the main menu appears.
        /// Otherwise the action runs through BeginInvoke, and new-project and save menu items are
        /// enabled afterwards, whatever the action's outcome.
        /// </summary>
        private void logoControl_PositionChangedCallback(object sender, EventArgs e)
        {
            MainMenuControl.MainMenuAction action = m_actionToCall;
            m_actionToCall = MainMenuControl.MainMenuAction.None;
            if (action == MainMenuControl.MainMenuAction.None)
            {
                this.BeginStoryboard((Storyboard)this.Resources["fadeInMainForm"]);
                return;
            }

            Dispatcher.BeginInvoke((Action)(() =>
            {
                switch (action)
                {
                    case MainMenuControl.MainMenuAction.None:
                        this.CloseApp();
                        break;
                    case MainMenuControl.MainMenuAction.CreateMovie:
                        this.startCreateMovie(MainWindowUserControl.TimelineModes.TimelineMode_Expert);
                        break;
                    case MainMenuControl.MainMenuAction.CreateMovieEx:
                        this.startCreateMovieEx(MainWindowUserControl.TimelineModes.TimelineMode_Expert);
                        break;
                    case MainMenuControl.MainMenuAction.OpenProject:
                        // Passing true means a cancelled file dialog returns to the startup view.
                        this.loadProject(true);
                        break;
                    case MainMenuControl.MainMenuAction.CutCommercials:
                        this.cutCommercials();
                        break;
                    case MainMenuControl.MainMenuAction.ConvertFiles:
                        this.convertFiles();
                        break;
                    case MainMenuControl.MainMenuAction.LoadLastProject:
                        this.loadLastProject();
                        break;
                    case MainMenuControl.MainMenuAction.CreateStoryboardMovie:
                        this.startCreateMovie(MainWindowUserControl.TimelineModes.TimelineMode_Storyboard);
                        break;
                    case MainMenuControl.MainMenuAction.CreateStoryboardMovieEx:
                        this.startCreateMovieEx(MainWindowUserControl.TimelineModes.TimelineMode_Storyboard);
                        break;
                }
                m_MenuItemData.EnableNewProject = true;
                m_MenuItemData.EnableSaveProject = true;
            }));
        }

        /// <summary>
        /// Each wizard starter installs the wizard as both the active module and the shown content,
        /// then fades the form in. Only the create-movie starters also record
        /// m_mainWindowUserControl, which ShowStartupWindow later calls OnLeave on.
        /// </summary>
        private void convertFiles()
        {
            MainWindow.log.Info("Start wizard: ConvertWizard");
            ConvertWizard dlg = new ConvertWizard();
            m_activeModule = dlg;
            contentControl.Content = dlg;
            this.BeginStoryboard((Storyboard)this.Resources["fadeInMainForm"]);
        }

        private void cutCommercials()
        {
            MainWindow.log.Info("Start wizard: CutCommercialsWizard");
            CutCommercialsWizard dlg = new CutCommercialsWizard();
            m_activeModule = dlg;
            contentControl.Content = dlg;
            this.BeginStoryboard((Storyboard)this.Resources["fadeInMainForm"]);
        }

        private void startCreateMovie(MainWindowUserControl.TimelineModes mode)
        {
            MainWindow.log.Info("Start wizard: MainWindowWizard @ " + mode.ToString());
            MainWindowWizard dlg = new MainWindowWizard(mode);
            m_mainWindowUserControl = dlg.MainWindowUserControl;
            contentControl.Content = dlg;
            m_activeModule = dlg;
            this.BeginStoryboard((Storyboard)this.Resources["fadeInMainForm"]);
        }

        private void startCreateMovieEx(MainWindowUserControl.TimelineModes mode)
        {
            MainWindow.log.Info("Start wizard: CreateMovieWizard @ " + mode.ToString());
            CreateMovieWizard dlg = new CreateMovieWizard(mode);
            m_mainWindowUserControl = dlg.MainWindowUserControl;
            m_activeModule = dlg;
            contentControl.Content = dlg;
            this.BeginStoryboard((Storyboard)this.Resources["fadeInMainForm"]);
        }

        /// <summary>
        /// Null while no module is active.
        /// </summary>
        public ImageSource CurrentModuleImageSource
        {
            get
            {
                if (m_activeModule != null)
                    return m_activeModule.CurrentModuleImageSource;
                else
                    return null;
            }
        }

        public object loadResource(string sResourceName)
        {
            object res = null;
            res = TryFindResource(sResourceName);
            return res;
        }

        /// <summary>
        /// Goes through the normal Close path, so MainWindow_Closing can still cancel it.
        /// </summary>
        public void CloseApp()
        {
            this.Close();
        }

        public Menu WindowMainMenu
        {
            get { return MainMenu; }
        }

        /// <summary>
        /// Rebuilds the menu from the shared m_MenuItemData flags. It runs at startup and again
        /// after a language change.
        /// </summary>
        public void InitMainMenu()
        {
            CMainMenuFactory menuFactory = new CMainMenuFactory(m_MenuItemData);
            menuFactory.Init(this.MainMenu);
        }

        public MenuItemData MenuData
        {
            get { return m_MenuItemData; }
        }

        public Uri GetPreviewSkinPathUri()
        {
            return ((App)App.Current).PreviewSkinUri;
        }

        public Uri GetEffectsBaseFolder()
        {
            return ((App)App.Current).EffectsBaseUri;
        }

        public Uri GetThemesBaseFolder()
        {
            return ((App)App.Current).ThemesBaseUri;
        }

        /// <summary>
        /// Decides by file extension alone. If the request includes any media-only, audio-only or
        /// picture-only type, it checks each requested type's cached extension list against the
        /// lower-cased extension. Otherwise, project types accept only ".xml", compared without
        /// regard to case. For example, "p.XML" with ft_ProjectAndMedia returns true, and
        /// "clip.mp4" with the same type returns false.
        /// </summary>
        public bool GuessCanHandleFile(Uri uri, Filetypes[] filetype)
        {
            string sExt = Pathes.GetFileExtension(uri);
            if (filetype.Contains(Filetypes.ft_MediaOnly)
                || filetype.Contains(Filetypes.ft_AudioOnly)
                || filetype.Contains(Filetypes.ft_PictureOnly))
            {
                List<String> list;
                foreach (Filetypes ft in filetype)
                {
                    list = FileExtensionCache.Instance.GetExtensions(ft);
                    if (list != null && list.Contains(sExt.ToLower()))
                        return true;
                }
            }
            else if (filetype.Contains(Filetypes.ft_ProjectAndMedia) || filetype.Contains(Filetypes.ft_ProjectAndMediaAudio))
            {
                if (String.Compare(sExt, ".xml", true) == 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Doubles are stored as whole thousandths in an int setting. For example, 2.5 is stored as
        /// 2500 and read back as 2.5, while 1.2345 is truncated to 1234 and read back as 1.234.
        /// </summary>
        public double LoadDouble(string sName, double fDefault)
        {
            int nDefault = (int)(fDefault * 1000.0);
            int value = LoadInt(sName, nDefault);
            return (double)(value / 1000.0);
        }

        /// <summary>
        /// The cast truncates toward zero, and in an unchecked context a value beyond about
        /// ±2,147,483.647 does not fit in an int and gives an unspecified result.
        /// </summary>
        public void StoreDouble(string sName, double fValue)
        {
            int nValue = (int)(fValue * 1000.0);
            StoreInt(sName, nValue);
        }

        /// <summary>
        /// The load and store helpers all delegate to the native Moviestudio instance, so window
        /// settings and module settings share one store.
        /// </summary>
        public int LoadInt(string sName, int nDefault)
        {
            return Moviestudio.Instance.LoadInt(sName, nDefault);
        }

        public void StoreInt(string sName, int nValue)
        {
            Moviestudio.Instance.StoreInt(sName, nValue);
        }

        public void StoreString(string sName, string sValue)
        {
            Moviestudio.Instance.StoreString(sName, sValue);
        }

        public string LoadString(string sName, string sDefault)
        {
            return Moviestudio.Instance.LoadString(sName, sDefault);
        }

        /// <summary>
        /// The module name is used directly as the settings key.
        /// </summary>
        public string LoadLastFolder(string sModule, string sDefault)
        {
            return LoadString(sModule, sDefault);
        }

        /// <summary>
        /// Stores the folder that contains the given file, not the file itself. For example,
        /// C:\Videos\a.prj stores C:\Videos. A path without a parent folder stores nothing.
        /// </summary>
        public void StoreLastFolder(string sModule, string sfileUri)
        {
            Uri pathUri = Pathes.NativePathToUri(sfileUri);
            if (Pathes.HasParentFolder(pathUri))
            {
                Uri parentUri = Pathes.GetParentFolderUri(pathUri);
                StoreString(sModule, Pathes.UriToNativePath(parentUri));
            }
        }

        /// <summary>
        /// Each of these returns a fixed scale value from GlobalDefines.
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


        /// <summary>
        /// An empty list shows only the base message. Up to three entries are all listed. With four
        /// or more, the first two are listed, then "(...)", then indices Count−3 to Count−2; for
        /// five entries that prints indices 0 and 1, the marker, then 2 and 3.
        /// </summary>
        private void showMissingFilesDialog(List<Uri> missingFileList)
        {
            String sCaption = Lang._("MovieStudio.loadProject.Error.Caption", "Error loading project");
            string sMessage = Lang._("MovieStudio.loadProject.Error.Message", "Could not load project file:\n Invalid project file or missing files.");

            if (missingFileList.Count > 0)
            {
                sMessage = sMessage + "\n\n";
                if (missingFileList.Count < 4)
                {
                    for (int i = 0; i < missingFileList.Count; i++)
                    {
                        if (i != 0)
                            sMessage = sMessage + "\n";
                        sMessage = sMessage + Pathes.UriToNativePath(missingFileList[i]);
                    }
                }
                else
                {
                    for (int i = 0; i < 2; i++)
                    {
                        if (i != 0)
                            sMessage = sMessage + "\n";
                        sMessage = sMessage + Pathes.UriToNativePath(missingFileList[i]);
                    }
                    sMessage = sMessage + "\n(...)";
                    for (int i = Math.Max(0, missingFileList.Count - 3); i < missingFileList.Count - 1; i++)
                    {
                        sMessage = sMessage + "\n";
                        sMessage = sMessage + Pathes.UriToNativePath(missingFileList[i]);
                    }
                }
            }
            MovieStudio.Dialogs.MessageDialog.Show(sMessage, sCaption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// If the user declines to discard changes, or the last-project file is missing, the
        /// startup view is shown again through BeginInvoke. On success loadProjectFromURI has
        /// already installed the module, so nothing else is needed here.
        /// </summary>
        private void loadLastProject()
        {
            if (!EnsureChangesSaved() || !Peru.System.FileExists(Moviestudio.Instance.LastProjectUri))
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    ShowStartupWindow();
                }));
                return;
            }

            m_currentProjectURI = null;
            m_bStoredToUserProjectFile = false;
            List<Uri> missingFileList = new List<Uri>();
            if (!loadProjectFromURI(Moviestudio.Instance.LastProjectUri, ProjectSaveType.st_LastProjectStore, ref missingFileList))
            {
                showMissingFilesDialog(missingFileList);
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    ShowStartupWindow();
                }));
            }
        }

        /// <summary>
        /// The current location is cleared before the dialog opens, so a cancelled dialog also
        /// leaves no save location. Declining to discard changes returns without going back to the
        /// startup view, whatever bReturnToStartupWindow says.
        /// </summary>
        private void loadProject(bool bReturnToStartupWindow)
        {
            if (!EnsureChangesSaved())
                return;
            m_currentProjectURI = null;
            m_bStoredToUserProjectFile = false;
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = GlobalDefines.MovieEditorProjectExtension;
            dlg.Filter = MovieStudio.Classes.utils.GetFilterStringForProject();
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            dlg.Multiselect = false;
            dlg.InitialDirectory = Instance.LoadLastFolder(GlobalDefines.REG_LAST_FOLDER_LOADPROJECT, Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            bool? result = dlg.ShowDialog();
            if (result.HasValue && result.Value)
            {
                Instance.StoreLastFolder(GlobalDefines.REG_LAST_FOLDER_LOADPROJECT, dlg.FileName);
                string sFileUri = dlg.FileName;
                Uri fileUri = Pathes.NativePathToUri(sFileUri);
                // If the chosen file no longer exists, nothing happens, even when
                // bReturnToStartupWindow is true.
                if (Peru.System.FileExists(fileUri))
                {
                    List<Uri> missingFileList = new List<Uri>();
                    if (!loadProjectFromURI(fileUri, ProjectSaveType.st_Normal, ref missingFileList))
                    {
                        showMissingFilesDialog(missingFileList);
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            ShowStartupWindow();
                        }));
                    }
                }
            }
            else if (bReturnToStartupWindow)
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    ShowStartupWindow();
                }));
            }
        }

        /// <summary>
        /// Checks audio, video and picture items, in that order, and ignores every other item type.
        /// It collects every missing file instead of stopping at the first, and returns true only
        /// when none are missing.
        /// </summary>
        private bool CheckProject(List<ItemData> aItemDatas, ref List<Uri> missingFileList)
        {
            bool bResult = false;
            for (int i = 0; i < aItemDatas.Count; i++)
            {
                AudioItemData aid = aItemDatas[i] as AudioItemData;
                if (aid != null)
                {
                    Peru.Uri uri = aid.URI;
                    if (!Peru.System.FileExists(uri))
                    {
                        MainWindow.log.Warning("MainWindow.CheckProject: Uri for AudioItemData could not be found: " + uri.ToString());
                        missingFileList.Add(uri);
                        bResult = true;
                    }
                    continue;
                }
                VideoItemData vid = aItemDatas[i] as VideoItemData;
                if (vid != null)
                {
                    Peru.Uri uri = vid.URI;
                    if (!Peru.System.FileExists(uri))
                    {
                        MainWindow.log.Warning("MainWindow.CheckProject: Uri for VideoItemData could not be found: " + uri.ToString());
                        missingFileList.Add(uri);
                        bResult = true;
                    }
                    continue;
                }
                PictureItemData pid = aItemDatas[i] as PictureItemData;
                if (pid != null)
                {
                    Peru.Uri uri = pid.URI;
                    if (!Peru.System.FileExists(uri))
                    {
                        MainWindow.log.Warning("MainWindow.CheckProject: Uri for PictureItemData could not be found: " + uri.ToString());
                        missingFileList.Add(uri);
                        bResult = true;
                    }
                    continue;
                }
            }

            return !bResult;
        }

        /// <summary>
        /// The native layer fills the item list and value store. After the file check, the value
        /// store's project-type key selects the wizard to create; an empty or unknown type starts
        /// the expert create-movie wizard. The module then receives the data. Returns false when
        /// the native load fails or any media file is missing.
        /// </summary>
        private bool loadProjectFromURI(Peru.Uri uri, ProjectSaveType saveUriType, ref List<Uri> missingFileList)
        {
            MainWindow.log.Info("MainWindow.loadProjectFromURI: uri=" + uri.ToString());

            m_currentProjectURI = null;
            m_bStoredToUserProjectFile = false;

            List<ItemData> aItemDatas;
            ValueStore valueStore;
            if (Moviestudio.Instance.LoadProject(uri, out aItemDatas, out valueStore))
            {
                MainWindow.log.Info("native MainWindow.loadProject successful");

                if (!CheckProject(aItemDatas, ref missingFileList))
                    return false;

                m_currentProjectURI = uri;
                // Only a project the user opened counts as saved to a user file. Autosave and
                // last-project restores leave the flag false.
                m_bStoredToUserProjectFile = (saveUriType == ProjectSaveType.st_Normal);

                string sProjectType = valueStore.LoadString(GlobalDefines.ProjectTypeKey, string.Empty);
                if (sProjectType.Equals(GlobalDefines.ProjectType_CutCommercials))
                    this.cutCommercials();
                else if (sProjectType.Equals(GlobalDefines.ProjectType_CreateMovieEx))
                    this.startCreateMovieEx(MainWindowUserControl.TimelineModes.TimelineMode_Expert);
                else if (sProjectType.Equals(GlobalDefines.ProjectType_Convert))
                    this.convertFiles();
                else if (sProjectType.Equals(GlobalDefines.ProjectType_CreateStoryboardMovie))
                    this.startCreateMovie(MainWindowUserControl.TimelineModes.TimelineMode_Storyboard);
                else if (sProjectType.Equals(GlobalDefines.ProjectType_CreateStoryboardMovieEx))
                    this.startCreateMovieEx(MainWindowUserControl.TimelineModes.TimelineMode_Storyboard);
                else
                    startCreateMovie(MainWindowUserControl.TimelineModes.TimelineMode_Expert);

                // Every branch above assigns m_activeModule, so it is non-null here.
                m_activeModule.LoadProject(aItemDatas, valueStore);
                string sProjectUri;
                // For restores, the location is replaced by the user file recorded under the
                // matching key, or by null when that key is empty, so the next save goes to the
                // user's file and not to the autosave copy. For st_Normal the loaded URI stays.
                switch (saveUriType)
                {
                    case ProjectSaveType.st_AutoStore:
                        sProjectUri = LoadString(GlobalDefines.REG_STORE_AUTOSAVE, "");
                        if (sProjectUri.Length < 1)
                            m_currentProjectURI = null;
                        else
                            m_currentProjectURI = new Uri(sProjectUri);
                        break;

                    case ProjectSaveType.st_LastProjectStore:
                        sProjectUri = LoadString(GlobalDefines.REG_STORE_LASTSAVE, "");
                        if (sProjectUri.Length < 1)
                            m_currentProjectURI = null;
                        else
                            m_currentProjectURI = new Uri(sProjectUri);
                        break;
                }
                if (valueStore != null)
                    valueStore.Dispose();
                valueStore = null;
                // The logo is placed in the wizard position directly, with no animation, because
                // this path skips the main-menu transition.
                logoControl.CurrentLogoPosition = LogoControl.LogoPositions.Small_ActiveWizard;
                m_MenuItemData.EnableNewProject = true;
                m_MenuItemData.EnableSaveProject = true;

                return true;
            }
            else
            {
                MainWindow.log.Info("native MainWindow.loadProject failed");
                return false;
            }
        }

        /// <summary>
        /// The module serialises once, and the same data is written to the current location, if
        /// any, and to the additional target. A normal save makes the URI current and also writes
        /// the last-project copy. An autosave writes both the current project and the autosave
        /// file. Exceptions from the writes reach the caller.
        /// </summary>
        public void saveProjectToURI(Uri uri, ProjectSaveType saveUriType)
        {
            if (m_activeModule == null)
                return;
            string sStoreKey = GlobalDefines.REG_STORE_LASTSAVE;
            Peru.Uri additionalUri = null;
            switch (saveUriType)
            {
                case ProjectSaveType.st_Normal:
                    m_currentProjectURI = uri;
                    additionalUri = Moviestudio.Instance.LastProjectUri;
                    m_bStoredToUserProjectFile = true;
                    break;
                case ProjectSaveType.st_AutoStore:
                    additionalUri = uri;
                    sStoreKey = GlobalDefines.REG_STORE_AUTOSAVE;
                    break;
                case ProjectSaveType.st_LastProjectStore:
                    additionalUri = uri;
                    break;
            }
            List<ItemData> aItemDatas;
            ValueStore valueStoreOnSave = null;
            m_activeModule.SaveProject(out aItemDatas, out valueStoreOnSave);
            if (m_currentProjectURI != null)
                Moviestudio.Instance.SaveProject(m_currentProjectURI, aItemDatas, valueStoreOnSave);
            if (additionalUri != null)
                Moviestudio.Instance.SaveProject(additionalUri, aItemDatas, valueStoreOnSave);
            if (valueStoreOnSave != null)
                valueStoreOnSave.Dispose();
            // Records the current location, or an empty string when there is none, under the key
            // for this save type. loadProjectFromURI reads this key back when it restores from the
            // matching copy.
            if (m_currentProjectURI == null)
                StoreString(sStoreKey, "");
            else
                StoreString(sStoreKey, m_currentProjectURI.ToString());
        }

        /// <summary>
        /// The overwrite prompt has already confirmed replacement, so an existing file is deleted
        /// before writing. Returns true only when the save raised no exception; a cancelled dialog
        /// returns false.
        /// </summary>
        private bool saveProjectAs()
        {
            bool bResult = false;
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.DefaultExt = GlobalDefines.MovieEditorProjectExtension;
            dlg.Filter = MovieStudio.Classes.utils.GetFilterStringForProject();
            dlg.OverwritePrompt = true;
            dlg.InitialDirectory = Instance.LoadLastFolder(GlobalDefines.REG_LAST_FOLDER_SAVEPROJECT, Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            bool? result = dlg.ShowDialog();
            if (result.HasValue && result.Value)
            {
                Instance.StoreLastFolder(GlobalDefines.REG_LAST_FOLDER_SAVEPROJECT, dlg.FileName);
                string sFileUri = dlg.FileName;
                Uri fileUri = Pathes.NativePathToUri(sFileUri);
                if (Peru.System.FileExists(fileUri))
                    Peru.System.DeleteFile(fileUri);
                try
                {
                    saveProjectToURI(fileUri, ProjectSaveType.st_Normal);
                    bResult = true;
                }
                catch (Exception ex)
                {
                    log.Exception(ex);
                    showCouldNotSaveProject(fileUri);
                }
            }
            return bResult;
        }

        /// <summary>
        /// Queued through BeginInvoke, so the error box appears after the failing save call has
        /// returned.
        /// </summary>
        private void showCouldNotSaveProject(Uri uri)
        {
            this.Dispatcher.BeginInvoke((Action<Uri>)((_uri) =>
                {
                    String sCaption = Lang._("MovieStudio.CouldNotSaveProjectFile.Caption", "Could not save project file");
                    string sMessage = Lang._("MovieStudio.CouldNotSaveProjectFile.Mesage", "The project file could not be saved to your designated location.");
                    MovieStudio.Dialogs.MessageDialog.Show(sMessage, sCaption, MessageBoxButton.OK, MessageBoxImage.Error);
                }), uri);
        }

        /// <summary>
        /// With no current location, this becomes Save As. Otherwise it performs a normal save to
        /// the current location and reports failures the same way.
        /// </summary>
        private bool saveProject()
        {
            if (m_currentProjectURI == null)
            {
                return saveProjectAs();
            }
            bool bResult = false;
            try 
            {
                saveProjectToURI(m_currentProjectURI, ProjectSaveType.st_Normal);
                bResult = true;
            }
            catch (Exception ex)
            {
                log.Exception(ex);
                showCouldNotSaveProject(m_currentProjectURI);
            }
            return bResult;
        }

        private void EditSettings()
        {
            MovieStudio.Dialogs.SettingsDialog dlg = new MovieStudio.Dialogs.SettingsDialog();
            dlg.HandleShowModal();
        }

        /// <summary>
        /// Commands whose value has all bits of ainetprefix set go to the online layer; the rest
        /// are handled below. Offset 17 sends a full problem report. Other offsets go to
        /// ainet_ProcessMenuItem with this window's handle: a language-changed result shuts the
        /// application down, and offsets 2, 16, 20 and 23 refresh the buy-now bar. For example,
        /// ainetprefix+16 gives nCommand 16.
        /// </summary>
        public void HandleMainCommand(MainCommands command)
        {
            if (((uint)command & GlobalDefines.ainetprefix) == GlobalDefines.ainetprefix)
            {
                if ((uint)command == GlobalDefines.ainetprefix + 17)
                {
                    Instance.SendReport(true, "", "", true);
                }
                else
                {
                    System.Windows.Interop.WindowInteropHelper ashInetInteropWindow = Instance.AshInetInteropWindow;
                    IntPtr hWnd = ashInetInteropWindow.EnsureHandle();
                    int nCommand = (int)command - (int)GlobalDefines.ainetprefix;
                    Ash_Inet2.AinetResult resInetCommand = Ash_Inet2.ainet_ProcessMenuItem(hWnd, nCommand);
                    if (resInetCommand == Ash_Inet2.AinetResult.AinetResult_LangChanged)
                        Application.Current.Shutdown();
                    else
                    {
                        switch (nCommand)
                        {
                            case 2:
                            case 16:
                                updateBuyNowBar();
                                break;
                            case 20:
                            case 23:
                                updateBuyNowBar();
                                break;
                            default:
                                break;
                        }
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
                        CloseApp();
                        break;
                    case MainCommands.language:
                        OnChangeLanguage();
                        break;
                    // The active module's help topic is used when it is set; a missing or empty
                    // topic falls back to the contents topic.
                    case MainCommands.helpcontents:
                        {
                            String sHelpTopic = null;
                            if (m_activeModule != null)
                                sHelpTopic = m_activeModule.CurrentHelpTopic;
                            if (String.IsNullOrEmpty(sHelpTopic))
                                sHelpTopic = GlobalDefines.HelpIDContents;
                            ShowHelp(sHelpTopic);
                            break;
                        }
                    case MainCommands.helpabout:
                        ShowAboutDialog();
                        break;
                    // Commands this window does not handle go to the active module, or are dropped
                    // when none is active.
                    default:
                        if (m_activeModule != null)
                            m_activeModule.HandleMainCommand(command);
                        break;
                }
            }
        }

        /// <summary>
        /// Asks before discarding changes, clears the save location and returns to the startup
        /// view. The old module is torn down in ShowStartupWindow.
        /// </summary>
        private void newProject()
        {
            if (!EnsureChangesSaved())
                return;
            m_currentProjectURI = null;
            m_bStoredToUserProjectFile = false;
            ShowStartupWindow();
        }

        public bool IsStoredToUserProjectFile
        {
            get { return m_bStoredToUserProjectFile; }
        }

        /// <summary>
        /// The window takes focus back after the help request has been issued.
        /// </summary>
        public void ShowHelp(String sHelpTopic)
        {
            Moviestudio.Instance.ShowHelp(Ash_Lang2.AshLangManager.CurrentLanguage.FullID, sHelpTopic);
            this.Focus();
        }

        /// <summary>
        /// Adds the third-party notices. When the audio feature is enabled, it also adds a
        /// licensing text and two 100×100 logo borders, the second 10 pixels to the right. The
        /// dialog has a fixed 640×525 size, is centred on this window and shown modally.
        /// </summary>
        public void ShowAboutDialog()
        {
            Common.AboutDialog dlg = new Common.AboutDialog(true);
            dlg.Title = Codeman.ApplicationName + " (" + Codeman.VersionLong + ")";

            dlg.addFreeImageText();
            dlg.addFfmpegText();            
            dlg.addFreeSfxText();

            if (Moviestudio.Instance.GetFeatures().DolbyEnabled)
            {
                dlg.addStaticTextBlock("");
                dlg.addStaticTextBlock("Manufactured under license from Dolby Laboratories. Dolby and the double-D symbol are registered trademarks of Dolby Laboratories. Confidential unpublished works. Copyright 1993-2005 Dolby Laboratories. All rights reserved.");

                StackPanel sp = new StackPanel();
                sp.HorizontalAlignment = HorizontalAlignment.Left;
                sp.Orientation = Orientation.Horizontal;

                Border b1 = new Border();
                b1.Width = 100;
                b1.Height = 100;
                b1.Background = (DrawingBrush)App.Current.Resources["Dolby__Digital__ip"];
                sp.Children.Add(b1);

                Border b2 = new Border();
                b2.Width = 100;
                b2.Height = 100;
                b2.Margin = new Thickness(10,0,0,0);
                b2.Background = (DrawingBrush)App.Current.Resources["Dolby__Digital__5_1__Creator__IP"];
                sp.Children.Add(b2);

                dlg.addElement(sp);
            }
            dlg.ProductText = Codeman.ApplicationName + " (" + Codeman.VersionLong + ")";
            dlg.ProductCopyright = Codeman.ApplicationCopyright;
            dlg.Header = new HeaderUserControl();
            dlg.Width = 640;
            dlg.Height = 525;
            dlg.CenterOnParent(this);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Stretch ends as Uniform, so the image scales down to at most 50 pixels high, with
        /// high-quality bitmap scaling.
        /// </summary>
        private static Image createImageForAboutDialog(ImageSource imageSource)
        {
            Image img = new Image();
            img.HorizontalAlignment = HorizontalAlignment.Center;
            img.Stretch = Stretch.None;
            img.Source = imageSource;
            img.MaxHeight = 50;
            img.Stretch = Stretch.Uniform;
            RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
            return img;
        }

        /// <summary>
        /// Created and initialised with the effects folder on first request, then reused for the
        /// life of the window.
        /// </summary>
        public TransitionDetailProvider GetTransitionDetailProvider()
        {
            if (m_TransitionDetailProvider == null)
            {
                m_TransitionDetailProvider = new MovieStudio.Controls.TransitionDetailProvider();
                m_TransitionDetailProvider.Init(Instance.GetEffectsBaseFolder());
            }
            return m_TransitionDetailProvider;
        }

        /// <summary>
        /// Also created once. It additionally receives the effect-filter features that the native
        /// layer enables.
        /// </summary>
        public FilterEffectsProvider GetEffectsProvider()
        {
            if (m_FilterEffectsProvider == null)
            {
                m_FilterEffectsProvider = new MovieStudio.Controls.FilterEffectsProvider();

                m_FilterEffectsProvider.Init(Instance.GetEffectsBaseFolder(), Moviestudio.Instance.GetFeatures().EffectFilterFeatures);
            }
            return m_FilterEffectsProvider;
        }

        /// <summary>
        /// Queues the message on the window's dispatcher, so callers need not be on the UI thread
        /// and do not wait for the dialog. %PRODUCTNAME% is replaced with the application name.
        /// </summary>
        public void ShowDolbyTrialErrorEncoder()
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                String sCaption = Lang._("MovieStudio.DolbyTrialError.Caption", "Could not open video file");
                string sMessageDecoder = Lang._("MovieStudio.DolbyTrialError.Decoder.Caption", "Dolby Digital stream detected");
                string sMessage = Lang._("MovieStudio.DolbyTrialError.Message", "The video file contains a Dolby Digital audio stream. Due to licensing issues Dolby Digital audio streams are not supported in trial versions of %PRODUCTNAME%.").Replace("%PRODUCTNAME%", Codeman.ApplicationName);
                MovieStudio.Dialogs.MessageDialog.Show(sMessage, sMessageDecoder, MessageBoxButton.OK, MessageBoxImage.Error);
            }));
        }

        /// <summary>
        /// Shown as a warning rather than an error, queued on the dispatcher like the other message
        /// helpers.
        /// </summary>
        public void ShowDolbyTrialErrorDecoder()
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                String sMessageDecoder = Lang._("MovieStudio.DolbyTrialError.Decoder.Caption", "Dolby Digital stream detected");
                string sMessage = Lang._("MovieStudio.DolbyTrialError.Decoder.Message", "The video file contains a Dolby Digital audio stream. Due to licensing issues Dolby Digital audio streams are restricted to a duration of 30 seconds in trial versions of %PRODUCTNAME%.").Replace("%PRODUCTNAME%", Codeman.ApplicationName);
                MovieStudio.Dialogs.MessageDialog.Show(sMessage, sMessageDecoder, MessageBoxButton.OK, MessageBoxImage.Warning);
            }));
        }

        /// <summary>
        /// Split out from ShowCodecError so callers can get the localised caption and text without
        /// showing a dialog.
        /// </summary>
        public void GetCodecErrorString(out string sCaption, out string sMessage)
        {
            sCaption = Lang._("MovieStudio.CodecNotSupported.Caption", "Could not open video file");
            sMessage = Lang._("MovieStudio.CodecNotSupported.Message", "The video file could not be opened.\nThe format is not supported because the codec is missing on your system or the file is corrupted.");
        }

        public void ShowCodecError()
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                string sCaption;
                string sMessage;
                GetCodecErrorString(out sCaption, out sMessage);

                MovieStudio.Dialogs.MessageDialog.Show(sMessage, sCaption, MessageBoxButton.OK, MessageBoxImage.Error);
            }));
        }

        /// <summary>
        /// Only signals the abort. The running operation has to notice the signal, and
        /// RunLongOperationWithEndlessProgress keeps waiting until it finishes.
        /// </summary>
        private void LongProgressAbortButton_Click(object sender, RoutedEventArgs e)
        {
            if (m_longOperation != null && m_longOperation.AbortSignal != null)
                m_longOperation.AbortSignal.Set();
        }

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
            this.Minimized = true;
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Toggles the base class's maximized state and updates the margin and buttons to match.
        /// </summary>
        private void MaximizeButton_Click(object sender, EventArgs e)
        {
            this.Maximized = !this.Maximized;
            updateMaximizedGuiStatus();
        }

        /// <summary>
        /// Maximized removes the content margin and shows the restore button. Otherwise an 8-pixel
        /// margin, matching ResizeBorderSize, leaves room for the resize border, and the maximize
        /// button is shown.
        /// </summary>
        private void updateMaximizedGuiStatus()
        {
            if (this.Maximized)
            {
                this.MainContentGrid.Margin = new Thickness(0, 0, 0, 0);
                this.MaximizeButton.Visibility = System.Windows.Visibility.Collapsed;
                this.ToWindowButton.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.MainContentGrid.Margin = new Thickness(8, 8, 8, 8);
                this.MaximizeButton.Visibility = System.Windows.Visibility.Visible;
                this.ToWindowButton.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        public void DarkenBackground()
        {
            this.BeginStoryboard((Storyboard)this.Resources["darkenBackground"]);
        }

        /// <summary>
        /// A blur effect is created only when the grid has none, so repeated calls reuse it until
        /// onRevertBackgroundCompleted removes it.
        /// </summary>
        public void BlurBackground()
        {
            if (MainContentGrid.Effect == null)
                MainContentGrid.Effect = new BlurEffect();
            this.BeginStoryboard((Storyboard)this.Resources["darkenAndBlurBackground"]);
        }

        public void RevertBackground()
        {
            RevertBackground(null);
        }

        /// <summary>
        /// Holds only the latest callback. A second RevertBackground before the first completes
        /// replaces it, so only one callback runs.
        /// </summary>
        private EventHandler _nextRevertFinishedTransition = null;

        public void RevertBackground(EventHandler finishedTransition)
        {
            this._nextRevertFinishedTransition = finishedTransition;
            if (MainContentGrid.Effect == null)
                MainContentGrid.Effect = new BlurEffect();
            // Each call clones the storyboard so its Completed handler is attached only to that
            // run.
            Storyboard sb = ((Storyboard)this.Resources["revertBackground"]).Clone();
            sb.Completed += new EventHandler(onRevertBackgroundCompleted);
            this.BeginStoryboard(sb);
        }

        /// <summary>
        /// Removes the grid effect once the revert finishes, then runs the pending callback with
        /// null event args and clears it so it runs once.
        /// </summary>
        private void onRevertBackgroundCompleted(object s, EventArgs e)
        {
            Storyboard sb = s as Storyboard;
            if (sb != null)
            {
                sb.Completed -= new EventHandler(onRevertBackgroundCompleted);
                sb = null;
            }
            MainContentGrid.Effect = null;
            if (_nextRevertFinishedTransition != null)
                _nextRevertFinishedTransition(this, null);
            _nextRevertFinishedTransition = null;
        }

        /// <summary>
        /// The help topic is reset to the contents topic, and F1 is bound to the "Help" shortcut.
        /// </summary>
        private void InitMainWindowShortCuts()
        {
            m_Helptopic = GlobalDefines.HelpIDContents;
            AddShortCut(new System.Windows.Input.KeyGesture(System.Windows.Input.Key.F1), "Help");
        }

        /// <summary>
        /// The press is in contentGrid coordinates and is inclusive at both edges, so a press at
        /// exactly ActualWidth still counts as inside. The base handler runs only if no subscriber
        /// set Handled.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            if (HandleOnPreviewMouseDown != null)
            {
                Point pContentGrid = e.GetPosition(contentGrid);
                if (pContentGrid.X >= 0 && pContentGrid.Y >= 0 && pContentGrid.X <= contentGrid.ActualWidth && pContentGrid.Y <= contentGrid.ActualHeight)
                    HandleOnPreviewMouseDown(this, e);
            }
            if (!e.Handled)
                base.OnPreviewMouseDown(e);
        }

        /// <summary>
        /// Loads lazily from a string setting parsed with the invariant culture. A parse failure
        /// leaves 0, which the clamp raises to MinItemLength. The setter clamps, keeps the full
        /// value in memory, and stores it rounded to one decimal with the comma replaced by a dot;
        /// for example, 2.46 in a comma-decimal culture becomes "2,5" and is stored as "2.5".
        /// </summary>
        public double DefaultPictureItemLength
        {
            get
            {
                if (m_fDefaultPictureItemLength <= 0)
                {
                    string sDefaultMeasurement = LoadString(GlobalDefines.REG_DEFAULT_LENGTH_PICTURE, GlobalDefines.DefaultPictureItemLength);
                    Double.TryParse(sDefaultMeasurement, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out m_fDefaultPictureItemLength);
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
        /// Behaves exactly like DefaultPictureItemLength, with its own settings key, default value
        /// and cached field.
        /// </summary>
        public double DefaultTransitionItemLength
        {
            get
            {
                if (m_fDefaultTransitionItemLength <= 0)
                {
                    string sDefaultMeasurement = LoadString(GlobalDefines.REG_DEFAULT_LENGTH_TRANSITION, GlobalDefines.DefaultTransitionItemLength);
                    Double.TryParse(sDefaultMeasurement, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out m_fDefaultTransitionItemLength);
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
    }
}
