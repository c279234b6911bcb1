/*
 * Wraps the exports of moviestudio_shared.dll in one lazily created managed object, turning native
 * call results into bools, exceptions, Peru.Uri values, strings and wrapper objects. Callers reach
 * every method through Instance. The object keeps three pieces of state across calls: the cached
 * feature set, the handle from loading the media info library, and the window helper set when the
 * main window is shown. Deinit releases the last two. Project loading and saving pass arrays of
 * native object pointers plus a value store pointer across the boundary and wrap or unwrap them on
 * the managed side.
 */
using Peru;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Uri = Peru.Uri;
using String = Peru.String;

namespace MovieStudio.Interop
{
    /// <summary>
    /// The private constructor means code outside this class can only get the object created by
    /// Instance, so the cached features, the media info handle and the window helper are shared by
    /// every caller.
    /// </summary>
    public class Moviestudio
    {
        /// <summary>
        /// Stays null until Instance is first read. After that it is never reset, so Deinit does
        /// not discard the object.
        /// </summary>
        private static Moviestudio _instance;

        /// <summary>
        /// Set by OnWindowShown and cleared by Deinit. It keeps the helper whose window handle was
        /// passed to native code.
        /// </summary>
        private WindowInteropHelper m_ashInetWindowInteropHelper;
        /// <summary>
        /// Filled on the first successful GetFeatures call and never cleared, so later calls return
        /// the same Features object, even after Deinit.
        /// </summary>
        private Features m_featuresCache;
        /// <summary>
        /// Non-null only after moviestudio_loadMediaInfoDll returned a non-zero handle.
        /// LoadMediaInfoDllIfNeeded and UnloadMediaInfoDllIfNeeded use it as their loaded flag.
        /// </summary>
        private BaseObject m_mediaInfoDllHandle;

        /// <summary>
        /// ShowHelp casts these values to int for moviestudio_ShowHelp, so the numbers must stay as
        /// they are.
        /// </summary>
        public enum MS_HelpMode
        {
            MS_HM_online = 0,
            MS_HM_pdf = 1,
            MS_HM_chm = 2
        };

        /// <summary>
        /// GetThemeOrEffectURI casts these values to int. Each content kind has a primary entry
        /// with an even value and a secondary entry with the next odd value.
        /// </summary>
        public enum ThemesUriType
        {
            MS_TUT_ThemesPrimary = 0,
            MS_TUT_ThemesSecondary = 1,
            MS_TUT_EffectsPrimary = 2,
            MS_TUT_EffectsSecondary = 3,
            MS_TUT_AnimationsPrimary = 4,
            MS_TUT_AnimationsSecondary = 5,
            MS_TUT_AmfAudioEffectPrimary = 6,
            MS_TUT_AmfAudioEffectSecondary = 7,
            MS_TUT_StickersPrimary = 8,
            MS_TUT_StickersSecondary = 9
        }

        #region "extern"

        /// <summary>
        /// Every import below uses the StdCall convention against the same DLL. String arguments
        /// are marshalled as LPWStr, which means null-terminated UTF-16 pointers.
        /// Constants.Converter turns MovieStudioBool results into bool.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_checkAudioDevice")]
        static extern Constants.MovieStudioBool moviestudio_checkAudioDevice();
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_check3dDevice")]
        static extern Constants.MovieStudioBool moviestudio_check3dDevice();

        /// <summary>
        /// The struct is passed by ref so native code can fill it and write back nStructSize, which
        /// GetFeatures then checks.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_fillFeatures")]
        static extern Constants.MoviestudioCallResult moviestudio_fillFeatures(ref FeaturesStruct pFeatures);

