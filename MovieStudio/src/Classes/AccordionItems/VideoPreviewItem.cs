using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using FreeImageAPI;
using Amf2_Mediainfo.Interop;
using Ash_Lang2.Interop;
using Common;
using MovieStudio.Interop;
using MovieStudio.Interop.Video;

namespace MovieStudio.Classes.AccordionItems
{
	/// <summary>
	/// Stores the video preview item
	/// </summary>
	[Serializable]
	public class VideoPreviewItem : IUriBasedPreviewItem
	{
		/// <summary>
		/// Field initializers do not run when the item is restored by BinaryFormatter, so a
		/// deserialized item reports the assembly name stored when it was serialized, not the
		/// running one.
		/// </summary>
		protected string m_sAssemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().FullName;
		protected BitmapSourceSerializable m_previewImage;
		/// <summary>
		/// Background worker
		/// </summary>
		[NonSerialized]
		protected ItemPreviewResolverWorker m_worker;
		protected Peru.Uri m_uri;
		protected long m_nFileSize;
		protected string m_sLabel;
		protected bool m_bSelected;
		protected double m_fVisibleDuration;
		protected double m_fIntendedDuration;
		protected double m_fVideoSourceDuration;
		protected double m_fVideoStartTime;
		protected bool m_bError;
		protected string m_sErrorMessage;
		#region Preview Information
		int m_nFrameRateNum;
		int m_nFrameRateDen;
		int m_nWidth;
		int m_nHeight;
		string m_sLabelWithExtension;
		private string m_sResolutionString;
		private int m_nPixelAspectDen = 0;
		private int m_nPixelAspectNum = 0;
		private	int m_nAudioChannelCount = 0;
		private Amf2_Mediainfo.Interop.Stream.CodecIDs m_nAudioCodecID = Amf2_Mediainfo.Interop.Stream.CodecIDs.cdNone;
		private Amf2_Mediainfo.Interop.Stream.CodecIDs m_nVideoCodecID = Amf2_Mediainfo.Interop.Stream.CodecIDs.cdNone;
		#endregion
		bool m_bIsPicture;

		protected bool m_bIsItemVisible;
		protected string m_sLabelForSearch;
		protected string m_sUserComment;
		
		/// <summary>
		/// Subscribers, typically UI bindings, must not be serialized with the item.
		/// </summary>
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;
		
		/// <summary>
		/// Deserialization constructor
		/// </summary>
		internal VideoPreviewItem()
		{
			m_sUserComment = "";
			m_sLabelForSearch = "";
			m_bIsItemVisible = true;
		}
		
		/// <summary>
		/// Creates a preview item for a file
		/// </summary>
		public VideoPreviewItem(Peru.Uri uri, double VideoStartTime, double Duration, string sUserComment)
		{
			init(uri, VideoStartTime, Duration, sUserComment);
		}
		
		/// <summary>
		/// Creates a preview item for a file
		/// </summary>
		public VideoPreviewItem(Peru.Uri uri)
		{
			init(uri, 0, -1, "");
		}

		internal void init(Peru.Uri uri, double VideoStartTime, double Duration, string sUserComment)
		{
			m_sUserComment = sUserComment;
			m_bIsItemVisible = true;
			m_fVideoStartTime = VideoStartTime;
			m_fVisibleDuration = -1;
			m_fVideoSourceDuration = -1;
			m_fIntendedDuration = Duration;
			m_bIsPicture = false;
			m_bSelected = false;
			m_uri = uri;
			m_nFileSize = 0;
			if (Peru.System.FileExists(uri))
			{
				 m_nFileSize=Peru.System.GetFileSize(uri);
			}
			m_sLabel = Peru.Pathes.GetFileNameWithoutExtension(uri);
			m_sLabelWithExtension = Peru.Pathes.GetFilename(uri);
			// Lower-cased file name and comment joined without a separator. "Holiday" and "Beach"
			// give "holidaybeach", so a search for "daybe" matches across the join.
			m_sLabelForSearch = m_sLabel.ToLower() + m_sUserComment.ToLower();
			m_bError = false;
			m_sErrorMessage = "";
			// initialize preview image
			if (MainWindow.Instance.GuessCanHandleFile(uri, Filetypes.ftPicture))
			{
				m_bIsPicture = true;
				m_worker = new PicturePreviewItemWorker(this);
			}
			else
			{
				m_worker = new VideoPreviewItemWorker(this);
			}
			// Queued after all fields are set, because the worker reads Uri and
			// VideoStartTimeAsync.
			ItemPreviewResolver.Instance.EnqueueItem(m_worker, ItemPreviewResolver.ItemTypes.rt_UserMedia);
			firePropertyChanged("IsLoadingActive");

			m_nAudioChannelCount = 0;
		}
		
