/*
 * Caches managed wrappers for a native object's children in a lock-guarded dictionary keyed by an
 * int index. Subclasses call getCachedChildObject first, and on a miss create a wrapper and store
 * it with cacheChildObject. ClearCache empties the cache, disposing each wrapper first unless
 * m_bDisposeItemsOnCacheClear is false. Dispose runs DisposeChildInstances before base.Dispose.
 * That step clears the cache and then sets it to null, so later lookups return null and later
 * stores do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peru;
using MovieStudio.Interop;
using System.Runtime.CompilerServices;
namespace MovieStudio.Interop.ThemeXml
{
    public class ThemeEnumerableBaseObject : BaseObject
    {
        /// <summary>
        /// Set to null by DisposeChildInstances; each accessor checks for null, so after that point
        /// lookups miss and stores are dropped.
        /// </summary>
        private Dictionary<int, BaseObject> m_cachedChildObjects = null;
        /// <summary>
        /// Subclasses set this to false when ClearCache should drop cached wrappers without calling
        /// Dispose on them; ThemeXml's URI constructor does this.
        /// </summary>
        protected bool m_bDisposeItemsOnCacheClear = true;
        private object m_cacheLock = new object(); 
        
        #region constructors & destructors

        public ThemeEnumerableBaseObject(IntPtr _instance)
            :base(_instance)
        {
            m_cachedChildObjects = new Dictionary<int, BaseObject>();
        }
        #endregion

        #region helper methods

        protected void cacheChildObject(int nIndex,BaseObject obj)
        {
            lock (m_cacheLock)
            {
                // Null wrappers are never stored, so a failed lookup is retried on the next call.
                // A second store for the same index replaces the first entry.
                if (m_cachedChildObjects != null && obj != null)
                {
                    m_cachedChildObjects[nIndex] = obj;
                }
            }
        }
        protected BaseObject getCachedChildObject(int nIndex)
        {
            BaseObject obj = null;
            lock (m_cacheLock)
            {
                if (m_cachedChildObjects != null && m_cachedChildObjects.ContainsKey(nIndex))
                {
                    obj = m_cachedChildObjects[nIndex];
                }
            }
            return obj;
        }


        public void ClearCache()
        {
            lock (m_cacheLock)
            {
                if (m_cachedChildObjects != null)
                {
                    if (m_bDisposeItemsOnCacheClear)
                    {
                        // The loop disposes from a list copy of the values, and the dictionary is
                        // cleared afterwards.
                        List<BaseObject> objs = m_cachedChildObjects.Values.ToList();
                        foreach (BaseObject obj in objs)
                        {
                            if (obj != null)
                            {
                                obj.Dispose();
                            }
                        }
                        objs.Clear();
                        objs = null;
                    }
                    m_cachedChildObjects.Clear();
                }
            }
        }
        /// <summary>
        /// Locks on this instance while ClearCache also takes m_cacheLock; the teardown only
        /// happens while the native instance is non-zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void DisposeChildInstances()
        {
            if (instance != IntPtr.Zero)
            {
                ClearCache();

                m_cachedChildObjects.Clear();
                m_cachedChildObjects = null;

                
            }
        }

        #endregion


        /// <summary>
        /// Deletes the cached C# instances of the child enumerables
        /// (pointers on C++ side) while the object still has a valid instance,
        /// and then deletes the actual object.
        /// </summary>
        public override void Dispose()
        {
            DisposeChildInstances();
            base.Dispose();
        }





    }
}
