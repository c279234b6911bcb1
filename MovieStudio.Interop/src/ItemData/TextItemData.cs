/*
 * Wraps a native text item: the text, its target rectangle and content alignment, and its font
 * family, styles, size, color and display effect. Each property forwards to the native library on
 * every access, and struct values are copied in and out through ref parameters. Every setter
 * writes to the native object first and then raises a change notification named after its
 * property. The suggested maximum duration is overridden with a fixed value.
 */
using Peru;
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace MovieStudio.Interop.ItemData
{

    public class TextItemData : ReferenceItemData
    {
        /// <summary>
        /// Power-of-two flags that combine bitwise, for example Bold | Italic = 3 and Bold | Italic
        /// | Underline = 7.
        /// </summary>
        private enum FontStyle
        {
            Bold = 1,
            Italic = 2,
            Underline = 4
        }

        /// <summary>
        /// Values run from 0 to 3 in sequence, unlike the power-of-two FontStyle values, and they
        /// cross the native boundary as the enum's underlying int.
        /// </summary>
        public enum FontEffect
        {
            None = 0,
            FadeInOut = 1,
            Glow = 2,
            boxed = 3
        }

        #region dll imports
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CTextItemData_setText(IntPtr instance, [MarshalAs(UnmanagedType.LPWStr)] string sText);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CTextItemData_getText(IntPtr instance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CTextItemData_setTargetRect(IntPtr pInstance, ref MovieStudioRect rect);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CTextItemData_getTargetRect(IntPtr pInstance, ref MovieStudioRect rect);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CTextItemData_setContentAlign(IntPtr pInstance, ref MovieStudioAlign rect);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CTextItemData_getContentAlign(IntPtr pInstance, ref MovieStudioAlign rect);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CTextItemData_setFontFamily(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string sFontFamily);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CTextItemData_getFontFamily(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CTextItemData_setFontColor(IntPtr pInstance, ref MovieStudioColor rect);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CTextItemData_getFontColor(IntPtr pInstance, ref MovieStudioColor rect);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CTextItemData_setFontStyles(IntPtr pInstance, int nFontStyles);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_CTextItemData_getFontStyles(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CTextItemData_setFontSize(IntPtr pInstance, int nFontSize);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_CTextItemData_getFontSize(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern FontEffect moviestudio_CTextItemData_getEffect(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CTextItemData_setEffect(IntPtr pInstance, FontEffect effect);

        #endregion

        public TextItemData()
            : base(IntPtr.Zero)
        {
            // Creates a new native text object by class name; the IntPtr overload wraps an
            // existing one instead.
            instance = createNativeClass("CTextItemData");
        }

        public TextItemData(IntPtr _instance)
            : base(_instance)
        {
        }

        public string Text
        {
            get { return Peru.String.getString(moviestudio_CTextItemData_getText(Instance)); }
            set
            {
                // The notification follows the native write, so a handler that reads Text back
                // goes to the native object after it has been updated.
                moviestudio_CTextItemData_setText(Instance, value);
                firePropertyChanged("Text");
            }
        }

        public MovieStudioRect TargetRect
        {
            get
            {
                // The native call fills a default rect through ref and the caller gets a detached
                // copy, so changing its fields has no effect on the item until the copy is
                // assigned back through the setter.
                MovieStudioRect rect = new MovieStudioRect();
                moviestudio_CTextItemData_getTargetRect(Instance, ref rect);
                return rect;
            }
            set
            {
                // ref passes the address of the setter's local copy, not the caller's struct.
                moviestudio_CTextItemData_setTargetRect(Instance, ref value);
                firePropertyChanged("TargetRect");
            }
        }

        public MovieStudioAlign ContentAlign
        {
            get
            {
                // Same fill-by-ref pattern as TargetRect: change a copy, then assign it back to
                // apply it.
                MovieStudioAlign align = new MovieStudioAlign();
                moviestudio_CTextItemData_getContentAlign(Instance, ref align);
                return align;
            }
            set
            {
                moviestudio_CTextItemData_setContentAlign(Instance, ref value);
                firePropertyChanged("ContentAlign");
            }
        }

        public string FontFamily
        {
            get { return Peru.String.getString(moviestudio_CTextItemData_getFontFamily(Instance)); }
            set
            {
                moviestudio_CTextItemData_setFontFamily(Instance, value);
                firePropertyChanged("FontFamily");
            }
        }

        public int FontStyles
        {
            // Returned and stored as a raw int with no managed-side check, so any combination or
            // out-of-range value passes straight through.
            get { return moviestudio_CTextItemData_getFontStyles(Instance); }
            set
            {
                moviestudio_CTextItemData_setFontStyles(Instance, value);
                firePropertyChanged("FontStyles");
            }
        }

        public int FontSize
        {
            get { return moviestudio_CTextItemData_getFontSize(Instance); }
            set
            {
                // Any int is forwarded as is; zero or negative sizes are not rejected here.
                moviestudio_CTextItemData_setFontSize(Instance, value);
                firePropertyChanged("FontSize");
            }
        }

        public MovieStudioColor FontColor
        {
            get
            {
                // Filled by the native call through ref, like TargetRect, and returned as a
                // detached copy.
                MovieStudioColor col = new MovieStudioColor();
                moviestudio_CTextItemData_getFontColor(Instance, ref col);
                return col;
            }
            set
            {
                moviestudio_CTextItemData_setFontColor(Instance, ref value);
                firePropertyChanged("FontColor");
            }
        }

        public FontEffect Effect { 
            get {
                // The native int is taken directly as a FontEffect, so a value outside 0 to 3
                // comes back as an undefined enum value rather than an error.
                return moviestudio_CTextItemData_getEffect(Instance);
            }
            set
            {
                moviestudio_CTextItemData_setEffect(Instance, value);
                firePropertyChanged("Effect");
            }
        }

        public override double GetSuggestedMaximumAllowedDuration() {
            // A fixed constant that does not depend on the text or its length;
            // ThemeItemDataSubtitle returns the same figure.
            return 40000;
        }
    }
}
