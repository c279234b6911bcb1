/*
 * Wraps a text item's data in a timeline control that binds to itself. One constructor builds new
 * data with default placement, alignment, a font size of 72, colour and the Arial font family. The
 * other takes existing data as given. Caption reads the data's Text on each access, and Data
 * returns the same object to callers.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using MovieStudio.Controls;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for TextItem.xaml
    /// </summary>
    public partial class TextItem : NotifyPropertyChangedUserControl, Interfaces.ITimelineVisualItem
    {
        /// <summary>
        /// The data-taking constructor replaces this instance, so only the text-and-duration
        /// constructor uses the object created here.
        /// </summary>
        private Interop.ItemData.TextItemData m_data = new Interop.ItemData.TextItemData();

        public TextItem(string sText, double fDuration)
        {
            this.InitializeComponent();
            // XAML bindings such as Caption resolve against this control.
            this.DataContext = this;

            m_data.ReferenceId = -1;
            m_data.StartTime = 0;
            m_data.Duration = fDuration;
            m_data.Text = sText;
            m_data.TargetRect = new Interop.ItemData.MovieStudioRect(0.1, 0.1, 0.8, 0.8);
            m_data.ContentAlign = new Interop.ItemData.MovieStudioAlign(0.5, 0.5);
            m_data.FontSize = 72;
            m_data.FontColor = new Interop.ItemData.MovieStudioColor(1, 1, 1, 1);
            m_data.FontFamily = "Arial";
            // The height comes from a shared timeline constant, not from the text or font size.
            this.Height = Classes.GlobalDefines.timeline_textitem_height;
        }
        void m_data_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            firePropertyChanged("Caption");
        }

        public TextItem(Interop.ItemData.TextItemData data)
        {
            this.InitializeComponent();
            this.DataContext = this;

            // No defaults are applied on this path; every field keeps the value the caller set.
            m_data = data;
            this.Height = Classes.GlobalDefines.timeline_textitem_height;
        }

        public string Caption
        {
            get { return m_data.Text; }
        }

        public Interop.ItemData.TextItemData Data
        {
            get { return m_data; }
        }

        #region ITimelineVisualItem Members

        public bool DisplayResizers
        {
            set
            {
                
            }
        }

        #endregion
    }
}
