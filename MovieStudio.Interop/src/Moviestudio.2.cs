/*
 * Exposes the native moviestudio_shared.dll through one lazily created object: lifecycle calls,
 * settings storage, folder URIs, device and encoder checks, feature flags, and project load and
 * save. Each public member forwards to a stdcall P/Invoke entry point that takes UTF-16 strings.
 * Native results are turned into managed values: string pointers go through Peru.String.getString,
 * MovieStudioBool values go through Constants.Converter, and a zero pointer for project data or
 * file extensions becomes null. Managed state is limited to the cached features, the window helper
 * kept from OnWindowShown until Deinit, and the media info handle, which Deinit releases before
 * calling native deinit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.ProjectData;
using System.Windows.Threading;
using System.Windows.Controls;
using Amf2.Interop;
using Peru;
using Ash_Lang2.Interop;
using Peru.dotnet;

namespace MovieStudio.Interop
{
    public class Moviestudio
    {
        #region unmanaged functions
        /// <summary>
        /// Backing field for Instance, created on first read and never reset anywhere here.
        /// </summary>
        private static Moviestudio _instance;

        /// <summary>
        /// Every import in this class loads moviestudio_shared.dll on its first call, so a missing
        /// DLL surfaces as an exception at whichever member first reaches native code.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_checkAudioDevice();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_check3dDevice();

        /// <summary>
        /// Set by OnWindowShown and cleared by Deinit, so it keeps the main window's interop
        /// helper, and the window it wraps, alive in between.
        /// </summary>
        private System.Windows.Interop.WindowInteropHelper m_ashInetWindowInteropHelper;

        /// <summary>
        /// Filled on the first successful GetFeatures call and never invalidated, so later changes
        /// on the native side are not seen through GetFeatures.
        /// </summary>
        private Features m_featuresCache;

        /// <summary>
        /// Takes the struct by ref: the caller fills nStructSize, and the native side writes the
        /// feature fields and a size back into the same struct.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MoviestudioCallResult moviestudio_fillFeatures(ref FeaturesStruct pFeatures);

        /// <summary>
        /// Returns zero when there is no project data; GetProjectData maps that to null.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_getProjectData();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_license();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MoviestudioCallResult moviestudio_init();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioNvEncSupport moviestudio_getNvEncSupport();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioNvEncSupport moviestudio_getIntelEncSupport();

        /// <summary>
        /// All strings are marshalled as null-terminated UTF-16, and the beta flag crosses as an
        /// int, 1 or 0.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MoviestudioCallResult moviestudio_initGUI([MarshalAs(UnmanagedType.LPWStr)]string sApplicationName, [MarshalAs(UnmanagedType.LPWStr)]string sProductNumber, [MarshalAs(UnmanagedType.LPWStr)]string sUpdateVersionShort, int nIsBeta, [MarshalAs(UnmanagedType.LPWStr)]string sWindowsRegistryKey, [MarshalAs(UnmanagedType.LPWStr)]string sCurrentLanguageId);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MoviestudioCallResult moviestudio_deinit();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MoviestudioCallResult moviestudio_onWindowShown(IntPtr MainWindowHandle);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_setCurrentLanguage([MarshalAs(UnmanagedType.LPWStr)]string pLanguage);

        /// <summary>
        /// Its int result is handed back to the caller of OnBeforeStartup unchanged.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_onBeforeStartup(int nSpecialAction, [MarshalAs(UnmanagedType.LPWStr)]string sCommand);

        /// <summary>
        /// The log manager is passed only as an opaque pointer; the add and remove wrappers discard
        /// the call result.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MoviestudioCallResult moviestudio_onAddProxyLogManager(IntPtr pLogManagerPtr);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MoviestudioCallResult moviestudio_onRemoveProxyLogManager(IntPtr pLogManagerPtr);
        
        #region settings

        /// <summary>
        /// Each load function sends a default value along with the name; string loads return a
        /// native pointer that the wrappers convert with Peru.String.getString.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void
        moviestudio_StoreString([MarshalAs(UnmanagedType.LPWStr)] string sName, [MarshalAs(UnmanagedType.LPWStr)] string sValue);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr
        moviestudio_LoadString([MarshalAs(UnmanagedType.LPWStr)] string sName, [MarshalAs(UnmanagedType.LPWStr)] string sDefault);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void
        moviestudio_StoreInt([MarshalAs(UnmanagedType.LPWStr)] string sName, int nValue);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int
        moviestudio_LoadInt([MarshalAs(UnmanagedType.LPWStr)] string sName, int nDefault);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void
        moviestudio_StoreSystemString([MarshalAs(UnmanagedType.LPWStr)] string sName, [MarshalAs(UnmanagedType.LPWStr)] string sValue);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr
        moviestudio_LoadSystemString([MarshalAs(UnmanagedType.LPWStr)] string sName, [MarshalAs(UnmanagedType.LPWStr)] string sDefault);

        /// <summary>
        /// Only a load entry exists for static strings; no matching store function is declared.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr
        moviestudio_LoadStaticString([MarshalAs(UnmanagedType.LPWStr)] string sName, [MarshalAs(UnmanagedType.LPWStr)] string sDefault);
        #endregion settings
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MoviestudioCallResult moviestudio_ShowHelp([MarshalAs(UnmanagedType.LPWStr)]string sCurrentLanguageId, [MarshalAs(UnmanagedType.LPWStr)]string sHelpTopic);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_getEffectBaseURI();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_getVideoCacheFolderBaseURI();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_getProfileBaseURI();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_getTempFolderURI();

        /// <summary>
        /// Returns a pointer that the TempBaseURI setter ignores.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_setTempFolderURI([MarshalAs(UnmanagedType.LPWStr)]string sTempFolderURI);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_getPreviewSkinURI();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_getThemeBaseURI();
        
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_getAutosaveURI();
        
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_getLastProjectURI();

        /// <summary>
        /// Returns zero for a type with no extension data, which GetFileExtensions turns into null.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_getExtensionsForType(Filetypes nType);

        /// <summary>
        /// The boxed flags live only on the native side; the bool properties below convert to and
        /// from MovieStudioBool on every access.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_setBoxedInputSlaves(Constants.MovieStudioBool bBoxed);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_isBoxedInputSlaves();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_setBoxedEncoder(Constants.MovieStudioBool bBoxed);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_isBoxedEncoder();

        /// <summary>
        /// The item array crosses as a C array of native item pointers together with an explicit
        /// count and the value store pointer.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MoviestudioCallResult moviestudio_saveProjectToURI([MarshalAs(UnmanagedType.LPWStr)]string sURI, [MarshalAs(UnmanagedType.LPArray)]IntPtr[] pItemDatas, int nItemDataCount, IntPtr pXmlValueStore);

        /// <summary>
        /// On success, fills three out values through ref: a pointer to an array of item pointers,
        /// its element count, and a value store pointer.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MoviestudioCallResult moviestudio_loadProjectFromURI([MarshalAs(UnmanagedType.LPWStr)]string sURI, ref IntPtr pItemDatas, ref int nItemDataCount, ref IntPtr pXmlValueStore);

        /// <summary>
        /// Frees the array that the load call returned, so LoadProject must read every element
        /// before calling it.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MoviestudioCallResult moviestudio_loadProjectFromURIFreeResultItemDataArray(ref IntPtr pItemDatas);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_startCancelAutoplay();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_stopCancelAutoplay();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_GetBackgroundText(int nNumber);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_writeToDirectoryAllowed([MarshalAs(UnmanagedType.LPWStr)]string sURI);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_startBlockScreensaver();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_stopBlockScreensaver();

        /// <summary>
        /// Returns a handle, or zero on failure, which LoadMediaInfoDllIfNeeded then wraps in a
        /// Peru.BaseObject.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_loadMediaInfoDll();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_isWmfPluginLoaded();

        #endregion unmanaged functions

        #region public interface
        /// <summary>
        /// Creates the object on first read; because the constructor calls into the DLL, that first
        /// read already requires moviestudio_shared.dll to load.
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

        /// <summary>
        /// Non-null only between a successful LoadMediaInfoDllIfNeeded and the next
        /// UnloadMediaInfoDllIfNeeded, which Deinit also calls.
        /// </summary>
        private Peru.BaseObject m_mediaInfoDllHandle;

        /// <summary>
        /// Setting IsBoxedInputSlaves goes through the property setter, so native code is told to
        /// box input slaves as soon as the singleton exists.
        /// </summary>
        private Moviestudio()
        {
            IsBoxedInputSlaves = true;
        }

        #region project data

        /// <summary>
        /// Builds a new wrapper on every call and returns null when the native pointer is zero.
        /// </summary>
        public ProjectData.ProjectData GetProjectData()
        {
            IntPtr pDataPtr = moviestudio_getProjectData();
            if (pDataPtr == IntPtr.Zero)
            {
                return null;
            }
            return new ProjectData.ProjectData(pDataPtr);
        }
        /// <summary>
        /// A failed native call throws before anything is cached, so the next call tries again;
        /// only a verified result is stored.
        /// </summary>
        public Features GetFeatures()
        {
            if (m_featuresCache == null)
            {
                FeaturesStruct featuresStruct = new FeaturesStruct();
                // The managed marshalled size is sent in so the native side can tell which struct
                // layout the caller expects.
                featuresStruct.nStructSize = System.Runtime.InteropServices.Marshal.SizeOf(featuresStruct);
                Constants.MoviestudioCallResult callResult = moviestudio_fillFeatures(ref featuresStruct);
                if (callResult != Constants.MoviestudioCallResult.MS_OK)
                {
                    throw new Exception("moviestudio dll call failed: " + callResult.ToString());
                }
                // The native side writes back its own size; any difference means the two struct
                // layouts disagree, so the data is rejected instead of being cached.
                if (featuresStruct.nStructSize != System.Runtime.InteropServices.Marshal.SizeOf(featuresStruct))
                {
                    throw new Exception("struct sizes for features does not match");
                }
                m_featuresCache = new Features(featuresStruct);
            }
            return m_featuresCache;
        }

        public void SetCurrentLanguage(string sLanguageId)
        {
            moviestudio_setCurrentLanguage(sLanguageId);
        }

        /// <summary>
        /// Each URI property queries the DLL again and builds a new Peru.Uri, so nothing is cached
        /// on the managed side.
        /// </summary>
        public Peru.Uri VideoCacheBaseURI
        {
            get
            {
                return new Peru.Uri(Peru.String.getString(moviestudio_getVideoCacheFolderBaseURI()));
            }
        }
        public Peru.Uri EffectBaseURI
        {
            get
            {
                return new Peru.Uri(Peru.String.getString(moviestudio_getEffectBaseURI()));
            }
        }

        public Peru.Uri TempBaseURI
        {
            get
            {
                return new Peru.Uri(Peru.String.getString(moviestudio_getTempFolderURI()));
            }
            set
            {
                // A null value throws NullReferenceException at ToString before the native call.
                moviestudio_setTempFolderURI(value.ToString());
            }
        }
        
        public Peru.Uri ProfileBaseURI
        {
            get
            {
                return new Peru.Uri(Peru.String.getString(moviestudio_getProfileBaseURI()));
            }
        }
        
        public Peru.Uri PreviewSkinUri
        {
            get
            {
                return new Peru.Uri(Peru.String.getString(moviestudio_getPreviewSkinURI()));
            }
        }

        public Peru.Uri ThemeBaseURI
        {
            get
            {
                return new Peru.Uri(Peru.String.getString(moviestudio_getThemeBaseURI()));
            }
        }

        #endregion project data



        #region lifecycle

        /// <summary>
        /// Every native result other than MS_OK is reported simply as false.
        /// </summary>
        public bool Init()
        {
            return moviestudio_init() == Constants.MoviestudioCallResult.MS_OK;
        }

        /// <summary>
        /// Releases the media info handle before native deinit; the native result is returned only
        /// after the window helper has been dropped, so cleanup happens even when deinit fails.
        /// </summary>
        public bool Deinit()
        {
            UnloadMediaInfoDllIfNeeded();
            bool bResult = moviestudio_deinit() == Constants.MoviestudioCallResult.MS_OK;
            m_ashInetWindowInteropHelper = null;
            return bResult;
        }

        /// <summary>
        /// Returns true only when native GUI initialisation reports MS_OK.
        /// </summary>
        public bool InitGUI(
            string sApplicationName,
            string sProductNumber,
            string sUpdateVersionShort,
            Boolean bIsBeta,
            string sWindowsRegistryKey,
            string sCurrentLanguageId
            )
        {
            return moviestudio_initGUI(
                sApplicationName,
                sProductNumber,
                sUpdateVersionShort,
                bIsBeta ? 1 : 0,
                sWindowsRegistryKey,
                sCurrentLanguageId) == Constants.MoviestudioCallResult.MS_OK;
        }


        public bool OnWindowShown(System.Windows.Window window)
        {
            m_ashInetWindowInteropHelper = new WindowInteropHelper(window);
            // EnsureHandle creates the HWND if the window has none yet, so a valid handle is
            // passed even when the window has not been shown.
            IntPtr ptr = m_ashInetWindowInteropHelper.EnsureHandle();
            return moviestudio_onWindowShown(ptr) == Constants.MoviestudioCallResult.MS_OK;
        }

        /// <summary>
        /// Passes the arguments through and returns the native int unchanged; no conversion or
        /// check is applied.
        /// </summary>
        public int OnBeforeStartup(int nSpecialAction, string sCommand)
        {
            return moviestudio_onBeforeStartup(nSpecialAction, sCommand);
        }

        public void OnAddProxyLogManager(IntPtr pLogManagerPtr)
        {
            // The native call result is discarded, so failures here go unnoticed by the caller.
            moviestudio_onAddProxyLogManager(pLogManagerPtr);
        }

        public void OnRemoveProxyLogManager(IntPtr pLogManagerPtr)
        {
            moviestudio_onRemoveProxyLogManager(pLogManagerPtr);
        }
        #endregion lifecycle

        #region NvEnc
        /// <summary>
        /// checks if NvEnc is supported
        /// </summary>
        public Constants.MovieStudioNvEncSupport NvEncSupport
        {
            get
            {
                return moviestudio_getNvEncSupport();
            }
        }

        /// <summary>
        /// checks if IntelEnc is supported
        /// </summary>
        public Constants.MovieStudioNvEncSupport IntelEncSupport
        {
            get
            {
                // Uses the same MovieStudioNvEncSupport enum type as NvEncSupport.
                return moviestudio_getIntelEncSupport();
            }
        }
        #endregion NvEnc


        #region store settings
        /// <summary>
        /// Settings calls forward name and value unchanged, and no caching is done here.
        /// </summary>
        public void StoreString(string sName, string sValue)
        {
            moviestudio_StoreString(sName, sValue);
        }
        public string LoadString(string sName, string sDefault)
        {
            return Peru.String.getString(moviestudio_LoadString(sName, sDefault));
        }

        public void StoreInt(string sName, int nValue)
        {
            moviestudio_StoreInt(sName, nValue);
        }
        /// <summary>
        /// The int comes straight back from native code; the default is passed along with the name.
        /// </summary>
        public int LoadInt(string sName, int nDefault)
        {
            return moviestudio_LoadInt(sName, nDefault);
        }

        /// <summary>
        /// The System variants are separate native functions from StoreString and LoadString,
        /// although they have the same signatures.
        /// </summary>
        public void StoreSystemString(string sName, string sValue)
        {
            moviestudio_StoreSystemString(sName, sValue);
        }
        public string LoadSystemString(string sName, string sDefault)
        {
            return Peru.String.getString(moviestudio_LoadSystemString(sName, sDefault));
        }
        public string LoadStaticString(string sName, string sDefault)
        {
            return Peru.String.getString(moviestudio_LoadStaticString(sName, sDefault));
        }
        #endregion store settings

        public void ShowHelp(string sCurrentLanguageId, string sHelpTopic)
        {
            // The native result is discarded.
            moviestudio_ShowHelp(sCurrentLanguageId, sHelpTopic);
        }


        #region FileExtensions
        /// <summary>
        /// Returns null when the native side has no extensions for the type; otherwise returns a
        /// new wrapper around the returned pointer.
        /// </summary>
        public FileExtensions GetFileExtensions(Filetypes type)
        {
            IntPtr nRes = moviestudio_getExtensionsForType(type);
            if (nRes == IntPtr.Zero)
                return null;
            return new FileExtensions(nRes);
        }
        #endregion FileExtensions

        /// <summary>
        /// Each get and each set is a native call; the value is not stored in a managed field.
        /// </summary>
        public bool IsBoxedEncoder
        {
            get
            {
                return Constants.Converter.Convert(moviestudio_isBoxedEncoder());
            }
            set
            {
                moviestudio_setBoxedEncoder(Constants.Converter.Convert(value));
            }
        }

        /// <summary>
        /// The constructor sets this to true, so it starts enabled unless a caller changes it.
        /// </summary>
        public bool IsBoxedInputSlaves
        {
            get
            {
                return Constants.Converter.Convert(moviestudio_isBoxedInputSlaves());
            }
            set
            {
                moviestudio_setBoxedInputSlaves(Constants.Converter.Convert(value));
            }
        }

        public Peru.Uri LastProjectUri
        {
            get
            {
                return new Peru.Uri(Peru.String.getString(moviestudio_getLastProjectURI()));
            }
        }

        #region ItemDatas
        public Peru.Uri AutosaveURI
        {
            get
            {
                return new Peru.Uri(Peru.String.getString(moviestudio_getAutosaveURI()));
            }
        }

        /// <summary>
        /// Both out values are set to null first, so a failed load returns false and leaves them
        /// null.
        /// </summary>
        public bool LoadProject(Peru.Uri uri, out List<ItemData.ItemData> aItemDatas, out Peru.ValueStore valueStore)
        {
            aItemDatas = null;
            valueStore = null;

            IntPtr pItemDatas = System.IntPtr.Zero;
            IntPtr pValueStore = System.IntPtr.Zero;
            int nItemDatasCount = 0;

            Constants.MoviestudioCallResult nCallResult = moviestudio_loadProjectFromURI(uri.ToString(), ref pItemDatas, ref nItemDatasCount, ref pValueStore);

            if (nCallResult != Constants.MoviestudioCallResult.MS_OK)
            {
                return false;
            }

            aItemDatas = new List<ItemData.ItemData>();
            // A count of zero yields an empty list, not null.
            for (int i = 0; i < nItemDatasCount; ++i)
            {
                // Element i sits at byte offset IntPtr.Size * i; in a 64-bit process, element 2 is
                // read at offset 16.
                IntPtr pItemData = System.Runtime.InteropServices.Marshal.ReadIntPtr((pItemDatas + IntPtr.Size * i));
                // The native class name decides the concrete wrapper type; the cast that follows
                // throws InvalidCastException if that type is not an ItemData.
                ItemData.XmlSerializable serializable = ItemData.XmlSerializable.createObjectFromClassname(pItemData);
                aItemDatas.Add((ItemData.ItemData)serializable);
            }

            // Only the pointer array is released, and only after every element pointer has been
            // read into a wrapper.
            moviestudio_loadProjectFromURIFreeResultItemDataArray(ref pItemDatas);


            valueStore = new Peru.ValueStore(pValueStore);

            return true;

        }

        /// <summary>
        /// Item pointers are collected in list order, so the saved order matches itemDatas; an
        /// empty list sends a zero-length array with a count of 0.
        /// </summary>
        public void SaveProject(Peru.Uri uri, List<ItemData.ItemData> itemDatas, Peru.ValueStore valueStore)
        {
            IntPtr[] pItemDatasPtr = new IntPtr[itemDatas.Count];

            for (int i = 0; i < pItemDatasPtr.Length; ++i)
            {
                pItemDatasPtr[i] = itemDatas[i].Instance;
            }

            Constants.MoviestudioCallResult nCallResult = moviestudio_saveProjectToURI(uri.ToString(), pItemDatasPtr, pItemDatasPtr.Length, valueStore.Instance);
            // Unlike LoadProject, which returns false, a failed save throws with the native result
            // code in the message.
            if (nCallResult != Constants.MoviestudioCallResult.MS_OK)
            {
                throw new Exception("error while saving project ErrorCode: " + nCallResult.ToString());
            }
        }


        #endregion ItemDatas
        public bool Check3DDevice()
        {
            return Constants.Converter.Convert(moviestudio_check3dDevice());
        }

        public string License
        {
            get
            {
                return Peru.String.getString(moviestudio_license());
            }
        }

        /// <summary>
        /// The start and stop pairs are plain forwards, and no counter or state is kept on the
        /// managed side.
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
        /// Converts the native string pointer returned for nNumber.
        /// </summary>
        public string getBackgroundText(int nNumber)
        {
            return Peru.String.getString(moviestudio_GetBackgroundText(nNumber));
        }

        public bool CheckAudioDevice()
        {
            return Constants.Converter.Convert(moviestudio_checkAudioDevice());
        }

        public bool WriteInDirectoryAllowed(Peru.Uri uri)
        {
            // The URI is passed as its string form; the native bool is converted to a managed
            // bool.
            return Constants.Converter.Convert(moviestudio_writeToDirectoryAllowed(uri.ToString()));
        }

        public void StartBlockScreensaver()
        {
            moviestudio_startBlockScreensaver();
        }

        public void StopBlockScreensaver()
        {
            moviestudio_stopBlockScreensaver();
        }

        /// <summary>
        /// An existing handle makes repeated calls a no-op; a zero result leaves the field null, so
        /// a later call tries again.
        /// </summary>
        public void LoadMediaInfoDllIfNeeded()
        {
            if (m_mediaInfoDllHandle != null)
                return;
            IntPtr mediaInfoDllHandle = moviestudio_loadMediaInfoDll();
            if (mediaInfoDllHandle == IntPtr.Zero)
                return;
            m_mediaInfoDllHandle = new Peru.BaseObject(mediaInfoDllHandle);
        }

        public void UnloadMediaInfoDllIfNeeded()
        {
            // Calling this when nothing is loaded just sets the field to null again.
            if (m_mediaInfoDllHandle != null)
                m_mediaInfoDllHandle.Dispose();
            m_mediaInfoDllHandle = null;
        }

        public bool IsWmfPluginLoaded()
        {
            return Constants.Converter.Convert(moviestudio_isWmfPluginLoaded());
        }
        #endregion public interface
    }
}
