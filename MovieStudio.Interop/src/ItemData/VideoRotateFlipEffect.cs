/*
 * Exposes a native rotate-and-flip video effect as a managed object with a rotation in radians and
 * two flip flags. One constructor wraps an existing native pointer, and the other creates a fresh
 * native object by its class name. Every getter reads the native object directly. Every setter
 * writes to it and then raises PropertyChanged with the property's name.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData
{
    public class VideoRotateFlipEffect : VideoEffect
    {
        #region DllImport
        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern double moviestudio_CVideoRotateFlipEffect_getRotationRadians(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern void moviestudio_CVideoRotateFlipEffect_setRotationRadians(IntPtr pInstance, double fValue);

        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_CVideoRotateFlipEffect_isFlipVertical(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern void moviestudio_CVideoRotateFlipEffect_setFlipVertical(IntPtr pInstance, Constants.MovieStudioBool bValue);

        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_CVideoRotateFlipEffect_isFlipHorizontal(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern void moviestudio_CVideoRotateFlipEffect_setFlipHorizontal(IntPtr pInstance, Constants.MovieStudioBool bValue);
        #endregion

        /// <summary>
        /// Public constructor taking only an IntPtr. XmlSerializable.Clone and
        /// createObjectFromClassname reach it through Activator.CreateInstance, which looks for a
        /// public constructor with that signature.
        /// </summary>
        public VideoRotateFlipEffect(IntPtr _instance) : base(_instance) { }

        /// <summary>
        /// The base receives a zero pointer first, and instance is replaced right after.
        /// createNativeClass throws when creation fails, so a constructed object never keeps the
        /// zero pointer.
        /// </summary>
        public VideoRotateFlipEffect() : base(IntPtr.Zero)
        {
            instance = XmlSerializable.createNativeClass("CVideoRotateFlipEffect");
        }

        public double RotationRadians
        {
            get
            {
                return moviestudio_CVideoRotateFlipEffect_getRotationRadians(Instance);
            }
            set
            {
                // The value goes to native code unchanged, with no range check or normalization.
                // The event fires after the write even if the value did not change.
                moviestudio_CVideoRotateFlipEffect_setRotationRadians(Instance, value);
                firePropertyChanged("RotationRadians");
            }
        }

        public bool IsFlipVertical
        {
            get
            {
                // Converter maps the native boolean type to bool here, and the setter maps it
                // back.
                return Constants.Converter.Convert(moviestudio_CVideoRotateFlipEffect_isFlipVertical(Instance));
            }
            set
            {
                moviestudio_CVideoRotateFlipEffect_setFlipVertical(Instance, Constants.Converter.Convert(value));
                firePropertyChanged("IsFlipVertical");
            }
        }

        public bool IsFlipHorizontal
        {
            get
            {
                return Constants.Converter.Convert(moviestudio_CVideoRotateFlipEffect_isFlipHorizontal(Instance));
            }
            set
            {
                moviestudio_CVideoRotateFlipEffect_setFlipHorizontal(Instance, Constants.Converter.Convert(value));
                firePropertyChanged("IsFlipHorizontal");
            }
        }
    }
}
