/*
 * Provides a zoomable, scrollable timeline editor for one clip, where the user cuts, trims or
 * splits the clip by dragging boundary markers. Every edit is stored in one sorted list of
 * boundary times, read as pairs of kept spans. The cut overlays, kept-span overlays and draggable
 * markers are resized to match that list by CorrectControlOverlayCounts, then drawn from it by
 * UpdateOverlays. The mouse handlers, keyboard-style methods and zoom code all change that list or
 * the scroll offset and then redraw. Player seeks are debounced through a timer, and
 * OnCuttingsChanged is held back while a mouse button is down or between BeginUpdate and
 * EndUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MovieStudio.Interop.ItemData;
using MovieStudio.Classes;
using Peru;

namespace MovieStudio.TimelinePanel
{
    public partial class AdvCuttingTimelinePanel : MovieStudio.Controls.NotifyPropertyChangedUserControl, MovieStudio.Classes.ICuttingDataProvider
    {
        /// <summary>
        /// Length that AutoInsertNewCut gives a new cut, in the same time units as m_aTimes, before
        /// it is capped by the end of the kept span.
        /// </summary>
        const int CUT_DELTA = 240;
        /// <summary>
        /// Pixels per time unit. Every change goes through onScaleChangedCallback, so the view
        /// stays anchored on the cursor or on the viewport centre while zooming.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
            "Scale",
            typeof(double),
            typeof(AdvCuttingTimelinePanel),
            new PropertyMetadata(1.0, new PropertyChangedCallback(onScaleChangedCallback)));
        /// <summary>
        /// Advertising allows any number of cuts. StartEnd keeps one span measured from the source
        /// start. Splitting uses a single marker at index 0 and shows no overlays.
        /// </summary>
        public enum CuttingMode { md_Advertising, md_StartEnd, md_Splitting, };

        /// <summary>
        /// Records the anchor at the old scale, applies the new scale to the ruler and track, then
        /// scrolls so the anchor sits mid-viewport at the new scale.
        /// </summary>
        public static void onScaleChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AdvCuttingTimelinePanel ctp = (AdvCuttingTimelinePanel)d;
            double oldPos = (double)e.OldValue;
            double newPos = (double)e.NewValue;
            // A NaN or infinite scale becomes 0 and so fails the positive test below, which leaves
            // the ruler, track and scroll position as they were.
            if (double.IsNaN(newPos) || double.IsInfinity(newPos))
                newPos = 0;
            if (newPos > 0)
            {
                ctp.PushCursorPosition(oldPos);
                ctp.HandleUpdateScale(newPos);
                ctp.PopCursorPosition(newPos);
            }
        }

        public event EventHandler<MovieStudio.TimelinePanel.Events.ZoomChangedEventArgs> OnZoomChanged;
        public event EventHandler<MovieStudio.TimelinePanel.Events.SkipToTimeEventArgs> OnSkipToTime;
        public event EventHandler<MovieStudio.TimelinePanel.Events.SkipXFramesEventArgs> OnSkipXFrames;
        public event EventHandler<MovieStudio.TimelinePanel.Events.CuttingPositionChangedEventArgs> OnCursorPositionChanged;
        public event EventHandler<MovieStudio.TimelinePanel.Events.SelectedCutControlChangedEventArgs> OnSelectedControlChanged;
        public event EventHandler OnCuttingsChanged;

        /// <summary>
        /// One removed interval. fStartTime is the end of the kept span before it and fEndTime the
        /// start of the kept span after it.
        /// </summary>
        public struct Cutting
        {
            public double fStartTime;
            public double fEndTime;
        }
        /// <summary>
        /// One overlay per removed region: index 0 covers the leading cut, and index i+1 covers the
        /// gap after kept pair i. There is always one more of these than there are pairs.
        /// </summary>
        private List<CuttingOverlayLeft> m_aCutOverlays = new List<CuttingOverlayLeft>();
        /// <summary>
        /// One overlay per kept pair, labelled with that span's length.
        /// </summary>
        private List<CuttingOverlayRight> m_aMovieOverlays = new List<CuttingOverlayRight>();
        /// <summary>
        /// One draggable marker per entry of m_aTimes, created in left/right pairs, so marker n
        /// edits m_aTimes[n]. Splitting mode keeps exactly one.
        /// </summary>
        private List<MouseControl> m_aCuttingControls = new List<MouseControl>();
        /// <summary>
        /// With [0, 30, 40, 100] the kept spans are 0–30 and 40–100, 30–40 is cut away, and any
        /// time after 100 up to the clip duration is cut as well.
        /// </summary>
        private List<double> m_aTimes = new List<double>(); /* even: start, odd: end. even: normal video, odd: cutting video */
        private MovieStudio.TimelinePanel.InnerItems.InnerItemPanel m_ItemPanel;
        private TimelineBaseItem m_MovieObject;
        /// <summary>
        /// Playback cursor shown when the user clicks outside any marker. It is created once in the
        /// Loaded handler and never takes hit tests.
        /// </summary>
        private MouseControl m_PositionControl;
        /// <summary>
        /// Cursor time in timeline units, not pixels. It is multiplied by Scale to place the
        /// cursor.
        /// </summary>
        private double m_fPositionControlPos;
        /// <summary>
        /// Index of the marker grabbed on mouse down, or -1. It is reset to -1 on every mouse up.
        /// </summary>
        private int m_nMovingControl;
        /// <summary>
        /// Index of the marker that flashes and that GotoTime, SkipXFrames and the remove methods
        /// act on, or -1 when none is selected.
        /// </summary>
        private int m_nSelectedCtrl;
        /// <summary>
        /// Marker under the pointer, found by hit-testing on mouse move while no button is pressed.
        /// Mouse down copies it into the selection.
        /// </summary>
        private int m_nControlAtMousePos;
        /// <summary>
        /// Viewport-relative x at mouse down, used to decide when movement counts as a drag.
        /// </summary>
        private double m_XScreenStartPosition;
        /// <summary>
        /// True once the pointer has moved past the system drag threshold. A release without this
        /// counts as a click that seeks to the marker.
        /// </summary>
        private bool m_bIsMoving;
        /// <summary>
        /// Latest seek target. Only the value present when the timer fires is sent.
        /// </summary>
        private double m_fDragSkipToTimeTarget;
        private System.Windows.Threading.DispatcherTimer m_dragSkipToTimeTimer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Starts as md_Advertising in the constructor. It is read on every layout, hit and event
        /// path.
        /// </summary>
        private CuttingMode m_Mode;
        /// <summary>
        /// Anchor time kept between PushCursorPosition and PopCursorPosition during a zoom.
        /// </summary>
        private double m_fWorldCenterOfZoom;
        /// <summary>
        /// Full length of the source video. RemoveCutAtIndex uses it to restore the trailing end,
        /// and the Loaded handler compares it with the track length.
        /// </summary>
        private double m_fVideoSourceDuration;
        /// <summary>
        /// Upper bound of the normalized zoom mapping. ZoomToFit raises it when a fitted scale
        /// would exceed it, so Scale01 stays within 0..1.
        /// </summary>
        private double m_fMaxScaleFactor;
        /// <summary>
        /// Set on mouse down and cleared when the release is handled. While set, most edit paths
        /// hold back OnCuttingsChanged until the drag ends.
        /// </summary>
        private bool m_bMouseDown;
        /// <summary>
        /// Cleared by BeginUpdate and set by EndUpdate. It is a single flag, so nested Begin/End
        /// pairs are not counted.
        /// </summary>
        private bool m_bCanFireUpdate;

        /// <summary>
        /// Builds the item track, wires the mouse, size and scroll handlers, and sets every index
        /// field to -1 so nothing is selected or grabbed until the user acts.
        /// </summary>
        public AdvCuttingTimelinePanel()
        {
            m_fMaxScaleFactor = GlobalDefines.MaxPanelScaleValue;
            m_Mode = CuttingMode.md_Advertising;
            InitializeComponent();
            m_fVideoSourceDuration = 0;
            // The horizontal scrollbar is always shown, because zooming relies on scrolling
            // through content wider than the panel.
            innerScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
            innerScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            innerScrollViewer.ScrollChanged += new ScrollChangedEventHandler(innerScrollViewer_ScrollChanged);

            m_ItemPanel = new MovieStudio.TimelinePanel.InnerItems.InnerItemPanel(false, true, 0);
            m_ItemPanel.Background = (Brush)TryFindResource("TimelineTrackBackgroundBrush");
            m_ItemPanel.Height = GlobalDefines.timeline_height;

            // Creating the cursor, the initial zoom and the scroll position are deferred to
            // Loaded, because ZoomToFit needs ActualWidth.
            Loaded += new RoutedEventHandler(CuttingTimelinePanel_Loaded);
            PreviewMouseMove += new MouseEventHandler(CuttingTimelinePanel_PreviewMouseMove);
            PreviewMouseUp += new MouseButtonEventHandler(CuttingTimelinePanel_PreviewMouseUp);
            PreviewMouseDown += new MouseButtonEventHandler(CuttingTimelinePanel_PreviewMouseDown);
            MouseLeave += new MouseEventHandler(AdvCuttingTimelinePanel_MouseLeave);
            PreviewMouseWheel += new MouseWheelEventHandler(AdvCuttingTimelinePanel_MouseWheel);
            SizeChanged += new SizeChangedEventHandler(this_SizeChanged);
            InnerStackPanel.Children.Add(m_ItemPanel);
            // 200 ms debounce for seeks. HandleSkipToTime restarts the timer on each call, so a
            // continuous drag seeks only after 200 ms without movement.
            m_dragSkipToTimeTimer.Interval = TimeSpan.FromMilliseconds(200);
            m_dragSkipToTimeTimer.Tick += new EventHandler(m_dragSkipToTimeTimer_Tick);
            m_fWorldCenterOfZoom = 0;
            m_MovieObject = null;
            m_nMovingControl = -1;
            m_nSelectedCtrl = -1;
            m_nControlAtMousePos = -1;
            m_XScreenStartPosition = -1;
            m_bIsMoving = false;
            m_bCanFireUpdate = true;
        }

        /// <summary>
        /// Steps the normalized zoom by 0.04 per wheel notch in either direction, clamped to 0..1.
        /// Because of the square mapping in SetZoomScale, the steps grow in pixels as the zoom
        /// rises.
        /// </summary>
        void AdvCuttingTimelinePanel_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            double fScale = GetZoomScale();
            if (e.Delta > 0)
                fScale += 0.04;
            else
                fScale -= 0.04;
            if (fScale > 1) fScale = 1;
            if (fScale < 0) fScale = 0;
            SetZoomScale(fScale);
        }

        public void SetMode(CuttingMode Mode)
        {
            m_Mode = Mode;
        }

        /// <summary>
        /// Sends the one pending seek and stops the timer, so each burst of HandleSkipToTime calls
        /// produces exactly one OnSkipToTime.
        /// </summary>
        void m_dragSkipToTimeTimer_Tick(object sender, EventArgs e)
        {
            if (OnSkipToTime != null)
                OnSkipToTime(this, new MovieStudio.TimelinePanel.Events.SkipToTimeEventArgs(m_fDragSkipToTimeTarget));
            m_dragSkipToTimeTimer.Stop();
        }

        /// <summary>
        /// Maps the control's top-left corner into panel coordinates and tests whether x lies
        /// within its width, edges included.
        /// </summary>
        private bool IsNear(MouseControl ctrl, double xScreenPos)
        {
            Point posOut = ctrl.TransformToAncestor(this).Transform(new Point(0, 0));
            return posOut.X <= xScreenPos && posOut.X + ctrl.ActualWidth >= xScreenPos;
        }

        /// <summary>
        /// May run more than once. bMustAdd makes sure the cursor control is created and added to
        /// ChildContainer only the first time.
        /// </summary>
        void CuttingTimelinePanel_Loaded(object sender, RoutedEventArgs e)
        {
            m_bMouseDown = false;
            bool bMustAdd = m_PositionControl == null;
            if (m_PositionControl == null)
                m_PositionControl = new MouseControl(MouseControl.ControlType.ct_position);
            m_PositionControl.Visibility = Visibility.Hidden;
            m_PositionControl.IsHitTestVisible = false;
            m_PositionControl.HorizontalAlignment = HorizontalAlignment.Left;
            m_PositionControl.VerticalAlignment = VerticalAlignment.Top;
            m_PositionControl.Height = 10;
            m_fPositionControlPos = 0;
            if (bMustAdd)
                ChildContainer.Children.Add(m_PositionControl);

            // When the source duration differs from the track length by more than 1e-5, the view
            // zooms to 90 % and scrolls to 5 % of the track length before the start. With a length
            // of 100 and a start of 30, the view begins at 25.
            if (VideoStartTimeForPlayer >= 0 && Math.Abs(m_fVideoSourceDuration - m_ItemPanel.GetTotalDuration()) > 0.00001)
            {
                ZoomToFit(0.90);
                double fBegin = Math.Max(0, VideoStartTimeForPlayer - m_ItemPanel.GetTotalDuration() * 0.05);
                MoveToPositions(fBegin, VideoStartTimeForPlayer);
            }
            else
            {
                ZoomToFit(1.0);
            }
            if (OnZoomChanged != null)
                OnZoomChanged(this, new MovieStudio.TimelinePanel.Events.ZoomChangedEventArgs(Scale));
        }

        /// <summary>
        /// Selection comes from the hover hit-test done on the last mouse move, not from this
        /// event's position. A press on empty space sets the selection to -1.
        /// </summary>
        void CuttingTimelinePanel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            m_bMouseDown = true;
            
            // Stored relative to the viewport, so the drag threshold in the move handler compares
            // like with like after subtracting HorizontalOffset.
            double xScreenPos = e.GetPosition(m_ItemPanel).X;
            xScreenPos -= innerScrollViewer.HorizontalOffset;

            m_nMovingControl = -1;
            m_nSelectedCtrl = m_nControlAtMousePos;
            m_bIsMoving = false;
            UpdateSelectedControl();
            m_nMovingControl = m_nSelectedCtrl;
            if (m_nMovingControl >= 0)
                m_XScreenStartPosition = xScreenPos;
        }

        /// <summary>
        /// In Splitting and StartEnd modes m_aTimes holds offsets from the item's VideoStartTime,
        /// so the player time adds that offset. With VideoStartTime 12 and m_aTimes[1] = 40 the
        /// result is 52. Advertising mode returns the last boundary unchanged.
        /// </summary>
        public double VideoEndTimeForPlayer
        {
            get
            {
                if (m_aTimes.Count == 0)
                    return 0.0;
                if (m_Mode == CuttingMode.md_Splitting)
                {
                    List<MovieStudio.Interop.ItemData.ItemData> ItemData = m_ItemPanel.GetAllItems();
                    if (ItemData.Count == 0)
                        return 0;
                    VideoItemData VideoData = ItemData[0] as VideoItemData;
                    if (VideoData == null)
                        return 0;
                    return VideoData.VideoStartTime + m_aTimes[1];
                }
                else if (m_Mode == CuttingMode.md_StartEnd)
                {
                    List<MovieStudio.Interop.ItemData.ItemData> ItemData = m_ItemPanel.GetAllItems();
                    if (ItemData.Count == 0)
                        return 0;
                    VideoItemData VideoData = ItemData[0] as VideoItemData;
                    if (VideoData == null)
                        return 0;
                    return VideoData.VideoStartTime + m_aTimes[1];
                }
                return m_aTimes[m_aTimes.Count - 1];
            }
        }

        /// <summary>
        /// Start of the item within its source, read from the first item on the track. Returns 0
        /// when there is no item or the first item is not a VideoItemData.
        /// </summary>
        public double SourceVideoStartTime
        {
            get
            {
                List<MovieStudio.Interop.ItemData.ItemData> ItemData = m_ItemPanel.GetAllItems();
                if (ItemData.Count == 0)
                    return 0;
                VideoItemData VideoData = ItemData[0] as VideoItemData;
                if (VideoData == null)
                    return 0;
                return VideoData.VideoStartTime;
            }
        }

        /// <summary>
        /// Mirror of VideoEndTimeForPlayer for the first boundary. In Splitting mode this is the
        /// split point, offset by the item's VideoStartTime.
        /// </summary>
        public double VideoStartTimeForPlayer
        {
            get
            {
                if (m_aTimes.Count == 0)
                    return 0.0;
                if (m_Mode == CuttingMode.md_Splitting)
                {
                    List<MovieStudio.Interop.ItemData.ItemData> ItemData = m_ItemPanel.GetAllItems();
                    if (ItemData.Count == 0)
                        return 0;
                    VideoItemData VideoData = ItemData[0] as VideoItemData;
                    if (VideoData == null)
                        return 0;
                    return VideoData.VideoStartTime + m_aTimes[0];
                }
                else if (m_Mode == CuttingMode.md_StartEnd)
                {
                    List<MovieStudio.Interop.ItemData.ItemData> ItemData = m_ItemPanel.GetAllItems();
                    if (ItemData.Count == 0)
                        return 0;
                    VideoItemData VideoData = ItemData[0] as VideoItemData;
                    if (VideoData == null)
                        return 0;
                    return VideoData.VideoStartTime + m_aTimes[0];
                }
                return m_aTimes[0];
            }
        }

        /// <summary>
        /// Index 0 is always the first start. The setter appends when the list is empty, so it
        /// creates the first entry.
        /// </summary>
        public double VideoStartTime
        {
            get
            {
                if (m_aTimes.Count == 0)
                    return 0.0;
                return m_aTimes[0];
            }
            set
            {
                if (m_aTimes.Count == 0)
                    m_aTimes.Add(value);
                else
                    m_aTimes[0] = value;
            }
        }

        public double VideoSourceDuration
        {
            get { return m_fVideoSourceDuration; }
            set { m_fVideoSourceDuration = value; }
        }

        public double VideoEndTime
        {
            get
            {
                if (m_aTimes.Count == 0)
                    return 0.0;
                return m_aTimes[m_aTimes.Count - 1];
            }
            // With fewer than two entries the value is appended rather than stored over the first,
            // so setting the start and then the end builds [start, end].
            set
            {
                if (m_aTimes.Count < 2)
                    m_aTimes.Add(value);
                else
                    m_aTimes[m_aTimes.Count - 1] = value;
            }
        }

        /// <summary>
        /// Pair with EndUpdate around batches of AddCut or ClearCuts calls, so listeners get a
        /// single OnCuttingsChanged.
        /// </summary>
        public void BeginUpdate()
        {
            m_bCanFireUpdate = false;
        }

        /// <summary>
        /// Always fires one change notification, even if nothing changed, and then takes focus so
        /// keyboard commands reach the panel.
        /// </summary>
        public void EndUpdate()
        {
            m_bCanFireUpdate = true;
            if (OnCuttingsChanged != null) OnCuttingsChanged(this, null);
            Focus();
        }

        /// <summary>
        /// Inserts the pair just before the final end, keeping the list sorted only if the cut lies
        /// after all earlier boundaries. From [0, 100], adding (30, 40) gives [0, 30, 40, 100].
        /// Markers and overlays are not rebuilt here.
        /// </summary>
        public void AddCut(Cutting cutting)
        {
            int nIndex = Math.Max(0, m_aTimes.Count - 1);
            m_aTimes.Insert(nIndex, cutting.fEndTime);
            m_aTimes.Insert(nIndex, cutting.fStartTime);
            if (m_bCanFireUpdate && !m_bMouseDown && OnCuttingsChanged != null) OnCuttingsChanged(this, null);
        }

        /// <summary>
        /// Removes entries from the front until only the final one is left, so [0, 30, 40, 100]
        /// becomes [100]. The marker and overlay counts are not adjusted here.
        /// </summary>
        public void ClearCuts()
        {
            while (m_aTimes.Count > 1)
                m_aTimes.RemoveAt(0);
            if (m_bCanFireUpdate && !m_bMouseDown && OnCuttingsChanged != null) OnCuttingsChanged(this, null);
        }

        /// <summary>
        /// Number of inner cuts, which excludes the leading and trailing regions. Four entries give
        /// 1, and two or fewer give 0.
        /// </summary>
        public int CuttingCounts
        {
            get { return Math.Max(0, (m_aTimes.Count - 2) / 2); }
        }

        /// <summary>
        /// Cut n runs from the end of kept pair n to the start of kept pair n+1. With [0, 30, 40,
        /// 100], cut 0 is (30, 40). An index out of range returns a Cutting with both times zero.
        /// </summary>
        public Cutting GetCut(int nIndex)
        {
            Cutting cutting = new Cutting();
            if (m_aTimes.Count > nIndex * 2 + 2)
            {
                cutting.fStartTime = m_aTimes[nIndex * 2 + 1];
                cutting.fEndTime = m_aTimes[nIndex * 2 + 2];
            }
            return cutting;
        }

        public double[] GetAllCutTimes()
        {
            return m_aTimes.ToArray();
        }

        /// <summary>
        /// Replaces the whole boundary list, clears the selection and any grab, then rebuilds and
        /// redraws the markers and overlays.
        /// </summary>
        public void SetCutTimeList(double[] aTimes, bool bNotifyListeners = false)
        {
            m_nMovingControl = -1;
            m_nSelectedCtrl = -1;
            m_aTimes.Clear();
            m_aTimes.AddRange(aTimes);
            // A list with fewer than two entries is thrown away, and InitOverlays rebuilds the
            // default layout from the current item.
            if (m_aTimes.Count < 2)
                InitOverlays();
            CorrectControlOverlayCounts();
            UpdateOverlays();
            // Listeners are told only when asked to, and only outside a BeginUpdate block.
            if (m_bCanFireUpdate)
            {
                if (bNotifyListeners)
                    if (OnCuttingsChanged != null) OnCuttingsChanged(this, null);
            }
        }

        /// <summary>
        /// Despite its name it returns a screen x. The pointer's time is clamped between the
        /// neighbouring boundaries and converted back, so markers can never cross.
        /// </summary>
        private double GetBlockedTime(int nMovingControl, double fScreenXPos)
        {
            fScreenXPos = TimelineUtils.ScreenToTime(fScreenXPos, Scale);
            if (m_aTimes.Count == 0)
                return 0;
            // The first marker is kept between 0 and the next boundary, and the last between the
            // previous boundary and the clip duration.
            if (nMovingControl < 1)
                return TimelineUtils.TimeToScreenPos(Math.Min(Math.Max(0, fScreenXPos), m_aTimes[1]), Scale);
            else if (nMovingControl >= m_aTimes.Count - 1)
                return TimelineUtils.TimeToScreenPos(Math.Min(Math.Max(m_aTimes[m_aTimes.Count - 2], fScreenXPos), m_MovieObject.Data.Duration), Scale);
            // An inner marker n is kept between m_aTimes[n-1] and m_aTimes[n+1].
            return TimelineUtils.TimeToScreenPos(Math.Min(Math.Max(m_aTimes[nMovingControl - 1], fScreenXPos), m_aTimes[nMovingControl + 1]), Scale);
        }

        /// <summary>
        /// Only Splitting mode hides the cursor when the pointer leaves. The other two modes keep
        /// it where it was placed.
        /// </summary>
        void AdvCuttingTimelinePanel_MouseLeave(object sender, MouseEventArgs e)
        {
            if (m_Mode != CuttingMode.md_Advertising && m_Mode != CuttingMode.md_StartEnd)
                m_PositionControl.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Runs on every pointer move. It handles dragging a marker, keeps the cursor in place
        /// while the button is held elsewhere, and hit-tests for hover when no button is pressed.
        /// </summary>
        void CuttingTimelinePanel_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            innerTimePanel.SetOffset(innerScrollViewer.HorizontalOffset);
            // A grabbed marker with the left button held is a drag candidate. If the button was
            // released outside the panel, the release is handled here instead.
            if (m_nMovingControl >= 0)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    Point posIn = e.GetPosition(m_ItemPanel);
                    double xScreenPos = posIn.X;
                    if (!m_bIsMoving)
                    {
                        // The drag starts only after the pointer moves more than the system's
                        // minimum horizontal drag distance, so small jitter on a click does not
                        // move a boundary.
                        if (Math.Abs(xScreenPos - innerScrollViewer.HorizontalOffset - m_XScreenStartPosition) > SystemParameters.MinimumHorizontalDragDistance)
                        {
                            UpdatePositionControl(false, 0, true, false);
                            m_bIsMoving = true;
                        }
                    }
                    if (m_bIsMoving)
                    {
                        // Clamps to the neighbours, writes the new time into m_aTimes and queues a
                        // debounced seek. OnCuttingsChanged waits for the release.
                        xScreenPos = GetBlockedTime(m_nMovingControl, xScreenPos);
                        ChangeCuttingCtrlPos(m_nMovingControl, xScreenPos);
                    }
                    // Returning keeps hover detection from changing m_nControlAtMousePos in the
                    // middle of a drag.
                    return;
                }
                HandleCutting_PreviewMouseUp(e);
            }
            // With the button held but no marker grabbed, the cursor is placed again from its
            // stored time, because the scroll offset may have changed.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                double playerPos = m_fPositionControlPos;
                playerPos *= Scale;
                playerPos -= innerScrollViewer.HorizontalOffset;
                m_PositionControl.RenderTransform = new TranslateTransform(playerPos - m_PositionControl.DesiredSize.Width / 2, 0);
                m_PositionControl.Visibility = playerPos >= 0 ? Visibility.Visible : Visibility.Hidden;
                UpdateOverlays();
            }
            else
            {
                // Hover detection takes the first marker whose bounds contain x and shows a
                // horizontal resize pointer over it.
                m_nControlAtMousePos = -1;
                double xScreenPos = e.GetPosition(m_ItemPanel).X;
                xScreenPos -= innerScrollViewer.HorizontalOffset;
                for (int i = 0; i < m_aCuttingControls.Count; i++)
                    if (IsNear(m_aCuttingControls[i], xScreenPos))
                    {
                        m_nControlAtMousePos = i;
                        break;
                    }
                if (m_nControlAtMousePos >= 0)
                    Mouse.OverrideCursor = Cursors.ScrollWE;
                else
                    Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Restarts the debounce window with the newest target. Earlier targets still pending are
        /// dropped.
        /// </summary>
        private void HandleSkipToTime(double fTime)
        {
            m_dragSkipToTimeTimer.Stop();
            m_fDragSkipToTimeTarget = fTime;
            m_dragSkipToTimeTimer.Start();
        }

        void CuttingTimelinePanel_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            HandleCutting_PreviewMouseUp(e);
        }

        /// <summary>
        /// Shared by the real mouse-up event and by the move handler when it sees the button
        /// already released. m_bMouseDown makes sure only the first of the two acts.
        /// </summary>
        private void HandleCutting_PreviewMouseUp(MouseEventArgs e)
        {
            if (!m_bMouseDown)
                return;
            m_bMouseDown = false;
            // A click on a marker without dragging hides the cursor and seeks the player to that
            // boundary.
            if (!m_bIsMoving && m_nSelectedCtrl >= 0 && m_nSelectedCtrl < m_aTimes.Count)
            {
                UpdatePositionControl(false, 0, true, false);
                HandleSkipToTime(m_aTimes[m_nSelectedCtrl]);
            }
            else if (m_bIsMoving && m_nMovingControl >= 0 && m_bCanFireUpdate)
            {
                if (OnCuttingsChanged != null) OnCuttingsChanged(this, null);
            }
            // A release over empty space moves the split in Splitting mode. In the other modes it
            // shows the cursor at the clicked time and notifies listeners.
            if (m_nSelectedCtrl < 0)
            {
                // The x is taken in item-panel content coordinates, so it maps straight to a time
                // without subtracting the scroll offset.
                double fTime = TimelineUtils.ScreenToTime(e.GetPosition(m_ItemPanel).X, Scale);
                if (m_Mode == CuttingMode.md_Splitting)
                {
                    m_nSelectedCtrl = 0;
                    ChangeCuttingCtrlPos(0, TimelineUtils.TimeToScreenPos(fTime, Scale));
                    UpdateSelectedControl();
                    if (m_bCanFireUpdate)
                        if (OnCuttingsChanged != null) OnCuttingsChanged(this, null);
                }
                else
                    UpdatePositionControl(true, fTime, true, false);
            }
            m_bIsMoving = false;
            m_nMovingControl = -1;
        }

        /// <summary>
        /// In Splitting mode the cursor is the split marker itself. Otherwise this places the
        /// separate cursor, and when bNotifyListeners is set it reports whether the time falls in a
        /// kept span and before the final end.
        /// </summary>
        private void UpdatePositionControl(bool bVisible, double fTime, bool bNotifyListeners, bool bNoSkipToTime)
        {
            // Splitting mode ignores bVisible and the notify flags. It moves boundary 0 to fTime
            // and redraws.
            if (m_Mode == CuttingMode.md_Splitting)
            {
                updateOverlays(0, TimelineUtils.TimeToScreenPos(fTime, Scale));
                if (m_bCanFireUpdate && !m_bMouseDown )
                    if (OnCuttingsChanged != null) OnCuttingsChanged(this, null);
                return;
            }
            // Hiding reports time 0 and both flags false, so listeners can disable cursor-based
            // commands.
            if (!bVisible)
            {
                m_PositionControl.Visibility = Visibility.Hidden;
                if (OnCursorPositionChanged != null)
                    OnCursorPositionChanged(this, new MovieStudio.TimelinePanel.Events.CuttingPositionChangedEventArgs(0, bVisible, false, false, true));
                return;
            }
            // The cursor spans the ruler and the track, and is centred on its time by subtracting
            // half its width.
            m_PositionControl.Height = GetCursorHeight();
            m_PositionControl.Visibility = Visibility.Visible;
            m_PositionControl.RenderTransform = new TranslateTransform(TimelineUtils.TimeToScreenPos(fTime, Scale) - innerScrollViewer.HorizontalOffset - m_PositionControl.DesiredSize.Width / 2, 0);
            m_fPositionControlPos = fTime;
            if (!bNotifyListeners)
                return;
            // With [0, 30, 40, 100], a time of 50 lies strictly inside 40–100, so bInCutting is
            // true. A time of 35 hits the break on 40 > 35 and stays false.
            bool bBeforeEnd = true;
            bool bInCutting = false;
            if (m_Mode == CuttingMode.md_Advertising)
            {
                // Scans the kept pairs in order to see whether fTime falls inside a kept span, where
                // a new cut can go, and whether it lies at or after the final end. A time exactly on
                // a boundary does not count as inside.
                int nMax = (m_aTimes.Count >> 1) - 1;
                int i;
                for (i = 0; i <= nMax; i++)
                {
                    if (i == nMax && fTime >= m_aTimes[i * 2 + 1])
                        bBeforeEnd = false;
                    if (m_aTimes[i * 2] > fTime)
                    {
                        bInCutting = false;
                        break;
                    }
                    else if (m_aTimes[i * 2] < fTime && m_aTimes[i * 2 + 1] > fTime)
                    {
                        bInCutting = true;
                        break;
                    }
                }
            }
            else
            {
                // StartEnd and Splitting modes only check whether the time is at or beyond the
                // last boundary.
                if (fTime >= m_aTimes[m_aTimes.Count - 1])
                    bBeforeEnd = false;
            }
            // SkipXFrames passes true here because the player has already moved to the new frame.
            if (!bNoSkipToTime)
                HandleSkipToTime(fTime);
            if (OnCursorPositionChanged != null)
                OnCursorPositionChanged(this, new MovieStudio.TimelinePanel.Events.CuttingPositionChangedEventArgs(fTime, bVisible, bInCutting, bBeforeEnd, true));
        }

        /// <summary>
        /// Stores the marker's new time and queues a debounced seek to it. It does not raise
        /// OnCuttingsChanged.
        /// </summary>
        private void ChangeCuttingCtrlPos(int nCtrlNumb, double fScreenXPos)
        {
            updateOverlays(nCtrlNumb, fScreenXPos);
            HandleSkipToTime(TimelineUtils.ScreenToTime(fScreenXPos, Scale));
        }

        /// <summary>
        /// Writes time index n directly with no clamping, then redraws every marker and overlay.
        /// </summary>
        private void updateOverlays(int nCtrlNumb, double fScreenXPos)
        {
            m_aTimes[nCtrlNumb] = TimelineUtils.ScreenToTime(fScreenXPos, Scale);
            UpdateOverlays();
        }

        /// <summary>
        /// Overlays and markers are placed at viewport-relative positions, so they must be placed
        /// again whenever the horizontal offset changes.
        /// </summary>
        void innerScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (Math.Abs(e.HorizontalChange) > 0)
            {
                UpdateOverlays();
            }
        }

        /// <summary>
        /// The markers and the cursor span the ruler and the track, so their heights follow
        /// resizing. Nothing is done before an item is set.
        /// </summary>
        void this_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (m_MovieObject != null)
            {
                for (int i = 0; i < m_aCuttingControls.Count; i++)
                    m_aCuttingControls[i].Height = GetCursorHeight();
                if (m_PositionControl != null)
                    m_PositionControl.Height = GetCursorHeight();
            }
        }


        /// <summary>
        /// Empties the track and resets the boundaries. With no item, InitOverlays leaves m_aTimes
        /// empty.
        /// </summary>
        public void RemoveAllItems()
        {
            m_ItemPanel.RemoveAllItems(true);
            m_nMovingControl = -1;
            m_nSelectedCtrl = -1;
            InitOverlays();
            UpdateOverlays();
        }

        /// <summary>
        /// Stores the clone returned by item.Clone(), disables dropping on it, and makes it the
        /// only item on the track. It then resets the boundaries for the current mode and queues a
        /// seek to fTimeToSkip.
        /// </summary>
        public void SetItem(TimelineBaseItem item, double fTimeToSkip)
        {
            if (item == null)
                return;
            m_MovieObject = item.Clone() as TimelineBaseItem;
            if (m_MovieObject == null)
                return;
            m_MovieObject.AllowDrop = false;
            m_ItemPanel.RemoveAllItems(true);
            m_ItemPanel.InsertItem(m_MovieObject, m_ItemPanel.GetItemCount(), GapCreationMode.GapCreationMode_MakeNoGap, true, true);
            m_nMovingControl = -1;
            m_nSelectedCtrl = -1;
            InitOverlays();
            UpdateOverlays();
            HandleSkipToTime(fTimeToSkip);
        }

        private void HandleUpdateScale()
        {
            HandleUpdateScale(Scale);
        }

        /// <summary>
        /// Pushes the scale to the ruler and the item track and notifies zoom listeners. It does
        /// not scroll; that is done by PopCursorPosition.
        /// </summary>
        private void HandleUpdateScale(double fScale)
        {
            innerTimePanel.setScale(fScale);
            m_ItemPanel.setScale(fScale);
            if (OnZoomChanged != null)
                OnZoomChanged(this, new MovieStudio.TimelinePanel.Events.ZoomChangedEventArgs(fScale));
        }

        /// <summary>
        /// Picks the zoom anchor at the old scale. A cursor at time 10 with scale 50 sits at 500
        /// px; with offset 200 and viewport 800 it is visible, so it becomes the anchor. Otherwise
        /// the time at the viewport centre is used.
        /// </summary>
        private void PushCursorPosition(double fScale)
        {
            double left = this.m_fPositionControlPos * fScale;
            if (left > 0 && this.innerScrollViewer.HorizontalOffset < left && this.innerScrollViewer.ViewportWidth + this.innerScrollViewer.HorizontalOffset > left)
                m_fWorldCenterOfZoom = this.m_fPositionControlPos;
            else
            {
                double left2 = this.innerScrollViewer.ViewportWidth / 2 + this.innerScrollViewer.HorizontalOffset;
                m_fWorldCenterOfZoom = TimelineUtils.ScreenToTime(left2, fScale);
            }
        }

        /// <summary>
        /// Scrolls so the anchor time sits mid-viewport at the new scale, then uses the offset the
        /// scroll viewer actually accepted, which may be clamped at either end, to place the ruler
        /// and cursor.
        /// </summary>
        private void PopCursorPosition(double fScale)
        {
            double left = TimelineUtils.TimeToScreenPos(m_fWorldCenterOfZoom, Scale);
            double delta = innerScrollViewer.ViewportWidth / 2;
            double distance = left - delta;
            innerScrollViewer.ScrollToHorizontalOffset(distance);
            // Forces layout so HorizontalOffset reflects the requested scroll before it is read on
            // the next line.
            innerScrollViewer.UpdateLayout();
            distance = innerScrollViewer.HorizontalOffset;
            this.innerTimePanel.SetOffset(distance);
            double playerPos = m_fPositionControlPos;
            playerPos *= fScale;
            playerPos -= distance;
            if (!(m_PositionControl == null))
            {
                m_PositionControl.RenderTransform = new TranslateTransform(playerPos - m_PositionControl.DesiredSize.Width / 2, 0);
                m_PositionControl.Visibility = playerPos >= 0 ? Visibility.Visible : Visibility.Hidden;
            }
            UpdateOverlays();
        }

        /// <summary>
        /// Matches element counts to m_aTimes with P = Count/2 pairs: P+1 cut overlays, P kept-span
        /// overlays and one marker per entry. Four entries give 3, 2 and 4. Elements are added or
        /// removed at the end, both in the lists and in ChildContainer.
        /// </summary>
        public void CorrectControlOverlayCounts()
        {
            if (m_Mode == CuttingMode.md_Splitting)
                correctControlOverlayCountsSplitting();
            else
            {
                // Only cut overlays get the delete handler. Each new one is added on top of the
                // container, above the elements before it.
                while (m_aCutOverlays.Count > (m_aTimes.Count >> 1) + 1)
                {
                    ChildContainer.Children.Remove(m_aCutOverlays[m_aCutOverlays.Count - 1]);
                    m_aCutOverlays.RemoveAt(m_aCutOverlays.Count - 1);
                }
                while (m_aCutOverlays.Count < (m_aTimes.Count >> 1) + 1)
                {
                    CuttingOverlayLeft overlay = new CuttingOverlayLeft();
                    overlay.DeleteClick += new EventHandler(cuttingoverlay_DeleteClick);
                    overlay.HorizontalAlignment = HorizontalAlignment.Left;
                    overlay.VerticalAlignment = VerticalAlignment.Top;
                    m_aCutOverlays.Add(overlay);
                    ChildContainer.Children.Add(overlay);
                }
                while (m_aMovieOverlays.Count > (m_aTimes.Count >> 1))
                {
                    ChildContainer.Children.Remove(m_aMovieOverlays[m_aMovieOverlays.Count - 1]);
                    m_aMovieOverlays.RemoveAt(m_aMovieOverlays.Count - 1);
                }
                while (m_aMovieOverlays.Count < (m_aTimes.Count >> 1))
                {
                    CuttingOverlayRight overlay = new CuttingOverlayRight();
                    overlay.HorizontalAlignment = HorizontalAlignment.Left;
                    overlay.VerticalAlignment = VerticalAlignment.Top;
                    m_aMovieOverlays.Add(overlay);
                    ChildContainer.Children.Add(overlay);
                }
                // Markers are created in left/right pairs, so even indices are left-type and odd
                // indices right-type.
                while (m_aCuttingControls.Count > m_aTimes.Count)
                {
                    ChildContainer.Children.Remove((MouseControl)m_aCuttingControls[m_aCuttingControls.Count - 1]);
                    m_aCuttingControls.RemoveAt(m_aCuttingControls.Count - 1);
                }
                while (m_aCuttingControls.Count < m_aTimes.Count)
                {
                    MouseControl ctrl = new MouseControl(MouseControl.ControlType.ct_cuttingleft);
                    ctrl.HorizontalAlignment = HorizontalAlignment.Left;
                    ctrl.VerticalAlignment = VerticalAlignment.Top;
                    m_aCuttingControls.Add(ctrl);
                    ChildContainer.Children.Add(ctrl);
                    ctrl = new MouseControl(MouseControl.ControlType.ct_cuttingright);
                    ctrl.HorizontalAlignment = HorizontalAlignment.Left;
                    ctrl.VerticalAlignment = VerticalAlignment.Top;
                    m_aCuttingControls.Add(ctrl);
                    ChildContainer.Children.Add(ctrl);
                }
            }
        }

        /// <summary>
        /// Splitting mode shows no overlays and exactly one marker, which edits m_aTimes[0].
        /// </summary>
        private void correctControlOverlayCountsSplitting()
        {
            while (m_aCutOverlays.Count > 0)
            {
                ChildContainer.Children.Remove(m_aCutOverlays[m_aCutOverlays.Count - 1]);
                m_aCutOverlays.RemoveAt(m_aCutOverlays.Count - 1);
            }
            while (m_aMovieOverlays.Count > 0)
            {
                ChildContainer.Children.Remove(m_aMovieOverlays[m_aMovieOverlays.Count - 1]);
                m_aMovieOverlays.RemoveAt(m_aMovieOverlays.Count - 1);
            }
            while (m_aCuttingControls.Count > 1)
            {
                ChildContainer.Children.Remove((MouseControl)m_aCuttingControls[m_aCuttingControls.Count - 1]);
                m_aCuttingControls.RemoveAt(m_aCuttingControls.Count - 1);
            }
            while (m_aCuttingControls.Count < 1)
            {
                MouseControl ctrl = new MouseControl(MouseControl.ControlType.ct_cuttingleft);
                ctrl.HorizontalAlignment = HorizontalAlignment.Left;
                ctrl.VerticalAlignment = VerticalAlignment.Top;
                m_aCuttingControls.Add(ctrl);
                ChildContainer.Children.Add(ctrl);
            }
        }


        /// <summary>
        /// Resets the boundaries to the whole item, [0, duration], or to an empty list when there
        /// is no item, and then fits the elements to them.
        /// </summary>
        private void InitOverlays()
        {
            m_aTimes.Clear();
            if (m_MovieObject != null)
            {
                m_aTimes.Add(0.0);
                m_aTimes.Add(m_MovieObject.Data.Duration);
            }
            CorrectControlOverlayCounts();
            // StartEnd mode reads the item's current trim, then resets the item to cover its whole
            // source, so the two markers move within the source.
            if (m_Mode == CuttingMode.md_StartEnd && m_aTimes.Count > 1)
            {
                double start = 0.0, end = 0.0;
                if (m_MovieObject != null && m_MovieObject.Data != null)
                {
                    VideoItemData avid = m_MovieObject.Data as VideoItemData;
                    if (avid != null)
                    {
                        start = avid.VideoStartTime;
                        end = avid.VideoEndTime;
                        avid.StartTime = 0;
                        avid.VideoStartTime = 0;
                        avid.Duration = avid.VideoSourceDuration;
                        m_fVideoSourceDuration = avid.VideoSourceDuration;
                        // If the item already spans the whole source to within 0.01, 10 % margins
                        // are proposed. For a source of 100, start is 10 and end is 90.
                        if (Math.Abs(start) < 0.01 && Math.Abs(end - avid.VideoSourceDuration) < 0.01)
                        {
                            double delta = avid.VideoSourceDuration / 10.0;
                            start = delta;
                            end = start + avid.VideoSourceDuration - 2 * delta;
                        }
                    }
                }
                m_aTimes[0] = start;
                m_aTimes[1] = end;
            }
            // Subject to the same BeginUpdate and mouse-down gating as the other edit paths.
            if (m_bCanFireUpdate && !m_bMouseDown )
                if (OnCuttingsChanged != null) OnCuttingsChanged(this, null);
        }

        /// <summary>
        /// Centres the control on its time in viewport coordinates and hides it when its centre
        /// lies outside 0..ActualWidth.
        /// </summary>
        private void UpdateControlPosition(UserControl ctrl, double fTime)
        {
            double screenX = TimelineUtils.TimeToScreenPos(fTime, Scale) - innerScrollViewer.HorizontalOffset;
            ctrl.RenderTransform = new TranslateTransform(screenX - ctrl.DesiredSize.Width / 2, 0);
            ctrl.Visibility = screenX >= 0 && screenX <= ActualWidth ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Places an overlay from fTime1 to fTime2; a negative span gets width 0. Margin and Width
        /// change only when one differs by more than 1e-4, and the return value says whether they
        /// did.
        /// </summary>
        private bool UpdateOverlayPosition(UserControl ctrl, double fTime1, double fTime2, double fYOffset, bool bDebugOut)
        {
            double screenX = TimelineUtils.TimeToScreenPos(fTime1, Scale) - innerScrollViewer.HorizontalOffset;
            double width = TimelineUtils.TimeToScreenPos(Math.Max(0, fTime2 - fTime1), Scale);
            bool bChange = !utils.IsDoubleEqual(ctrl.Margin.Left, screenX, 0.0001) || !utils.IsDoubleEqual(width, ctrl.Width, 0.0001);
            if (bChange)
            {
                ctrl.Margin = new Thickness(screenX, fYOffset, 0, 0);
                ctrl.Width = width;
            }
            return bChange;
        }

        /// <summary>
        /// Markers and the cursor run across the ruler and the item track.
        /// </summary>
        private double GetCursorHeight()
        {
            return (double)(m_ItemPanel.Height + innerTimePanel.Height);
        }

        private double GetOverlayHeight()
        {
            return m_ItemPanel.Height;
        }

        /// <summary>
        /// Overlays start just below the ruler.
        /// </summary>
        private double GetOverlayY()
        {
            return innerTimePanel.Height;
        }

        /// <summary>
        /// Places each marker at its time, then the leading cut overlay, then for each kept pair
        /// its kept-span overlay and the cut overlay that follows it up to the next start or the
        /// clip duration. It reads m_MovieObject.Data.Duration whenever at least one pair exists.
        /// </summary>
        public void UpdateOverlays()
        {
            double fOverlayHeight = GetOverlayHeight();
            double fOverlayY = GetOverlayY();
            int i;
            for (i = 0; i < m_aCuttingControls.Count; i++)
            {
                m_aCuttingControls[i].Height = GetCursorHeight();
                UpdateControlPosition(m_aCuttingControls[i], m_aTimes[i]);
            }
            // Without an item m_aTimes is empty, and the first overlay is left where it is.
            if (m_aCutOverlays.Count > 0 && m_aTimes.Count > 0)
            {
                m_aCutOverlays[0].Margin = new Thickness(0, (double)fOverlayY, 0, 0);
                m_aCutOverlays[0].Height = fOverlayHeight;
                m_aCutOverlays[0].SetTimestamp(m_aTimes[0]);
                if (UpdateOverlayPosition(m_aCutOverlays[0], 0, m_aTimes[0], fOverlayY, true))
                    m_aCutOverlays[0].StartCuttingStoryboard();
            }
            double fNextTime = 0;
            for (i = 0; i < m_aMovieOverlays.Count; i++)
            {
                m_aMovieOverlays[i].Margin = new Thickness(0, (double)fOverlayY, 0, 0);
                m_aMovieOverlays[i].Height = fOverlayHeight;
                m_aCutOverlays[i + 1].Margin = new Thickness(0, (double)fOverlayY, 0, 0);
                m_aCutOverlays[i + 1].Height = fOverlayHeight;

                // The label shows the kept length. For the pair 40–100 it reads 60.
                UpdateOverlayPosition(m_aMovieOverlays[i], m_aTimes[i * 2], m_aTimes[i * 2 + 1], fOverlayY, false);
                m_aMovieOverlays[i].SetTimestamp(m_aTimes[i * 2 + 1] - m_aTimes[i * 2]);
                // After the last pair the trailing cut runs to the clip duration. With [0, 30, 40,
                // 100] and a duration of 120 it covers 100–120.
                fNextTime = i < m_aMovieOverlays.Count - 1 ? m_aTimes[i * 2 + 2] : m_MovieObject.Data.Duration;

                m_aCutOverlays[i + 1].SetTimestamp(fNextTime - m_aTimes[i * 2 + 1]);
                if (UpdateOverlayPosition(m_aCutOverlays[i + 1], m_aTimes[i * 2 + 1], fNextTime, fOverlayY, false))
                    m_aCutOverlays[i + 1].StartCuttingStoryboard();
            }
        }

        /// <summary>
        /// Exactly the selected marker flashes. With a selection of -1 none does.
        /// </summary>
        private void UpdateSelectedControl()
        {
            for (int i = 0; i < m_aCuttingControls.Count; i++)
                m_aCuttingControls[i].EnableFlash(i == m_nSelectedCtrl);
        }

        /// <summary>
        /// Selection wraps around at both ends of the control list. Without controls nothing is
        /// selected.
        /// </summary>
        public void SelectPrevCursor()
        {
            if (m_aCuttingControls.Count == 0)
                return;
            m_nSelectedCtrl--;
            if (m_nSelectedCtrl < 0)
                m_nSelectedCtrl = m_aCuttingControls.Count - 1;
            UpdateSelectedControl();
            // Seeks the player to the newly selected boundary through the debounce timer.
            HandleSkipToTime(m_aTimes[m_nSelectedCtrl]);
        }

        /// <summary>
        /// Moves the selection forward, wrapping from the last marker to the first, and seeks to
        /// its boundary.
        /// </summary>
        public void SelectNextCursor()
        {
            if (m_aCuttingControls.Count == 0)
                return;
            m_nSelectedCtrl++;
            if (m_nSelectedCtrl >= m_aCuttingControls.Count)
                m_nSelectedCtrl = 0;
            UpdateSelectedControl();
            HandleSkipToTime(m_aTimes[m_nSelectedCtrl]);
        }

        /// <summary>
        /// Moves whichever thing the user is editing to fPosition: the cursor when it is visible
        /// and no marker is selected, otherwise the selected marker, which defaults to the first
        /// one when none is selected.
        /// </summary>
        public void GotoTime(double fPosition)
        {
            if (m_nSelectedCtrl < 0 && m_PositionControl != null && m_PositionControl.Visibility == Visibility.Visible)
            {
                UpdatePositionControl(true, fPosition, true, false);
                Focus();
                return;
            }
            // Splitting mode always acts on its single marker.
            if (m_Mode == CuttingMode.md_Splitting)
            {
                m_nSelectedCtrl = 0;
                UpdateSelectedControl();
            }
            else if (m_Mode == CuttingMode.md_StartEnd || m_Mode == CuttingMode.md_Advertising)
                if (m_nSelectedCtrl < 0 && m_aCuttingControls.Count > 0)
                {
                    m_nSelectedCtrl = 0;
                    UpdateSelectedControl();
                }
            // The target is clamped between the neighbouring boundaries, so asking for a time
            // beyond a neighbour stops at that neighbour.
            if (m_nSelectedCtrl >= 0)
            {
                double xScreenPos = GetBlockedTime(m_nSelectedCtrl, TimelineUtils.TimeToScreenPos(fPosition, Scale));
                ChangeCuttingCtrlPos(m_nSelectedCtrl, xScreenPos);
                // A second debounced seek to the same time. Because the timer restarts, only one
                // seek is sent.
                HandleSkipToTime(TimelineUtils.ScreenToTime(xScreenPos, Scale));
                
                if (m_bCanFireUpdate && !m_bMouseDown )
                    if (OnCuttingsChanged != null) OnCuttingsChanged(this, null);
            }
            Focus();
        }

        /// <summary>
        /// A subscriber to OnSkipXFrames must fill NewTimeStamp with the source time nFrameCount
        /// frames away. That value then moves the cursor or the selected marker.
        /// </summary>
        public void SkipXFrames(int nFrameCount, bool bNotifyListeners)
        {
            // With no marker selected, only a visible cursor is moved. The seek is skipped because
            // the player already sits at the new frame.
            if (m_nSelectedCtrl < 0)
            {
                if (m_PositionControl.Visibility == Visibility.Visible && OnSkipXFrames != null)
                {
                    MovieStudio.TimelinePanel.Events.SkipXFramesEventArgs e = new MovieStudio.TimelinePanel.Events.SkipXFramesEventArgs(nFrameCount);
                    OnSkipXFrames(this, e);
                    double fNewTime = e.NewTimeStamp;
                    UpdatePositionControl(true, fNewTime, bNotifyListeners, true);
                }
                return;
            }
            MovieStudio.TimelinePanel.Events.SkipXFramesEventArgs kevent = new MovieStudio.TimelinePanel.Events.SkipXFramesEventArgs(nFrameCount);
            OnSkipXFrames(this, kevent);
            // The returned time is in source units, so the item's start offset is subtracted to
            // get panel time. The value is stored without clamping to the neighbouring boundaries.
            double fRealTime = kevent.NewTimeStamp - SourceVideoStartTime;
            updateOverlays(m_nSelectedCtrl, TimelineUtils.TimeToScreenPos(fRealTime, Scale));
            if (m_bCanFireUpdate && !m_bMouseDown)
                if (OnCuttingsChanged != null) OnCuttingsChanged(this, null);
            if (OnSelectedControlChanged != null)
                OnSelectedControlChanged(this, new MovieStudio.TimelinePanel.Events.SelectedCutControlChangedEventArgs(m_nSelectedCtrl, fRealTime));
        }

        /// <summary>
        /// Summary for display: the clip length, the total kept and removed time, and the length of
        /// the cut next to the selected marker.
        /// </summary>
        public struct TimesStruct
        {
            public double fOriginalMovieTime;
            public double fRemainingMovieTime;
            public double fTotalCuttingTime;
            public int nSelectedCut;
            public double fSelectedCutTime;
        };

        /// <summary>
        /// With a duration of 120 and [0, 30, 40, 100], the kept total is 30 + 60 = 90 and the
        /// removed total is 30. Without an item, or with a duration of 0, every field stays zero.
        /// </summary>
        public TimesStruct GetTimesStruct()
        {
            TimesStruct Times = new TimesStruct();
            Times.fOriginalMovieTime = m_MovieObject != null ? m_MovieObject.Data.Duration : 0;
            Times.fRemainingMovieTime = 0;
            Times.fSelectedCutTime = 0;
            Times.fTotalCuttingTime = 0;
            Times.nSelectedCut = 0;
            if (Times.fOriginalMovieTime > 0)
            {
                int i;
                for (i = 0; i < (m_aTimes.Count >> 1); i++)
                    Times.fRemainingMovieTime += m_aTimes[i * 2 + 1] - m_aTimes[i * 2];
                Times.fTotalCuttingTime = Times.fOriginalMovieTime - Times.fRemainingMovieTime;
                // nSelectedCut is 1-based. The first marker reports the leading cut, the last
                // marker the trailing cut, and an inner marker the cut it borders.
                if (m_nSelectedCtrl >= 0)
                {
                    Times.nSelectedCut = m_nSelectedCtrl + 1;
                    if (m_nSelectedCtrl == 0)
                        Times.fSelectedCutTime = m_aTimes[0];
                    else if (m_nSelectedCtrl == m_aCuttingControls.Count - 1)
                        Times.fSelectedCutTime = m_MovieObject.Data.Duration - m_aTimes[m_aTimes.Count - 1];
                    else
                    {
                        // Markers 1 and 2 both border the gap m_aTimes[1]..m_aTimes[2]. An even
                        // index is moved down to the odd end that starts that gap, so with [0, 30,
                        // 40, 100] either marker gives 10.
                        int nIndex = m_nSelectedCtrl % 2 != 0 ? m_nSelectedCtrl : m_nSelectedCtrl - 1;
                        Times.fSelectedCutTime = m_aTimes[nIndex + 1] - m_aTimes[nIndex];
                    }
                }
            }
            return Times;
        }

        /// <summary>
        /// Cuts out a span of up to CUT_DELTA starting at the visible cursor, ending at least 10
        /// units before the end of the kept span it lies in. Nothing is inserted if the cursor is
        /// closer than that to the span's end.
        /// </summary>
        public void AutoInsertNewCut()
        {
            if (m_PositionControl.Visibility == Visibility.Visible)
            {
                bool bFound = false;
                for (int i = 0; i < (m_aTimes.Count >> 1); i++)
                {
                    if (m_aTimes[i * 2] > m_fPositionControlPos)
                        break;
                    else if (m_aTimes[i * 2] < m_fPositionControlPos && m_aTimes[i * 2 + 1] > m_fPositionControlPos)
                    {
                        // For the span 0..100 with the cursor at 50, fEnd is min(290, 90) = 90,
                        // and inserting gives [0, 50, 90, 100].
                        double fEnd = Math.Min(m_fPositionControlPos + CUT_DELTA, m_aTimes[i * 2 + 1] - 10);
                        if (fEnd < m_fPositionControlPos)
                            fEnd = Math.Min(fEnd, m_aTimes[i * 2 + 1]);
                        if (fEnd >= m_fPositionControlPos)
                        {
                            bFound = true;
                            // Inserting the end first and then the start at the same index puts
                            // them in order. After this, the loop's next iteration meets the new
                            // start, which is greater than the cursor, and breaks.
                            m_aTimes.Insert(i * 2 + 1, fEnd);
                            m_aTimes.Insert(i * 2 + 1, m_fPositionControlPos);
                            CorrectControlOverlayCounts();
                            UpdateOverlays();
                            UpdatePositionControl(false, 0, true, false);
                        }
                    }
                }
                if (bFound && m_bCanFireUpdate && !m_bMouseDown )
                    if (OnCuttingsChanged != null) OnCuttingsChanged(this, null);
            }
        }

        /// <summary>
        /// Finds which cut overlay raised the delete and removes that cut. Overlays from the list
        /// are matched by reference.
        /// </summary>
        void cuttingoverlay_DeleteClick(object sender, EventArgs e)
        {
            for (int i = 0; i < m_aCutOverlays.Count; i++)
                if (m_aCutOverlays[i] == sender)
                {
                    RemoveCutAtIndex(i);
                    return;
                }
        }

        /// <summary>
        /// Index i follows the cut overlays: 0 is the leading cut and P, where P = Count/2, is the
        /// trailing cut. An index in between removes the cut between kept pairs i-1 and i by
        /// merging them.
        /// </summary>
        public void RemoveCutAtIndex(int i)
        {
            // Deleting the leading cut moves the first start back to 0.
            if (i == 0)
            {
                m_aTimes[0] = 0;
            }
            else if (i * 2 == m_aTimes.Count)
            {
                // Deleting the trailing cut moves the last end to the source duration.
                m_aTimes[m_aTimes.Count - 1] = m_fVideoSourceDuration;
            }
            else
            {
                // With [0, 30, 40, 100] and i = 1, entry 1 is removed twice, taking out 30 and
                // then 40, which leaves [0, 100].
                m_nSelectedCtrl = -1;
                m_aTimes.RemoveAt(i * 2 - 1);
                m_aTimes.RemoveAt(i * 2 - 1);
            }
            CorrectControlOverlayCounts();
            UpdateOverlays();
            UpdatePositionControl(false, 0, true, false);
            UpdateSelectedControl();
            if (m_bCanFireUpdate && !m_bMouseDown )
                if (OnCuttingsChanged != null)
                    OnCuttingsChanged(this, null);
        }

        /// <summary>
        /// Only inner markers can be removed this way. The first and last markers bound the leading
        /// and trailing cuts and are ignored.
        /// </summary>
        public void RemoveSelectedCut()
        {
            if (m_nSelectedCtrl > 0 && m_nSelectedCtrl < m_aCuttingControls.Count - 1)
            {
                // Selecting 1 or 2 in [0, 30, 40, 100] gives index 1. Removing it twice merges the
                // two kept spans into [0, 100].
                int nIndex = m_nSelectedCtrl % 2 != 0 ? m_nSelectedCtrl : m_nSelectedCtrl - 1;
                m_aTimes.RemoveAt(nIndex);
                m_aTimes.RemoveAt(nIndex);
                m_nSelectedCtrl = -1;
                CorrectControlOverlayCounts();
                UpdateOverlays();
                UpdatePositionControl(false, 0, true, false);
                UpdateSelectedControl();
                if (m_bCanFireUpdate && !m_bMouseDown )
                    if (OnCuttingsChanged != null)
                        OnCuttingsChanged(this, null);
            }
        }

        /// <summary>
        /// The cursor is placed without a seek or the computed span flags. Listeners then get fixed
        /// flags: visible, not in a cut, before the end.
        /// </summary>
        public void SetCursorPosition(double fPosition, bool bNotifyListeners)
        {
            UpdatePositionControl(true, fPosition, false, false);
            if (OnCursorPositionChanged != null)
                OnCursorPositionChanged(this, new MovieStudio.TimelinePanel.Events.CuttingPositionChangedEventArgs(fPosition, true, false, true, true));
        }

        /// <summary>
        /// Gives the selected marker's time when one is selected, else the visible cursor's time,
        /// else 0.
        /// </summary>
        public double GetCursorPosition()
        {
            if (m_nSelectedCtrl < 0)
            {
                if (m_PositionControl.Visibility == Visibility.Visible)
                    return m_fPositionControlPos;
                return 0;
            }
            return m_aTimes[m_nSelectedCtrl];
        }


        /// <summary>
        /// The setter goes through the dependency property, so onScaleChangedCallback handles
        /// anchoring and redrawing.
        /// </summary>
        public double Scale
        {
            get
            {
                return (double)(this.GetValue(ScaleProperty));
            }
            set
            {
                this.SetValue(ScaleProperty, value);
                // Bindings to the normalized zoom are told to read it again, since it is derived
                // from Scale.
                firePropertyChanged("Scale01");
            }
        }

        /// <summary>
        /// Animates Scale to the target over 200 ms with a cubic ease. Each frame passes through
        /// onScaleChangedCallback, so the anchor stays fixed throughout the zoom.
        /// </summary>
        public void SetScaleAnimation(double fTargetScale)
        {
            Storyboard pStoryboard = new Storyboard();
            DependencyProperty[] propertyChain = new DependencyProperty[]{
		        AdvCuttingTimelinePanel.ScaleProperty
	        };
            DoubleAnimationUsingKeyFrames pAnimationMass = new DoubleAnimationUsingKeyFrames();
            PropertyPath pPropertyPath = new PropertyPath("(0)", propertyChain);
            Storyboard.SetTargetProperty(pAnimationMass, pPropertyPath);
            EasingDoubleKeyFrame key1 = new EasingDoubleKeyFrame(fTargetScale, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200)));
            key1.EasingFunction = new CubicEase();
            pAnimationMass.KeyFrames.Add(key1);
            pAnimationMass.AutoReverse = false;
            pStoryboard.Children.Add(pAnimationMass);
            // Notifies again at the end so bindings see the final normalized zoom, not only the
            // value at the start.
            pStoryboard.Completed += (object s, EventArgs e) =>
            {
                firePropertyChanged("Scale01");
            };
            BeginStoryboard(pStoryboard);
            firePropertyChanged("Scale01");
        }

        /// <summary>
        /// Multiplies by 4/3, the exact inverse of ZoomMinus, so one step in and one step out
        /// return the same scale.
        /// </summary>
        public void ZoomPlus()
        {
            Scale *= 1.0 / 0.75;
        }

        /// <summary>
        /// Moves the cursor or the selected marker first, then scrolls so fNewScrollviewPos is at
        /// the left edge. UpdateLayout lets the ruler use the clamped offset.
        /// </summary>
        public void MoveToPositions(double fNewScrollviewPos, double fNewCursorPosition)
        {
            GotoTime(fNewCursorPosition);
            double scrollviewPos = TimelineUtils.TimeToScreenPos(fNewScrollviewPos, Scale);
            innerScrollViewer.ScrollToHorizontalOffset(scrollviewPos);
            innerScrollViewer.UpdateLayout();
            innerTimePanel.SetOffset(innerScrollViewer.HorizontalOffset);
        }

        /// <summary>
        /// Fits the track width times fFactor into the panel. A width of 1000, a duration of 500
        /// and a factor of 0.9 give 1.8. Durations of 1 or less, or a panel not laid out yet, leave
        /// the scale unchanged.
        /// </summary>
        public void ZoomToFit(double fFactor)
        {
            double fDuration = m_ItemPanel.GetTotalDuration();
            if (fDuration > 1 && ActualWidth > 0)
            {
                Scale = ActualWidth / fDuration * fFactor;
                // Raising the maximum keeps the fitted scale at or below 1 on the normalized zoom
                // slider.
                if (m_fMaxScaleFactor < Scale)
                {
                    m_fMaxScaleFactor = Scale;
                    firePropertyChanged("Scale01");
                }
            }
            UpdateOverlays();
            HandleUpdateScale();
        }

        /// <summary>
        /// Reduces the scale by a quarter per step.
        /// </summary>
        public void ZoomMinus()
        {
            Scale *= 0.75;
        }

        /// <summary>
        /// Maps 0..1 onto the scale quadratically, so 0.5 gives the minimum plus a quarter of
        /// m_fMaxScaleFactor and fine control sits at the low end.
        /// </summary>
        public void SetZoomScale(double fFactor)
        {
            Scale = GlobalDefines.MinPanelScaleValue + m_fMaxScaleFactor * fFactor * fFactor;
        }

        /// <summary>
        /// Inverse of SetZoomScale. A NaN or infinite scale reads as the minimum, and scales below
        /// the minimum read as 0.
        /// </summary>
        public double GetZoomScale()
        {
            double fScale = Scale;
            if (double.IsNaN(fScale) || double.IsInfinity(fScale))
                fScale = GlobalDefines.MinPanelScaleValue;
            double fRet = Math.Sqrt((Math.Max(0, fScale - GlobalDefines.MinPanelScaleValue) / m_fMaxScaleFactor));
            return fRet;
        }

        /// <summary>
        /// Normalized zoom for slider bindings. Setting it also focuses the panel so the wheel and
        /// keys act on it afterwards.
        /// </summary>
        public double Scale01
        {
            get { return GetZoomScale(); }
            set
            {
                SetZoomScale(value);
                this.Focus();
            }
        }
    }
}
