/*
 * Wraps two native subtitle theme items: a plain subtitle, and a subtitle that also carries text
 * and font settings. Both override the base duration rules, allowing the maximum duration to be
 * overwritten and suggesting a fixed ceiling. The text variant reads and writes each setting
 * straight through moviestudio_shared.dll and raises a change notification after each native
 * write. It also converts the font color between the platform Color type and a native unsigned
 * integer.
 */
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData {
    public class ThemeItemDataSubtitle : ThemeItemData {
        public ThemeItemDataSubtitle(IntPtr _instance) : base(_instance) {
        }
        /// <summary>
        /// The base gets a zero handle first, and the handle is then replaced by a newly created
        /// native CThemeItemDataSubtitle.
        /// </summary>
        public ThemeItemDataSubtitle() : base(IntPtr.Zero) {
            instance = createNativeClass("CThemeItemDataSubtitle");
        }

        /// <summary>
        /// Always true for this type, whatever the native state.
        /// </summary>
        public override bool MaxDurationCanBeOverwritten() {
            return true;
        }
        public override double GetSuggestedMaximumAllowedDuration() {
            // 3600 * 10 evaluates to 36000, a constant that does not depend on the item's content
            // or text.
            return 3600 * 10;
        }
    }
    public class ThemeItemDataSubtitleWithText : ThemeItemDataSubtitle {

        public ThemeItemDataSubtitleWithText(IntPtr _instance) : base(_instance) {
        }
        /// <summary>
        /// Chains to the parent's IntPtr constructor, not its parameterless one, so only one native
        /// object is created, a CThemeItemDataSubtitleWithText, and no CThemeItemDataSubtitle is
        /// made first.
        /// </summary>
        public ThemeItemDataSubtitleWithText() : base(IntPtr.Zero) {
            instance = createNativeClass("CThemeItemDataSubtitleWithText");
        }

        [DllImport("moviestudio_shared.dll")]
        static extern IntPtr moviestudio_CThemeItemDataSubtitleWithText_getText(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CThemeItemDataSubtitleWithText_setText(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string sText);
        public string Text {
            get {
                // Each read fetches a fresh pointer from native code; no copy of the text is kept
                // here.
                return Peru.String.getString(moviestudio_CThemeItemDataSubtitleWithText_getText(Instance));
            }
            set {
                moviestudio_CThemeItemDataSubtitleWithText_setText(Instance, value);
                firePropertyChanged("Text");
            }
        }
        
        [DllImport("moviestudio_shared.dll")]
        static extern IntPtr moviestudio_CThemeItemDataSubtitleWithText_getFontName(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CThemeItemDataSubtitleWithText_setFontName(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string sFontName);
        public string FontName {
            get {
                return Peru.String.getString(moviestudio_CThemeItemDataSubtitleWithText_getFontName(Instance));
            }
            set {
                moviestudio_CThemeItemDataSubtitleWithText_setFontName(Instance, value);
                firePropertyChanged("FontName");
            }
        }

        [DllImport("moviestudio_shared.dll")]
        static extern int moviestudio_CThemeItemDataSubtitleWithText_getFontSize(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CThemeItemDataSubtitleWithText_setFontSize(IntPtr pInstance, int nFontSize);
        public int FontSize {
            get {
                return moviestudio_CThemeItemDataSubtitleWithText_getFontSize(Instance);
            }
            set {
                moviestudio_CThemeItemDataSubtitleWithText_setFontSize(Instance, value);
                firePropertyChanged("FontSize");
            }
        }

        [DllImport("moviestudio_shared.dll")]
        static extern uint moviestudio_CThemeItemDataSubtitleWithText_getFontColor(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CThemeItemDataSubtitleWithText_setFontColor(IntPtr pInstance, uint nFontSize);
        /// <summary>
        /// The native side stores the color as a uint, and Converter.Convert handles both
        /// directions. The getter builds a new Color on each read, and the setter packs the
        /// assigned Color before the native write.
        /// </summary>
        public System.Windows.Media.Color FontColor {
            get {
                return MovieStudio.Interop.Constants.Converter.Convert(moviestudio_CThemeItemDataSubtitleWithText_getFontColor(Instance));
            }
            set {
                moviestudio_CThemeItemDataSubtitleWithText_setFontColor(Instance, MovieStudio.Interop.Constants.Converter.Convert(value));
                firePropertyChanged("FontColor");
            }
        }
    }
}
