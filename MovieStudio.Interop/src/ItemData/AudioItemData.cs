/*
 * Wraps a native audio item: its source address, source length, an offset into the source, a
 * reference id and an ordered list of audio effects. Init is the one shown way to set the source
 * address and length, and it also sets the inherited Duration to the full source length. Effects
 * live in the native list and are reached by index. Each GetEffect call builds a fresh managed
 * wrapper from the native pointer. The suggested duration limit comes from the stored source
 * length.
 */
using System;
using System.Runtime.InteropServices;
namespace MovieStudio.Interop.ItemData
{
    public class AudioItemData : ItemData, IReferenceItemData
    {
        /// <summary>
        /// The address is marshalled as a wide string built from the Uri's ToString.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CAudioItemData_Init(
            IntPtr pInstance,
            [MarshalAs(UnmanagedType.LPWStr)] string pURI,
            double fAudioSourceDuration);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_CAudioItemData_getAudioStartTime(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CAudioItemData_setAudioStartTime(IntPtr pInstance, double fValue);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_CAudioItemData_getAudioSourceDuration(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CAudioItemData_getURI(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_CAudioItemData_getEffectCount(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CAudioItemData_getEffect(IntPtr pInstance, int i);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CAudioItemData_addEffect(IntPtr pInstance, IntPtr pEffect);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CAudioItemData_removeEffect(IntPtr pInstance, int i);

        /// <summary>
        /// These come from the IReferenceItemData export set rather than the audio one, but take
        /// the same native pointer.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int64 moviestudio_IReferenceItemData_getReferenceId(IntPtr instance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_IReferenceItemData_setReferenceId(IntPtr instance, Int64 nReferenceId);

        public AudioItemData()
            : base(IntPtr.Zero)
        {
            instance = createNativeClass("CAudioItemData");
        }

        public AudioItemData(IntPtr _instance) : base(_instance)
        {
        }

        public Int64 ReferenceId
        {
            get
            {
                return moviestudio_IReferenceItemData_getReferenceId(instance);
            }
            set
            {
                moviestudio_IReferenceItemData_setReferenceId(instance, value);
                firePropertyChanged("ReferenceId");
            }
        }

        public void Init(Peru.Uri URI, double AudioSourceDuration)
        {
            // Native state is set first, so the two notifications that follow report the new
            // values.
            moviestudio_CAudioItemData_Init(instance, URI.ToString(), AudioSourceDuration);
            firePropertyChanged("URI");
            firePropertyChanged("AudioSourceDuration");
            // Starts the item's length at the whole source; for example, a source duration of 12.5
            // gives Duration 12.5.
            Duration = AudioSourceDuration;
        }

        public Peru.Uri URI
        {
            get
            {
                // Builds a new Peru.Uri from the native string on every read, so two reads give
                // separate objects.
                return new Peru.Uri(Peru.String.getString(moviestudio_CAudioItemData_getURI(instance)));
            }
        }

        public double AudioSourceDuration
        {
            get
            {
                return moviestudio_CAudioItemData_getAudioSourceDuration(instance);
            }
        }

        public int EffectCount
        {
            get
            {
                return moviestudio_CAudioItemData_getEffectCount(instance);
            }
        }

        public AudioEffect GetEffect(int i)
        {
            // The result is cast to AudioEffect, which throws if the created object is some other
            // type; a null result passes through as null.
            return (AudioEffect)createObjectFromClassname(moviestudio_CAudioItemData_getEffect(instance, i));
        }

        public void AddEffect(AudioEffect effect)
        {
            // Only the native pointer is passed, so a null effect throws before anything reaches
            // native code.
            moviestudio_CAudioItemData_addEffect(instance, effect.Instance);
        }

        public void RemoveEffect(int i)
        {
            // Removal is by index, the same indexing that GetEffect and EffectCount use.
            moviestudio_CAudioItemData_removeEffect(instance, i);
        }

        public double AudioStartTime
        {
            get
            {
                return moviestudio_CAudioItemData_getAudioStartTime(instance);
            }
            set
            {
                moviestudio_CAudioItemData_setAudioStartTime(instance, value);
                firePropertyChanged("AudioStartTime");
            }
        }

        public override bool MaxDurationCanBeOverwritten()
        {
            // Always false for audio items.
            return false;
        }

        public override double GetSuggestedMaximumAllowedDuration()
        {
            // The suggested cap is the stored source length, so it follows whatever Init set.
            return AudioSourceDuration;
        }
    };
}
