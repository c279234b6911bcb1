/*
 * One-way binding converter that turns a relative image path string into a BitmapImage. It
 * resolves the path against the parent folder of the application's profile URI. It returns null
 * for a null or non-string value, or when no file exists at the resolved location, so the bound
 * image stays empty. ConvertBack always throws NotSupportedException.
 */
using System;

using System.Windows;
using System.Windows.Data;

using MovieStudio.Classes;
using MovieStudio.Dialogs;
using MovieStudio.Interop;
using MovieStudio.Output;

namespace MovieStudio.Output.Classes
{
  class MediaFormatImageSourceConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter,
                          System.Globalization.CultureInfo culture)
    {
      if (value == null)
      {
        return null;
      }
      if (value.GetType() != typeof(string))
      {
        return null;
      }

      string sRelativeImagePath = (string)value;
      // The relative path from the binding is combined with the folder that contains the profile,
      // so image paths in the profile data are relative to that folder.
      Peru.Uri absoluteImageUri
        = new Peru.Uri(((App)Application.Current).ProfileUri.ParentFolderURI, new Peru.Uri(sRelativeImagePath));

      // Checking existence first avoids constructing a BitmapImage for a missing file; the Peru
      // URI is turned into a System.Uri through its string form.
      if (Peru.System.FileExists(absoluteImageUri))
      {
        return new System.Windows.Media.Imaging.BitmapImage(new Uri(absoluteImageUri.ToString()));
      }
      return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
                              System.Globalization.CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}
