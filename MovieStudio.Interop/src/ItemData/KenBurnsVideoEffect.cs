/*
 * Wraps a native Ken Burns video effect object in moviestudio_shared.dll and exposes its start and
 * end rectangles, background color and shadow flag as properties. Each getter fills a fresh value
 * through a ref call and returns it. Each setter hands the value to native code and then raises a
 * change notification named after the property. An instance either wraps an existing native
 * pointer or creates a new native object.
 */
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData
{
    /// <summary>
    /// Pan and zoom over a picture from StartRect to EndRect, with an optional background and shadow.
    /// </summary>
    public class KenBurnsVideoEffect : VideoEffect
    {
        #region DllImport
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CKenBurnsVideoEffect_getStartRect(IntPtr pInstance, ref MovieStudioRect rect);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CKenBurnsVideoEffect_setStartRect(IntPtr pInstance, ref MovieStudioRect rect);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CKenBurnsVideoEffect_getEndRect(IntPtr pInstance, ref MovieStudioRect rect);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CKenBurnsVideoEffect_setEndRect(IntPtr pInstance, ref MovieStudioRect rect);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CKenBurnsVideoEffect_getBackgroundColor(IntPtr pInstance, ref MovieStudioColor color);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CKenBurnsVideoEffect_setBackgroundColor(IntPtr pInstance, ref MovieStudioColor color);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_CKenBurnsVideoEffect_isShadowEnabled(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CKenBurnsVideoEffect_setShadowEnabled(IntPtr pInstance, Constants.MovieStudioBool bValue);
        #endregion

        /// <summary>
        /// Wraps a native object that already exists; the pointer is not checked here.
        /// </summary>
        public KenBurnsVideoEffect(IntPtr _instance) : base(_instance) { }

        /// <summary>
        /// The base gets IntPtr.Zero first; the native object is created afterwards and stored in
        /// instance, so Instance only holds it once this constructor has run.
        /// </summary>
        public KenBurnsVideoEffect() : base(IntPtr.Zero)
        {
            instance = XmlSerializable.createNativeClass("CKenBurnsVideoEffect");
        }

        public MovieStudioRect StartRect
        {
            get
            {
                // A new empty rect that the native call fills in through ref; the result is the
                // native state at the moment of the read.
                MovieStudioRect rect = new MovieStudioRect();
                moviestudio_CKenBurnsVideoEffect_getStartRect(Instance, ref rect);
                return rect;
            }
            set
            {
                // The notification follows the native write, so listeners that read StartRect then
                // see the new value.
                moviestudio_CKenBurnsVideoEffect_setStartRect(Instance, ref value);
                firePropertyChanged("StartRect");
            }
        }

        public MovieStudioRect EndRect
        {
            get
            {
                MovieStudioRect rect = new MovieStudioRect();
                moviestudio_CKenBurnsVideoEffect_getEndRect(Instance, ref rect);
                return rect;
            }
            set
            {
                moviestudio_CKenBurnsVideoEffect_setEndRect(Instance, ref value);
                firePropertyChanged("EndRect");
            }
        }

        public MovieStudioColor BackgroundColor
        {
            get
            {
                MovieStudioColor color = new MovieStudioColor();
                moviestudio_CKenBurnsVideoEffect_getBackgroundColor(Instance, ref color);
                return color;
            }
            set
            {
                moviestudio_CKenBurnsVideoEffect_setBackgroundColor(Instance, ref value);
                // BackgroundColor keeps the same order: native write first, then the notification.
                firePropertyChanged("BackgroundColor");
            }
        }

        public bool ShadowEnabled
        {
            // The native bool type is turned into a C# bool in both directions by
            // Constants.Converter.
            get { return Constants.Converter.Convert(moviestudio_CKenBurnsVideoEffect_isShadowEnabled(Instance)); }
            set
            {
                moviestudio_CKenBurnsVideoEffect_setShadowEnabled(Instance, Constants.Converter.Convert(value));
                firePropertyChanged("ShadowEnabled");
            }
        }
    }
}
