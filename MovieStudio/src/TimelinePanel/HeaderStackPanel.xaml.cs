/*
 * Keeps a vertical stack of track-header visuals in step with the tracks held by the
 * ITrackSynchronizer. Each sub-track owns two adjacent children: a background Border that holds a
 * TrackHeaderItem, then a spacer Border. Synchronizer notifications insert, resize or remove such
 * a pair. The child index of a pair is derived from the sub-track counts that the synchronizer
 * reports.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MovieStudio.Interfaces;
using MovieStudio.Classes;

namespace MovieStudio.TimelinePanel
{
    /// <summary>
    /// Interaction logic for HeaderStackPanel.xaml
    /// </summary>
    public partial class HeaderStackPanel : StackPanel
    {
        
        /// <summary>
        /// Source of TrackInfo (sub-track lists and heights) that every index and height
        /// calculation in this panel reads.
        /// </summary>
        protected ITrackSynchronizer m_TrackSynchronizer;

        public HeaderStackPanel(ITrackSynchronizer trackSynchronizer)
        {
            m_TrackSynchronizer = trackSynchronizer;
            InitializeComponent();
        }

        /// <summary>
        /// Sums the sub-track counts of all earlier tracks, adds the sub-index, then doubles the
        /// total. Example: track 0 has 2 sub-tracks and track 1 has 3, so track 1 sub 1 gives (2 +
        /// 1) * 2 = 6.
        /// </summary>
        private int TrackIndexToChildIndex(int nTrackIndex, int nTrackSubIndex)
        {
            int nIndex = 0;
            for (int count = 0; count < nTrackIndex; count++)
            {
               nIndex += m_TrackSynchronizer.GetTrackInfo(count).m_SubTracks.Count;                  
            }

            nIndex += nTrackSubIndex;
            // Doubled because every sub-track occupies a background child followed by a spacer
            // child, so a background always sits at an even index.
            nIndex *= 2;
            return nIndex;
        }

        public void ForceTrackSizeChange(int nTrackIndex,int nTrackSubIndex, int nTrackUniqueId, object sender)
        {
            // The same handler receives notifications that this panel raised itself, which are
            // ignored here.
            if(sender == this)
            {
                // avoid raising an event that I just send
                return;
            }

            int nIndex = TrackIndexToChildIndex(nTrackIndex, nTrackSubIndex);

            // The "as" cast yields null when the child at that index is not a Border, and the
            // resize is then skipped.
            Border border = this.Children[nIndex] as Border;
            
            TrackInfo inf= m_TrackSynchronizer.GetTrackInfo(nTrackIndex);
            if (border != null && inf != null)
            {                
                // The header fills the sub-track height minus the spacer below it, so background
                // plus spacer adds up to the sub-track height.
                border.Height = inf.m_SubTracks[nTrackSubIndex].m_fHeight - GlobalDefines.timeline_spacer_height;
            }            
        }

        public void OnCreateSubTrack(int nTrackIndex, int nTrackSubIndex, int nTrackUniqueId, TrackType type, object sender, ITrackButtonListener buttonListener)
        {
            if (sender == this)
            {
                // avoid raising an event that I just send
                return;
            }

            // Computed from the counts of earlier tracks only, so those counts must be current
            // when this runs. The new pair goes in at that index and pushes later pairs down by
            // two.
            int nInsertIndex = TrackIndexToChildIndex(nTrackIndex, nTrackSubIndex);

            TrackInfo trackInfo = m_TrackSynchronizer.GetTrackInfo(nTrackIndex);

            Border borderBackground = new Border();
            borderBackground.Background =(Brush) Application.Current.Resources["TimelinePanel.Track.BG.Color"];
            // Reads the new sub-track's height from the synchronizer, so its TrackInfo must
            // already contain that sub-track.
            borderBackground.Height = trackInfo.m_SubTracks[nTrackSubIndex].m_fHeight - GlobalDefines.timeline_spacer_height;
      
            borderBackground.Child = new TrackHeaderItem(nTrackIndex, nTrackUniqueId, type, buttonListener);
            this.Children.Insert(nInsertIndex,borderBackground);

            // insert spacer after it 
            Border borderSpacer = new Border();
            borderSpacer.Background = (Brush)Application.Current.Resources["TimelinePanel.Track.Spacer.Color"];
            borderSpacer.Height = GlobalDefines.timeline_spacer_height;
            // Goes directly after the background so the background-then-spacer order that
            // TrackIndexToChildIndex relies on holds.
            this.Children.Insert(nInsertIndex + 1, borderSpacer);

        }

        public void OnBeforeRemoveSubTrack(int nTrackIndex,  int nTrackSubIndex, object sender)
        {
            if (sender == this)
            {
                // avoid raising an event that I just send
                return;
            }

            int nRemoveIndex = TrackIndexToChildIndex(nTrackIndex, nTrackSubIndex);
                        
            // The spacer at index + 1 is removed first. Removing the background first would shift
            // the spacer down to nRemoveIndex, and the second call would then delete the next
            // sub-track's background.
            this.Children.RemoveAt(nRemoveIndex + 1);
            this.Children.RemoveAt(nRemoveIndex);
                     
        }

        
      
       
    }
}
