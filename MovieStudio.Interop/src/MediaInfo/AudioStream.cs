/*
 * Exposes the sample rate, channel count and bytes per sample of one audio stream by passing the
 * handle held by the base class to a native call on each property read. Nothing is cached, so
 * every read is a fresh native call.
 */
using System;
using System.Runtime.InteropServices;
using Peru;

namespace MovieStudio.Interop.MediaInfo
{
	public class AudioStream : Stream
	{
		#region DLL Import

		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int moviestudio_amf2_mediainfo_audiostream_getSampleRate(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int moviestudio_amf2_mediainfo_audiostream_getChannelCount(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int moviestudio_amf2_mediainfo_audiostream_getBytesPerSample(IntPtr pInstance);

		#endregion

		/// <summary>
		/// Internal, so instances are made only inside this assembly, for example by
		/// MediaFile.GetAudioStream, which passes in the native stream handle.
		/// </summary>
		internal AudioStream(IntPtr _instance):base(_instance){}

		#region Properties

		public int SampleRate
		{
			get
			{
				return moviestudio_amf2_mediainfo_audiostream_getSampleRate(this.Instance);
			}
		}

		public int ChannelCount
		{
			get
			{
				return moviestudio_amf2_mediainfo_audiostream_getChannelCount(this.Instance);
			}
		}

		public int BytesPerSample
		{
			get
			{
				return moviestudio_amf2_mediainfo_audiostream_getBytesPerSample(this.Instance);
			}
		}

		#endregion
	}
}
