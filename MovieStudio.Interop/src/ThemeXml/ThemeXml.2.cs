/*
 * Wraps a native theme description. The object comes either from a URI through the public
 * constructor or from ThemeManager through the internal one. Theme items and fonts are created
 * lazily and share the single index cache from the base class. Font keys are offset by 0x40000000
 * so they cannot collide with item indices. Text ID, default text, localized name and URIs are
 * read from native code on each access. Objects created from a URI keep their cached wrappers
 * alive when the cache is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peru;
using System.Runtime.InteropServices;
using System.Collections;

namespace MovieStudio.Interop.ThemeXml
{
	public class ThemeXml : ThemeEnumerableBaseObject, IEnumerable<ThemeItem>
	{
        #region DLL Import

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeXml_createFromURI([MarshalAs(UnmanagedType.LPWStr)] string sURI);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_CThemeXml_getThemeItemCount(IntPtr instance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeXml_getThemeItem(IntPtr instance,
                                                                        int nThemeIndex);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_CThemeXml_getThemeFontCount(IntPtr instance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeXml_getThemeFont(IntPtr instance,
                                                                        int nThemeIndex);


        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeXml_getTextID(IntPtr instance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeXml_getDefaultText(IntPtr instance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeXml_getThemeURI(IntPtr instance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeXml_getThemePreviewURI(IntPtr instance);

        #endregion


		/// <summary>
		/// This creates a ThemeXml object using IntPtr object from C++ to get
		/// all the information about the object
		/// </summary>
		/// <param name="_instance">pointer to cpp object</param>
        internal ThemeXml(IntPtr _instance)
            : base(_instance)
		{
            
		}

        /// <summary>
        /// Creates the native object from the URI string, and throws if it cannot. So a constructed
        /// instance always leaves with a non-zero native pointer.
        /// </summary>
        public ThemeXml(Peru.Uri uri)
            : base(IntPtr.Zero)
        {
            // Set before the native object exists: ClearCache, and so Dispose, will drop cached
            // ThemeItem and ThemeFont wrappers without disposing them.
            m_bDisposeItemsOnCacheClear = false;
            instance = moviestudio_CThemeXml_createFromURI(uri.ToString());

            if (Instance == IntPtr.Zero)
            {
                throw new System.Exception("could not create ThemeXml object with uri: " + uri.ToString());
            }
        }


        /// <summary>
        /// False only for objects built from a URI; the internal constructor keeps the base default
        /// of true.
        /// </summary>
        public bool IsDisposingThemeItems
        {
            get 
            {
                return m_bDisposeItemsOnCacheClear;
            }
        }
		/// <summary>
		/// Gets number of ThemeItems that this ThemeXml is holding
		/// </summary>
		public int ThemeItemCount
		{
			get
			{
			 	return moviestudio_CThemeXml_getThemeItemCount(Instance);
			}
		}
		/// <summary>
		/// Gets the Element in the root node at the "indexed" position.
		/// positions are between [0,...,"number of ThemeItems" -1]
		/// </summary>
		/// <param name="nIndex">index of item to be returned</param>
		/// <returns>requested object, or null if no object was found</returns>
		public ThemeItem GetThemeItem(int nIndex)
		{
            ThemeItem ptrThemeItem = getCachedChildObject(nIndex) as ThemeItem;
            if (ptrThemeItem == null)
            {
                IntPtr ptr = moviestudio_CThemeXml_getThemeItem(Instance,nIndex);
                // A zero pointer gives null, which is not cached, so the native call repeats for
                // that index next time.
                ptrThemeItem =  ptr == IntPtr.Zero ? null : new ThemeItem(ptr);

                cacheChildObject(nIndex, ptrThemeItem);

            }

            return ptrThemeItem;
			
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
            // Offsets the cache key so fonts and items stay apart. For example, i = 3 gives key
            // 0x40000003 while item 3 keeps key 3, and this holds while item indices stay below
            // 0x40000000.
            int nIndex = 0x40000000 + i;

            ThemeFont ptrThemeFont = getCachedChildObject(nIndex) as ThemeFont;
            if (ptrThemeFont == null)
            {
                // The native call receives the raw font index i, not the offset cache key.
                IntPtr ptr = moviestudio_CThemeXml_getThemeFont(Instance,i);
                ptrThemeFont = ptr == IntPtr.Zero ? null : new ThemeFont(ptr);

                cacheChildObject(nIndex, ptrThemeFont);

            }

            return ptrThemeFont;
        }

		#region ThemeXml Constant accessor Function(s)

        public string LocalizedName
        {
            get
            {
                // Reads TextID and DefaultText from native code, two calls per access, and passes
                // both to the language manager.
                return Ash_Lang2.AshLangManager.GetLocalString(TextID, DefaultText);
            }
        }
		public string  TextID
		{
			get
			{
				return Peru.String.getString( moviestudio_CThemeXml_getTextID(Instance));
			}
		}
		public string DefaultText
		{
			get
			{
                return Peru.String.getString(moviestudio_CThemeXml_getDefaultText(Instance));
			}
		}
        public Peru.Uri ThemeURI
        {
            get
            {
                return  new  Peru.Uri(Peru.String.getString( moviestudio_CThemeXml_getThemeURI(Instance)));
            }
        }
        public Peru.Uri PreviewURI
        {
            get
            {
                // Unlike ThemeURI, a zero native pointer gives a null Uri instead of one built
                // from an empty string.
                IntPtr p = moviestudio_CThemeXml_getThemePreviewURI(Instance);

                return p == IntPtr.Zero ? null : new Peru.Uri(Peru.String.getString(p));
            }
        }
		

		#endregion

        #region IEnumerable<ThemeItem> Members

        public IEnumerator<ThemeItem> GetEnumerator()
        {
            return new ThemeXmlEnumerator(this);
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region ThemeXmlEnumerator

        private class ThemeXmlEnumerator : IEnumerator<ThemeItem>
        {
            private ThemeXml m_xml = null;
            /// <summary>
            /// Starts at -1 so the first MoveNext moves to item 0.
            /// </summary>
            private int m_nIndex = -1;
            public ThemeXmlEnumerator(ThemeXml xml)
            {
                m_xml = xml;
                m_nIndex = -1;
            }

            /// <summary>
            /// Gets the element in the collection at the current position of the enumerator.
            /// </summary>
            public ThemeItem Current
            {
                get
                {
                    // Goes through GetThemeItem, so enumerating fills this ThemeXml's cache and
                    // repeated reads return the same wrapper.
                    return m_xml.GetThemeItem(m_nIndex);
                }
            }

            /// <summary>
            /// Owns nothing; the item wrappers stay in the ThemeXml cache.
            /// </summary>
            public void Dispose()
            {

            }


            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                m_nIndex++;
                // The item count is re-read from native code on every step.
                return m_nIndex < m_xml.ThemeItemCount;
            }

            public void Reset()
            {
                m_nIndex = -1;
            }
        }

        #endregion

       

	}
	
}