        /// <summary>
        /// GetProjectData treats a zero pointer from this call as "no project data".
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_getProjectData")]
        static extern IntPtr moviestudio_getProjectData();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_init")]
        static extern Constants.MoviestudioCallResult moviestudio_init();
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_getNvEncSupport")]
        static extern Constants.MovieStudioNvEncSupport moviestudio_getNvEncSupport();
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_getIntelEncSupport")]
        static extern Constants.MovieStudioNvEncSupport moviestudio_getIntelEncSupport();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_initGUI")]
        static extern Constants.MoviestudioCallResult moviestudio_initGUI([MarshalAs(UnmanagedType.LPWStr)] string sApplicationName,
                                                                          [MarshalAs(UnmanagedType.LPWStr)] string sProductNumber,
                                                                          [MarshalAs(UnmanagedType.LPWStr)] string sUpdateVersionShort,
                                                                          int nIsBeta,
                                                                          [MarshalAs(UnmanagedType.LPWStr)] string sWindowsRegistryKey,
                                                                          [MarshalAs(UnmanagedType.LPWStr)] string sCurrentLanguageId);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_deinit")]
        static extern Constants.MoviestudioCallResult moviestudio_deinit();
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_onWindowShown")]
        static extern Constants.MoviestudioCallResult moviestudio_onWindowShown(IntPtr MainWindowHandle);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_setCurrentLanguage")]
        static extern void moviestudio_setCurrentLanguage([MarshalAs(UnmanagedType.LPWStr)] string pLanguage);

        /// <summary>
        /// Returns a plain int, and OnBeforeStartup casts it to MoviestudioCallResult.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_onBeforeStartup")]
        static extern int moviestudio_onBeforeStartup(Constants.MovieStudioBool bEnableTracing);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_onAddProxyLogManager")]
        static extern Constants.MoviestudioCallResult moviestudio_onAddProxyLogManager(IntPtr pLogManagerPtr);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_onRemoveProxyLogManager")]
        static extern Constants.MoviestudioCallResult moviestudio_onRemoveProxyLogManager(IntPtr pLogManagerPtr);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_StoreString")]
        static extern void moviestudio_StoreString([MarshalAs(UnmanagedType.LPWStr)] string sName, [MarshalAs(UnmanagedType.LPWStr)] string sValue);
        /// <summary>
        /// Like the other imports that return IntPtr for text, the result is a native string
        /// pointer that callers convert with String.getString.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_LoadString")]
        static extern IntPtr moviestudio_LoadString([MarshalAs(UnmanagedType.LPWStr)] string sName,
                                                   [MarshalAs(UnmanagedType.LPWStr)] string sDefault);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_StoreInt")]
        static extern void moviestudio_StoreInt([MarshalAs(UnmanagedType.LPWStr)] string sName, int nValue);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_LoadInt")]
        static extern int moviestudio_LoadInt([MarshalAs(UnmanagedType.LPWStr)] string sName, int nDefault);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_StoreSystemString")]
        static extern void moviestudio_StoreSystemString([MarshalAs(UnmanagedType.LPWStr)] string sName, [MarshalAs(UnmanagedType.LPWStr)] string sValue);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_LoadSystemString")]
        static extern IntPtr moviestudio_LoadSystemString([MarshalAs(UnmanagedType.LPWStr)] string sName,
                                                         [MarshalAs(UnmanagedType.LPWStr)] string sDefault);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_LoadStaticString")]
        static extern IntPtr moviestudio_LoadStaticString([MarshalAs(UnmanagedType.LPWStr)] string sName,
                                                       [MarshalAs(UnmanagedType.LPWStr)] string sDefault);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_DoAnalytics")]
        static extern void moviestudio_DoAnalytics([MarshalAs(UnmanagedType.LPWStr)] string sModule);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_ShowHelp")]
        static extern Constants.MoviestudioCallResult moviestudio_ShowHelp(IntPtr hParentWnd,
                                                                                [MarshalAs(UnmanagedType.LPWStr)] string sCurrentLanguageId,
                                                                                [MarshalAs(UnmanagedType.LPWStr)] string sHelpTopic,
                                                                                int nHelpMode);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_addslavelogs")]
        static extern void moviestudio_addslavelogs();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_getVideoCacheFolderBaseURI")]
        static extern IntPtr moviestudio_getVideoCacheFolderBaseURI();
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_getProfileBaseURI")]
        static extern IntPtr moviestudio_getProfileBaseURI();
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_getTempFolderURI")]
        static extern IntPtr moviestudio_getTempFolderURI();
        /// <summary>
        /// The IntPtr result is discarded by the TempBaseURI setter.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_setTempFolderURI")]
        static extern IntPtr moviestudio_setTempFolderURI([MarshalAs(UnmanagedType.LPWStr)] string sTempFolderURI);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_getPreviewSkinURI")]
        static extern IntPtr moviestudio_getPreviewSkinURI();
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_getThemeURIByType")]
        static extern IntPtr moviestudio_getThemeURIByType(int nThemesUriType);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_getAutosaveURI")]
        static extern IntPtr moviestudio_getAutosaveURI();
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_getSwitchToExpertUri")]
        static extern IntPtr moviestudio_getSwitchToExpertUri();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_getLastProjectURI")]
        static extern IntPtr moviestudio_getLastProjectURI();

