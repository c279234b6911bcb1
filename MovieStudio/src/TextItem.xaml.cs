/*
 * Shows a text item as a timeline control whose caption is the item's text. DataContext is the
 * control itself, so the XAML binds to Caption and Data. One constructor builds a new TextItemData
 * from a text and a duration with fixed layout and font defaults; the other wraps an existing
 * item.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interfaces;
using Common;

namespace MovieStudio
{
    /// <summary>
    /// Interaktionslogik für TextItem.xaml
    /// </summary>
    public partial class TextItem : Controls.NotifyPropertyChangedUserControl, ITimelineVisualItem
    {
        #region private Members

        /// <summary>
        /// Replaced entirely by the constructor that takes a TextItemData.
        /// </summary>
        private TextItemData m_data = new TextItemData();

        #endregion

        #region Constructors

        public TextItem(String sText, double fDuration)
        {
            this.InitializeComponent();

            this.DataContext = this;

            // A new item starts with a reference id of -1 and a start time of 0.
            m_data.ReferenceId = -1;

            m_data.StartTime = 0.0;
            m_data.Duration = fDuration;
            m_data.Text = sText;
            // Position, alignment and color are given as fractions; alignment 0.5, 0.5 is the
            // middle on both axes.
            m_data.TargetRect = new MovieStudioRect(0.10, 0.10, 0.80, 0.80);
            m_data.ContentAlign = new MovieStudioAlign(0.5, 0.5);
            m_data.FontSize = 72;
            m_data.FontColor = new MovieStudioColor(1, 1, 1, 1);
            m_data.FontFamily = "Arial";

            this.Height = Classes.GlobalDefines.timeline_textitem_height;
        }

        private void m_data_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Caption is read from m_data.Text, so a data change is reported as a Caption change.
            firePropertyChanged("Caption");
        }

        public TextItem(TextItemData data)
        {
            this.InitializeComponent();

            this.DataContext = this;

            // Keeps the caller's instance rather than a copy, so changes made through Data reach
            // the caller's object.
            m_data = data;

            this.Height = Classes.GlobalDefines.timeline_textitem_height;
        }
        #endregion

        #region ITimelineVisualItem Interface

        public string Caption
        {
            get
            {
                return m_data.Text;
            }
        }

        /// <summary>
        /// data object
        /// </summary>
        public TextItemData Data
        {
            get
            {
                return m_data;
            }
        }

        #endregion
    }
}
