/*
 * Converts between MovieStudioColor, whose channels are doubles on a 0..1 scale, and the 0..255
 * byte channels of the WPF and System.Drawing color types. It also compares MovieStudioColor
 * values channel by channel with a tolerance.
 */
using MovieStudio.Interop.ItemData;
using System.Windows;
using System.Windows.Media;

namespace MovieStudio.Classes
{
    public static class MovieStudioColorUtils
    {
        /// <summary>
        /// Each channel is multiplied by 255 and truncated by the byte cast, so 0.5 becomes 127
        /// rather than 128.
        /// </summary>
        public static System.Windows.Media.Color
          ToSystemMediaColor(MovieStudioColor col)
        {
            return System.Windows.Media.Color.FromArgb((byte)(col.a * 255.0), (byte)(col.r * 255.0), (byte)(col.g * 255.0), (byte)(col.b * 255.0));
        }

        public static System.Windows.Media.Color
          ToWindowsMediaDrawingColor(MovieStudioColor col)
        {
            System.Windows.Media.Color clr = new System.Windows.Media.Color();
            clr.A = (byte)(col.a * 255.0);
            clr.R = (byte)(col.r * 255.0);
            clr.G = (byte)(col.g * 255.0);
            clr.B = (byte)(col.b * 255.0);
            return clr;
        }

        public static System.Drawing.Color
          ToSystemDrawingColor(MovieStudioColor col)
        {
            return System.Drawing.Color.FromArgb((int)(byte)(col.a *
              255.0), (int)(byte)(col.r * 255.0), (int)(byte)(col.g * 255.0), (int)(byte)(col.b * 255.0));
        }

        /// <summary>
        /// This is the inverse of the conversions above, but truncation makes it inexact: 0.5 goes
        /// to 127 and comes back as about 0.498.
        /// </summary>
        public static MovieStudioColor 
          FromSystemColor(System.Windows.Media.Color col)
        {
            MovieStudioColor clr = default(MovieStudioColor);
            clr.a = ((double)col.A) / 255.0;
            clr.r = ((double)col.R) / 255.0;
            clr.g = ((double)col.G) / 255.0;
            clr.b = ((double)col.B) / 255.0;
            return clr;
        }

        /// <summary>
        /// Two colors are equal only when all four channels pass utils.IsDoubleEqual with tolerance
        /// 1e-05. That is far finer than one byte step of about 0.0039.
        /// </summary>
        public static bool
        IsEqualColor(MovieStudioColor col, MovieStudioColor col1)
        {
            if (utils.IsDoubleEqual(col.a, col1.a, 1e-05) &&
              utils.IsDoubleEqual(col.b, col1.b, 1e-05) &&
              utils.IsDoubleEqual(col.g, col1.g, 1e-05) &&
              utils.IsDoubleEqual(col.r, col1.r, 1e-05))
                return true;

            return false;
        }

        /// <summary>
        /// True when all four channels are zero within 1e-05, which is transparent black, the value
        /// default(MovieStudioColor) gives.
        /// </summary>
        public static bool
          IsDefaultColor(MovieStudioColor col)
        {
            if (utils.IsDoubleEqual(col.a, 0.0, 1e-05) &&
              utils.IsDoubleEqual(col.b, 0.0, 1e-05) &&
              utils.IsDoubleEqual(col.g, 0.0, 1e-05) &&
              utils.IsDoubleEqual(col.r, 0.0, 1e-05))
                return true;

            return false;
        }
    }
}
