/*
 * Drives the MovieStudio.Interop item and effect wrappers directly and checks several of their
 * rules: timing, sort numbering, cloning, the theme manager cache and bool conversion. Each fact
 * builds its own items. The exception is ThemeManager.Get, whose cache is static and is emptied by
 * ThemeManager.DeInit, so that fact ends with a freshly built cache.
 */
using MovieStudio.Interop;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.ThemeXml;
using Xunit;

namespace MovieStudio.Tests
{
    /// <summary>The MovieStudio.Interop engine wrappers, run against the engine stand-in (stubs/moviestudio_shared).</summary>
    public class InteropTests
    {
        [Fact]
        public void EndTimeIsStartPlusDurationAndNegativeDurationIsStoredAsZero()
        {
            // A negative duration is stored as 0, so EndTime falls back to StartTime. Here that
            // gives 10 + 2.5 = 12.5 first, then 10 + 0 = 10.
            var item = new TextItemData();
            item.StartTime = 10;
            item.Duration = 2.5;
            Assert.Equal(12.5, item.EndTime);

            item.Duration = -1.5;
            Assert.Equal(0, item.Duration);
            Assert.Equal(10, item.EndTime);
        }

        [Fact]
        public void SpeedEffectScalesVideoTimesAndRemovingItRestoresThem()
        {
            var video = new VideoItemData();
            video.Init(new Peru.Uri("file:///clip.mp4"), 10);
            video.VideoStartTime = 3;

            // A speed factor of 2 halves the clip's times: source length 10 becomes 5, the start
            // at 3 becomes 1.5, and the timeline duration becomes 5.
            video.AddEffect(new VideoSpeedEffect { SpeedFactor = 2 });
            Assert.Equal(2, video.SpeedChangeFactor);
            Assert.Equal(5, video.VideoSourceDuration);
            Assert.Equal(1.5, video.VideoStartTime);
            Assert.Equal(5, video.Duration);

            // A start set while the clip is sped up is in sped-up time, so removing the effect
            // doubles it back: 2 becomes 4, and the duration returns to 10.
            video.VideoStartTime = 2;
            video.RemoveEffect(0);
            Assert.Equal(1, video.SpeedChangeFactor);
            Assert.Equal(4, video.VideoStartTime);
            Assert.Equal(10, video.Duration);
        }

        [Fact]
        public void CorrectSortOrderNumbersChainedItemsThenBlocksThenEffects()
        {
            var video = new VideoItemData();
            var transition = new TransitionItemData { SortIndex = 1 };
            var picture = new PictureItemData();
            var text = new TextItemData { SortIndex = 2, SubTrack = 1 };
            var subtitleText = new ThemeItemDataSubtitleWithText { SortIndex = 2 };
            var audio = new AudioItemData { SortIndex = 3 };
            var background = new ThemeItemDataBackground();
            var effect = new VideoEffectItemData { SortIndex = 5, SubTrack = 3, ReferenceId = picture.UniqueId };
            var lostEffect = new VideoEffectItemData { SortIndex = 7, ReferenceId = -1 };

            // All the expected numbers come from this one call. The chained items (video, picture,
            // background) land on 0, 100000 and 200000 in list order. The others are placed
            // between or after them: an effect right behind the item whose UniqueId it names, and
            // an effect with an unknown reference after everything else.
            Utils.correctSortOrder(new ItemData[] { video, transition, picture, text, subtitleText, audio, background, effect, lostEffect });

            Assert.Equal(0, video.SortIndex);
            Assert.Equal(100000, picture.SortIndex);
            Assert.Equal(200000, background.SortIndex);
            Assert.Equal(102000, transition.SortIndex);
            Assert.Equal(204010, text.SortIndex);
            Assert.Equal(207000, subtitleText.SortIndex);   // subtitle and text offsets both apply
            Assert.Equal(305000, audio.SortIndex);
            Assert.Equal(100031, effect.SortIndex);          // right after the picture it refers to
            Assert.Equal(700000, lostEffect.SortIndex);
        }

        [Fact]
        public void CloneWrapsTheCopyInTheClassNamedByTheEngine()
        {
            var sharpen = new VideoSharpenEffect { Sharpness = 0.7 };
            // The copy must come back as the concrete effect class, with its own engine instance
            // and the same settings.
            var copy = XmlSerializable.Clone(sharpen);
            Assert.IsType<VideoSharpenEffect>(copy);
            Assert.NotEqual(sharpen.Instance, copy.Instance);
            Assert.Equal(0.7, ((VideoSharpenEffect)copy).Sharpness);

            var video = new VideoItemData();
            video.AddEffect(new VideoSpeedEffect { SpeedFactor = 2 });
            // Clone(false) keeps UniqueId, so Compare sees the copy as equal; Clone(true) hands
            // out a fresh id.
            var sameId = (VideoItemData)video.Clone(false);
            Assert.Equal(2, sameId.SpeedChangeFactor);
            Assert.Equal(video.UniqueId, sameId.UniqueId);
            Assert.Equal(0, sameId.Compare(video));
            Assert.NotEqual(video.UniqueId, video.Clone(true).UniqueId);
        }

        [Fact]
        public void ThemeManagerGetKeepsOneManagerPerFolderPairUntilDeInit()
        {
            // A null or empty themes folder gives no manager. An empty user folder counts as none,
            // so the second call reuses the first manager, while a real user folder makes another.
            Assert.Null(ThemeManager.Get(null, null));
            Assert.Null(ThemeManager.Get(new Peru.Uri(""), null));

            var themes = ThemeManager.Get(new Peru.Uri("file:///themes/"), null);
            Assert.Same(themes, ThemeManager.Get(new Peru.Uri("file:///themes/"), new Peru.Uri("")));
            Assert.NotSame(themes, ThemeManager.Get(new Peru.Uri("file:///themes/"), new Peru.Uri("file:///user/")));
            Assert.Equal(0, themes.ThemeCount);

            // DeInit empties the cache, so the same folders then build a new manager.
            ThemeManager.DeInit();
            Assert.NotSame(themes, ThemeManager.Get(new Peru.Uri("file:///themes/"), null));
        }

        [Fact]
        public void ConverterTreatsAnyNonZeroEngineBoolAsTrue()
        {
            // Any non-zero engine value reads as true, here 2. In the other direction only MS_TRUE
            // and MS_FALSE are produced.
            Assert.True(Constants.Converter.Convert((Constants.MovieStudioBool)2));
            Assert.False(Constants.Converter.Convert(Constants.MovieStudioBool.MS_FALSE));
            Assert.Equal(Constants.MovieStudioBool.MS_TRUE, Constants.Converter.Convert(true));
            Assert.Equal(Constants.MovieStudioBool.MS_FALSE, Constants.Converter.Convert(false));
        }
    }
}