		/// <summary>
		/// The worker holds only a weak reference, so a queued item can be collected. The finalizer
		/// then takes its worker out of the resolver queue.
		/// </summary>
		~VideoPreviewItem()
		{
			CancelPendingThreads();
		}

		public bool IsPicture
		{
			get { return m_bIsPicture; }
		}

		public PreviewItemType getItemType
		{
			get
			{
				if (!m_bIsPicture)
				{
					return PreviewItemType.pit_video;
				}
				return PreviewItemType.pit_picture;
			}
		}

		public string AssemblyVersion
		{
			get { return m_sAssemblyVersion; }
		}

		/// <summary>
		/// The ...Async getters return the current value without waiting. The plain getters call
		/// EnsureItemInitialized, which can block while pumping messages.
		/// </summary>
		public Amf2_Mediainfo.Interop.Stream.CodecIDs VideoCodecIDAsync
		{
			get { return m_nVideoCodecID; }
		}

		public Amf2_Mediainfo.Interop.Stream.CodecIDs AudioCodecID
		{
			get
			{
				EnsureItemInitialized();
				return m_nAudioCodecID;
			}
		}

		public Amf2_Mediainfo.Interop.Stream.CodecIDs AudioCodecIDAsync
		{
			get { return m_nAudioCodecID; }
		}

		public bool IsDolbyAudioCodecAsync
		{
			// AC3 is the codec treated as Dolby audio.
			get { return (m_nAudioCodecID == Amf2_Mediainfo.Interop.Stream.CodecIDs.cdAC3); }
		}

		public string ResolutionStringAsync
		{
			get
			{
				// Both are 0 before loading finishes and after the Uri setter resets them.
				if ((m_nWidth == 0) && (m_nHeight == 0))
				{
					return string.Empty;
				}

				return Lang._("MovieStudio.Classes.AccordionItems.VideoPreviewItem.ResolutionInformation", "Resolution: %WIDTH%x%HEIGHT%").Replace("%WIDTH%", m_nWidth.ToString()).Replace("%HEIGHT%", m_nHeight.ToString());
			}
		}

		public string CodecInformationStringAsync
		{
			get
			{
				if (IsDolbyAudioCodecAsync)
				{
					// The default text has no %AUDIO% placeholder, so the audio codec name appears
					// only if the translated text contains one.
					return Lang._("MovieStudio.Classes.AccordionItems.VideoPreviewItem.CodecInformation.WithDolbyLogo", "Codec: %VIDEO%").Replace("%VIDEO%", utils.CodecIdToA(m_nVideoCodecID)).Replace("%AUDIO%", utils.CodecIdToA(m_nAudioCodecID));
				}

				return Lang._("MovieStudio.Classes.AccordionItems.VideoPreviewItem.CodecInformation", "Codec: %VIDEO% / %AUDIO%").Replace("%VIDEO%", utils.CodecIdToA(m_nVideoCodecID)).Replace("%AUDIO%", utils.CodecIdToA(m_nAudioCodecID));
			}
		}

		public string DurationStringAsync
		{
			get
			{
				if (m_fVisibleDuration <= 0) // not calculated at this point
				{
					return string.Empty;

				}
				
				// Start times up to 0.00001 s count as "no cut", so float noise does not show a
				// cut.
				if (m_fVideoStartTime > 0.00001)
				{
					return Lang._("MovieStudio.Classes.AccordionItems.VideoPreviewItem.StartAndDurationInformation", "Cut: %STARTTIME% - Duration: %DURATION%").Replace("%DURATION%", utils.FormatTimeStringWOFrame(m_fVisibleDuration)).Replace("%STARTTIME%", utils.FormatTimeStringWOFrame(m_fVideoStartTime));
				}

				return Lang._("MovieStudio.Classes.AccordionItems.VideoPreviewItem.DurationInformation", "Duration: %DURATION%").Replace("%DURATION%", utils.FormatTimeStringWOFrame(m_fVisibleDuration));
			}
		}

