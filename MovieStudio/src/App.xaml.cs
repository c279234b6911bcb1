/*
 * Runs application startup and shutdown around the Moviestudio singleton. Before startup, the
 * command line is scanned for "-open" with an existing file and for "-trace", the singleton's
 * pre-start check decides whether startup continues, and then log overrides and the splash screen
 * are applied. After startup, languages, the temp folder, singleton initialization and themes are
 * set up in order while splash progress advances, and failed device checks are recorded in
 * StartupError instead of stopping startup. On exit, the autosave and switch-to-expert files are
 * deleted before the resolvers, the theme manager and the singleton are shut down. The URI
 * properties read straight from the singleton.
 */
using System;
using System.Linq;
using System.Windows;
using MovieStudio.Adav;
using System.Diagnostics;
using MovieStudio.Classes;
using MovieStudio.Interop;
using System.IO;
using LangID2.Interop;
using System.Windows.Media;
using Ash_Lang2;
using Ash_Lang2.Interop;
using Common.Logging.Interfaces;
using System.Drawing;


using Ash_Inet;
using Common.Logging.Classes;
using System.Windows.Media.Animation;
using System.Threading;

namespace MovieStudio
{
    public partial class App : Common.AshApplication
    {
        private static readonly ILog Log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Backing field for DisableFileWatcher; writing it directly skips the change notification
        /// that the property setter raises.
        /// </summary>
        private bool m_bDisableFileWatcher;
        /// <summary>
        /// Holds the path given after "-open" exactly as typed, and stays empty when that argument
        /// is absent or the file does not exist.
        /// </summary>
        public string Openfile {get;set;}
        public string AutoStoreFile {get;set;}
        /// <summary>
        /// Stays null when every after-startup check passes. Otherwise it holds the first check
        /// that failed, because each failing check returns at once.
        /// </summary>
        public StartupErrorCheck StartupError { get; private set; }

        public App()
            : base(0)
        {
            this.BeforeStartup += App_BeforeStartup;
            this.AfterStartup += App_AfterStartup;
            this.Openfile = string.Empty;
            this.AutoStoreFile = string.Empty;
            m_bDisableFileWatcher = false;
            this.StartupError = null;
        }

        

        /// <summary>
        /// Order matters: the autosave and switch-to-expert URIs are read from the singleton, so
        /// the files are deleted before Moviestudio.Instance.Deinit runs, and that call comes last
        /// before the base class.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            CloseSplash();
            AdavHandler.DeInitIfNeeded();

            // The existence check lets an exit with no autosave file skip the delete.
            if( Peru.System.FileExists(Moviestudio.Instance.AutosaveURI) )
            {
                Peru.System.DeleteFile(Moviestudio.Instance.AutosaveURI);
            }

            if (Peru.System.FileExists(Moviestudio.Instance.SwitchToExpertUri))
            {
                Peru.System.DeleteFile(Moviestudio.Instance.SwitchToExpertUri);
            }

            // The normal, priority and library resolver instances are each shut down separately.
            ItemPreviewResolver.Instance.Deinit();
            ItemPreviewResolver.InstancePriority.Deinit();
            ItemPreviewResolver.InstanceLibrary.Deinit();

            Interop.ThemeXml.ThemeManager.DeInit();
            Moviestudio.Instance.Deinit();
            base.OnExit(e);
        }


