/*
 * Wraps a native CTextItemData so managed code can read and change a text item's text, target
 * rectangle, alignment, font family, color, styles, size and effect. Every getter calls into
 * moviestudio_shared.dll against the handle in Instance. No value is cached on the managed side,
 * so each read reflects the current native state. Every setter writes through the matching native
 * export first and only then raises a change notification named after the property, so a listener
 * that reads back sees the new value. Structs travel by ref, and strings go out as UTF-16
 * (LPWStr).
 */
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData {
    public class TextItemData: ReferenceItemData {
        /// <summary>
        /// Marshaled as its underlying int, so the native side sees None as 0 and FadeInOut as 1;
        /// reordering the members would change which effect a stored number means.
        /// </summary>
        public enum FontEffect {
            None,
            FadeInOut
        }

        /// <summary>
        /// The base is built with a zero handle, and the handle is then replaced by a native
        /// CTextItemData created by class name; the IntPtr overload below wraps an existing native
        /// object without creating one.
        /// </summary>
        public TextItemData() : base(IntPtr.Zero) {
            instance = XmlSerializable.createNativeClass("CTextItemData");
        }
        public TextItemData(IntPtr _instance) : base(_instance) {
        }

        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CTextItemData_setText(IntPtr instance, [MarshalAs(UnmanagedType.LPWStr)] string sText);
        [DllImport("moviestudio_shared.dll")]
        static extern IntPtr moviestudio_CTextItemData_getText(IntPtr instance);

        public string Text {
            get {
                // The native getter returns a raw pointer, and turning it into a managed string is
                // left to Peru.String.getString.
                return Peru.String.getString(moviestudio_CTextItemData_getText(Instance));
            }
            set {
                moviestudio_CTextItemData_setText(Instance, value);
                firePropertyChanged("Text");
            }
        }


        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CTextItemData_setTargetRect(IntPtr pInstance, ref MovieStudioRect rect);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CTextItemData_getTargetRect(IntPtr pInstance, ref MovieStudioRect rect);
        public MovieStudioRect TargetRect {
            get {
                // A default struct is passed by ref for the native getter to fill. The caller gets
                // a copy, so editing the returned struct does not change the native rectangle
                // until the struct is assigned back.
                MovieStudioRect rect = new MovieStudioRect();
                moviestudio_CTextItemData_getTargetRect(Instance, ref rect);
                return rect;
            }
            set {
                // value is the setter's own copy, so passing it by ref cannot alter the caller's
                // struct even if the native side writes to it.
                moviestudio_CTextItemData_setTargetRect(Instance, ref value);
                firePropertyChanged("TargetRect");
            }
        }


        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CTextItemData_setContentAlign(IntPtr pInstance, ref MovieStudioAlign rect);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CTextItemData_getContentAlign(IntPtr pInstance, ref MovieStudioAlign rect);
        public MovieStudioAlign ContentAlign {
            get {
                MovieStudioAlign rect = new MovieStudioAlign();
                moviestudio_CTextItemData_getContentAlign(Instance, ref rect);
                return rect;
            }
            set {
                moviestudio_CTextItemData_setContentAlign(Instance, ref value);
                firePropertyChanged("ContentAlign");
            }
        }

        
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CTextItemData_setFontFamily(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string sFontFamily);
        [DllImport("moviestudio_shared.dll")]
        static extern IntPtr moviestudio_CTextItemData_getFontFamily(IntPtr pInstance);
        public string FontFamily {
            get {
                return Peru.String.getString(moviestudio_CTextItemData_getFontFamily(Instance));
            }
            set {
                moviestudio_CTextItemData_setFontFamily(Instance, value);
                firePropertyChanged("FontFamily");
            }
        }


        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CTextItemData_setFontColor(IntPtr pInstance, ref MovieStudioColor rect);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CTextItemData_getFontColor(IntPtr pInstance, ref MovieStudioColor rect);
        public MovieStudioColor FontColor {
            get {
                // Same fill-by-ref pattern as TargetRect; the returned color is a copy detached
                // from the native object.
                MovieStudioColor col = new MovieStudioColor();
                moviestudio_CTextItemData_getFontColor(Instance, ref col);
                return col;
            }
            set {
                moviestudio_CTextItemData_setFontColor(Instance, ref value);
                firePropertyChanged("FontColor");
            }
        }


        /// <summary>
        /// Values are distinct powers of two so they can be OR-ed together; Bold | Underline is 1 +
        /// 4 = 5, and each bit can still be tested on its own.
        /// </summary>
        enum FontStyle {
            Bold = 1,
            Italic = 2,
            Underline = 4
        }
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CTextItemData_setFontStyles(IntPtr pInstance, int nFontStyles);
        [DllImport("moviestudio_shared.dll")]
        static extern int moviestudio_CTextItemData_getFontStyles(IntPtr pInstance);
        /// <summary>
        /// Passed to and from native code as a plain int with no masking, so any bit pattern,
        /// including bits outside FontStyle, is stored as given.
        /// </summary>
        public int FontStyles {
            get {
                return moviestudio_CTextItemData_getFontStyles(Instance);
            }
            set {
                moviestudio_CTextItemData_setFontStyles(Instance, value);
                firePropertyChanged("FontStyles");
            }
        }


        
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CTextItemData_setFontSize(IntPtr pInstance, int nFontSize);
        [DllImport("moviestudio_shared.dll")]
        static extern int moviestudio_CTextItemData_getFontSize(IntPtr pInstance);
        /// <summary>
        /// No range check is made here; zero or negative sizes reach native code unchanged.
        /// </summary>
        public int FontSize {
            get {
                return moviestudio_CTextItemData_getFontSize(Instance);
            }
            set {
                moviestudio_CTextItemData_setFontSize(Instance, value);
                firePropertyChanged("FontSize");
            }
        }

        [DllImport("moviestudio_shared.dll")]
        static extern FontEffect moviestudio_CTextItemData_getEffect(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CTextItemData_setEffect(IntPtr pInstance, FontEffect effect);
        public FontEffect Effect {
            get {
                return moviestudio_CTextItemData_getEffect(Instance);
            }
            set {
                moviestudio_CTextItemData_setEffect(Instance, value);
                firePropertyChanged("Effect");
            }
        }
    }
}
