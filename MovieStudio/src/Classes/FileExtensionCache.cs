/*
 * Caches lowercased file extension lists per Filetypes value in one lazily created instance. Each
 * type is requested from Moviestudio.Instance the first time it is asked for and served from the
 * dictionary afterwards.
 */
using MovieStudio.Interop;

using System;
using System.Windows.Controls;
using System.Collections.Generic;
using Common;
using Common.Logging.Classes;
using Peru;
using System.Windows;

namespace MovieStudio.Classes {
    public class FileExtensionCache {
        private static object m_instanceLock = new object();
        private static FileExtensionCache m_instance;
        public static FileExtensionCache Instance {
            get {
                // The lock covers only the creation of the instance, not the dictionary reads and
                // writes in GetExtensions.
                lock ( m_instanceLock ) {
                    if ( m_instance == null ) {
                        m_instance = new FileExtensionCache();
                    }

                    return m_instance;
                }
            }
        }

        private Dictionary<Filetypes, List<string>> m_mapFileExtensions = new Dictionary<Filetypes, List<string>>();

        private FileExtensionCache() { }

        /// <summary>
        /// Returns the cached list itself, so a caller that changes it changes what later calls
        /// get. When the request yields null, nothing is cached and the next call asks again.
        /// </summary>
        public List<string> GetExtensions( Filetypes type ) {
            if ( m_mapFileExtensions.ContainsKey( type ) ) {
                return m_mapFileExtensions[ type ];
            } else {
                // request it
                using ( FileExtensions fileExtensions = Moviestudio.Instance.GetFileExtensions( type ) ) {
                    if ( fileExtensions != null ) {
                        List<string> listExtensions = new List<string>();
                        foreach ( string ext in fileExtensions ) {
                            // Entries are stored lowercased. For example, "JPG" is kept as "jpg",
                            // so callers must compare in lowercase.
                            listExtensions.Add( ext.ToLower() );
                        }

                        m_mapFileExtensions[ type ] = listExtensions;
                        return listExtensions;
                    }
                }
            }

            return null;
        }
    }
}
