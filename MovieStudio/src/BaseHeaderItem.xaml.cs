using System.Windows;
using System.Windows.Controls;

namespace MovieStudio
{
    public class BaseHeaderItem : Controls.NotifyPropertyChangedUserControl
    {
        protected int m_nTrackIndex;
        protected int m_nTrackUniqueId;
        protected Interfaces.TrackType m_TrackType;
        protected int m_nSizeControlState;// 0 - 1 strip only; 1- strip + full ; 2 - full only
        protected Interfaces.ITrackButtonListener m_ButtonListener;

        /// <summary>
        /// ctor - NOTE: m_nSizeControlState default value depend on track type
        /// </summary>
        public BaseHeaderItem(int nTrackIndex, int nTrackUniqueId, Interfaces.TrackType type, Interfaces.ITrackButtonListener buttonListener)
        {
            m_nTrackIndex = nTrackIndex;
            m_nTrackUniqueId = nTrackUniqueId;
            m_TrackType = type;
            m_ButtonListener = buttonListener;
            // Music tracks start in state 1 with the max button shown; other tracks start in state
            // 0 with neither button shown.
            m_nSizeControlState = (m_TrackType == Interfaces.TrackType.Music) ? 1 : 0;
        }

        public int UniqueId
        {
            get
            {
                return m_nTrackUniqueId;
            }
        }

        /// <summary>
        /// Should be bined in the derived c'tor only, not to initialized before initial binding
        /// </summary>
        public Visibility MaxButtonVisible
        {
            get
            {
                // Hidden rather than Collapsed, so the header keeps the button's space.
                return (m_nSizeControlState != 1) ? Visibility.Hidden : Visibility.Visible;
            }
        }

        /// <summary>
        /// Should be bined in the derived c'tor only, not to initialized before initial binding
        /// </summary>
        public Visibility MinButtonVisible
        {
            get
            {
                return (m_nSizeControlState != 2) ? Visibility.Hidden : Visibility.Visible;
            }
        }

        protected void maxButton_Click(object sender, RoutedEventArgs e)
        {
            m_ButtonListener.OnMinMaxClicked(false, m_nTrackIndex, m_nTrackUniqueId);
            // The listener hears false for a maximize; only music tracks move to state 2 and show
            // the min button, others stay at 0.
            m_nSizeControlState = (m_TrackType == Interfaces.TrackType.Music) ? 2 : 0;
            firePropertyChanged("MaxButtonVisible");
            firePropertyChanged("MinButtonVisible");
        }

        protected void minButton_Click(object sender, RoutedEventArgs e)
        {
            m_ButtonListener.OnMinMaxClicked(true, m_nTrackIndex, m_nTrackUniqueId);
            // Back to state 1 for music tracks; both visibilities are raised because the buttons
            // swap.
            m_nSizeControlState = (m_TrackType == Interfaces.TrackType.Music) ? 1 : 0;
            firePropertyChanged("MaxButtonVisible");
            firePropertyChanged("MinButtonVisible");
        }
    }
}
