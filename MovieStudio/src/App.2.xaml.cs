/*
 * Runs the application's startup and shutdown around the shared Moviestudio singleton. The
 * constructor hooks two startup stages: App_BeforeStartup parses the command line, runs
 * Moviestudio.OnBeforeStartup and shows the splash. App_AfterStartup then initialises languages,
 * the native main module and themes in a fixed order, and runs a series of environment checks. The
 * first check that fails is stored in StartupError instead of throwing. When started with the
 * full-version check parameter, the process only reports its registration state through its exit
 * code, and IsRegisteredMovieStudioProInstalled reads that code from another installation. OnExit
 * deletes the autosave and temp data and releases the singletons, with Moviestudio released last.
 */
using System;
using System.Data;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;
using Ash_Lang2;
using Ash_Lang2.Classes;
using Ash_Lang2.Interop;
using Common;
using Common.Classes;
using FreeImageAPI;
using MovieStudio.Adav;
using MovieStudio.Classes;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Interop;
using MovieStudio.Interop.Constants;
using MovieStudio.Interop.ThemeXml;
using LangID2.Interop;
using System.Windows.Media.Animation;
using MovieStudio.Interop.Encoding;
using Ash_Inet;
using Microsoft.Win32;
using Xceed.Wpf.Toolkit;
using System.IO;
using Peru;
using MovieStudio.Interop.Timeline;
using System.Linq;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for App
    /// </summary>
    /// 
    public partial class App
    {
        /// <summary>
        /// Class logger shared by every instance; used for startup warnings and progress messages.
        /// </summary>
        private static readonly Common.Logging.Interfaces.ILog Log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Backing field for DisableFileWatcher, so the setter can raise a property change.
        /// </summary>
        private bool m_bDisableFileWatcher;

        /// <summary>
        /// Passes no extra base features; the two startup stages run as event handlers that return
        /// a success flag.
        /// </summary>
        public App()
            : base(AshApplication.Features.NONE)
        {
            BeforeStartup += App_BeforeStartup;
            AfterStartup += App_AfterStartup;

            // Empty strings rather than null, so callers can test the path and registration values
            // without null checks before the arguments are parsed.
            Openfile = string.Empty;
            AutoStoreFile = string.Empty;

            CheckRegistrationState = false;
            m_bDisableFileWatcher = false;

            StartupError = null;
        }

        public string Openfile { get; set; }

        public string AutoStoreFile { get; set; }

        public bool CheckRegistrationState { get; set; }

        /// <summary>
        /// Holds the first failed environment check from App_AfterStartup; it stays null when every
        /// check passes.
        /// </summary>
        public StartupErrorCheck StartupError { get; private set; }

        #region AshApplication Overridden Methods

        /// <summary>
        /// Shutdown order matters: the splash and Adav are closed first, files are deleted while
        /// the URIs are still valid, and the Moviestudio singleton is released only after the
        /// preview resolvers and themes that depend on it.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            CloseSplash();
            AdavHandler.DeInitIfNeeded();

            // The autosave file is removed only on a normal exit, so it is still present after a
            // crash.
            if (Peru.System.FileExists(Moviestudio.Instance.AutosaveURI))
            {
                Peru.System.DeleteFile(Moviestudio.Instance.AutosaveURI);
            }

            //remove temp files
            Peru.System.DeleteNonEmptyFolder(Moviestudio.Instance.TempBaseURI);

            // Both preview resolver queues, normal and priority, are shut down before the main
            // instance they read from is released.
            ItemPreviewResolver.Instance.Deinit();
            ItemPreviewResolver.InstancePriority.Deinit();

            ThemeManager.DeInit();
            // deinit all singleton to insure that com objects will be released correctly,
            // as some dll singleton instances might not get deletted correctly (loops with references)
            Moviestudio.Instance.Deinit();

            base.OnExit(e);
        }

        /// <summary>
        /// Maps the first argument to a command code for OnBeforeStartup: "-i" gives 1 with the
        /// rest of the arguments as text, "-u" gives 2, and anything else gives 0. For example, "-i
        /// my file.txt" gives command 1 with the text "my file.txt". Returning false aborts
        /// startup.
        /// </summary>
        private bool App_BeforeStartup(object sender, StartupEventArgs e)
        {
            // below is a kind of arguments analysing hands on... (just the way it used to be...)
            string openFileArgument = "";
            int command = 0;
            if (e.Args.Any())
            {
                // The comparisons use ToLower, so "-I" and "-i" are treated the same.
                if (e.Args[0].ToLower().Equals("-i"))
                {
                    command = 1;
                    // The remaining arguments are joined with single spaces, which rebuilds a path
                    // that was split at spaces. Each part adds a trailing space, and that final
                    // space is removed below.
                    for (int i = 1; i < e.Args.Count(); i++)
                    {
                        openFileArgument = openFileArgument + e.Args[i] + " ";
                    }

                    // With "-i" alone, nothing is joined and the length is 0, so a default "Open
                    // with" text built from the application name is passed instead.
                    if (openFileArgument.Length > 0)
                    {
                        openFileArgument = openFileArgument.Substring(0, openFileArgument.Length - 1);
                    }
                    else
                    {
                        openFileArgument = "Open with " + Codeman.ApplicationName;
                    }
                }
                else if (e.Args[0].ToLower().Equals("-u"))
                {
                    command = 2;
                }
                else if (e.Args[0].ToLower().Equals("-open") && e.Args.Length >= 2)
                {
                    openFileArgument = e.Args[1];
                    if (Peru.System.FileExists(Peru.Pathes.NativePathToUri(openFileArgument)))
                    {
                        Openfile = openFileArgument;
                    }
                }
                else if (e.Args[0].ToLower().Equals(GlobalDefines.CheckFullVersionParameterName.ToLower()))
                {
                    CheckRegistrationState = true;
                }
            }

            // now the real initialization starts
            int initError = Moviestudio.Instance.OnBeforeStartup(command, openFileArgument);
            // Any nonzero code from OnBeforeStartup stops startup before the splash is created.
            if (initError != 0)
            {
                Log.Warning("BeforeStartup error: " + initError.ToString());

                return false;
            }

            // The check run is a background probe with no UI, so no splash is shown for it.
            if (!CheckRegistrationState)
            {
                InitSplash(utils.getImageSourceFromResourceFile("/Resources/splash.png", true), false, true, true, false);
            }

            return true;
        }

        /// <summary>
        /// Looks up the install folder in the registry and starts the executable found there with
        /// the full-version check parameter. It blocks until that process exits, and exit code 1
        /// means registered, matching the EnvironmentExit(1) path in App_AfterStartup. A missing
        /// key, a missing file or any exception gives false.
        /// </summary>
        public bool IsRegisteredMovieStudioProInstalled()
        {
            try
            {
                string installFolder = (string)Registry.GetValue(GlobalDefines.MovieStudioProInstallationRegistryKey, "AppDir", null);
                if (!string.IsNullOrWhiteSpace(installFolder))
                {
                    string exePath = Path.Combine(installFolder, GlobalDefines.MovieStudioProExeName);
                    if (File.Exists(exePath))
                    {
                        string argument = GlobalDefines.CheckFullVersionParameterName;
                        var process = new Process();
                        process.StartInfo.WorkingDirectory = installFolder;
                        process.StartInfo.FileName = exePath;
                        process.StartInfo.Arguments = argument;
                        // UseShellExecute must be false here so the executable is started directly
                        // with the working directory and arguments set above.
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.ErrorDialog = true;
                        process.Start();
                        process.WaitForExit();

                        // The splash is closed as soon as the child has run, whatever its result.
                        CloseSplash();

                        return (process.ExitCode == 1);
                    }
                }
            }
            catch (Exception)
            {
                // silently
            }

            return false;
        }

        /// <summary>
        /// Moves the splash progress from 0.1 to 1.0 in fixed steps. Check mode ends the process
        /// early. Otherwise the checks run in order: other installation, 3D device, audio device,
        /// media player and WMF plugin. The first failure sets StartupError and returns true, so
        /// the failure is reported through that property and startup does not fail.
        /// </summary>
        private bool App_AfterStartup(object sender, StartupEventArgs e)
        {
            SplashProgress = 0.1;

            //add action manager for log manager
            Moviestudio.Instance.OnAddProxyLogManager(LogManager.GetGlobalLogmanagerInstancePtr());

            // Replaces the default frame rate of every WPF animation Timeline in the process with
            // the application's timeline rate. Animations created before this line do not get the
            // new default.
            System.Windows.Media.Animation.Timeline.DesiredFrameRateProperty.OverrideMetadata(
                typeof(System.Windows.Media.Animation.Timeline),
                new FrameworkPropertyMetadata { DefaultValue = GlobalDefines.TimelineFramerate });
            SplashProgress = 0.2;

            // needs to be done before window initialisation, since media item control constructor already depends on it
            doOnStartup();

            // In check mode the GUI layer is initialised without a window, only so the
            // registration manager can be queried. Every branch releases themes and the main
            // instance before exiting, with code 1 for full version and 0 otherwise, including
            // when the query throws.
            if (CheckRegistrationState)
            {
                 Moviestudio.Instance.InitGUI(
                     Codeman.ApplicationName,
                     Codeman.ProductNumber,
                     Codeman.UpdateVersionShort,
                     false,
                     Codeman.WindowsRegistryKey,
                     Ash_Lang2.AshLangManager.CurrentLanguage.FullID);

                try
                {
                    if (AshInetManager.RegistrationManagerIsFullVersion())
                    {
                        ThemeManager.DeInit();
                        Moviestudio.Instance.Deinit();
                        EnvironmentExit(1);
                    }
                    else
                    {
                        ThemeManager.DeInit();
                        Moviestudio.Instance.Deinit();
                        EnvironmentExit(0);
                    }
                }
                catch (Exception)
                {
                    ThemeManager.DeInit();
                    Moviestudio.Instance.Deinit();
                    EnvironmentExit(0);
                }
            }


            CDriveInformation.LogDrivesInformation();

            SplashProgress = 0.75;
            AdavHandler.Instance.UpdateDrives();
            SplashProgress = 0.9;

            // Checked first, so an existing registered installation overrides any hardware errors.
            // That result forces a close and disables problem reports.
            if (IsRegisteredMovieStudioProInstalled())
            {
                string caption = Lang._("MovieStudio.MainWindow.MovieStudioProInstalled.title", "%SUCCESSORNAME% found").Replace("%SUCCESSORNAME%", "Pelmerel Movie Studio Pro 2");
                string description = Lang._("MovieStudio.MainWindow.MovieStudioProInstalled.Description", "%APPNAME% has found an existing installation of %SUCCESSORNAME% and has been deactivated. Please use your licensed copy of %SUCCESSORNAME%.")
                    .Replace("%APPNAME%", Codeman.ApplicationName).Replace("%SUCCESSORNAME%", "Pelmerel Movie Studio Pro 2");
                StartupError = new StartupErrorCheck(StartupErrorCheck.StartupErrorType.Information, caption, description, "Deactived, because registered Pro found");
                StartupError.CanSendProblemReport = false;
                StartupError.ForceApplicationClose = true;
                return true;
            }

            // A failed 3D check is recorded as an Error, without a forced close.
            if (!Moviestudio.Instance.Check3DDevice())
            {
                string caption = Lang._("MovieStudio.App.graphics.Caption", "Graphics card not valid");
                string description = Lang._("MovieStudio.App.graphics.Message", "Your graphics card needs at least Pixel- and Vertex-Shader 2.0 support in order to function properly. Please update your graphics drivers or upgrade your graphics card to a newer version.");
                StartupError = new StartupErrorCheck(StartupErrorCheck.StartupErrorType.Error, caption, description, "Graphics card not valid");
                return true;
            }

            if (!Moviestudio.Instance.CheckAudioDevice())
            {
                string caption = Lang._("MovieStudio.App.audio.Caption", "No sound card detected");
                string description = Lang._("MovieStudio.App.audio.Message", "You need a sound card for %APPNAME% to work properly.").Replace("%APPNAME%", Codeman.ApplicationName);
                StartupError = new StartupErrorCheck(StartupErrorCheck.StartupErrorType.Error, caption, description, "No sound card detected");
                return true;
            }

            WindowsMediaPlayerChecker wmpChecker = new WindowsMediaPlayerChecker();
            int wndwsMediaPlayerMajorVersionNumber = wmpChecker.GetMajorVersionNumber();
            bool wmfPluginLoaded = Moviestudio.Instance.IsWmfPluginLoaded();
            // A media player major version below 10 alone gives a Warning. A missing WMF plugin
            // also forces the application to close and disables the problem report.
            if ((wndwsMediaPlayerMajorVersionNumber < 10) || (!wmfPluginLoaded))
            {
                string caption = Lang._("MovieStudio.App.WMPMissing.Caption",
                                        "Windows Media Player");
                string description = Lang._("MovieStudio.App.WMPMissing.Message",
                                            "Windows Media Player is missing on your system or is older than Windows Media Player 10. Please install at least Windows Media Player 10 for WMV encoding.");

                StartupError = new StartupErrorCheck(StartupErrorCheck.StartupErrorType.Warning, caption, description, "No WMP found");

                if (!wmfPluginLoaded)
                {
                    StartupError.CanSendProblemReport = false;
                    StartupError.ForceApplicationClose = true;
                }
                    

                return true;
            }

            // A driver error with NVEnc is only logged; startup continues without an error entry.
            if (Moviestudio.Instance.NvEncSupport == MovieStudioNvEncSupport.NvEncDisabledDriverError)
            {
                Log.Warning("NVEnc support disabled (driver error)");
            }
            
            //the old splash screen ended here
            SplashProgress = 1.0;
            // Short pause so the splash can show the full progress bar before the main window
            // takes over.
            Thread.Sleep(100);
            return true;
        }

        /// <summary>
        /// The order is required: language modules must be registered before the native Init, and
        /// setCurrentLanguage reads its stored value through the initialised instance, so it must
        /// come after initDllMainApp. Themes are loaded last from the instance's theme URI.
        /// </summary>
        private void doOnStartup()
        {
            initLangs();
            SplashProgress = 0.4;
    
            initDllMainApp();
            SplashProgress = 0.5;

            setCurrentLanguage();
            // Keeps the native side in step with later language changes made through
            // AshLangManager.
            AshLangManager.LanguageChanged += AshLangManager_LanguageChanged;
            SplashProgress = 0.55;

            ThemeManager.Get(ThemesBaseUri);
            SplashProgress = 0.65;
        }

        void AshLangManager_LanguageChanged(object sender, EventArgs e)
        {
            Moviestudio.Instance.SetCurrentLanguage(AshLangManager.CurrentLanguage.FullID);
        }

        /// <summary>
        /// Builds the temp folder as the system temp path plus the application name and a trailing
        /// slash. It converts the URI to a native path and back, so the stored form matches other
        /// converted paths, then creates the folder. TempBaseURI must be set before Init. If Init
        /// fails, the splash is closed and the exception stops startup.
        /// </summary>
        private void initDllMainApp()
        {
            Peru.Uri tempUri = Peru.Pathes.NativePathToUri(System.IO.Path.GetTempPath());
            Peru.Uri appBaseUri = new Peru.Uri(tempUri, new Peru.Uri(Codeman.ApplicationName+"/"));
            appBaseUri = Peru.Pathes.NativePathToUri(Peru.Pathes.UriToNativePath(appBaseUri));
            Peru.System.CreateFolder(appBaseUri, false);
            Moviestudio.Instance.TempBaseURI = appBaseUri;

            Log.Info("MovieStudio App startup");
            bool result = Moviestudio.Instance.Init();
            if (!result)
            {
                CloseSplash();
                Log.Warning("Error on InitStartup");
                throw new Exception("error during init_startup");
            }
        }

        /// <summary>
        /// The system language is the default and a stored registry value overrides it, with
        /// "en-us" when the system ID is empty. The result is then applied to the language manager,
        /// the internet module and the native instance.
        /// </summary>
        private void setCurrentLanguage()
        {
            // get language from system language
            string language = LanguageID.SystemLanguageID.FullID;

            // fallback to us english if language id string is null or empty
            if (language.Length == 0)
            {
                language = "en-us";
            }

            language = Moviestudio.Instance.LoadString(GlobalDefines.REG_CURRENT_LANGUAGE, language);

            LanguageID langID = new LanguageID(language);
            Log.Info("PoApp setting the current language to " + language);
            // A separate LanguageID is built for the manager; the local langID supplies the string
            // for the other two targets.
            AshLangManager.CurrentLanguage = new LanguageID(language);
            Ash_Inet.Ash_Inet2.ainet_SetProductLang(langID.FullID);
            Moviestudio.Instance.SetCurrentLanguage(langID.FullID);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets whether the FileWatcher load behaviour should be disabled.
        /// </summary>
        public bool DisableFileWatcher
        {
            get
            {
                return m_bDisableFileWatcher;
            }
            set {
                m_bDisableFileWatcher = value;
                firePropertyChanged("DisableFileWatcher");
            }
        }
        #endregion

        #region skins and language

        /// <summary>
        /// Registers six language modules, all from the same LanguagePath folder;
        /// setCurrentLanguage later chooses which language is loaded.
        /// </summary>
        private void initLangs()
        {
            Log.Info("initializing languages");
            AshLangManager.AddEx(Peru.Pathes.NativePathToUri(LanguagePath).ToString(), "peru");
            AshLangManager.AddEx(Peru.Pathes.NativePathToUri(LanguagePath).ToString(), "amf2");
            AshLangManager.AddEx(Peru.Pathes.NativePathToUri(LanguagePath).ToString(), "portal");
            AshLangManager.AddEx(Peru.Pathes.NativePathToUri(LanguagePath).ToString(), "MovieStudio");

            AshLangManager.AddEx(Peru.Pathes.NativePathToUri(LanguagePath).ToString(), "CommonCS");
            AshLangManager.AddEx(Peru.Pathes.NativePathToUri(LanguagePath).ToString(), "MovieStudioCS");
        }
        #endregion

        #region SettingsURI

        /// <summary>
        /// These URI properties pass through to the Moviestudio singleton, so they are only
        /// meaningful after initDllMainApp has run.
        /// </summary>
        public Peru.Uri VideoCacheBaseUri
        {
            get { return Moviestudio.Instance.VideoCacheBaseURI; }
        }

        public Peru.Uri TempBaseUri
        {
            get { return Moviestudio.Instance.TempBaseURI; }
            set { Moviestudio.Instance.TempBaseURI = value; }
        }

        public Peru.Uri PreviewSkinUri
        {
            get { return Moviestudio.Instance.PreviewSkinUri; }
        }

        public Peru.Uri EffectsBaseUri
        {
            get { return Moviestudio.Instance.EffectBaseURI; }
        }

        public Peru.Uri ThemesBaseUri
        {
            get { return Moviestudio.Instance.ThemeBaseURI; }
        }

        /// <summary>
        /// Builds a new URI to profile.xml inside the profile base folder on each call.
        /// </summary>
        public Peru.Uri ProfileUri
        {
            get { return new Peru.Uri(Moviestudio.Instance.ProfileBaseURI, new Peru.Uri("profile.xml")); }
        }
        #endregion
    }
}
