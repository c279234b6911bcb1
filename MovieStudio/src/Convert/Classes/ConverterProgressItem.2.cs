/*
 * Bindable progress state for one video being converted: the source item, a progress image, a
 * numeric progress value and a formatted percentage string derived from that value. Setting
 * Progress raises change notifications for both the value and the text, so bound views refresh
 * together.
 */
using System;
using System.ComponentModel;
using MovieStudio.Classes.AccordionItems;
using System.Windows.Media;
using MovieStudio.Convert.Controls;
using MovieStudio.Resources;

namespace MovieStudio.Convert.Classes
{
    public class ConverterProgressItem : INotifyPropertyChanged
    {
        ////////////////////////////////////////////////////////////////////////////////////////////////////
        #region Custom Events 
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion // Custom Events 

        private VideoPreviewItem m_item;
        public VideoPreviewItem Item
        {
            get { return m_item; }
            set { m_item = value; firePropertyChanged("Item"); }
        }

        private ImageSource m_progressImage;
        public ImageSource ProgressImage
        {
            get { return m_progressImage; }
            set { m_progressImage = value; firePropertyChanged("ProgressImage"); }
        }

        private double m_progress;
        public double Progress
        {
            get { return m_progress; }
            set 
            { 
                m_progress = value; 
                firePropertyChanged("Progress");
                // ProgressPercentagText has no setter of its own, so its change must be announced
                // here or the bound text would go stale.
                firePropertyChanged("ProgressPercentagText");
            }
        }
        public String ProgressPercentagText
        {
            get
            {
                // N0 rounds to whole numbers and adds the current culture's group separators. For
                // example, 42.6 gives "43 %". The value is printed as stored, with no scaling.
                return m_progress.ToString("N0") + " %";
            }
        }

        private void firePropertyChanged(String sName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(sName));
        }
    }
}
