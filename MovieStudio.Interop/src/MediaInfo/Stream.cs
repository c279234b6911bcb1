/*
 * Base wrapper for one stream of a media file, reading codec, index and duration from the native
 * library through the handle held by BaseObject. AudioStream and VideoStream add their own native
 * reads on that same handle.
 */
using System;
using System.Runtime.InteropServices;
using Peru;

namespace MovieStudio.Interop.MediaInfo
{
	public class Stream : BaseObject
	{
		/// <summary>
		/// The native getter returns this enum directly as an int, so each value must match the
		/// native code. An unlisted code becomes an unnamed CodecIDs value, not CODEC_UNKNOWN.
		/// </summary>
		public enum CodecIDs : int
		{
			CODEC_UNKNOWN=0,
			CODEC_AVC=1,
			CODEC_AAC=2,
			CODEC_PCM=3,
			CODEC_MPEG_VIDEO=4,
			CODEC_MPEG_AUDIO=5,
			CODEC_VC1=6,
			CODEC_WMA=7,
			CODEC_AC3=8,
			CODEC_MPEG4=9
		}

		#region DLL Import

		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern CodecIDs moviestudio_amf2_mediainfo_stream_getCodecID(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int moviestudio_amf2_mediainfo_stream_getIndex(IntPtr pInstance);

		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern double moviestudio_amf2_mediainfo_stream_getDuration(IntPtr pInstance);

		#endregion

		protected Stream(IntPtr _instance):base(_instance)
		{
		}

		#region Properties

		public CodecIDs CodecID
		{
			get{
				return moviestudio_amf2_mediainfo_stream_getCodecID(this.Instance);}
		}

		public int Index
		{
			get
			{
				return moviestudio_amf2_mediainfo_stream_getIndex(this.Instance);
			}
		}

		public double Duration
		{
			get
			{
				return moviestudio_amf2_mediainfo_stream_getDuration(this.Instance);
			}
		}

		#endregion
	}
}
