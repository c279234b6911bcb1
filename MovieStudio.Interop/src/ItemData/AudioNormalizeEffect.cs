/*
 * Normalize effect that reuses the volume-change wrapper's VolumeFactor.
 */
using System;
namespace MovieStudio.Interop.ItemData
{
    public class AudioNormalizeEffect : AudioVolumeChangeEffect
    {
        /// <summary>
        /// Uses the base pointer constructor, so no CAudioVolumeChangeEffect is created before this
        /// one.
        /// </summary>
        public AudioNormalizeEffect()
            : base(IntPtr.Zero)
        {
            instance = createNativeClass("CAudioNormalizeEffect");
        }

        public AudioNormalizeEffect(IntPtr _instance) : base(_instance)
        {
        }
    };
}
