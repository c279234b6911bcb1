using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FreeImageAPI;
using MovieStudio.Classes;
using MovieStudio.Interfaces;
using MovieStudio.Interop.ItemData;
using System.Windows.Threading;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using MovieStudio.TimelineControls.Classes;
using Peru;

namespace MovieStudio
{
    /// <summary>
    /// UserControl for the visual representation of a single picture item
    /// </summary>
    public partial class PictureItem : UserControl, ITimelineVisualItem
    {
        #region private Members
        /// <summary>
        /// Created here for the uri constructor. The other constructor replaces it with the
        /// caller's object itself, so both sides then share one PictureItemData and its events.
        /// </summary>
        private PictureItemData m_data = new PictureItemData();
        private BitmapSource m_ActualImage = null;
        private DispatcherTimer m_updateImageTimer = new DispatcherTimer();
        // the propertychanged listener is not always registered, so we need a switch for that.
        private bool m_bPropertyChangedListenerRegistered = false;

        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        private PictureItemDataWorker m_Worker;
        #endregion

        #region Constructors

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
        #endregion

        #region Destructors
        /// <summary>
        /// stopResolver runs first, while m_updateImageTimer is still set, so the timer is stopped
        /// before it is dropped.
        /// </summary>
        ~PictureItem()
        {
            // abort any async image resolving
            stopResolver();

            m_updateImageTimer = null;

            if (m_data != null)
            {
                this.SizeChanged -= new SizeChangedEventHandler(PictureItem_SizeChanged);

                if (m_bPropertyChangedListenerRegistered == true)
                {
                    m_bPropertyChangedListenerRegistered = false;
                    m_data.PropertyChanged -= data_PropertyChanged;
                }
            }

            m_data = null;
            m_ActualImage = null;
        }
        #endregion

        /// <summary>
        /// Shared setup for both constructors. Handlers are added once per instance; the
        /// PropertyChanged listener is added only while visible, and
        /// m_bPropertyChangedListenerRegistered keeps it from being added twice.
        /// </summary>
        private void init()
        {
            this.DataContext = this;
            this.Height = GlobalDefines.timeline_videoitem_height;

            // We do not want to register with the PropertyChanged event handler all time
            // Since the control is only needed for the timeline and it will not change
            // its height we only need it while available in the visual tree.
            if (this.IsVisible)
            {
                m_bPropertyChangedListenerRegistered = true;
                m_data.PropertyChanged += data_PropertyChanged;
            }
            else
                m_bPropertyChangedListenerRegistered = false;


            this.SizeChanged += new SizeChangedEventHandler(PictureItem_SizeChanged);
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(PictureItem_IsVisibleChanged);

            // update images with a decent delay
            m_updateImageTimer.Interval = TimeSpan.FromMilliseconds(100);
            m_updateImageTimer.Tick += new EventHandler(m_updateImageTimer_Tick);
        }

        /// <summary>
        /// Start loading the picture preview.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void startResolver()
        {
            // better safe than sorry!
            if (m_Worker != null)
            {
                // abort current worker, if any do these asyncronously.
                m_Worker.Aborted = true;
                // Any earlier worker is flagged aborted and removed from the queue before a new
                // one is made, so this item keeps at most one worker queued.
                Classes.ItemPreviewResolver.InstancePriority.DequeueItem(m_Worker);
            }

            m_Worker = null;

            // This is the same visibility and non-zero size test as in UpdateImageSources. If it
            // fails, m_Worker stays null and the next timer tick tries again.
            if (IsVisible && Math.Abs(ActualWidth) >= 0.01 && Math.Abs(ActualHeight) >= 0.01 && m_data != null)
            {
                m_Worker = new PictureItemDataWorker(this, m_data.URI);

                ItemPreviewResolver.InstancePriority.EnqueueItem(m_Worker, ItemPreviewResolver.ItemTypes.rt_UserMedia);
                // MoveToFront puts this item ahead of work already queued, so the picture just
                // shown or resized is resolved first.
                ItemPreviewResolver.InstancePriority.MoveToFront(m_Worker);
            }
        }

        private void stopResolver()
        {
            if (m_updateImageTimer != null)
                m_updateImageTimer.Stop();

            if (m_Worker != null)
            {
                // abort current worker, if any do these asyncronously.
                m_Worker.Aborted = true;
                Classes.ItemPreviewResolver.InstancePriority.DequeueItem(m_Worker);
            }

            m_Worker = null;
        }

        #region private Methods

        /// <summary>
        /// Before an image arrives, a tick starts resolving. Once one is cached, ticks only lay it
        /// out again and never resolve anew.
        /// </summary>
        private void m_updateImageTimer_Tick(object sender, EventArgs e)
        {
            m_updateImageTimer.Stop();

            if (m_ActualImage == null)
            {
                startResolver();
            }
            else
            {
                UpdateImageSources();
            }
        }

        /// <summary>
        /// Occurs when a dependency property of this object is set, for example if the control gets
        /// (in)visible on timeline.
        /// </summary>
        /// <param name="sender">The image control that gets visible / invisible.</param>
        /// <param name="e">Event arguments.</param>
        private static void PictureItem_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The handler is static, so the instance comes from sender; any other sender is
            // ignored.
            PictureItem pictureItem = sender as PictureItem;
            if (pictureItem == null) return;

