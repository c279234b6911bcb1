/*
 * Wraps a native speed video effect with one double, SpeedFactor, stored only in the native
 * object. Setting it writes through to the native object and then raises PropertyChanged.
 */
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData
{
    public class VideoSpeedEffect : VideoEffect
    {
        #region DllImport
        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern double moviestudio_CVideoSpeedEffect_getSpeedFactor(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern void moviestudio_CVideoSpeedEffect_setSpeedFactor(IntPtr pInstance, double fValue);
        #endregion

        public VideoSpeedEffect() : base(IntPtr.Zero)
        {
            instance = XmlSerializable.createNativeClass("CVideoSpeedEffect");
        }

        public VideoSpeedEffect(IntPtr _instance) : base(_instance) { }

        public double SpeedFactor
        {
            get
            {
                return moviestudio_CVideoSpeedEffect_getSpeedFactor(Instance);
            }
            set
            {
                // The factor is passed to native code unchanged; no check for zero, negative or
                // out-of-range values happens here.
                moviestudio_CVideoSpeedEffect_setSpeedFactor(Instance, value);
                firePropertyChanged("SpeedFactor");
            }
        }
    }
}