		public int AudioChannelCountAsync
		{
			get { return m_nAudioChannelCount; }
		}

		public int AudioChannelCount
		{
			get
			{
				EnsureItemInitialized();
				return m_nAudioChannelCount;
			}
		}
		
		/// <summary>
		/// Tells the background worker tasks to quit. Must be called
		/// from the property thread!
		/// </summary>
		public void CancelPendingThreads()
		{
			// cancel pending task
			if (m_worker!=null)
			{
				// Set before dequeuing. doWork checks Aborted between its steps and skips the
				// remaining ones once it is set.
				m_worker.Aborted = true;
				ItemPreviewResolver.Instance.DequeueItem(m_worker);
			}
		}
		
		/// <summary>
		/// Returns true, if the preview resolver is enabled, so the
		/// user can trigger ensureinitialized()
		/// </summary>
		public bool IsLoadingActive
		{
			get
			{
				return ItemPreviewResolver.Instance.IsEnabled;
			}
		}

		/// <summary>
		/// Returns true while this media file's thumbnail is being loaded
		/// </summary>
		public bool IsLoading
		{
			get
			{
				// Stays true until the finish callback has run on the dispatcher, not merely until
				// the thread ends.
				return !(m_worker == null);
			}
		}

		/// <summary>
		/// Triggers refreshed thumbnail rendering
		/// </summary>
		public void ReloadThumbnail()
		{
			RefreshSize();
		}
		 
		/// <summary>
		/// Returns true if the item is not available
		/// </summary>
		public bool Error
		{
			get { return m_bError; }
		}

		/// <summary>
		/// Returns an error message describing the error
		/// </summary>
		public string ErrorMessage
		{
			get
			{
				return m_sErrorMessage;
			}
		}

		/// <summary>
		/// Video Cut Out - Start Time
		/// </summary>
		public double VideoStartTimeAsync
		{
			get { return m_fVideoStartTime; }
		}

		/// <summary>
		/// Video Cut Out - Start Time
		/// </summary>
		public double VideoStartTime
		{
			get
			{
				EnsureItemInitialized();
				return m_fVideoStartTime;
			}
			set
			{
				EnsureItemInitialized();
				m_fVideoStartTime = value;
				// Start time and visible duration are re-clamped against the known source
				// duration.
				CorrectVideoTimes(m_fVideoSourceDuration);
			}
		}

		/// <summary>
		/// Duration of the video stream without any cut outs
		/// </summary>
		public double VideoSourceDuration
		{
			get
			{
				EnsureItemInitialized();
				return m_fVideoSourceDuration;
			}
		}

		/// <summary>
		/// Duration of the cut out
		/// </summary>
		public double Duration
		{
			get
			{
				EnsureItemInitialized(); // ensure item is at least rudimentally loaded
				return m_fVisibleDuration;
			}
			set
			{
				EnsureItemInitialized(); // ensure item is at least rudimentally loaded
				m_fIntendedDuration = value;
				// The intended duration is kept apart from the visible one, which is min(source -
				// start, intended).
				CorrectVideoTimes(m_fVideoSourceDuration);
			}
		}
		
		public int FrameRateNum
		{
			get
			{
				EnsureItemInitialized(); // ensure item is at least rudimentally loaded
				return m_nFrameRateNum;
			}
		}
		
		public int FrameRateDen
		{
			get
			{
				EnsureItemInitialized(); // ensure item is at least rudimentally loaded
				return m_nFrameRateDen;
			}
		}
		
		public int Width
		{
			get
			{
				EnsureItemInitialized(); // ensure item is at least rudimentally loaded
				return m_nWidth;
			}
		}

		public int Height
		{
			get
			{
				EnsureItemInitialized(); // ensure item is at least rudimentally loaded
				return m_nHeight;
			}
		}

		public double WidthAsync
		{
			get { return m_nWidth; }
		}

		public double HeightAsync
		{
			get { return m_nHeight; }
		}

