/*
 * Hosts a movie preview that switches between a native video player, held by a
 * VideoPreviewHwndhost inside VideoContainer, and a still image rendered from copies of the
 * timeline items at one point in time. ShowImageAtTime clones the items and rebases their start
 * times. UpdateOverlayCount and UpdateOverlaySizes then keep one clickable EditableOverlay over
 * each theme item with text, and UpdatePreview renders the still through StillPreview. A mouse
 * click picks an overlay by hit testing and opens an ItemEditControl in an outside editor grid;
 * this class acts as that editor's listener and asks the user whether to keep changes before
 * switching away. Init, or a later Loaded event, must run before playback, and Unloaded disposes
 * the native host.
 */
using Ash_Lang2.Interop;

using Common.Logging.Interfaces;

using MovieStudio.Classes;
using MovieStudio.Controls;
using MovieStudio.Dialogs;
using MovieStudio.Effects;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.StillPreview;
using MovieStudio.Interop.Video;
using MovieStudio.Interop.VideoPreview;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MovieStudio
{
    public partial class VideoPreviewEx : UserControl, ItemEditControlListener
    {
        #region Public_Events

        //Callbacks
        public delegate void PlayerStopped();
        /// <summary>
        /// Raised by SetActualEditor with true when an editor is shown and false when it is
        /// removed.
        /// </summary>
        public delegate void ItemEditorActivated(bool bActivated);
        /// <summary>
        /// Receives the item whose edit was accepted, so listeners can write it back into their own
        /// data.
        /// </summary>
        public delegate void ItemChangedHandler(ItemData item);

        /// <summary>
        /// Raised only with a non-null item and only when a change is committed, not on live edits.
        /// </summary>
        public event ItemChangedHandler OnItemChanged;
        public event ItemEditorActivated OnItemEditorActivated;
        /// <summary>
        /// Raised from Stop, including when the EOF polling timer finds playback has ended.
        /// </summary>
        public event PlayerStopped OnPlayerStopped;

        #endregion

        #region Public_Members

        /// <summary>
        /// Selects which kind of editor ItemEditorfactory builds, and how the selected item is
        /// tracked: by clone index in normal mode, by the editor's item id in effect mode.
        /// </summary>
        public enum VideoEditorMode
        {
            /// <summary>
            /// Overlay clicks select items by index into m_ClonedItems.
            /// </summary>
            vem_Normal = 1,
            /// <summary>
            /// An editor is expected to be open in this mode; SecureCheckVideoMode resets to normal
            /// if it is not.
            /// </summary>
            vem_VideoEffect = 2,
        };

        /// <summary>
        /// Setting this property causes the video preview to start again after reaching its stop position
        /// </summary>
        public bool LoopContent { get; set; }

        #endregion

        #region Private_Members

        private static readonly ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Current editor mode. ClearEditItemHandlers, SecureCheckVideoMode and the mouse-up
        /// handler reset it to normal.
        /// </summary>
        VideoEditorMode m_Mode = VideoEditorMode.vem_Normal;
        /// <summary>
        /// Index into m_ClonedItems of the clicked item, or -1 when none is selected.
        /// </summary>
        int m_nSelectedItem = -1;
        /// <summary>
        /// Index of the overlay under the mouse during a move. It only drives the cursor shape.
        /// </summary>
        int m_nSelectedItemMove = -1;
        /// <summary>
        /// Index the current editor was created for. The mouse-up handler compares it with
        /// m_nSelectedItem to decide whether to prompt and whether to build a new editor.
        /// </summary>
        int m_nLastSelectedItem = -1;
        /// <summary>
        /// Grid that receives the active ItemEditControl. When it is null, no editor is ever shown
        /// and ClearEditItemHandlers does nothing.
        /// </summary>
        System.Windows.Controls.Grid m_ItemEditorParent = null;

        /// <summary>
        /// One overlay per theme item with text in m_ClonedItems, in the same order. Each overlay's
        /// ItemId holds the clone index of its item.
        /// </summary>
        List<EditableOverlay> m_aOverlays = new List<EditableOverlay>();
        /// <summary>
        /// Copies of the items passed to ShowImageAtTime, with start times shifted so the earliest
        /// one is 0.
        /// </summary>
        List<ItemData> m_ClonedItems = new List<ItemData>();

        /// <summary>
        /// Editor currently placed in m_ItemEditorParent, or null. It is only changed through
        /// SetActualEditor, so the activation event and the editor panel stay in step.
        /// </summary>
        ItemEditControl m_ActualEditor = null;
        /// <summary>
        /// Time offset into m_ClonedItems for rendering stills. It is the requested time minus the
        /// earliest original start time.
        /// </summary>
        double m_fDeltaTime = 0.0;
        /// <summary>
        /// Pixel size of the last rendered still. UpdateOverlaySizes needs it to map text bounding
        /// boxes to control coordinates and skips work while it is zero.
        /// </summary>
        Size m_ActualVideoImageSize = new Size(0, 0);
        /// <summary>
        /// UniqueId of the item given to SetEditorMode, with 0 meaning none. ClearEditItemHandlers
        /// sets -1, which matches no null-item request.
        /// </summary>
        long m_nLastItemAtEditorMode = 0;
        /// <summary>
        /// UniqueId recorded by PrepareItemReselection so the next ShowImageAtTime reselects that
        /// item instead of clearing the selection; 0 means none.
        /// </summary>
        long m_nItemPreselectionId = 0;
        /// <summary>
        /// Delay timer for overlay layout after resizes. Each size change restarts it, so
        /// UpdateOverlaySizes runs once, 200 ms after resizing stops.
        /// </summary>
        DispatcherTimer m_Timer;
        Peru.Uri m_SkinPathUri;
        Peru.Uri m_EffectBaseUri;
        /// <summary>
        /// Polls the player for the stopped state while video plays. It is null when no playback is
        /// being watched.
        /// </summary>
        DispatcherTimer m_checkPlayEOFTimer = null;
        /// <summary>
        /// Set only by Init. It decides whether Grid_MouseEnter may show the save-picture button.
        /// </summary>
        bool m_bActivateSavePictureBtn = false;
        /// <summary>
        /// True between initInternal and Deinit. It guards against subscribing the mouse and size
        /// handlers twice.
        /// </summary>
        bool m_bInitialized = false;

        #endregion

        #region Ctor_and_init_deinit

        /// <summary>
        /// Only sets defaults and prepares the resize timer without starting it. The native host is
        /// created later by initInternal, from Init or the Loaded handler.
        /// </summary>
        public VideoPreviewEx()
        {
            InitializeComponent();
            this.m_nSelectedItem = -1;
            this.m_nLastSelectedItem = -1;
            m_ActualEditor = null;
            this.m_ActualVideoImageSize = new Size(0, 0);
            this.m_bActivateSavePictureBtn = false;
            this.m_bInitialized = false;
            this.LoopContent = false;

            Loaded += VideoPreviewEx_Loaded;
            Unloaded += VideoPreviewEx_Unloaded;

            m_Timer = new DispatcherTimer();
            m_Timer.Interval = new TimeSpan(0, 0, 0, 0, 200);
            m_Timer.Tick += new EventHandler(dispatcherTimer_Tick);
        }

        /// <summary>
        /// On a reload after Unloaded, rebuilds the host from the stored URIs; nothing happens if
        /// Init was never called. Deinit removed the mouse and size handlers, so they are added
        /// again only when the control was not initialized before this call.
        /// </summary>
        void VideoPreviewEx_Loaded(object sender, RoutedEventArgs e)
        {
            //re-init deinited controls
            if (this.m_SkinPathUri != null)
            {
                // Read before initInternal, because initInternal sets m_bInitialized to true.
                bool bWasInitialized = this.m_bInitialized;
                initInternal(m_SkinPathUri, m_EffectBaseUri, m_ItemEditorParent);

                if (!bWasInitialized)
                {
                    this.MouseUp += new System.Windows.Input.MouseButtonEventHandler(VideoPreviewEx_PreviewMouseUp);
                    this.MouseMove += new System.Windows.Input.MouseEventHandler(VideoPreviewEx_PreviewMouseMove);
                    this.MouseLeave += new MouseEventHandler(VideoPreviewEx_MouseLeave);

                    this.SizeChanged += new System.Windows.SizeChangedEventHandler(VideoPreviewEx_SizeChanged);
                }
            }
        }

        /// <summary>
        /// Unloading disposes the native player host. A later Loaded event rebuilds it.
        /// </summary>
        void VideoPreviewEx_Unloaded(object sender, RoutedEventArgs e)
        {
            //it's not save to have the player object in the control tree
            Deinit();
        }

        /// <summary>
        /// Perform initialization. This method cannot be done in the ctor,
        /// because it uses properties
        /// </summary>
        public void Init(Peru.Uri skinPathUri, Peru.Uri effectBaseUri, System.Windows.Controls.Grid itemEditorParent, 
            bool bActivateSavePictureBtn = false)
        {
            //is initialized already ?
            if (this.m_bInitialized)
            {
                // A second Init call is ignored, including a different bActivateSavePictureBtn
                // value.
                return;
            }

            this.m_bActivateSavePictureBtn = bActivateSavePictureBtn;
            initInternal(skinPathUri, effectBaseUri, itemEditorParent);

            this.MouseUp += new System.Windows.Input.MouseButtonEventHandler(VideoPreviewEx_PreviewMouseUp);
            this.MouseMove += new System.Windows.Input.MouseEventHandler(VideoPreviewEx_PreviewMouseMove);
            this.MouseLeave += new MouseEventHandler(VideoPreviewEx_MouseLeave);

            this.SizeChanged += new System.Windows.SizeChangedEventHandler(VideoPreviewEx_SizeChanged);
        }

        /// <summary>
        /// Detaches the host from VideoContainer before disposing it, so the visual tree never
        /// holds a disposed host. It also lets initInternal create a fresh one later. Handlers are
        /// removed only if they were added, which m_bInitialized tracks.
        /// </summary>
        public void Deinit()
        {
            if (VideoContainer != null)
            {
                VideoPreviewHwndhost host = VideoContainer.Content as VideoPreviewHwndhost;
                VideoContainer.Content = null;

                if (host != null)
                {
                    host.DisposeInstance();
                }
            }

            if (m_bInitialized)
            {
                this.MouseUp -= new System.Windows.Input.MouseButtonEventHandler(VideoPreviewEx_PreviewMouseUp);
                this.MouseMove -= new System.Windows.Input.MouseEventHandler(VideoPreviewEx_PreviewMouseMove);
                this.MouseLeave -= new MouseEventHandler(VideoPreviewEx_MouseLeave);
                this.SizeChanged -= new System.Windows.SizeChangedEventHandler(VideoPreviewEx_SizeChanged);
            }
            this.m_bInitialized = false;
        }

        /// <summary>
        /// Rebuilds the host only when both stored URIs exist and the control is not initialized.
        /// It returns whether the control is initialized afterwards.
        /// </summary>
        public bool ReInit()
        {
            if (!m_bInitialized)
            {
                if (m_SkinPathUri != null && m_EffectBaseUri != null)
                    initInternal(m_SkinPathUri, m_EffectBaseUri, m_ItemEditorParent);
            }
            return m_bInitialized;
        }

        /// <summary>
        /// Stores the URIs and editor parent for later reloads and resets selection state. It
        /// creates a player host only when VideoContainer does not already hold one, then shows the
        /// still-image view. It does not add event handlers; its callers do that.
        /// </summary>
        private void initInternal(Peru.Uri skinPathUri, Peru.Uri  effectBaseUri, System.Windows.Controls.Grid itemEditorParent)
        {
            m_bInitialized = true;
            m_SkinPathUri = skinPathUri;
            m_EffectBaseUri = effectBaseUri;
            this.m_nSelectedItem = -1;
            this.m_nLastSelectedItem = -1;
            m_ActualEditor = null;
            this.m_ActualVideoImageSize = new Size(0, 0);

            if (!(VideoContainer.Content is VideoPreviewHwndhost))
            {
                VideoContainer.Content = new VideoPreviewHwndhost(skinPathUri, effectBaseUri);
            }
            VideoContainer.Visibility = System.Windows.Visibility.Hidden;
            ImageContainerGrid.Visibility = System.Windows.Visibility.Visible;

            m_ItemEditorParent = itemEditorParent;
            m_nItemPreselectionId = 0;
            m_nLastItemAtEditorMode = 0;
        }

        /// <summary>
        /// The video area is resized at once. Overlay layout waits for the debounce timer, because
        /// it depends on the rendered image and the control size settling.
        /// </summary>
        void VideoPreviewEx_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Update3DPreviewSize(e.NewSize);

            if (m_Timer != null)
            {
                m_Timer.Stop();
                m_Timer.Start();
            }
        }

        /// <summary>
        /// Stopping first makes the timer fire once for each burst of size changes.
        /// </summary>
        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            m_Timer.Stop();
            UpdateOverlaySizes();
        }

        /// <summary>
        /// Releases the application-wide cursor override set by the mouse-move handler, so the hand
        /// cursor does not stay after leaving the control.
        /// </summary>
        void VideoPreviewEx_MouseLeave(object sender, MouseEventArgs e)
        {
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        #endregion

        #region MouseHandling

        /// <summary>
        /// Walks up from the hit visual to an enclosing EditableOverlay. The first overlay found
        /// ends the hit test; WPF reports hits from the topmost visual downwards.
        /// </summary>
        private HitTestResultBehavior CollectItemsCallbackMove(HitTestResult result)
        {
            EditableOverlay item = MovieStudio.Classes.utils.FindParentItem<EditableOverlay>(result.VisualHit, this);
            if (item != null)
            {
                m_nSelectedItemMove = item.ItemId;
                return HitTestResultBehavior.Stop;
            }

            return HitTestResultBehavior.Continue;
        }

        /// <summary>
        /// Hit tests the point under the mouse on every move, then sets a hand cursor over an
        /// overlay and an arrow cursor elsewhere.
        /// </summary>
        private void VideoPreviewEx_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            this.m_nSelectedItemMove = -1;
            Point hitTestPoint = e.GetPosition((UIElement)sender);
            VisualTreeHelper.HitTest(this, null, CollectItemsCallbackMove, new PointHitTestParameters(hitTestPoint));

            //simulate drag and drop behaviour for overlay items
            if (this.m_nSelectedItemMove >= 0)
            {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
            }
            else
            {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        #endregion

        #region Video_Stuff

        /// <summary>
        /// Null whenever VideoContainer holds no host, for example after Deinit. Every playback
        /// member below checks for this and then does nothing or returns a default.
        /// </summary>
        private MovieStudio.Interop.VideoPreview.VideoPreview Preview
        {
            get
            {
                VideoPreviewHwndhost host = VideoContainer.Content as VideoPreviewHwndhost;
                if (host == null)
                {
                    return null;
                }
                return host.Preview;
            }
        }

        /// <summary>
        /// Reads 0 and ignores writes while no player host exists.
        /// </summary>
        public double Volume
        {
            get
            {
                if (Preview != null)
                {
                    return Preview.Volume;
                }
                return 0;
            }
            set
            {
                if (Preview != null)
                {
                    Preview.Volume = value;
                }
            }
        }

        /// <summary>
        /// Shows exactly one of the two views: the native video container or the still-image grid.
        /// Passing bClearEditor also closes any open item editor.
        /// </summary>
        private void EnableViews(bool bShowVideo, bool bClearEditor)
        {
            this.VideoContainer.Visibility = bShowVideo ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            this.ImageContainerGrid.Visibility = bShowVideo ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
            
            if (bClearEditor)
            {
                SetActualEditor(null);
            }
        }

        /// <summary>
        /// Ignored until a player host exists.
        /// </summary>
        public void SetDisplayAspect(bool bIs169)
        {
            if (Preview != null)
                Preview.SetTargetDisplayAspect(bIs169);
        }

        //Last call until application is responsive
        public void PlayItemDatas(List<ItemData> items, double fTimeStamp)
        {
            //possibly called too soon, video editor still not initialized => wait
            while (!this.IsLoaded)
            {
                // Waits in 10 ms steps and pumps pending messages through DoEvents, so the Loaded
                // handler can run and create the host while this call blocks.
                System.Threading.Thread.Sleep(10);

                if (System.Windows.Application.Current != null)
                {
                    ((Common.AshApplication)System.Windows.Application.Current).DoEvents();
                }
            }

            // Switching to video also closes any item editor.
            EnableViews(true, true);
            if (Preview != null)
            {
                // Sizes the video area to the control's current size before the player starts
                // drawing.
                Update3DPreviewSize(new System.Windows.Size(this.ActualWidth, this.ActualHeight));

                VideoPreviewHwndhost host = VideoContainer.Content as VideoPreviewHwndhost;
                if (host != null)
                {
                    host.UpdateWindowPos();
                }

                // Non-positive timestamps are sent as 0. For example, -2.5 and 0 both start at 0
                // and still make the player load the items.
                if (fTimeStamp > 0)
                {
                    Preview.PlayItemDatas(items.ToArray(), fTimeStamp);
                }
                else
                {
                    //Force preloading of items
                    Preview.PlayItemDatas(items.ToArray(), 0);
                }

                // Polling starts only when a player exists. Without one, no EOF timer is running.
                CreateEofTimer();
            }
        }

        /// <summary>
        /// Fits a box of the project's display aspect into the given size and applies it to the
        /// video container; see getWidthAndHeight for the numbers.
        /// </summary>
        private void Update3DPreviewSize(System.Windows.Size size)
        {
            double fWidth, fHeight;
            getWidthAndHeight(size, out fWidth, out fHeight);

            //set size of qt panel
            VideoContainer.Width = fWidth;
            VideoContainer.Height = fHeight;
        }

        /// <summary>
        /// Stops any earlier timer before replacing it, so only one poller drives Stop and Play at
        /// a time.
        /// </summary>
        void CreateEofTimer()
        {
            if (m_checkPlayEOFTimer != null)
            {
                m_checkPlayEOFTimer.Stop();
            }

            m_checkPlayEOFTimer = new DispatcherTimer();
            m_checkPlayEOFTimer.Interval = TimeSpan.FromMilliseconds(250);
            m_checkPlayEOFTimer.Tick += new EventHandler(m_checkPlayEOFTimer_Tick);
            m_checkPlayEOFTimer.Start();
        }

        /// <summary>
        /// When the player reports stopped, either returns to the still view through Stop, or
        /// restarts playback through Stop then Play when LoopContent is set. Stop removes this
        /// timer and Play creates a new one.
        /// </summary>
        void m_checkPlayEOFTimer_Tick(object sender, EventArgs e)
        {
            if (Preview != null)
            {
                if (Preview.QueryBoolAttribute(MovieStudio.Interop.VideoPreview.VideoPreview.Attribute.ATT_STOPPED))
                {
                    if (!this.LoopContent)
                    {
                        Stop();
                    }
                    else
                    {
                        this.Stop();
                        this.Play();
                    }
                }
            }
        }

        /// <summary>
        /// Clearing the field lets CreateEofTimer and this method be called again with no earlier
        /// timer to stop.
        /// </summary>
        void RemoveEofTimer()
        {
            if (m_checkPlayEOFTimer != null)
            {
                m_checkPlayEOFTimer.Stop();
            }

            m_checkPlayEOFTimer = null;
        }

        /// <summary>
        /// Returns to the still image but keeps any open editor, then raises OnPlayerStopped after
        /// the player and EOF timer are stopped.
        /// </summary>
        public void Stop()
        {
            EnableViews(false, false);
            if (Preview != null)
            {
                Preview.Stop();
            }

            RemoveEofTimer();

            if (this.OnPlayerStopped != null)
            {
                this.OnPlayerStopped();
            }
        }

        public void Pause()
        {
            if (Preview != null)
            {
                Preview.Pause();
            }
        }

        /// <summary>
        /// False when no player exists, so a missing player does not count as stopped, paused or
        /// playing.
        /// </summary>
        public bool IsStopped
        {
            get
            {
                if (Preview == null)
                {
                    return false;
                }

                return Preview.QueryBoolAttribute(MovieStudio.Interop.VideoPreview.VideoPreview.Attribute.ATT_STOPPED);
            }
        }

        public bool IsPaused
        {
            get
            {
                if (Preview == null)
                {
                    return false;
                }

                return Preview.QueryBoolAttribute(MovieStudio.Interop.VideoPreview.VideoPreview.Attribute.ATT_PAUSED);
            }
        }

        public bool IsPlaying
        {
            get
            {
                if (Preview == null)
                {
                    return false;
                }

                return Preview.QueryBoolAttribute(MovieStudio.Interop.VideoPreview.VideoPreview.Attribute.ATT_PLAYING);
            }
        }

        /// <summary>
        /// The view switches to video and closes the editor even when no player exists, but the EOF
        /// timer is started only with a player.
        /// </summary>
        public void Play()
        {
            if (Preview != null)
            {
                Preview.Play();
                CreateEofTimer();
            }
            EnableViews(true, true);
        }

        public void SkipToTime(double fTimeStamp)
        {
            if (Preview != null)
            {
                Preview.SkipToTime(fTimeStamp);
            }
        }

        /// <summary>
        /// Playback position reported by the player, or 0 when no player exists.
        /// </summary>
        public double GetPlayTime()
        {
            if (Preview != null)
            {
                return Preview.QueryDoubleAttribute(MovieStudio.Interop.VideoPreview.VideoPreview.Attribute.ATT_PLAY_TIME);
            }
            return 0;
        }

        #endregion

        #region ImageViewStuff

        /// <summary>
        /// Makes m_aOverlays match the number of theme items with text in m_ClonedItems, removing
        /// from the end or appending. New overlays are added to the image grid as unselected, 30%
        /// opaque boxes placed at the top-left. UpdateOverlaySizes sets their positions and
        /// ItemIds.
        /// </summary>
        private void UpdateOverlayCount()
        {
            int nOverlays = m_ClonedItems.Count(x => MovieStudio.Classes.utils.IsThemeItemWithText(x));

            while (m_aOverlays.Count > nOverlays)
            {
                ImageContainerGrid.Children.Remove(m_aOverlays[m_aOverlays.Count - 1]);
                m_aOverlays.RemoveAt(m_aOverlays.Count - 1);
            }

            while (m_aOverlays.Count < nOverlays)
            {
                EditableOverlay newOverlay = new EditableOverlay();
                newOverlay.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                newOverlay.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                newOverlay.Selected = false;
                newOverlay.Opacity = 0.3;
                m_aOverlays.Add(newOverlay);

                ImageContainerGrid.Children.Add(newOverlay);
            }
        }

        /// <summary>
        /// Maps each text bounding box from still-image pixels to control coordinates. For a
        /// 1920x1080 still in an 800x600 control, the video aspect 1.78 is wider than 1.33, so the
        /// image is letterboxed. Its scale is 800/1920 = 0.4167, its shown height is 450, and the
        /// vertical offset is (600-450)/2 = 75. A box at (960,540) sized 192x108 becomes an 80x45
        /// overlay translated to (400,300).
        /// </summary>
        private void UpdateOverlaySizes()
        {
            // No layout is possible before a still has been rendered.
            if (m_ActualVideoImageSize.Width <= 0 || m_ActualVideoImageSize.Height <= 0)
            {
                return;
            }

            // Counts theme text items. Each one uses the next overlay, so this expects
            // UpdateOverlayCount to have run since m_ClonedItems last changed.
            int cnt = 0;
            for(int f=0; f < m_ClonedItems.Count; f++)
            {
                if(MovieStudio.Classes.utils.IsThemeItemWithText(m_ClonedItems[f]))
                {
                    ReferenceItemData refItem = m_ClonedItems[f] as ReferenceItemData;
                    // The selected item uses the editor's unsaved copy, so its overlay follows
                    // live edits such as moved or resized text.
                    if (m_ActualEditor != null && m_nSelectedItem >= 0 && f == m_nSelectedItem)
                    {
                        refItem = m_ActualEditor.getModifiedItemData() as ReferenceItemData;
                    }

                    if (refItem == null)
                    {
                        // An item that is not a ReferenceItemData stops the layout, leaving this
                        // and later overlays where they were.
                        return;
                    }

                    MovieStudioRect res = MovieStudio.Interop.Utils.GetTextBoundingBox((int)m_ActualVideoImageSize.Width, (int)m_ActualVideoImageSize.Height, refItem);
                    double fDeltaMoveX = 0;
                    double fDeltaMoveY = 0;
                    double fVideoAspect = m_ActualVideoImageSize.Width / m_ActualVideoImageSize.Height;
                    double fImageAspect = this.ActualWidth / this.ActualHeight;
                    double fImageWidth = this.ActualWidth;
                    double fImageHeight = this.ActualHeight;
                    double fImageScale;
                    // A wider control than video fits the image by height and centres it
                    // horizontally. Otherwise it is fitted by width and centred vertically.
                    if (fVideoAspect < fImageAspect)
                    {
                        double fCntrWidth = this.ActualHeight * fVideoAspect;
                        fDeltaMoveX = (this.ActualWidth - fCntrWidth) / 2.0;
                        fImageScale = this.ActualHeight / m_ActualVideoImageSize.Height;
                    }
                    else
                    {
                        double fCntrHeight = this.ActualWidth / fVideoAspect;
                        fDeltaMoveY = (this.ActualHeight - fCntrHeight) / 2.0;
                        fImageScale = this.ActualWidth / m_ActualVideoImageSize.Width;
                    }
                    
                    // ItemId records the clone index, which the click handler uses to open the
                    // matching item.
                    m_aOverlays[cnt].ItemId = f;
                    m_aOverlays[cnt].Width = res.w * fImageScale;
                    m_aOverlays[cnt].Height = res.h * fImageScale;
                    m_aOverlays[cnt].RenderTransform = new TranslateTransform(res.x * fImageScale + fDeltaMoveX, res.y * fImageScale + fDeltaMoveY);
                    cnt++;
                }
            }
        }

        #endregion

        #region ImageViewMouseHandling

        /// <summary>
        /// Same walk as CollectItemsCallbackMove, but it records the clicked item as the selection.
        /// </summary>
        private HitTestResultBehavior CollectItemsCallback(HitTestResult result)
        {
            EditableOverlay item = MovieStudio.Classes.utils.FindParentItem<EditableOverlay>(result.VisualHit, this);
            if (item != null)
            {
                m_nSelectedItem = item.ItemId;
                return HitTestResultBehavior.Stop;
            }

            return HitTestResultBehavior.Continue;
        }

        /// <summary>
        /// Listeners hear only about committed changes with a real item. The still is re-rendered
        /// in every case.
        /// </summary>
        private void HandleUpdateItem(ItemData item, bool bNotifierListeners)
        {
            // => Notify TEMA Listeners
            if (bNotifierListeners && this.OnItemChanged != null && item != null)
            {
                this.OnItemChanged(item);
            }

            UpdatePreview();
        }

        #endregion

        #region ItemEditControlListener members

        /// <summary>
        /// Live edits from the editor only re-render the still, because GetClonedItems already
        /// takes the editor's modified copy.
        /// </summary>
        public void ItemChanged()
        {
            if (m_ActualEditor != null)
            {
                HandleUpdateItem(null, false);
            }
        }

        /// <summary>
        /// On OK, the modified item replaces its clone at the index found by UniqueId, and
        /// listeners are told. This expects the item to be present in m_ClonedItems. Either way,
        /// the editor is closed and the still re-rendered.
        /// </summary>
        public void EndEdit(bool bEditOk)
        {
            if (m_ActualEditor != null)
            {
                if (bEditOk)
                {
                    ItemData modified = m_ActualEditor.getModifiedItemData();
                    int nIndex = MovieStudio.Classes.utils.IsItemInList(modified.UniqueId, m_ClonedItems);
                    m_ClonedItems[nIndex] = modified;

                    HandleUpdateItem(modified, true);
                }
                else
                {
                    MovieStudio.Classes.utils.IsItemInList(m_ActualEditor.getItemId(), m_ClonedItems);
                    HandleUpdateItem(null, false);
                }
            }

            ClearEditItemHandlers();

            UpdatePreview();
        }

        /// <summary>
        /// Closes the editor and returns to normal mode with nothing selected, then rebuilds the
        /// overlays unselected. It does nothing when no editor parent was given.
        /// </summary>
        private void ClearEditItemHandlers()
        {
            if (m_ItemEditorParent == null)
            {
                return;
            }

            SetActualEditor(null);
            m_nSelectedItem = -1;
            m_nLastSelectedItem = -1;
            // Setting -1 rather than 0 makes the next SetEditorMode call with a null item skip its
            // early return.
            m_nLastItemAtEditorMode = -1;
            m_Mode = VideoEditorMode.vem_Normal;
            UpdateOverlayCount();

            foreach (EditableOverlay o in m_aOverlays)
            {
                o.Selected = false;
            }
        }

        #endregion

        //Returns whether the user wants to proceed to select another editor (mode)
        bool HandleAskUserForSaveOrCancel()
        {
            // Uses the index the editor was opened for. If that is unknown, it finds the item by
            // the edited copy's UniqueId.
            int nSelectedIndex = m_nLastSelectedItem;

            // With no selection and no editor there is nothing to save, so the result is true.
            if (nSelectedIndex < 0 && this.m_ActualEditor == null)
            {
                if (nSelectedIndex < m_ClonedItems.Count)
                {
                    return true;
                }
            }

            // Changes are detected by comparing the editor's copy with the stored clone. Without
            // an editor, or when they compare equal, the caller may go on.
            if (m_ActualEditor != null)
            {
                ItemData itemData = m_ActualEditor.getModifiedItemData();

                if (nSelectedIndex < 0)
                {
                    nSelectedIndex = MovieStudio.Classes.utils.IsItemInList(itemData.UniqueId, m_ClonedItems);
                }

                // An edited item no longer among the clones cannot be saved back, so switching is
                // allowed.
                if (nSelectedIndex < 0)
                {
                    return true;
                }

                ItemData itemDataOriginal = m_ClonedItems[nSelectedIndex];
                if (itemData.Compare(itemDataOriginal) != 0)
                {
                    MessageBoxResult res = Dialogs.MessageDialog.Show(Lang._("Moviestudio.Item.Changes.Text", "You have made changes to the current selected item. Would you like to apply them?"), Lang._("Moviestudio.Item.Changes.Title", "Save changes?"),
                       MessageBoxButton.YesNoCancel);

                    // Yes stores the edit and notifies listeners. No keeps the stored clone and
                    // sends it once more if a previous selection exists. Cancel returns false, so
                    // the caller keeps the current editor.
                    if (res == MessageBoxResult.Yes)
                    {
                        m_ClonedItems[nSelectedIndex] = itemData;
                        HandleUpdateItem(m_ClonedItems[nSelectedIndex], true);
                        return true;
                    }
                    else if (res == MessageBoxResult.No)
                    {
                        if (m_nLastSelectedItem >= 0)
                        {
                            //do one last update
                            HandleUpdateItem(m_ClonedItems[nSelectedIndex], true);
                        }
                        return true;
                    }
                    //abort editing
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Handles a click: hit testing sets m_nSelectedItem. An open effect editor, or a change
        /// away from the previous item, first goes through the save prompt, and Cancel leaves
        /// everything as it was. The clicked overlay is then marked selected, and a new editor is
        /// built only when a different item was clicked.
        /// </summary>
        private void VideoPreviewEx_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            this.m_nSelectedItem = -1;
            Point hitTestPoint = e.GetPosition((UIElement)sender);

            // Cast topmost visual under mouse cursor, setting m_nSelectedItem if item clicked
            VisualTreeHelper.HitTest(this, null, CollectItemsCallback, new PointHitTestParameters(hitTestPoint));

            //Force clear edit handlers if in edit mode
            if (m_Mode != VideoEditorMode.vem_Normal && m_ActualEditor != null)
            {
                // Cancel keeps the effect editor open and ignores the click.
                if (!HandleAskUserForSaveOrCancel())
                {
                    return;
                }

                // The editor is closed and normal mode restored, but m_nLastSelectedItem is kept.
                // With the editor gone, the check below then returns true without a second prompt.
                SetActualEditor(null);
                m_Mode = VideoEditorMode.vem_Normal;
                foreach (EditableOverlay o in m_aOverlays)
                {
                    o.Selected = false;
                }
            }

            if (m_nSelectedItem != m_nLastSelectedItem && m_nLastSelectedItem >= 0)
            {
                if (!HandleAskUserForSaveOrCancel())
                {
                    // Restores the selection so the unchanged editor still matches
                    // m_nSelectedItem.
                    m_nSelectedItem = m_nLastSelectedItem;
                    return;
                }
            }

            {
                //now check if not same item or if an overlay was clicked => show/hide sizers if clicked on edit borders
                object foundOverlay = null;
                // The overlay is found by its ItemId, which holds the clone index.
                if (m_nSelectedItem >= 0)
                {
                    // Overlays are matched by ItemId, so a click on empty space (-1) leaves every
                    // overlay unselected.
                    foundOverlay = m_aOverlays.FirstOrDefault(o => o.ItemId == m_nSelectedItem);
                }

                foreach (EditableOverlay o in m_aOverlays)
                {
                    o.Selected = o == foundOverlay;
                }

                //if selected a different item, retrieve new editor and release old one
                if (m_nSelectedItem >= 0)
                {
                    // A second click on the same item keeps the existing editor and its unsaved
                    // changes.
                    if (m_nLastSelectedItem != m_nSelectedItem)
                    {
                        SetActualEditor(ItemEditorfactory.CreateItemEditor(m_Mode, m_ClonedItems[m_nSelectedItem], this));
                        m_nLastSelectedItem = m_nSelectedItem;
                    }
                }
                else
                {
                    // A click on no item closes the editor and records that nothing is selected.
                    SetActualEditor(null);
                    m_nLastSelectedItem = m_nSelectedItem;
                }

                UpdatePreview();
            }
        }

        /// <summary>
        /// Clones the items and shifts their start times so the earliest is 0, and stores the
        /// matching time offset. For items starting at 12.0 and 10.0 with fTime 15.0, the clones
        /// start at 2.0 and 0.0 and m_fDeltaTime is 5.0. An empty list leaves no clones and an
        /// offset of 0.
        /// </summary>
        private void HandleCloneItems(double fTime, List<ItemData> items)
        {
            m_ClonedItems.Clear();
            m_fDeltaTime = 0;
            if (items.Count <= 0)
            {
                return;
            }

            //first need to find lowest starttime
            //then need to do delta from fTime
            //then clone and fix times
            
            double fStartDelta = items[0].StartTime;
            foreach (ItemData item in items)
            {
                if (fStartDelta > item.StartTime)
                {
                    fStartDelta = item.StartTime;
                }
                m_ClonedItems.Add(item.Clone(false /* no Unique ID */));
            }

            foreach (ItemData item in m_ClonedItems)
            {
                item.StartTime -= fStartDelta;
            }

            m_fDeltaTime = fTime - fStartDelta;
        }

        /// <summary>
        /// Effect mode without an editor is treated as an invalid state. It is logged, the editor
        /// grid and panel are cleared, the mode returns to normal, and the clones and overlays are
        /// dropped, so the next render shows no items.
        /// </summary>
        private void SecureCheckVideoMode()
        {
            if (m_Mode == VideoEditorMode.vem_VideoEffect && m_ActualEditor == null)
            {
                log.Error("Video editor in wrong state");
                if (this.m_ItemEditorParent != null)
                {
                    this.m_ItemEditorParent.Children.Clear();
                }
                MainWindow.Instance.m_mainWindowUserControl.HideEditorPanel();

                m_nSelectedItem = -1;
                m_nLastSelectedItem = -1;
                m_nLastItemAtEditorMode = -1;
                m_Mode = VideoEditorMode.vem_Normal;
                m_ClonedItems.Clear();
                UpdateOverlayCount();

                foreach (EditableOverlay o in m_aOverlays)
                {
                    o.Selected = false;
                }
            }
        }

        /// <summary>
        /// Saves a still from the same item list the preview shows, including unsaved editor
        /// changes, at the current time offset.
        /// </summary>
        private void SaveCurrentImage(object sender, RoutedEventArgs e)
        {
            List<ItemData> items = GetClonedItems();
            SavePictureDialog d = new SavePictureDialog();
            d.Execute(MainWindow.Instance, MainWindow.Instance.Settings.Is169, items, m_fDeltaTime);
        }

        /// <summary>
        /// Fits the display aspect into the given size, using the full width when possible. At
        /// 800x600 in 16:9 the height is 800*9/16 = 450, which fits, giving 800x450. At 800x400 in
        /// 16:9, 450 is too tall, so the height becomes 400 and the width 400*16/9 = 711.1. In 4:3
        /// the factors are 3/4 and 4/3.
        /// </summary>
        private void getWidthAndHeight(System.Windows.Size size, out double fWidth, out double fHeight)
        {
            fWidth = size.Width;
            fHeight = fWidth;
            if (MainWindow.Instance.Settings.Is169)
            {
                fHeight *= 9.0 / 16.0;
            }
            else
            {
                fHeight *= 3.0 / 4.0;
            }
            if (fHeight > size.Height)
            {
                if (MainWindow.Instance.Settings.Is169)
                {
                    fWidth = size.Height * 16.0 / 9.0;
                }
                else
                {
                    fWidth = size.Height * 4.0 / 3.0;
                }
                fHeight = size.Height;
            }
        }

        /// <summary>
        /// Re-renders the still. It checks the editor state first, because that check may clear the
        /// items. It then builds the item list, renders it at the fitted size, records the rendered
        /// pixel size, and lays out the overlays from that size.
        /// </summary>
        private void UpdatePreview()
        {
            SecureCheckVideoMode();
            List<ItemData> items = GetClonedItems();

            // Without items the save button is disabled and hidden. Once enabled again, it is
            // shown only through Grid_MouseEnter.
            this.saveToPictureBtn.IsEnabled = items.Count > 0;
            if (!this.saveToPictureBtn.IsEnabled)
            {
                this.saveToPictureBtn.Visibility = Visibility.Collapsed;
            }

            double fWidth;
            double fHeight;
            getWidthAndHeight(new System.Windows.Size(this.ActualWidth, this.ActualHeight), out fWidth, out fHeight);

            // The picture is disposed at the end of the using block, after its pixels have been
            // turned into a BitmapSource.
            using (MovieStudio.Interop.Video.VideoPicture picture = MovieStudio.Interop.StillPreview.StillPreview.CreatePicture(items.ToArray(), m_fDeltaTime, fWidth, fHeight))
            {
                if (picture != null)
                {
                    m_ActualVideoImageSize = new Size(picture.Width, picture.Height);
                    BitmapSource bitsrc = picture.CreateBitmapSource();
                    ImageContainer.Source = bitsrc;
                }
                else
                {
                    // With no picture the image is cleared, but m_ActualVideoImageSize keeps the
                    // previous size, so the overlays are still laid out from it.
                    ImageContainer.Source = null;
                }
            }

            UpdateOverlaySizes();
            // Forces a full collection and waits for finalizers after every render.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Builds the render list. The entry being edited is replaced by the editor's modified
        /// copy, and every other non-null clone is cloned again, so rendering never receives the
        /// stored clones themselves. In effect mode the edited entry is found by the editor's item
        /// id rather than by m_nSelectedItem.
        /// </summary>
        private List<ItemData> GetClonedItems()
        {
            List<ItemData> res = new List<ItemData>();

            int nSelectedItem = m_nSelectedItem;
            if (m_Mode == VideoEditorMode.vem_VideoEffect && m_ActualEditor != null)
            {
                nSelectedItem = MovieStudio.Classes.utils.IsItemInList(m_ActualEditor.getItemId(), m_ClonedItems);
            }

            for (int f = 0; f < m_ClonedItems.Count; f++)
            {
                if (nSelectedItem == f && m_ActualEditor != null)
                {
                    res.Add(m_ActualEditor.getModifiedItemData());
                }
                else
                {
                    ItemData item = m_ClonedItems[f];
                    if (item != null)
                    {
                        res.Add(item.Clone(false /* no Unique ID */));
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Records the UniqueId of the current selection, or of the item being edited in effect
        /// mode, so the next ShowImageAtTime can select it again among the new clones.
        /// </summary>
        public void PrepareItemReselection()
        {
            m_nItemPreselectionId = 0;
            if (m_Mode == VideoEditorMode.vem_Normal)
            {
                if (m_nSelectedItem >= 0)
                {
                    m_nItemPreselectionId = m_ClonedItems[m_nSelectedItem].UniqueId;
                }
            }
            else if (m_Mode == VideoEditorMode.vem_VideoEffect)
            {
                if (m_ActualEditor != null)
                {
                    m_nItemPreselectionId = m_ActualEditor.getItemId();
                }
            }
        }

        /// <summary>
        /// Lets callers run the save-or-cancel prompt before changing the preview's items. False
        /// means the user cancelled.
        /// </summary>
        public bool CheckItemSaved()
        {
            return HandleAskUserForSaveOrCancel();
        }

        //updates the image to that at fTime;
        //calls EndEdit if necessary
        public void ShowImageAtTime(double fTime, List<ItemData> items, bool bForceItemReselection)
        {
            // In normal mode the selection is cleared unless a preselection was recorded. A
            // recorded one is looked up among the new clones and may give -1 if the item is gone;
            // the editor is kept only in that case.
            if (m_Mode == VideoEditorMode.vem_Normal)
            {
                if (m_nItemPreselectionId == 0)
                {
                    this.m_nSelectedItem = -1;
                    ClearEditItemHandlers();
                }

                HandleCloneItems(fTime, items);

                if (m_nItemPreselectionId != 0)
                {
                    m_nSelectedItem = MovieStudio.Classes.utils.IsItemInList(m_nItemPreselectionId, m_ClonedItems);
                    EnableViews(false, false);
                }
                else
                {
                    EnableViews(false, true);
                }

                // The preselection is used once and then cleared.
                m_nItemPreselectionId = 0;
                UpdateOverlayCount();
                UpdatePreview();
            }
            else if (m_Mode == VideoEditorMode.vem_VideoEffect)
            {
                // Effect mode keeps the open editor and just reloads the items and the still.
                m_nItemPreselectionId = 0;

                HandleCloneItems(fTime, items);

                EnableViews(false, false);
                UpdateOverlayCount();
                UpdatePreview();
            }
        }

        /// <summary>
        /// True only when the mode matches and the item matches the recorded id. A null item
        /// matches only when the recorded id is 0.
        /// </summary>
        public bool IsSameEditorMode(VideoEditorMode mode, ItemData selectedItem)
        {
            if (mode != m_Mode || (selectedItem != null && selectedItem.UniqueId != m_nLastItemAtEditorMode) || (selectedItem == null && m_nLastItemAtEditorMode != 0))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Setting the same editor again does nothing. Otherwise the change is announced, the
        /// parent grid is emptied, and a new editor is added to the tree and initialised before the
        /// editor panel is shown. A null editor hides the panel.
        /// </summary>
        private void SetActualEditor(ItemEditControl editor)
        {
            if (m_ActualEditor == editor)
            {
                return;
            }

            m_ActualEditor = editor;
            if (OnItemEditorActivated != null)
            {
                OnItemEditorActivated(editor != null);
            }

            if (m_ItemEditorParent != null)
            {
                m_ItemEditorParent.Children.Clear();
            }

            if (m_ActualEditor != null)
            {
                if (m_ItemEditorParent != null)
                {
                    m_ItemEditorParent.Children.Add(m_ActualEditor);
                    m_ActualEditor.Init();
                    MainWindow.Instance.m_mainWindowUserControl.ShowEditorPanel();
                }
            }
            else
            {
                MainWindow.Instance.m_mainWindowUserControl.HideEditorPanel();
            }
        }

        //first call this function and check return value: if switch of functionality not successful, retry later
        public bool SetEditorMode(VideoEditorMode mode, ItemData selectedItem)
        {
            // Returns at once when the mode and the item id are unchanged, so an open editor is
            // not rebuilt.
            if (m_Mode == mode)
            {
                if ((selectedItem == null && m_nLastItemAtEditorMode == 0) ||
                    (selectedItem != null && selectedItem.UniqueId == m_nLastItemAtEditorMode))
                {
                    return true;
                }
            }

            // Closes any current editor and opens one for the given item only if it is among the
            // current clones. Without an editor parent, only the mode and the item id are
            // recorded.
            if (m_ItemEditorParent != null)
            {
                ClearEditItemHandlers();

                //if item supplied, find a real index
                if (selectedItem != null)
                {
                    int idx = MovieStudio.Classes.utils.IsItemInList(selectedItem.UniqueId, m_ClonedItems);
                    if (idx >= 0)
                    {
                        m_nSelectedItem = idx;
                        SetActualEditor(ItemEditorfactory.CreateItemEditor(mode, m_ClonedItems[idx], this));
                    }
                }
            }

            // Every path returns true. The mode and item id are recorded even when no editor could
            // be opened.
            m_Mode = mode;
            if (selectedItem != null)
            {
                m_nLastItemAtEditorMode = selectedItem.UniqueId;
            }
            else
            {
                m_nLastItemAtEditorMode = 0;
            }

            return true;
        }

        /// <summary>
        /// Returns the UniqueId of the selected clone in normal mode, or the editor's item id in
        /// effect mode. It returns 0 when nothing is selected.
        /// </summary>
        public long GetSelectedItemId()
        {
            if (m_Mode == VideoEditorMode.vem_Normal)
            {
                if (m_nSelectedItem < 0)
                {
                    return 0;
                }

                return m_ClonedItems[m_nSelectedItem].UniqueId;
            }
            else if (m_Mode == VideoEditorMode.vem_VideoEffect)
            {
                if (m_ActualEditor != null)
                {
                    return m_ActualEditor.getItemId();
                }
            }

            return 0;
        }

        /// <summary>
        /// Places the save button 5 pixels inside the image's top-left corner within the grid. It
        /// is shown only when Init enabled it and there are items to save.
        /// </summary>
        private void Grid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (this.m_bActivateSavePictureBtn && this.saveToPictureBtn.IsEnabled)
            {
                Point ptTrans = this.ImageContainer.TranslatePoint(new Point(5, 5), this.ImageContainerGrid);

                this.saveToPictureBtn.Margin = new Thickness(ptTrans.X, ptTrans.Y, 0, 0);
                this.saveToPictureBtn.Visibility = Visibility.Visible;
            }
            else
            {
                this.saveToPictureBtn.Visibility = Visibility.Collapsed;
            }
        }

        private void Grid_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.saveToPictureBtn.Visibility = Visibility.Collapsed;
        }
    }
}
