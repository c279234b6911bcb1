using System.Collections.Generic;
using System.Windows.Media;

namespace Common
{
    public static class FontUtil
    {
        /// <summary>
        /// The font families installed on the system, in a new list the caller may extend and sort.
        /// </summary>
        public static List<FontFamily> GetAvailableFontFamilies()
        {
            return new List<FontFamily>(Fonts.SystemFontFamilies);
        }
    }
}
