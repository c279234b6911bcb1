/*
 * Loads a native theme description from a URI and exposes its name, URIs, theme items and fonts.
 * Items and fonts are fetched lazily by index and stored in the base class's child-object cache.
 * Font keys are offset by 0x40000000, so both kinds share one cache without colliding. Lookups and
 * inserts run under one static lock shared by every ThemeXml, and the nested enumerator goes
 * through GetThemeItem, so enumerating fills the same cache.
 */
#region Imports
using System.Runtime.InteropServices;

using Peru;
using Ash_Lang2;

#endregion

namespace MovieStudio.Interop.ThemeXml
{

    /// <summary>
    /// .Net implementation of the CThemeXml class
    /// </summary>
    public class ThemeXml : ThemeEnumerableBaseObject, System.Collections.Generic.IEnumerable<ThemeItem>
    {
        #region DLL import
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern System.IntPtr moviestudio_CThemeXml_createFromURI([MarshalAs(UnmanagedType.LPWStr)]System.String sURI);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_CThemeXml_getThemeItemCount(System.IntPtr instance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern System.IntPtr moviestudio_CThemeXml_getThemeItem(System.IntPtr instance, int nThemeIndex);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_CThemeXml_getThemeFontCount(System.IntPtr instance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern System.IntPtr moviestudio_CThemeXml_getThemeFont(System.IntPtr instance, int nThemeIndex);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern System.IntPtr moviestudio_CThemeXml_getTextID(System.IntPtr instance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern System.IntPtr moviestudio_CThemeXml_getDefaultText(System.IntPtr instance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern System.IntPtr moviestudio_CThemeXml_getThemeURI(System.IntPtr instance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern System.IntPtr moviestudio_CThemeXml_getThemePreviewURI(System.IntPtr instance);
        #endregion

        #region Construction
        /// <summary>
        /// Wraps an existing pointer without touching m_bDisposeItemsOnCacheClear, so that flag
        /// keeps whatever value the base gives it.
        /// </summary>
        internal ThemeXml(System.IntPtr _instance)
            : base(_instance) { }

        /// <summary>
        /// Sets m_bDisposeItemsOnCacheClear to false before creating the native object. It throws
        /// when creation yields a zero pointer, so an object built through this constructor always
        /// holds a native instance.
        /// </summary>
        public ThemeXml(Uri uri)
            : base(System.IntPtr.Zero)
        {
            m_bDisposeItemsOnCacheClear = false;
            instance = moviestudio_CThemeXml_createFromURI(uri.ToString());
            if (Instance == System.IntPtr.Zero)
                throw new System.Exception("could not create ThemeXml object with uri: " + uri.ToString());
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Reports the flag as the constructors left it, which is false after the URI constructor.
        /// </summary>
        public System.Boolean IsDisposingThemeItems
        {
            get
            {
                return m_bDisposeItemsOnCacheClear;
            }
        }
        public int ThemeItemCount
        {
            get
            {
                return moviestudio_CThemeXml_getThemeItemCount(Instance);
            }
        }
        /// <summary>
        /// The lookup and the create step both run inside the lock, so two threads cannot each
        /// build and cache a wrapper for the same index. A zero native pointer yields null, and
        /// that null is passed to cacheChildObject as well.
        /// </summary>
        public ThemeItem GetThemeItem(int nIndex)
        {
            ThemeItem item;
            lock (m_CacheLock)
            {
                item = getCachedChildObject(nIndex) as ThemeItem;
                if (item == null)
                {
                    System.IntPtr pInstance = moviestudio_CThemeXml_getThemeItem(Instance, nIndex);
                    item = pInstance == System.IntPtr.Zero ? null : new ThemeItem(pInstance);
                    cacheChildObject(nIndex, item);
                }
            }
            return item;
        }

        public int ThemeFontCount
        {
            get
            {
                return moviestudio_CThemeXml_getThemeFontCount(Instance);
            }
        }
        public ThemeFont GetThemeFont(int i)
        {
            ThemeFont themeFont;
            lock (m_CacheLock)
            {
                // Offsets the key so that fonts and items share one cache without clashing. For
                // example, font 3 is stored under 0x40000003 while item 3 stays under 3. This
                // holds only while item indexes remain below 0x40000000.
                int fontIndex = 0x40000000 + i;
                themeFont = getCachedChildObject(fontIndex) as ThemeFont;
                if (themeFont == null)
                {
                    // The native call takes the plain index i, not the offset cache key.
                    System.IntPtr pInstance = moviestudio_CThemeXml_getThemeFont(Instance, i);
                    themeFont = pInstance == System.IntPtr.Zero ? null : new ThemeFont(pInstance);
                    cacheChildObject(fontIndex, themeFont);
                }
            }
            return themeFont;
        }
        /// <summary>
        /// Looks up TextID through AshLangManager, passing DefaultText along with it, so each read
        /// makes two native calls.
        /// </summary>
        public System.String LocalizedName
        {
            get
            {
                return AshLangManager.GetLocalString(TextID, DefaultText);
            }
        }

        public System.String TextID
        {
            get
            {
                return String.getString(moviestudio_CThemeXml_getTextID(Instance));
            }
        }
        public System.String DefaultText
        {
            get
            {
                return String.getString(moviestudio_CThemeXml_getDefaultText(Instance));
            }
        }
        public Uri ThemeURI
        {
            get
            {
                return new Uri(String.getString(moviestudio_CThemeXml_getThemeURI(Instance)));
            }
        }
        /// <summary>
        /// A zero pointer means there is no preview, and it is returned as null, so callers must
        /// handle a missing preview.
        /// </summary>
        public Uri PreviewURI
        {
            get
            {
                System.IntPtr ptr = moviestudio_CThemeXml_getThemePreviewURI(Instance);
                if (ptr != System.IntPtr.Zero)
                    return new Uri(String.getString(ptr));
                else
                    return null;
            }
        }
        #endregion

        private class ThemeXmlEnumerator : System.Collections.Generic.IEnumerator<ThemeItem>
        {
            #region Private Members
            private ThemeXml m_xml;
            private int m_nIndex;
            #endregion
            #region Construction
            public ThemeXmlEnumerator(ThemeXml xml)
            {
                m_xml = xml;
                m_nIndex = -1;
            }
            #endregion
            #region IEnumerator<ThemeItem> Members
            public ThemeItem Current
            {
                // Goes through GetThemeItem, so each item is built once and later reads come from
                // the cache.
                get { return m_xml.GetThemeItem(m_nIndex); }
            }
            #endregion
            #region IDisposable Members
            public void Dispose()
            {
            }
            #endregion
            #region IEnumerator Members
            System.Object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }
            public bool MoveNext()
            {
                m_nIndex++;
                // Re-reads ThemeItemCount on every step. For example, with 3 items, MoveNext is
                // true for indexes 0, 1 and 2 and false at 3.
                return m_nIndex < m_xml.ThemeItemCount;
            }
            public void Reset()
            {
                m_nIndex = -1;
            }
            #endregion
        }

        /// <summary>
        /// Static, so one lock serves all ThemeXml instances, and cache access on different themes
        /// also waits on each other.
        /// </summary>
        private static System.Object m_CacheLock = new System.Object();

        #region IEnumerable Members

        public System.Collections.Generic.IEnumerator<ThemeItem> GetEnumerator()
        {
            return new ThemeXmlEnumerator(this);
        }

        #endregion


        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
