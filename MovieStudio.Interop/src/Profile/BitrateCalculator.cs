/*
 * Creates a native bitrate calculator from a video format, an audio format and clip timing, then
 * answers size questions against it. The native object is built in the constructor. MinSize and
 * MaxSize then read its bounds, and GetResultForSize evaluates one chosen size for a pair of
 * formats and returns a BitrateCalculatorResult.
 */
#region Imports
using System;

using System.Runtime.InteropServices;

using Peru;
#endregion
namespace MovieStudio.Interop.Profile
{
    /// <summary>
    /// .Net implementation of the BitrateCalculator class
    /// </summary>
    public class BitrateCalculator : BaseObject
    {
        #region DLL import
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern System.IntPtr moviestudio_amf2_profile_IBitrateCalculator_create(System.IntPtr pVideoFormat, System.IntPtr pAudioFormat, double fDurationSeconds, int nFrameRateNum, int nFrameRateDen, int nMaxAudioChannelCount);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_amf2_IBitrateCalculator_getMinSize(System.IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_amf2_IBitrateCalculator_getMaxSize(System.IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern System.IntPtr moviestudio_amf2_IBitrateCalculator_getResultForSize(System.IntPtr pInstance, double fSizeMB, System.IntPtr pVideoFormat, System.IntPtr pAudioFormat);
        #endregion
        #region Construction
        /// <summary>
        /// The base gets a zero pointer, and the instance field is filled afterwards from the
        /// native create call. Frame rate is passed as a fraction, for example 30000 and 1001 for
        /// about 29.97 frames per second, or 25 and 1 for 25. Both format arguments must be
        /// non-null because their Instance is read directly.
        /// </summary>
        public BitrateCalculator(VideoAspect videoFormat, Audio audioFormat, double fDurationSeconds, int nFrameRateNum, int nFrameRateDen, int nMaxAudioChannelCount)
            : base(System.IntPtr.Zero)
        {
            instance = moviestudio_amf2_profile_IBitrateCalculator_create(
                videoFormat.Instance,
                audioFormat.Instance,
                fDurationSeconds,
                nFrameRateNum,
                nFrameRateDen,
                nMaxAudioChannelCount);
        }
        #endregion

        #region Public Properties
        public double MinSize
        {
            get
            {
                return moviestudio_amf2_IBitrateCalculator_getMinSize(Instance);
            }
        }


        public double MaxSize
        {
            get
            {
                return moviestudio_amf2_IBitrateCalculator_getMaxSize(Instance);
            }
        }


        /// <summary>
        /// The native result pointer is wrapped without a zero check. The formats passed here are
        /// independent of those given to the constructor.
        /// </summary>
        public BitrateCalculatorResult GetResultForSize(double fSizeMB, VideoAspect videoFormat, Audio audioFormat)
        {
            return new BitrateCalculatorResult(moviestudio_amf2_IBitrateCalculator_getResultForSize(Instance, fSizeMB, videoFormat.Instance, audioFormat.Instance));
        }

        #endregion
    }
}
