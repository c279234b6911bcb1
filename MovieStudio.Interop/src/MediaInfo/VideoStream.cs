/*
 * Adds picture size and display aspect parts to the stream wrapper. Each value is read straight
 * from the native library through the stream handle on every property access, with no caching.
 */
using System;
using System.Runtime.InteropServices;
using Peru;

namespace MovieStudio.Interop.MediaInfo
{
	public class VideoStream : Stream
	{
		#region DLL Import

		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int moviestudio_amf2_mediainfo_videostream_getWidth(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int moviestudio_amf2_mediainfo_videostream_getHeight(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern double moviestudio_amf2_mediainfo_videostream_getDisplayAspectNum(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern double moviestudio_amf2_mediainfo_videostream_getDisplayAspectDen(IntPtr pInstance);

		#endregion

		/// <summary>
		/// Internal, so wrappers are made only inside this assembly, for example by
		/// MediaFile.GetVideoStream.
		/// </summary>
		internal VideoStream(IntPtr _instance):base(_instance){}

		#region Properties

		public int Width
		{
			get
			{
				return moviestudio_amf2_mediainfo_videostream_getWidth(this.Instance);
			}
		}

		public int Height
		{
			get
			{
				return moviestudio_amf2_mediainfo_videostream_getHeight(this.Instance);
			}
		}

		/// <summary>
		/// Numerator and denominator come back as two separate doubles and nothing here divides
		/// them. The ratio is Num / Den, so 16 and 9 give about 1.78.
		/// </summary>
		public double DisplayAspectNum
		{
			get
			{
				return moviestudio_amf2_mediainfo_videostream_getDisplayAspectNum(this.Instance);
			}
		}

		public double DisplayAspectDen
		{
			get
			{
				return moviestudio_amf2_mediainfo_videostream_getDisplayAspectDen(this.Instance);
			}
		}

		#endregion

	}
}
