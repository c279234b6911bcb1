/*
 * Opens a media file through the native library and wraps the returned handle, exposing its
 * duration and stream counts and handing out per-stream wrappers. The constructor gets the handle
 * and stores it in the base class field. Every property and getter then passes that handle back to
 * a native call. The stream getters wrap whatever handle the native side returns in a new
 * AudioStream or VideoStream.
 */
using System;
using System.Runtime.InteropServices;
using Peru;

namespace MovieStudio.Interop.MediaInfo
{
	public class MediaFile : BaseObject
	{
		#region DLL Import

		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern IntPtr moviestudio_amf2_mediainfo_createMediaFile([MarshalAs(UnmanagedType.LPWStr)] string sFileURI);

		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern double moviestudio_amf2_mediainfo_mediafile_getDuration(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int moviestudio_amf2_mediainfo_mediafile_getVideoStreamCount(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int moviestudio_amf2_mediainfo_mediafile_getAudioStreamCount(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern IntPtr moviestudio_amf2_mediainfo_mediafile_getVideoStream(IntPtr pInstance, int nIndex);

		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern IntPtr moviestudio_amf2_mediainfo_mediafile_getAudioStream(IntPtr pInstance, int nIndex);

		#endregion

		/// <summary>
		/// The base gets a zero handle because the native object exists only after the create call
		/// below, which then overwrites the field. A null uri throws NullReferenceException from
		/// ToString before any native call is made.
		/// </summary>
		public MediaFile(Peru.Uri uri)
			:base(IntPtr.Zero)
		{
			this.instance = moviestudio_amf2_mediainfo_createMediaFile(uri.ToString());

			if (this.instance== IntPtr.Zero)
				throw new System.Exception("could not create mediafile object for uri: " + uri.ToString());
		}

		#region Properties

		public double Duration
		{
			get
			{
				return moviestudio_amf2_mediainfo_mediafile_getDuration(this.Instance);
			}
		}

		public int VideoStreamCount
		{
			get
			{
				return moviestudio_amf2_mediainfo_mediafile_getVideoStreamCount(this.Instance);
			}
		}

		public int AudioStreamCount
		{
			get
			{
				return moviestudio_amf2_mediainfo_mediafile_getAudioStreamCount(this.Instance);
			}
		}

		#endregion

		/// <summary>
		/// Each call builds a new wrapper object, even when the same index is requested again.
		/// </summary>
		public AudioStream GetAudioStream(int nIndex)
		{
			return new AudioStream(moviestudio_amf2_mediainfo_mediafile_getAudioStream(this.Instance, nIndex));
		}

		public VideoStream GetVideoStream(int nIndex)
		{
			return new VideoStream(moviestudio_amf2_mediainfo_mediafile_getVideoStream(this.Instance, nIndex));
		}
	}
}
