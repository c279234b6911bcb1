/*
 * Timeline control that shows a video item as a row of preview frames. Each column of imageGrid
 * holds an AnimatedImage plus a loading placeholder. A size change stores the new size and
 * restarts a 500 ms timer, whose tick rebuilds the columns and queues a VideoItemDataWorker on the
 * priority preview resolver. That worker fills VideoImages in the data context, a map from an
 * integer time to a frame. VideoImages changes start a 250 ms timer that maps those frames to
 * columns by time range. Visibility changes attach or detach the data listener and start or stop
 * the resolver, so hidden items do no preview work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using MovieStudio.Classes;
using System.Runtime.CompilerServices;
using MovieStudio.Interop.ItemData;


namespace MovieStudio.TimelineControls
{
    /// <summary>
    /// Interaction logic for VideoItem.xaml
    /// </summary>
    public partial class VideoItem : UserControl, Interfaces.ITimelineVisualItem
	{
		#region private members

		/// <summary>
		/// Guards against subscribing data_PropertyChanged twice or unsubscribing it when it was
		/// never attached.
		/// </summary>
		private Boolean												m_bPropertyChangedListenerRegistered = false;
		private VideoItemDataDataContext							m_data = null;
		/// <summary>
		/// Parallel to m_loadingItems: entry i of each list is the frame image and the placeholder
		/// for grid column i.
		/// </summary>
		private List<Controls.AnimatedImage>						m_imageControls = null;
		private List<FrameworkElement>								m_loadingItems = null;
		
		/// <summary>
		/// Current queued frame worker; it is aborted and dequeued whenever it is replaced or the
		/// control hides.
		/// </summary>
		private Classes.VideoItemDataWorker                         m_PreviewWorker = null;
        private Classes.VideoItemInfoWorker                         m_PreviewInfoWorker = null;

        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

		private System.Windows.Threading.DispatcherTimer			m_updateImageTimer = null;

		/// <summary>
		/// Placeholder picture for new loading images; it is set when Loaded fires.
		/// </summary>
		private BitmapSource										m_emptyItemImageSource = null;

		private System.Windows.Threading.DispatcherTimer			m_updateSizeImageTimer = null;
		/// <summary>
		/// Size recorded by updateImagesOnControl and read when the debounce timer ticks.
		/// </summary>
		private Size												m_UpdateSize;

		#endregion

		#region constructors

		public VideoItem()
        {
            InitializeComponent();
            init(null);

            Loaded += new RoutedEventHandler(VideoItem_Loaded);
        }

        private void init(MovieStudio.Interop.ItemData.VideoItemData data)
        {
            // Timers are created before any handler is hooked up, so stopResolver and the tick
            // handlers always find them.
            m_data = new VideoItemDataDataContext();
            m_imageControls = new List<Controls.AnimatedImage>();
            m_loadingItems = new List<FrameworkElement>();

			m_updateImageTimer = new System.Windows.Threading.DispatcherTimer();

			m_updateSizeImageTimer = new System.Windows.Threading.DispatcherTimer();

			// The finalizer would run on the finalizer thread while a worker may still hold the data,
			// so it is not run for this control.
			GC.SuppressFinalize(this);

			// The listener is attached only if the control is already visible; otherwise
			// VideoItem_IsVisibleChanged attaches it later.
			if (IsVisible)
			{
                m_bPropertyChangedListenerRegistered = true;
				m_data.PropertyChanged += new PropertyChangedEventHandler(data_PropertyChanged);
			}
            else
            {
                m_bPropertyChangedListenerRegistered = false;
            }

			SizeChanged += new SizeChangedEventHandler(VideoItem_SizeChanged);
			IsVisibleChanged += new DependencyPropertyChangedEventHandler(VideoItem_IsVisibleChanged);
			
            Height = GlobalDefines.timeline_videoitem_height;
			
			DataContext = m_data;

            if (data != null)
			{
				// Stores the result of Clone(false), not the passed object.
				m_data.VideoItemData = data.Clone(false) as MovieStudio.Interop.ItemData.VideoItemData;
                if (m_data.VideoItemData != null && m_data.VideoItemData.URI != null)
                {
                    // The info worker is started only when the cloned data has a URI to read from.
                    this.StartInfoWorker();
                }
			}

			// 250 ms batches frame arrivals into one image update; 500 ms debounces layout
			// rebuilds during resizing.
			m_updateImageTimer.Interval = TimeSpan.FromMilliseconds(250);
			m_updateImageTimer.Tick += new EventHandler(m_updateImageTimer_Tick);

			m_updateSizeImageTimer.Interval = TimeSpan.FromMilliseconds(500);
			m_updateSizeImageTimer.Tick += new EventHandler(m_updateSizeImageTimer_Tick);
		}

        private void StartInfoWorker()
        {
            // doWork is called directly, so the info work runs on the calling thread instead of
            // being queued on the resolver.
            this.m_PreviewInfoWorker = new Classes.VideoItemInfoWorker(this.m_data);
            this.m_PreviewInfoWorker.doWork();
        }

        private void StopInfoWorker()
        {
            // Setting Aborted stops the running work; the reference is cleared in every case.
            if (this.m_PreviewInfoWorker != null)
            {
                this.m_PreviewInfoWorker.Aborted = true;
            }
            this.m_PreviewInfoWorker = null;
        }

		void VideoItem_Loaded(object sender, RoutedEventArgs e)
		{
			m_emptyItemImageSource = utils.getImageSourceFromResourceFile("/Resources/folder_empty.png");
		}



		public VideoItem(MovieStudio.Interop.ItemData.VideoItemData data)
		{
			InitializeComponent();
			init(data);
		}

		#endregion

		/// <summary>
		/// Reverses init: aborts both workers, unhooks the handlers, disposes the cloned
		/// VideoItemData and drops the lists and timers.
		/// </summary>
		~VideoItem()
		{

			stopResolver();
			StopInfoWorker();

			m_updateSizeImageTimer = null;
			m_updateImageTimer = null;

			if (m_data != null)
			{
				SizeChanged -= new SizeChangedEventHandler(VideoItem_SizeChanged);
				if (m_bPropertyChangedListenerRegistered)
				{
					m_bPropertyChangedListenerRegistered = false;
					m_data.PropertyChanged -= new PropertyChangedEventHandler(data_PropertyChanged);
				}

				if (m_data.VideoItemData != null)
				{
					m_data.VideoItemData.Dispose();
				}

				m_data.VideoItemData = null;
			}

			m_data = null;
			
			m_loadingItems = null;
			m_imageControls = null;
		}

		/// <summary>
		/// Static handler that gets its control from the sender. Becoming visible attaches the data
		/// listener once and starts a resolver if none is queued. Becoming hidden detaches the
		/// listener and stops all preview work.
		/// </summary>
		private static void VideoItem_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			VideoItem ownerObj = sender as VideoItem;
            
            if (ownerObj == null) { return; }

            
            if ((Boolean)e.NewValue)
            {
                // control becomes visible
                if (!ownerObj.m_bPropertyChangedListenerRegistered && ownerObj.m_data != null)
                {
                    ownerObj.m_data.PropertyChanged += new PropertyChangedEventHandler(ownerObj.data_PropertyChanged);
                    ownerObj.m_bPropertyChangedListenerRegistered = true;
                }

                if (ownerObj.m_PreviewWorker == null)
                {
                    ownerObj.startResolver();
                }
            }
            else
            {
                // control will be hidden: stop worker (if any) and remove event listener
                if (ownerObj.m_bPropertyChangedListenerRegistered && ownerObj.m_data != null)
                {
                    ownerObj.m_data.PropertyChanged -= new PropertyChangedEventHandler(ownerObj.data_PropertyChanged);
                    ownerObj.m_bPropertyChangedListenerRegistered = false;
                }

                ownerObj.stopResolver();
            }
			
		}

		/// <summary>
		/// Both timers are stopped, so a pending rebuild or image update cannot restart the
		/// resolver after the control hides.
		/// </summary>
		private void stopResolver()
		{
            if (m_updateSizeImageTimer != null) { m_updateSizeImageTimer.Stop(); }
            if (m_updateImageTimer != null) { m_updateImageTimer.Stop();  }
            if (m_PreviewWorker != null)
            {
                m_PreviewWorker.Aborted = true;
                ItemPreviewResolver.InstancePriority.DequeueItem(m_PreviewWorker);
            }
			
            m_PreviewWorker = null;
		}

		/// <summary>
		/// One-shot: the timer stops itself, so a burst of frame arrivals yields a single update.
		/// It also schedules a layout check before remapping frames.
		/// </summary>
		private void m_updateImageTimer_Tick(object sender, EventArgs e)
		{
			if (m_updateImageTimer == null) { return; }
			m_updateImageTimer.Stop();

			updateImagesOnControl(new Size(ActualWidth, ActualHeight));
			updateImageSources(new Size(ActualWidth, ActualHeight));
		}

		/// <summary>
		/// Schedules a debounced column rebuild but remaps frames to the current columns at once.
		/// InvalidateVisual makes OnRender repaint the background rectangle at the new size.
		/// </summary>
		private void VideoItem_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			updateImagesOnControl(e.NewSize);
			updateImageSources(e.NewSize);

			InvalidateVisual();
		}

		/// <summary>
		/// Only VideoImages changes matter. The timer is started only if idle, so the update runs
		/// 250 ms after the first of several arrivals rather than after the last.
		/// </summary>
		private void data_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
            if (e.PropertyName.Equals(VideoItemDataDataContext.VideoImagesPropertyName))
			{
                if (m_updateImageTimer != null)
                {
                    if (!m_updateImageTimer.IsEnabled)
                    {
                        m_updateImageTimer.Start();
                    }
                }
			}
		}

        /// <summary>
        /// Columns that fit at the preview image width, capped by the frame count the duration
        /// allows. The result is 0 when the width is below one image width.
        /// </summary>
        private int getNumberOfItemsNeeded(double fWidth)
        {
            return Math.Min(getMaxImageCount(), (int)(fWidth / GlobalDefines.timeline_videoitem_imagewidth));
        }

        private void m_updateSizeImageTimer_Tick(object sender, EventArgs e)
        {
            // Grid children come in pairs (frame and placeholder), so a matching layout has
            // exactly twice as many children as target columns.
            m_updateSizeImageTimer.Stop();
            if (m_data == null || m_data.VideoItemData == null) { return; }
            Size size = m_UpdateSize;
            int iTargetItemCount = getNumberOfItemsNeeded(size.Width);

            if (imageGrid.Children.Count != iTargetItemCount * 2)
            {
                int iChildCountDelta = (imageGrid.Children.Count / 2) - iTargetItemCount;

                // Shrinking: each pass removes the last column, its placeholder and its frame
                // (added in that order, so removed in reverse) and the last list entries, keeping
                // columns and both lists in step.
                if (iChildCountDelta > 0)
                {
                    // less items needed
                    while (imageGrid.ColumnDefinitions.Count > iTargetItemCount)
                    {
                        imageGrid.ColumnDefinitions.RemoveAt(imageGrid.ColumnDefinitions.Count - 1);
                        imageGrid.Children.RemoveAt(imageGrid.Children.Count - 1);
                        imageGrid.Children.RemoveAt(imageGrid.Children.Count - 1);
                        m_imageControls.RemoveAt(m_imageControls.Count - 1);
						m_loadingItems.RemoveAt(m_loadingItems.Count - 1);
                    }
                    for (int i = 0; i < imageGrid.ColumnDefinitions.Count; i++)
                    {
                        imageGrid.ColumnDefinitions[i].Width = new GridLength(size.Width / iTargetItemCount, GridUnitType.Star);
                    }
                }
                else
                {
                    // more items needed
                    int iOldItemCount = m_imageControls.Count;
                    int iNewItemCount = iOldItemCount - iChildCountDelta;
                    // The upper bound Count - 1 keeps the index inside the existing columns; with
                    // no columns yet the bound is -1 and the loop is skipped.
                    for (int i = 0; i <= Math.Min(iOldItemCount, imageGrid.ColumnDefinitions.Count - 1); i++)
                    {
                        imageGrid.ColumnDefinitions[i].Width = new GridLength(size.Width / iTargetItemCount, GridUnitType.Star);
                    }

                    // Growing: the new columns get the old count as their first index, and each is
                    // given a frame control with mask, shadow and fade storyboard plus a
                    // placeholder in the same column.
                    for (int i = iOldItemCount; i < iNewItemCount; i++)
                    {
                        ColumnDefinition coldef = new ColumnDefinition();
                        coldef.Width = new GridLength(size.Width / iTargetItemCount, GridUnitType.Star);
                        imageGrid.ColumnDefinitions.Add(coldef);

						Controls.AnimatedImage img = new Controls.AnimatedImage();
						img.SetLowQuality();
						img.OpacityMask = new ImageBrush(utils.getImageSourceFromResourceFile("/Resources/videoopacitymask.png"));

						DropShadowEffect effect = new DropShadowEffect();
						effect.Opacity = 0.6;
						effect.ShadowDepth = 3;

						img.Effect = effect;

						img.FadeStoryboard = (Storyboard)Resources["FadeIn"];
						img.HorizontalAlignment = HorizontalAlignment.Stretch;
                        img.VerticalAlignment = VerticalAlignment.Stretch;
						img.SetValue(Grid.ColumnProperty, i);

						Image loadingImage = new Image();
						loadingImage.HorizontalAlignment = HorizontalAlignment.Stretch;
                        loadingImage.VerticalAlignment = VerticalAlignment.Stretch;
            			loadingImage.Stretch = Stretch.Uniform;
						loadingImage.Margin = new Thickness(20);
						loadingImage.SetValue(Grid.ColumnProperty, i);
						loadingImage.Source = m_emptyItemImageSource;

                        imageGrid.Children.Add(img);
						imageGrid.Children.Add(loadingImage);

                        m_imageControls.Add(img);
						m_loadingItems.Add(loadingImage);
                    }
                }

                // A changed column count changes the time slots, so frames are requested again for
                // the new layout.
                startResolver();
            }

            updateImageSources(size);
        }

        /// <summary>
        /// Each call stops and restarts the timer, so a rebuild happens only 500 ms after the last
        /// size change.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void updateImagesOnControl(Size size)
        {
			if (m_updateSizeImageTimer == null) { return; }
            m_updateSizeImageTimer.Stop();

            m_UpdateSize = size;

            m_updateSizeImageTimer.Start();
        }

        /// <summary>
        /// Returns the frame with the earliest time key inside the inclusive range, or null if none
        /// falls inside. Example: keys {0, 10, 20} with range 5 to 15 returns the frame at 10.
        /// </summary>
        public ImageSource FindImageSourceForTimeRange(double fStartTime, double fEndTime)
        {
            Dictionary<int, ImageSource> imagesSources = m_data.VideoImages;
            List<int> imagesTimes = imagesSources.Keys.ToList<int>();
            imagesTimes.Sort();
			for (int i = 0; i < imagesTimes.Count; i++)
			{
                if (imagesTimes[i] >= fStartTime && imagesTimes[i] <= fEndTime)
				{
                    return imagesSources[imagesTimes[i]];
				}
			}
			return null;
        }


        /// <summary>
        /// Widens the sampling step in multiples of the preview time delta until the frame count
        /// fits the maximum, and never returns less than 1. Example: delta 5, maximum 20 and
        /// duration 300 give counts of 60, 30 and then 20 at step 15, so the result is 20.
        /// </summary>
        private int getMaxImageCount()
        {
            int dt = GlobalDefines.VideoItemPreviewTimeDelta;
            int iImageCount = (int)(m_data.VideoItemData.Duration / dt);
            while (iImageCount > GlobalDefines.VideoItemPreviewImageCount)
            {
                dt += GlobalDefines.VideoItemPreviewTimeDelta;
                iImageCount = (int)(m_data.VideoItemData.Duration / dt);
            }
            iImageCount = Math.Max(iImageCount, 1);
            return iImageCount;
        }
        /// <summary>
        /// Same loop as getMaxImageCount but returns the step itself (15 in that example) with no
        /// lower bound on the count; this is the frame spacing handed to the worker.
        /// </summary>
        private int getSmallestImageIntervall()
        {
            int dt = GlobalDefines.VideoItemPreviewTimeDelta;
            int iImageCount = (int)(m_data.VideoItemData.Duration / dt);
            while (iImageCount > GlobalDefines.VideoItemPreviewImageCount)
            {
                dt += GlobalDefines.VideoItemPreviewTimeDelta;
                iImageCount = (int)(m_data.VideoItemData.Duration / dt);
            }
            return dt;
        }

        /// <summary>
        /// Splits the duration into equal slots from VideoStartTime. Example: duration 60, three
        /// columns and start 5 give slots 5 to 25, 25 to 45 and 45 to 65. A frame is only
        /// reassigned when it changes, and a new non-null frame fades in while its placeholder
        /// fades out.
        /// </summary>
        private void updateImageSources(Size size)
		{
            if (m_data == null || m_data.VideoItemData == null) { return; }
            double fWidth = m_data.VideoItemData.Duration / getNumberOfItemsNeeded(size.Width); 
            double fStart = m_data.VideoItemData.VideoStartTime;

            for (int i = 0; i < m_imageControls.Count; i++)
			{
                ImageSource source = FindImageSourceForTimeRange(fStart, fStart + fWidth);
                if (m_imageControls[i].Source != source)
                {
                    m_imageControls[i].Source = source;
                    if (m_imageControls[i].Source != null)
                    {
                        m_imageControls[i].Opacity = 0;
                        m_imageControls[i].BeginStoryboard(MainWindow.Instance.DefaultFadeInStoryboard);
						m_loadingItems[i].BeginStoryboard(MainWindow.Instance.DefaultFadeOutStoryboard);
                    }
                }
                
                fStart += fWidth;
			}
		}

		/// <summary>
		/// Synchronized like updateImagesOnControl, so replacing the worker and queuing a new one
		/// happen under the control's lock.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void startResolver()
		{
            if (m_PreviewWorker != null)
            {
                m_PreviewWorker.Aborted = true;
                ItemPreviewResolver.InstancePriority.DequeueItem(m_PreviewWorker);
            }
            m_PreviewWorker = null;

            // Without a laid-out size or data there is nothing to slice; the old worker is still
            // cancelled above.
            if (Math.Abs(ActualWidth) < 0.01 || (Math.Abs(ActualHeight) < 0.01) || m_data == null || m_data.VideoItemData == null) { 
                return; 
            }
            
			Size size = new Size(ActualWidth, ActualHeight);





			// Frames from the previous layout are cleared before the new worker fills the slots.
			m_data.ClearVideoImages();

            double fStart = m_data.VideoItemData.VideoStartTime;
			int iTargetCount = getNumberOfItemsNeeded(size.Width);
            if (iTargetCount > 0)
            {
                double fWidth = m_data.VideoItemData.Duration / iTargetCount;
                m_PreviewWorker = new Classes.VideoItemDataWorker(m_data, fStart, getSmallestImageIntervall(), fWidth);
                // Queued as user media and moved to the front of the priority queue.
                ItemPreviewResolver.InstancePriority.EnqueueItem(m_PreviewWorker, ItemPreviewResolver.ItemTypes.rt_UserMedia);
                ItemPreviewResolver.InstancePriority.MoveToFront(m_PreviewWorker);
            }
		}

        public void setVideoUri(Peru.Uri uri, double videoSourceDuration)
        {
            // Uses the whole source: start at 0, with the item duration equal to the source
            // duration.
            setVideoUri(uri, videoSourceDuration, 0, videoSourceDuration);
        }

        public void setVideoUri(Peru.Uri uri, double videoSourceDuration, double videoStartTime, double duration)
        {
            // Replaces the item data with a fresh VideoItemData. Frames are only requested now if
            // the control is visible, while the info worker runs in every case.
            m_data.VideoItemData = new MovieStudio.Interop.ItemData.VideoItemData();
            m_data.VideoItemData.Init(uri, videoSourceDuration, videoStartTime, duration);

			if (IsVisible)
			{
                startResolver();
			}

            this.StartInfoWorker();
        }

        public MovieStudio.Interop.ItemData.VideoItemData Data { get { return m_data.VideoItemData; } }

        

        /// <summary>
        /// Fills the control with a green brush at 0.01 opacity and a zero-width pen. This paints
        /// the whole area, so it takes mouse hits even where no frame is shown. An unset or
        /// infinite Width or Height falls back to DesiredSize.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            double fWidth = this.Width;
            if (double.IsInfinity(fWidth) || double.IsNaN(fWidth)) { fWidth = this.DesiredSize.Width; }
            double fHeight = this.Height;
            if (double.IsInfinity(fHeight) || double.IsNaN(fHeight)) { fHeight = this.DesiredSize.Height; }

            Rect rect = new Rect(0, 0, fWidth, fHeight);
            SolidColorBrush sb = new SolidColorBrush(Colors.Green);
            sb.Opacity = 0.01;
            
            System.Windows.Media.Pen _pen = new System.Windows.Media.Pen(new SolidColorBrush(System.Windows.Media.Colors.Green), 0);
            dc.DrawRectangle(sb, _pen, rect);
        }
	}
}
