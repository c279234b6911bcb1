/*
 * Wraps a native fade effect with four numeric settings: starting volume, ending volume, start
 * time and duration. Each getter reads the value from native code on every access and keeps no
 * managed copy. Each setter writes the value through and then raises a property change with the
 * same name as the property. Units and ranges are whatever the native object uses; nothing is
 * checked here.
 */
using System;
using System.Runtime.InteropServices;
namespace MovieStudio.Interop.ItemData
{
    public class AudioFadeEffect : AudioEffect
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_CAudioFadeEffect_getFromVolume(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CAudioFadeEffect_setFromVolume(IntPtr pInstance, double fFromVolume);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_CAudioFadeEffect_getToVolume(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CAudioFadeEffect_setToVolume(IntPtr pInstance, double fToVolume);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_CAudioFadeEffect_getStartTime(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CAudioFadeEffect_setStartTime(IntPtr pInstance, double fStartTime);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_CAudioFadeEffect_getDuration(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CAudioFadeEffect_setDuration(IntPtr pInstance, double fStartTime);

        /// <summary>
        /// Passes a zero pointer up first, then stores the pointer of a newly created native
        /// CAudioFadeEffect.
        /// </summary>
        public AudioFadeEffect()
            : base(IntPtr.Zero)
        {
            instance = createNativeClass("CAudioFadeEffect");
        }

        /// <summary>
        /// Wraps an existing native pointer without creating a new native object.
        /// </summary>
        public AudioFadeEffect(IntPtr _instance) : base(_instance)
        {
        }

        public double FromVolume
        {
            get
            {
                return moviestudio_CAudioFadeEffect_getFromVolume(instance);
            }
            set
            {
                // The write happens before the notification, so listeners that read FromVolume get
                // the new value.
                moviestudio_CAudioFadeEffect_setFromVolume(instance, value);
                firePropertyChanged("FromVolume");
            }
        }

        public double ToVolume
        {
            get
            {
                return moviestudio_CAudioFadeEffect_getToVolume(instance);
            }
            set
            {
                moviestudio_CAudioFadeEffect_setToVolume(instance, value);
                firePropertyChanged("ToVolume");
            }
        }

        public double StartTime
        {
            get
            {
                // Read fresh from native code, so changes made on the native side show up here
                // without any event.
                return moviestudio_CAudioFadeEffect_getStartTime(instance);
            }
            set
            {
                moviestudio_CAudioFadeEffect_setStartTime(instance, value);
                firePropertyChanged("StartTime");
            }
        }

        public double Duration
        {
            get
            {
                return moviestudio_CAudioFadeEffect_getDuration(instance);
            }
            set
            {
                // Same pattern as the other setters: native write first, then a Duration
                // notification.
                moviestudio_CAudioFadeEffect_setDuration(instance, value);
                firePropertyChanged("Duration");
            }
        }
    };
}
