/*
 * Wraps a native speed effect whose single setting, the speed factor, is read from and written to
 * native code on each access. A SpeedFactor change is raised after each write.
 */
using System;
using System.Runtime.InteropServices;
namespace MovieStudio.Interop.ItemData
{
    public class AudioSpeedEffect : AudioEffect
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_CAudioSpeedEffect_getSpeedFactor(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CAudioSpeedEffect_setSpeedFactor(IntPtr pInstance, double fValue);

        /// <summary>
        /// The base gets a zero pointer; the real one comes from creating a native
        /// CAudioSpeedEffect.
        /// </summary>
        public AudioSpeedEffect()
            : base(IntPtr.Zero)
        {
            instance = createNativeClass("CAudioSpeedEffect");
        }

        public AudioSpeedEffect(IntPtr _instance) : base(_instance)
        {
        }

        public double SpeedFactor
        {
            get
            {
                return moviestudio_CAudioSpeedEffect_getSpeedFactor(instance);
            }
            set
            {
                moviestudio_CAudioSpeedEffect_setSpeedFactor(instance, value);
                firePropertyChanged("SpeedFactor");
            }
        }
    };
}