        /// <summary>
        /// Returning false reports a failed pre-start check to the base class. Log and splash
        /// settings are applied only on the success path.
        /// </summary>
        private bool App_BeforeStartup(object sender, StartupEventArgs e)
        {
            bool bStartInTraceMode = false;
            if( e.Args.Any() )
            {
                // "-open" is matched case-insensitively and only as the first argument, and it
                // needs a second argument. For example, "-OPEN clip.mov -trace" sets Openfile to
                // "clip.mov" if that file exists, and it also turns on trace mode.
                if (e.Args[0].ToLower().Equals("-open") == true && e.Args.Length >= 2)
                {
                    var filename = e.Args[1];
                    if (Peru.System.FileExists(Peru.Pathes.NativePathToUri(filename)))
                    {
                        this.Openfile = filename;
                    }
                }

                // "-trace" is recognised at any position, in any letter case.
                foreach (var item in e.Args)
                {
                    if (item.ToLower().Equals("-trace") == true)
                    {
                        bStartInTraceMode = true;
                    }
                }
            }

            var oStartupResult = Moviestudio.Instance.OnBeforeStartup(bStartInTraceMode);
            // On Err_Reboot the other instance is brought forward, and then the non-OK check below
            // still makes this handler return false.
            if( oStartupResult == Constants.MoviestudioCallResult.Err_Reboot )
            {
                Log.Info("Other Instance might be running - trying to find it");
                Utils.ReopenOtherInstance();
            }

            if( oStartupResult != Constants.MoviestudioCallResult.MS_OK )
            {
                Log.Warning("BeforeStartup error: " + oStartupResult.ToString());
                return false;
            }
            
            ((Common.AshApplication)Application.Current).LogFolderOverridePath = AshInetManager.GetLogPath();

            if (bStartInTraceMode == true)
            {
                ((Common.AshApplication)Application.Current).LogLevelOverrideForRelease = LogLevel.Trace;
            }

            InitSplash((ImageSource)utils.getImageSourceFromResourceFile("/Resources/splash.png", true), false, true, true, false);

            return true;
        }

        /// <summary>
        /// Every path returns true, so failed checks reach the caller only through StartupError.
        /// Splash progress climbs from 0.1 to 1.0, and doOnStartup covers 0.2 to 0.65.
        /// </summary>
        private bool App_AfterStartup(object sender, StartupEventArgs e)
        {
            this.SplashProgress = 0.1;
            Moviestudio.Instance.OnAddProxyLogManager(Peru.LogManager.GetGlobalLogmanagerInstancePtr());

            // Sets the default DesiredFrameRate of every WPF Timeline that does not set its own.
            // WPF throws if metadata is overridden twice for the same type, so this must run once
            // per process.
            Timeline.DesiredFrameRateProperty.OverrideMetadata(
                typeof(Timeline),
                new FrameworkPropertyMetadata
                { DefaultValue = GlobalDefines.TimelineFramerate }
            );
            this.SplashProgress = 0.2;

            // Throws when singleton initialization fails, and the exception leaves this handler.
            this.doOnStartup();

			CDriveInformation.LogDrivesInformation();
            this.SplashProgress = 0.75;
            AdavHandler.Instance.UpdateDrives();
            this.SplashProgress = 0.9;
            // The checks run in order: 3D device, then audio device, then Windows Media Player
            // with the WMF plugin. The first failure sets StartupError and returns, so the later
            // checks are skipped.
            if (Moviestudio.Instance.Check3DDevice() == false)
            {
                string sCaption = Lang._("MovieStudio.App.graphics.Caption", "Graphics card not valid");
                string sMessage = Lang._("MovieStudio.App.graphics.Message", "You need a graphics card with Pixel- and Vertex-Shader 2.0 support to continue. Please update your graphics drivers or upgrade your graphics card to a newer model.");
                this.StartupError = new StartupErrorCheck(StartupErrorCheck.StartupErrorType.Error, sCaption, sMessage, "Graphics card not valid");
                return true;
            }
            if (Moviestudio.Instance.CheckAudioDevice() == false)
            {
                string sCaption = Lang._("MovieStudio.App.audio.Caption", "No sound card detected");
                // The placeholder is replaced after translation, so translated text can keep
                // %APPNAME% wherever it needs it.
                string sMessage = Lang._("MovieStudio.App.audio.Message", "You need a sound card for %APPNAME% to work properly.").Replace("%APPNAME%", Codeman.ApplicationName);
                this.StartupError = new StartupErrorCheck(StartupErrorCheck.StartupErrorType.Error, sCaption, sMessage, "No sound card detected");
                return true;
            }
            WindowsMediaPlayerChecker wmpChecker = new WindowsMediaPlayerChecker();
            var nVersion = wmpChecker.GetMajorVersionNumber();

            bool wmfLoaded = Moviestudio.Instance.IsWmfPluginLoaded();

            // Both conditions are required. Version 12 with the plugin loaded passes. Version 9
            // with the plugin loaded gives a warning that can be dismissed. A missing plugin
            // forces the application to close and disables the problem report at any version.
            if (nVersion >= 10 && wmfLoaded)
            {
                // An NVEnc initialization error is only logged and never becomes a startup error.
                if (Moviestudio.Instance.NvEncSupport == Constants.MovieStudioNvEncSupport.ES_ERROR_INITIALIZE)
                {
                    Log.Warning("NVEnc support disabled (driver error)");
                }
                this.SplashProgress = 1.0;
                Thread.Sleep(100);
                return true;
            }
            else
            {
                string sCaption = Lang._("MovieStudio.App.WMPMissing.Caption", "Windows Media Player");
                string sMessage = Lang._("MovieStudio.App.WMPMissing.Message", "Windows Media Player is either missing or below version 10. Please install Windows Media Player 10 or higher to use WMV encoding.");
                this.StartupError = new StartupErrorCheck(StartupErrorCheck.StartupErrorType.Warning, sCaption, sMessage, "No WMP found");
                if (!wmfLoaded)
                {
                    this.StartupError.CanSendProblemReport = false;
                    this.StartupError.ForceApplicationClose = true;
                }
            }
            return true;
        }

