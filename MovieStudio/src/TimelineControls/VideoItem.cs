/*
 * Shows a video clip on the timeline as a row of thumbnail columns, each an AnimatedImage with a
 * placeholder Image on top of it. Size changes and image updates are debounced through two
 * one-shot DispatcherTimers. The 500 ms size timer rebuilds the grid columns and restarts the
 * preview resolver. The 250 ms image timer, started by VideoImages property changes on the data
 * context, reassigns thumbnails. The resolver queues one VideoItemDataWorker on
 * ItemPreviewResolver.InstancePriority, and visibility changes attach or detach the data listener
 * and start or stop that worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peru;
using MovieStudio.Classes;
using MovieStudio.TimelineControls.Classes;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.ComponentModel;
using MovieStudio.Interfaces;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MovieStudio.Interop.ItemData;
using MovieStudio.Controls;

namespace MovieStudio.TimelineControls
{
    public partial class VideoItem : UserControl, ITimelineVisualItem
    {
        /// <summary>
        /// Tracks whether data_PropertyChanged is currently subscribed, so visibility toggles never
        /// add it twice or remove it when absent.
        /// </summary>
        bool m_bPropertyChangedListenerRegistered;
        VideoItemDataDataContext m_data;
        /// <summary>
        /// m_imageControls and m_loadingItems are parallel lists: entry i of each sits in grid
        /// column i.
        /// </summary>
        List<AnimatedImage> m_imageControls;
        List<FrameworkElement> m_loadingItems;
        /// <summary>
        /// The single queued preview worker, or null when none is pending; it is replaced or
        /// aborted before a new one is queued.
        /// </summary>
        VideoItemDataWorker m_Worker;
        DispatcherTimer m_updateImageTimer;
        BitmapSource m_emptyItemImageSource;
        DispatcherTimer m_updateSizeImageTimer;
        /// <summary>
        /// Latest size handed to updateImagesOnControl, read when the size timer fires.
        /// </summary>
        Size m_UpdateSize;

        public VideoItem()
        {
            InitializeComponent();
            init(null);
            Loaded += new RoutedEventHandler(VideoItem_Loaded);
        }

        /// <summary>
        /// Shared setup for both constructors; only the parameterless one also subscribes Loaded.
        /// </summary>
        void init(MovieStudio.Interop.ItemData.VideoItemData data)
        {
            m_data = new VideoItemDataDataContext();
            m_imageControls = new List<AnimatedImage>();
            m_loadingItems = new List<FrameworkElement>();
            m_updateImageTimer = new DispatcherTimer();
            m_updateSizeImageTimer = new DispatcherTimer();
            // The finalizer would run on the finalizer thread while a worker may still hold the data,
            // so it is not run for this control.
            GC.SuppressFinalize(this);
            // At construction the control is normally not yet visible, so the listener is usually
            // attached later by VideoItem_IsVisibleChanged.
            if (IsVisible)
            {
                m_bPropertyChangedListenerRegistered = true;
                m_data.PropertyChanged +=new PropertyChangedEventHandler(data_PropertyChanged);
            }
            else
            {
                m_bPropertyChangedListenerRegistered = false;
            }
            SizeChanged += new SizeChangedEventHandler(VideoItem_SizeChanged);
            IsVisibleChanged +=new DependencyPropertyChangedEventHandler(VideoItem_IsVisibleChanged);
            Height = GlobalDefines.timeline_videoitem_height;
            DataContext = m_data;
            if (data != null)
            {
                // Stores the result of Clone(false) rather than the caller's object, so disposing
                // this item's data later goes through its own instance.
                m_data.VideoItemData = data.Clone(false) as VideoItemData;
            }

            m_updateImageTimer.Interval = TimeSpan.FromMilliseconds(250);
            m_updateImageTimer.Tick +=new EventHandler(m_updateImageTimer_Tick);

            m_updateSizeImageTimer.Interval = TimeSpan.FromMilliseconds(500);
            m_updateSizeImageTimer.Tick +=new EventHandler(m_updateSizeImageTimer_Tick);
        }

        void VideoItem_Loaded(object sender, RoutedEventArgs e)
        {
            m_emptyItemImageSource = utils.getImageSourceFromResourceFile("/Resources/folder_empty.png", false) as BitmapSource;
        }


        public VideoItem(VideoItemData data)
        {
            InitializeComponent();
            init(data);
        }

        /// <summary>
        /// Tears down in order: halt timers and the worker first, then unhook events, then dispose
        /// the item data and drop the lists.
        /// </summary>
        ~VideoItem()
        {
            stopResolver();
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
        /// Stops both pending timer ticks and aborts and dequeues the worker, so nothing updates
        /// the control while it is hidden.
        /// </summary>
        void stopResolver()
        {
            if (m_updateSizeImageTimer != null)
            {
                m_updateSizeImageTimer.Stop();
            }
            if(m_updateImageTimer != null)
            {
                m_updateImageTimer.Stop();
            }
            if (m_Worker != null)
            {
                m_Worker.Aborted = true;
                ItemPreviewResolver.InstancePriority.DequeueItem(m_Worker);
            }
            m_Worker = null;
        }

        /// <summary>
        /// On show, the listener is attached once, and a resolver starts only if none is running;
        /// on hide, the listener is detached and all background work stops.
        /// </summary>
        static void VideoItem_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            
            VideoItem videoItem = sender as VideoItem;
            if (videoItem == null)
            {
                return;
            }
            if ((bool)e.NewValue)
            {
                if (!videoItem.m_bPropertyChangedListenerRegistered)
                {
                    if (videoItem.m_data != null)
                    {
                        videoItem.m_data.PropertyChanged += new PropertyChangedEventHandler(videoItem.data_PropertyChanged);
                        videoItem.m_bPropertyChangedListenerRegistered = true;
                    }
                }
                if (videoItem.m_Worker == null)
                {
                    videoItem.startResolver();
                }                
            }
            else
            {
                if (videoItem.m_bPropertyChangedListenerRegistered)
                {
                    if (videoItem.m_data != null)
                    {
                        videoItem.m_data.PropertyChanged -= new PropertyChangedEventHandler(videoItem.data_PropertyChanged);
                        videoItem.m_bPropertyChangedListenerRegistered = false;
                    }
                }
                videoItem.stopResolver();
            }          
        }

        /// <summary>
        /// One-shot tick: it stops itself, then schedules a debounced column rebuild and
        /// immediately maps the current thumbnails onto the existing columns.
        /// </summary>
        void m_updateImageTimer_Tick(object sender, EventArgs e)
        {
            // The timer field is nulled during teardown, so a late tick returns here.
            if (m_updateImageTimer == null)
            {
                return;
            }
            m_updateImageTimer.Stop();
            updateImagesOnControl(new Size(ActualWidth, ActualHeight));
            updateImageSources(new Size(ActualWidth, ActualHeight));
        }

        void VideoItem_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Sources are remapped right away with the new size, while the column rebuild waits
            // for the size timer.
            updateImagesOnControl(e.NewSize);
            updateImageSources(e.NewSize);
            InvalidateVisual();
        }

        void data_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(VideoItemDataDataContext.VideoImagesPropertyName))
            {
                // Not restarted when already running, so a burst of image arrivals is handled
                // once, 250 ms after the first change.
                if (m_updateImageTimer != null && !m_updateImageTimer.IsEnabled)
                {
                    m_updateImageTimer.Start();
                }
            }
        }

        /// <summary>
        /// Columns that fit the width, capped by getMaxImageCount; for example, with a 100 px image
        /// width, 450 px gives 4 columns, and the cap applies if it is lower.
        /// </summary>
        int getNumberOfItemsNeeded(double fWidth)
        {
            return Math.Min(getMaxImageCount(),
                    (int)(fWidth / GlobalDefines.timeline_videoitem_imagewidth));
        }

        void m_updateSizeImageTimer_Tick(object sender, EventArgs e)
        {
            m_updateSizeImageTimer.Stop();
            if (m_data == null || m_data.VideoItemData == null)
            {
                return;
            }
            Size size = m_UpdateSize;
            int nNeededItems = getNumberOfItemsNeeded(size.Width);
            // Each column holds two children, the thumbnail and the placeholder, so a matching
            // count means no rebuild is needed.
            if (imageGrid.Children.Count != nNeededItems * 2)
            {
                // Positive nDelta means too many columns; for example, 6 pairs with 4 needed gives
                // nDelta 2, and the last two columns are removed.
                int nDelta = imageGrid.Children.Count / 2 - nNeededItems;
                if (nDelta > 0)
                {
                    while (imageGrid.ColumnDefinitions.Count > nNeededItems)
                    {
                        imageGrid.ColumnDefinitions.RemoveAt(imageGrid.ColumnDefinitions.Count - 1);

                        // The placeholder was added after the thumbnail, so removing the last two
                        // children drops exactly one column's pair.
                        imageGrid.Children.RemoveAt(imageGrid.Children.Count - 1);
                        imageGrid.Children.RemoveAt(imageGrid.Children.Count - 1);
                        m_imageControls.RemoveAt(m_imageControls.Count - 1);
                        m_loadingItems.RemoveAt(m_loadingItems.Count - 1);
                    }

                    for (int i = 0; i < imageGrid.ColumnDefinitions.Count; i++)
                    {
                        // Every column gets the same star value, so they share the width evenly.
                        imageGrid.ColumnDefinitions[i].Width = new GridLength(size.Width / nNeededItems, GridUnitType.Star);
                    }
                }
                else
                {
                    int nOldItemCount = m_imageControls.Count;
                    // nDelta is zero or negative here; for example, with 2 old items and 5 needed,
                    // nDelta is -3 and nNewItemCount is 5, so columns 2 to 4 are added.
                    int nNewItemCount = nOldItemCount - nDelta;
                    for (int i = 0; i <= Math.Min(nOldItemCount, imageGrid.ColumnDefinitions.Count - 1); i++)
                    {
                        imageGrid.ColumnDefinitions[i].Width = new GridLength(size.Width / nNeededItems, GridUnitType.Star);
                    }
                    for (int i = nOldItemCount; i < nNewItemCount; i++)
                    {
                        ColumnDefinition colDef = new ColumnDefinition();
                        colDef.Width = new GridLength(size.Width / nNeededItems, GridUnitType.Star);
                        imageGrid.ColumnDefinitions.Add(colDef);

                        AnimatedImage image = new AnimatedImage();
                        image.SetLowQuality();
                        image.OpacityMask = new ImageBrush(
                            utils.getImageSourceFromResourceFile("/Resources/videoopacitymask.png", false));

                        DropShadowEffect sdboarder = new DropShadowEffect();
                            sdboarder.Opacity = .6;
                            sdboarder.ShadowDepth = 3;
                        image.Effect = sdboarder;
                        image.FadeStoryboard = (Storyboard)Resources["FadeIn"];
                        image.HorizontalAlignment = HorizontalAlignment.Stretch;
                        image.VerticalAlignment = VerticalAlignment.Stretch;
                        image.SetValue(Grid.ColumnProperty, i);

                        Image loadingImage = new Image();
                        loadingImage.HorizontalAlignment = HorizontalAlignment.Stretch;
                        loadingImage.VerticalAlignment = VerticalAlignment.Stretch;
                        loadingImage.Stretch = Stretch.Uniform;
                        loadingImage.Margin = new Thickness(20);
                        loadingImage.SetValue(Grid.ColumnProperty, i);

                        // The placeholder shows the empty-item image until a thumbnail arrives and
                        // updateImageSources fades it out.
                        loadingImage.Source = m_emptyItemImageSource;

                        imageGrid.Children.Add(image);
                        imageGrid.Children.Add(loadingImage);
                        m_imageControls.Add(image);
                        m_loadingItems.Add(loadingImage);
                    }
                }
                // Column layout changed, so previews are requested again at the new spacing.
                startResolver();
            }
            // Runs even when no rebuild happened, so sources track the latest size.
            updateImageSources(size);
        }

        /// <summary>
        /// The timer is stopped and restarted, so during a continuous resize only the last size is
        /// applied, 500 ms after the resizing stops.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        void updateImagesOnControl(Size size)
        {
            if (m_updateSizeImageTimer == null)
            {
                return;
            }
            m_updateSizeImageTimer.Stop();

            m_UpdateSize = size;                       
            m_updateSizeImageTimer.Start();
        }

        /// <summary>
        /// Scans the image times in ascending order and returns the first one inside the inclusive
        /// range; keys are whole numbers, so a range of 2.5 to 5 matches time 3. It returns null
        /// when no image falls in the range.
        /// </summary>
        public ImageSource FindImageSourceForTimeRange(double fStartTime, double fEndTime)
        {
            Dictionary<int, ImageSource> images = m_data.VideoImages;
            List<int> times = images.Keys.ToList();
            times.Sort();
            for (int i = 0; i < times.Count; i++)
            {
                if(times[i] >= fStartTime && times[i] <= fEndTime)
                {
                    return images[times[i]];
                }
            }
            return null;
        }

        /// <summary>
        /// Widens the preview interval by the base delta until the image count fits the limit; for
        /// example, with Duration 100, delta 5 and limit 10, it gives 20, then interval 10 gives
        /// 10. It returns at least 1, so a clip shorter than one interval still gets one column.
        /// </summary>
        private int getMaxImageCount()
        {
            int previewItvl = GlobalDefines.VideoItemPreviewTimeDelta;
            int nImages = (int)(m_data.VideoItemData.Duration / previewItvl);
            while(nImages > GlobalDefines.VideoItemPreviewImageCount)
            {
                previewItvl += GlobalDefines.VideoItemPreviewTimeDelta;
                nImages = (int)(m_data.VideoItemData.Duration / previewItvl);
            }
            nImages = Math.Max(nImages, 1);
            return nImages;
        }

        /// <summary>
        /// Runs the same widening loop as getMaxImageCount but returns the interval, for example 10
        /// in that case, without the minimum-of-one clamp.
        /// </summary>
        private int getSmallestImageIntervall()
        {
            int previewItvl = GlobalDefines.VideoItemPreviewTimeDelta;
            int nImages = (int)(m_data.VideoItemData.Duration / previewItvl);
            while (nImages > GlobalDefines.VideoItemPreviewImageCount)
            {
                previewItvl += GlobalDefines.VideoItemPreviewTimeDelta;
                nImages = (int)(m_data.VideoItemData.Duration / previewItvl);
            }
            return previewItvl;

        }

        void updateImageSources(Size size)
        {
            if (m_data == null || m_data.VideoItemData == null)
            {
                return;
            }
            // Each column covers an equal share of the clip; for example, Duration 60 over 4
            // columns gives 15, so column 1 looks for an image between start+15 and start+30.
            double fImageRange = m_data.VideoItemData.Duration / getNumberOfItemsNeeded(size.Width);
            double fCurentTime = m_data.VideoItemData.VideoStartTime;
            for(int i = 0; i < m_imageControls.Count; i++)
            {
                ImageSource source = FindImageSourceForTimeRange(fCurentTime, fCurentTime + fImageRange);
                // The fade runs only when a column's source actually changes, so repeated updates
                // with the same thumbnails do not flicker.
                if (m_imageControls[i].Source != source)
                {
                    m_imageControls[i].Source = source;
                    if (m_imageControls[i].Source != null)
                    {
                        // Opacity starts at 0 so the fade-in starts from hidden, while the
                        // placeholder fades out at the same time.
                        m_imageControls[i].Opacity = 0;

                        m_imageControls[i].BeginStoryboard(MainWindow.Instance.DefaultFadeInStoryboard);
                        m_loadingItems[i].BeginStoryboard(MainWindow.Instance.DefaultFadeOutStoryboard);
                    }
                }
                fCurentTime += fImageRange;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        void startResolver()
        {
            // Any earlier worker is aborted and dequeued first, so at most one worker per item
            // stays queued.
            if (m_Worker != null)
            {
                m_Worker.Aborted = true;
                ItemPreviewResolver.InstancePriority.DequeueItem(m_Worker);
            }
            m_Worker = null;
            // Returns without a worker before layout, when the size is still zero, or when there
            // is no clip data; the IsVisibleChanged and size-timer paths call this again later.
            if (Math.Abs(ActualWidth) < 0.01 || Math.Abs(ActualHeight) < 0.01 ||
                 m_data == null || m_data.VideoItemData == null)
            {
                return;
            }
            Size size = new Size(ActualWidth, ActualHeight);
            // Old thumbnails were taken at the old spacing and are cleared before the new request.
            m_data.ClearVideoImages();
            double fStartTime = m_data.VideoItemData.VideoStartTime;
            int nNeededItems = getNumberOfItemsNeeded(size.Width);
            if (nNeededItems > 0)
            {
                double deltaPreview = m_data.VideoItemData.Duration / nNeededItems;
                m_Worker = new VideoItemDataWorker(
                    m_data,
                    fStartTime,
                    getSmallestImageIntervall(),
                    deltaPreview);
                ItemPreviewResolver.InstancePriority.EnqueueItem(m_Worker);
                // Queued and then moved to the front, so this item's previews are resolved ahead
                // of ones already waiting.
                ItemPreviewResolver.InstancePriority.MoveToFront(m_Worker);
            }
        }

        /// <summary>
        /// Replaces the clip data; when hidden, no worker is created, and
        /// VideoItem_IsVisibleChanged starts one on show because m_Worker is then null.
        /// </summary>
        public void setVideoUri(Peru.Uri uri, double duration)
        {
            m_data.VideoItemData = new VideoItemData();
            m_data.VideoItemData.Init(uri, duration);
            if (IsVisible)
            {
                startResolver();
            }
        }

        public VideoItemData Data
        {
            get
            {
                return m_data.VideoItemData;
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            double width = Width;
            // Width may be unset (NaN), so the rectangle falls back to the measured size.
            if (double.IsNaN(width) || double.IsInfinity(width)) { width = DesiredSize.Width; }
            double height = Height;
            if (double.IsNaN(height) || double.IsInfinity(height)) { height = DesiredSize.Height; }
            Rect r = new Rect(0, 0, width, height);
            // The rectangle is nearly invisible at 0.01 opacity but still gives the control
            // painted content across its full bounds, which WPF hit-testing uses.
            SolidColorBrush brush = new SolidColorBrush(System.Windows.Media.Colors.Green);
            brush.Opacity = 0.01;
            Pen noPen = new Pen(new SolidColorBrush(System.Windows.Media.Colors.Green), 0);
            dc.DrawRectangle(brush, noPen, r);
        }

        public bool DisplayResizers
        {
            set
            {                
            }
        }

    }
}
