/*
 * Holds the native DLL name, the integer enums that native calls return, and conversions between
 * managed values and their native forms. Converter maps bool to and from the two-valued
 * MovieStudioBool. It also packs and unpacks 32-bit colors in two byte orders: Convert uses alpha,
 * blue, green, red from the high byte down, while the ARGB pair uses alpha, red, green, blue.
 */
using System;
using System.Windows.Media;

namespace MovieStudio.Interop
{
    public class Constants
    {
        public const string DllName = "moviestudio_shared.dll";

        public enum MoviestudioCallResult : Int32
        {
            /// <summary>another instance is running (OnBeforeStartup)</summary>
            Err_Reboot = -3,
            MS_PARAMETERS = -2,
            MS_ERROR = -1,
            MS_OK = 0
        }

        public enum MovieStudioBool : Int32
        {
            MS_FALSE = 0,
            MS_TRUE = 1
        }

        /// <summary>
        /// \brief information returned by nvEncoderSupported
        /// </summary>
        public enum MovieStudioNvEncSupport : Int32
        {
            /// <summary>no nvidia encoder available</summary>
            ES_FALSE = 0,

            /// <summary>nvidia encoder available</summary>
            ES_TRUE = 1,

            /// <summary>initialization failed (dll loaded and found, but initialization failed)</summary>
            ES_ERROR_INITIALIZE = 2
        }

        public static class Converter
        {
            public static Boolean Convert(MovieStudioBool b)
            {
                // Any value other than MS_FALSE, not only MS_TRUE, reads as true.
                if( b == MovieStudioBool.MS_FALSE)
                {
                    return false;
                }
                return true;
            }

            public static MovieStudioBool Convert(Boolean b)
            {
                if (b == false)
                {
                    return MovieStudioBool.MS_FALSE;
                }
                return MovieStudioBool.MS_TRUE;
            }

            public static System.Windows.Media.Color Convert(uint nColor)
            {
                var color = new System.Windows.Media.Color();
                // Example: 0x80FF0000 gives A=0x80, B=0xFF, G=0 and R=0, so in this layout the
                // lowest byte is red.
                color.A = (byte)((nColor   >> 24) & 0xFF);
                color.B = (byte)((nColor   >> 16) & 0xFF);
                color.G = (byte)((nColor   >>  8) & 0xFF);
                color.R = (byte)((nColor      )   & 0xFF);

                return color;
            }

            public static uint Convert(Color color)
            {
                uint nRed   = (uint)color.R;
                uint nGreen = (uint)color.G;
                uint nBlue  = (uint)color.B;
                uint nAlpha = (uint)color.A;

                // Each channel is already a single byte, so the masks leave it unchanged and the
                // sum acts like a bitwise OR. This is the inverse of Convert(uint), e.g. A=0x80,
                // B=0xFF, G=0, R=0 packs back to 0x80FF0000.
                return ((nAlpha & 0xffffffff) << 24)
                     + ((nBlue  & 0xffffff  ) << 16)
                     + ((nGreen & 0xffff    ) <<  8)
                     + ((nRed   & 0xff      )      );
            }

            /// <summary>
            /// Packed ARGB layout, from the highest byte down: alpha, red, green, blue.
            /// </summary>
            public static System.Windows.Media.Color ConvertFromARGB(uint nColor)
            {
                return Color.FromArgb((byte)(nColor >> 24), (byte)(nColor >> 16), (byte)(nColor >> 8), (byte)nColor);
            }

            public static uint ConvertToARGB(Color color)
            {
                // Inverse of ConvertFromARGB; for example A=255, R=1, G=2, B=3 packs to
                // 0xFF010203.
                return ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | (uint)color.B;
            }
        }
    }
}
