/*
 * Wraps a native equalizer effect, exposing a preset selection, per-band gain values and a lookup
 * that matches ten band values to a preset. Every accessor passes the stored native pointer to an
 * exported function. The writes raise a property change named Preset afterwards. The preset
 * crosses the boundary as a plain int, so the enum numbering has to match the native side.
 */
using System;
using System.Runtime.InteropServices;
namespace MovieStudio.Interop.ItemData
{
    public class AudioEqualizerEffect : AudioEffect
    {
        /// <summary>
        /// Numbering is implicit after preset_linear = 0: preset_increasebass is 1 and so on up to
        /// preset_voice at 18, so inserting or reordering members shifts every later value sent to
        /// native code.
        /// </summary>
        public enum PresetEnum
        {
            preset_custom = -1,
            preset_linear = 0,

            // basic
            preset_increasebass,
            preset_decreasebass,
            preset_increaseheights,
            preset_decreaseheights,
            preset_loudness,

            // specific
            preset_acoustic,
            preset_dance,
            preset_electronic,
            preset_singing,
            preset_hall,
            preset_hiphop,
            preset_jazz,
            preset_classic,
            preset_latin,
            preset_pop,
            preset_rnb,
            preset_rock,
            preset_voice
        };

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_CAudioEqualizerEffect_getPreset(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CAudioEqualizerEffect_setPreset(IntPtr pInstance, int nPreset);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CAudioEqualizerEffect_setDB(IntPtr pInstance, int nIndex, double fValue);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_CAudioEqualizerEffect_getDB(IntPtr pInstance, int nIndex);

        /// <summary>
        /// Returns the enum directly, marshalled as its underlying int; the ten doubles are passed
        /// in the order listed.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern PresetEnum moviestudio_CAudioEqualizerEffect_fitInPresetsFilter(
            IntPtr pInstance,
            double v32,
            double v64,
            double v125,
            double v250,
            double v500,
            double v1K,
            double v2K,
            double v4K,
            double v8K,
            double v16K
        );

        /// <summary>
        /// Chains to the pointer constructor with zero, then replaces the pointer with a newly
        /// created native object of the named class.
        /// </summary>
        public AudioEqualizerEffect()
            : base(IntPtr.Zero)
        {
            instance = createNativeClass("CAudioEqualizerEffect");
        }

        public AudioEqualizerEffect(IntPtr _instance) : base(_instance)
        {
        }

        public PresetEnum Preset
        {
            get
            {
                // Any int from native code casts without error, so a value outside the declared
                // members comes back as an undeclared enum value.
                return (PresetEnum)moviestudio_CAudioEqualizerEffect_getPreset(instance);
            }
            set
            {
                moviestudio_CAudioEqualizerEffect_setPreset(instance, (int)value);
                firePropertyChanged("Preset");
            }
        }

        public int FilterCount
        {
            get
            {
                // Fixed at 10, the same as the number of band arguments GetFittingPresetsFilter
                // takes.
                return 10;
            }
        }

        public double GetDB(int nIndex)
        {
            return moviestudio_CAudioEqualizerEffect_getDB(instance, nIndex);
        }

        public void SetDB(int nIndex, double fValue)
        {
            // The index goes straight to native code with no range check here; the notification
            // raised afterwards is named Preset.
            moviestudio_CAudioEqualizerEffect_setDB(instance, nIndex, fValue);
            firePropertyChanged("Preset");
        }

        public PresetEnum GetFittingPresetsFilter(double v32, double v64, double v125, double v250, double v500, double v1K, double v2K, double v4K, double v8K, double v16K)
        {
            PresetEnum retVal = moviestudio_CAudioEqualizerEffect_fitInPresetsFilter(
                instance, 
                v32,
                v64,
                v125,
                v250,
                v500,
                v1K,
                v2K,
                v4K, 
                v8K,
                v16K
            );
            // Raises the Preset notification after the lookup and before returning the matched
            // value.
            firePropertyChanged("Preset");
            return retVal;
        }
    };
}
