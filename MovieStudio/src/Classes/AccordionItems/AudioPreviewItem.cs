/*
 * Represents one audio file in a preview list and resolves its metadata in the background. The Uri
 * constructor derives the display and search labels, then queues an AudioPreviewItemWorker with
 * ItemPreviewResolver. That worker later calls updateDurationCodecAndChannelCount and
 * finishedWorker on the dispatcher. The item counts as loading for as long as m_worker is
 * non-null. Duration and AudioChannelCount call EnsureItemInitialized, which blocks until that
 * resolution ends, while the "Async" string properties just format whatever has arrived so far.
 * Changes are announced through PropertyChanged for bound views, and UpdateFilter sets visibility
 * from a filter's type switch and caption.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using System.ComponentModel;
using System.Threading;
using System.Reflection;

using Common.Logging.Classes;
using Common.Logging.Interfaces;

using Peru;
using Ash_Lang2.Interop;

using MovieStudio.Interop;
using MovieStudio.Interop.Audio;
using MovieStudio.Interop.Video;

using Amf2_Mediainfo.Interop;
using static Amf2_Mediainfo.Interop.Stream;


namespace MovieStudio.Classes.AccordionItems
{
    [Serializable]
    public class AudioPreviewItem
        : IUriBasedPreviewItem
        , INotifyPropertyChanged

    {
        #region variables
        static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Taken from the executing assembly's full name when the object is created and serialized
        /// with it; AssemblyVersion returns it unchanged.
        /// </summary>
        protected string m_sAssemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().FullName;
        protected Peru.Uri m_uri;
        protected String m_sLabel;
        protected String m_sLabelWithExtension;
        protected Boolean m_bSelected;
        /// <summary>
        /// Stays 0 until the worker reports; finishedWorker treats any value at or below 0.00001 as
        /// a failed resolution.
        /// </summary>
        protected double m_fDuration;
        protected Boolean m_bError;
        protected string m_sErrorMessage;
        protected int m_nChannelCount;

        protected bool m_bIsItemVisible;
        /// <summary>
        /// Lowercased copy of m_sLabel; UpdateFilter matches the filter caption against it with a
        /// plain Contains.
        /// </summary>
        protected string m_sLabelForSearch;
        private CodecIDs m_nAudioCodecID;

        /// <summary>
        /// Non-null exactly while resolution is pending; IsLoading and the wait loops test it. It
        /// is not serialized, so a deserialized item starts with no worker and counts as loaded.
        /// </summary>
        [NonSerialized]
        protected ItemPreviewResolverWorker m_worker;

        /// <summary>
        /// The field attribute keeps subscribed handlers out of serialization.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region ctors
        /// <summary>
        /// Sets no Uri or labels and queues no worker, so an item built this way is never in the
        /// loading state.
        /// </summary>
        internal AudioPreviewItem()
        {
            this.m_bIsItemVisible = true;
            this.m_sLabelForSearch = "";
        }

        public AudioPreviewItem(Peru.Uri uri)
        {
            this.m_bIsItemVisible = true;
            m_bSelected = false;
            m_uri = uri;
            m_fDuration = 0.000000;
            m_sLabelWithExtension = Pathes.GetFilename(uri);
            m_sLabel = Pathes.GetFileNameWithoutExtension(uri);
            this.m_sLabelForSearch = this.m_sLabel.ToLower();
            m_bError = false;
            m_sErrorMessage = "";

            // The worker is queued as user media. From here until finishedWorker runs or a wait
            // times out, m_worker is set and IsLoading is true.
            this.m_worker = new AudioPreviewItemWorker(this);
            ItemPreviewResolver.Instance.EnqueueItem(this.m_worker, ItemPreviewResolver.ItemTypes.rt_UserMedia);
            this.firePropertyChanged("IsLoadingActive");
        }
        #endregion

        #region Properties
        #region IPreviewItem Properties
        public string AssemblyVersion
        {
            get
            {
                return this.m_sAssemblyVersion;
            }
        }

        /// <summary>
        /// Blocks until resolution ends, so the count is final; it stays 0 if the media info could
        /// not be read.
        /// </summary>
        public Int32 AudioChannelCount
        {
            get
            {
                this.EnsureItemInitialized();
                return this.m_nChannelCount;
            }
        }

        /// <summary>
        /// Marks the worker aborted and takes it out of the queue if it has not started yet.
        /// m_worker is not cleared here; it is cleared by finishedWorker or when a wait times out.
        /// </summary>
        public void CancelPendingThreads()
        {
            if (this.m_worker != null)
            {
                this.m_worker.Aborted = true;
                ItemPreviewResolver.Instance.DequeueItem(this.m_worker);
            }
        }

        public Boolean IsPicture
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the item type.
        /// </summary>
        public PreviewItemType getItemType
        {
            get
            {
                return PreviewItemType.pit_audio;
            }
        }
        #endregion

        #region IPreviewItem_VideoProperties Impl
        /// <summary>
        /// Gets the Codecinformation string async.
        /// </summary>
        public string CodecInformationStringAsync
        {
            get
            {
                // Reads m_nAudioCodecID without waiting, so before the worker reports it shows the
                // default codec ID.
                return Lang._("MovieStudio.Classes.AccordionItems.VideoPreviewItem.CodecInformationAudio", "Codec: %AUDIO%").Replace("%AUDIO%", utils.CodecIdToA(this.m_nAudioCodecID));
            }
        }

        public string AudioChannelsStringAsync
        {
            get
            {
                // Only more than two channels produce text; mono, stereo and the unresolved value
                // 0 all give an empty string.
                if (this.m_nChannelCount > 2)
                {
                    return Lang._("MovieStudio.Classes.AccordionItems.AudioPreviewItem.AudioChannels.MultiChannel", "Multi channel audio");
                }
                return String.Empty;
            }
        }
        /// <summary>
        /// Gets the resolution string async.
        /// </summary>
        public string ResolutionStringAsync
        {
            get
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the attached progress visual should get displayed
        /// </summary>
        public Boolean IsLoadingActive
        {
            get
            {
                // Reflects whether the resolver is enabled at all, not whether this particular
                // item is still loading.
                return ItemPreviewResolver.Instance.IsEnabled;
            }
        }

        /// <summary>
        /// Gets a flag that informs if the ItemPreview has not finished his async initialization
        /// </summary>
        public Boolean IsLoading
        {
            get
            {
                // Stays true until m_worker is cleared.
                return (this.m_worker != null);
            }
        }

        /// <summary>
        /// There is no thumbnail to reload for audio, so this only re-raises the size properties.
        /// </summary>
        public void ReloadThumbnail()
        {
            this.RefreshSize();
        }
        #endregion

        /// <summary>
        /// Gets the extension.
        /// </summary>
        public string Extension
        {
            get
            {
                // The first character of the extension is dropped and the rest uppercased, so
                // ".mp3" gives "MP3". An extension of one character gives an empty string.
                if (this.m_uri.HasFileExtension)
                {
                    String sA = this.m_uri.FileExtension;
                    if (sA.Length > 1)
                    {
                        return sA.Substring(1).ToUpper();
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets a value indicating whether a error occurred
        /// </summary>
        public Boolean Error
        {
            get
            {
                return m_bError;
            }
        }
        /// <summary>
        /// Gets the error message.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return m_sErrorMessage;
            }
        }
        /// <summary>
        /// get the duration of the item
        /// </summary>
        public string DurationStringAsync
        {
            get
            {
                // Formats the current duration without waiting, so an unresolved item shows a
                // duration of 0.
                return Lang._("MovieStudio.Classes.AccordionItems.VideoPreviewItem.DurationInformation", "Duration: %DURATION%").Replace("%DURATION%", utils.FormatTimeStringWOFrame(this.m_fDuration));
            }
        }

        public bool IsDolbyAudioCodecAsync
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the full filename
        /// </summary>
        public string LabelWithExtension
        {
            get
            {
                return this.m_sLabelWithExtension;
            }
        }

        /// <summary>
        /// Gets the duration of the item
        /// </summary>
        public double Duration
        {
            get
            {
                // Blocks (pumping UI events) until the worker has finished, so the caller gets the
                // resolved value or 0 after an error or timeout.
                this.EnsureItemInitialized();
                return m_fDuration;
            }
        }

        /// <summary>
        /// Gets the opacity for the selection grid.
        /// </summary>
        public double SelectedOpacity
        {
            get
            {
                // Used as the selection overlay's opacity: fully shown when selected, hidden
                // otherwise.
                return (m_bSelected) ? (1.0) : (0.0);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the item is selected.
        /// </summary>
        public Boolean Selected
        {
            get
            {
                return this.m_bSelected;
            }
            set
            {
                // Both notifications are raised on every set, even when the value does not change.
                this.m_bSelected = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Selected"));
                    this.PropertyChanged(this, new PropertyChangedEventArgs("SelectedOpacity"));
                }
            }
        }

        /// <summary>
        /// Gets or sets the path to the item.
        /// </summary>
        public Peru.Uri Uri
        {
            get
            {
                return this.m_uri;
            }
            set
            {
                // The two display labels and the search label are recomputed; the display labels
                // are notified.
                this.m_uri = value;
                this.m_sLabel = Pathes.GetFileNameWithoutExtension(this.m_uri);
                this.m_sLabelWithExtension = Pathes.GetFilename(this.m_uri);
                this.m_sLabelForSearch = this.m_sLabel.ToLower();
                this.firePropertyChanged("Label");
                this.firePropertyChanged("LabelWithExtension");
            }
        }

        /// <summary>
        /// Gets the label.
        /// </summary>
        public string Label
        {
            get
            {
                return this.m_sLabel;
            }
        }

        /// <summary>
        /// Gets the sublabel.
        /// </summary>
        public string SubLabel
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Gets the images width.
        /// </summary>
        public double ImageWidth
        {
            get
            {
                // Width follows the main window's current scale value, and height is 1.2 times it,
                // so a scale of 100 gives 100 by 120.
                return MainWindow.Instance.GetVideoFileListItemScaleValue();
            }
        }

        /// <summary>
        /// Gets the images height.
        /// </summary>
        public double ImageHeight
        {
            get
            {
                return MainWindow.Instance.GetVideoFileListItemScaleValue() * 1.2;
            }
        }

        /// <summary>
        /// Gets the extension icon.
        /// </summary>
        public BitmapSource Icon
        {
            get
            {
                // The shared music-folder image is fetched again on every read of the property.
                return utils.getImageSourceFromResourceFile("/Resources/folder_music.png", false);
            }
        }
        #endregion

        #region non interface methods

        /// <summary>
        /// Fires the property changed.
        /// </summary>
        /// <param name="name">The name.</param>
        private void firePropertyChanged(String name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Makes sure that the item has been initialized correctly before trying to access various internal properties
        /// </summary>
        public void EnsureItemInitialized()
        {
            if (this.m_worker == null)
            {
                return;
            }


            MainWindow.Instance.RunLongOperationWithEndlessProgress((ManualResetEvent abortSignal) =>
            {
                this.EnsureItemInitializedNoProgress();
            }, false);

            // finishedWorker is delivered through the dispatcher, so events must keep being pumped
            // here, or m_worker would never become null and this loop would not end.
            while (this.m_worker != null)
            {
                ((Common.AshApplication)Application.Current).DoEvents();
            }
        }

        /// <summary>
        /// Has two paths. If the worker is still queued, it is taken off the queue and run on the
        /// calling thread. If the resolver has already taken it, this polls every 250 ms; after 120
        /// polls (about 30 seconds) the item is marked as an error with an empty message and the
        /// worker is dropped.
        /// </summary>
        public void EnsureItemInitializedNoProgress()
        {
            if (this.m_worker == null)
            {
                return;
            }

            if (ItemPreviewResolver.Instance.DequeueItem(this.m_worker))
            {
                if (this.m_worker != null)
                {
                    // doWork posts its result with BeginInvoke, so m_worker is still set when it
                    // returns; the loop at the end waits for that posted call.
                    this.m_worker.doWork();
                }
            }
            else
            {
                short nWaitCounter = 0;
                while (this.m_worker != null)
                {
                    nWaitCounter++;
                    if (nWaitCounter > 120)
                    {
                        this.m_bError = true;
                        this.m_sErrorMessage = "";
                        this.m_worker = null;
                        break;
                    }

                    // Pumping keeps the dispatcher free to run the worker's posted finishedWorker,
                    // which is what ends this loop early.
                    if ((this.m_worker != null) && (Application.Current != null))
                    {
                        ((Common.AshApplication)Application.Current).DoEvents();
                    }
                    Thread.Sleep(250);
                }
            }
            // Reached after the inline run or after a wait that ended early. It pumps until
            // finishedWorker has cleared the worker; after a timeout m_worker is already null and
            // the loop is skipped.
            while (this.m_worker != null)
            {
                ((Common.AshApplication)Application.Current).DoEvents();
            }
        }

        /// <summary>
        /// Finisheds the worker.
        /// </summary>
        /// <param name="sLastException">The S last exception.</param>
        internal void finishedWorker(String sLastException)
        {
            // The error flag depends only on the duration. For example, 0 sets an error and stores
            // sLastException, which may be empty, while 12.5 clears the error and keeps any
            // earlier message.
            this.m_bError = (this.m_fDuration <= 0.00001);

            if (this.m_bError)
            {
                this.m_sErrorMessage = sLastException;
            }

            // Clearing the worker ends IsLoading and releases the wait loops in
            // EnsureItemInitialized and EnsureItemInitializedNoProgress.
            this.m_worker = null;
            this.firePropertyChanged("IsLoading");
            this.firePropertyChanged("Error");

            if (!this.m_bError)
            {
                // Only successfully resolved items are handed to VideoPreviewItemCache.
                VideoPreviewItemCache.Instance.CacheItem(this);
            }
        }

        /// <summary>
        /// Runs on the dispatcher just before finishedWorker. IsLoading is raised here while
        /// m_worker is still set, so it still reads true until finishedWorker raises it again.
        /// </summary>
        internal void updateDurationCodecAndChannelCount(double fDuration, CodecIDs audioCodecID, int nChannelCount)
        {
            this.m_nAudioCodecID = audioCodecID;
            this.m_fDuration = fDuration;
            this.m_nChannelCount = nChannelCount;

            this.firePropertyChanged("Duration");
            this.firePropertyChanged("DurationStringAsync");
            this.firePropertyChanged("AudioChannelsStringAsync");
            this.firePropertyChanged("IsLoading");
            this.firePropertyChanged("CodecInformationStringAsync");
        }

        /// <summary>
        /// Refreshes the size.
        /// </summary>
        public void RefreshSize()
        {
            // Bindings re-read ImageWidth and ImageHeight, which pick up the main window's current
            // scale value.
            this.firePropertyChanged("ImageWidth");
            this.firePropertyChanged("ImageHeight");
        }
        #endregion

        public bool DoDisplayItemActionContainer
        {
            get
            {
                return true;
            }
        }

        public void AddContextMenuEntry(MainCommands command)
        {
        }

        public void UpdateFilter(PreviewItemFilter filter)
        {
            // The type switch is applied first; the caption can only narrow visibility further,
            // and an empty caption leaves it unchanged.
            this.m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Audio_Multimedia];
            if (this.m_bIsItemVisible && (filter.FilterCaption.Length > 0))
            {
                // The caption is compared as given against the lowercase label, so "set" matches a
                // file named "Live Set".
                this.m_bIsItemVisible = this.m_sLabelForSearch.Contains(filter.FilterCaption);
            }

            this.firePropertyChanged("IsItemVisible");
        }

        public System.Windows.Visibility IsItemVisible
        {
            get
            {
                // Collapsed rather than Hidden, so a filtered-out item takes no space in the list.
                return (this.m_bIsItemVisible) ? (System.Windows.Visibility.Visible) : (System.Windows.Visibility.Collapsed);
            }
        }
    }
}
