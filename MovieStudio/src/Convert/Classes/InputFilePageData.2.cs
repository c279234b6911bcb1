/*
 * Page state for the input-file step: a bindable list of video items. Replacing the whole list
 * through Files notifies bindings, while adding or removing items is reported by the
 * ObservableCollection itself.
 */
using System;
using System.ComponentModel;
using MovieStudio.Classes.AccordionItems;
using System.Collections.ObjectModel;

namespace MovieStudio.Convert.Classes
{
    public class InputFilePageData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Shared with the Files property. A direct assignment to this field raises no
        /// notification.
        /// </summary>
        public ObservableCollection<VideoPreviewItem> m_aFiles = new ObservableCollection<VideoPreviewItem>();
        public ObservableCollection<VideoPreviewItem> Files
        {
            get { return m_aFiles; }
            set { m_aFiles = value; firePropertyChanged("Files"); }
        }

        private void firePropertyChanged(String sPropertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(sPropertyName));
        }

    }
}
