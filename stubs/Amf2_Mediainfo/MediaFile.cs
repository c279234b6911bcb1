// Stand-in for Amf2_Mediainfo.Interop, the media-info probe: the served TagLibSharp package reads the
// streams and codecs of the file.
using System;
using System.Collections.Generic;
using TagLib;

namespace Amf2_Mediainfo.Interop
{
	public class MediaFile : IDisposable
	{
		public enum CheckerType
		{
			GetCodec,
		}

		private readonly List<AudioStream> audioStreams = new List<AudioStream>();
		private readonly List<VideoStream> videoStreams = new List<VideoStream>();

		/// <summary>Reads the file's streams; throws when the file cannot be read or its format is unknown.</summary>
		public MediaFile(Peru.Uri uri, CheckerType type)
		{
			using (TagLib.File file = TagLib.File.Create(Peru.Pathes.UriToNativePath(uri)))
			{
				foreach (ICodec codec in file.Properties.Codecs)
				{
					if (codec == null) continue;
					if ((codec.MediaTypes & MediaTypes.Audio) != 0)
						audioStreams.Add(new AudioStream(Stream.ToCodecID(codec), ((IAudioCodec)codec).AudioChannels));
					else if ((codec.MediaTypes & MediaTypes.Video) != 0)
						videoStreams.Add(new VideoStream(Stream.ToCodecID(codec)));
				}
			}
		}

		public int AudioStreamCount
		{
			get { return audioStreams.Count; }
		}

		public int VideoStreamCount
		{
			get { return videoStreams.Count; }
		}

		public AudioStream GetAudioStream(int index)
		{
			return audioStreams[index];
		}

		public VideoStream GetVideoStream(int index)
		{
			return videoStreams[index];
		}

		public void Dispose()
		{
		}
	}

	public class Stream : IDisposable
	{
		public enum CodecIDs
		{
			cdNone = 0,
			Cid_None = cdNone,
			CODEC_ID_NONE = cdNone,
			Unknown = cdNone,
			CodecID_AVC,
			CodecID_AAC,
			CodecID_WAV,
			CodecID_MpegVideo,
			CodecID_MPegAudio,
			CodecID_VC1,
			CodecID_WMA,
			CodecID_DolbyDigital,
			cdAC3 = CodecID_DolbyDigital,
			CodecID_Mpeg4,
			CodecID_Flac,
			CodecID_OggVorbis,
			CodecID_MP3,
			CodecID_MP2,
			CodecID_AMR,
			CodecID_OPUS,
			CodecID_MJPEG,
		}

		protected Stream(CodecIDs codecID)
		{
			CodecID = codecID;
		}

		public CodecIDs CodecID { get; private set; }

		public void Dispose()
		{
		}

		internal static CodecIDs ToCodecID(ICodec codec)
		{
			if (codec is TagLib.Riff.WaveFormatEx)
			{
				switch (((TagLib.Riff.WaveFormatEx)codec).FormatTag)
				{
				case 0x0001: case 0x0003: case 0xFFFE: return CodecIDs.CodecID_WAV;
				case 0x0050: return CodecIDs.CodecID_MP2;
				case 0x0055: return CodecIDs.CodecID_MP3;
				case 0x0057: case 0x0058: return CodecIDs.CodecID_AMR;
				case 0x00FF: case 0x1610: return CodecIDs.CodecID_AAC;
				case 0x0160: case 0x0161: case 0x0162: case 0x0163: return CodecIDs.CodecID_WMA;
				case 0x2000: return CodecIDs.CodecID_DolbyDigital;
				case 0xF1AC: return CodecIDs.CodecID_Flac;
				}
				return CodecIDs.cdNone;
			}
			if (codec is TagLib.Mpeg.AudioHeader)
			{
				int layer = ((TagLib.Mpeg.AudioHeader)codec).AudioLayer;
				return layer == 3 ? CodecIDs.CodecID_MP3 : layer == 2 ? CodecIDs.CodecID_MP2 : CodecIDs.CodecID_MPegAudio;
			}
			if (codec is TagLib.Mpeg.VideoHeader) return CodecIDs.CodecID_MpegVideo;
			if (codec is TagLib.Aac.AudioHeader) return CodecIDs.CodecID_AAC;
			if (codec is TagLib.Flac.StreamHeader) return CodecIDs.CodecID_Flac;
			if (codec is TagLib.Ogg.Codecs.Vorbis) return CodecIDs.CodecID_OggVorbis;
			if (codec is TagLib.Ogg.Codecs.Opus) return CodecIDs.CodecID_OPUS;

			// the rest by their four-character code (AVI, MP4) or codec name (Matroska and others)
			string name;
			if (codec is TagLib.Riff.BitmapInfoHeader)
				name = ((TagLib.Riff.BitmapInfoHeader)codec).CompressionId.ToString();
			else if (codec is TagLib.Mpeg4.IsoSampleEntry)
				name = ((TagLib.Mpeg4.IsoSampleEntry)codec).BoxType.ToString();
			else
				name = codec.Description ?? "";
			name = name.ToUpperInvariant();

			(CodecIDs id, string[] codes)[] names =
			{
				(CodecIDs.CodecID_DolbyDigital, new[] { "AC3", "AC-3", "DOLBY" }),
				(CodecIDs.CodecID_AVC, new[] { "AVC", "H264", "X264", "H.264" }),
				(CodecIDs.CodecID_MJPEG, new[] { "MJPG", "MJPA", "MJPB", "JPEG" }),
				(CodecIDs.CodecID_VC1, new[] { "WVC1", "WMV3", "VC-1", "VC1" }),
				(CodecIDs.CodecID_Mpeg4, new[] { "MP4V", "XVID", "DIVX", "DX50", "FMP4", "MPEG4", "MPEG-4" }),
				(CodecIDs.CodecID_AAC, new[] { "MP4A", "AAC" }),
				(CodecIDs.CodecID_MP3, new[] { "/L3", "MP3" }),
				(CodecIDs.CodecID_MP2, new[] { "/L2", "MP2" }),
				(CodecIDs.CodecID_MpegVideo, new[] { "MPG1", "MPG2", "MPEG1", "MPEG2", "MPEG VIDEO" }),
				(CodecIDs.CodecID_MPegAudio, new[] { "MPEG AUDIO", "/L1" }),
				(CodecIDs.CodecID_Flac, new[] { "FLAC" }),
				(CodecIDs.CodecID_OggVorbis, new[] { "VORBIS" }),
				(CodecIDs.CodecID_OPUS, new[] { "OPUS" }),
				(CodecIDs.CodecID_AMR, new[] { "SAMR", "SAWB", "AMR" }),
				(CodecIDs.CodecID_WMA, new[] { "WMA" }),
				(CodecIDs.CodecID_WAV, new[] { "PCM", "SOWT", "TWOS" }),
			};
			foreach (var entry in names)
				foreach (string code in entry.codes)
					if (name.Contains(code))
						return entry.id;
			return CodecIDs.cdNone;
		}
	}

	public class AudioStream : Stream
	{
		internal AudioStream(CodecIDs codecID, int channelCount) : base(codecID)
		{
			ChannelCount = channelCount;
		}

		public int ChannelCount { get; private set; }
	}

	public class VideoStream : Stream
	{
		internal VideoStream(CodecIDs codecID) : base(codecID)
		{
		}
	}
}