		public double DurationAsync
		{
			get { return m_fVisibleDuration; }
		}
		 
		 
		/// <summary>
		/// This function should be called before
		/// first use of the item after it is added to the
		/// list of the user
		/// </summary>
		public void EnsureItemInitialized()
		{
			if (m_worker==null) return; // is already complete
			
			// m_worker is cleared by finishedWorker, which the worker posts with
			// Dispatcher.BeginInvoke, or by a wait that timed out. The caller therefore has to
			// pump messages until it is cleared, or the posted callback would never run.
			MainWindow.Instance.RunLongOperationWithEndlessProgress(delegate (System.Threading.ManualResetEvent abortSignal)
			{
				EnsureItemInitializedNoProgress();
			},	false);

			while (m_worker!=null)
			{
				((AshApplication)(System.Windows.Application.Current)).DoEvents();
			}
		}
		
		/// <summary>
		/// This function does load the items breathing, but does not show any
		/// loading progress to the user.
		/// </summary>
		public void EnsureItemInitializedNoProgress()
		{
			if (m_worker==null) return; // is already complete
			
			// check, whether we can stop the other thread by some simple magic
			if (ItemPreviewResolver.Instance.DequeueItem(m_worker))
			{
				// doWork still reports through BeginInvoke, so the flush loop below is needed on
				// this path too.
				if (m_worker != null)
				{
					if (m_worker is VideoPreviewItemWorker)
					{
						((VideoPreviewItemWorker)m_worker).UsePriorityTesting = true;
					}
					
					m_worker.doWork();
				}
			}
			else
			{
				// 120 polls of 250 ms each give roughly 30 s before the item is marked as failed
				// with an empty message.
				int nTimeOutIteration = 0;
				while (m_worker != null)
				{
					nTimeOutIteration++;
					if (nTimeOutIteration > 120)
					{
						// just force it..
						m_bError = true;
						m_sErrorMessage = "";
						m_worker = null;
						break;
					}

					if ((m_worker != null) && ((AshApplication)(System.Windows.Application.Current) != null))
					{
						((AshApplication)(System.Windows.Application.Current)).DoEvents();
					}
					System.Threading.Thread.Sleep(250);
				}
			}
			
			// flush the message queue as the worker -must- be completed now
			while ((m_worker!=null) && ((AshApplication)(System.Windows.Application.Current)!=null))
			{
				((AshApplication)(System.Windows.Application.Current)).DoEvents();
			}
		}

		public double SelectedOpacity
		{
		    get
		    {
		        if (m_bSelected) return 1;
                return 0;
		    }
		}
		
