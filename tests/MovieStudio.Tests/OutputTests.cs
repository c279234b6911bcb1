/*
 * Runs whole output jobs through the profile and encoder wrappers. It covers a file encode with
 * its progress callback, an encode aborted from that callback, a DVD title encode copied into
 * VIDEO_TS, and a folder copy cancelled by the burn callback. Each job writes into its own new
 * temp folder, and the written text is read back to check format, items and title.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.Profile;
using MovieStudio.Interop.Video;
using Xunit;

namespace MovieStudio.Tests
{
    /// <summary>
    /// The output job through the MovieStudio.Interop profile and encoder wrappers, as the project encoders of MovieStudio call
    /// them, against the engine stand-in and the profile list it ships.
    /// </summary>
    public class OutputTests
    {
        // ProfileBaseURI: the shipped folder beside the library
        private static readonly string s_profileFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "Profiles") + "/";

        /// <summary>
        /// A Guid-named folder per call, so jobs never share a target.
        /// </summary>
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "outputtests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static List<ItemData> TwoItems()
        {
            // Video runs from 0 to 8 s and the picture from 8 to 12 s; the encoded file prints
            // these as start and length with three decimals.
            var video = new VideoItemData();
            video.Init(new Peru.Uri("file:///clips/beach.avi"), 8);
            video.Duration = 8;
            var picture = new PictureItemData { URI = new Peru.Uri("file:///pictures/sunset.jpg"), StartTime = 8, Duration = 4 };
            return new List<ItemData> { video, picture };
        }

        // Encodes the items as ProjectEncoder does: the file format's first profile, its 16:9 video and
        // its audio, and the bitrate for the middle of the quality range (OutputPageData).
        private static bool EncodeFile(List<ItemData> items, string target, VideoEncoder.VideoEncoderCallbackEvent callback)
        {
            // The profile list is read from profile.xml in the shipped folder, and the first
            // file-export format and its first profile are used.
            using (var formats = new MediaFormats(Peru.Pathes.NativePathToUri(s_profileFolder + "profile.xml")))
            {
                MediaFormat format = formats.First(f => f.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.msf_fileexport);
                Profile profile = format.GetProfile(0);
                // The using chain disposes result, calculator, aspect, audio and video in reverse
                // order once Encode returns. The size asked for lies halfway between MinSize and
                // MaxSize: for example, 100 and 300 give 200.
                using (var video = profile.Video)
                using (var audio = profile.Audio)
                using (var aspect = video.Aspect169)
                using (var calculator = new BitrateCalculator(aspect, audio, 12, 1, 25, 2))
                using (var result = calculator.GetResultForSize(calculator.MinSize + (calculator.MaxSize - calculator.MinSize) * 0.5, aspect, audio))
                {
                    var encoder = new VideoEncoder();
                    encoder.VideoEncoderCallback += callback;
                    // In the abort fact, a callback answer of false makes this return false.
                    return encoder.Encode(items, Peru.Pathes.NativePathToUri(target), video, audio, result, 1, 25);
                }
            }
        }

        [Fact]
        public void EncodeWritesTheFormatAndEveryItemToTheTargetFileAndReportsProgressTo100Percent()
        {
            string target = Path.Combine(NewFolder(), "My movie.mp4");
            string videoPlugin = null;
            var progress = new List<double>();

            Assert.True(EncodeFile(TwoItems(), target, (encoder, p) =>
            {
                // SetPluginNames reports carry the plugin names rather than a progress value, so
                // they are kept out of the list.
                if (p.ProgressType == VideoEncoderProgress.ProgressTypeEnum.SetPluginNames)
                    videoPlugin = p.VideoPluginName;
                else
                    progress.Add(p.Progress);
                // Answering true lets the encode go on.
                return true;
            }));

            string[] lines = File.ReadAllLines(target);
            Assert.StartsWith("format: MP4 video", lines[0]);
            Assert.Contains("CVideoItemData start 0.000 length 8.000 source file:///clips/beach.avi", lines);
            Assert.Contains("CPictureItemData start 8.000 length 4.000 source file:///pictures/sunset.jpg", lines);
            Assert.Equal("h264", videoPlugin);
            // Progress is a fraction, so the last report is 1, not 100.
            Assert.Equal(0, progress.First());
            Assert.Equal(1, progress.Last());
        }

        [Fact]
        public void EncodeAbortedByTheCallbackFailsAndLeavesNoTarget()
        {
            string target = Path.Combine(NewFolder(), "aborted.mp4");

            // The callback lets the plugin-name and other reports through but stops at the first
            // Picture report. The failed encode must leave no target file behind.
            Assert.False(EncodeFile(TwoItems(), target, (encoder, p) => p.ProgressType != VideoEncoderProgress.ProgressTypeEnum.Picture));
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void EncodeDvdWritesTheTitleIntoTheFolderThatIsCopiedToVideoTs()
        {
            // ProjectEncoderDVD: one encoder input with all items, encoded into a temp folder, copied
            // to VIDEO_TS under the folder chosen on the drive page
            string temp = NewFolder() + "/", target = NewFolder();
            // One input holds both items under one title, which gives the "title 1: Holiday, 2
            // items" line.
            var input = new VideoEncoderInput { Title = "Holiday" };
            foreach (ItemData item in TwoItems())
                input.addItemData(item);
            var encoder = new VideoEncoder();

            // The DVD is encoded into temp and then copied into VIDEO_TS under target, where
            // dvd.txt is read back.
            Assert.True(encoder.EncodeDVD(new List<VideoEncoderInput> { input }, Peru.Pathes.NativePathToUri(s_profileFolder),
                Peru.Pathes.NativePathToUri(temp), null, null, true, true, VideoEncoder.DVDMediaSize.DVD_4));
            Assert.True(encoder.CopyFolder(Peru.Pathes.NativePathToUri(temp), Peru.Pathes.NativePathToUri(target + "/VIDEO_TS/")));

            string[] lines = File.ReadAllLines(Path.Combine(target, "VIDEO_TS", "dvd.txt"));
            Assert.StartsWith("format: DVD video", lines[0]);
            Assert.Contains(lines, l => l.StartsWith("video: mpeg2, 720x576, PAL"));
            Assert.Contains("title 1: Holiday, 2 items", lines);
            Assert.Contains("CPictureItemData start 8.000 length 4.000 source file:///pictures/sunset.jpg", lines);
        }

        [Fact]
        public void CopyFolderCancelledByTheBurnCallbackFails()
        {
            string temp = NewFolder() + "/", target = NewFolder();
            // Two files give CopyFolder something to copy, so the burn callback gets asked.
            File.WriteAllText(temp + "VTS_01_0.IFO", "ifo");
            File.WriteAllText(temp + "VTS_01_1.VOB", "vob");
            var encoder = new VideoEncoder();
            // Answering false from the burn callback cancels the copy, so CopyFolder returns
            // false.
            encoder.VideoEncoderBurnCallback += (e, fProgress) => false;

            Assert.False(encoder.CopyFolder(Peru.Pathes.NativePathToUri(temp), Peru.Pathes.NativePathToUri(target + "/VIDEO_TS/")));
        }
    }
}
