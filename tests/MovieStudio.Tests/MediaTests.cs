using System;
using System.IO;
using System.Linq;
using System.Text;
using MovieStudio.Interop.Audio;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.Video;
using Xunit;

namespace MovieStudio.Tests
{
	/// <summary>Media files and the normalizer, through the MovieStudio.Interop wrappers as MovieStudio calls them.</summary>
	public class MediaTests : IDisposable
	{
		private readonly string m_sFolder = Path.Combine(Path.GetTempPath(), "MediaTests-" + Guid.NewGuid().ToString("N"));

		public MediaTests()
		{
			Directory.CreateDirectory(m_sFolder);
		}

		public void Dispose()
		{
			Directory.Delete(m_sFolder, true);
		}

		private static byte[] Chunk(string id, params byte[][] parts)
		{
			byte[] data = parts.SelectMany(p => p).ToArray();
			return Encoding.ASCII.GetBytes(id).Concat(BitConverter.GetBytes(data.Length)).Concat(data).ToArray();
		}

		private static byte[] Fourcc(string s) { return Encoding.ASCII.GetBytes(s); }
		private static byte[] Ints(params int[] v) { return v.SelectMany(BitConverter.GetBytes).ToArray(); }
		private static byte[] Shorts(params short[] v) { return v.SelectMany(BitConverter.GetBytes).ToArray(); }

		private Peru.Uri Write(string sName, byte[] content)
		{
			string sPath = Path.Combine(m_sFolder, sName);
			File.WriteAllBytes(sPath, content);
			return Peru.Pathes.NativePathToUri(sPath);
		}

		// 1.5 s of 16 kHz mono 8-bit PCM
		private Peru.Uri WriteWav()
		{
			return Write("music.wav", Chunk("RIFF", Fourcc("WAVE"),
				Chunk("fmt ", Shorts(1, 1), Ints(16000, 16000), Shorts(1, 8)),
				Chunk("data", new byte[24000])));
		}

		// headers of 50 frames at 25/1 fps, 320x240, no frame data
		private Peru.Uri WriteAvi()
		{
			return Write("clip.avi", Chunk("RIFF", Fourcc("AVI "),
				Chunk("LIST", Fourcc("hdrl"),
					Chunk("avih", Ints(40000, 0, 0, 0, 50, 0, 1, 0, 320, 240, 0, 0, 0, 0)),
					Chunk("LIST", Fourcc("strl"),
						Chunk("strh", Fourcc("vidsMJPG"), Ints(0, 0, 0, 1, 25, 0, 50, 0, 0, 0, 0, 0)),
						Chunk("strf", Ints(40, 320, 240), Shorts(1, 24), Fourcc("MJPG"), Ints(0, 0, 0, 0, 0)))),
				Chunk("LIST", Fourcc("movi"))));
		}

		[Fact]
		public void LibraryOpensMusicAndVideoFilesForTheirLengthAndRefusesOthers()
		{
			// AudioPreviewItemWorker / TimelineItemFactory: a music file gives its length
			using (var audio = new AudioSource(WriteWav()))
			{
				Assert.True(audio.IsOpened);
				Assert.Equal(1.5, audio.Duration, 6);
			}

			// VideoPreviewItemWorker: size and rate, a picture from a quarter into the clip
			using (var video = new VideoSource(WriteAvi(), true))
			{
				if (!video.IsOpened)
					video.Open();
				Assert.Equal(2, video.Duration, 6);
				Assert.Equal(new[] { 320, 240, 1, 25 }, new[] { video.Width, video.Height, video.FrameRateNum, video.FrameRateDen });
				// read as the display aspect (utils: display width = height * num / den)
				Assert.Equal(new[] { 4, 3 }, new[] { video.PixelAspectNum, video.PixelAspectDen });
				video.SkipToTime(video.Duration * 0.25);
				using (VideoPicture picture = video.getNextPicture(true))
				{
					Assert.Equal(0.48, picture.FrameTime, 6);   // the frame shown at 0.5 s (0.04 s each)
					Assert.Equal(320, picture.Width);
					Assert.Equal(240, picture.Height);
				}
			}

			// a file the engine cannot open as video, and a missing one, take the wrappers' error paths
			var wav = WriteWav();
			var error = Assert.Throws<FileCouldNotBeOpenedException>(() => new VideoSource(wav));
			Assert.Contains("uri: " + wav, error.Message);
			Assert.Contains("WAVE", error.Message);
			Assert.ThrowsAny<Exception>(() => new AudioSource(Peru.Pathes.NativePathToUri(Path.Combine(m_sFolder, "missing.wav"))));
		}

		[Fact]
		public void NormalizerReportsProgressToTheEndAndStopsWhenTheListenerSaysSo()
		{
			// AudioItemDataNormalizeWorker: the listener's answer carries the abort back
			var music = new AudioItemData();
			music.Init(WriteWav(), 1.5);
			var progress = new System.Collections.Generic.List<double>();

			Assert.Equal(1, Normalizer.Analyze(music, 89, p => { progress.Add(p); return true; }));
			Assert.Equal(1, progress.Last());

			progress.Clear();
			Normalizer.Analyze(music, 89, p => { progress.Add(p); return false; });
			Assert.Single(progress);
		}
	}
}