            if ((bool)e.NewValue == true)
            {
                if (pictureItem.m_bPropertyChangedListenerRegistered == false && pictureItem.m_data != null)
                {
                    pictureItem.m_data.PropertyChanged += pictureItem.data_PropertyChanged;
                    pictureItem.m_bPropertyChangedListenerRegistered = true;
                }
                if (pictureItem.m_updateImageTimer != null && pictureItem.m_updateImageTimer.IsEnabled == false)
                {
                    // load images
                    pictureItem.m_updateImageTimer.Start();
                }
            }
            else
            {
                if (pictureItem.m_bPropertyChangedListenerRegistered == true && pictureItem.m_data != null)
                {
                    pictureItem.m_data.PropertyChanged -= pictureItem.data_PropertyChanged;
                    pictureItem.m_bPropertyChangedListenerRegistered = false;
                }
                // Hiding aborts pending work but keeps m_ActualImage, so showing the item again
                // only relays the cached image.
                pictureItem.stopResolver();
            }
        }

        private void PictureItem_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Stop followed by Start resets the full 100 ms interval.
            m_updateImageTimer.Stop();
            m_updateImageTimer.Start();
            this.InvalidateVisual();
        }

        /// <summary>
        /// Handles Content changes of the data
        /// </summary>
        /// <param name="sender">The related data.</param>
        /// <param name="e">Change event arguments.</param>
        private void data_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the change named VideoImagesPropertyName starts the timer. A running timer is
            // left alone, so these changes never postpone a pending tick.
            if (e.PropertyName.Equals(Classes.VideoItemDataDataContext.VideoImagesPropertyName))
            {
                if (m_updateImageTimer != null && m_updateImageTimer.IsEnabled == false)
                    m_updateImageTimer.Start();
            }
        }

        #endregion

        #region ITimelineVisualItem Interface

        public void SetRetrievedImage(BitmapSource image)
        {
            // The image is kept even when m_data is null, but it is only laid out while m_data is
            // set.
            m_ActualImage = image;

            if (m_data != null)
                UpdateImageSources();
        }

        /// <summary>
        /// Updates image controls that display the picture. Controls are placed horizontally next to each other,
        /// until width is reached
        /// </summary>
        private void UpdateImageSources()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke((Action)UpdateImageSources);
                return;
            }
            // if we do not have images or the control is not visible, we do not want to do anything
            if (m_ActualImage == null || !IsVisible || Math.Abs(ActualWidth) < 0.01 || Math.Abs(ActualHeight) < 0.01)
                return;

            // calculate how many images we need to fill the whole timeline
            int numberOfItemsNeeded = Math.Max(1, (int)Math.Floor(this.ActualWidth / m_ActualImage.Width));
            
            // Example: width 250 with an 80 wide image gives floor(3.125) = 3 copies, while width
            // 50 gives 0, raised to 1 by Math.Max. The count is captured now, but the grid changes
            // later on the dispatcher.
            this.Dispatcher.BeginInvoke(new Action<int>((_numOfItems) =>
            {
                // The grid is rebuilt only when its child count differs from the needed count.
                if (imageGrid.Children.Count != numberOfItemsNeeded)
                {
                    imageGrid.Children.Clear();
                    imageGrid.ColumnDefinitions.Clear();

                    for (int index = 0; index < _numOfItems; index++)
                    {
                        ColumnDefinition columnDef = new ColumnDefinition();
                        // All columns get the same star weight, so each takes 1/n of the width,
                        // for example a third each for three copies.
                        columnDef.Width = new GridLength(this.ActualWidth / _numOfItems, GridUnitType.Star);
                        imageGrid.ColumnDefinitions.Add(columnDef);
                    }

                    // fill the grid with new image controls
                    for (int i = 0; i < _numOfItems; i++)
                    {
                        Image imageControl = new Image();

                        imageControl.Source = m_ActualImage;
                        imageControl.Width = m_ActualImage.Width;
                        imageControl.Height = GlobalDefines.timeline_videoitem_height;

                        imageControl.OpacityMask = new ImageBrush(utils.getImageSourceFromResourceFile("/Resources/videoopacitymask.png", false));

                        // add it to the grid layout container
                        imageControl.SetValue(Grid.ColumnProperty, i);
                        imageGrid.Children.Add(imageControl);
                    }
                    if (_numOfItems == 0)
                    {
                        ContentControl ctrl = new ContentControl();
                        ctrl.Width = m_ActualImage.Width;
                        ctrl.Height = GlobalDefines.timeline_videoitem_height;
                        imageGrid.Children.Add(ctrl);
                    }
                }
            }), numberOfItemsNeeded);
        }

        public string Caption
        {
            get
            {
                // Throws if URI is null.
                return m_data.URI.Filename;
            }
        }

        /// <summary>
        /// data object
        /// </summary>
        public ItemData Data
        {
            get
            {
                return m_data;
            }
        }

        #endregion
    }
}
