/*
 * Exposes the read-only parameters of one native audio quality entry, as handed out by
 * Audio.GetAudioQuality. Each property makes a fresh native call with the wrapped pointer, so a
 * value reflects the native object at the moment it is read.
 */
#region Imports
using System;

using System.Runtime.InteropServices;

using Peru;

#endregion
namespace MovieStudio.Interop.Profile
{
    /// <summary>
    /// .Net implementation of the AudioQuality class
    /// </summary>
    public class AudioQuality : BaseObject
    {
        #region DLL import
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_amf2_IAudioQuality_getSampleRate(System.IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_amf2_IAudioQuality_getChannel(System.IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_amf2_IAudioQuality_getBytesPerSample(System.IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_amf2_IAudioQuality_getBitrate(System.IntPtr pInstance);

        #endregion
        #region Construction
        /// <summary>
        /// Audio.GetAudioQuality builds these only after checking that the pointer is not zero, and
        /// the pointer is passed to the base unchanged.
        /// </summary>
        internal AudioQuality(System.IntPtr _instance)
            : base(_instance) { }
        #endregion
        #region Public Properties
        /// <summary>
        /// All four properties return the native int as it is, with no conversion or validation
        /// here, so the units are whatever the native side uses.
        /// </summary>
        public int SampleRate
        {
            get
            {
                return moviestudio_amf2_IAudioQuality_getSampleRate(Instance);
            }
        }


        public int Channel
        {
            get
            {
                return moviestudio_amf2_IAudioQuality_getChannel(Instance);
            }
        }


        public int BytesPerSample
        {
            get
            {
                return moviestudio_amf2_IAudioQuality_getBytesPerSample(Instance);
            }
        }


        public int Bitrate
        {
            get
            {
                return moviestudio_amf2_IAudioQuality_getBitrate(Instance);
            }
        }

        #endregion
    }
}
