/*
 * Display model for one file's conversion progress: the source item, a progress image and a
 * percentage. Each of them raises PropertyChanged when set, so a bound view updates.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using MovieStudio.Classes.AccordionItems;
using System.Windows;

namespace MovieStudio.Convert.Classes
{
    public class ConverterProgressItem : INotifyPropertyChanged
    {

        private VideoPreviewItem m_item;

        public VideoPreviewItem Item
        {
            get { return m_item; }
            set
            {
                m_item = value;
                firePropertyChanged("Item");
                
            }
        }
        

        private ImageSource m_progressImage;

        public ImageSource ProgressImage
        {
            get { return m_progressImage; }
            set { m_progressImage = value; firePropertyChanged("ProgressImage"); }
        }

        private double m_progress;

        /// <summary>
        /// The percentage text is derived from this value, so both property names are raised.
        /// </summary>
        public double Progress
        {
            get { return m_progress; }
            set
            {
                m_progress = value;
                firePropertyChanged("Progress");
                firePropertyChanged("ProgressPercentagText");
                
            }
        }

        /// <summary>
        /// Rounds to a whole number in the current culture's number format, so 42.6 gives "43 %".
        /// </summary>
        public string ProgressPercentagText
        {
            get { return m_progress.ToString("N0") + " %"; }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        private void firePropertyChanged(string sName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(sName));
            }
        }

      
        /// <summary>
        /// Always returns Visible; no state of the item hides it.
        /// </summary>
        public Visibility IsItemVisible
        {
            get
            {
                return Visibility.Visible;
            }
        }

        public ConverterProgressItem()
        {

        }
       

    }
}
