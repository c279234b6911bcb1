/*
 * Keeps a media file's thumbnail and metadata (duration, frame rate, size, pixel aspect, audio
 * channels, codecs) for a list entry, and fills them in through a worker queued on the shared
 * ItemPreviewResolver. A non-null m_worker means the data is still pending. When the worker
 * finishes, it posts its results to the application dispatcher, which calls
 * updatePreviewAndDuration and then finishedWorker; finishedWorker clears m_worker and caches the
 * item. Properties without the "Async" suffix call EnsureItemInitialized and wait until the worker
 * is done. "Async" properties return whatever is stored so far. Every change is reported through
 * PropertyChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using System.ComponentModel;
using MovieStudio.Interop.Video;
using Peru;
using System.Reflection;
using Interop = MovieStudio.Interop;

namespace MovieStudio.Classes.AccordionItems
{
	/// <summary>
	/// The worker and the event handlers are not serialized, so a deserialized item has a null
	/// m_worker: IsLoading is false and the Ensure methods return at once.
	/// </summary>
	[Serializable]
	public class VideoPreviewItem : IUriBasedPreviewItem, INotifyPropertyChanged
	{
		/// <summary>
		/// Wraps the thumbnail so it can be serialized as JPEG bytes; null until
		/// updatePreviewAndDuration runs.
		/// </summary>
		protected BitmapSourceSerializable m_previewImage;

		/// <summary>
		/// Set in the constructor and cleared only by finishedWorker; the wait loops in the Ensure
		/// methods poll it.
		/// </summary>
		[NonSerialized]
		protected ItemPreviewResolverWorker m_worker;

		protected Peru.Uri m_uri;
		protected long m_nFileSize;
		protected string m_sLabel;
		protected bool m_bSelected;
		protected double m_fDuration;
		protected bool m_bError;
		/// <summary>
		/// Frame rate as a rational number, taken from the GetOptimalFramerate result in the
		/// worker.
		/// </summary>
		private int m_nFrameRateNum = 0, m_nFrameRateDen = 0;
		private int m_nWidth = 0, m_nHeight = 0;
		private string m_sLabelWithExtension;
		private string m_sResolutionString;
		private int m_nPixelAspectDen, m_nPixelAspectNum;
		private int m_nAudioChannelCount;
		private Amf2_Mediainfo.Interop.Stream.CodecIDs m_nAudioCodecID, m_nVideoCodecID;

		protected string m_sAssemblyVersion = Assembly.GetExecutingAssembly().FullName;
		/// <summary>
		/// Cache for IsPicture so the file-type guess runs at most once per item.
		/// </summary>
		private bool? m_bIsPicture;

		/// <summary>
		/// Creates no worker, so an item built this way counts as already loaded.
		/// </summary>
		internal VideoPreviewItem()
		{
		}

		public VideoPreviewItem(Peru.Uri uri)
		{
			m_bSelected = false;
			m_uri = uri;
			m_nFileSize = 0;
			// The size stays 0 when the file does not exist.
			if(global::Peru.System.FileExists(uri))
			{
				m_nFileSize = global::Peru.System.GetFileSize(uri);
			}
			m_sLabel = Pathes.GetFileNameWithoutExtension(uri);
			m_sLabelWithExtension = Pathes.GetFilename(uri);
			m_bError = false;
			// Picture files get the picture worker; every other file gets the video worker below.
			if (MainWindow.Instance.GuessCanHandleFile(uri, Interop.Filetypes.Picture))
			{
				m_worker = new PicturePreviewItemWorker(this);
			} 
			else 
			{
				m_worker = new VideoPreviewItemWorker(this);
			}
			// Queued at once, so loading starts as soon as the item exists.
			ItemPreviewResolver.Instance.EnqueueItem(m_worker);
			firePropertyChanged("IsLoadingActive");
			m_nAudioChannelCount = 0;
		}

		/// <summary>
		/// called when garbage collected; tells the resolver to don't work
		/// on this item anymore, to save cpu time.
		/// </summary>
		~VideoPreviewItem()
		{
			// The worker holds only a weak reference to this item, so a queued worker does not
			// keep the item alive and this finalizer can still run.
			CancelPendingThreads();
		}

		public bool IsPicture
		{
			get
			{
				if (!m_bIsPicture.HasValue)
				{
					m_bIsPicture =
						MainWindow.Instance.GuessCanHandleFile(m_uri,
															   Interop.Filetypes.Picture);
				}
				return (m_bIsPicture.GetValueOrDefault() &&
				        m_bIsPicture.HasValue);
			}
		}

		public string AssemblyVersion
		{
			get { return m_sAssemblyVersion; }
		}

		/// <summary>
		/// Returns the stored value without waiting; before the worker reports, this is the field's
		/// default.
		/// </summary>
		public Amf2_Mediainfo.Interop.Stream.CodecIDs VideoCodecIDAsync
		{
			get
			{
				return m_nVideoCodecID;
			}
		}

		/// <summary>
		/// Blocks until the worker has finished, unlike AudioCodecIDAsync.
		/// </summary>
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
			get
			{
				return m_nAudioCodecID;
			}
		}

		public bool IsDolbyAudioCodecAsync
		{
			get
			{
				return m_nAudioCodecID == (Amf2_Mediainfo.Interop.Stream.CodecIDs.A_AC3);
			}
		}

		public string ResolutionStringAsync
		{
			get
			{
				// Empty only when both sides are 0; for 1920 and 1080 the default template gives
				// "Resolution: 1920x1080".
				if(m_nWidth == 0 && m_nHeight == 0)
				{
					return String.Empty;
				}
				return (Ash_Lang2.Interop.Lang._("MovieStudio.Classes.AccordionItems.VideoPreviewItem.ResolutionInformation", "Resolution: %WIDTH%x%HEIGHT%"))
					.Replace("%WIDTH%", m_nWidth.ToString())
					.Replace("%HEIGHT%", m_nHeight.ToString());
			}
		}

		public string CodecInformationStringAsync
		{
			get
			{
				// For AC3 audio the default template has no %AUDIO% placeholder, so that Replace
				// has no effect and only the video codec appears.
				if(m_nAudioCodecID == Amf2_Mediainfo.Interop.Stream.CodecIDs.A_AC3)
				{
					return (Ash_Lang2.Interop.Lang._("MovieStudio.Classes.AccordionItems.VideoPreviewItem.CodecInformation.WithDolbyLogo", "Codec: %VIDEO%"))
						.Replace("%VIDEO%", utils.CodecIdToA(m_nVideoCodecID))
						.Replace("%AUDIO%", utils.CodecIdToA(m_nAudioCodecID));
				}
				else
				{
					return (Ash_Lang2.Interop.Lang._("MovieStudio.Classes.AccordionItems.VideoPreviewItem.CodecInformation", "Codec: %VIDEO% / %AUDIO%"))
						.Replace("%VIDEO%", utils.CodecIdToA(m_nVideoCodecID))
						.Replace("%AUDIO%", utils.CodecIdToA(m_nAudioCodecID));
				}
			}
		}

		public string DurationStringAsync
		{
			get
			{
				// Zero or negative durations, including the unloaded default, show nothing.
				if (m_fDuration <= 0)
				{
					return String.Empty;
				}
				return (Ash_Lang2.Interop.Lang._("MovieStudio.Classes.AccordionItems.VideoPreviewItem.DurationInformation", "Duration: %DURATION%"))
					.Replace("%DURATION%", utils.FormatTimeStringWOFrame(m_fDuration));
			}
		}

		public int AudioChannelCountAsync
		{
			get
			{
				return m_nAudioChannelCount;
			}
		}

		public int AudioChannelCount
		{
			get
			{
				EnsureItemInitialized();
				return m_nAudioChannelCount;
			}
		}

		public void CancelPendingThreads()
		{
			// Aborting is only a flag that doWork checks between steps. m_worker is not cleared
			// here, so IsLoading stays true unless a finishedWorker call is still delivered.
			if (m_worker != null)
			{
				m_worker.Aborted = true;
				ItemPreviewResolver.Instance.DequeueItem(m_worker);
			}
		}

		public void MoveWorkerToFront()
		{
			ItemPreviewResolver.Instance.MoveToFront(m_worker);
		}

		/// <summary>
		/// Reflects the resolver's global state, not this item's progress.
		/// </summary>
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

		/// <summary>
		/// Only raises the size notifications again; no new thumbnail is extracted.
		/// </summary>
		public void ReloadThumbnail()
		{
			RefreshSize();
		}

		public bool Error
		{
			get
			{
				return m_bError;
			}
		}

		public double Duration
		{
			get
			{
				EnsureItemInitialized();
				return m_fDuration;
			}
		}

		public int FrameRateNum
		{
			get
			{
				EnsureItemInitialized();
				return m_nFrameRateNum;
			}
		}

		public int FrameRateDen
		{
			get
			{
				EnsureItemInitialized();
				return m_nFrameRateDen;
			}
		}

		public int Width
		{
			get
			{
				EnsureItemInitialized();
				return m_nWidth;
			}
		}

		public int Height
		{
			get
			{
				EnsureItemInitialized();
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
			get { return m_fDuration;}
		}

		/// <summary>
		/// ensures that the item is initialized
		/// </summary>
		public void EnsureItemInitialized()
		{
			// Runs the blocking load inside the main window's endless-progress operation.
			// Afterwards it keeps pumping application events until m_worker is null, because
			// finishedWorker arrives through the dispatcher and only runs when the queue is
			// processed. This loop has no time limit.
			if(m_worker == null) {
				return;
			}
			MainWindow.Instance.RunLongOperationWithEndlessProgress(
				delegate(System.Threading.ManualResetEvent abortSignal)
					{
						EnsureItemInitializedNoProgress();						
					}
				, false);
			while(m_worker != null)
				((Common.AshApplication)Application.Current).DoEvents();
		}

		public void EnsureItemInitializedNoProgress()
		{
			if(m_worker == null) {
				return;
			}
			// If the dequeue succeeds, no one has started this worker yet, so it runs here on the
			// calling thread. Otherwise this method polls until another run clears m_worker.
			if (ItemPreviewResolver.Instance.DequeueItem(m_worker))
			{
				if (m_worker != null)
				{
					// Makes the worker pass false as VideoSource's second argument.
					if (m_worker is VideoPreviewItemWorker)
						((VideoPreviewItemWorker)m_worker).UsePriorityTesting = true;
					m_worker.doWork();
				}
			} 
			else
			{
				int nTrys = 0;
				while (m_worker != null)
				{
					nTrys++;
					// 30 * 4 = 120 tries of 250 ms each, so about 30 seconds pass before the item
					// is marked as an error and the polling stops.
					if (nTrys > /* 30 sec */ 30 * 4) 
					{
						m_bError = true;
						break;
					}
					System.Threading.Thread.Sleep(250);
				}
			}
			// Results still come through the dispatcher, so pumping is needed even after doWork
			// returns. After a timeout m_worker may still be set, and this loop then keeps pumping
			// until it clears or the application is gone.
			while (m_worker != null && Application.Current != null)
				((Common.AshApplication)Application.Current).DoEvents();
		}

		public double SelectedOpacity
		{
			get
			{
				if (!m_bSelected)
					return 0.0;
				return 1.0;
			}
		}

		/// <summary>
		/// Backing delegate for PropertyChanged; not serialized, so subscribers are not written out
		/// with the item.
		/// </summary>
		[NonSerialized]
		private System.ComponentModel.PropertyChangedEventHandler cb;
		/// <summary>
		/// Add and remove use a compare-and-swap loop: if another thread changed cb between the
		/// read and the exchange, the combine is retried on the new value, so no handler is lost.
		/// </summary>
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				PropertyChangedEventHandler oldHandler;
				PropertyChangedEventHandler assumedHandler;

				do
				{
					oldHandler = cb;
					var newHandler = (PropertyChangedEventHandler)System.Delegate.Combine(oldHandler, value);
					assumedHandler = System.Threading.Interlocked.CompareExchange(ref cb, newHandler, oldHandler);
				} while (assumedHandler != oldHandler);
			}
			remove
			{
				PropertyChangedEventHandler oldHandler;
				PropertyChangedEventHandler assumedHandler;

				do
				{
					oldHandler = cb;
					var newHandler = (PropertyChangedEventHandler)System.Delegate.Remove(oldHandler, value);
					assumedHandler = System.Threading.Interlocked.CompareExchange(ref cb, newHandler, oldHandler);
				} while (assumedHandler != oldHandler);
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
				// Notifies even when the value is unchanged, and also raises SelectedOpacity,
				// which derives from it.
				if (cb != null)
				{
					cb(this, new PropertyChangedEventArgs("Selected"));
					cb(this, new PropertyChangedEventArgs("SelectedOpacity"));
				}
			}
		}

		public Peru.Uri Uri
		{
			get
			{
				return m_uri;
			}
			set
			{
				// Changing the URI resets all metadata to zeros (frame-rate denominator 1, codecs
				// __INVALID__) and a null thumbnail. It queues no new worker and leaves the file
				// size as it was.
				m_uri = value;
				m_sLabel = Pathes.GetFileNameWithoutExtension(m_uri);
				m_sLabelWithExtension = Pathes.GetFilename(m_uri);
				firePropertyChanged("Label");
				firePropertyChanged("LabelWithExtension");
				firePropertyChanged("Extension");
				updatePreviewAndDuration(null, 0, 0, 1, 0, 0, 0, 0, 0, Amf2_Mediainfo.Interop.Stream.CodecIDs.__INVALID__, Amf2_Mediainfo.Interop.Stream.CodecIDs.__INVALID__);
			}
		}

		public string Extension
		{
			get
			{
				if(m_uri.HasFileExtension)
				{
					var ext = m_uri.FileExtension;
					// Drops the first character, so ".mp4" gives "MP4"; an extension one character
					// long gives an empty string.
					if(ext.Length > 1)
						return ext.Substring(1).ToUpper();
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
		/// Called on the dispatcher once the worker is done. With no stored thumbnail wrapper the
		/// item becomes an error. Clearing m_worker releases every wait loop above, and the item is
		/// then cached together with its error flag.
		/// </summary>
		internal void finishedWorker()
		{
			if(m_previewImage == null)
				m_bError = true;
			m_worker = null;
			firePropertyChanged("Error");
			firePropertyChanged("IsLoading");
			VideoPreviewItemCache.Instance.CacheItem(this, m_bError);
		}
	
		/// <summary>
		/// Stores every value, wrapping the preview even when it is null. It then raises a
		/// notification for each raw property and for each derived text property, so bound views
		/// refresh at once.
		/// </summary>
		internal void updatePreviewAndDuration(BitmapSource preview, double fDuration,
		                                       int nFrameRateNum, int nFrameRateDen,
		                                       int nWidth, int nHeight,
		                                       int nPixelAspectNum, int nPixelAspectDen,
		                                       int nAudioChannelCount,
		                                       Amf2_Mediainfo.Interop.Stream.CodecIDs videoCodecID,
		                                       Amf2_Mediainfo.Interop.Stream.CodecIDs audioCodecID)
		{
			m_fDuration = fDuration;
			m_previewImage = new BitmapSourceSerializable(preview);
			m_nFrameRateNum = nFrameRateNum;
			m_nFrameRateDen = nFrameRateDen;
			m_nWidth = nWidth;
			m_nHeight = nHeight;
			// Only set here, so ResolutionString is null until the first update; 1280 and 720 give
			// "1280x720".
			m_sResolutionString = m_nWidth + "x" + m_nHeight;
			m_nPixelAspectNum = nPixelAspectNum;
			m_nPixelAspectDen = nPixelAspectDen;
			m_nAudioChannelCount = nAudioChannelCount;
			m_nVideoCodecID = videoCodecID;
			m_nAudioCodecID = audioCodecID;
			firePropertyChanged("Duration");
			firePropertyChanged("DurationAsync");
			firePropertyChanged("DurationStringAsync");
			firePropertyChanged("PreviewImage");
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
				// Three or more channels count as multi-channel; mono and stereo give an empty
				// string.
				if (m_nAudioChannelCount > 2)
					return Ash_Lang2.Interop.Lang._("MovieStudio.Classes.AccordionItems.VideoPreviewItem.AudioChannels.MultiChannel", "Multi channel audio");
				return String.Empty;
			}
		}

		public string ResolutionString
		{
			get
			{
				return m_sResolutionString;
			}
		}

		public string Label
		{
			get
			{
				return m_sLabel;
			}
		}

		public string LabelWithExtension
		{
			get
			{
				return m_sLabelWithExtension;
			}
		}

		public double ImageWidth
		{
			get
			{
				return MainWindow.Instance.GetVideoFileListItemScaleValue();
			}
		}

		public double ImageHeight
		{
			get
			{
				// The height is 1.2 times the scale value, so a value of 100 gives 120.
				return (double)MainWindow.Instance.GetVideoFileListItemScaleValue() * 1.2;
			}
		}

		public BitmapSource PreviewImage
		{
			get
			{
                if (m_previewImage == null)
                    return null;
				return m_previewImage.Source;
			}
		}

		internal void firePropertyChanged(string name)
		{
			// Handlers run on the thread that calls this; with no subscribers nothing happens.
			if (cb != null)
				cb(this, new PropertyChangedEventArgs(name));
		}

		public void RefreshSize()
		{
			firePropertyChanged("ImageWidth");
			firePropertyChanged("ImageHeight");
		}
	}

	/// <summary>
	/// Opens a video file, reads its metadata, renders a thumbnail and hands the results back to
	/// the item through the application dispatcher. It references the item weakly, so a collected
	/// item simply ends the work.
	/// </summary>
	public class VideoPreviewItemWorker : ItemPreviewResolverWorker
	{
		private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

		private WeakReference m_refData;

		/// <summary>
		/// Bundles all results into one object so they reach the dispatcher in a single call.
		/// </summary>
		private class DispatcherData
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
			public int PixelAspectNum { get; set; }
			public int PixelAspectDen { get; set; }
		}

		/// <summary>
		/// Passed inverted as VideoSource's second argument; EnsureItemInitializedNoProgress sets
		/// it before running the worker itself.
		/// </summary>
		public bool UsePriorityTesting 
		{ get; set; }

		public VideoPreviewItemWorker(VideoPreviewItem data)
		{
			m_refData = new WeakReference(data);
			Aborted = false;
			UsePriorityTesting = false;
		}

		public void doWork()
		{
			bool bUiTrapped = false;
			// These early returns post no finishedWorker, and clearing m_refData makes any later
			// call return here as well.
			if (Application.Current == null || m_refData == null)
			{
				m_refData = null;
				return;
			}
			var data = ((VideoPreviewItem)m_refData.Target);
			if (data == null)
			{
				m_refData = null;
				return;
			}

			try
			{
				using (VideoSource source = new VideoSource(data.Uri, !UsePriorityTesting))
				{
					// Aborted is checked between the expensive steps; an abort during a step takes
					// effect only at the next check.
					if (!Aborted)
					{
						if (!source.IsOpened)
							source.Open();
					}
					if (!Aborted)
					{
						int nRate, nRateDiv;
						// For example, 30000/1001 gives about 29.97. If no match is found within
						// 0.001, the doubled rate is tried, and in that case the stored numerator
						// and denominator describe twice the source rate; the last call uses a
						// tolerance of -1.
						double fFrameRate = ((double)source.FrameRateNum / (double)source.FrameRateDen);
						if (!utils.GetOptimalFramerate(fFrameRate, 0.001, out nRate, out nRateDiv))
						{
							if (!utils.GetOptimalFramerate(fFrameRate * 2, 0.001, out nRate, out nRateDiv))
							{
								utils.GetOptimalFramerate(fFrameRate, -1, out nRate, out nRateDiv);
							}
						}


						DispatcherData dispData = new DispatcherData();
						dispData.Data = data;
						dispData.Duration = source.Duration;
						dispData.FrameRateNum = nRate;
						dispData.FrameRateDen = nRateDiv;
						dispData.Width = source.Width;
						dispData.Height = source.Height;
						dispData.PixelAspectNum = source.PixelAspectNum;
						dispData.PixelAspectDen = source.PixelAspectDen;
						dispData.AudioChannelCount = 0;
						dispData.VideoCodecID = Amf2_Mediainfo.Interop.Stream.CodecIDs.__INVALID__;
						dispData.AudioCodecID = Amf2_Mediainfo.Interop.Stream.CodecIDs.__INVALID__;

						// Channels and codecs are read only when one of these features is on;
						// otherwise they stay 0 and __INVALID__. Any media-info error is swallowed
						// and leaves the same defaults. Only the first audio stream and the first
						// video stream are inspected.
						if (Interop.Moviestudio.Instance.GetFeatures().EnableMultiChannelEncoding ||
							Interop.Moviestudio.Instance.GetFeatures().EnableCodecInformation)
						{
							try
							{
								using (var mediaFile = MediaInfoManager.GetMediaFileInfo(data.Uri))
								{
									if (mediaFile != null && mediaFile.AudioStreamCount > 0)
									{
										using (var audioStream = mediaFile.GetAudioStream(0))
										{
											dispData.AudioChannelCount = audioStream.ChannelCount;
											dispData.AudioCodecID = audioStream.CodecID;
										}
									}
									if (mediaFile != null && mediaFile.VideoStreamCount > 0)
									{
										using (var videoStream = mediaFile.GetVideoStream(0))
										{
											dispData.VideoCodecID = videoStream.CodecID;
										}
									}
								}
							}
							catch (Exception)
							{
							}

						}

						if (!Aborted)
						{
							// if longer than 10 seconds, grab picture at a quarter of the duration
							if (source.Duration > 10)
							{
								source.SkipToTime(source.Duration * 0.25);
							}
							using (VideoPicture picture = source.getNextPicture(true))
							{
								if (picture != null && !Aborted)
								{
                                    var preview = picture.CreateBitmapSource();
                                    // With a pixel aspect of 1/1 and a 1920x1080 frame, fScale =
                                    // 1080 / 1920 = 0.5625, so the image is laid out at about
                                    // 140.6 x 250 inside the fixed 250x250 target.
                                    double fScale = (double)(dispData.PixelAspectNum * dispData.Height) / (double)(dispData.PixelAspectDen * dispData.Width);

                                    var control = new Image();
                                    control.Source = preview;
                                    var bitmap = new RenderTargetBitmap(
                                        250/*width*/,
                                        250/*height*/,
                                        96 /*dpiX*/,
                                        96 /*dpiY*/,
                                        PixelFormats.Pbgra32);
                                    var size = new Size(bitmap.PixelWidth * fScale, bitmap.PixelHeight);
                                    control.Measure(size);
                                    control.Arrange(new Rect(size));

                                    // Render the control to the bitmap
                                    bitmap.Render(control);

									dispData.PreviewImage = bitmap;
									// A frozen bitmap may be used from another thread, which is
									// what lets the dispatcher callback read a bitmap created
									// here.
									if (dispData.PreviewImage.CanFreeze)
										dispData.PreviewImage.Freeze();
    								// The abort state is copied, so an abort before the callback
    								// runs skips the update entirely; the posted callback then
    								// does nothing.
    								dispData.Aborted = Aborted;

									if (Application.Current != null)
									{
										bUiTrapped = true;
										Application.Current.Dispatcher.
											BeginInvoke(
											new Action<DispatcherData>(
												(dispatcherData) =>
												{
													if (!dispatcherData.Aborted)
													{
														dispatcherData.Data.updatePreviewAndDuration(
															dispatcherData.PreviewImage,
															dispatcherData.Duration, dispatcherData.FrameRateNum,
															dispatcherData.FrameRateDen,
															dispData.Width, dispData.Height,
															dispData.PixelAspectNum, dispData.PixelAspectDen,
															dispData.AudioChannelCount,
															dispData.VideoCodecID, dispData.AudioCodecID);
														dispatcherData.Data.finishedWorker();
													}
												}
											),
											new Object[] { dispData });
									}
								}
								else if(picture == null && !Aborted)
								{
									if(Application.Current != null)
									{
										bUiTrapped = true;
										Application.Current.Dispatcher.
											BeginInvoke(
											new Action<DispatcherData>(
												(dispatcherData) =>
												{
													dispatcherData.Data.finishedWorker();
												}
											),
											new Object[] { dispData }
											);
									}
								}
							}
						}
					}
					if (source.IsOpened)
					{
						source.Close();
					}
				}
			}
			catch(Exception ex)
			{
				// Errors are only logged; the fallback below still posts finishedWorker, so the
				// waiting loops end.
				log.Exception(ex);
			}
			// bUiTrapped is true only if a callback was already posted. In every other case (an
			// abort before a callback was posted, an exception, or a missing result),
			// finishedWorker is posted here so that m_worker gets cleared.
			if (!bUiTrapped && data != null && Application.Current != null)
			{
				Application.Current.Dispatcher.
					BeginInvoke(
					new Action<VideoPreviewItem>(
						(dispatcherData) =>
						{
							dispatcherData.finishedWorker();
						}
					),
					new Object[] { data });
			}
			else if (!bUiTrapped)
			{
				Console.WriteLine("-> no finish");
			}
			data = null;
		}


		/// <summary>
		/// Set by CancelPendingThreads and read between the steps of doWork.
		/// </summary>
		public bool Aborted { get; set; }
	}
}
