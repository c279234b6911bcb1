/*
 * Wraps a native volume-change effect that exposes one VolumeFactor value, read and written
 * through native calls. It also serves as the base for the normalize effect.
 */
using System;
using System.Runtime.InteropServices;
namespace MovieStudio.Interop.ItemData
{
    public class AudioVolumeChangeEffect : AudioEffect
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CAudioVolumeChangeEffect_setVolumeFactor(IntPtr pInstance, double fValue);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_CAudioVolumeChangeEffect_getVolumeFactor(IntPtr pInstance);

        /// <summary>
        /// The native object is created only in this parameterless form; subclasses that chain to
        /// the pointer form skip it and create their own.
        /// </summary>
        public AudioVolumeChangeEffect()
            : base(IntPtr.Zero)
        {
            instance = createNativeClass("CAudioVolumeChangeEffect");
        }

        public AudioVolumeChangeEffect(IntPtr _instance) : base(_instance)
        {
        }


        public double VolumeFactor
        {
            get
            {
                return moviestudio_CAudioVolumeChangeEffect_getVolumeFactor(instance);
            }
            set
            {
                moviestudio_CAudioVolumeChangeEffect_setVolumeFactor(instance, value);
                firePropertyChanged("VolumeFactor");
            }
        }
    };
}
