/*
 * Wraps a native colour-correction video effect that has four double settings: brightness,
 * contrast, gamma and saturation. Each property reads its value directly from the native object.
 * Each setter writes the value back and then raises a property-change notification, with no
 * managed copy and no range check. SetValues applies all four in one call, which still raises four
 * separate notifications.
 */
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData {
	public class VideoColorCorrectionEffect : VideoEffect {
		public VideoColorCorrectionEffect(IntPtr _instance) : base(_instance) {
		}

		/// <summary>
		/// Starts with a zero handle in the base, then creates the native
		/// "CVideoColorCorrectionEffect" object by name and stores its handle.
		/// </summary>
		public VideoColorCorrectionEffect() : base(System.IntPtr.Zero) {
			instance = createNativeClass("CVideoColorCorrectionEffect");
		}

		/// <summary>
		/// Doubles are passed and returned by value, so no marshalling conversion is involved.
		/// </summary>
		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoColorCorrectionEffect_getBrightness", CallingConvention=CallingConvention.StdCall)]
		private static extern double moviestudio_CVideoColorCorrectionEffect_getBrightness(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoColorCorrectionEffect_setBrightness", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CVideoColorCorrectionEffect_setBrightness(IntPtr pInstance, double fValue);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoColorCorrectionEffect_getContrast", CallingConvention=CallingConvention.StdCall)]
		private static extern double moviestudio_CVideoColorCorrectionEffect_getContrast(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoColorCorrectionEffect_setContrast", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CVideoColorCorrectionEffect_setContrast(IntPtr pInstance, double fValue);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoColorCorrectionEffect_getGamma", CallingConvention=CallingConvention.StdCall)]
		private static extern double moviestudio_CVideoColorCorrectionEffect_getGamma(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoColorCorrectionEffect_setGamma", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CVideoColorCorrectionEffect_setGamma(IntPtr pInstance, double fValue);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoColorCorrectionEffect_getSaturation", CallingConvention=CallingConvention.StdCall)]
		private static extern double moviestudio_CVideoColorCorrectionEffect_getSaturation(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", EntryPoint="moviestudio_CVideoColorCorrectionEffect_setSaturation", CallingConvention=CallingConvention.StdCall)]
		private static extern void moviestudio_CVideoColorCorrectionEffect_setSaturation(IntPtr pInstance, double fValue);

		/// <summary>
		/// Assigns through the properties in brightness, contrast, saturation, gamma order, so each
		/// native setter runs and listeners get one notification per value in that order.
		/// </summary>
		public void SetValues(double brightness, double contrast, double saturation, double gamma) {
			Brightness = brightness;
			Contrast = contrast;
			Saturation = saturation;
			Gamma = gamma;
		}

		public double Brightness {
			get {
				// Read from native state on every access; the wrapper holds no copy.
				return moviestudio_CVideoColorCorrectionEffect_getBrightness(Instance);
			}
			set {
				// The value is forwarded unchanged, with no range check on the managed side.
				moviestudio_CVideoColorCorrectionEffect_setBrightness(Instance, value);
				firePropertyChanged("Brightness");
			}
		}

		public double Contrast {
			get {
				return moviestudio_CVideoColorCorrectionEffect_getContrast(Instance);
			}
			set {
				moviestudio_CVideoColorCorrectionEffect_setContrast(Instance, value);
				firePropertyChanged("Contrast");
			}
		}

		public double Saturation {
			get {
				return moviestudio_CVideoColorCorrectionEffect_getSaturation(Instance);
			}
			set {
				moviestudio_CVideoColorCorrectionEffect_setSaturation(instance, value);
				firePropertyChanged("Saturation");
			}
		}

		public double Gamma {
			get {
				return moviestudio_CVideoColorCorrectionEffect_getGamma(Instance);
			}
			set {
				moviestudio_CVideoColorCorrectionEffect_setGamma(Instance, value);
				firePropertyChanged("Gamma");
			}
		}
	}
}
