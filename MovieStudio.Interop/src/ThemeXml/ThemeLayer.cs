/*
 * ThemeLayer wraps a native layer pointer. ThemeLayerFactory picks the wrapper type by asking the
 * native layer what it is: a text layer becomes ThemeTextLayer, a video layer becomes
 * ThemeVideoLayer, and anything else stays a plain ThemeLayer. Sound layers always become
 * ThemeSoundLayer.
 */
using System;
using System.Text;
using Peru;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ThemeXml
{
    public class ThemeLayer : BaseObject
    {
        internal ThemeLayer(IntPtr _instance)
            : base(_instance)
        {

        }

    }
    class ThemeLayerFactory
    {

        #region DLL Import
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_CThemeLayer_isTextLayer(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_CThemeLayer_isVideoLayer(IntPtr pInstance);
        #endregion
        public static ThemeLayer createThemeLayerInstance(IntPtr ptr)
        {
            // A zero pointer gives null; since null is never cached, the caller asks again on its
            // next lookup.
            if (ptr == IntPtr.Zero)
            {
                return null;
            }
            // The text check runs first, so a layer reporting both text and video becomes a
            // ThemeTextLayer.
            if (Constants.Converter.Convert(moviestudio_CThemeLayer_isTextLayer(ptr)))
            {
                return new ThemeTextLayer(ptr);
            }
            else if (Constants.Converter.Convert(moviestudio_CThemeLayer_isVideoLayer(ptr)))
            {
                return new ThemeVideoLayer(ptr);
            }
            else
            {
                return new ThemeLayer(ptr);
            }
        }



        public static ThemeSoundLayer createThemeSoundLayerInstance(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
            {
                return null;
            }
            else
            {
                return new ThemeSoundLayer(ptr);
            }
        }

    }
}
