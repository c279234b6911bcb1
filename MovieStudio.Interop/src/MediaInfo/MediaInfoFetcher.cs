/*
 * Turns the native library's media description for a URI into a managed string for logging and
 * never returns null: a null uri and a zero pointer from the native call both give an empty
 * string.
 */
using System;
using System.Runtime.InteropServices;
using Peru;

namespace MovieStudio.Interop.MediaInfo
{
	public class MediaInfoFetcher
	{

		#region DLL Import

		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern IntPtr moviestudio_amf2_mediainfo_fetchMediaInfoForLogging([MarshalAs(UnmanagedType.LPWStr)] string sFileURI);

		#endregion

		#region public static methods

		public static string FetchMediaInfoForLogging(Peru.Uri uri)
		{
			if (uri == null)
				return string.Empty;

			IntPtr pstr;

			pstr = moviestudio_amf2_mediainfo_fetchMediaInfoForLogging(uri.ToString());

			if (pstr == IntPtr.Zero)
				return string.Empty;
			else
				return Peru.String.getString(pstr);
		}

		#endregion

	}
}
