/*
 * Binding converter between a boxed int and the display text "N MB", in both directions, returning
 * "" or 0 instead of throwing on input it cannot handle.
 */
using System;

using System.Windows;
using System.Windows.Data;

using MovieStudio.Classes;
using MovieStudio.Dialogs;
using MovieStudio.Interop;

namespace MovieStudio.Output.Classes
{
  /// <summary>
  /// Converter to display an integer value {0} with a suffix: {0} MB
  /// </summary>
  class FileSizeMbDisplayConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, 
      System.Globalization.CultureInfo culture)
    {
      if (value == null)
      {
        return "";
      }
      // The check is for the exact type, so a boxed long or double also yields "" rather than a
      // number.
      if (value.GetType() != typeof(int))
      {
        return "";
      }
      return ((int)value).ToString() + " MB";
    }

    public object ConvertBack(object value, Type targetType, object parameter,
      System.Globalization.CultureInfo culture)
    {
      if (value == null)
      {
        return 0;
      }
      if (value.GetType() != typeof(string))
      {
        return 0;
      }
      string sFrom = (string) value;
      string sTo = sFrom.Replace(" MB", "");
      int rc = 0;
      // Example: "700 MB" loses its suffix and parses to 700; text such as "abc" or an empty
      // string fails TryParse and returns 0.
      if (Int32.TryParse(sTo.Replace(" MB", ""), out rc))
      {
        return rc;
      }
      return 0;
    }
  }
}
