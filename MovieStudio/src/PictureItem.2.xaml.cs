/*
 * Timeline control for a still picture that tiles a loaded preview image across its width. Size
 * changes, becoming visible and image-related changes on the data all start a 100 ms timer. On its
 * tick the control either queues a PictureItemDataWorker on the shared priority preview resolver
 * when no image is loaded yet, or rebuilds the tiled grid from the image it already holds. The
 * worker calls SetRetrievedImage back, possibly off the UI thread, which is why UpdateImageSources
 * re-dispatches itself. Hiding the control stops the timer, aborts any pending worker and detaches
 * from the data's PropertyChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MovieStudio.Classes;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interfaces;
using MovieStudio.TimelineControls.Classes;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using System.ComponentModel;

namespace MovieStudio
{
    public partial class PictureItem : UserControl, ITimelineVisualItem
    {
        private PictureItemData m_data = new PictureItemData();
        private BitmapSource m_ActualImage;
        private DispatcherTimer m_updateImageTimer = new DispatcherTimer();
        /// <summary>
        /// Tracks whether data_PropertyChanged is attached to m_data, so visibility changes and the
        /// finalizer attach or detach it only once.
        /// </summary>
        private bool m_bPropertyChangedListenerRegistered = false;
        /// <summary>
        /// The resolver job currently queued for this control, or null; at most one is kept,
        /// because startResolver aborts and dequeues the previous one first.
        /// </summary>
        private PictureItemDataWorker m_Worker = null;

        /// <summary>
        /// Duration and URI are written into the default data object created by the field
        /// initializer.
        /// </summary>
        public PictureItem(Peru.Uri uri, double fDuration)
        {
            InitializeComponent();
            m_data.Duration = fDuration;
            m_data.URI = uri;
            init();
        }

        public PictureItem(PictureItemData data)
        {
            InitializeComponent();
            m_data = data;
            init();
        }

        /// <summary>
        /// Releases resolver work and event handlers; stopResolver also stops the timer.
        /// </summary>
        ~PictureItem()
        {
            stopResolver();

            m_updateImageTimer = null;

            if (m_data != null)
            {
                this.SizeChanged -= new SizeChangedEventHandler(PictureItem_SizeChanged);
                if (m_bPropertyChangedListenerRegistered)
                {
                    m_bPropertyChangedListenerRegistered = false;
                    m_data.PropertyChanged -= new PropertyChangedEventHandler(data_PropertyChanged);
                }
            }
            m_data = null;
            m_ActualImage = null;
        }

        private void init()
        {
            this.DataContext = this;
            this.Height = GlobalDefines.timeline_videoitem_height;

            // The data listener is attached only while the control is visible; otherwise
            // PictureItem_IsVisibleChanged attaches it once the control is shown.
            if (this.IsVisible)
            {
                m_bPropertyChangedListenerRegistered = true;
                m_data.PropertyChanged += new PropertyChangedEventHandler(data_PropertyChanged);
            }
            else
                m_bPropertyChangedListenerRegistered = false;

            this.SizeChanged += new SizeChangedEventHandler(PictureItem_SizeChanged);
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(PictureItem_IsVisibleChanged);
            // The timer acts as a debounce: repeated triggers within 100 ms collapse into a single
            // tick.
            m_updateImageTimer.Interval = TimeSpan.FromMilliseconds(100);
            m_updateImageTimer.Tick += new EventHandler(m_updateImageTimer_Tick);
        }

        /// <summary>
        /// Synchronized so that two calls cannot interleave while aborting and replacing m_Worker.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void startResolver()
        {
            if (m_Worker != null)
            {
                m_Worker.Aborted = true;
                ItemPreviewResolver.InstancePriority.DequeueItem(m_Worker);
            }
            m_Worker = null;

            // A hidden control, or one below 0.01 in either dimension, gets no worker because
            // there is nothing to draw into; a later size or visibility change starts the timer
            // and retries.
            if (this.IsVisible == false || Math.Abs(this.ActualWidth) < 0.01 || Math.Abs(this.ActualHeight) < 0.01 ||
                m_data == null)
                return;

            m_Worker = new PictureItemDataWorker(this, m_data.URI);
            ItemPreviewResolver.InstancePriority.EnqueueItem(m_Worker);
            // Moving the job to the front makes the most recently requested preview load before
            // older queued ones.
            ItemPreviewResolver.InstancePriority.MoveToFront(m_Worker);
        }

        private void stopResolver()
        {
            if (m_updateImageTimer != null)
                m_updateImageTimer.Stop();
            if (m_Worker != null)
            {
                m_Worker.Aborted = true;
                ItemPreviewResolver.InstancePriority.DequeueItem(m_Worker);
            }
            m_Worker = null;
        }

		/// <summary>
		/// Stopping first makes each tick one-shot; every trigger has to start the timer again.
		/// </summary>
		private void m_updateImageTimer_Tick(object sender, EventArgs e)
		{
			m_updateImageTimer.Stop();
			if (m_ActualImage == null)
			{
				startResolver();
			}
			else
				UpdateImageSources();
		}

		private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

		/// <summary>
		/// Static handler, so the control is taken from sender rather than from this.
		/// </summary>
		private static void PictureItem_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			PictureItem cmp = sender as PictureItem;
			if (cmp == null)
				return;

			// When shown, the control attaches the data listener if needed and starts the timer,
			// which loads or re-lays-out the preview on its tick; when hidden, it detaches and
			// cancels pending work.
			if ((bool)e.NewValue)
			{
				if (!cmp.m_bPropertyChangedListenerRegistered && cmp.m_data != null)
				{
					cmp.m_data.PropertyChanged += new PropertyChangedEventHandler(cmp.data_PropertyChanged);
					cmp.m_bPropertyChangedListenerRegistered = true;
				}
				if (cmp.m_updateImageTimer != null)
				{
					if (!cmp.m_updateImageTimer.IsEnabled)
					{
						cmp.m_updateImageTimer.Start();
					}
				}
			}
			else
			{
				if (cmp.m_bPropertyChangedListenerRegistered && cmp.m_data != null)
				{
					cmp.m_data.PropertyChanged -= new PropertyChangedEventHandler(cmp.data_PropertyChanged);
					cmp.m_bPropertyChangedListenerRegistered = false;
				}
				cmp.stopResolver();
			}
		}

        /// <summary>
        /// Stop followed by Start pushes the tick out by the full 100 ms on every resize, so a
        /// continuous resize produces one update after it settles.
        /// </summary>
        private void PictureItem_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            m_updateImageTimer.Stop();
            m_updateImageTimer.Start();
            this.InvalidateVisual();
        }

        private void data_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the property named by VideoItemDataDataContext.VideoImagesPropertyName triggers
            // a refresh. A timer that is already running is left alone rather than restarted.
            if (e.PropertyName.Equals(VideoItemDataDataContext.VideoImagesPropertyName) && m_updateImageTimer != null)
            {
                if (!m_updateImageTimer.IsEnabled)
                    m_updateImageTimer.Start();
            }
        }

		/// <summary>
		/// Called by PictureItemDataWorker from the resolver, possibly on a worker thread.
		/// </summary>
		public void SetRetrievedImage(BitmapSource image)
		{
			m_ActualImage = image;
			if (m_data != null)
				UpdateImageSources();
		}

        private void UpdateImageSources()
        {
            // Off the UI thread, the method requeues itself on the control's dispatcher and
            // returns, so everything after this check runs on the UI thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke((Action)UpdateImageSources);
                return;
            }
            if (m_ActualImage == null || this.IsVisible == false || Math.Abs(this.ActualWidth) < 0.01 || Math.Abs(this.ActualHeight) < 0.01)
                return;

            // Number of whole image copies that fit in the width, but at least one. Example: width
            // 250 and image width 100 give floor(2.5) = 2 tiles; width 80 gives floor(0.8) = 0,
            // raised to 1.
            int numberOfItemsNeeded = Math.Max(1, (int)Math.Floor(this.ActualWidth / m_ActualImage.Width)); // min 1 image shows

            // The grid is rebuilt only when the tile count differs from the current child count;
            // an unchanged count leaves the existing Image elements in place.
            this.Dispatcher.BeginInvoke(
                (Action<int>)
                delegate(int _numOfItems)
                {
                    // update image count
                    if (imageGrid.Children.Count != numberOfItemsNeeded)
                    {
                        imageGrid.Children.Clear();
                        imageGrid.ColumnDefinitions.Clear();

                        for (int i = 0; i < _numOfItems; ++i)
                        {
                            ColumnDefinition cd = new ColumnDefinition();
                            // Star widths are proportional, so every column gets an equal share;
                            // width 250 with 2 tiles gives each column 125*.
                            cd.Width = new GridLength(this.ActualWidth / (double)_numOfItems, GridUnitType.Star);
                            imageGrid.ColumnDefinitions.Add(cd);
                        }

                        for (int i = 0; i < _numOfItems; ++i)
                        {
                            Image img = new Image();
                            img.Source = m_ActualImage;
                            img.Width = m_ActualImage.Width;
                            img.Height = GlobalDefines.timeline_videoitem_height;
                            // Each tile gets an opacity mask brush loaded from an application
                            // resource image.
                            img.OpacityMask = new ImageBrush((ImageSource)(utils.getImageSourceFromResourceFile("/Resources/videoopacitymask.png", false)));
                            img.SetValue(Grid.ColumnProperty, i);

                            imageGrid.Children.Add(img);
                        }

                        if (_numOfItems == 0)
                        {
                            ContentControl ctrl = new ContentControl();
                            ctrl.Width = m_ActualImage.Width;
                            ctrl.Height = GlobalDefines.timeline_videoitem_height;
                            imageGrid.Children.Add(ctrl);
                        }
                    }
                }
            , numberOfItemsNeeded);
        }

        #region public Interface
        public string Caption
        {
            // Reads the filename from the data's URI.
            get { return m_data.URI.Filename; }
        }

		public MovieStudio.Interop.ItemData.ItemData Data
		{
			get
			{
				return m_data;
			}
		}

        #endregion

        #region ITimelineVisualItem Members

        /// <summary>
        /// Shows or hides the left and right resize handles; Hidden keeps their layout space,
        /// unlike Collapsed.
        /// </summary>
        public bool DisplayResizers
        {
            set
            {
                if (value)
                {
                    resizerLeft.Visibility = System.Windows.Visibility.Visible;
                    resizerRight.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    resizerLeft.Visibility = System.Windows.Visibility.Hidden;
                    resizerRight.Visibility = System.Windows.Visibility.Hidden;
                }
            }
        }

        #endregion
    }
}
