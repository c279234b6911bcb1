/*
 * Wraps a native sharpen video effect holding one double, Sharpness. The value is read from and
 * written to the native object directly, and each write is followed by a PropertyChanged
 * notification.
 */
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData
{
    public class VideoSharpenEffect : VideoEffect
    {
        #region DllImport
        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern double moviestudio_CVideoSharpenEffect_getSharpness(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern void moviestudio_CVideoSharpenEffect_setSharpness(IntPtr pInstance, double fValue);
        #endregion

        public VideoSharpenEffect(IntPtr _instance) : base(_instance) { }

        public VideoSharpenEffect() : base(IntPtr.Zero)
        {
            // Creates the native object by class name. createNativeClass throws on failure, so the
            // zero pointer given to the base never stays.
            instance = XmlSerializable.createNativeClass("CVideoSharpenEffect");
        }
        
        public double Sharpness
        {
            get
            {
                return moviestudio_CVideoSharpenEffect_getSharpness(Instance);
            }
            set
            {
                moviestudio_CVideoSharpenEffect_setSharpness(Instance, value);
                firePropertyChanged("Sharpness");
            }
        }
    }
}
