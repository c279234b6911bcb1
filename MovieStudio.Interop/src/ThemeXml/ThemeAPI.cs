/*
 * Wraps native theme objects from the shared native library as managed objects. ThemeManager scans
 * one or two theme directories and hands out ThemeXml wrappers by index. ThemeItem exposes one
 * item's properties, its visual layers and its sound layers, and ThemeLayerFactory picks the layer
 * subclass by asking the native side what kind each pointer is. Child wrappers are built on first
 * access and cached per parent by index, so repeated calls return the same object, and clearing or
 * disposing the parent disposes them while m_bDisposeItemsOnCacheClear is true. Managers are
 * shared through a static registry keyed by their directory strings, and DeInit disposes every
 * registered manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Runtime.InteropServices;

using static MovieStudio.Interop.Constants;

using Ash_Lang2;

namespace MovieStudio.Interop.ThemeXml
{
    /// <summary>
    /// Base for wrappers that hand out child wrappers by integer index. It keeps a per-object cache
    /// so that each child is created once and its lifetime is tied to the parent's Dispose and
    /// ClearCache.
    /// </summary>
    public class ThemeEnumerableBaseObject : Peru.BaseObject
    {
        /// <summary>
        /// Maps an index to its child wrapper. DisposeChildInstances sets this to null, and after
        /// that the null checks make cache reads return null and cache writes do nothing.
        /// </summary>
        private Dictionary<int, Peru.BaseObject> m_cachedChildObjects;
        /// <summary>
        /// When true, ClearCache disposes each cached child before forgetting it. When a subclass
        /// sets it false, clearing only drops the references.
        /// </summary>
        protected bool m_bDisposeItemsOnCacheClear = true;

        /// <summary>
        /// Per-instance lock taken around every read and write of m_cachedChildObjects.
        /// </summary>
        private Object m_cacheLock = new Object();

        public ThemeEnumerableBaseObject(IntPtr _instance)
            : base(_instance)
        {
            m_cachedChildObjects = new Dictionary<int, Peru.BaseObject>();
        }

        /// <summary>
        /// Stores or replaces the wrapper for nIndex. A null obj is not stored, so a lookup whose
        /// native pointer was zero is asked again on the next call instead of being cached as null.
        /// </summary>
        protected void cacheChildObject(int nIndex, Peru.BaseObject obj)
        {
            lock (m_cacheLock)
            {
                if (m_cachedChildObjects != null && obj != null)
                    m_cachedChildObjects[nIndex] = obj;
            }
        }

        /// <summary>
        /// Returns null both when nothing is cached for nIndex and when the cache has been torn
        /// down. Callers treat null as "create it now".
        /// </summary>
        protected Peru.BaseObject getCachedChildObject(int nIndex)
        {
            Peru.BaseObject cachedObj = null;
            lock (m_cacheLock)
            {
                if (m_cachedChildObjects != null && m_cachedChildObjects.ContainsKey(nIndex))
                    cachedObj = m_cachedChildObjects[nIndex];
            }
            return cachedObj;
        }

        /// <summary>
        /// Disposes the cached wrappers from a snapshot list when m_bDisposeItemsOnCacheClear is
        /// set, then empties the dictionary. The next getter call for any index builds a new
        /// wrapper.
        /// </summary>
        public void ClearCache()
        {
            lock (m_cacheLock)
            {
                if (m_cachedChildObjects != null)
                {
                    if (m_bDisposeItemsOnCacheClear)
                    {
                        List<Peru.BaseObject> l = m_cachedChildObjects.Values.ToList();
                        foreach (Peru.BaseObject c in l)
                        {
                            if (c != null)
                                c.Dispose();
                        }
                        l.Clear();
                        l = null;
                    }
                    m_cachedChildObjects.Clear();
                }
            }
        }

        /// <summary>
        /// Acts only while the native instance is non-zero. It clears (and possibly disposes) the
        /// children, then nulls the dictionary so the cache helpers turn into no-ops. The
        /// Synchronized attribute serialises calls on the same object; ClearCache additionally
        /// takes m_cacheLock.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected void DisposeChildInstances()
        {
            if (instance != IntPtr.Zero)
            {
                ClearCache();
                m_cachedChildObjects.Clear();
                m_cachedChildObjects = null;
            }
        }

        /// <summary>
        /// Children are released before base.Dispose because DisposeChildInstances only acts while
        /// instance is still non-zero.
        /// </summary>
        public override void Dispose()
        {
            DisposeChildInstances();
            base.Dispose();
        }

    }

    /// <summary>
    /// Managed view of one native theme item. Each scalar property calls into the native library on
    /// every read and caches nothing. Visual and sound layer wrappers are cached through the base
    /// class.
    /// </summary>
    public class ThemeItem : ThemeEnumerableBaseObject, IEnumerable<ThemeLayer>
    {
        /// <summary>
        /// Imports marked string return a native string pointer, which the properties below turn
        /// into a managed string with Peru.String.getString.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.SysInt)] //string
        static extern IntPtr moviestudio_CThemeItem_getTextID([MarshalAs(UnmanagedType.SysInt)] IntPtr instance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.SysInt)] //string
        static extern IntPtr moviestudio_CThemeItem_getDefaultText([MarshalAs(UnmanagedType.SysInt)] IntPtr instance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.SysInt)] //string
        static extern IntPtr moviestudio_CThemeItem_getThemeItemURI([MarshalAs(UnmanagedType.SysInt)] IntPtr instance);

        /// <summary>
        /// The enum-typed imports are marshalled as 4-byte ints straight into the nested enums, so
        /// the enum values have to match the numbers the native side returns.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern ThemeTypeEnum moviestudio_CThemeItem_getThemeType([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern ThemePositionEnum moviestudio_CThemeItem_getThemePosition([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern ThemeSubtitleTypeEnum moviestudio_CThemeItem_getThemeSubtitleType([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.R8)]
        static extern double moviestudio_CThemeItem_getDefaultDuration([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.R8)]
        static extern double moviestudio_CThemeItem_getMinimumDuration([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int moviestudio_CThemeItem_getLayerCount([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.SysInt)]
        static extern IntPtr moviestudio_CThemeItem_getLayer([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance, int nLayer);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int moviestudio_CThemeItem_getSoundLayerCount([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.SysInt)]
        static extern IntPtr moviestudio_CThemeItem_getSoundLayer([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance, int nSoundLayer);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int moviestudio_CThemeItem_getCategoryCount([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.SysInt)] //string
        static extern IntPtr moviestudio_CThemeItem_getCategoryTextId([MarshalAs(UnmanagedType.SysInt)] IntPtr instance, int nCategoryId);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.SysInt)] //string
        static extern IntPtr moviestudio_CThemeItem_getCategoryDefaultText([MarshalAs(UnmanagedType.SysInt)] IntPtr instance, int nCategoryId);
        

        internal ThemeItem(IntPtr _instance)
            : base(_instance)
        {
        }

        public enum ThemePositionEnum : int
        {
            tp_none = 0,
            tp_begin,
            tp_end
        };

        public enum ThemeSubtitleTypeEnum : int
        {
            tst_None = 0,
            tst_FullScreen,
            tst_Overlay
        };

        public enum ThemeTypeEnum : int
        {
            tt_unknown = 0,
            tt_background,
            tt_subtitle,
            tt_overlay,
            tt_backgroundmusic,
            tt_audioeffect,
            tt_sticker
        };

        /// <summary>
        /// Looks up TextID through AshLangManager and passes DefaultText as the fallback. Each read
        /// makes two native calls.
        /// </summary>
        public string LocalizedName { get { return AshLangManager.GetLocalString(TextID,DefaultText); } }
        public string TextID { get { return Peru.String.getString(moviestudio_CThemeItem_getTextID(Instance)); } }
        public string DefaultText { get { return Peru.String.getString(moviestudio_CThemeItem_getDefaultText(Instance)); } }

        public ThemeTypeEnum ThemeType { get { return moviestudio_CThemeItem_getThemeType(Instance);} }
        public ThemePositionEnum ThemePosition {get{return moviestudio_CThemeItem_getThemePosition(Instance);}}
        public ThemeSubtitleTypeEnum ThemeSubTitleType { get { return moviestudio_CThemeItem_getThemeSubtitleType(Instance); } }

        public int ThemeLayerCount { get { return moviestudio_CThemeItem_getLayerCount(Instance); } }

        /// <summary>
        /// Takes the static m_CacheLock so the miss-check and the create step run as one unit;
        /// otherwise two threads could both miss and build two wrappers for the same layer. The
        /// factory chooses the subclass. A zero native pointer yields null, which is returned but
        /// not cached.
        /// </summary>
        public ThemeLayer GetThemeLayer(int nLayer)
        {
            lock(m_CacheLock)
            {
                ThemeLayer retVal = getCachedChildObject(nLayer) as ThemeLayer;
                if (retVal == null)
                {
                    retVal = ThemeLayerFactory.createThemeLayerInstance(moviestudio_CThemeItem_getLayer(Instance, nLayer));
                    cacheChildObject(nLayer, retVal);
                }
                return retVal;
            }
        }

        public int SoundLayerCount { get { return moviestudio_CThemeItem_getSoundLayerCount(Instance); } }

        /// <summary>
        /// Visual and sound layers share one cache, so sound layers are keyed with an offset of
        /// 1&lt;&lt;30. For example, sound layer 2 is stored under 1073741826, while visual layer 2
        /// stays under key 2. This holds only while visual layer indices stay below 2^30.
        /// </summary>
        public ThemeSoundLayer GetThemeSoundLayer(int nSoundLayer)
        {
            lock (m_CacheLock)
            {
                int tmpIndex = (1<<30) + nSoundLayer;

                ThemeSoundLayer retVal = getCachedChildObject(tmpIndex) as ThemeSoundLayer;
                if (retVal == null)
                {
                    retVal = ThemeLayerFactory.createThemeSoundLayerInstance(moviestudio_CThemeItem_getSoundLayer(Instance, nSoundLayer));
                    cacheChildObject(tmpIndex, retVal);
                }
                return retVal;
            }
        }

        /// <summary>
        /// Static, so one lock is shared by every ThemeItem rather than one per item. It is
        /// separate from the base class's per-instance m_cacheLock, which the cache helpers take
        /// while this one is held.
        /// </summary>
        private static Object m_CacheLock = new Object();
        
        /// <summary>
        /// Index-based enumerator over the visual layers only; sound layers are not included. It
        /// starts at -1. MoveNext re-reads ThemeLayerCount from native code on each step, and
        /// Current goes through GetThemeLayer, so enumerated layers are the same cached wrappers
        /// that direct calls return.
        /// </summary>
        private class ThemeLayerEnumerator : IEnumerator<ThemeLayer>
        {
            private int m_nIndex;
            private ThemeItem m_item;

            public ThemeLayerEnumerator(ThemeItem item)
            {
                m_nIndex = -1;
                m_item = item;
            }

            public ThemeLayer Current
            {
                get { return m_item.GetThemeLayer(m_nIndex); }
            }

            /// <summary>
            /// Nothing to release; the layer wrappers belong to the item's cache.
            /// </summary>
            public void Dispose()
            {
            }

            object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                ++m_nIndex;
                return m_nIndex < m_item.ThemeLayerCount;
            }

            public void Reset()
            {
                m_nIndex = -1;
            }
        }

        /// <summary>
        /// Builds a new Peru.Uri from the native string on each read.
        /// </summary>
        public Peru.Uri ThemeItemURI { get { return new Peru.Uri(Peru.String.getString(moviestudio_CThemeItem_getThemeItemURI(Instance))); } }
        public double DefaultDuration { get { return moviestudio_CThemeItem_getDefaultDuration(Instance); } }
        public double MinimumDuration { get { return moviestudio_CThemeItem_getMinimumDuration(Instance); } }

        public int CategoryCount { get { return moviestudio_CThemeItem_getCategoryCount(Instance); } }

        /// <summary>
        /// Localises a category's name the same way LocalizedName does: a lookup by CategoryTextId,
        /// with CategoryDefaultText as the fallback, both read from native code for the same
        /// nCategoryId.
        /// </summary>
        public string CategoryText(int nCategoryId)
        {
            return AshLangManager.GetLocalString(CategoryTextId(nCategoryId), CategoryDefaultText(nCategoryId));
        }

        public string CategoryTextId(int nCategoryId)
        {
            return Peru.String.getString(moviestudio_CThemeItem_getCategoryTextId(Instance, nCategoryId));
        }

        public string CategoryDefaultText(int nCategoryId)
        {
            return Peru.String.getString(moviestudio_CThemeItem_getCategoryDefaultText(Instance, nCategoryId));
        }

        #region IEnumerable<ThemeLayer> Members

        public IEnumerator<ThemeLayer> GetEnumerator()
        {
            return new ThemeLayerEnumerator(this);
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    }

    /// <summary>
    /// Thin wrapper over a native font object. Name and Uri are fetched from native code on each
    /// access and nothing is cached.
    /// </summary>
    public class ThemeFont : Peru.BaseObject
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.SysInt)] //string
        static extern IntPtr moviestudio_CThemeFont_getFontName([MarshalAs(UnmanagedType.SysInt)] IntPtr instance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.SysInt)] //string
        static extern IntPtr moviestudio_CThemeFont_getFontUri([MarshalAs(UnmanagedType.SysInt)] IntPtr instance);

        internal ThemeFont(IntPtr _instance)
            : base(_instance)
        {
        }

        public string Name { get { return Peru.String.getString(moviestudio_CThemeFont_getFontName(Instance)); } }
        public Peru.Uri Uri { get { return new Peru.Uri(Peru.String.getString(moviestudio_CThemeFont_getFontUri(Instance))); } }
    }

    /// <summary>
    /// Common base for layer wrappers. The factory creates a plain instance when the native layer
    /// reports itself as neither text nor video.
    /// </summary>
    public class ThemeLayer : Peru.BaseObject
    {
        internal ThemeLayer(IntPtr _instance)
            : base(_instance)
        {
        }
    }

    public class ThemeTextLayer : ThemeLayer
    {
        internal ThemeTextLayer(IntPtr _instance)
            : base(_instance)
        {
        }

        /// <summary>
        /// The native side returns the colour packed into 32 bits as ARGB. FontColor unpacks it
        /// into a System.Windows.Media.Color through Constants.Converter.ConvertFromARGB.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)] //uint
        static extern uint moviestudio_CThemeTextLayer_getFontColorARGB([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int moviestudio_CThemeTextLayer_getFontSize([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.SysInt)]//string
        static extern IntPtr moviestudio_CThemeTextLayer_getFontName([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        public System.Windows.Media.Color FontColor { get { return Constants.Converter.ConvertFromARGB(moviestudio_CThemeTextLayer_getFontColorARGB(Instance));}}
        public int FontSize { get { return moviestudio_CThemeTextLayer_getFontSize(Instance); } }
        public string FontName { get { return Peru.String.getString(moviestudio_CThemeTextLayer_getFontName(Instance)); } }
    }

    public class ThemeVideoLayer : ThemeLayer
    {
        internal ThemeVideoLayer(IntPtr _instance)
            : base(_instance)
        {
        }
    }
    /// <summary>
    /// Not derived from ThemeLayer, so layer enumeration never yields it; it is reached only
    /// through ThemeItem.GetThemeSoundLayer.
    /// </summary>
    public class ThemeSoundLayer : Peru.BaseObject
    {

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.SysInt)]//string
        static extern IntPtr moviestudio_CThemeSoundLayer_getAudioSourceUri([MarshalAs(UnmanagedType.SysInt)] IntPtr instance);

        internal ThemeSoundLayer(IntPtr _instance)
            : base(_instance)
        {
        }

        public Peru.Uri AudioSourceUri { get { return new Peru.Uri(Peru.String.getString(moviestudio_CThemeSoundLayer_getAudioSourceUri(Instance))); } }
    }

    /// <summary>
    /// Picks the managed wrapper type for a native layer pointer. Text is tested before video, so a
    /// pointer that reports both becomes a ThemeTextLayer.
    /// </summary>
    internal class ThemeLayerFactory
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern MovieStudioBool moviestudio_CThemeLayer_isTextLayer([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern MovieStudioBool moviestudio_CThemeLayer_isVideoLayer([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        /// <summary>
        /// A zero pointer returns null before any native query is made. Otherwise the
        /// MovieStudioBool answers are turned into bools with Converter.Convert to choose the
        /// subclass.
        /// </summary>
        public static ThemeLayer createThemeLayerInstance(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
                return null;

            if (Converter.Convert(moviestudio_CThemeLayer_isTextLayer(ptr)))
            {
                return new ThemeTextLayer(ptr);
            }
            else if (Converter.Convert(moviestudio_CThemeLayer_isVideoLayer(ptr)))
            {
                return new ThemeVideoLayer(ptr);
            }
            else
                return new ThemeLayer(ptr);
        }

        public static ThemeSoundLayer createThemeSoundLayerInstance(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
                return null;

            return new ThemeSoundLayer(ptr);
        }
    }


    /// <summary>
    /// Owns a native theme manager created and scanned in its constructor. Themes are read by index
    /// and cached as ThemeXml wrappers, and instances are normally shared through Get.
    /// </summary>
    public class ThemeManager : ThemeEnumerableBaseObject, IEnumerable<ThemeXml>
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.SysInt)]
        static extern IntPtr moviestudio_CThemeManager_create();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void moviestudio_CThemeManager_scanPathes([MarshalAs(UnmanagedType.SysInt)] IntPtr instance, [MarshalAs(UnmanagedType.LPWStr)] string sPrimaryURI, [MarshalAs(UnmanagedType.LPWStr)] string sSecondaryURI);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int moviestudio_CThemeManager_getThemeCount([MarshalAs(UnmanagedType.SysInt)] IntPtr instance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.SysInt)]//ThemeXml
        static extern IntPtr moviestudio_CThemeManager_getTheme([MarshalAs(UnmanagedType.SysInt)] IntPtr instance, int nThemeNumber);

        /// <summary>
        /// Static lock shared by all managers that makes the GetTheme check-and-create step atomic.
        /// </summary>
        private static Object m_CacheLock = new Object();

        /// <summary>
        /// Returns null when the primary URI is null or empty. Otherwise the key is the primary URI
        /// string followed by the secondary one, and a missing secondary adds nothing. A new
        /// manager is built inside m_managersLock, so concurrent callers with the same directories
        /// share one manager and the native scan runs only once for it.
        /// </summary>
        public static ThemeManager Get(Peru.Uri themeBaseDirUri, Peru.Uri secondarythemeBaseDirUri)
        {
            ThemeManager retVal = null;
            if (themeBaseDirUri != null && !themeBaseDirUri.IsEmpty)
            {
                string sURI = themeBaseDirUri.ToString();
                string sSecondaryUri = "";
                if (secondarythemeBaseDirUri != null && !secondarythemeBaseDirUri.IsEmpty)
                {
                    sSecondaryUri = secondarythemeBaseDirUri.ToString();
                }

                lock (m_managersLock)
                {
                    string sKey = sURI + sSecondaryUri;
                    if (m_aThemeDirManager.ContainsKey(sKey))
                    {
                        retVal = m_aThemeDirManager[sKey];
                    }
                    else
                    {
                        retVal = new ThemeManager(sURI, sSecondaryUri);
                        m_aThemeDirManager[sKey] = retVal;
                    }
                }
            }
            return retVal;
        }

        private static Object m_managersLock = new Object();
        private static Dictionary<string, ThemeManager> m_aThemeDirManager = new Dictionary<string, ThemeManager>();

        /// <summary>
        /// Disposes every registered manager, which also disposes their cached themes, and empties
        /// the registry. Later Get calls create and scan new managers, while references that
        /// callers still hold point to disposed objects.
        /// </summary>
        public static void DeInit()
        {
            lock (m_managersLock)
            {
                List<ThemeManager> l = m_aThemeDirManager.Values.ToList();
                foreach (ThemeManager c in l)
                {
                    if (c != null)
                        c.Dispose();
                }
                m_aThemeDirManager.Clear();
                l.Clear();
                l = null;
            }
        }

        /// <summary>
        /// The base is given a zero pointer and instance is then set from the native create call.
        /// The directories are scanned only when creation succeeded. Calling this constructor
        /// directly bypasses the shared registry.
        /// </summary>
        public ThemeManager(string sThemePrimaryDirURI, string sThemeSecondaryDirURI)
            : base(IntPtr.Zero)
        {
            instance = moviestudio_CThemeManager_create();

            if (instance != IntPtr.Zero)
                moviestudio_CThemeManager_scanPathes(Instance, sThemePrimaryDirURI, sThemeSecondaryDirURI);
        }

        public int ThemeCount { get { return moviestudio_CThemeManager_getThemeCount(Instance); } }

        /// <summary>
        /// Same pattern as ThemeItem.GetThemeLayer. A zero native pointer yields null, which
        /// cacheChildObject ignores, so the next call for that index asks native code again.
        /// </summary>
        public ThemeXml GetTheme(int nIndex)
        {
            lock (m_CacheLock)
            {
                ThemeXml retVal = getCachedChildObject(nIndex) as ThemeXml;

                if (retVal == null)
                {
                    IntPtr ptr = moviestudio_CThemeManager_getTheme(Instance, nIndex);
                    retVal = (ptr == IntPtr.Zero) ? null : new ThemeXml(ptr);
                    cacheChildObject(nIndex, retVal);
                }

                return retVal;
            }
        }


        /// <summary>
        /// Walks themes by index from -1, checking ThemeCount from native code on each MoveNext.
        /// Current returns the cached wrapper from GetTheme.
        /// </summary>
        private class ThemeManagerEnumerator : IEnumerator<ThemeXml>
        {
            private ThemeManager m_manager;
            private int m_nIndex;

            public ThemeManagerEnumerator(ThemeManager manager)
            {
                m_manager = manager;
                m_nIndex = -1;
            }

            public ThemeXml Current
            {
                get { return m_manager.GetTheme(m_nIndex); }
            }

            public void Dispose()
            {
            }

            object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                m_nIndex++;
                return m_nIndex < m_manager.ThemeCount;
            }

            public void Reset()
            {
                m_nIndex = -1;
            }
        }


        #region IEnumerable<ThemeXml> Members

        public IEnumerator<ThemeXml> GetEnumerator()
        {
            return new ThemeManagerEnumerator(this);
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    }
}
