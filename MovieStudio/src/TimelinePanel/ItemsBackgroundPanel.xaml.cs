/*
 * Draws the background strip behind timeline items as a vertical stack of borders, two children
 * per sub-track in track order: a track border and then a spacer. The track synchronizer supplies
 * the sub-track counts and heights. The three public handlers keep the children in step when
 * sub-tracks are resized, created or about to be removed. Each handler ignores notifications whose
 * sender is this panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MovieStudio.Interfaces;
using MovieStudio.Classes;

namespace MovieStudio.TimelinePanel
{
    public partial class ItemsBackgroundPanel : StackPanel
    {
        protected ITrackSynchronizer m_TrackSynchronizer = null;

        public ItemsBackgroundPanel(ITrackSynchronizer trackSynchronizer) : base() 
        {
            m_TrackSynchronizer = trackSynchronizer;
            InitializeComponent();
        }

        /// <summary>
        /// Maps a track and sub-track to the child index of its track border, with its spacer right
        /// after it. Example: if track 0 has 2 sub-tracks and track 1 has 3, then (1, 1) gives (2 +
        /// 1) × 2 = 6, so the border is child 6 and the spacer is child 7.
        /// </summary>
        private int TrackIndexToChildIndex(int nTrackIndex, int nTrackSubIndex)
        {
            int childIdx = 0;
            for (int i = 0; i < nTrackIndex; i++)
            {
                childIdx += m_TrackSynchronizer.GetTrackInfo(i).m_SubTracks.Count;
            }
            childIdx += nTrackSubIndex;//само за текущия трак
            childIdx *= 2;//едновременно мест в списъка е и трак "и" и spacer меджу траковете.

            return childIdx;
        }

        public void ForceTrackSizeChange(int nTrackIndex, int nTrackSubIndex, int nTrackUniqueId, object sender)
        {
            if (sender == this)
            {
                return;
            }

            int childIdx = TrackIndexToChildIndex(nTrackIndex, nTrackSubIndex);

            Border track = Children[childIdx] as Border;
            TrackInfo oInfo = m_TrackSynchronizer.GetTrackInfo(nTrackIndex);
            if (track != null && oInfo != null)
            {
                // Subtracting the spacer height makes the border and spacer together fill the
                // sub-track's full height.
                track.Height = oInfo.m_SubTracks[nTrackSubIndex].m_fHeight - GlobalDefines.timeline_spacer_height;
            }
        }
        public void OnCreateSubTrack(int nTrackIndex, int nTrackSubIndex, int nTrackUniqueId, TrackType type, object sender)
        {
            if (sender == this)
            {
                return;
            }

            int childIdx = TrackIndexToChildIndex(nTrackIndex, nTrackSubIndex);

            TrackInfo oInfo = m_TrackSynchronizer.GetTrackInfo(nTrackIndex);

            Border track = new Border();
            track.Background = (Brush)Application.Current.Resources["TimelinePanel.Track.BG.Color"];
            track.Height = oInfo.m_SubTracks[nTrackSubIndex].m_fHeight - GlobalDefines.timeline_spacer_height;
            Children.Insert(childIdx, track);

            Border spacer = new Border();
            spacer.Background = (Brush)Application.Current.Resources["TimelinePanel.Track.Spacer.Color"];
            spacer.Height = GlobalDefines.timeline_spacer_height;
            Children.Insert(childIdx + 1, spacer);
        }
        public void OnBeforeRemoveSubTrack(int nTrackIndex, int nTrackSubIndex, object sender)
        {
            if (sender == this)
            {
                return;
            }

            int childIdx = TrackIndexToChildIndex(nTrackIndex, nTrackSubIndex);

            // The spacer is removed first so that childIdx still points at the track border. In
            // the reverse order the spacer would shift into childIdx and the border would be left
            // behind.
            Children.RemoveAt(childIdx + 1);
            Children.RemoveAt(childIdx);
        }
    }
}
