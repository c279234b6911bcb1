/*
 * Serves as a data-binding source for a video item's display, holding codec details for a caption
 * and preview images keyed by integer timestamp. The images live in a dictionary guarded by a lock
 * on itself, and readers receive a copy. Every image change raises PropertyChanged for the images,
 * the caption-visibility flag and the caption.
 */
using System;
using System.Collections.Generic;

using System.Windows.Media;
using System.ComponentModel;
using System.Windows;
using MovieStudio.Interop.ItemData;
using Ash_Lang2.Interop;
using MovieStudio.Properties;

using static Amf2_Mediainfo.Interop.Stream;

namespace MovieStudio.Classes
{
    public class VideoItemDataDataContext : INotifyPropertyChanged
    {
        public static readonly string VideoImagesPropertyName = "VideoImages";

        private VideoItemData m_videoItemData;

        public VideoItemDataDataContext()
        {
            AudioChannelCount = 0;
            VideoCodecID = default(CodecIDs);
            AudioCodecID = default(CodecIDs);
            Title = "";
        }



        private double m_fNormalizeAnalyzerProgress;
        public double NormalizeAnalyzerProgress
        {
            get { return m_fNormalizeAnalyzerProgress; }
            set
            {
                m_fNormalizeAnalyzerProgress = value;
                firePropertyChanged("NormalizeAnalyzerProgress");
            }
        }

        /// <summary>
        /// Guarded by locking the dictionary itself; every member that touches it takes that lock.
        /// </summary>
        private Dictionary<int, ImageSource> m_videoImages = new Dictionary<int, ImageSource>();
        public bool DoDisplayInfoCaption
        {
            get
            {
                int nVideoImageCount = 0;

                lock( m_videoImages )
                {
                    nVideoImageCount = m_videoImages.Count;
                }

                // True only from three images upward.
                return nVideoImageCount > 2;
            }
        }


        public string Caption
        {
            get
            {
                // The localized template's %VIDEO% and %AUDIO% placeholders receive the codec
                // names, and the title sits on its own first line.
                return Title + "\n" +
                    Lang._("MovieStudio.Classes.AccordionItems.VideoPreviewItem.CodecInformation", "Codec: %VIDEO% / %AUDIO%")
                    .Replace( "%VIDEO%", utils.CodecIdToA(VideoCodecID) )
                    .Replace( "%AUDIO%", utils.CodecIdToA(AudioCodecID))
                    ;
            }
        }

        /// <summary>
        /// Only Caption is announced. Assigning the codec or title properties directly raises
        /// nothing, and the channel count never appears in the caption.
        /// </summary>
        public void updateCodecInformation(int nAudioChannelCount, CodecIDs _AudioCodecID, CodecIDs _VideoCodecID, string sTitle)
        {
            AudioChannelCount = nAudioChannelCount;
            VideoCodecID = _VideoCodecID;
            AudioCodecID = _AudioCodecID;
            Title = sTitle;

            firePropertyChanged("Caption");
        }

        public int AudioChannelCount{get;set;}
        public CodecIDs VideoCodecID { get; set; }
        public CodecIDs AudioCodecID { get; set; }
        public string Title { get; set; }


        public VideoItemData VideoItemData
        {
            get { return m_videoItemData; }
            set
            {
                m_videoItemData = value;
            }
        }

        public void ClearVideoImages()
        {
            lock (m_videoImages)
            {
                m_videoImages.Clear();

                // These events are raised while the lock is held, so handlers run inside it on the
                // calling thread.
                firePropertyChanged(VideoImagesPropertyName);
                firePropertyChanged("DoDisplayInfoCaption");
                firePropertyChanged("Caption");
            }
        }


        public Dictionary<int, ImageSource> VideoImages
        {
            get
            {
                lock (m_videoImages)
                {
                    // Returns a snapshot, so callers can enumerate it while other threads add
                    // images.
                    return new Dictionary<int, ImageSource>(m_videoImages);
                }
            }
        }

        public void PutTimestampedImage(int timestamp, ImageSource image)
        {
            lock (m_videoImages)
            {
                // The first image for a timestamp wins; a duplicate is dropped and no events are
                // raised.
                if (m_videoImages.ContainsKey(timestamp)) return;
                m_videoImages.Add(timestamp, image);
            }

            // Raised after the lock is released, on whichever thread added the image.
            firePropertyChanged(VideoImagesPropertyName);
            firePropertyChanged("DoDisplayInfoCaption");
            firePropertyChanged("Caption");
        }


        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void firePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        #endregion
    }
}
