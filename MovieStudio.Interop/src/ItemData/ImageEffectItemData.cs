/*
 * Adds an indexed list of video effects, held by the native object, to a positioning item type,
 * and gives it a fixed suggested maximum duration. The constructor is protected, so only
 * subclasses wrap pointers with it.
 */
using System;
using System.Runtime.InteropServices;
namespace MovieStudio.Interop.ItemData
{
    public class ImageEffectItemData : PositioningItemData
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_CImageEffectItemData_getEffectCount(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CImageEffectItemData_addEffect(IntPtr pInstance, IntPtr pEffect);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CImageEffectItemData_removeEffect(IntPtr pInstance, int i);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CImageEffectItemData_getEffect(IntPtr pInstance, int i);

        protected ImageEffectItemData(IntPtr _instance) : base(_instance)
        {

        }

        public int EffectCount
        {
            get
            {
                return moviestudio_CImageEffectItemData_getEffectCount(instance);
            }
        }

        public VideoEffect GetEffect(int i)
        {
            // Casts the wrapper built from the native pointer to VideoEffect; any other type makes
            // the cast throw.
            return (VideoEffect)createObjectFromClassname(moviestudio_CImageEffectItemData_getEffect(instance, i));
        }

        /// <summary>
        /// Virtual, as is RemoveEffect, so subclasses may override them; here only the effect's
        /// native pointer is passed.
        /// </summary>
        public virtual void AddEffect(VideoEffect effect)
        {
            moviestudio_CImageEffectItemData_addEffect(instance, effect.Instance);
        }

        public virtual void RemoveEffect(int i)
        {
            moviestudio_CImageEffectItemData_removeEffect(instance, i);
        }

        public override double GetSuggestedMaximumAllowedDuration()
        {
            // A constant 40000 for every instance, whatever its contents.
            return 40000;
        }
    }
}
