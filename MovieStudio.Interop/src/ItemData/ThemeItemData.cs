/*
 * Shared base for theme items that wraps a native theme object's URI and minimum duration,
 * forwarding each to the native library and raising a change notification on every write. The
 * constructor is protected, so instances come only from subclasses, which either create the native
 * handle themselves or pass in an existing one.
 */
using Peru;
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData
{
    public class ThemeItemData : ReferenceItemData
    {

        #region dll imports
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr moviestudio_CThemeItemData_getURI(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void moviestudio_CThemeItemData_setURI(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string pURI);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern double moviestudio_CThemeItemData_getMinimumDuration(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void moviestudio_CThemeItemData_setMinimumDuration(IntPtr pInstance, double fDuration);
        #endregion

        protected ThemeItemData(IntPtr _instance)
            : base(_instance)
        {
        }

        public Peru.Uri URI
        {
            // Every read builds a new Peru.Uri from the native string.
            get { return new Peru.Uri(Peru.String.getString(moviestudio_CThemeItemData_getURI(Instance))); }
            set
            {
                // value must not be null, because ToString is called on it.
                moviestudio_CThemeItemData_setURI(Instance, value.ToString());
                firePropertyChanged("URI");
            }
        }

        public double MinimumDuration
        {
            get { return moviestudio_CThemeItemData_getMinimumDuration(Instance); }
            set
            {
                // Stored as given, with no managed-side check against the item's other durations.
                moviestudio_CThemeItemData_setMinimumDuration(Instance, value);
                firePropertyChanged("MinimumDuration");
            }
        }
    }
}
