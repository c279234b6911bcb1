/*
 * Wraps a native CVideoItemData describing a video clip: its source URI and length, where playback
 * starts within the source, a forced pixel aspect ratio, and a list of audio effects. Most
 * properties pass straight through to moviestudio_shared.dll. The end time within the source is
 * cached in m_fVideoEndTime as start time plus Duration. That cache is refreshed when the start
 * time is set, when the base recalculates its end time through UpdateEndTime, and lazily on first
 * read. Init gives the native item its URI and source duration, and also sets Duration to the full
 * source length.
 */
using System;
using System.Runtime.InteropServices;
namespace MovieStudio.Interop.ItemData {
    public class VideoItemData : ImageEffectItemData {
        /// <summary>
        /// -1 marks the end time as not yet computed; VideoEndTime computes it on the first read
        /// while this stays negative.
        /// </summary>
        private Double m_fVideoEndTime = -1;
        
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CVideoItemData_Init(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string pURI, double fVideoSourceDuration);
        [DllImport("moviestudio_shared.dll")]
        static extern IntPtr moviestudio_CVideoItemData_getURI(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern double moviestudio_CVideoItemData_getVideoSourceDuration(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern double moviestudio_CVideoItemData_getVideoStartTime(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CVideoItemData_setVideoStartTime(IntPtr pInstance, double fVideoStartTime);

        [DllImport("moviestudio_shared.dll")]
        static extern int moviestudio_CVideoItemData_getForcedPixelAspectNum(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CVideoItemData_setForcedPixelAspectNum(IntPtr pInstance, int nForcedPixelAspectNum);
        [DllImport("moviestudio_shared.dll")]
        static extern int moviestudio_CVideoItemData_getForcedPixelAspectDen(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CVideoItemData_setForcedPixelAspectDen(IntPtr pInstance, int nForcedPixelAspectNum);

        [DllImport("moviestudio_shared.dll")]
        static extern int moviestudio_CVideoItemData_getAudioEffectCount(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern IntPtr moviestudio_CVideoItemData_getAudioEffect(IntPtr pInstance, int i);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CVideoItemData_addAudioEffect(IntPtr pInstance, IntPtr pEffect);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CVideoItemData_removeAudioEffect(IntPtr pInstance, int i);

        public VideoItemData() : base(IntPtr.Zero) {
            instance = createNativeClass("CVideoItemData");
        }

        public VideoItemData(IntPtr _instance) : base(_instance) {
        }

        /// <summary>
        /// The native Init runs before the notifications, so listeners reading URI or
        /// VideoSourceDuration see the new values. Duration is then set to the whole source length;
        /// a 42.0 source gives Duration 42.0.
        /// </summary>
        public void Init(Peru.Uri URI, double VideoSourceDuration) {
            moviestudio_CVideoItemData_Init(Instance, URI.ToString(), VideoSourceDuration);
            firePropertyChanged("URI");
            firePropertyChanged("VideoSourceDuration");

            Duration = VideoSourceDuration;
        }

        /// <summary>
        /// Read-only here; the URI is set only through Init.
        /// </summary>
        public Peru.Uri URI {
            get {
                return new Peru.Uri(Peru.String.getString(moviestudio_CVideoItemData_getURI(Instance)));
            }
        }

        public double VideoSourceDuration {
            get {
                return moviestudio_CVideoItemData_getVideoSourceDuration(Instance);
            }
        }

        public double VideoStartTime {
            get {
                return moviestudio_CVideoItemData_getVideoStartTime(Instance);
            }
            set {
                // The native write must come before UpdateVideoEndTime, which reads the start time
                // back from native code rather than using value.
                moviestudio_CVideoItemData_setVideoStartTime(Instance, value);
                firePropertyChanged("VideoStartTime");

                UpdateVideoEndTime();
            }
        }
        public double VideoEndTime {
            get {
                // Recomputation happens only while the cached value is negative. Once a
                // non-negative end time is cached, it is returned until a start-time change or
                // UpdateEndTime refreshes it.
                if (m_fVideoEndTime < 0)
                    UpdateVideoEndTime();

                return m_fVideoEndTime;
            }
        }

        /// <summary>
        /// Runs the base end-time update first, then refreshes the cached video end time so it
        /// follows any change the base made.
        /// </summary>
        protected override void UpdateEndTime() {
            base.UpdateEndTime();
            UpdateVideoEndTime();
        }

        void UpdateVideoEndTime() {
            // End time in the source is the start time plus Duration; a start of 2.5 and a
            // Duration of 10 give 12.5.
            m_fVideoEndTime = moviestudio_CVideoItemData_getVideoStartTime(Instance) + Duration;
            firePropertyChanged("VideoEndTime");
        }



        /// <summary>
        /// Numerator and denominator are separate native values, set independently and each with
        /// its own notification; nothing here rejects a zero denominator.
        /// </summary>
        public int ForcedPixelAspectNum {
            get {
                return moviestudio_CVideoItemData_getForcedPixelAspectNum(Instance);
            }
            set {
                moviestudio_CVideoItemData_setForcedPixelAspectNum(Instance, value);
                firePropertyChanged("ForcedPixelAspectNum");
            }
        }
        public int ForcedPixelAspectDen {
            get {
                return moviestudio_CVideoItemData_getForcedPixelAspectDen(Instance);
            }
            set {
                moviestudio_CVideoItemData_setForcedPixelAspectDen(Instance, value);
                firePropertyChanged("ForcedPixelAspectDen");
            }
        }

        public int AudioEffectCount {
            get {
                return moviestudio_CVideoItemData_getAudioEffectCount(Instance);
            }
        }

        /// <summary>
        /// The native pointer is wrapped by createObjectFromClassname and cast to AudioEffect, so
        /// the cast throws InvalidCastException if the created object is not an AudioEffect.
        /// </summary>
        public AudioEffect GetAudioEffect(int i) {
            IntPtr instance = moviestudio_CVideoItemData_getAudioEffect(Instance, i);
            return (AudioEffect)XmlSerializable.createObjectFromClassname(instance);
        }
        /// <summary>
        /// Only the effect's native handle is passed on; a null effect throws
        /// NullReferenceException before any native call.
        /// </summary>
        public void AddAudioEffect(AudioEffect effect) {
            moviestudio_CVideoItemData_addAudioEffect(Instance, effect.Instance);
        }
        /// <summary>
        /// The index goes to native code without a managed bounds check.
        /// </summary>
        public void RemoveAudioEffect(int i) {
            moviestudio_CVideoItemData_removeAudioEffect(Instance, i);
        }


        public override bool MaxDurationCanBeOverwritten() {
            return true;
        }
        /// <summary>
        /// The suggestion is the source length read from native code, so it follows whatever
        /// duration was given to Init.
        /// </summary>
        public override double GetSuggestedMaximumAllowedDuration() {
            return VideoSourceDuration;
        }
    }
}
