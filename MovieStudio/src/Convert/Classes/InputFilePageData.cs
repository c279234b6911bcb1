/*
 * Holds the input files as an observable list for binding, and raises PropertyChanged only when
 * the whole collection is replaced through Files; the collection itself reports the changes made
 * inside it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;

using MovieStudio.Classes.AccordionItems;

using Drawing = System.Drawing;

namespace MovieStudio.Convert.Classes
{   
    public class InputFilePageData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The field and Files refer to one shared collection; assigning the field raises no
        /// notification.
        /// </summary>
        public ObservableCollection<VideoPreviewItem> m_aFiles = new ObservableCollection<VideoPreviewItem>();

        public InputFilePageData()
        {
        }

        public ObservableCollection<VideoPreviewItem> Files
        {
            get { return m_aFiles; }
            set
            {
                m_aFiles = value;
                firePropertyChanged("Files");

            }
        }

        private void firePropertyChanged(string sPropertyName)
        {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(sPropertyName));
                }
           
        }
       
    }

}
