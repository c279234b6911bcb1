using System;
using System.Windows;
using System.Windows.Controls;
using Common;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interfaces;

namespace MovieStudio
{
    /// <summary>
    /// UserControl for the visual representation of a single audio item
    /// Note that the file must stay at this namespace because the xaml file depends on this namespace!
    /// </summary>
    public partial class MusicItem : Controls.NotifyPropertyChangedUserControl, ITimelineVisualItem
    {
        private Classes.AudioItemDataDataContext m_data;

        public MusicItem()
        {
            this.InitializeComponent();
            init(null);
        }
        public MusicItem(AudioItemData data)
        {
            this.InitializeComponent();
            init(data);
        }

        /// <summary>
        /// Both constructors end here. With null data no item data is assigned; otherwise
        /// data.Clone(false) is stored rather than the caller's object, and the display name is
        /// refreshed.
        /// </summary>
        private void init(AudioItemData data)
        {
            m_data = new Classes.AudioItemDataDataContext();
            this.Height = Classes.GlobalDefines.timeline_musicitem_minimized_height;
            this.DataContext = m_data;

            if (data != null)
            {
                m_data.AudioItemData = data.Clone(false) as AudioItemData;
                m_data.updateDisplayName();
            }
        }

        /// <summary>
        /// This replaces the item data with a new AudioItemData rather than changing the current
        /// one. The display name is refreshed after Init so it reflects the new uri.
        /// </summary>
        public void setAudioUri(Peru.Uri uri, double duration)
        {
            m_data.AudioItemData = new AudioItemData();
            m_data.AudioItemData.Init(uri, duration);

            m_data.updateDisplayName();
        }

        public AudioItemData Data
        {
            get
            {
                return m_data.AudioItemData;
            }
        }


    }
}
