/*
 * Formats a double speed factor for WPF bindings as whole part, one truncated decimal and an "x"
 * suffix. Any non-double or null value shows as empty text, and converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MovieStudio.Classes.Valueconverter
{
    public class DriveSpeedToDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return "";
            Type type = value.GetType();
            if (type != typeof(double))
                return "";

            try
            {
                double d = (double)value;
                // Both parts are truncated, not rounded: 2.37 gives 2, then (int)23.7 = 23, and 23
                // % 10 = 3, so the text is "2.3x".
                return ((int) d) + "." + ((int) (d*10)) % 10 + "x";
            }
            catch (Exception)
            {
                return "";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
