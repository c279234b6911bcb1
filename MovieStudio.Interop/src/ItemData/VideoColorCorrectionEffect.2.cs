/*
 * Wraps a native CVideoColorCorrectionEffect that holds five doubles: brightness, contrast,
 * saturation, sharpness and gamma. On get, each property reads straight from native code. On set,
 * it writes through the matching export and then raises a change notification named after the
 * property. SetValues assigns all five through those same setters, so the native object and its
 * listeners see five separate updates rather than one.
 */
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData {
    public class VideoColorCorrectionEffect : VideoEffect {

        public VideoColorCorrectionEffect(IntPtr _instance) : base(_instance) {
        }
        /// <summary>
        /// The base is built with a zero handle, which is then replaced by a native
        /// CVideoColorCorrectionEffect created by class name.
        /// </summary>
        public VideoColorCorrectionEffect() : base(IntPtr.Zero) {
            instance = createNativeClass("CVideoColorCorrectionEffect");
        }

        /// <summary>
        /// Assigns in the order brightness, contrast, saturation, sharpness, gamma, so listeners
        /// get five notifications in that order; a handler that reads Gamma during the Brightness
        /// notification still sees the old gamma.
        /// </summary>
        public void SetValues(Double brightness, Double contrast, Double saturation, Double sharpness, Double gamma) {
            Brightness = brightness;
            Contrast = contrast;
            Saturation = saturation;
            Sharpness = sharpness;
            Gamma = gamma;
        }

        [DllImport("moviestudio_shared.dll")]
        static extern double moviestudio_CVideoColorCorrectionEffect_getBrightness(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CVideoColorCorrectionEffect_setBrightness(IntPtr pInstance, double fValue);
        /// <summary>
        /// No range is checked here; any double, including NaN or a negative value, is passed to
        /// native code unchanged.
        /// </summary>
        public Double Brightness {
            get {
                // Not cached; each read is a native call, so reading inside a loop costs one
                // interop call per access.
                return moviestudio_CVideoColorCorrectionEffect_getBrightness(Instance);
            }
            set {
                moviestudio_CVideoColorCorrectionEffect_setBrightness(Instance, value);
                firePropertyChanged("Brightness");
            }
        }

        [DllImport("moviestudio_shared.dll")]
        static extern double moviestudio_CVideoColorCorrectionEffect_getContrast(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CVideoColorCorrectionEffect_setContrast(IntPtr pInstance, double fValue);
        public Double Contrast {
            get {
                return moviestudio_CVideoColorCorrectionEffect_getContrast(Instance);
            }
            set {
                moviestudio_CVideoColorCorrectionEffect_setContrast(Instance, value);
                firePropertyChanged("Contrast");
            }
        }


        [DllImport("moviestudio_shared.dll")]
        static extern double moviestudio_CVideoColorCorrectionEffect_getGamma(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CVideoColorCorrectionEffect_setGamma(IntPtr pInstance, double fValue);
        public Double Gamma {
            get {
                return moviestudio_CVideoColorCorrectionEffect_getGamma(Instance);
            }
            set {
                moviestudio_CVideoColorCorrectionEffect_setGamma(Instance, value);
                firePropertyChanged("Gamma");
            }
        }
        [DllImport("moviestudio_shared.dll")]
        static extern double moviestudio_CVideoColorCorrectionEffect_getSaturation(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CVideoColorCorrectionEffect_setSaturation(IntPtr pInstance, double fValue);
        public Double Saturation {
            get {
                return moviestudio_CVideoColorCorrectionEffect_getSaturation(Instance);
            }
            set {
                moviestudio_CVideoColorCorrectionEffect_setSaturation(instance, value);
                firePropertyChanged("Saturation");
            }
        }

        [DllImport("moviestudio_shared.dll")]
        static extern double moviestudio_CVideoColorCorrectionEffect_getSharpness(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CVideoColorCorrectionEffect_setSharpness(IntPtr pInstance, double fValue);
        public Double Sharpness {
            get {
                return moviestudio_CVideoColorCorrectionEffect_getSharpness(Instance);
            }
            set {
                moviestudio_CVideoColorCorrectionEffect_setSharpness(Instance, value);
                firePropertyChanged("Sharpness");
            }
        }
    }

    
}
