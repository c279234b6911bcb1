/*
 * A WPF user control for editing cut points on one video item laid out on a scrollable, zoomable
 * timeline. m_aTimes holds the marker times and is read in pairs: each (even, odd) pair is a kept
 * segment, and the gaps before, between and after the pairs are the parts that get cut. One
 * draggable MouseControl is created per time, along with overlays for kept segments and for gaps;
 * CorrectControlOverlayCounts must run before UpdateOverlays so the overlay lists match the pairs.
 * Mouse hover, press, drag and release select markers and move them, clamped to their neighbours,
 * while player seeks are debounced through a 200 ms timer that raises OnSkipToTime. Changes to
 * Scale run a callback that rescales the child panels and keeps a chosen time at the same spot on
 * screen.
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
using Peru;
using MovieStudio.Interfaces;
using MovieStudio.TimelinePanel.InnerItems;
using MovieStudio.Interop.ItemData;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using System.Windows.Threading;
using System.Xml.Linq;
using Common.Logging;
using MovieStudio.TimelinePanel.Events;
using MovieStudio.Classes;

namespace MovieStudio.TimelinePanel
{
	/// <summary>
	/// Interaktionslogik für AdvCuttingTimelinePanel.xaml
	/// </summary>
	public partial class AdvCuttingTimelinePanel : MovieStudio.Controls.NotifyPropertyChangedUserControl, ICuttingDataProvider, ITimeConverter
	{
		#region Logger
		private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
		#endregion
		#region ScaleDependencyProperty
		/// <summary>
		/// Horizontal pixels per unit of timeline time: TimeToScreenPos multiplies a time by this
		/// value, and ScreenPosToTime divides by it.
		/// </summary>
		public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(AdvCuttingTimelinePanel), new PropertyMetadata(1.0 /*default*/, new PropertyChangedCallback(onScaleChangedCallback)));

        /// <summary>
        /// Runs after the dependency property has stored the new value, so reading Scale inside
        /// this call returns fNewValue.
        /// </summary>
        public static void onScaleChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			AdvCuttingTimelinePanel p = (AdvCuttingTimelinePanel)d;
			double fOldValue = (double)e.OldValue;
			double fNewValue = (double)e.NewValue;

			// Mapping NaN and infinity to zero lets the positive test below reject them. For a
			// zero or negative value, the child panels and the scroll position keep the old scale
			// even though the property holds the new one.
			if (double.IsNaN(fNewValue) || double.IsInfinity(fNewValue))
				fNewValue = 0.0;

			if (fNewValue > 0)
			{
				// The zoom anchor has to be computed at the old scale before the panels rescale,
				// and then scrolled back into place at the new scale.
				p.PushCursorPosition(fOldValue);
				p.HandleUpdateScale(fNewValue);
				p.PopCursorPosition(fNewValue);
			}
		}
		#endregion

		//Actual Cuttings.
		private List<CuttingOverlayLeft> m_aCutOverlays = new List<CuttingOverlayLeft>();
		/// <summary>
		/// Kept-segment overlays, one per pair in m_aTimes. The CuttingOverlayLeft list above holds
		/// one gap overlay more than this: the leading gap, then one after each pair.
		/// </summary>
		private List<CuttingOverlayRight> m_aMovieOverlays = new List<CuttingOverlayRight>();
		/// <summary>
		/// Length added to the cursor time for a new cut in AutoInsertNewCut, in the same units as
		/// m_aTimes.
		/// </summary>
		const int CUT_DELTA = 240;
		/// <summary>
		/// Marker controls, index-aligned with m_aTimes. They are created in pairs of left-type and
		/// right-type controls.
		/// </summary>
		private List<MouseControl> m_aCuttingControls = new List<MouseControl>();
		/// <summary>
		/// Marker times in timeline units, read as pairs (start, end) of kept segments. Many
		/// methods index [0], [1] and [Count - 1] directly, so most paths expect at least two
		/// entries once an item is set.
		/// </summary>
		private List<double> m_aTimes = new List<double>();

		//Baseitem geladen und Item gesetzt.
		private InnerItemPanelSimple m_ItemPanel;
		/// <summary>
		/// A clone of the item passed to SetItem. Its Data.Duration bounds the last marker and the
		/// trailing gap.
		/// </summary>
		private TimelineBaseItem m_MovieObject;

		//Position-Markierung
		private MouseControl m_PositionControl;
		/// <summary>
		/// Time, not screen position, of the position marker. Screen placement is recomputed from
		/// it with Scale and the scroll offset.
		/// </summary>
		private double m_fPositionControlPos = 0.0;

		//Zum Verschieben der Cuttings.
		private int m_nMovingControl;
		/// <summary>
		/// m_nMovingControl is the marker index being dragged and m_nSelectedCtrl the flashing
		/// selected marker; -1 means none. A selected index also indexes m_aTimes.
		/// </summary>
		private int m_nSelectedCtrl;
		/// <summary>
		/// Set by the hover hit test in PreviewMouseMove and taken over as the selection on the
		/// next mouse press.
		/// </summary>
		private int m_nControlAtMousePos;
		/// <summary>
		/// Viewport x of the press, compared with later moves to detect when the drag threshold is
		/// crossed.
		/// </summary>
		private double m_XScreenStartPosition;
		/// <summary>
		/// Becomes true only after the mouse travels further than the system drag distance, so a
		/// plain click is not treated as a move.
		/// </summary>
		private bool m_bIsMoving;

		/// <summary>
		/// Debounce timer: each HandleSkipToTime restarts it, so only the last target set within
		/// 200 ms reaches OnSkipToTime.
		/// </summary>
		private DispatcherTimer m_dragSkipToTimeTimer = new System.Windows.Threading.DispatcherTimer();
		private double m_fDragSkipToTimeTarget = 0.0;

		public enum CuttingMode
		{
			md_Advertising = 0,
			md_StartEnd = 1,
			md_Splitting = 2,
			md_MultipleCuts = 3,
		}
		/// <summary>
		/// Chooses marker semantics. In splitting mode there is exactly one marker and no overlays,
		/// and the position marker stands in for it.
		/// </summary>
		private CuttingMode m_Mode;

		//MouseWheelEvent
		private double m_fWorldCenterOfZoom;
		/// <summary>
		/// m_fWorldCenterOfZoom is the timeline time to keep fixed while zooming, and
		/// m_fScreenPosOfZoom is the viewport x where it stays.
		/// </summary>
		private double m_fScreenPosOfZoom;
		/// <summary>
		/// Captured on each wheel event and read by Push/PopCursorPosition. When true, zooming
		/// anchors on the position marker or the viewport centre instead of the mouse.
		/// </summary>
		private bool m_bCtrlPressedOnMouseWheel;

		private double m_fVideoSourceDuration = 0.0;
		/// <summary>
		/// Player end time. In the three modes that go through the item panel, it is the source
		/// start of the first item plus the second marker time, which needs at least two entries in
		/// m_aTimes.
		/// </summary>
		public double VideoEndTimeForPlayer
		{
			get
			{
				if (m_aTimes.Count == 0)
					return 0.0;

				// The splitting branch and the start/end branch compute the same value: source
				// offset plus m_aTimes[1].
				if (m_Mode == CuttingMode.md_Splitting)
				{
					List<ItemData> lst = m_ItemPanel.GetAllItems();
					if (lst.Count == 0)
						return 0.0;
					VideoItemData vid = lst[0] as VideoItemData;
					if (vid == null)
						return 0.0;
					return vid.VideoStartTime + m_aTimes[1];
				}
				else if ((m_Mode == CuttingMode.md_StartEnd) || (m_Mode == CuttingMode.md_MultipleCuts))
				{
					List<ItemData> lst = m_ItemPanel.GetAllItems();
					if (lst.Count == 0)
						return 0.0;
					VideoItemData vid = lst[0] as VideoItemData;
					if (vid == null)
						return 0.0;
					return vid.VideoStartTime + m_aTimes[1];
				}
				else
				{
					// In advertising mode the marker times are returned as they are, without the
					// source offset.
					return m_aTimes[m_aTimes.Count - 1];
				}
			}
		}
		/// <summary>
		/// The first item's VideoStartTime, used to convert source timestamps to panel time. It is
		/// 0 when there is no item or the item is not video.
		/// </summary>
		public double SourceVideoStartTime
		{
			get
			{
				List<ItemData> lst = m_ItemPanel.GetAllItems();
				if (lst.Count == 0) 
					return 0.0;
				VideoItemData vid = lst[0] as VideoItemData;
				if (vid == null)
					return 0.0;
				return vid.VideoStartTime;
			}
		}
		/// <summary>
		/// Player start time. The source offset is added in the same modes as for
		/// VideoEndTimeForPlayer, and advertising mode returns m_aTimes[0] directly.
		/// </summary>
		public double VideoStartTimeForPlayer
		{
			get
			{
				if (m_aTimes.Count == 0)
					return 0.0;

				if (m_Mode == CuttingMode.md_Splitting)
				{
					List<ItemData> lst = m_ItemPanel.GetAllItems();
					if (lst.Count == 0)
						return 0.0;
					VideoItemData vid = lst[0] as VideoItemData;
					if (vid == null)
						return 0.0;
					return vid.VideoStartTime + m_aTimes[0];
				}
				else if ((m_Mode == CuttingMode.md_StartEnd) || (m_Mode == CuttingMode.md_MultipleCuts))
				{
					List<ItemData> lst = m_ItemPanel.GetAllItems();
					if (lst.Count == 0)
						return 0.0;
					VideoItemData vid = lst[0] as VideoItemData;
					if (vid == null)
						return 0.0;
					return vid.VideoStartTime + m_aTimes[0];
				}
				else
				{
					return m_aTimes[0];
				}
			}
		}
		/// <summary>
		/// The setter appends when the list is empty and overwrites the first entry otherwise. It
		/// does not refresh the markers or overlays.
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
				{
					m_aTimes.Add(value);
				}
				else
				{
					m_aTimes[0] = value;
				}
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
				if (m_aTimes.Count == 0) return 0.0;
				return m_aTimes[m_aTimes.Count - 1];
			}
			// With fewer than two entries the value is appended, so setting the start and then the
			// end on an empty list gives [start, end]. Otherwise the last entry is overwritten.
			set
			{
				if (m_aTimes.Count < 2)
				{
					m_aTimes.Add(value);
				}
				else
				{
					m_aTimes[m_aTimes.Count - 1] = value;
				}
			}
		}
		/// <summary>
		/// True between press and release. While it is set, most paths hold back OnCuttingsChanged,
		/// and release fires it once at the end of a drag.
		/// </summary>
		private bool m_bMouseDown = false;
		/// <summary>
		/// Cleared by BeginUpdate and set again by EndUpdate, so a batch of edits raises
		/// OnCuttingsChanged only once.
		/// </summary>
		private bool m_bCanFireUpdate = true;

		/// <summary>
		/// OnSkipXFrames expects a listener to fill SkipXFramesEventArgs.NewTimeStamp, which
		/// SkipXFrames then reads back.
		/// </summary>
		public event EventHandler<ZoomChangedEventArgs> OnZoomChanged;
		public event EventHandler<SkipToTimeEventArgs> OnSkipToTime;
		public event EventHandler<SkipXFramesEventArgs> OnSkipXFrames;
		public event EventHandler<CuttingPositionChangedEventArgs> OnCursorPositionChanged;
		public event EventHandler<CuttingEnabledChangedEventArgs> OnCuttingControlEnabledChanged;
		public event EventHandler<SelectedCutControlChangedEventArgs> OnSelectedControlChanged;
		public event EventHandler OnCuttingsChanged;

		/// <summary>
		/// A removed span: fStartTime is the end of one kept segment and fEndTime the start of the
		/// next.
		/// </summary>
		public struct Cutting
		{
			public double fStartTime;
			public double fEndTime;
		}

		/// <summary>
		/// fRemainingMovieTime is the sum of kept segments, and fTotalCuttingTime is the original
		/// duration minus that sum.
		/// </summary>
		public struct TimesStruct		
		{
			public double fOriginalMovieTime;
			public double fRemainingMovieTime;
			public double fTotalCuttingTime;
			public int nSelectedCut;
			public double fSelectedCutTime;
		}

        public AdvCuttingTimelinePanel()
		{
			// Starts the zoom range at the global maximum. ZoomToFit may raise it later so that
			// the fitted scale stays within the normalised 0..1 range.
			m_fMaxScaleFactor = GlobalDefines.MaxPanelScaleValue;
			m_Mode = CuttingMode.md_Advertising;
            //Initialisieren
			InitializeComponent();
			m_fVideoSourceDuration = 0;
			innerScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
			innerScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
			// Overlays and markers are placed with the scroll offset subtracted, so they must be
			// repositioned on every horizontal scroll.
			innerScrollViewer.ScrollChanged += new ScrollChangedEventHandler(innerScrollViewer_ScrollChanged);

			// The single item track the cut overlays cover. The time ruler sits above it, and the
			// overlays are offset by its height.
			m_ItemPanel = new InnerItemPanelSimple(this);
			m_ItemPanel.Background = (Brush)TryFindResource("TimelineTrackBackgroundBrush");
			m_ItemPanel.Height = GlobalDefines.timeline_height;
			
            //Loaded-Event für PostInitialisierung
			Loaded += new RoutedEventHandler(CuttingTimelinePanel_Loaded);
			PreviewMouseMove += new MouseEventHandler(CuttingTimelinePanel_PreviewMouseMove);
			PreviewMouseUp += new MouseButtonEventHandler(CuttingTimelinePanel_PreviewMouseUp);
			PreviewMouseDown += new MouseButtonEventHandler(CuttingTimelinePanel_PreviewMouseDown);
			MouseLeave += new MouseEventHandler(AdvCuttingTimelinePanel_MouseLeave);
			PreviewMouseWheel += new MouseWheelEventHandler(AdvCuttingTimelinePanel_MouseWheel);
			SizeChanged += new SizeChangedEventHandler(this_SizeChanged);
			
			//Item hinzufügen
			InnerStackPanel.Children.Add(m_ItemPanel);

			//Fortlaufende Zeit
			m_dragSkipToTimeTimer.Interval = TimeSpan.FromMilliseconds(200);
			// Interval is 200 ms; see HandleSkipToTime.
			m_dragSkipToTimeTimer.Tick += new EventHandler(m_dragSkipToTimeTimer_Tick);

			m_fWorldCenterOfZoom = 0.0;
			m_fScreenPosOfZoom = 0.0;
			m_bCtrlPressedOnMouseWheel = false;

			m_MovieObject = null;

			m_nMovingControl = -1;
			m_nSelectedCtrl = -1;
			m_nControlAtMousePos = -1;
			m_XScreenStartPosition = -1;
			m_bIsMoving = false;
			m_bCanFireUpdate = true;
		}

		//MouseWheel Event Handler
		private void AdvCuttingTimelinePanel_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
		{
			// Ctrl chooses the zoom anchor used by the Scale callback: without Ctrl the time under
			// the mouse stays put, with Ctrl the position marker or the viewport centre does.
			m_bCtrlPressedOnMouseWheel = ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control);
			// A stored setting can invert the wheel direction.
			int delta = (MainWindow.Instance.LoadInt(GlobalDefines.REG_REVERSE_MOUSEWHEEL, 0) != 0) ? -e.Delta : e.Delta;
			double fScale = GetZoomScale();
			// Each notch moves the normalised zoom by 0.04, clamped to 0..1. For example, 0.5
			// becomes 0.54 on the next notch up.
			if (delta > 0) fScale += 0.04; else fScale -= 0.04;
			if (fScale > 1) fScale = 1; if (fScale < 0) fScale = 0;
			SetZoomScale(fScale);
		}

		public void SetMode(CuttingMode Mode)
		{
			m_Mode = Mode;
		}

		/// <summary>
		/// One-shot: the timer stops after delivering the latest debounced target.
		/// </summary>
		private void m_dragSkipToTimeTimer_Tick(object sender, EventArgs e)
		{
			if (OnSkipToTime != null) OnSkipToTime(this, new SkipToTimeEventArgs(m_fDragSkipToTimeTarget));
			m_dragSkipToTimeTimer.Stop();
		}

		/// <summary>
		/// Hit test in panel coordinates: true when xScreenPos lies between the control's left edge
		/// and its right edge, both inclusive.
		/// </summary>
		private bool IsNear(MouseControl ctrl, double xScreenPos)
		{
			Point TopLeft = ctrl.TransformToAncestor(this).Transform(new Point(0, 0));
			return ((TopLeft.X) <= xScreenPos) && ((TopLeft.X + ctrl.ActualWidth) >= xScreenPos);
		}

		/// <summary>
		/// Also runs when the control is loaded again. The position marker is created and added to
		/// ChildContainer only the first time, but it is reset to hidden every time.
		/// </summary>
		private void CuttingTimelinePanel_Loaded(object sender, RoutedEventArgs e)
		{
			m_bMouseDown = false;
			//m_PositionControl !=null -> WPF-Designer
			bool bFirstTime = (m_PositionControl == null);
			if (m_PositionControl == null)
				m_PositionControl = new MouseControl(MouseControl.ControlType.ct_position);

			m_PositionControl.Visibility = Visibility.Collapsed;
			m_PositionControl.IsHitTestVisible = false;
			m_PositionControl.HorizontalAlignment = HorizontalAlignment.Left;
			m_PositionControl.VerticalAlignment = VerticalAlignment.Top;
			m_PositionControl.Height = 10;
			m_fPositionControlPos = 0.0;
			if (bFirstTime)
				ChildContainer.Children.Add(m_PositionControl);

			//Position im Überschnittsplayer kann zentriert werden.
			if (VideoStartTimeForPlayer >= 0.0 && Math.Abs(m_fVideoSourceDuration - m_ItemPanel.GetTotalDuration()) > 0.00001)
			{				
				// When the panel duration differs from the source duration, the view zooms to 90 %
				// and scrolls to 5 % of the total before the player start. For example, a total of
				// 1000 and a start of 300 scroll to 250.
				ZoomToFit(0.9);
				double fPos = Math.Max(0.0, VideoStartTimeForPlayer - m_ItemPanel.GetTotalDuration() * 0.05);
				MoveToPositions(fPos, VideoStartTimeForPlayer);
			}
			else
			{
				ZoomToFit(1.0);
			}

			// Listeners are told the scale even when ZoomToFit left it unchanged.
			if (OnZoomChanged != null) OnZoomChanged(this, new ZoomChangedEventArgs(Scale));
		}

		/// <summary>
		/// Selection is taken from the marker found by the last hover hit test, not from a new hit
		/// test at the press point.
		/// </summary>
		private void CuttingTimelinePanel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			m_bMouseDown = true;

			double dmx = e.GetPosition(m_ItemPanel).X;
			// The offset is subtracted the same way in the drag-threshold test in
			// PreviewMouseMove, so both values compare in the same frame.
			dmx -= innerScrollViewer.HorizontalOffset;
			m_nMovingControl = -1;
			// A press on empty space clears the selection (-1), which makes the release handler
			// place the position marker or, in splitting mode, the split.
			m_nSelectedCtrl = m_nControlAtMousePos;
			m_bIsMoving = false;

			UpdateSelectedControl();
			m_nMovingControl = m_nSelectedCtrl;
			if (m_nMovingControl >= 0)
				m_XScreenStartPosition = dmx;
		}

		/// <summary>
		/// Pair with EndUpdate, which always raises OnCuttingsChanged once and takes keyboard
		/// focus.
		/// </summary>
		public void BeginUpdate()
		{
			m_bCanFireUpdate = false;
		}

		public void EndUpdate()
		{
			m_bCanFireUpdate = true;
			if (OnCuttingsChanged != null)
				OnCuttingsChanged(this, null);
			Focus();
		}

		/// <summary>
		/// Inserts the pair just before the last time, so [0, 100] becomes [0, start, end, 100]:
		/// two kept segments with a gap between them. Overlays are not rebuilt here.
		/// </summary>
		public void AddCut(Cutting cutting)
		{
			log.Info("Adding cut from: " + cutting.fStartTime.ToString() + " to: " + cutting.fEndTime.ToString());
			// With an empty list nPos is 0, and the pair becomes the whole list.
			int nPos = Math.Max(0, m_aTimes.Count - 1);
			m_aTimes.Insert(nPos, cutting.fEndTime);
			m_aTimes.Insert(nPos, cutting.fStartTime);

			if (m_bCanFireUpdate && !m_bMouseDown)
			{
				if (OnCuttingsChanged != null)
					OnCuttingsChanged(this, null);
			}
		}

		/// <summary>
		/// Removes from the front until one time is left, so only the final end marker remains.
		/// </summary>
		public void ClearCuts()
		{
			while (m_aTimes.Count > 1)
			{
				m_aTimes.RemoveAt(0);
			}
			if (m_bCanFireUpdate && !m_bMouseDown)
			{
				if (OnCuttingsChanged != null)
					OnCuttingsChanged(this, null);
			}
		}

		/// <summary>
		/// Counts gaps between pairs: 4 times give (4 - 2) / 2 = 1 cut, and 2 times give 0.
		/// </summary>
		public int CuttingCounts
		{
			get { return Math.Max(0, (m_aTimes.Count - 2) / 2); }
		}

		/// <summary>
		/// Cut n spans m_aTimes[2n + 1]..m_aTimes[2n + 2]. For an index outside that range, a
		/// zeroed Cutting is returned.
		/// </summary>
		public Cutting GetCut(int nIndex)
		{
			if (m_aTimes.Count > nIndex * 2 + 2)
				return new Cutting()
				{
					fStartTime = m_aTimes[nIndex * 2 + 1],
					fEndTime = m_aTimes[nIndex * 2 + 2]
				};
			return new Cutting();
		}

		/// <summary>
		/// Returns a copy as an array, so changing it does not touch m_aTimes.
		/// </summary>
		public double[] GetAllCutTimes()
		{
			return m_aTimes.ToArray();
		}

		/// <summary>
		/// Replaces all times and clears the drag and selection state, because old indices may no
		/// longer exist.
		/// </summary>
		public void SetCutTimeList(double[] aTimes, bool bNotifyListeners = false)
		{
			m_nMovingControl = -1;
			m_nSelectedCtrl = -1;
			m_aTimes.Clear();
			m_aTimes.AddRange(aTimes);

			// With fewer than two times, InitOverlays discards the given list and rebuilds the
			// defaults from the current item.
			if (m_aTimes.Count < 2)
			{
				InitOverlays();
			}
			
			// The counts must be corrected before UpdateOverlays, which indexes the overlay lists
			// by pair.
			CorrectControlOverlayCounts();
			UpdateOverlays();

			if (m_bCanFireUpdate && bNotifyListeners && (OnCuttingsChanged != null))
				OnCuttingsChanged(this, null);

		}


		/// <summary>
		/// Takes a content x position, converts it to time, clamps it between the neighbouring
		/// markers and returns a content x again. For example, at Scale 2 with times
		/// [10,40,60,100], marker 1 dragged to x 140 gives time 70, clamped to 60, so x 120.
		/// </summary>
		private double GetBlockedTime(int nMovingControl, double fScreenXPos)
		{
			fScreenXPos = ScreenPosToTime(fScreenXPos, Scale, false);
			if (m_aTimes.Count == 0) return 0.0;
			if (nMovingControl < 1)
				return TimeToScreenPos(Math.Min(Math.Max(0.0, fScreenXPos), m_aTimes[1]), Scale, true);
			if (nMovingControl >= m_aTimes.Count - 1)
				return TimeToScreenPos(Math.Min(Math.Max(m_aTimes[m_aTimes.Count - 2], fScreenXPos), m_MovieObject.Data.Duration), Scale, true);
			else
				return TimeToScreenPos(Math.Min(Math.Max(m_aTimes[nMovingControl - 1], fScreenXPos), m_aTimes[nMovingControl + 1]), Scale, true);
		}

		/// <summary>
		/// The position marker hides on leave only in splitting mode.
		/// </summary>
		private void AdvCuttingTimelinePanel_MouseLeave(object sender, MouseEventArgs e)
		{
			if (m_Mode != CuttingMode.md_Advertising && m_Mode != CuttingMode.md_StartEnd && m_Mode != CuttingMode.md_MultipleCuts)
			{
				this.m_PositionControl.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Handles three states: dragging a marker, pressed without a marker, and hovering, where
		/// it hit-tests markers for the cursor shape.
		/// </summary>
		private void CuttingTimelinePanel_PreviewMouseMove(object sender, MouseEventArgs e)
		{			
			
			
			// The ruler follows the scroll offset on every move.
			innerTimePanel.SetOffset(innerScrollViewer.HorizontalOffset);
			
			if (m_nMovingControl >= 0)
			{
				if (e.LeftButton == MouseButtonState.Pressed)
				{
					double dmx = e.GetPosition(m_ItemPanel).X;

					//Pruefung, ob wir uns bewegen.				
					if (!m_bIsMoving && Math.Abs(dmx - innerScrollViewer.HorizontalOffset - m_XScreenStartPosition) > SystemParameters.MinimumHorizontalDragDistance)
					{
						// On the first real drag step, the position marker is hidden and its hide
						// event raised.
						UpdatePositionControl(false, 0.0, true, false);
						m_bIsMoving = true;
					}
					if (m_bIsMoving)
					{
						// This x is passed to GetBlockedTime as a content position without
						// subtracting the offset.
						dmx = GetBlockedTime(m_nMovingControl, dmx);
						ChangeCuttingCtrlPos(m_nMovingControl, dmx);
					}
					return;
				}
				else
				{
					// The button was released while a marker drag was active, so the drag is
					// finished here as though a release had arrived.
					HandleCutting_PreviewMouseUp(e);
				}
			}
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				// With the button held but no marker grabbed, the position marker is only
				// re-placed at its stored time; its time does not change.
				double dmx = m_fPositionControlPos;
				dmx *= Scale;
				dmx -= innerScrollViewer.HorizontalOffset;
				
				this.m_PositionControl.RenderTransform = new TranslateTransform(dmx - m_PositionControl.DesiredSize.Width / 2, 0);
				this.m_PositionControl.Visibility = dmx >= 0 ? Visibility.Visible : Visibility.Hidden;
				UpdateOverlays();
			}
			else
			{
				// The first marker whose bounds contain the mouse wins and is remembered for the
				// next press.
				m_nControlAtMousePos = -1;
				double dmx = e.GetPosition(m_ItemPanel).X;
				dmx -= innerScrollViewer.HorizontalOffset;
				for (int i = 0; i < m_aCuttingControls.Count; i++)
				{
					if (IsNear(m_aCuttingControls[i], dmx))
					{
						m_nControlAtMousePos = i;
						break;
					}
				}

				if (m_nControlAtMousePos >= 0)
				{
					Mouse.OverrideCursor = Cursors.ScrollWE;
				}
				else
				{
					Mouse.OverrideCursor = null;
				}


				// The position marker is re-placed so it follows scroll changes while hovering.
				dmx = m_fPositionControlPos;
				dmx *= Scale;
				dmx -= innerScrollViewer.HorizontalOffset;
				this.m_PositionControl.RenderTransform = new TranslateTransform(dmx - m_PositionControl.DesiredSize.Width / 2, 0); 
				this.m_PositionControl.Visibility = dmx >= 0 ? Visibility.Visible : Visibility.Hidden;
			}
		}



		/// <summary>
		/// Restarts the debounce: several calls within 200 ms end in one OnSkipToTime carrying the
		/// last time.
		/// </summary>
		private void HandleSkipToTime(double fTime)
		{
			m_dragSkipToTimeTimer.Stop();
			m_fDragSkipToTimeTarget = fTime;
			m_dragSkipToTimeTimer.Start();
		}

		private void CuttingTimelinePanel_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			HandleCutting_PreviewMouseUp(e);
		}

		/// <summary>
		/// Shared by the real release event and the synthetic release from PreviewMouseMove. The
		/// m_bMouseDown guard keeps a release from being handled twice.
		/// </summary>
		private void HandleCutting_PreviewMouseUp(MouseEventArgs e)
		{
			if (!m_bMouseDown) return;
			m_bMouseDown = false;

			// A click on a marker without a drag seeks the player to that marker's time and hides
			// the position marker.
			if (!m_bIsMoving && m_nSelectedCtrl >= 0 && m_nSelectedCtrl < m_aTimes.Count)
			{
				UpdatePositionControl(false, 0.0, true, false);
				HandleSkipToTime(m_aTimes[m_nSelectedCtrl]);
			}
			else if (m_bIsMoving && m_nMovingControl >= 0 && m_bCanFireUpdate)
			{
				if (OnCuttingsChanged != null)
					OnCuttingsChanged(this, null);
			}

			// The click hit no marker, so the clicked point becomes the new split or cursor
			// position.
			if (m_nSelectedCtrl < 0)
			{
				// The item-panel x is treated as a content position and divided by Scale.
				double fTime = ScreenPosToTime(e.GetPosition(m_ItemPanel).X, Scale, false);
				if (m_Mode == CuttingMode.md_Splitting)
				{
					m_nSelectedCtrl = 0;
					ChangeCuttingCtrlPos(0, TimeToScreenPos(fTime, Scale, true));
					UpdateSelectedControl();

					if (m_bCanFireUpdate)
					{
						if (OnCuttingsChanged != null)
							OnCuttingsChanged(this, null);
					}
				}
				else
				{
					// In the cutting modes the position marker is shown at the clicked time, which
					// also notifies listeners and seeks.
					UpdatePositionControl(true, fTime, true, false);
				}
			}
			m_bIsMoving = false;
			m_nMovingControl = -1;
		}

		/// <summary>
		/// Places the playhead marker at fTime, reports which cut actions are possible there, and
		/// optionally seeks and notifies listeners.
		/// </summary>
		private void UpdatePositionControl(bool bVisible, double fTime, bool bNotifyListeners, bool bNoSkipToTime)
		{
			//Bei Splitting verhält sich die Positionsmarkierung wie eine der Schnittmarkierungen
			if (m_Mode == CuttingMode.md_Splitting)
			{
				// In splitting mode this writes fTime into m_aTimes[0] whatever bVisible is. Hide
				// calls pass 0.0, so they move the split to the start.
				updateOverlays(0, TimeToScreenPos(fTime, Scale, true));

				if (m_bCanFireUpdate && !m_bMouseDown)
				{
					if (OnCuttingsChanged != null)
						OnCuttingsChanged(this, null);
				}
				return;
			}

			// Hiding reports time 0 with visible false. Its height, position and stored time are
			// left unchanged.
			if (!bVisible)
			{
				m_PositionControl.Visibility = Visibility.Collapsed;
				if (OnCursorPositionChanged != null)
					OnCursorPositionChanged(this, new CuttingPositionChangedEventArgs(0.0, bVisible, false, false, true));
				return;
			}

			m_PositionControl.Height = GetCursorHeight();
			m_PositionControl.Visibility = Visibility.Visible;
			// Centres the marker on its time in viewport coordinates.
			m_PositionControl.RenderTransform = new TranslateTransform(TimeToScreenPos(fTime, Scale, true) - innerScrollViewer.HorizontalOffset - m_PositionControl.DesiredSize.Width / 2, 0);
			m_fPositionControlPos = fTime;
			
			//Cut enabled?
			if (m_Mode == CuttingMode.md_MultipleCuts || m_Mode == CuttingMode.md_Advertising || m_Mode == CuttingMode.md_StartEnd)
			{
				if (m_aTimes.Count >= 2)
				{
					int nFirst = 0;
					int nLast = m_aTimes.Count - 1;

					// End cut allowed before the last marker, start cut after the first, and
					// neither exactly on the outer marker (tolerance 1e-5). For example, with [10,
					// 100], time 10 gives end false and start false.
					bool bCanCutEnd = fTime < m_aTimes[nLast] && Math.Abs(fTime - m_aTimes[nFirst]) > 0.00001;
					bool bCanCutStart = fTime > m_aTimes[nFirst] && Math.Abs(fTime - m_aTimes[nLast]) > 0.00001;

					if (OnCuttingControlEnabledChanged != null)
						OnCuttingControlEnabledChanged(this, new CuttingEnabledChangedEventArgs(bCanCutEnd, bCanCutStart));
				}
				else
				{
					if (OnCuttingControlEnabledChanged != null)
						OnCuttingControlEnabledChanged(this, new CuttingEnabledChangedEventArgs(false, false));
				}
			}

			// Below this point the code only computes listener flags and seeks, so a caller can
			// update the marker silently.
			if (!bNotifyListeners) return;
			bool bCanStart = true;
			bool bInside = false;
			if (m_Mode == CuttingMode.md_Advertising)
			{
				// bInside tells whether fTime lies strictly inside a kept pair. With
				// [0,50,80,100], time 30 is inside pair 0, and time 60 stops at pair 1 (start 80 >
				// 60) with inside false.
				int nCount = m_aTimes.Count >> 1;
				for (int i = 0; i < nCount; i++)
				{
					if (i == (nCount - 1))
					{
						if (fTime >= m_aTimes[i * 2 + 1])
							bCanStart = false;
					}
					if (m_aTimes[i * 2] > fTime)
					{
						bInside = false;
						break;
					}
					if (m_aTimes[i * 2] < fTime && m_aTimes[i * 2 + 1] > fTime)
					{
						bInside = true;
						break;
					}
				}
			}
			else
			{
				// In the other modes a start is refused at or after the last marker. This indexes
				// Count - 1 and needs at least one time.
				if (fTime >= m_aTimes[m_aTimes.Count - 1])
					bCanStart = false;
			}

			// Callers that seek on their own pass bNoSkipToTime so the player is not asked twice.
			if (!bNoSkipToTime)
				HandleSkipToTime(fTime);
			if (OnCursorPositionChanged != null)
				OnCursorPositionChanged(this, new CuttingPositionChangedEventArgs(fTime,
				  bVisible, bInside, bCanStart, true));
		}

		/// <summary>
		/// Snaps the nearest marker on the chosen side to the position marker. In the other modes,
		/// or with fewer than two times, nothing happens.
		/// </summary>
		public void MoveCutToCursor(bool bStartCut)
		{
			if ((m_Mode != CuttingMode.md_Advertising && m_Mode != CuttingMode.md_StartEnd && m_Mode != CuttingMode.md_MultipleCuts) || m_aTimes.Count < 2)
				return;
			int nCtrlNr = -1;
			// Counts times strictly before the cursor, minus one, giving the last marker before
			// it. With [10,40,60,100] and cursor 50: count 2, so index 1.
			for (int i = 0; i < m_aTimes.Count; i++)
			{
				if (m_aTimes[i] < m_fPositionControlPos)
					nCtrlNr++;
			}
			// An end cut uses the next marker: index 2 (60) in the example, while a start cut
			// moves index 1 (40). Both end up at 50.
			if (bStartCut == false) nCtrlNr++;
			nCtrlNr = Math.Max(0, nCtrlNr);
			nCtrlNr = Math.Min(m_aTimes.Count - 1, nCtrlNr);
			ChangeCuttingCtrlPos(nCtrlNr, TimeToScreenPos(m_fPositionControlPos, Scale, true));
			if (OnCuttingsChanged != null) OnCuttingsChanged(this, null);
			SetCursorPosition(m_fPositionControlPos, true);
		}

		private void ChangeCuttingCtrlPos(int nCtrlNumb, double fScreenXPos)
		{
			updateOverlays(nCtrlNumb, fScreenXPos);
			HandleSkipToTime(ScreenPosToTime(fScreenXPos, Scale, false));
		}

		//unschöner Bugfix
		private void updateOverlays(int nCtrlNumb, double fScreenXPos)
		{
			// The time is written back from an absolute screen x, so callers first convert times
			// with TimeToScreenPos(..., true). The round trip is x / Scale.
			m_aTimes[nCtrlNumb] = ScreenPosToTime(fScreenXPos, Scale, false);
			UpdateOverlays();
		}

		/// <summary>
		/// A vertical-only scroll does not move anything laid out in time.
		/// </summary>
		private void innerScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{		
			if (Math.Abs(e.HorizontalChange) > 0)
			{
				UpdateOverlays();
			}
		}

		/// <summary>
		/// Marker heights depend on the track and ruler heights. Before an item is set there is
		/// nothing to resize.
		/// </summary>
		private void this_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (m_MovieObject != null)
			{
				for (int i = 0; i < m_aCuttingControls.Count; i++)
				{
					m_aCuttingControls[i].Height = GetCursorHeight();
				}
				if (m_PositionControl != null)
				{
					m_PositionControl.Height = GetCursorHeight();
				}
			}
		}

		/// <summary>
		/// Clears the selection and resets the times through InitOverlays, which still uses
		/// m_MovieObject if one was set.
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
		/// The item is cloned, and the clone is what the panel shows and measures; the panel never
		/// uses the caller's object directly.
		/// </summary>
		public void SetItem(TimelineBaseItem item, double fTimeToSkip)
		{
			if (item == null) return;

			m_MovieObject = item.Clone() as TimelineBaseItem;

			if (m_MovieObject == null) return;

			m_MovieObject.AllowDrop = false;

			m_ItemPanel.RemoveAllItems(true);
			// The panel always holds exactly this one item, which GetAllItems()[0] in the player
			// time properties relies on.
			m_ItemPanel.InsertItem(m_MovieObject, m_ItemPanel.GetItemCount(), GapCreationMode.GapCreationMode_MakeNoGap, true, true);

			m_nMovingControl = -1;
			m_nSelectedCtrl = -1;

			InitOverlays();
			UpdateOverlays();
			HandleSkipToTime(fTimeToSkip);
		}

		#region Scaling
		private void HandleUpdateScale()
		{
			HandleUpdateScale(Scale);
		}

		/// <summary>
		/// Pushes the scale to the ruler and the item track and reports it. Overlay positions are
		/// updated separately.
		/// </summary>
		private void HandleUpdateScale(double fScale)
		{
			innerTimePanel.setScale(fScale);
			m_ItemPanel.setScale(fScale);
			if (OnZoomChanged != null) OnZoomChanged(this, new ZoomChangedEventArgs(fScale));
		}

		/// <summary>
		/// Mouse anchor: time = (HorizontalOffset + mouse x) / old scale. For example, offset 100,
		/// mouse 50 and scale 2 give 75.
		/// </summary>
		private void PushCursorPosition(double fScale)
		{
			if (m_bCtrlPressedOnMouseWheel == false)
			{
				Point screenPos = Mouse.GetPosition(innerScrollViewer);
				m_fScreenPosOfZoom = screenPos.X;
				Rect visibleRect = new Rect(innerScrollViewer.HorizontalOffset, innerScrollViewer.VerticalOffset, innerScrollViewer.ViewportWidth, innerScrollViewer.ViewportHeight);
				m_fWorldCenterOfZoom = ScreenPosToTime(visibleRect.X + m_fScreenPosOfZoom, fScale, false);
			}
			else
			{
				// With Ctrl, the position marker is the anchor if it lies inside the visible
				// range, and the viewport centre otherwise.
				double fMarker = m_fPositionControlPos * fScale;
				if (fMarker > 0 && innerScrollViewer.HorizontalOffset < fMarker && innerScrollViewer.ViewportWidth + innerScrollViewer.HorizontalOffset > fMarker)
				{
					m_fWorldCenterOfZoom = m_fPositionControlPos;
				}
				else
				{
					double fCenter = innerScrollViewer.ViewportWidth / 2 + innerScrollViewer.HorizontalOffset;
					m_fWorldCenterOfZoom = ScreenPosToTime(fCenter, fScale, false);
				}
			}
		}

		/// <summary>
		/// Scrolls so the anchor time sits where Push recorded it. Continuing the example at new
		/// scale 4: 75 × 4 − 50 = 250.
		/// </summary>
		private void PopCursorPosition(double fScale)
		{
			if (m_bCtrlPressedOnMouseWheel == false)
			{
				Rect visibleRect = new Rect(innerScrollViewer.HorizontalOffset, innerScrollViewer.VerticalOffset, innerScrollViewer.ViewportWidth, innerScrollViewer.ViewportHeight);
				double fNewScrollPos = TimeToScreenPos(m_fWorldCenterOfZoom, fScale, true) - m_fScreenPosOfZoom;
				innerScrollViewer.ScrollToHorizontalOffset(fNewScrollPos);
			}
			else
			{
				//Nested Methods would be more elegant, but has probably with invalidation issues
				double fScreenCenterPos = TimeToScreenPos(m_fWorldCenterOfZoom, Scale, true);
				// With Ctrl, the anchor is centred in the viewport instead of kept under the
				// mouse.
				double fViewCenter = innerScrollViewer.ViewportWidth / 2;
				double fScrollTo = fScreenCenterPos - fViewCenter;
				innerScrollViewer.ScrollToHorizontalOffset(fScrollTo);
				// The layout is updated so HorizontalOffset reflects the clamped scroll before the
				// ruler and the position marker use it.
				innerScrollViewer.UpdateLayout();
				fScrollTo = innerScrollViewer.HorizontalOffset;
				innerTimePanel.SetOffset(fScrollTo);

				double fMarker = m_fPositionControlPos;
				fMarker *= fScale;
				fMarker -= fScrollTo;

				if (m_PositionControl != null)
				{
					m_PositionControl.RenderTransform = new TranslateTransform(fMarker - m_PositionControl.DesiredSize.Width / 2, 0);
					this.m_PositionControl.Visibility = fMarker >= 0 ? Visibility.Visible : Visibility.Hidden;
				}
			}
			UpdateOverlays();
		}
		#endregion

		/// <summary>
		/// Outside splitting mode this keeps pairs + 1 gap overlays, one overlay per pair and one
		/// marker per time. For example, 4 times give 3, 2 and 4 controls. Removal takes from the
		/// end so that surviving indices keep their meaning.
		/// </summary>
		public void CorrectControlOverlayCounts()
		{
			if (m_Mode == CuttingMode.md_Splitting)
			{
				correctControlOverlayCountsSplitting();
				return;
			}

			while (m_aCutOverlays.Count > (m_aTimes.Count >> 1) + 1)
			{
				ChildContainer.Children.Remove(m_aCutOverlays[m_aCutOverlays.Count - 1]);
				m_aCutOverlays.RemoveAt(m_aCutOverlays.Count - 1);
			}
			while (m_aCutOverlays.Count < (m_aTimes.Count >> 1) + 1)
			{
				CuttingOverlayLeft o = new CuttingOverlayLeft();
				// Only gap overlays have a delete action, which maps back to RemoveCutAtIndex by
				// list position.
				o.DeleteClick += cuttingoverlay_DeleteClick;
				o.HorizontalAlignment = HorizontalAlignment.Left;
				o.VerticalAlignment = VerticalAlignment.Top;
				m_aCutOverlays.Add(o);
				ChildContainer.Children.Add(o);
			}

			while (m_aMovieOverlays.Count > m_aTimes.Count >> 1)
			{
				ChildContainer.Children.Remove(m_aMovieOverlays[m_aMovieOverlays.Count - 1]);
				m_aMovieOverlays.RemoveAt(m_aMovieOverlays.Count - 1);
			}
			while (m_aMovieOverlays.Count < m_aTimes.Count >> 1)
			{
				CuttingOverlayRight o = new CuttingOverlayRight();
				o.HorizontalAlignment = HorizontalAlignment.Left;
				o.VerticalAlignment = VerticalAlignment.Top;
				m_aMovieOverlays.Add(o);
				ChildContainer.Children.Add(o);
			}

			while (m_aCuttingControls.Count > m_aTimes.Count)
			{
				ChildContainer.Children.Remove(m_aCuttingControls[m_aCuttingControls.Count - 1]);
				m_aCuttingControls.RemoveAt(m_aCuttingControls.Count - 1);
			}
			// Markers are added two at a time, left type then right type, so even indices are left
			// markers and odd indices right markers.
			while (m_aCuttingControls.Count < m_aTimes.Count)
			{
				MouseControl m = new MouseControl(MouseControl.ControlType.ct_cuttingleft);
				m.HorizontalAlignment = HorizontalAlignment.Left;
				m.VerticalAlignment = VerticalAlignment.Top;
				m_aCuttingControls.Add(m);
				ChildContainer.Children.Add(m);

				m = new MouseControl(MouseControl.ControlType.ct_cuttingright);
				m.HorizontalAlignment = HorizontalAlignment.Left;
				m.VerticalAlignment = VerticalAlignment.Top;
				m_aCuttingControls.Add(m);
				ChildContainer.Children.Add(m);
			}
		}

		/// <summary>
		/// Splitting mode uses a single marker for m_aTimes[0] and no overlays.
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
				ChildContainer.Children.Remove(m_aCuttingControls[m_aCuttingControls.Count - 1]);
				m_aCuttingControls.RemoveAt(m_aCuttingControls.Count - 1);
			}
			while (m_aCuttingControls.Count < 1)
			{
				MouseControl m = new MouseControl(MouseControl.ControlType.ct_cuttingleft);
				m.HorizontalAlignment = HorizontalAlignment.Left;
				m.VerticalAlignment = VerticalAlignment.Top;
				m_aCuttingControls.Add(m);
				ChildContainer.Children.Add(m);
			}
		}

		/// <summary>
		/// Resets the times to [0, duration] for the current item, or leaves them empty without
		/// one, and then rebuilds the controls to match.
		/// </summary>
		private void InitOverlays()
		{
			m_aTimes.Clear();
			
			if (m_MovieObject != null)
			{
				m_aTimes.Add(0);
				m_aTimes.Add(m_MovieObject.Data.Duration);
			}

			CorrectControlOverlayCounts();

			// In start/end and multiple-cuts modes, the item's own trim becomes the two markers,
			// and the item is expanded to show its whole source.
			if ((m_Mode == CuttingMode.md_StartEnd || m_Mode == CuttingMode.md_MultipleCuts) && m_aTimes.Count > 1)
			{
				double fStart = 0;
				double fEnd = 0;

				//check if we have a valid sourceVideoItem
				if (m_MovieObject != null && m_MovieObject.Data != null)
				{
					VideoItemData src = m_MovieObject.Data as VideoItemData;
					if (src != null)
					{
						fStart = src.VideoStartTime;
						fEnd = src.VideoEndTime;
	
						// The panel item data is reset to start at 0 with the full source
						// duration, so markers are measured from the source start.
						src.StartTime = 0;
						src.VideoStartTime = 0;
						src.Duration = src.VideoSourceDuration;
						m_fVideoSourceDuration = src.VideoSourceDuration;

						//Bugfix for zero cuttings
						if (Math.Abs(fStart) < 0.01 && Math.Abs(fEnd - src.VideoSourceDuration) < 0.01)
						{
							// When the trim already covers the whole source, the markers are
							// placed at 10 % and 90 % instead. For example, a source of 100 gives
							// fIncr 10, so 10 and 10 + 100 − 20 = 90.
							double fIncr = src.VideoSourceDuration / 10;
							fStart = fIncr;
							fEnd = fStart + src.VideoSourceDuration - fIncr - fIncr;
						}
					}				
				}
				m_aTimes[0] = fStart;
				m_aTimes[1] = fEnd;
			}

			if (m_bCanFireUpdate && !m_bMouseDown)
			{
				if (OnCuttingsChanged != null)
					OnCuttingsChanged(this, null);
			}
		}

		/// <summary>
		/// Centres a marker on fTime in viewport coordinates and hides it when it falls left of 0
		/// or beyond the panel width.
		/// </summary>
		private void UpdateControlPosition(UserControl ctrl, double fTime)
		{
			double left = TimeToScreenPos(fTime, Scale, true) - innerScrollViewer.HorizontalOffset;

			ctrl.RenderTransform = new TranslateTransform(left - ctrl.DesiredSize.Width / 2, 0);
			ctrl.Visibility = left >= 0 && left <= this.ActualWidth ? Visibility.Visible : Visibility.Hidden;
		}

		/// <summary>
		/// Sets the overlay to start at fTime1 with width (fTime2 − fTime1) × Scale, negative spans
		/// counting as 0, and returns true only when margin or width moved by more than 1e-4.
		/// </summary>
		private bool UpdateOverlayPosition(UserControl ctrl, double fTime1, double fTime2, double fYOffset, bool bDebugOut)
		{
			double l = TimeToScreenPos(fTime1, Scale, true) - innerScrollViewer.HorizontalOffset;
			double w = TimeToScreenPos(Math.Max(0, fTime2 - fTime1), Scale, true);

			bool bChanged =
				!utils.IsDoubleEqual(ctrl.Margin.Left, l, 0.0001) ||
				!utils.IsDoubleEqual(w, ctrl.Width, 0.0001);
			if (bChanged)
			{
				ctrl.Margin = new Thickness(l, fYOffset, 0, 0);
				ctrl.Width = w;
			}

			return bChanged;
		}

		/// <summary>
		/// Markers span both the time ruler and the track, while overlays cover only the track
		/// below the ruler.
		/// </summary>
		private double GetCursorHeight()
		{
			return m_ItemPanel.Height + innerTimePanel.Height;
		}

		private double GetOverlayHeight()
		{
			return m_ItemPanel.Height;
		}

		private double GetOverlayY()
		{
			return innerTimePanel.Height;
		}

		/// <summary>
		/// Repositions every marker and overlay from m_aTimes. The overlay counts must already
		/// match the pairs (CorrectControlOverlayCounts).
		/// </summary>
		public void UpdateOverlays()
		{
			double fHeight = GetOverlayHeight();
			double fY = GetOverlayY();
			// Marker i sits at m_aTimes[i], so this loop expects at least as many times as
			// markers.
			for (int i = 0; i < m_aCuttingControls.Count; i++)
			{
				m_aCuttingControls[i].Height = GetCursorHeight();
				UpdateControlPosition(m_aCuttingControls[i], m_aTimes[i]);
			}

			// Without an item m_aTimes is empty, and the first overlay is left where it is.
			if (m_aCutOverlays.Count > 0 && m_aTimes.Count > 0)
			{
				m_aCutOverlays[0].Margin = new Thickness(0, fY, 0, 0);
				m_aCutOverlays[0].Height = fHeight;
				m_aCutOverlays[0].SetTimestamp(m_aTimes[0]);
				if (UpdateOverlayPosition(m_aCutOverlays[0], 0, m_aTimes[0], fY, true))
				{
					m_aCutOverlays[0].StartCuttingStoryboard();
				}
			}

			double fDur = 0;
			// With [10,40,60,100] and duration 120: gap 0–10 (10), kept 10–40 (30), gap 40–60
			// (20), kept 60–100 (40), trailing gap 100–120 (20).
			for (int i = 0; i < m_aMovieOverlays.Count; i++)
			{
				m_aMovieOverlays[i].Margin = new Thickness(0, fY, 0, 0);
				m_aMovieOverlays[i].Height = fHeight;

				m_aCutOverlays[i + 1].Margin = new Thickness(0, fY, 0, 0);
				m_aCutOverlays[i + 1].Height = fHeight;

				UpdateOverlayPosition(m_aMovieOverlays[i], m_aTimes[i * 2], m_aTimes[i * 2 + 1], fY, false);

				m_aMovieOverlays[i].SetTimestamp(m_aTimes[i * 2 + 1] - m_aTimes[i * 2]);

				// A gap runs to the next pair's start, and the last gap runs to the movie
				// duration.
				if (i < m_aMovieOverlays.Count - 1)
				{
					fDur = m_aTimes[i * 2 + 2];
				}
				else
				{
					fDur = m_MovieObject.Data.Duration;
				}
				m_aCutOverlays[i + 1].SetTimestamp(fDur - m_aTimes[i * 2 + 1]);

				if (UpdateOverlayPosition(m_aCutOverlays[i + 1], m_aTimes[i * 2 + 1], fDur, fY, false))
				{
					// The gap animation starts only when the overlay actually moved or resized.
					m_aCutOverlays[i + 1].StartCuttingStoryboard();
				}
			}
		}

		/// <summary>
		/// Exactly one marker flashes, or none when the selection is -1.
		/// </summary>
		private void UpdateSelectedControl()
		{
			for (int i = 0; i < m_aCuttingControls.Count; i++)
				m_aCuttingControls[i].EnableFlash(i == m_nSelectedCtrl);
		}

		#region extern Controls
		/// <summary>
		/// Wraps around. The marker index also indexes m_aTimes. Without markers nothing is
		/// selected.
		/// </summary>
		public void SelectPrevCursor()
		{
			if (m_aCuttingControls.Count == 0) return;
			m_nSelectedCtrl--;
			if (m_nSelectedCtrl < 0) m_nSelectedCtrl = m_aCuttingControls.Count - 1;
			UpdateSelectedControl();
			HandleSkipToTime(m_aTimes[m_nSelectedCtrl]);
		}

		/// <summary>
		/// Wraps around: with 4 markers, 3 goes to 0, and the player seeks to the newly selected
		/// time.
		/// </summary>
		public void SelectNextCursor()
		{
			if (m_aCuttingControls.Count == 0) return;
			m_nSelectedCtrl++;
			if (m_nSelectedCtrl >= m_aCuttingControls.Count) m_nSelectedCtrl = 0;
			UpdateSelectedControl();
			HandleSkipToTime(m_aTimes[m_nSelectedCtrl]);
		}

		/// <summary>
		/// Moves whatever is active to fPosition: the position marker if it is visible and no
		/// marker is selected, otherwise the selected marker, clamped between its neighbours.
		/// </summary>
		public void GotoTime(double fPosition)
		{
			//Positionsmarker
			if (m_nSelectedCtrl < 0 && m_PositionControl != null && m_PositionControl.Visibility == Visibility.Visible)
			{
				// This path shows the marker, notifies listeners and seeks through
				// UpdatePositionControl.
				UpdatePositionControl(true, fPosition, true, false);
				Focus();
				return;
			}

			//Die Bearbeitungsmarkierung genau auf Pos_0 oder Pos_1 positionieren
			if (m_Mode == CuttingMode.md_Splitting)
			{
				// In splitting mode the single marker is always the one moved.
				m_nSelectedCtrl = 0;
				UpdateSelectedControl();
			}
			else if (m_Mode == CuttingMode.md_StartEnd || m_Mode == CuttingMode.md_MultipleCuts || m_Mode == CuttingMode.md_Advertising )
			{
				if (m_nSelectedCtrl < 0 && m_aCuttingControls.Count > 0)
				{
					m_nSelectedCtrl = 0;
					UpdateSelectedControl();
				}
			}

			//Jetzt die Markierung bewegen
			if (m_nSelectedCtrl >= 0)
			{
				// Clamping uses the same neighbour rule as dragging, so a time past the next
				// marker stops at it.
				double fScreenXpos = GetBlockedTime(m_nSelectedCtrl, TimeToScreenPos(fPosition, Scale, true));
				ChangeCuttingCtrlPos(m_nSelectedCtrl, fScreenXpos);

				// A second seek to the same time only restarts the debounce, so the player still
				// gets one skip.
				HandleSkipToTime(ScreenPosToTime(fScreenXpos, Scale, false));
				if (m_bCanFireUpdate && !m_bMouseDown)
				{
					if (OnCuttingsChanged != null)
						OnCuttingsChanged(this, null);
				}
			}

			Focus();
		}

		/// <summary>
		/// Shifts by whole time units from the cursor or from the selected marker's time. Either
		/// way the result goes to UpdatePositionControl, which moves the position marker (in
		/// splitting mode, marker 0).
		/// </summary>
		public void SkipXSeconds(int nDeltaTime, bool bNotifyListeners)
		{
			if (m_nSelectedCtrl < 0)
			{
				if (m_PositionControl.Visibility == Visibility.Visible)
				{
					double newTime = GetCursorPosition() + nDeltaTime;

					HandleSkipToTime(newTime);
					UpdatePositionControl(true, newTime, bNotifyListeners, true);
				}
				return;
			}
			// m_aTimes[m_nSelectedCtrl] is read only as the starting time here; it is not written.
			double dTarget = m_aTimes[m_nSelectedCtrl] + nDeltaTime;
			HandleSkipToTime(dTarget);
			UpdatePositionControl(true, dTarget, bNotifyListeners, true);
		}

		/// <summary>
		/// A listener fills NewTimeStamp after stepping frames. Without a listener nothing happens.
		/// </summary>
		public void SkipXFrames(int nFrameCount, bool bNotifyListeners)
		{
			if (m_nSelectedCtrl < 0)
			{
				if (m_PositionControl.Visibility == Visibility.Visible && OnSkipXFrames != null)
				{
					SkipXFramesEventArgs e = new SkipXFramesEventArgs(nFrameCount);
					OnSkipXFrames(this, e);
					double newTime = e.NewTimeStamp;
					UpdatePositionControl(true, newTime, bNotifyListeners, true);
				}
				return;
			}
			SkipXFramesEventArgs e1 = new SkipXFramesEventArgs(nFrameCount);
			if (OnSkipXFrames != null)
			{
				OnSkipXFrames(this, e1);
				// For a selected marker the listener returns source time, so SourceVideoStartTime
				// is subtracted to get panel time before the marker is moved.
				double fTime = e1.NewTimeStamp - SourceVideoStartTime;
				updateOverlays(m_nSelectedCtrl, TimeToScreenPos(fTime, Scale, true));
				if (m_bCanFireUpdate && !m_bMouseDown)
				{
					if (OnCuttingsChanged != null) OnCuttingsChanged(this, null);
				}
				if (OnSelectedControlChanged != null)
					OnSelectedControlChanged(this, new SelectedCutControlChangedEventArgs(m_nSelectedCtrl, fTime));
			}
		}

		/// <summary>
		/// Totals for display. They stay zeroed without an item or when its duration is not
		/// positive.
		/// </summary>
		public TimesStruct GetTimesStruct()
		{
			TimesStruct ts = new TimesStruct();
			ts.fOriginalMovieTime = m_MovieObject != null ? m_MovieObject.Data.Duration : 0;
			ts.fRemainingMovieTime = 0.0;
			ts.fSelectedCutTime = 0.0;
			ts.fTotalCuttingTime = 0.0;
			ts.nSelectedCut = 0;

			if (ts.fOriginalMovieTime > 0.0)
			{
				// Sums the kept pairs. With [10,40,60,100] and duration 120: 70 remaining and 50
				// cut.
				for (int i = 0; i < m_aTimes.Count >> 1; i++)
				{
					ts.fRemainingMovieTime += m_aTimes[i * 2 + 1] - m_aTimes[i * 2];
				}
				ts.fTotalCuttingTime = ts.fOriginalMovieTime - ts.fRemainingMovieTime;
				
				if (m_nSelectedCtrl >= 0)
				{
					ts.nSelectedCut = m_nSelectedCtrl + 1;

					if (m_nSelectedCtrl == 0)
					{
						ts.fSelectedCutTime = m_aTimes[0];
					}
					else if (m_nSelectedCtrl == m_aCuttingControls.Count - 1)
					{
						ts.fSelectedCutTime = m_MovieObject.Data.Duration -
							m_aTimes[m_aTimes.Count - 1];
					}
					else
					{
						// An odd marker starts a gap and an even one ends it, so both map to the
						// odd index. Selecting 2 gives nCtrl 1 and 60 − 40 = 20.
						int nCtrl = m_nSelectedCtrl % 2 != 0 ? m_nSelectedCtrl : m_nSelectedCtrl - 1;
						ts.fSelectedCutTime = m_aTimes[nCtrl + 1] - m_aTimes[nCtrl];
					}
				}
			}
			return ts;
		}

		/// <summary>
		/// Splits the kept segment that strictly contains the visible cursor by inserting a gap
		/// from the cursor to cursor + CUT_DELTA, shortened to fit inside the segment.
		/// </summary>
		public void AutoInsertNewCut()
		{
			if (m_PositionControl.Visibility == Visibility.Visible)
			{
				bool bInserted = false;
				for (int i = 0; i < m_aTimes.Count >> 1; i++)
				{
					if (m_aTimes[i * 2] > m_fPositionControlPos)
					{
						break;
					}
					else if (m_aTimes[i * 2] < m_fPositionControlPos && m_aTimes[i * 2 + 1] > m_fPositionControlPos)
					{
						// If that passes the segment end, the gap ends 10, then 1, then 0.1 before
						// it. With segment [0,100] and cursor 50: 290 > 100, so 90, giving
						// [0,50,90,100].
						double fEnd = m_fPositionControlPos + (double)CUT_DELTA;
						if (fEnd > m_aTimes[i * 2 + 1])
						{
							fEnd = m_aTimes[i * 2 + 1] - 10.0;
							if (fEnd <= m_fPositionControlPos)
							{
								fEnd = m_aTimes[i * 2 + 1] - 1.0;
								if (fEnd <= m_fPositionControlPos)
								{
									fEnd = m_aTimes[i * 2 + 1] - 0.1;
								}
							}
						}
						fEnd = Math.Min(fEnd, m_aTimes[i * 2 + 1]);
						if (fEnd >= m_fPositionControlPos)
						{
							bInserted = true;
							// Inserting the end first and then the start at the same index leaves
							// them in order: start, end.
							m_aTimes.Insert(i * 2 + 1, fEnd);
							m_aTimes.Insert(i * 2 + 1, m_fPositionControlPos);
							CorrectControlOverlayCounts();
							UpdateOverlays();
							UpdatePositionControl(false, 0.0, true, false);						
						}
					}
				}
				if (bInserted && m_bCanFireUpdate && !m_bMouseDown)
				{
					if (OnCuttingsChanged != null)
						OnCuttingsChanged(this, null);
				}
			}
		}

		//vom CuttingOverlayLeft "Delete"-Click
		private void cuttingoverlay_DeleteClick(object sender, EventArgs e)
		{
			// Gap overlay index i is the cut number RemoveCutAtIndex expects: 0 is the leading
			// gap, Count − 1 the trailing one.
			for (int i = 0; i < m_aCutOverlays.Count; i++)
			{
				if (m_aCutOverlays[i] == sender)
				{
					RemoveCutAtIndex(i);
					break;
				}
			}
		}

		/// <summary>
		/// Removes gap i: the leading gap by moving the first marker to 0, the trailing gap by
		/// moving the last marker to the source duration, and any inner gap by deleting its two
		/// bounding times.
		/// </summary>
		public void RemoveCutAtIndex(int i)
		{
			if (i == 0)
			{
				m_aTimes[0] = 0;
			}
			else if (i * 2 == m_aTimes.Count)
			{
				// Gap i is the trailing one when i × 2 equals Count. For example, 4 times have the
				// trailing gap at i = 2.
				m_aTimes[m_aTimes.Count-1] = m_fVideoSourceDuration;
			}
			else
			{
				m_nSelectedCtrl = -1;
				// Both removals use the same index because the list shifts after the first.
				// [10,40,60,100] with i = 1 becomes [10,100], merging the two segments.
				m_aTimes.RemoveAt(i*2-1);
				m_aTimes.RemoveAt(i * 2 - 1);
			}

			
			CorrectControlOverlayCounts();
			UpdateOverlays();
			UpdatePositionControl(false, 0.0, true, false);
			UpdateSelectedControl();

			if (m_bCanFireUpdate && !m_bMouseDown)
			{
				if (OnCuttingsChanged != null)
					OnCuttingsChanged(this, null);
			}
		}

		/// <summary>
		/// Only inner markers qualify; the first and last markers bound the leading and trailing
		/// gaps and are not removed here.
		/// </summary>
		public void RemoveSelectedCut()
		{
			if (m_nSelectedCtrl > 0 && m_nSelectedCtrl < m_aCuttingControls.Count - 1)
			{
				// An odd index is the gap start itself, and for an even index the start is the one
				// before it. Both times of that gap are removed.
				int nStart = m_nSelectedCtrl % 2 != 0 ? m_nSelectedCtrl : m_nSelectedCtrl - 1;
				m_aTimes.RemoveAt(nStart);
				m_aTimes.RemoveAt(nStart);
				m_nSelectedCtrl = -1;
				CorrectControlOverlayCounts();
				UpdateOverlays();
				UpdatePositionControl(false, 0.0, true, false);
				UpdateSelectedControl();

				if (m_bCanFireUpdate && !m_bMouseDown)
				{
					if (OnCuttingsChanged != null)
						OnCuttingsChanged(this, null);
				}
			}
		}

		/// <summary>
		/// Reports fPosition with inside and can-start set to true.
		/// </summary>
		public void OnAfterStoped(double fPosition, bool bNotifyListeners)
		{
			if (OnCursorPositionChanged != null)
				OnCursorPositionChanged(this, new CuttingPositionChangedEventArgs(fPosition, true, true, true, true));
		}

		public void SetCursorPosition(double fPosition, bool bNotifyListeners)
		{
			//bNotifyListeners ist falsch, weil wir von playView weggeforwarded werden.
			UpdatePositionControl(true, fPosition, bNotifyListeners, false);
			// Listeners get this event in addition to any one raised inside UpdatePositionControl,
			// here with inside false and can-start true.
			if (OnCursorPositionChanged != null)
				OnCursorPositionChanged(this, new CuttingPositionChangedEventArgs(fPosition, true, false, true, true));
		}

		/// <summary>
		/// Returns the selected marker's time, else the visible cursor time, else 0.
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
		/// Setting runs onScaleChangedCallback, and Scale01 is re-announced so bindings on the
		/// normalised zoom follow.
		/// </summary>
		public double Scale
		{
			get { return (double)GetValue(ScaleProperty); }
			set
			{
				SetValue(ScaleProperty, value);
				firePropertyChanged("Scale01");
			}
		}

		/// <summary>
		/// Animates Scale to the target over 200 ms with a cubic ease. Each animated value passes
		/// through the Scale callback.
		/// </summary>
		public void SetScaleAnimation(double fTargetScale)
		{
			Storyboard stb = new Storyboard();
			DependencyProperty[] propertyChain = new DependencyProperty[] { AdvCuttingTimelinePanel.ScaleProperty };

			DoubleAnimationUsingKeyFrames da = new DoubleAnimationUsingKeyFrames();
			Storyboard.SetTargetProperty(da, new PropertyPath("(0)", propertyChain));
			EasingDoubleKeyFrame k = new EasingDoubleKeyFrame(fTargetScale, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200)));
			k.EasingFunction = new CubicEase();
			da.KeyFrames.Add(k);
			da.AutoReverse = false;
			stb.Children.Add(da);

			// Scale01 is re-announced at the start and at the end, because the animation changes
			// Scale without going through its setter.
			stb.Completed += (object s, EventArgs e) => 
			{ 
                firePropertyChanged("Scale01");
			};
			BeginStoryboard(stb);
			firePropertyChanged("Scale01");
		}

		/// <summary>
		/// Steps by 4/3, and ZoomMinus by 3/4, so a step each way returns to the same scale.
		/// </summary>
		public void ZoomPlus()
		{
			Scale *= 4.0 / 3.0;
		}

		/// <summary>
		/// Moves the cursor or the selected marker first, then scrolls so fNewScrollviewPos is at
		/// the left edge.
		/// </summary>
		public void MoveToPositions(double fNewScrollviewPos, double fNewCursorPosition)
		{			
			GotoTime(fNewCursorPosition);
			double fScreenPos = TimeToScreenPos(fNewScrollviewPos, Scale, true);
			innerScrollViewer.ScrollToHorizontalOffset(fScreenPos);
			// The layout is updated so the ruler uses the clamped offset rather than the requested
			// one.
			innerScrollViewer.UpdateLayout();
			innerTimePanel.SetOffset(innerScrollViewer.HorizontalOffset);
		}

		/// <summary>
		/// Fits the total duration into the control width times fFactor. For example, width 1000,
		/// duration 500 and factor 0.9 give Scale 1.8. Durations of 1 or less, or a zero width,
		/// keep the current scale.
		/// </summary>
		public void ZoomToFit(double fFactor)
		{
			double fAgg = m_ItemPanel.GetTotalDuration();
			if (fAgg > 1.0 && this.ActualWidth > 0.0)
			{
				Scale = this.ActualWidth / fAgg * fFactor;
				// Raises the zoom ceiling so that GetZoomScale stays at or below 1 for the fitted
				// scale.
				if (m_fMaxScaleFactor < Scale)
				{
					m_fMaxScaleFactor = Scale;
					firePropertyChanged("Scale01");
				}
			}
			UpdateOverlays();
			HandleUpdateScale();
		}

		public void ZoomMinus()
		{
			Scale *= 0.75;
		}

		/// <summary>
		/// Quadratic mapping from the 0..1 factor: with a ceiling of 10, a factor of 0.5 gives the
		/// minimum + 2.5, and 1 gives the minimum + 10.
		/// </summary>
		public void SetZoomScale(double fFactor)
		{
			// m_fMaxScaleFactor replaces MaxPanelScaleValue in original implementation			
			Scale = GlobalDefines.MinPanelScaleValue + m_fMaxScaleFactor * fFactor*fFactor;
		}

		/// <summary>
		/// The inverse of SetZoomScale, with scales below the minimum treated as 0 and invalid
		/// values treated as the minimum.
		/// </summary>
		public double GetZoomScale()
		{
			double fScale = Scale;
			if (double.IsNaN(fScale) || double.IsInfinity(fScale))
				fScale = GlobalDefines.MinPanelScaleValue;
			//Math.Sqrt because this easiest way to make the scale more linear, because human perception follows some logarithmic laws
			//m_fMaxScaleFactor replaces MaxPanelScaleValue in original implementation
			return Math.Sqrt(Math.Max(0, fScale - GlobalDefines.MinPanelScaleValue) / m_fMaxScaleFactor);
		}

		double m_fMaxScaleFactor;

		/// <summary>
		/// A normalised 0..1 zoom for binding, for example to a slider; setting it also takes
		/// keyboard focus.
		/// </summary>
		public double Scale01
		{
			get { return GetZoomScale(); }
			set
			{
				SetZoomScale(value);
				Focus();
			}
		}

		#endregion

		#region ITimeConverter Members

		/// <summary>
		/// With bIsRelScreenXPos true, x is a viewport position and the offset is added first. At
		/// scale 2 and offset 100, viewport x 50 gives time 75.
		/// </summary>
		public double ScreenPosToTime(double fScreenXPos, double fScaleFactor, bool bIsRelScreenXPos)
		{
			if (bIsRelScreenXPos)
				fScreenXPos += innerScrollViewer.HorizontalOffset;
			return fScreenXPos / fScaleFactor;
		}

		/// <summary>
		/// With bReturnAbsolutePosition true the result is a content position (time × scale),
		/// otherwise the offset is subtracted. At scale 2 and offset 100, time 75 gives 150 or 50.
		/// </summary>
		public double TimeToScreenPos(double fTime, double fScaleFactor, bool bReturnAbsolutePosition)
		{
			double fScreenXPos = fTime * fScaleFactor;
			if (!bReturnAbsolutePosition)
				fScreenXPos -= innerScrollViewer.HorizontalOffset;
			return fScreenXPos;
		}

		#endregion
	}
}