        /// <summary>
        /// The Filetypes value is passed as its underlying integer.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_getExtensionsForType")]
        static extern IntPtr moviestudio_getExtensionsForType(Filetypes nType);

        /// <summary>
        /// Item data is sent as an array of native object pointers. The element count is passed
        /// separately because the native side receives only a pointer to the array.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_saveProjectToURI")]
        static extern Constants.MoviestudioCallResult moviestudio_saveProjectToURI([MarshalAs(UnmanagedType.LPWStr)] string sURI,
                                                                                   [MarshalAs(UnmanagedType.LPArray)] IntPtr[] pItemDatas,
                                                                                   int nItemDataCount,
                                                                                   IntPtr pXmlValueStore,
                                                                                   int nLogMode);
        /// <summary>
        /// All three ref arguments are outputs: a pointer to an array of item pointers, the number
        /// of elements, and a value store pointer.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_loadProjectFromURI")]
        static extern Constants.MoviestudioCallResult moviestudio_loadProjectFromURI([MarshalAs(UnmanagedType.LPWStr)] string sURI,
                                                                                      ref IntPtr pItemDatas,
                                                                                      ref int nItemDataCount,
                                                                                      ref IntPtr pXmlValueStore,
                                                                                      int nLogMode);
        /// <summary>
        /// Frees the pointer array returned by moviestudio_loadProjectFromURI. It takes the pointer
        /// by ref, so native code may also rewrite the caller's variable.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_loadProjectFromURIFreeResultItemDataArray")]
        static extern Constants.MoviestudioCallResult moviestudio_loadProjectFromURIFreeResultItemDataArray(ref IntPtr pItemDatas);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_startCancelAutoplay")]
        static extern void moviestudio_startCancelAutoplay();
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_stopCancelAutoplay")]
        static extern void moviestudio_stopCancelAutoplay();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_GetBackgroundText")]
        static extern IntPtr moviestudio_GetBackgroundText(int nNumber);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_writeToDirectoryAllowed")]
        static extern Constants.MovieStudioBool moviestudio_writeToDirectoryAllowed([MarshalAs(UnmanagedType.LPWStr)] string sURI);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_startBlockScreensaver")]
        static extern void moviestudio_startBlockScreensaver();
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_stopBlockScreensaver")]
        static extern void moviestudio_stopBlockScreensaver();

