/*
 * Holds one helper that tests a Peru.Uri's scheme with string.CompareTo, so a null URI or null
 * scheme gives false and the case must match.
 */
using System;
using System.Drawing.Design;
using System.Windows.Forms;
using Peru;

using System.Media;
using System.Windows;
using System.Drawing.Imaging;
using System.Windows.Controls;

namespace Common.FilesystemTreeview
{
	internal class utils
	{

    public static bool uriHasScheme(Peru.Uri uri, string scheme)
    {
      if (uri == null)
        return false;
      string uriScheme = uri.Scheme;
      if (uriScheme == null)
        return false;

      return uriScheme.CompareTo(scheme) == 0;
    }
	}
}
