/*
 * Scans a theme directory through a native manager and exposes each theme as a ThemeXml wrapper,
 * created lazily and cached by index. Get keeps one shared manager per directory string in a
 * static registry. DeInit disposes every registered manager and empties the registry. The public
 * constructor builds a manager outside the registry. Enumeration re-reads ThemeCount on every
 * MoveNext and fetches items through GetTheme, so repeated reads reuse cached wrappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peru;
using System.Runtime.InteropServices;
using System.Collections;

namespace MovieStudio.Interop.ThemeXml
{
    public class ThemeManager : ThemeEnumerableBaseObject, IEnumerable<ThemeXml>
    {
        /// <summary>
        /// Guards every read and write of m_aThemeDirManager in Get and DeInit.
        /// </summary>
        static Object m_managersLock = new Object();
        /// <summary>
        /// Keyed by Uri.ToString(), so two Uri objects with the same string share one manager.
        /// </summary>
        static Dictionary<string, ThemeManager> m_aThemeDirManager = new Dictionary<string, ThemeManager>();




        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeManager_create();

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CThemeManager_scanPath(IntPtr instance,
                                                                        [MarshalAs(UnmanagedType.LPWStr)] string sURI);


        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_CThemeManager_getThemeCount(IntPtr instance);


        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeManager_getTheme(IntPtr instance, int nThemeNumber);

        /// <summary>
        /// This method returns a ThemeManager instance for the given base dir
        /// </summary>
        /// <param name="themeBaseDirUri">base dir of the themes</param>
        public static ThemeManager Get(Peru.Uri themeBaseDirUri)
        {
            ThemeManager mgr = null;
            // A null or empty Uri returns null and creates nothing.
            if (themeBaseDirUri != null && !themeBaseDirUri.IsEmpty)
            {
                string sThemeBaseDirURI = themeBaseDirUri.ToString();
                lock (m_managersLock)
                {
                    // Lookup and insert happen under one lock, so concurrent callers for the same
                    // directory receive the same manager.
                    if (m_aThemeDirManager.ContainsKey(sThemeBaseDirURI))
                    {
                        mgr = m_aThemeDirManager[sThemeBaseDirURI];
                    }
                    else
                    {
                        mgr = new ThemeManager(sThemeBaseDirURI);
                        m_aThemeDirManager[sThemeBaseDirURI] = mgr;
                    }
                }
            }
            return mgr;
        }

        /// <summary>
        /// Call before exiting application
        /// </summary>
        public static void DeInit()
        {
            lock (m_managersLock)
            {
                // Disposes from a list copy and then clears the registry; a later Get for the same
                // directory builds a fresh manager. Managers made with the public constructor are
                // not touched here.
                List<ThemeManager> mgrs = m_aThemeDirManager.Values.ToList();
                foreach (ThemeManager mgr in mgrs)
                {
                    if (mgr != null)
                    {
                        mgr.Dispose();
                    }
                }
                m_aThemeDirManager.Clear();
                mgrs.Clear();
                mgrs = null;
            }
        }


        /// <summary>
        /// keep construtors public for non singleton usage
        /// </summary>
        /// <param name="sThemeBaseDirURI">base dir of the themes</param>
        public ThemeManager(string sThemeBaseDirURI)
            : base(IntPtr.Zero)
        {

            // The base receives a zero pointer and the native manager is assigned here. If
            // creation returns zero, the directory scan is skipped.
            instance = moviestudio_CThemeManager_create();

            if (instance != IntPtr.Zero)
            {
                moviestudio_CThemeManager_scanPath(Instance, sThemeBaseDirURI);
            }
        }

        


        public int ThemeCount
        {
            get
            {
                return moviestudio_CThemeManager_getThemeCount(Instance);
            }
        }
        /// <summary>
        /// Gets the Element at the "indexed" position.
        /// positions are between [0,...,"number of themes" -1]
        /// </summary>
        /// <param name="nIndex">index of item to be returned</param>
        public ThemeXml GetTheme(int nIndex)
        {
            ThemeXml ptrThemeXml = getCachedChildObject(nIndex) as ThemeXml;
            if (ptrThemeXml == null)
            {
                IntPtr xmlPtr = moviestudio_CThemeManager_getTheme(Instance,nIndex);

                // A zero pointer yields null, which cacheChildObject ignores, so the native call
                // repeats on the next request for that index.
                ptrThemeXml = xmlPtr == IntPtr.Zero ? null : new ThemeXml(xmlPtr);

                // Cached theme wrappers belong to this manager and are disposed by ClearCache,
                // because the dispose flag keeps its default of true here.
                cacheChildObject(nIndex, ptrThemeXml);

            }

            return ptrThemeXml;
            
            
        }

        #region IEnumerable<ThemeXml> Members

        public IEnumerator<ThemeXml> GetEnumerator()
        {
            return new ThemeManagerEnumerator(this);
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region ThemeManagerEnumerator

        private class ThemeManagerEnumerator : IEnumerator<ThemeXml>
        {
            private ThemeManager m_manager = null;
            /// <summary>
            /// Starts at -1 so the first MoveNext moves to index 0.
            /// </summary>
            private int m_nIndex = -1;
            public ThemeManagerEnumerator(ThemeManager manager)
            {
                m_manager = manager;
                m_nIndex = -1;
            }



            public ThemeXml Current
            {
                get 
                {
                    return m_manager.GetTheme(m_nIndex);
                }
            }

            /// <summary>
            /// Owns nothing; the wrappers it hands out stay in the manager's cache.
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
                m_nIndex++;
                // With ThemeCount 2, MoveNext returns true for indices 0 and 1 and false at 2.
                return m_nIndex < m_manager.ThemeCount;
            }

            public void Reset()
            {
                m_nIndex = -1;
            }
        }

	
        #endregion


      







       

       
    }
}
