/*
 * Provides two static helpers over native subtitle support: one returns the supported extension
 * list as a string, and the other reads a subtitle file's duration and text item count from its
 * URI.
 */
#region Imports
using Peru;

using System.Runtime.InteropServices;
#endregion

namespace MovieStudio.Interop.SubtitleUtils
{

    /// <summary>
    /// .Net implementation of the SubtitleUtils class
    /// </summary>
    public class SubtitleUtils
    {
        #region DLL import
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern System.IntPtr moviestudio_Subtitleutils_GetExtensionString();
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_Subtitle_GetDurationAndTextCount([MarshalAs(UnmanagedType.LPWStr)]System.String sURI, ref double fDuration, ref int nItemDataCount);
        #endregion

        #region Public Properties
        public static System.String Extensions
        {
            get
            {
                return String.getString(moviestudio_Subtitleutils_GetExtensionString());
            }
        }
        #endregion

        public static void DurationAndTextCount(Uri URI, ref double Duration, ref int ItemCount)
        {
            // Both outputs are zeroed first, so if the native call leaves them untouched, the
            // caller sees 0 and 0 rather than their earlier values. The URI is passed as its
            // ToString() text.
            Duration = 0;
            ItemCount = 0;
            moviestudio_Subtitle_GetDurationAndTextCount(URI.ToString(), ref Duration, ref ItemCount);
        }
    }
}
