/*
 * Wraps a native audio profile pointer held by Peru.BaseObject and reads its extension, codec type
 * and quality entries. Each property calls the DLL again with that pointer, with no caching, and
 * qualities are fetched one at a time by index up to QualityCount.
 */
using System;
using System.Runtime.InteropServices;
using Amf2.Interop;
using Peru;

namespace MovieStudio.Interop.Profile
{
    public class Audio:Peru.BaseObject
    {
        #region unmanaged functions

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_profile_IAudio_getExtension(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern AudioTypeEnum moviestudio_amf2_profile_IAudio_getType(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_amf2_profile_IAudio_getQualityCount(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_profile_IAudio_getAudioQuality(IntPtr pInstance, int nIndex);

        #endregion unmanaged functions

        #region enums
        /// <summary>
        /// Values are implicit from zero: vt_mp2 is 1 and vt_opus is 9. The native int is cast
        /// straight to this enum, so the order must match the DLL.
        /// </summary>
        public enum AudioTypeEnum : int
        {
            vt_unknown = 0,
            vt_mp2,
            vt_mp3,
            vt_ac3,
            vt_wma,
            vt_wav,
            vt_wmv3,
            vt_aac,
            vt_ogg_vorbis,
            vt_opus,
        }
        #endregion enums

        #region public interface
        /// <summary>
        /// Internal, so only code in this assembly can create these wrappers from a native pointer.
        /// </summary>
        internal Audio(IntPtr _instance) : base(_instance) { }
        
        public string Extension
        {
            get
            {
                return Peru.String.getString(moviestudio_amf2_profile_IAudio_getExtension(Instance));
            }
        }

        public AudioTypeEnum AudioType
        {
            get
            {
                return moviestudio_amf2_profile_IAudio_getType(Instance);
            }
        }

        public int QualityCount
        {
            get
            {
                return moviestudio_amf2_profile_IAudio_getQualityCount(Instance);
            }
        }
        /// <summary>
        /// The index is not checked here; a zero native pointer is returned as null and not
        /// wrapped.
        /// </summary>
        public AudioQuality GetAudioQuality(int nIndex)
        {
            IntPtr pQualityPtr = moviestudio_amf2_profile_IAudio_getAudioQuality(Instance, nIndex);
            if (pQualityPtr == IntPtr.Zero)
            {
                return null;
            }
            return new AudioQuality(pQualityPtr);
        }
        #endregion public interface
    }
}
