/*
 * Page state for the converter step: a bindable list of video items and an output folder, both
 * exposed with change notification. ClearFiles empties the list on the UI thread, optionally
 * cancelling each item's background work first.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using MovieStudio.Classes.AccordionItems;
using System.Windows.Threading;
using System.Windows;
using Common;
using Common.Commands;
using System.Windows.Controls;

namespace MovieStudio.Convert.Classes
{
    public class ConverterPageData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The public field and the Files property share one collection. Replacing it through Files
        /// notifies bindings, but assigning the field directly does not.
        /// </summary>
        public ObservableCollection<VideoPreviewItem> m_aFiles = new ObservableCollection<VideoPreviewItem>();
        public ObservableCollection<VideoPreviewItem> Files
        {
            get { return m_aFiles; }
            set { m_aFiles = value; firePropertyChanged("Files"); }
        }

        /// <summary>
        /// Dispatcher.Invoke runs the clearing synchronously on the UI thread, which the bound
        /// ObservableCollection needs. When no Application exists, the list is left untouched.
        /// </summary>
        public void ClearFiles(bool bCancelPreviewWorkers)
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        // Cancelling comes before Clear because afterwards the items are no longer
                        // reachable from this list.
                        if (bCancelPreviewWorkers)
                        {
                            foreach (VideoPreviewItem videoPreviewItem in m_aFiles)
                                videoPreviewItem.CancelPendingThreads();
                        }

                        m_aFiles.Clear();
                    }
                    ));
            }
        }

        private Peru.Uri m_outputFolderURI;
        public Peru.Uri OutputFolderURI
        {
            get { return m_outputFolderURI; }
            set { m_outputFolderURI = value; firePropertyChanged("OutputFolderURI"); }
        }


        private void firePropertyChanged(String sPropertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(sPropertyName));
        }

    }
}
