/*
 * Holds the data a video item's view binds to: the item itself, a normalize-analyzer progress
 * value and a set of preview images keyed by an integer timestamp. Changes to progress and images
 * raise PropertyChanged, and the image set is guarded by a lock on the dictionary, so images can
 * be added from one thread while another reads them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using MovieStudio.Interop.ItemData;

namespace MovieStudio.Classes
{
    public class VideoItemDataDataContext : INotifyPropertyChanged
    {
        VideoItemData m_videoItemData = null;
        public static readonly string VideoImagesPropertyName = "VideoImages";
        /// <summary>
        /// Keyed by timestamp, and shared between threads, so every read or write goes through a
        /// lock on this dictionary itself.
        /// </summary>
        Dictionary<int, ImageSource> m_videoImages = new Dictionary<int, ImageSource>();
        double m_fNormalizeAnalyzerProgress = 0;

        public double NormalizeAnalyzerProgress
        {
            get { return m_fNormalizeAnalyzerProgress; }
            set 
            { 
                m_fNormalizeAnalyzerProgress = value;
                // Only this setter and the image methods notify; assigning VideoItemData raises no
                // change event.
                firePropertyChanged("NormalizeAnalyzerProgress"); 
            }
        }

        public VideoItemData VideoItemData
        {
            get { return m_videoItemData; }
            set { m_videoItemData = value; }
        }

        public void ClearVideoImages()
        {
            lock (m_videoImages)
            {
                m_videoImages.Clear();
            }
            // The event is raised after the lock is released, so handlers that read VideoImages do
            // not run while the lock is still held.
            firePropertyChanged(VideoImagesPropertyName);
        }
        public Dictionary<int, ImageSource> VideoImages
        {
            get
            {
                Dictionary<int, ImageSource> result = null;
                lock (m_videoImages)
                {
                    // Returns a copy made under the lock, so callers can enumerate it while other
                    // threads keep adding images.
                    result = new Dictionary<int,ImageSource>(m_videoImages);
                }
                return result;
            }
        }

        public void PutTimestampedImage(int timestamp, ImageSource image)
        {
            lock (m_videoImages)
            {
                // A second image for a timestamp that is already present is dropped, and no change
                // event is raised for it.
                if (m_videoImages.ContainsKey(timestamp))
                    return;
                m_videoImages.Add(timestamp, image);
            }
            firePropertyChanged(VideoImagesPropertyName);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void firePropertyChanged(String name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
