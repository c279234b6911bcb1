/*
 * Shows an audio file as a preview list item whose duration and channel count are filled in later.
 * The constructor places an AudioPreviewItemWorker on the ItemPreviewResolver queue. The worker's
 * doWork opens the file and reads its duration, and for some extensions also reads the channel
 * count through media info. It then posts updateDurationAndChannelCount and finishedWorker to the
 * application dispatcher. A non-null m_worker means loading is still pending: finishedWorker
 * clears it, sets the error flag from the duration and caches items that loaded correctly.
 * Properties that need the data call EnsureItemInitialized, which runs or waits for the worker and
 * pumps UI events until it has finished.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;
using Common;
using Point=System.Drawing.Point;
using Rectangle=System.Drawing.Rectangle;
using MovieStudio.Interop;
using MovieStudio.Interop.Audio;
using Common.Logging.Classes;
using System.Collections.Generic;
using Amf2_Mediainfo.Interop;
using Adav2Interop;
using System.Reflection;
using Ash_Lang2.Interop;

namespace MovieStudio.Classes.AccordionItems
{
    [Serializable]
    public class AudioPreviewItem : IUriBasedPreviewItem
    {
        /// <summary>
        /// Records the executing assembly's full name in each instance, so a serialized item
        /// carries the assembly version it was created with.
        /// </summary>
        protected string m_sAssemblyVersion = Assembly.GetExecutingAssembly().FullName;
        protected Peru.Uri m_uri;
        protected string m_sLabel;
        protected string m_sLabelWithExtension;
        protected bool m_bSelected;
        /// <summary>
        /// Duration as reported by AudioSource; a value of 1e-05 or less after loading marks the
        /// item as failed.
        /// </summary>
        protected double m_fDuration;
        protected bool m_bError;
        protected int m_nChannelCount;

        /// <summary>
        /// The worker, the logger and the PropertyChanged event are excluded from serialization. A
        /// deserialized item therefore has no worker and counts as already loaded.
        /// </summary>
        [NonSerialized]
        protected ItemPreviewResolverWorker m_worker ;

        [NonSerialized]
        static private readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Parameterless constructor that sets no fields and enqueues no worker, so the item starts
        /// in the loaded state.
        /// </summary>
        internal AudioPreviewItem()
        {
        }

        public AudioPreviewItem(Peru.Uri uri)
        {
            m_bSelected = false;
            m_uri = uri;
            m_fDuration = 0;
            m_sLabelWithExtension = Peru.Pathes.GetFilename(uri);
            m_sLabel = Peru.Pathes.GetFileNameWithoutExtension(uri);
            m_bError = false;

            // The queue is used as-is, without moving the item to the front. MoveWorkerToFront can
            // raise its priority later.
            m_worker = new AudioPreviewItemWorker(this);
            ItemPreviewResolver.Instance.EnqueueItem(m_worker);
            firePropertyChanged("IsLoadingActive");
        }

#region IPreviewItem Members
        public string AssemblyVersion
        {
            get
            {
                return m_sAssemblyVersion;
            }
        }

        /// <summary>
        /// Reading this property blocks until loading has finished (see EnsureItemInitialized); the
        /// count is 0 when it could not be read.
        /// </summary>
        public int AudioChannelCount
        {
            get
            {
                EnsureItemInitialized();
                return m_nChannelCount;
            }
        }

        /// <summary>
        /// Setting Aborted makes a running doWork skip the result dispatch. If the worker was still
        /// queued and could be removed, the item is finished immediately: with duration still 0 it
        /// ends up marked as an error.
        /// </summary>
        public void CancelPendingThreads()
        {
            if (m_worker != null)
            {
                m_worker.Aborted = true;
                if (ItemPreviewResolver.Instance.DequeueItem(m_worker))
                {
                    finishedWorker();
                }
            }
        }

        public bool IsPicture
        {
            get
            {
                return false;
            }
        }

        public string CodecInformationStringAsync
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Non-empty only for more than two channels: 6 gives the multi-channel text, while 2 or 0
        /// give an empty string.
        /// </summary>
        public string AudioChannelsStringAsync
        {
            get
            {
                if (m_nChannelCount > 2)
                {
                    return Lang._("MovieStudio.Classes.AccordionItems.AudioPreviewItem.AudioChannels.MultiChannel", "Multi channel audio");
                }

                return string.Empty;
            }
        }

        public string ResolutionStringAsync
        {
            get
            {
                return string.Empty;
            }
        }

        public void MoveWorkerToFront()
        {
            ItemPreviewResolver.Instance.MoveToFront(m_worker);
        }

        public bool IsLoadingActive
        {
            get
            {
                return ItemPreviewResolver.Instance.IsEnabled;
            }
        }

        public bool IsLoading
        {
            get
            {
                return (m_worker != null);
            }
        }

        public void ReloadThumbnail()
        {
           
            RefreshSize();
        }

        /// <summary>
        /// Drops the leading dot and uppercases, so ".mp3" gives "MP3". A lone "." or no extension
        /// gives an empty string.
        /// </summary>
        public string Extension
        {
            get
            {
                if (m_uri.HasFileExtension)
                {
                    string filterFileExtension = m_uri.FileExtension;

                    // get file extension without leading dot character
                    if (filterFileExtension.Length > 1)
                    {
                        return filterFileExtension.Substring(1).ToUpper();
                    }
                }

                return string.Empty;
            }
        }

        public bool Error
        {
            get
            {
                return m_bError;
            }
        }

        public string DurationStringAsync
        {
            get
            {
                return string.Empty;
            }
        }

        public bool IsDolbyAudioCodecAsync
        {
            get
            {
                return false;
            }
        }

        public string LabelWithExtension
        {
            get
            {
                return m_sLabelWithExtension;
            }
        }

        /// <summary>
        /// Like AudioChannelCount, this blocks until loading has finished.
        /// </summary>
        public double Duration
        {
            get
            {
                EnsureItemInitialized();
                return m_fDuration;
            }
        }

        public double SelectedOpacity
        {
            get
            {
                if (m_bSelected)
                    return 1;
                return 0;
            }
        }

        /// <summary>
        /// Raises both Selected and SelectedOpacity, because the opacity (1 or 0) is derived from
        /// this flag.
        /// </summary>
        public bool Selected
        {
            get
            {
                return m_bSelected;
            }
            set
            {
                m_bSelected = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Selected"));
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectedOpacity"));
                }
            }
        }

        public Peru.Uri Uri
        {
            get
            {
                return m_uri;
            }
            // Only the labels are recomputed for the new URI; the duration and channel count
            // already loaded are kept.
            set
            {
                m_uri = value;
                m_sLabel = Peru.Pathes.GetFileNameWithoutExtension(m_uri);
                m_sLabelWithExtension = Peru.Pathes.GetFilename(m_uri);

                firePropertyChanged("Label");
                firePropertyChanged("LabelWithExtension");
            }
        }

        public string Label
        {
            get
            {
                return m_sLabel;
            }
        }

        public double ImageWidth
        {
            get
            {
                return MainWindow.Instance.GetVideoFileListItemScaleValue();
            }
        }

        /// <summary>
        /// Derived from the list's scale value: a scale of 100 gives a width of 100 and a height of
        /// 120.
        /// </summary>
        public double ImageHeight
        {
            get
            {
                return MainWindow.Instance.GetVideoFileListItemScaleValue() * 1.2;
            }
        }

        public System.Windows.Media.Imaging.BitmapSource PreviewImage
        {
            get
            {
                return utils.getImageSourceFromResourceFile("/Resources/folder_music.png", false);
            }
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        private void firePropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Does nothing when loading is done. Otherwise it runs EnsureItemInitializedNoProgress
        /// under an endless progress display, then pumps dispatcher events until m_worker is
        /// cleared. That clearing happens only when the finishedWorker posted by doWork runs on the
        /// dispatcher.
        /// </summary>
        public void EnsureItemInitialized()
        {
            if (m_worker == null)
                return;

            MainWindow.Instance.RunLongOperationWithEndlessProgress(delegate(System.Threading.ManualResetEvent abortSignal)
                                                                    {
                                                                        EnsureItemInitializedNoProgress();
                                                                    }, false);

            while ((m_worker != null))
            {
                ((Common.AshApplication)System.Windows.Application.Current).DoEvents();
            }
        }

        /// <summary>
        /// If the worker can still be taken off the queue, doWork runs inline on this thread. If
        /// not, the worker has already been taken, and this polls every 250 ms up to 120 times,
        /// about 30 seconds, before setting the error flag.
        /// </summary>
        public void EnsureItemInitializedNoProgress()
        {
            if (m_worker == null)
                return;

            if (!ItemPreviewResolver.Instance.DequeueItem(m_worker))
            {
                int nCtr = 0;

                while (m_worker != null)
                {
                    nCtr++;
                    if (nCtr > 120)
                    {
                        m_bError = true;
                        break;
                    }
                    Thread.Sleep(250);
                }
            }
            else
            {
                if (m_worker != null)
                    m_worker.doWork();
            }

            // doWork posts finishedWorker with BeginInvoke, so m_worker is cleared only after the
            // dispatcher processes that message; pumping events lets it run.
            while (m_worker != null)
            {
                ((Common.AshApplication)System.Windows.Application.Current).DoEvents();
            }
        }


        /// <summary>
        /// Called on the dispatcher once per worker, after updateDurationAndChannelCount when
        /// results exist. Only items with a usable duration go into the VideoPreviewItemCache.
        /// </summary>
        internal void finishedWorker()
        {
            m_bError = (m_fDuration <= 1e-05);
            m_worker = null;
            firePropertyChanged("IsLoading");
            firePropertyChanged("Error");

            if (!m_bError)
            {
                VideoPreviewItemCache.Instance.CacheItem(this);
            }
        }

        /// <summary>
        /// Raises IsLoading here as well, although m_worker is cleared only by the following
        /// finishedWorker call.
        /// </summary>
        internal void updateDurationAndChannelCount(double fDuration, int nChannelCount)
        {
            m_fDuration = fDuration;
            m_nChannelCount = nChannelCount;
            firePropertyChanged("Duration");
            firePropertyChanged("AudioChannelsStringAsync");
            firePropertyChanged("IsLoading");
        }

        public void RefreshSize()
        {
            firePropertyChanged("ImageWidth");
            firePropertyChanged("ImageHeight");
        }
#endregion
    }

    /// <summary>
    /// Queue entry that loads one AudioPreviewItem. Only .ac3, .wav and .wvx files get the extra
    /// media-info lookup for channel count and codec.
    /// </summary>
    internal class AudioPreviewItemWorker : ItemPreviewResolverWorker
    {
        private AudioPreviewItem m_data;
        static private readonly Common.Logging.Interfaces.ILog Log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();
        private List<string> m_aMultichannelExtensionList = new List<string>();
        
        public AudioPreviewItemWorker(AudioPreviewItem data)
        {
            m_data = data; 
            Aborted = false;

            m_aMultichannelExtensionList.Add(".ac3");
            m_aMultichannelExtensionList.Add(".wav");
            m_aMultichannelExtensionList.Add(".wvx");
        }

        public bool Aborted
        {
            get;
            set;
        }

        /// <summary>
        /// Opens the audio source for its duration and posts the results to the dispatcher. If
        /// nothing was dispatched, because of an abort or an exception, it still posts
        /// finishedWorker so waiting callers stop. m_data is cleared at the end, so a second call
        /// does nothing.
        /// </summary>
        public void doWork()
        {
            bool dispatched = false;
            try
            {
                // Without an application or an item there is no dispatcher to post to. m_data is
                // cleared, so the fallback below posts nothing either.
                if ((System.Windows.Application.Current == null) || (m_data == null))
                {
                    m_data = null;
                    return;
                }

                using (AudioSource input = new AudioSource(m_data.Uri))
                {
                    if (!input.IsOpened)
                        input.Open();

                    if (!Aborted)
                    {
                        var dispatcherData = new DispatcherData
                                             {
                                                 Data = m_data,
                                                 Duration = input.Duration,
                                                 Aborted = Aborted,
                                                 AudioChannelCount = 0,
                                                 AudioCodecID = default(Amf2_Mediainfo.Interop.Stream.CodecIDs),
                                             };

                        // The media-info lookup runs only when one of these features is enabled.
                        // Its failures are swallowed, so the duration is still reported with a
                        // channel count of 0.
                        if (Moviestudio.Instance.GetFeatures().EnableMultiChannelEncoding || Moviestudio.Instance.GetFeatures().EnableCodecInformation)
                        {
                            try
                            {
                                // The comparison lowercases the extension, so ".WAV" matches. Only
                                // the first audio stream is read.
                                if (m_aMultichannelExtensionList.Contains(m_data.Uri.FileExtension.ToLower()))
                                {
                                    using (MediaFile mediaFileInfo = MediaInfoManager.GetMediaFileInfo(m_data.Uri))
                                    {
                                        if (mediaFileInfo != null && mediaFileInfo.AudioStreamCount > 0)
                                        {
                                            using (AudioStream audioStream = mediaFileInfo.GetAudioStream(0))
                                            {
                                                dispatcherData.AudioChannelCount = audioStream.ChannelCount;
                                                dispatcherData.AudioCodecID = audioStream.CodecID;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // silently ignore
                            }
                        }

                        if (App.Current != null)
                        {
                            // Set before BeginInvoke, so the fallback below does not post
                            // finishedWorker a second time.
                            dispatched = true;
                            App.Current.Dispatcher.BeginInvoke(new Action<DispatcherData>(delegate(DispatcherData data)
                                                                     {
                                                                         if (!data.Aborted)
                                                                         {
                                                                             dispatcherData.Data.updateDurationAndChannelCount(dispatcherData.Duration, dispatcherData.AudioChannelCount);
                                                                             dispatcherData.Data.finishedWorker();
                                                                         }
                                                                     }), dispatcherData);
                        }
                    }

                    if (input.IsOpened)
                        input.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            // Covers the case where loading was aborted or failed before dispatch. finishedWorker
            // clears m_worker, so EnsureItemInitialized does not wait forever.
            if (!dispatched)
            {
                if ((m_data != null) && (App.Current != null))
                {
                    App.Current.Dispatcher.BeginInvoke(new Action<AudioPreviewItem> (delegate(AudioPreviewItem dispatcherData)
                                                         {
                                                             dispatcherData.finishedWorker();
                                                         }),
                                                       m_data);
                }
            }
            m_data = null;
        }

        /// <summary>
        /// Carries one load result from the worker to the dispatcher callback.
        /// </summary>
        class DispatcherData
        {
            public AudioPreviewItem Data { get; set;}
            public double Duration { get; set; }
            public bool Aborted { get; set; }
            public Amf2_Mediainfo.Interop.Stream.CodecIDs AudioCodecID { get; set; }
            public int AudioChannelCount { get; set; }
        }
    }
}
