/*
 * Timeline control for an audio clip that binds to itself and exposes a Caption taken from the
 * clip's URI filename. Both constructors fix the height to the music-item height, but only the
 * data constructor and setAudioUri compute the caption. Each of those raises a "Caption" change
 * notification so bindings refresh. setAudioUri replaces the held data object instead of changing
 * it, so a reference obtained earlier from Data still describes the old clip.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using MovieStudio.Classes;
using MovieStudio.Controls;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interfaces;
using Peru;
using Ash_Lang2.Interop;

namespace MovieStudio
{
    public partial class MusicItem : NotifyPropertyChangedUserControl, ITimelineVisualItem
    {
        private AudioItemData m_data = new AudioItemData();
        private string m_sDisplayName;

        public MusicItem()
        {
            InitializeComponent();
            this.DataContext = this;
            this.Height = GlobalDefines.timeline_musicitem_height;
            m_sDisplayName = string.Empty;
        }

        public MusicItem(AudioItemData data)
        {
            InitializeComponent();
            m_data = data;
            this.DataContext = this;
            this.Height = GlobalDefines.timeline_musicitem_height;
            updateDisplayName();

        }

        /// <summary>
        /// A null URI gives an empty caption rather than an exception, and the notification fires
        /// in both cases.
        /// </summary>
        private void updateDisplayName()
        {
            if (m_data.URI != null)
            {
                m_sDisplayName = m_data.URI.Filename;
            }
            else
                m_sDisplayName = string.Empty;
            firePropertyChanged("Caption");
        }

        #region public Interface
        public string Caption
        {
            get { return this.m_sDisplayName; }
        }

        public void setAudioUri(Peru.Uri uri, double duration)
        {
            m_data = new AudioItemData();
            m_data.Init(uri, duration);
            updateDisplayName();
        }

        public AudioItemData Data
        {
            get
            {
                return this.m_data;
            }
        }

        #endregion

        #region ITimelineVisualItem Members

        /// <summary>
        /// Audio items never show resize handles, so the setter ignores the value.
        /// </summary>
        public bool DisplayResizers
        {
            set { }
        }

        #endregion
    }
}
