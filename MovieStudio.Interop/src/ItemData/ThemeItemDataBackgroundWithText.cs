/*
 * Extends the background theme item with overlaid text and its font name, size and color, all held
 * in the native object. The color crosses the boundary as a packed uint, and Constants.Converter
 * turns it into a WPF Color, or back, on every access. Each setter writes to the native object
 * first and then raises a notification named after its property.
 */
using Peru;
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace MovieStudio.Interop.ItemData
{
    public class ThemeItemDataBackgroundWithText : ThemeItemDataBackground
    {
        #region dll imports
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeItemDataBackgroundWithText_getText(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CThemeItemDataBackgroundWithText_setText(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string sText);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeItemDataBackgroundWithText_getFontName(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CThemeItemDataBackgroundWithText_setFontName(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string sFontName);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int moviestudio_CThemeItemDataBackgroundWithText_getFontSize(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void moviestudio_CThemeItemDataBackgroundWithText_setFontSize(IntPtr pInstance, int nFontSize);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern uint moviestudio_CThemeItemDataBackgroundWithText_getFontColorARGB(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void moviestudio_CThemeItemDataBackgroundWithText_setFontColorARGB(IntPtr pInstance, uint nFontSize);

        #endregion

        public ThemeItemDataBackgroundWithText(IntPtr _instance)
            : base( _instance)
        {}

        /// <summary>
        /// Chains to the base IntPtr constructor rather than its parameterless one, so no
        /// CThemeItemDataBackground object is created; only the object named here is.
        /// </summary>
        public ThemeItemDataBackgroundWithText() : 
            base(IntPtr.Zero)
        {
            instance = createNativeClass("CThemeItemDataBackgroundWithText");
        }

        public string Text
        {
            // Read from the native object on each access and never cached.
            get { return Peru.String.getString(moviestudio_CThemeItemDataBackgroundWithText_getText(Instance)); }
            set
            {
                moviestudio_CThemeItemDataBackgroundWithText_setText(Instance, value);
                firePropertyChanged("Text");
            }
        }

        public string FontName
        {
            // Any string is accepted; the managed side does not check it against installed fonts.
            get { return Peru.String.getString(moviestudio_CThemeItemDataBackgroundWithText_getFontName(Instance)); }
            set
            {
                moviestudio_CThemeItemDataBackgroundWithText_setFontName(Instance, value);
                firePropertyChanged("FontName");
            }
        }

        public int FontSize
        {
            // Forwarded as a raw int in both directions, with no range check.
            get { return moviestudio_CThemeItemDataBackgroundWithText_getFontSize(Instance); }
            set
            {
                moviestudio_CThemeItemDataBackgroundWithText_setFontSize(Instance, value);
                firePropertyChanged("FontSize");
            }
        }

        public System.Windows.Media.Color FontColor
        {
            get 
            {
                // The native value is a packed uint that Constants.Converter turns into a WPF
                // Color, so each read returns a new struct.
                return Constants.Converter.ConvertFromARGB(moviestudio_CThemeItemDataBackgroundWithText_getFontColorARGB(Instance));
            }

            set
            {
                // The color is converted to its packed form before the native write, and the
                // notification follows, so handlers that read FontColor get the value converted
                // back.
                moviestudio_CThemeItemDataBackgroundWithText_setFontColorARGB(Instance, Constants.Converter.ConvertToARGB(value));
                firePropertyChanged("FontColor");
            }
        }

    }
}
