/*
 * Read-only wrapper over a native audio quality object. It exposes sample rate, channel, bytes per
 * sample and bitrate as integers fetched from native code on every read, with nothing cached. The
 * constructor is internal, so instances are built only inside this assembly from a native pointer
 * that code already holds.
 */
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.Profile
{
    public class AudioQuality : Peru.BaseObject
    {
        internal AudioQuality(IntPtr _instance) : base( _instance )
        {
        }


        #region native functions
        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern Int32 moviestudio_amf2_IAudioQuality_getSampleRate(IntPtr pInstance);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern Int32 moviestudio_amf2_IAudioQuality_getChannel(IntPtr pInstance);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern Int32 moviestudio_amf2_IAudioQuality_getBytesPerSample(IntPtr pInstance);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern Int32 moviestudio_amf2_IAudioQuality_getBitrate(IntPtr pInstance);
        #endregion

        public Int32 SampleRate
        {
            get {
                unsafe
                {
                    return moviestudio_amf2_IAudioQuality_getSampleRate(Instance);
                }
            }
        }

        public Int32 Channel
        {
            get {
                unsafe
                {
                    return moviestudio_amf2_IAudioQuality_getChannel(Instance);
                }
            }
        }

        /// <summary>
        /// The value is returned as native code gives it, with no unit conversion. A caller wanting
        /// bits multiplies by 8, so 2 becomes 16.
        /// </summary>
        public Int32 BytesPerSample
        {
            get {
                unsafe
                {
                    return moviestudio_amf2_IAudioQuality_getBytesPerSample(Instance);
                }
            }
        }

        public Int32 Bitrate
        {
            get {
                unsafe
                {
                    return moviestudio_amf2_IAudioQuality_getBitrate(Instance);
                }
            }
        }
    }
}