        /// <summary>
        /// Returns zero when loading fails. LoadMediaInfoDllIfNeeded then keeps no handle.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_loadMediaInfoDll")]
        static extern IntPtr moviestudio_loadMediaInfoDll();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_isWmfPluginLoaded")]
        static extern Constants.MovieStudioBool moviestudio_isWmfPluginLoaded();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "moviestudio_guessAnyAudioEffectsInstalled")]
        static extern Constants.MovieStudioBool moviestudio_guessAnyAudioEffectsInstalled();
        #endregion

        /// <summary>
        /// Creates the object on first read and returns that same object on every later read.
        /// </summary>
        public static Moviestudio Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Moviestudio();
                }
                return _instance;
            }
        }

        private Moviestudio()
        { }

        /// <summary>
        /// Returns null when native code hands back a zero pointer. Otherwise it builds a new
        /// ProjectData wrapper on each call around the returned pointer.
        /// </summary>
        public ProjectData.ProjectData GetProjectData()
        {
            var pProjectData = moviestudio_getProjectData();
            if (pProjectData == IntPtr.Zero)
                return null;
            return new ProjectData.ProjectData(pProjectData);
        }

        /// <summary>
        /// Queries native code only while no cached Features object exists. A failed call throws
        /// before anything is cached, so the next call tries again.
        /// </summary>
        public Features GetFeatures()
        {
            if (m_featuresCache == null)
            {
                var Struct = new FeaturesStruct();
                // The managed struct size goes in before the call so native code can see which
                // layout the caller expects.
                Struct.nStructSize = Marshal.SizeOf(Struct);
                var nCallRes = moviestudio_fillFeatures(ref Struct);
                if (nCallRes != Constants.MoviestudioCallResult.MS_OK)
                {
                    throw new Exception("moviestudio dll call failed: " + nCallRes);
                }
                // After the call the size must still equal the managed struct size. For example,
                // if native code writes back a larger size, the layouts differ and this throws
                // instead of caching a struct whose fields may be misread.
                if (Struct.nStructSize != Marshal.SizeOf(Struct))
                {
                    throw new Exception("struct sizes for features does not match");
                }
                m_featuresCache = new Features(Struct);
            }
            return m_featuresCache;
        }

        public void SetCurrentLanguage(string sLanguageId)
        {
            moviestudio_setCurrentLanguage(sLanguageId);
        }

        /// <summary>
        /// This property and the other Uri properties below ask native code again on every read and
        /// build a new Peru.Uri from the returned string. Nothing is cached.
        /// </summary>
        public Uri VideoCacheBaseURI
        {
            get { return new Uri(String.getString(moviestudio_getVideoCacheFolderBaseURI())); }
        }

        /// <summary>
        /// For example, ThemesUriType.MS_TUT_StickersSecondary is passed to the native call as 9.
        /// </summary>
        public Uri GetThemeOrEffectURI(Moviestudio.ThemesUriType type)
        {
            return new Uri(String.getString(moviestudio_getThemeURIByType((int)type)));
        }

        public bool GuessAnyAudioEffectsInstalled
        {
            // Asks native code on every read and converts the MovieStudioBool result to bool.
            get { return Constants.Converter.Convert(moviestudio_guessAnyAudioEffectsInstalled()); }
        }

        public Uri TempBaseURI
        {
            get { return new Uri(String.getString(moviestudio_getTempFolderURI())); }
            // The setter hands native code the string form of the Uri and ignores the returned
            // pointer.
            set { moviestudio_setTempFolderURI(value.ToString()); }
        }

        public Uri ProfileBaseURI
        {
            get { return new Uri(String.getString(moviestudio_getProfileBaseURI())); }
        }

        public Uri PreviewSkinUri
        {
            get { return new Uri(String.getString(moviestudio_getPreviewSkinURI())); }
        }

        /// <summary>
        /// Returns true only for MS_OK. Every other native result code becomes false, so the
        /// specific code is lost.
        /// </summary>
        public bool Init()
        {
            var res = moviestudio_init();
            return res == Constants.MoviestudioCallResult.MS_OK;
        }

        /// <summary>
        /// Unloads the media info library before the native deinit. The window helper is dropped
        /// whether or not moviestudio_deinit returns MS_OK.
        /// </summary>
        public bool Deinit()
        {
            UnloadMediaInfoDllIfNeeded();

            var res = moviestudio_deinit();
            m_ashInetWindowInteropHelper = null;

            bool bSuccessful = (res == Constants.MoviestudioCallResult.MS_OK);
            return bSuccessful;
        }

        /// <summary>
        /// The flag is sent as 1 or 0 because the native signature takes an int rather than a
        /// MovieStudioBool.
        /// </summary>
        public bool InitGUI(string sApplicationName, string sProductNumber, string sUpdateVersionShort,
                            bool bIsBeta, string sWindowsRegistryKey, string sCurrentLanguageId)
        {
            var res = moviestudio_initGUI(sApplicationName, sProductNumber, sUpdateVersionShort,
                                          (bIsBeta ? 1 : 0), sWindowsRegistryKey, sCurrentLanguageId);
            bool bSuccessful = (res == Constants.MoviestudioCallResult.MS_OK);
            return bSuccessful;
        }

        /// <summary>
        /// Keeps the helper in a field until Deinit. EnsureHandle creates the Win32 window handle
        /// if the window has none yet, so native code gets a real handle even when this runs before
        /// the window has been shown.
        /// </summary>
        public bool OnWindowShown(Window window)
        {
            m_ashInetWindowInteropHelper = new WindowInteropHelper(window);
            var res = moviestudio_onWindowShown(m_ashInetWindowInteropHelper.EnsureHandle());
            bool bSuccessful = (res == Constants.MoviestudioCallResult.MS_OK);
            return bSuccessful;
        }


        /// <summary>
        /// Unlike Init and InitGUI, this passes the raw result code back unchecked, so the caller
        /// must compare it to MS_OK.
        /// </summary>
        public Constants.MoviestudioCallResult OnBeforeStartup(bool bEnableTracing)
        {
            var nCallResult = moviestudio_onBeforeStartup(Constants.Converter.Convert(bEnableTracing));
            return (Constants.MoviestudioCallResult)nCallResult;
        }

        /// <summary>
        /// The MoviestudioCallResult returned by the native add and remove calls is discarded.
        /// Callers learn nothing of a failure.
        /// </summary>
        public void OnAddProxyLogManager(IntPtr pLogManagerPtr)
        {
            moviestudio_onAddProxyLogManager(pLogManagerPtr);
        }
        public void OnRemoveProxyLogManager(IntPtr pLogManagerPtr)
        {
            moviestudio_onRemoveProxyLogManager(pLogManagerPtr);
        }

        /// <summary>
        /// Returns the native support value as is.
        /// </summary>
        public Constants.MovieStudioNvEncSupport NvEncSupport
        {
            get { return moviestudio_getNvEncSupport(); }
        }

        /// <summary>
        /// Uses the same MovieStudioNvEncSupport type as NvEncSupport, because the native import
        /// declares that return type.
        /// </summary>
        public Constants.MovieStudioNvEncSupport IntelEncSupport
        {
            get { return moviestudio_getIntelEncSupport(); }
        }

        /// <summary>
        /// Forwards the name and value unchanged. StoreString, LoadString, StoreInt, LoadInt,
        /// StoreSystemString and LoadSystemString are pass-throughs to matching native entry
        /// points.
        /// </summary>
        public void StoreString(string sName, string sValue)
        {
            moviestudio_StoreString(sName, sValue);
        }

        /// <summary>
        /// Passes the module name to native code. Nothing is returned.
        /// </summary>
        public void DoAnalytics(string sModule)
        {
            moviestudio_DoAnalytics(sModule);
        }

        /// <summary>
        /// The default is given to native code, which decides when to return it. The returned
        /// pointer is converted with String.getString.
        /// </summary>
        public string LoadString(string sName, string sDefault)
        {
            return String.getString(moviestudio_LoadString(sName, sDefault));
        }

        public void StoreInt(string sName, int nValue)
        {
            moviestudio_StoreInt(sName, nValue);
        }
        /// <summary>
        /// Returns the native int directly. The default is passed through in the same way as for
        /// LoadString.
        /// </summary>
        public int LoadInt(string sName, int nDefault)
        {
            return moviestudio_LoadInt(sName, nDefault);
        }

        public void StoreSystemString(string sName, string sValue)
        {
            moviestudio_StoreSystemString(sName, sValue);
        }
        /// <summary>
        /// Uses a separate native entry point from LoadString, so values stored with
        /// StoreSystemString are read here, not through LoadString.
        /// </summary>
        public string LoadSystemString(string sName, string sDefault)
        {
            return String.getString(moviestudio_LoadSystemString(sName, sDefault));
        }

        /// <summary>
        /// Has no matching store method in this class.
        /// </summary>
        public string LoadStaticString(string sName, string sDefault)
        {
            return String.getString(moviestudio_LoadStaticString(sName, sDefault));
        }

        /// <summary>
        /// The help mode enum is cast to its int value. The native result code is discarded, so a
        /// failure to show help is not reported.
        /// </summary>
        public void ShowHelp(IntPtr hParentWnd, string sCurrentLanguageId, string sHelpTopic, MS_HelpMode helpMode)
        {
            moviestudio_ShowHelp(hParentWnd, sCurrentLanguageId, sHelpTopic, (int)helpMode);
        }

        public void AddSlaveLogs()
        {
            moviestudio_addslavelogs();
        }

        /// <summary>
        /// Returns null when native code has no extension list for the type. Otherwise it wraps the
        /// pointer in a new FileExtensions object.
        /// </summary>
        public FileExtensions GetFileExtensions(Filetypes type)
        {
            var pFileExtensions = moviestudio_getExtensionsForType(type);
            if (pFileExtensions == IntPtr.Zero)
                return null;
            return new FileExtensions(pFileExtensions);
        }

        public Uri LastProjectUri
        {
            get { return new Uri(String.getString(moviestudio_getLastProjectURI())); }
        }

        public Uri AutosaveURI
        {
            get { return new Uri(String.getString(moviestudio_getAutosaveURI())); }
        }

        public Uri SwitchToExpertUri
        {
            get { return new Uri(String.getString(moviestudio_getSwitchToExpertUri())); }
        }

        /// <summary>
        /// Asks native code to load the project, wraps every returned item pointer, frees the
        /// native pointer array, then wraps the value store. On a native failure it returns false
        /// and leaves both outputs null.
        /// </summary>
        public bool LoadProject(Uri uri, out List<ItemData.ItemData> aItemDatas, out ValueStore valueStore, bool bLogProject)
        {
            // The outputs are set before the native call, as out parameters require. This also
            // makes the false return leave them null.
            aItemDatas = null;
            valueStore = null;
            IntPtr pItemDataArray = IntPtr.Zero;
            IntPtr pValueStore = IntPtr.Zero;
            int nItemDataCount = 0;
            // The log flag is sent as 1 or 0. The uri goes in as its string form.
            var res = moviestudio_loadProjectFromURI(uri.ToString(), ref pItemDataArray, ref nItemDataCount, ref pValueStore, bLogProject ? 1 : 0);
            if (res != Constants.MoviestudioCallResult.MS_OK)
            {
                return false;
            }

            aItemDatas = new List<ItemData.ItemData>();
            // When nItemDataCount is zero the loop does not run and the caller gets an empty list,
            // not null.
            for (int i = 0; i < nItemDataCount; ++i)
            {
                // Element i lies i pointer widths past the array start. In a 64-bit process, for
                // example, i = 3 is read at byte offset 24.
                var pData = Marshal.ReadIntPtr(pItemDataArray + (IntPtr.Size * i));

                // createObjectFromClassname chooses the wrapper type from the native object. The
                // cast throws InvalidCastException if the object it returns is not an ItemData.
                var pWrapper = ItemData.XmlSerializable.createObjectFromClassname(pData);
                aItemDatas.Add((ItemData.ItemData)pWrapper);
            }

            // This must come after the loop, because the loop reads every element from this array.
            moviestudio_loadProjectFromURIFreeResultItemDataArray(ref pItemDataArray);

            valueStore = new ValueStore(pValueStore);

            return true;
        }

        /// <summary>
        /// Collects each item's Instance pointer in list order and passes the array and its length
        /// to native code. An empty list sends a zero-length array with a count of 0. Any result
        /// other than MS_OK throws with the result code in the message.
        /// </summary>
        public void SaveProject(Uri uri, List<ItemData.ItemData> itemDatas, ValueStore valueStore, bool bLogProject)
        {
            var aNativeClips = new IntPtr[itemDatas.Count];
            for(int i = 0 ; i < aNativeClips.Length ; ++i)
            {
                aNativeClips[i] = itemDatas[i].Instance;
            }
            var nCallResult = moviestudio_saveProjectToURI(uri.ToString(), aNativeClips, aNativeClips.Length, valueStore.Instance, bLogProject ? 1 : 0);
            if (nCallResult != Constants.MoviestudioCallResult.MS_OK)
            {
                throw new Exception("error while saving project ErrorCode: " + nCallResult.ToString());
            }
        }

        /// <summary>
        /// Converts the native MovieStudioBool to bool, as CheckAudioDevice,
        /// WriteInDirectoryAllowed and IsWmfPluginLoaded also do.
        /// </summary>
        public bool Check3DDevice()
        {
            return Constants.Converter.Convert(moviestudio_check3dDevice());
        }

        /// <summary>
        /// StartCancelAutoplay and StopCancelAutoplay are bare native calls with no state kept
        /// here.
        /// </summary>
        public void StartCancelAutoplay()
        {
            moviestudio_startCancelAutoplay();
        }

        public void StopCancelAutoplay()
        {
            moviestudio_stopCancelAutoplay();
        }

        /// <summary>
        /// The number is passed to native code unchanged. The returned pointer is converted with
        /// String.getString.
        /// </summary>
        public string getBackgroundText(int nNumber)
        {
            return String.getString(moviestudio_GetBackgroundText(nNumber));
        }

        public bool CheckAudioDevice()
        {
            return Constants.Converter.Convert(moviestudio_checkAudioDevice());
        }

        /// <summary>
        /// Sends the string form of the uri to native code and returns its MovieStudioBool verdict
        /// as bool.
        /// </summary>
        public bool WriteInDirectoryAllowed(Uri uri)
        {
            return Constants.Converter.Convert(moviestudio_writeToDirectoryAllowed(uri.ToString()));
        }

        /// <summary>
        /// StartBlockScreensaver and StopBlockScreensaver call native code directly. This class
        /// does not count or track the calls.
        /// </summary>
        public void StartBlockScreensaver()
        {
            moviestudio_startBlockScreensaver();
        }

        public void StopBlockScreensaver()
        {
            moviestudio_stopBlockScreensaver();
        }

        /// <summary>
        /// Does nothing when a handle is already held. When the native load returns zero, nothing
        /// is stored, so a later call tries again.
        /// </summary>
        public void LoadMediaInfoDllIfNeeded()
        {
            if (m_mediaInfoDllHandle != null)
                return;

            var pMediaInfoDllHandle = moviestudio_loadMediaInfoDll();
            if (pMediaInfoDllHandle == IntPtr.Zero)
                return;
            // Wrapping the handle in a BaseObject lets UnloadMediaInfoDllIfNeeded release it
            // through Dispose.
            m_mediaInfoDllHandle = new BaseObject(pMediaInfoDllHandle);
        }

        /// <summary>
        /// Disposes any held handle and clears the field. A second call finds null and only
        /// reassigns null. Deinit calls this before moviestudio_deinit.
        /// </summary>
        public void UnloadMediaInfoDllIfNeeded()
        {
            if (m_mediaInfoDllHandle != null)
                m_mediaInfoDllHandle.Dispose();
            m_mediaInfoDllHandle = null;
        }

        /// <summary>
        /// Asks native code on every call. Nothing is cached.
        /// </summary>
        public bool IsWmfPluginLoaded()
        {
            return Constants.Converter.Convert(moviestudio_isWmfPluginLoaded());
        }

    }
}
