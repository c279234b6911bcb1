/*
 * Holds the list of files to convert and the output folder, and raises PropertyChanged when either
 * one is replaced so bound views refresh. ClearFiles empties the list on the UI thread and can
 * stop each item's pending work first.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;

using MovieStudio.Classes.AccordionItems;

using Drawing = System.Drawing;

namespace MovieStudio.Convert.Classes
{   
    public class ConverterPageData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The public field and Files share one collection, but only the Files setter raises a
        /// notification.
        /// </summary>
        public ObservableCollection<VideoPreviewItem> m_aFiles = new ObservableCollection<VideoPreviewItem>();

        public ConverterPageData()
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

        /// <summary>
        /// Runs synchronously on the application's dispatcher, because views bound to an
        /// ObservableCollection expect its changes on that thread; with no current Application,
        /// nothing is cleared. Cancelling happens before Clear, while the items can still be
        /// reached through the list.
        /// </summary>
        public void ClearFiles(bool bCancelPreviewWorkers)
        {
            if (System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    if (bCancelPreviewWorkers)
                    {
                        foreach (var item in m_aFiles)
                        {
                            item.CancelPendingThreads();                            
                        }
                    }
                    m_aFiles.Clear();
                }));
            }            
        }

        private Peru.Uri m_outputFolderURI;

        public Peru.Uri OutputFolderURI
        {
            get { return m_outputFolderURI; }
            set { m_outputFolderURI = value; firePropertyChanged("OutputFolderURI"); }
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
