/*
 * Text-layer wrapper created by ThemeLayerFactory when the native layer reports text. Font colour,
 * size and name are read from the native object on each access.
 */
using System;
using System.Text;
using Peru;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace MovieStudio.Interop.ThemeXml
{
    public class ThemeTextLayer : ThemeLayer
    {
        #region DLL Import
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern uint moviestudio_CThemeTextLayer_getFontColor(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_CThemeTextLayer_getFontSize(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeTextLayer_getFontName(IntPtr pInstance);
        #endregion

        internal ThemeTextLayer(IntPtr _instance)
            : base(_instance)
        {

        }

        public Color FontColor
        {
            get
            {
                // The native colour arrives as a uint and Constants.Converter turns it into a WPF
                // Color.
                return Constants.Converter.Convert(moviestudio_CThemeTextLayer_getFontColor(Instance));
            }
        }
        public int FontSize
        {
            get
            {
                return moviestudio_CThemeTextLayer_getFontSize(Instance);
            }
        }
        public string FontName
        {
            get
            {
                return Peru.String.getString( moviestudio_CThemeTextLayer_getFontName(Instance));
            }
        }
    }
}
