using MovieStudio.Classes;
using MovieStudio.Classes.ItemProcessor;
using MovieStudio.Classes.TimelineBridges.ItemProcessor;
using MovieStudio.Interfaces;
using MovieStudio.Interop.ItemData;
using Xunit;

namespace MovieStudio.Tests
{
	public class EditorTests
	{
		private static VideoItemData Video(double fStart, double fDuration, double fVideoStart = 0)
		{
			VideoItemData video = new VideoItemData();
			video.StartTime = fStart;
			video.Duration = fDuration;
			video.VideoStartTime = fVideoStart;
			return video;
		}

		[Fact]
		public void TimeGapMergesTouchingGapsIntoTheirHull()
		{
			TimeGap gap = new TimeGap(2, 3, GapCreationMode.GapCreationMode_CutItems);

			Assert.True(gap.TryEnlargeGap(5, 3, GapCreationMode.GapCreationMode_CutItems));
			Assert.Equal(2, gap.StartTime, 6);
			Assert.Equal(6, gap.Duration, 6);
		}

		[Fact]
		public void TimeGapJoinsDistantGapsOnlyWhenMovingItems()
		{
			TimeGap cut = new TimeGap(0, 1, GapCreationMode.GapCreationMode_CutItems);
			TimeGap move = new TimeGap(0, 1, GapCreationMode.GapCreationMode_MoveItems);

			Assert.False(cut.TryEnlargeGap(5, 1, GapCreationMode.GapCreationMode_CutItems));
			Assert.Equal(1, cut.Duration, 6);
			Assert.True(move.TryEnlargeGap(5, 1, GapCreationMode.GapCreationMode_MoveItems));
			Assert.Equal(6, move.EndTime, 6);
		}

		[Fact]
		public void TimeGapRefusesOtherModeAndNaN()
		{
			TimeGap gap = new TimeGap(-2, 5, GapCreationMode.GapCreationMode_CutItems);

			Assert.Equal(0, gap.StartTime, 6);
			Assert.False(gap.TryEnlargeGap(1, 1, GapCreationMode.GapCreationMode_MoveItems));
			Assert.False(gap.TryEnlargeGap(double.NaN, 1, GapCreationMode.GapCreationMode_CutItems));
		}

		[Fact]
		public void ItemResizerMovesLeftEdgeAndSourceStart()
		{
			VideoItemData video = Video(10, 8, 3);
			ItemResizer resizer = new ItemResizer(-2, 10);

			TimeGap gap = resizer.GetResizedArea(video, GapCreationMode.GapCreationMode_CutItems);
			resizer.process(video);

			Assert.Equal(8, gap.StartTime, 6);
			Assert.Equal(2, gap.Duration, 6);
			Assert.Equal(8, video.StartTime, 6);
			Assert.Equal(1, video.VideoStartTime, 6);
			Assert.Equal(10, video.Duration, 6);
		}

		[Fact]
		public void ItemResizerGapAtEndOnlyWhenDurationChanges()
		{
			VideoItemData video = Video(10, 5);

			TimeGap gap = new ItemResizer(0, 3).GetResizedArea(video, GapCreationMode.GapCreationMode_CutItems);

			Assert.Equal(13, gap.StartTime, 6);
			Assert.Equal(2, gap.Duration, 6);
			Assert.Null(new ItemResizer(0, 5).GetResizedArea(video, GapCreationMode.GapCreationMode_CutItems));
		}

		[Fact]
		public void ItemSplitterSplitsAtOffsetFromItemStart()
		{
			VideoItemData video = Video(10, 8, 4);
			ItemSplitter splitter = new ItemSplitter(3);
			ItemData item1, item2;

			splitter.process(video);
			splitter.getResults(out item1, out item2);

			Assert.Equal(10, item1.StartTime, 6);
			Assert.Equal(3, item1.Duration, 6);
			Assert.Equal(13, item2.StartTime, 6);
			Assert.Equal(5, item2.Duration, 6);
			Assert.Equal(7, ((VideoItemData)item2).VideoStartTime, 6);
			Assert.NotEqual(item1.UniqueId, item2.UniqueId);
		}

		[Fact]
		public void OnlyMusicSubTracksSwitchBetweenMinimizedAndMaximized()
		{
			SubTrackInfo music = new SubTrackInfo(TrackType.Music, 1);
			SubTrackInfo video = new SubTrackInfo(TrackType.VideoPicture, 2);

			Assert.Equal(32, music.m_fHeight, 6);
			music.ChangeSize(false);
			video.ChangeSize(true);

			Assert.Equal(97, music.m_fHeight, 6);
			Assert.Equal(97, video.m_fHeight, 6);
		}

		[Fact]
		public void OrganizerResultMatchesDeletedItemsByUniqueId()
		{
			VideoItemData video = Video(0, 5);
			ItemOrganizerResult result = new ItemOrganizerResult();

			result.MarkItemDeleted(video);
			result.MarkItemDeleted(video);

			Assert.Single(result.ItemsToDelete);
			Assert.True(result.IsItemDeleted(video.Clone(false).UniqueId));
			Assert.False(result.IsItemDeleted(video.Clone(true).UniqueId));
		}
	}
}