        /// <summary>
        /// Language modules are registered before singleton initialization. The current language is
        /// set afterwards, reading the stored setting through the singleton, and themes load last
        /// from the singleton's primary and secondary theme URIs.
        /// </summary>
        private void doOnStartup()
        {
            this.initLangs();
            this.SplashProgress = 0.4;
            this.initDllMainApp();
            this.SplashProgress = 0.5;
            this.setCurrentLanguage();
            // The subscription is made after the initial language is set, and setCurrentLanguage
            // informs the singleton directly, so that first assignment does not depend on this
            // handler.
            AshLangManager.LanguageChanged += new EventHandler(AshLangManager_LanguageChanged);

            //ensure the themes are loaded
            this.SplashProgress = 0.55;
            Interop.ThemeXml.ThemeManager.Get(
                this.ThemesPrimaryUri,
                this.ThemesSecondaryUri);
            this.SplashProgress = 0.65;
            
        }

        /// <summary>
        /// Language changed, inform dll
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void AshLangManager_LanguageChanged(object sender, EventArgs e)
        {
            Moviestudio.Instance.SetCurrentLanguage(AshLangManager.CurrentLanguage.FullID);
        }

        /// <summary>
        /// Builds the temp folder as the system temp path plus ApplicationName and "/", for example
        /// "&lt;temp&gt;/MyApp/" for a name of "MyApp". It converts the result to a native path and
        /// back, creates the folder, and assigns TempBaseURI before Init is called.
        /// </summary>
        private void initDllMainApp()
        {
            Peru.Uri tempUri = new Peru.Uri(Peru.Pathes.NativePathToUri(System.IO.Path.GetTempPath()), new Peru.Uri( Codeman.ApplicationName +"/"));
            tempUri = Peru.Pathes.NativePathToUri(Peru.Pathes.UriToNativePath(tempUri));
            Peru.System.CreateFolder(tempUri, false);
            Moviestudio.Instance.TempBaseURI = tempUri;

            Log.Info("MovieStudio App startup");

            // When Init fails, the splash is closed before the exception is thrown, so it is not
            // left open when startup aborts.
            if (Moviestudio.Instance.Init() == false)
            {
                CloseSplash();
                Log.Warning("Error on InitStartup");
                throw new Exception("error during init_startup");
            }
        }

        /// <summary>
        /// Chooses the language in three steps: the system language ID, then "en-us" if that is
        /// empty, then the value stored under REG_CURRENT_LANGUAGE using the earlier result as its
        /// default. The chosen language goes to AshLangManager, Ash_Inet2 and the singleton.
        /// </summary>
        private void setCurrentLanguage()
        {
            string sLanguageID = LanguageID.SystemLanguageID.FullID;
            if (sLanguageID.Length == 0)
            {
                sLanguageID = "en-us";
            }
            sLanguageID = Moviestudio.Instance.LoadString(Classes.GlobalDefines.REG_CURRENT_LANGUAGE, sLanguageID);
            var newLang = new LanguageID(sLanguageID);
            Log.Info("PoApp setting the current language to " + sLanguageID);
            AshLangManager.CurrentLanguage = new LanguageID(sLanguageID);
            Ash_Inet2.ainet_SetProductLang(newLang.FullID);
            Moviestudio.Instance.SetCurrentLanguage(newLang.FullID);
        }