		public bool Selected
		{
			get
			{
				return m_bSelected;
			}
			set
			{
				m_bSelected = value;
				if (PropertyChanged!=null)
				{
					PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("Selected"));
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("SelectedOpacity"));
				}
			}
		}

		/// <summary>
		/// Current URI address
		/// </summary>
		public Peru.Uri Uri
		{
			get
			{
				return m_uri;
			}
			set
			{
				m_uri = value;
				m_sLabel = Peru.Pathes.GetFileNameWithoutExtension(m_uri);
				m_sLabelWithExtension = Peru.Pathes.GetFilename(m_uri);
				m_sLabelForSearch = m_sLabel.ToLower() + m_sUserComment.ToLower();
				firePropertyChanged("Label");
				firePropertyChanged("LabelWithExtension");
				firePropertyChanged("Extension");
				// Media data is reset to zeros and cdNone. A frame rate denominator of 1 keeps
				// num/den defined (0/1). CorrectVideoTimes(0) sets both the start time and the
				// visible duration to 0.
				updatePreviewAndDuration(null, 0, 0, 1, 0, 0, 0, 0, 0, Amf2_Mediainfo.Interop.Stream.CodecIDs.cdNone, Amf2_Mediainfo.Interop.Stream.CodecIDs.cdNone);
			}
		}

		/// <summary>
		/// Returns the file extension as string
		/// </summary>
		public string Extension
		{
			get 
			{
				// extract extension
				if (m_uri.HasFileExtension)
				{
					string sExtension = m_uri.FileExtension;
					if (sExtension.Length > 1)
					{
						return sExtension.Substring(1).ToUpper();
					}
				}
				
				return string.Empty;
			}
		}

		public int PixelAspectNum
		{
			get { return m_nPixelAspectNum; }
		}

		public int PixelAspectDen
		{
			get { return m_nPixelAspectDen; }
		}
		
		/// <summary>
		/// Called by the background task to notify that the item has been finished
		/// </summary>
		internal void finishedWorker(string sLastException)
		{
			// Only a missing preview marks an error. updatePreviewAndDuration always sets
			// m_previewImage, so the "no picture" path, which skips it, is reported as an error.
			if (m_previewImage==null)
			{
				m_bError = true;
				m_sErrorMessage = sLastException;
			}
			// Cleared before the notifications so that bindings refreshing IsLoading read false.
			m_worker = null;
			firePropertyChanged("Error");
			firePropertyChanged("IsLoading");

			// send again to cache (this time with preview and -maybe- mediainfo details)
			VideoPreviewItemCache.Instance.CacheItem(this, m_bError, false, -1, -1);
			VideoPreviewItemCache.Instance.CacheItem(this, m_bError, true, -1, -1);
		}

		/// <summary>
		/// Checks, whether the internal start and durations information still fits into the file
		/// </summary>
		internal void CorrectVideoTimes(double fNewVideoSourceDuration)
		{
			// If the source duration is still -1 (not loaded), the start time is forced to 0. With
			// a source of 60, a start of 50 and an intended duration of 20, the visible duration
			// is min(60-50, 20) = 10. A start of 70 is clamped to 60, giving 0. An intended
			// duration below 0 makes the whole source visible, whatever the start.
			m_fVideoStartTime = Math.Max(0, Math.Min(fNewVideoSourceDuration, m_fVideoStartTime));
			m_fVideoSourceDuration = fNewVideoSourceDuration;
			if (m_fIntendedDuration < 0)
			{
				// duration = length of film
				m_fVisibleDuration = (fNewVideoSourceDuration);
			}
			else
			{
				m_fVisibleDuration = Math.Min(m_fVideoSourceDuration - m_fVideoStartTime, m_fIntendedDuration);
			}
			firePropertyChanged("DurationStringAsync");
			firePropertyChanged("Duration");
			firePropertyChanged("DurationAsync");
			firePropertyChanged("VideoStartTime");
		}

		/// <summary>
		/// Called by the background task; no public method
		/// </summary>
		internal void updatePreviewAndDuration(BitmapSource preview, double fDuration, int nFrameRateNum, int nFrameRateDen, int nWidth, int nHeight, int nPixelAspectNum, int nPixelAspectDen, int nAudioChannelCount, Amf2_Mediainfo.Interop.Stream.CodecIDs videoCodecID, Amf2_Mediainfo.Interop.Stream.CodecIDs audioCodecID)
		{
			// Runs first so the start time is clamped against the new duration before the fields
			// are replaced.
			CorrectVideoTimes(fDuration);
			m_previewImage = new BitmapSourceSerializable(preview);
			m_nFrameRateNum = nFrameRateNum;
			m_nFrameRateDen = nFrameRateDen;
			m_nWidth = nWidth;
			m_nHeight = nHeight;
			// For example, "1920x1080".
			m_sResolutionString = m_nWidth + "x" + m_nHeight;
			m_nPixelAspectNum = nPixelAspectNum;
			m_nPixelAspectDen = nPixelAspectDen;
			
			m_nAudioChannelCount = nAudioChannelCount;
			m_nVideoCodecID = videoCodecID;
			m_nAudioCodecID = audioCodecID;

			firePropertyChanged("Duration");
			firePropertyChanged("DurationAsync");
			firePropertyChanged("DurationStringAsync");
			firePropertyChanged("Icon");

			firePropertyChanged("FrameRateNum");
			firePropertyChanged("FrameRateDen");
			firePropertyChanged("Width");
			firePropertyChanged("WidthAsync");
			firePropertyChanged("Height");
			firePropertyChanged("HeightAsync");
			firePropertyChanged("ResolutionString");
			firePropertyChanged("PixelAspectNum");
			firePropertyChanged("PixelAspectDen");
			firePropertyChanged("IsLoading");
			firePropertyChanged("AudioChannelCount");
			firePropertyChanged("AudioChannelCountAsync");
			firePropertyChanged("AudioChannelsVisibleAsync");
			firePropertyChanged("AudioChannelsStringAsync");
			firePropertyChanged("VideoCodecIDAsync");
			firePropertyChanged("AudioCodecIDAsync");
			firePropertyChanged("CodecInformationStringAsync");
			firePropertyChanged("ResolutionStringAsync");
			firePropertyChanged("IsDolbyAudioCodecAsync");
		}

		public string AudioChannelsStringAsync
		{
			get
			{
				// Only more than two channels counts as multi-channel, so mono and stereo give an
				// empty string.
				if (m_nAudioChannelCount > 2)
				{
					return Lang._("MovieStudio.Classes.AccordionItems.VideoPreviewItem.AudioChannels.MultiChannel", "Multi channel audio");
				}
				return string.Empty;
			}
		}

		public string ResolutionString
		{
			get
			{
				return m_sResolutionString;
			}
		}

		public string UserComment
		{
			get
			{
				return m_sUserComment;
			}
			set
			{
				m_sUserComment = value;
				m_sLabelForSearch = m_sLabel.ToLower() + m_sUserComment.ToLower();
				firePropertyChanged("UserComment");
				firePropertyChanged("Label");
				firePropertyChanged("LabelWithExtension");
			}
		}

		/// <summary>
		/// Returns the main label of this item
		/// </summary>
		public string Label
		{
			get
			{
				// A non-empty user comment replaces the file name as the label.
				if (m_sUserComment.Length>0)
				{
					return m_sUserComment;
				}
                return m_sLabel;
            }
		}
		public string SubLabel
		{
			get
			{
				return "";
			}
		}
		
		/// <summary>
		/// Returns the main label of this item including the file extension (for filename display)
		/// </summary>
		public string LabelWithExtension
		{
			get
			{
				if (m_sUserComment.Length>0) return m_sUserComment;
				return m_sLabelWithExtension;
			}
		}
		
		/// <summary>
		/// Returns the image width of the base image
		/// </summary>
		public double ImageWidth
		{
			get
			{
				return MainWindow.Instance.GetVideoFileListItemScaleValue();
			}
		}

		/// <summary>
		/// Returns the image height of the base image
		/// </summary>
		public double ImageHeight
		{
			get
			{
				// The height is always 1.2 times the width scale. For example, 100 gives 120.
				return MainWindow.Instance.GetVideoFileListItemScaleValue() * 1.2;
			}
		}
		
		/// <summary>
		/// Returns the corresponding bitmapsource preview icon
		/// </summary>
		public BitmapSource Icon
		{
            get
            {
                if (m_previewImage==null) return null;
                return m_previewImage.Source;
            }
		}
		
		internal void firePropertyChanged(string name)
		{
			if (PropertyChanged!=null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

        /// <summary>
        /// informs the UI thread that the size has...
        /// </summary>
        public void RefreshSize()
        {
            firePropertyChanged("ImageWidth");
            firePropertyChanged("ImageHeight");
        }

        public bool DoDisplayItemActionContainer
        {
            get { return true; }
        }

        public void AddContextMenuEntry(MainCommands command)
        {
            // just for menu replacement for audio files!
        }
        
        public void UpdateFilter(PreviewItemFilter filter)
        {
			// The type filter is applied first. The caption check then runs only for enabled
			// types, and an empty caption keeps all of them.
			if (m_bIsPicture)
			{
				m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Picture];
			}
			else
			{
				m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Video];
			}
			if (m_bIsItemVisible)
			{
			    if (filter.FilterCaption.Length>0)
				{
	                // m_sLabelForSearch is lower case and the caption is used unchanged, so a
	                // caption containing upper-case letters never matches.
	                m_bIsItemVisible = m_sLabelForSearch.Contains(filter.FilterCaption);
				}
			}
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("IsItemVisible"));
			}
		}

        public System.Windows.Visibility IsItemVisible
        {
            get
            {
                if (!m_bIsItemVisible) return System.Windows.Visibility.Collapsed;
                return System.Windows.Visibility.Visible;
            }
        }
    }

    /// <summary>
	/// This background worker class makes sure not more than one other thread
	/// is processing video files at the same time. Its result is returned
	/// via async call.
	/// </summary>
	public class VideoPreviewItemWorker : ItemPreviewResolverWorker
	{
		/// <summary>
		/// Holds the item weakly so that a queued worker does not keep a removed item alive.
		/// </summary>
		private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();
		System.WeakReference m_refData;
		/// <summary>
		/// user selected item is considered
		/// </summary>
		public bool UsePriorityTesting { get; set; }
		
		public VideoPreviewItemWorker(VideoPreviewItem data) : base()
		{
			m_refData = new System.WeakReference(data);
			Aborted = false;
			UsePriorityTesting = false;
		}
		
		/// <summary>
		/// This function is executed by the background item, which selects the item
		/// that is processed from the pool every time.
		/// </summary>
		public void doWork()
		{
			bool bAppDispatcherUsed = false;
			// Without an application nothing can be dispatched, so the work is dropped.
			if ((System.Windows.Application.Current == null) || (m_refData==null))
			{
				m_refData = null;
				return;
			}
			VideoPreviewItem data = m_refData.Target as VideoPreviewItem;
			if (data == null)
			{
				m_refData = null;
				return;
			}

			string sLastException = "";
			// load preview and video/audio description
			try
			{
				// The second argument is true when run by the resolver and false when
				// EnsureItemInitializedNoProgress runs the worker synchronously.
				using (VideoSource src = new VideoSource(data.Uri, !UsePriorityTesting))
				{
					if ((!Aborted) && (!src.IsOpened))
					{
						src.Open();
					}
					if (!Aborted)
					{
					    int nFrameRateDen, nFrameRateNum;
					    double fNaturalFrameRate = (double)src.FrameRateNum/(double)src.FrameRateDen;

						// Tries a frame time within 0.001 of the natural one, then one near twice
						// that time, so a natural 50 fps is also tried as 25. The last call, with -1, is
						// used whatever it returns.
						if (!utils.GetOptimalFramerate(fNaturalFrameRate, 0.001, out nFrameRateNum, out nFrameRateDen))
						{
							if (!utils.GetOptimalFramerate(fNaturalFrameRate*2, 0.001, out nFrameRateNum, out nFrameRateDen))
								utils.GetOptimalFramerate(fNaturalFrameRate, -1, out nFrameRateNum, out nFrameRateDen);
						}
						
						VideoPreviewItemWorker.DispatcherData dispatcherData = new DispatcherData();
						dispatcherData.Data = data;
						dispatcherData.Duration = src.Duration;
						dispatcherData.FrameRateNum = nFrameRateNum;
						dispatcherData.FrameRateDen = nFrameRateDen;
						dispatcherData.Width = src.Width;
						dispatcherData.Height = src.Height;
						dispatcherData.PixelAspectNum = src.PixelAspectNum;
						dispatcherData.PixelAspectDen = src.PixelAspectDen;
						dispatcherData.AudioChannelCount = 0;
						dispatcherData.VideoCodecID = Amf2_Mediainfo.Interop.Stream.CodecIDs.cdNone;
						dispatcherData.AudioCodecID = Amf2_Mediainfo.Interop.Stream.CodecIDs.cdNone;
						// Media info failures are ignored. The channel count then stays 0, both
						// codecs stay cdNone, and the preview is still produced. Only the first
						// audio and first video stream are read.
						try
						{
							using (MediaFile mediaFile = MediaInfoManager.GetMediaFileInfo(data.Uri))
							{
								if ((mediaFile != null) && (mediaFile.AudioStreamCount>0))
								{
									using (AudioStream audioStream = mediaFile.GetAudioStream(0))
									{
										dispatcherData.AudioChannelCount = audioStream.ChannelCount;
										dispatcherData.AudioCodecID = audioStream.CodecID;
									}
								}
								if ((mediaFile != null) && (mediaFile.VideoStreamCount>0))
								{
									using (VideoStream videoStream = mediaFile.GetVideoStream(0))
									{
										dispatcherData.VideoCodecID = videoStream.CodecID;
									}
								}
							}
						}
						catch (Exception)
						{
						}

						if (!Aborted)
						{
							// For clips over 10 s, the thumbnail is taken a quarter of the way
							// into the part after the cut start. A duration of 100 with a start of
							// 20 gives 20 + 80 × 0.25 = 40 s. Shorter clips use the first picture.
							if (src.Duration>10) // do advanced probing for movies longer than 10 sec
							{
								src.SkipToTime(data.VideoStartTimeAsync+(src.Duration-data.VideoStartTimeAsync)*0.25);
							}

							using (VideoPicture videoPicture = src.getNextPicture(true))
							{
								if ((videoPicture != null) && (!Aborted))
								{
									BitmapSource bitmap = videoPicture.CreateBitmapSource();
									// Scales to fit 250×250 and keeps the aspect ratio. 1920×1080
									// gives a shrink of 7.68 and a size of 250×140. Smaller images
									// are enlarged: 160×120 gives a shrink of 0.64 and a size of
									// 250×187.
									double fShrink = Math.Max(bitmap.PixelWidth/250.0, bitmap.PixelHeight/250.0);
									int nWidth = (int)(bitmap.PixelWidth/fShrink);
									int nHeight = (int)(bitmap.PixelHeight/fShrink);
				
									System.Windows.Controls.Image image = new System.Windows.Controls.Image();
									image.Source = bitmap;
									// Renders through an Image at 96 dpi into a new bitmap to get
									// the scaled copy.
									System.Windows.Media.Imaging.RenderTargetBitmap renderTarget =
										new System.Windows.Media.Imaging.RenderTargetBitmap(nWidth, nHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
									System.Windows.Size imgSize = new System.Windows.Size(nWidth, nHeight);
									image.Measure(imgSize);
									image.Arrange(new System.Windows.Rect(imgSize));
									renderTarget.Render(image);

									dispatcherData.PreviewImage = renderTarget;
									// prepare for thread-safe sharing 
									if (dispatcherData.PreviewImage.CanFreeze)
									{
										dispatcherData.PreviewImage.Freeze();
									}
									// Snapshot of the flag at posting time. The callback checks
									// this copy, not the live flag.
									dispatcherData.Aborted = Aborted;
									if (System.Windows.Application.Current != null)
									{
										bAppDispatcherUsed = true;
										System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action<DispatcherData>(delegate(DispatcherData queuedData)
										{
											// When aborted, neither update nor finish is
											// delivered, and m_worker stays set on the item.
											if (!queuedData.Aborted)
											{
												queuedData.Data.updatePreviewAndDuration(
													queuedData.PreviewImage, 
													queuedData.Duration, 
													queuedData.FrameRateNum, 
													queuedData.FrameRateDen, 
													queuedData.Width, 
													queuedData.Height, 
													queuedData.PixelAspectNum, 
													queuedData.PixelAspectDen, 
													queuedData.AudioChannelCount,
													queuedData.VideoCodecID, 
													queuedData.AudioCodecID
													);
												queuedData.Data.finishedWorker("");
											}											
										}), dispatcherData);
									}
								}
								else if ((videoPicture==null) && (!Aborted))
								{
									if (System.Windows.Application.Current != null)
									{
										bAppDispatcherUsed = true;
										// finishedWorker runs without a preview, so the item is
										// marked as failed with an empty message.
										System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action<DispatcherData>(delegate(DispatcherData queuedData)
										{
											// reset when nothing found!
											queuedData.Data.finishedWorker("");
										}), dispatcherData);
									}
								}
							}
						}
					}
					
					if (src.IsOpened)
					{
						src.Close();
					}
				}
			} catch (Exception ex)
			{
				log.Exception(ex);
				sLastException = Common.ExceptionLogger.getExceptionStringForLogging(ex);
			}
			
			// Also reached after an abort or an exception, so the item still receives
			// finishedWorker whenever an application exists.
			if ((!bAppDispatcherUsed) && (data != null) && (System.Windows.Application.Current != null))
			{
				System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action<VideoPreviewItem, string>(delegate(VideoPreviewItem dispatcherData, string errorMessage)
				{
					dispatcherData.finishedWorker(errorMessage);
				}), data, sLastException);
			}
			else if (!bAppDispatcherUsed)
			{
				System.Console.WriteLine("-> no finish");
			}

			data = null;
		}
		
		/// <summary>
		/// Snapshot of the results carried from the worker thread to the UI thread.
		/// </summary>
		class DispatcherData
		{
			public VideoPreviewItem Data { get; set; }
			public double Duration { get; set; }
			public BitmapSource PreviewImage { get; set; }
			public int FrameRateNum { get; set; }
			public int FrameRateDen { get; set; }
			public int Width { get; set; }
			public int Height { get; set; }
			public bool Aborted { get; set; }
			public int AudioChannelCount { get; set; }
			public Amf2_Mediainfo.Interop.Stream.CodecIDs VideoCodecID { get; set; }
			public Amf2_Mediainfo.Interop.Stream.CodecIDs AudioCodecID { get; set; }
			public int PixelAspectNum{ get; set; }
			public int PixelAspectDen{ get; set; }
		}

		public bool Aborted { get; set; }
	}
}
