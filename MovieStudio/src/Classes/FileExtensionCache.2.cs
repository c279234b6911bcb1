/*
 * Caches, per Filetypes value, the lower-cased file extensions reported by Moviestudio.Instance,
 * behind a lazily created singleton. The first GetExtensions call for a type fetches and stores
 * the list, and later calls return that same list object, so callers that change it also change
 * the cache. A null result is not cached, so the next call asks again.
 */
using System.Collections.Generic;
using MovieStudio.Interop;


namespace MovieStudio.Classes
{
    public class FileExtensionCache
    {
        private static object m_instanceLock = new object();
        private static FileExtensionCache m_instance;
        public static FileExtensionCache Instance
        {
            get
            {
                // The lock guarantees that concurrent first calls create only one instance.
                lock (m_instanceLock)
                {
                    if (m_instance == null)
                    {
                        m_instance = new FileExtensionCache();
                    }

                    return m_instance;
                }

            }
        }



        /// <summary>
        /// Keyed by file type; a type gets an entry only after its lookup returned a non-null
        /// extension set.
        /// </summary>
        private Dictionary<Filetypes, List<string>> m_mapFileExtensions = new Dictionary<Filetypes, List<string>>();
        private FileExtensionCache()
        {
        }

        public List<string> GetExtensions(Filetypes type)
        {
            if (m_mapFileExtensions.ContainsKey(type))
            {
                return m_mapFileExtensions[type];
            }


            // The FileExtensions object is disposed when the block ends, so only the copied
            // strings are kept.
            using (FileExtensions ext = Moviestudio.Instance.GetFileExtensions(type))
            {
                if (ext != null)
                {
                    List<string> listExtensions = new List<string>();
                    foreach (string s in ext)
                    {
                        // Lower-casing here means callers compare against ".MP4" and ".mp4" alike
                        // only if they also lower-case their own input.
                        listExtensions.Add(s.ToLower());
                    }

                    m_mapFileExtensions[type] = listExtensions;
                    return listExtensions;

                }
            }

            // Reached when the source returns null; nothing is stored for the type, so a later
            // call retries the lookup.
            return null;
        }







    }
}
