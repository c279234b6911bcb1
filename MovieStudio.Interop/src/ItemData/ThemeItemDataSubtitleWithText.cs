/*
 * Wraps a native subtitle theme item that carries text, font name, font size and font colour. Each
 * property's getter reads the value from the native object, and its setter writes the value back
 * and then raises a change notification. Strings go in as UTF-16 and come back as native pointers,
 * which Peru.String.getString turns into managed strings. The colour crosses the boundary as one
 * packed ARGB unsigned integer. Nothing is cached on the managed side, so every read goes to the
 * native object.
 */
using System;
using System.Runtime.InteropServices;
using Peru;

namespace MovieStudio.Interop.ItemData {
	public class ThemeItemDataSubtitleWithText : ThemeItemDataSubtitle {
		/// <summary>
		/// Adopts an existing native handle without creating a new native object.
		/// </summary>
		public ThemeItemDataSubtitleWithText(IntPtr _instance) : base(_instance) {
		}

		/// <summary>
		/// Passes IntPtr.Zero to the base, then replaces the handle with a new native object
		/// created by class name.
		/// </summary>
		public ThemeItemDataSubtitleWithText() : base(IntPtr.Zero) {
			instance = createNativeClass("CThemeItemDataSubtitleWithText");
		}

		/// <summary>
		/// Returns a pointer to native string data rather than a managed string, so the Text getter
		/// converts it.
		/// </summary>
		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CThemeItemDataSubtitleWithText_getText", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr moviestudio_CThemeItemDataSubtitleWithText_getText(IntPtr pInstance);

		/// <summary>
		/// The managed string is marshalled as a null-terminated UTF-16 string only for the
		/// duration of the call.
		/// </summary>
		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CThemeItemDataSubtitleWithText_setText", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CThemeItemDataSubtitleWithText_setText(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string sText);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CThemeItemDataSubtitleWithText_getFontName", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr moviestudio_CThemeItemDataSubtitleWithText_getFontName(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CThemeItemDataSubtitleWithText_setFontName", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CThemeItemDataSubtitleWithText_setFontName(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string sFontName);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CThemeItemDataSubtitleWithText_getFontSize", CallingConvention=CallingConvention.StdCall)]
		private static extern int moviestudio_CThemeItemDataSubtitleWithText_getFontSize(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CThemeItemDataSubtitleWithText_setFontSize", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CThemeItemDataSubtitleWithText_setFontSize(IntPtr pInstance, int nFontSize);

		/// <summary>
		/// The colour travels as a single unsigned 32-bit value in ARGB order.
		/// </summary>
		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CThemeItemDataSubtitleWithText_getFontColorARGB", CallingConvention=CallingConvention.StdCall)]
		private static extern uint moviestudio_CThemeItemDataSubtitleWithText_getFontColorARGB(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CThemeItemDataSubtitleWithText_setFontColorARGB", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CThemeItemDataSubtitleWithText_setFontColorARGB(IntPtr pInstance, uint nFontSize);

		public string Text {
			get {
				return Peru.String.getString(moviestudio_CThemeItemDataSubtitleWithText_getText(Instance));
			}
			set {
				moviestudio_CThemeItemDataSubtitleWithText_setText(Instance, value);
				// The notification is raised only after the native write, so a handler that reads
				// Text already sees the new value.
				firePropertyChanged("Text");
			}
		}

		public string FontName {
			get {
				return Peru.String.getString(moviestudio_CThemeItemDataSubtitleWithText_getFontName(Instance));
			}
			set {
				moviestudio_CThemeItemDataSubtitleWithText_setFontName(Instance, value);
				firePropertyChanged("FontName");
			}
		}

		public int FontSize {
			get {
				return moviestudio_CThemeItemDataSubtitleWithText_getFontSize(Instance);
			}
			set {
				moviestudio_CThemeItemDataSubtitleWithText_setFontSize(Instance, value);
				firePropertyChanged("FontSize");
			}
		}

		public System.Windows.Media.Color FontColor {
			get {
				// Constants.Converter unpacks the ARGB integer into a WPF Color, and the setter
				// packs it back the same way before the native write.
				return Constants.Converter.ConvertFromARGB(moviestudio_CThemeItemDataSubtitleWithText_getFontColorARGB(Instance));
			}
			set {
				moviestudio_CThemeItemDataSubtitleWithText_setFontColorARGB(Instance, Constants.Converter.ConvertToARGB(value));
				firePropertyChanged("FontColor");
			}
		}
	}

}
