/*
 * Exposes a native rotate-and-flip video effect as three bindable properties. Each getter reads
 * the value from the native object on every access. Each setter writes to the native object and
 * then raises a property-change notification, so no managed copy of the values is kept.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MovieStudio.Interop.ItemData
{
    public class VideoRotateFlipEffect : VideoEffect
    {

        #region Functionality

        /// <summary>
        /// Every import takes the native object handle as its first argument. The flip imports use
        /// Constants.MovieStudioBool, which the properties convert to and from bool.
        /// </summary>
        [DllImport("moviestudio_shared.dll")]
        private static extern double moviestudio_CVideoRotateFlipEffect_getRotationRadians(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll")]
        private static extern void moviestudio_CVideoRotateFlipEffect_setRotationRadians(IntPtr pInstance, double fValue);

        [DllImport("moviestudio_shared.dll")]
        private static extern Constants.MovieStudioBool moviestudio_CVideoRotateFlipEffect_isFlipVertical(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll")]
        private static extern void moviestudio_CVideoRotateFlipEffect_setFlipVertical(IntPtr pInstance, Constants.MovieStudioBool bValue);

        [DllImport("moviestudio_shared.dll")]
        private static extern Constants.MovieStudioBool moviestudio_CVideoRotateFlipEffect_isFlipHorizontal(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll")]
        private static extern void moviestudio_CVideoRotateFlipEffect_setFlipHorizontal(IntPtr pInstance, Constants.MovieStudioBool bValue);




        public double RotationRadians
        {
            get { return moviestudio_CVideoRotateFlipEffect_getRotationRadians(Instance); }
            // The native write happens before the notification, so a handler that reads
            // RotationRadians back gets the new value. The event is raised on every set, even when
            // the value is unchanged.
            set { moviestudio_CVideoRotateFlipEffect_setRotationRadians(Instance, value); firePropertyChanged("RotationRadians"); }
        }

        public bool IsFlipVertical
        {
            get { return Constants.Converter.Convert(moviestudio_CVideoRotateFlipEffect_isFlipVertical(Instance)); }
            set { moviestudio_CVideoRotateFlipEffect_setFlipVertical(Instance, Constants.Converter.Convert(value)); firePropertyChanged("IsFlipVertical"); }
        }

        public bool IsFlipHorizontal
        {
            get { return Constants.Converter.Convert(moviestudio_CVideoRotateFlipEffect_isFlipHorizontal(Instance)); }
            set { moviestudio_CVideoRotateFlipEffect_setFlipHorizontal(Instance, Constants.Converter.Convert(value)); firePropertyChanged("IsFlipHorizontal"); }
        }

        #endregion
        #region NativeHandleClass

        /// <summary>
        /// Wraps the handle of an existing native object instead of creating a new one.
        /// </summary>
        public VideoRotateFlipEffect(IntPtr _instance)
            : base(_instance)
        {
        }

        public VideoRotateFlipEffect()
            : base(IntPtr.Zero)
        {
            // The base constructor is given IntPtr.Zero. The real handle, created from the native
            // class name, is stored in instance only after base construction has finished.
            instance = XmlSerializable.createNativeClass("CVideoRotateFlipEffect");

        }

        #endregion
    }
}