        /// <summary>
        /// Raises the change notification on every set, even when the value is the same.
        /// </summary>
        public bool DisableFileWatcher
        {
            get { return m_bDisableFileWatcher; }
            set
            {
                m_bDisableFileWatcher = value;
                firePropertyChanged("DisableFileWatcher");
            }
        }

        /// <summary>
        /// Registers six language modules, all from the same LanguagePath folder turned into a URI
        /// string.
        /// </summary>
        private void initLangs()
        {
            Log.Info("initializing languages");
            AshLangManager.AddEx(Peru.Pathes.NativePathToUri(this.LanguagePath).ToString(), "peru");
            AshLangManager.AddEx(Peru.Pathes.NativePathToUri(this.LanguagePath).ToString(), "amf2");
            AshLangManager.AddEx(Peru.Pathes.NativePathToUri(this.LanguagePath).ToString(), "portal");
            AshLangManager.AddEx(Peru.Pathes.NativePathToUri(this.LanguagePath).ToString(), "MovieStudio");
            AshLangManager.AddEx(Peru.Pathes.NativePathToUri(this.LanguagePath).ToString(), "CommonCS");
            AshLangManager.AddEx(Peru.Pathes.NativePathToUri(this.LanguagePath).ToString(), "MovieStudioCS");
        }

        /// <summary>
        /// These properties keep no cache; each get queries the singleton again.
        /// </summary>
        public Peru.Uri VideoCacheBaseUri
        {
            get
            {
                return Moviestudio.Instance.VideoCacheBaseURI;
            }
        }

        /// <summary>
        /// The setter writes to the singleton, replacing the temp folder that initDllMainApp
        /// assigned.
        /// </summary>
        public Peru.Uri TempBaseUri1
        {
            get
            {
                return Moviestudio.Instance.TempBaseURI;
            }
            set
            {
                Moviestudio.Instance.TempBaseURI = value;
            }
        }

        public Peru.Uri PreviewSkinUri 
        {
            get
            {
                return Moviestudio.Instance.PreviewSkinUri;
            }
        }

        /// <summary>
        /// Each primary and secondary pair asks GetThemeOrEffectURI for its own ThemesUriType
        /// value.
        /// </summary>
        public Peru.Uri EffectsPrimaryUri
        {
            get
            {
                return Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_EffectsPrimary);
            }
        }

        public Peru.Uri EffectsSecondaryUri
        {
            get
            {
                return Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_EffectsSecondary);
            }
        }

        public Peru.Uri ThemesPrimaryUri
        {
            get
            {
                return Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_ThemesPrimary);
            }
        }

        public Peru.Uri ThemesSecondaryUri
        {
            get
            {
                return Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_ThemesSecondary);
            }
        }

        public Peru.Uri AnimationsPrimaryUri
        {
            get
            {
                return Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_AnimationsPrimary);
            }
        }

        public Peru.Uri AnimationsSecondaryUri
        {
            get
            {
                return Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_AnimationsSecondary);
            }
        }

        public Peru.Uri StickersPrimaryUri
        {
            get
            {
                return Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_StickersPrimary);
            }
        }

        public Peru.Uri StickersSecondaryUri
        {
            get
            {
                return Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_StickersSecondary);
            }
        }

        public Peru.Uri AmfAudioEffectsPrimaryUri
        {
            get
            {
                return Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_AmfAudioEffectPrimary);
            }
        }

        public Peru.Uri AmfAudioEffectsSecondaryUri
        {
            get
            {
                return Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_AmfAudioEffectSecondary);
            }
        }

        /// <summary>
        /// Resolves "profile.xml" against ProfileBaseURI and returns a new URI on each read.
        /// </summary>
        public Peru.Uri ProfileUri
        {
            get
            {
                return new Peru.Uri(Moviestudio.Instance.ProfileBaseURI, new Peru.Uri("profile.xml"));
            }
        }
    }
}
