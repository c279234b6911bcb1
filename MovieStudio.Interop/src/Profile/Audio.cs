/*
 * Wraps a native audio format object and reads each property through a direct StdCall into
 * moviestudio_shared.dll on every access, with nothing cached on the managed side. The format
 * holds an indexed list of quality settings. QualityCount gives its bound, and GetAudioQuality
 * wraps each entry in an AudioQuality.
 */
#region Imports
using System.Runtime.InteropServices;

using Peru;

#endregion

namespace MovieStudio.Interop.Profile
{
    /// <summary>
    /// .Net implementation of the Audio class
    /// </summary>
    public class Audio : BaseObject
    {
        #region DLL import
        /// <summary>
        /// Each import takes the native instance pointer first. The entry names and signatures must
        /// match the exports of moviestudio_shared.dll exactly, or the call throws when it is first
        /// used.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern System.IntPtr moviestudio_amf2_profile_IAudio_getExtension(System.IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Audio.AudioTypeEnum moviestudio_amf2_profile_IAudio_getType(System.IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_amf2_profile_IAudio_getQualityCount(System.IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern System.IntPtr moviestudio_amf2_profile_IAudio_getAudioQuality(System.IntPtr pInstance, int nIndex);
        #endregion

        #region Construction
        /// <summary>
        /// Internal, so wrappers are made from a native pointer the interop code already holds. The
        /// pointer goes to the base unchanged.
        /// </summary>
        internal Audio(System.IntPtr _instance)
            : base(_instance) { }
        #endregion

        #region Public Properties
        public System.String Extension
        {
            get
            {
                return String.getString(moviestudio_amf2_profile_IAudio_getExtension(Instance));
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
        /// The index goes straight to native code with no range check here, so callers pair it with
        /// QualityCount and use 0 to QualityCount - 1. A zero native pointer becomes null rather
        /// than a wrapper around nothing, so callers must check the result.
        /// </summary>
        public AudioQuality GetAudioQuality(int nIndex)
        {
            System.IntPtr ptr = moviestudio_amf2_profile_IAudio_getAudioQuality(Instance, nIndex);
            if (ptr == System.IntPtr.Zero)
                return null;
            return new AudioQuality(ptr);
        }

        /// <summary>
        /// Values are marshalled directly from the native int that getType returns, so each number
        /// must stay equal to its native counterpart. A native value with no name here still
        /// arrives as an unnamed AudioTypeEnum value.
        /// </summary>
        public enum AudioTypeEnum
        {
            vt_unknown = 0,
            vt_mp2 = 1,
            vt_mp3 = 2,
            vt_ac3 = 3,
            vt_wma = 4,
            vt_wav = 5,
            vt_wmv3 = 6,
            vt_aac = 7,
            vt_ogg_vorbis = 8,
            vt_opus = 9
        } 
        #endregion
    }
}
