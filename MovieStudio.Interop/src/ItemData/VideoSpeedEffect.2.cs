/*
 * Exposes a native speed video effect's speed factor as a bindable property. The property reads
 * from and writes to the native object on each access and raises a change notification after every
 * write.
 */
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData
{
    public class VideoSpeedEffect : VideoEffect
    {

        #region Functionality

        [DllImport("moviestudio_shared.dll")]
        private static extern double moviestudio_CVideoSpeedEffect_getSpeedFactor(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll")]
        private static extern void moviestudio_CVideoSpeedEffect_setSpeedFactor(IntPtr pInstance, double fValue);




        public double SpeedFactor
        {
            get { return moviestudio_CVideoSpeedEffect_getSpeedFactor(Instance); }
            set { moviestudio_CVideoSpeedEffect_setSpeedFactor(Instance, value); firePropertyChanged("SpeedFactor"); }
        }

        #endregion
        #region NativeHandleClass
        public VideoSpeedEffect()
            : base(IntPtr.Zero)
        {
            // A new native object is created by class name, and its handle is stored after the
            // base constructor was given IntPtr.Zero.
            instance = XmlSerializable.createNativeClass("CVideoSpeedEffect");

        }

        public VideoSpeedEffect(IntPtr _instance)
            : base(_instance)
        {
        }

        #endregion
    }
}
