/*
 * Wraps a native effect manager that scans one or two paths and exposes filters and transitions by
 * index. CreateInstance is the only way to get an instance, and it returns null when the native
 * object cannot be created. The scan methods report success as a bool. The count and index getters
 * query the native object on every call and wrap each non-null pointer in a new EffectXml.
 * GetTransitionByUri builds on those getters.
 */
using System;
using System.Runtime.InteropServices;

using Peru;

namespace MovieStudio.Interop.EffectXml
{
    public class EffectManager : BaseObject
    {
        #region DllImport
        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CEffectManager_create();

        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern Constants.MoviestudioCallResult moviestudio_CEffectManager_scanPathes(IntPtr instance,
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]string pPrimaryURI,
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]string pSecondaryURI);
        
        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int moviestudio_CEffectManager_getFilterCount(IntPtr instance);
        
        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CEffectManager_getFilter(IntPtr instance, int nFilterNumber);

        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int moviestudio_CEffectManager_getTransitionCount(IntPtr instance);

        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CEffectManager_getTransition(IntPtr instance, int nTransitionNumber);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern Constants.MoviestudioCallResult moviestudio_CEffectManager_scanPath(
            IntPtr instance,
            [MarshalAs(UnmanagedType.LPWStr)] string pURI
        );
        #endregion


        /// <summary>
        /// Hides the base CreateInstance with new. It returns null instead of throwing on a zero
        /// native pointer, so callers must check the result.
        /// </summary>
        public static new EffectManager CreateInstance()
        {
            IntPtr p = moviestudio_CEffectManager_create();
            if (p == IntPtr.Zero) { return null; }
            return new EffectManager(p);
        }


        /// <summary>
        /// Private so every instance comes through CreateInstance and therefore holds a nonzero
        /// native pointer.
        /// </summary>
        private EffectManager(IntPtr _instance) : base(_instance)
        { }


        public bool ScanPath(Peru.Uri uri)
        {
            unsafe
            {
                // Any native result other than MS_OK yields false.
                return moviestudio_CEffectManager_scanPath(Instance, uri.ToString()) == Constants.MoviestudioCallResult.MS_OK;
            }
        }

        /// <summary>
        /// Both URIs are converted with ToString before the native call, so a null argument throws
        /// before anything reaches native code.
        /// </summary>
        public bool ScanPathes(Peru.Uri primaryUri, Peru.Uri secondaryUri)
        {
            return moviestudio_CEffectManager_scanPathes(Instance, primaryUri.ToString(), secondaryUri.ToString()) == Constants.MoviestudioCallResult.MS_OK;
        }

        
        public int GetFilterCount()
        {
            return moviestudio_CEffectManager_getFilterCount(Instance);
        }

        
        /// <summary>
        /// Returns null when the native side gives no object for the index. Every call builds a new
        /// wrapper, so two calls with the same index return distinct EffectXml objects.
        /// </summary>
        public EffectXml GetFilter(int nFilterNumber)
        {
            IntPtr p = moviestudio_CEffectManager_getFilter(Instance, nFilterNumber);
            if (p == IntPtr.Zero) { return null; }
            return new EffectXml(p);
        }


        public int GetTransitionCount()
        {
            return moviestudio_CEffectManager_getTransitionCount(Instance);
        }

        public EffectXml GetTransition(int nTransitionNumber)
        {
            IntPtr p = moviestudio_CEffectManager_getTransition(Instance,nTransitionNumber);
            if (p == IntPtr.Zero) { return null; }
            return new EffectXml(p);
        }


        /// <summary>
        /// Linear search that re-reads the transition count on each pass and wraps every candidate.
        /// The first transition whose GetEffectUri equals uri by Peru.Uri.Equals is returned. With
        /// a count of zero or no match, the result is null.
        /// </summary>
        public EffectXml GetTransitionByUri(Peru.Uri uri)
        {
            for (int i = 0; i < GetTransitionCount(); i++)
            {
                EffectXml candidate = GetTransition(i);
                if(candidate != null && candidate.GetEffectUri().Equals(uri))
                {
                    return candidate;
                }
            }
            return null;
        }

    }
}
