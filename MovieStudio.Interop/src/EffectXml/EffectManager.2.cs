/*
 * Wraps a native effect manager that scans a path and exposes filters and transitions by index.
 * Instances come only from CreateInstance, which returns null when the native side yields no
 * object. ScanPath reduces the native result code to a bool. Each filter or transition comes back
 * as a new EffectXml around the native pointer, or as null when the pointer is zero. Counts and
 * getters are fetched from native code on every call, with nothing cached on the managed side.
 */
using System;
using System.Runtime.InteropServices;


namespace MovieStudio.Interop.EffectXml
{
    public class EffectManager : Peru.BaseObject
    {
        /// <summary>
        /// Private, so every instance passes through CreateInstance's zero-handle check.
        /// </summary>
        private EffectManager( IntPtr _instance ) : base( _instance )
        {

        }

        #region native functions
        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern IntPtr moviestudio_CEffectManager_create();

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern Constants.MoviestudioCallResult moviestudio_CEffectManager_scanPath(
            IntPtr instance,
            [MarshalAs(UnmanagedType.LPWStr)] string pURI
        );

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern Int32 moviestudio_CEffectManager_getFilterCount(IntPtr instance);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern IntPtr moviestudio_CEffectManager_getFilter(
                IntPtr instance,
                Int32 nFilterNumber
        );

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern Int32 moviestudio_CEffectManager_getTransitionCount(IntPtr instance);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern IntPtr moviestudio_CEffectManager_getTransition(
                IntPtr instance,
                Int32 nTransitionNumber
        );
        #endregion

        public static EffectManager CreateInstance()
        {
            unsafe
            {
                IntPtr pInstance = moviestudio_CEffectManager_create();
                // A zero handle means no native manager exists. Callers get null here rather than
                // the exception AudioSource throws in the same situation.
                if (pInstance == IntPtr.Zero)
                {
                    return null;
                }

                return new EffectManager(pInstance);
            }
        }

        public bool ScanPath(Peru.Uri uri)
        {
            unsafe
            {
                // Only MS_OK counts as success; MS_ERROR, MS_PARAMETERS, Err_Reboot and any other
                // result give false.
                return moviestudio_CEffectManager_scanPath(Instance, uri.ToString()) == Constants.MoviestudioCallResult.MS_OK;
            }
        }

        public Int32 GetFilterCount()
        {
            unsafe
            {
                return moviestudio_CEffectManager_getFilterCount(Instance);
            }
        }

        /// <summary>
        /// No range check happens on the managed side, so callers can bound nFilterNumber with
        /// GetFilterCount. A zero pointer from native code yields null.
        /// </summary>
        public EffectXml GetFilter(Int32 nFilterNumber)
        {
            unsafe
            {
                IntPtr pEffectInstance = moviestudio_CEffectManager_getFilter(Instance, nFilterNumber);
                if (pEffectInstance == IntPtr.Zero)
                {
                    return null;
                }
                return new EffectXml(pEffectInstance);

            }
        }

        public Int32 GetTransitionCount()
        {
            unsafe
            {
                return moviestudio_CEffectManager_getTransitionCount(Instance);
            }
        }

        /// <summary>
        /// Same pattern as GetFilter, with the index bounded by GetTransitionCount.
        /// </summary>
        public EffectXml GetTransition(Int32 nTransitionNumber)
        {
            unsafe
            {
                IntPtr pEffectInstance = moviestudio_CEffectManager_getTransition(Instance, nTransitionNumber);
                if (pEffectInstance == IntPtr.Zero)
                {
                    return null;
                }
                return new EffectXml(pEffectInstance);

            }
        }
    }
}
