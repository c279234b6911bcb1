/*
 * Hosts a zoomable multi-track timeline, a playback cursor marker and a mouse-follow marker, and
 * turns mouse, wheel and API calls into cursor moves, zoom changes and item edits on the inner
 * multipleTrackTimeline. The cursor time is held under a lock and set with doSetCursorPosition;
 * UpdateCursorPosition then lets listeners check it before the position marker and the visible
 * items are refreshed. A Scale change runs through onScaleChangedCallback, which stores a time
 * anchor before the new scale is applied and scrolls back to it afterwards, so zooming keeps the
 * cursor or the viewport centre in place. Unless the user has zoomed by hand, adding, replacing or
 * deleting items refits the scale to the total duration. BeginUpdate and EndUpdate bracket batches
 * so that per-item refits are skipped and a single refit runs at the end.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MovieStudio.Classes;
using MovieStudio.TimelinePanel.Events;
using MovieStudio.Interfaces;
using MovieStudio.Interop.ItemData;
using MovieStudio.TimelinePanel.InnerItems;
using MovieStudio.Classes.TransferItems;
using MovieStudio.Interop;
using MovieStudio.Controls;

namespace MovieStudio.TimelinePanel
{
    /// <summary>
    /// Interaction logic for TimelinePanel.xaml
    /// </summary>
    public partial class TimelinePanel : NotifyPropertyChangedUserControl, IZoomableTimelinePanel, ITimelinePanel, ICursorHandlingProvider
    {

        #region Scale

        /// <summary>
        /// Scale is in screen pixels per time unit and defaults to 1.0; every change goes through
        /// onScaleChangedCallback.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty =
            DependencyProperty.Register("Scale", typeof(double), typeof(TimelinePanel), new PropertyMetadata(1.0, new PropertyChangedCallback(onScaleChangedCallback)));

        /// <summary>
        /// Runs for each Scale change. NaN or infinite values become 0 and, like any value not
        /// above zero, are ignored. Otherwise the zoom anchor is taken with the old scale, the new
        /// scale is applied, and the view is scrolled back to the anchor with the new scale; this
        /// order matters, because Push has to measure the viewport before the inner panel is
        /// rescaled.
        /// </summary>
        public static void onScaleChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var panel = (TimelinePanel)d;
            var fOldScale = (double)e.OldValue;
            var fNewScale = (double)e.NewValue;
            if (double.IsNaN(fNewScale) || double.IsInfinity(fNewScale))
                fNewScale = 0.0;

            if(fNewScale > 0.0)
            {
                panel.PushCursorPosition(fOldScale);
                panel.HandleUpdateScale(fNewScale);
                panel.PopCursorPosition(fNewScale);
            }
        }


        #endregion

        #region Events

        /// <summary>
        /// Public notifications: OnCursorPositionChanged lets listeners veto a position,
        /// OnZoomChanged carries the new Scale, and OnItemAction forwards item commands together
        /// with a time offset inside the item.
        /// </summary>
        public event EventHandler<PositionChangedEventArgs> OnCursorPositionChanged;
        public event EventHandler<MousePositionChangedEventArgs> OnMousePositionChanged;
        public event EventHandler<OnUpdateEventArgs> OnUpdateChanged;
        public event EventHandler OnItemsChanged;
        public event EventHandler<ZoomChangedEventArgs> OnZoomChanged;
        public event EventHandler<ItemActionEventArgs> OnItemAction;

        #endregion


        #region Class members

        /// <summary>
        /// Guards m_fCursorPosition, which is read and written by doSetCursorPosition,
        /// GetCursorPosition, getCursorScreenXPosition, SkipXFrames and the Loaded handler.
        /// </summary>
        private object m_CursorPositionLock = new object();       // provide consistent data under concurrent access to the cursor position
        private ITimelineTrack m_CurrentActionDragDropPanel = null; // the drag drop panel which initiates an editing action (move the cursor)
        /// <summary>
        /// Cursor time, kept in the range from 0 to GetTotalDuration() by doSetCursorPosition.
        /// </summary>
        private double m_fCursorPosition;
        private MouseControl mouseControl;
        private MouseControl positionControl;
        /// <summary>
        /// Time anchor written by PushCursorPosition and read by PopCursorPosition during one scale
        /// change.
        /// </summary>
        private double m_fWorldCenterOfZoom;
        /// <summary>
        /// Set between BeginUpdate and EndUpdate; while it is set, item adds, replaces and deletes
        /// skip the autoscale step and pass false to the track panels.
        /// </summary>
        private bool m_bBlockUpdate;
        /// <summary>
        /// Set by any explicit zoom; while set, UpdateAutoscale does nothing. It is cleared when
        /// the timeline becomes empty or when RemoveAllItems is called with bResetToAutoScale.
        /// </summary>
        private bool m_bManualZoomChange;
        /// <summary>
        /// Once set by AutoUpdatePreview, later calls to that method return at once.
        /// </summary>
        private bool m_bAutoUpdatePreview;
        /// <summary>
        /// True between a mouse-down near the cursor and the next mouse-up, while the cursor is
        /// being dragged.
        /// </summary>
        private bool m_bInCursorEditing;
        /// <summary>
        /// Content-space x of the cursor at drag start, or -1 before any drag; PreviewMouseUp uses
        /// it when the button is released outside the tracks.
        /// </summary>
        private double m_fLastCursorPosition;
        /// <summary>
        /// Non-null exactly while the routed action-menu handler is attached;
        /// HandleRegisterActionMenuClickedHandler relies on this to avoid adding it twice.
        /// </summary>
        private TimelineBaseItem.ActionMenuClickedHandler m_actionHandler;
        
        #endregion


        #region Construction, destruction, initialization

        public TimelinePanel()
        {
            this.Focusable = true;
            this.FocusVisualStyle = null;
            
            // Must run before the named elements (multipleTrackTimeline, ChildContainer and
            // others) are used below.
            this.InitializeComponent();

            multipleTrackTimeline.OnOrganizeItems += new EventHandler(multipleTrackTimeline_OnOrganizeItem);
            multipleTrackTimeline.OnItemAction += new EventHandler<ItemActionEventArgs>(multipleTrackTimeline_OnItemAction);
            multipleTrackTimeline.OnDragDropState += new EventHandler<DragDropStateChangedEventArgs>(multipleTrackTimeline_OnDragDropState);
            this.Loaded += new RoutedEventHandler(TimelinePanel_Loaded);
            this.PreviewMouseMove += new MouseEventHandler(TimelinePanel_PreviewMouseMove);
            this.PreviewMouseUp += new MouseButtonEventHandler(TimelinePanel_PreviewMouseUp);
            this.PreviewMouseDown += new MouseButtonEventHandler(TimelinePanel_PreviewMouseDown);
            this.PreviewMouseWheel += new MouseWheelEventHandler(TimelinePanel_PreviewMouseWheel);
            this.MouseLeave += new MouseEventHandler(TimelinePanel_MouseLeave);
            multipleTrackTimeline.SizeChanged += new SizeChangedEventHandler(multipleTrackTimeline_SizeChanged);

            // One track always exists; with the multiple-timelines feature enabled there are
            // three, which is the upper bound AddItem clamps SortIndex to through NumTracks.
            multipleTrackTimeline.AddTrack(this);
            if (Moviestudio.Instance.GetFeatures().EnableMultipleTimelines)
            {
                // add two additional timelines for chained items especially
                multipleTrackTimeline.AddTrack(this);
                multipleTrackTimeline.AddTrack(this);
            }

            mouseControl = new MouseControl(MouseControl.ControlType.ct_mouse);
            positionControl = new MouseControl(MouseControl.ControlType.ct_position);

            mouseControl.HorizontalAlignment = HorizontalAlignment.Left;
            mouseControl.VerticalAlignment = VerticalAlignment.Top;
            positionControl.HorizontalAlignment = HorizontalAlignment.Left;
            positionControl.VerticalAlignment = VerticalAlignment.Top;

            // Both markers are placed at the top-left of ChildContainer and are later positioned
            // only through a horizontal TranslateTransform.
            ChildContainer.Children.Add(mouseControl);
            ChildContainer.Children.Add(positionControl);

            // Both markers ignore hit testing so that clicks fall through to the tracks
            // underneath. Mouse capture during cursor dragging targets the panel itself.
            mouseControl.IsHitTestVisible = false;
            positionControl.IsHitTestVisible = false;

            m_fWorldCenterOfZoom = 0.0;
            m_bBlockUpdate = false;
            m_bManualZoomChange = false;
            m_bAutoUpdatePreview = false;
            m_bInCursorEditing = false;
            // -1 marks that no drag start position has been recorded yet.
            m_fLastCursorPosition = -1.0;

            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(TimelinePanel_IsVisibleChanged);
            m_actionHandler = null;
            // Attaches the routed handler now if the control is already visible; later visibility
            // changes are handled by TimelinePanel_IsVisibleChanged.
            HandleRegisterActionMenuClickedHandler(this.IsVisible);
        }

        private void TimelinePanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            HandleRegisterActionMenuClickedHandler((bool)e.NewValue);
        }

        /// <summary>
        /// Attaches the action-menu routed handler while the panel is visible and detaches it when
        /// hidden. The null check on m_actionHandler makes repeated calls with the same visibility
        /// do nothing.
        /// </summary>
        private void HandleRegisterActionMenuClickedHandler(bool bIsVisible)
        {
            // register for an action item clicked event in order to add the needed event data
            if (bIsVisible && m_actionHandler == null)
            {
                m_actionHandler = new TimelineBaseItem.ActionMenuClickedHandler(TimelineItem_OnActionMenuClicked);
                this.AddHandler(TimelineBaseItem.OnActionMenuClickedEvent, m_actionHandler);
            }
            else if (!bIsVisible && m_actionHandler != null)
            {
                this.RemoveHandler(TimelineBaseItem.OnActionMenuClickedEvent, m_actionHandler);
                m_actionHandler = null;
            }
        }

        /// <summary>
        /// Marks the routed event handled so it goes no further, then raises OnItemAction with a
        /// cloned copy of the item data. For actions that need the cursor inside the item, the
        /// offset must be in the range (0, Duration]: with StartTime 10, Duration 5 and the cursor
        /// at 12 the offset is 2, while a cursor at 10 gives 0 and the action is dropped. Other
        /// actions send -1 as the offset.
        /// </summary>
        private void TimelineItem_OnActionMenuClicked(object sender, TimelineBaseItem.ActionMenuClickedRoutedEventArgs e)
        {
            e.Handled = true;

            ItemActionMenuItem actionMenuItem = e.ActionMenu;
            ITimelineItem item = e.OriginalSource as ITimelineItem;
            if (item == null || actionMenuItem == null)
                return;

            if (actionMenuItem.NeedsCursorInsideItem)
            {
                multipleTrackTimeline.ForceSingleItemSelection(item, true);

                double dPosInItem = GetCursorPosition() - item.Data.StartTime;
                if (dPosInItem <= 0 || dPosInItem > item.Data.Duration)
                    return; // only valid if cursor is inside of the item!

                if (OnItemAction != null)
                    OnItemAction(this, new ItemActionEventArgs(item.GetClonedItemDataForActionButton(actionMenuItem), actionMenuItem.ActionCommand, dPosInItem));
            }
            else
            {
                multipleTrackTimeline.ForceSingleItemSelection(item, false);

                if (OnItemAction != null)
                    OnItemAction(this, new ItemActionEventArgs(item.GetClonedItemDataForActionButton(actionMenuItem), actionMenuItem.ActionCommand, -1));
            }
        }

        /// <summary>
        /// Drives the help overlay storyboards and post-drop work from the inner panel's drag
        /// state. A drop triggers autoscale only when items were actually added.
        /// </summary>
        private void multipleTrackTimeline_OnDragDropState(object sender, DragDropStateChangedEventArgs e)
        {
            if (e == null)
                return;

            switch (e.State)
            {
                case DragAndDropState.DragStart:
                    DragDropStartedEventArgs startedEventArgs = e as DragDropStartedEventArgs;
                    if (startedEventArgs != null && startedEventArgs.DisplayHelpOverlay)
                    {
                        helpoverlaycontent.Content = new DragDropHelpOverlay(startedEventArgs.DisplayPressShiftToMoveItemsMessage);
                        BeginStoryboard((Storyboard)Resources["ShowHelpOverlay"]);
                    }
                    break;

                case DragAndDropState.DragEnd:
                    multipleTrackTimeline.HandleDragAndDropEnd(e.TrackIndex);
                    BeginStoryboard((Storyboard)Resources["HideHelpOverlay"]);
                    break;

                case DragAndDropState.ItemDropped:
                    DragDropDroppedEventArgs droppedEventArgs = e as DragDropDroppedEventArgs;
                    if (droppedEventArgs != null && droppedEventArgs.ItemsAdded)
                        UpdateAutoscale();
                    break;
            }
        }

        /// <summary>
        /// Each wheel notch moves the 0–1 zoom factor by 0.04 in the notch direction, clamped to
        /// [0, 1], and applies it through SetZoomScale, which also marks the zoom as manual.
        /// </summary>
        private void TimelinePanel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            double fScale = GetZoomScale();

            if (e.Delta > 0)
                fScale += 0.04;
            else
                fScale -= 0.04;

            if (fScale > 1.0)
                fScale = 1.0;
            if (fScale < 0.0)
                fScale = 0.0;

            SetZoomScale(fScale);
        }

        /// <summary>
        /// Completes the item-action offset before forwarding it, but only when there are
        /// subscribers. A negative offset is replaced by the cursor's offset into the item; if that
        /// lies outside [0, Duration], the midpoint is used. Example: StartTime 10, Duration 4,
        /// cursor 20 gives 10, which exceeds 4, so the offset becomes 2.
        /// </summary>
        private void multipleTrackTimeline_OnItemAction(object sender, ItemActionEventArgs e)
        {
            if(OnItemAction != null)
            {
                if (e.TimeOnItem < 0)
                    e.TimeOnItem = GetCursorPosition() - e.Item.StartTime;
                if (e.TimeOnItem < 0 || e.TimeOnItem > e.Item.Duration)
                    e.TimeOnItem = e.Item.Duration / 2.0;
                OnItemAction(this, e);
            }
        }

        /// <summary>
        /// Raises OnItemsChanged with null arguments and refreshes the empty-timeline placeholder.
        /// </summary>
        private void multipleTrackTimeline_OnOrganizeItem(object sender, EventArgs e)
        {
            if (OnItemsChanged != null)
                OnItemsChanged(this, null);

            updateDragDropitemsInHereState();
        }

        /// <summary>
        /// Clearing the manual-zoom flag when no items remain lets the next content autofit again.
        /// The current Visibility is checked first so each storyboard starts only on a real change.
        /// </summary>
        private void updateDragDropitemsInHereState()
        {
            bool bHasItems = multipleTrackTimeline.HasTrackItems;
            if (!bHasItems)
                m_bManualZoomChange = false;

            if (bHasItems && dragDropItemsInHere.Visibility == Visibility.Visible)
                BeginStoryboard((Storyboard)Resources["HideDragDropItemsInHere"]);
            else if(!bHasItems && dragDropItemsInHere.Visibility != Visibility.Visible)
                BeginStoryboard((Storyboard)Resources["ShowDragDropItemsInHere"]);
        }


        #endregion


        #region Public features

        public bool IsZoomable
        {
            get { return true; }
        }

        /// <summary>
        /// Clamps and stores the new time, scrolls horizontally if the cursor has left the
        /// viewport, then refreshes the marker and, if requested, asks listeners. Near the left
        /// edge, once the view is scrolled, the new offset is min(HorizontalOffset, cursorX -
        /// DRAG_SCROLL_OFFSET), so this branch never scrolls right. Past the right edge, the cursor
        /// is placed DRAG_SCROLL_OFFSET inside the right edge, capped at ScrollableWidth.
        /// </summary>
        public void SetCursorPosition(double fPosition, bool bNotifyListeners)
        {
            doSetCursorPosition(fPosition);

            // check if cursor is outside of viewport
            double dCursorXScreenPos = getCursorScreenXPosition();
            // dScreenX is the cursor's x relative to the visible viewport;
            // getCursorScreenXPosition returns content coordinates.
            double dScreenX = dCursorXScreenPos - multipleTrackTimeline.ScrollViewer.HorizontalOffset;
            if(dScreenX < GlobalDefines.DRAG_SCROLL_OFFSET && multipleTrackTimeline.ScrollViewer.HorizontalOffset > 0)
            {
                dCursorXScreenPos = Math.Min(multipleTrackTimeline.ScrollViewer.HorizontalOffset, dCursorXScreenPos - GlobalDefines.DRAG_SCROLL_OFFSET);
                multipleTrackTimeline.ScrollToHorizontalOffset(dCursorXScreenPos);
            }
            else
            {
                // From here dScreenX is measured from the right edge of the viewport; a positive
                // value means the cursor is off-screen to the right.
                dScreenX -= multipleTrackTimeline.ScrollViewer.ViewportWidth;
                if(dScreenX > 0)
                {
                    dCursorXScreenPos = Math.Min(multipleTrackTimeline.ScrollViewer.ScrollableWidth, dCursorXScreenPos - multipleTrackTimeline.ScrollViewer.ViewportWidth + GlobalDefines.DRAG_SCROLL_OFFSET);
                    multipleTrackTimeline.ScrollToHorizontalOffset(dCursorXScreenPos);
                }
            }

            UpdateCursorPosition(bNotifyListeners);
        }

        /// <summary>
        /// Clamps the time to [0, GetTotalDuration()] under the lock: with a total of 60, 75
        /// becomes 60 and -3 becomes 0. Neither listeners nor the display are updated here.
        /// </summary>
        private void doSetCursorPosition(double fNewPosition)
        {
            lock (m_CursorPositionLock)
            {
                m_fCursorPosition = Math.Min(Math.Max(0.0, fNewPosition), GetTotalDuration());
            }
        }

        public double GetCursorPosition()
        {
            lock (m_CursorPositionLock)
            {
                return m_fCursorPosition;
            }
        }

        /// <summary>
        /// Converts the cursor time to a content x with the current Scale, inside the lock so the
        /// time read stays consistent.
        /// </summary>
        protected double getCursorScreenXPosition()
        {
            lock (m_CursorPositionLock)
            {
                return TimelineUtils.TimeToScreenPos(m_fCursorPosition, Scale);
            }
        }

        /// <summary>
        /// Reports true while the cursor is being dragged with the mouse.
        /// </summary>
        public bool IsEditingBlocked()
        {
            return m_bInCursorEditing;
        }

        /// <summary>
        /// Takes a point in multipleTrackTimeline coordinates, rejects points outside any track,
        /// and adds the horizontal scroll offset to get a content x before the distance test.
        /// </summary>
        public bool IsMouseNearCursorPos(Point ptOverStoryboardTimeline, ref double fCursorXPosition)
        {
            Point ptOverInnerPanel = new Point();
            int iTrackIndex = -1;
            MultipleTrackTimelinePanel.MouseEventPosition evPos = multipleTrackTimeline.GetEventPositionForPoint(ptOverStoryboardTimeline, ref iTrackIndex, ref ptOverInnerPanel);
            if (evPos == MultipleTrackTimelinePanel.MouseEventPosition.MouseEventPosition_Outside)
                return false;

            double dScreenPosX = ptOverStoryboardTimeline.X + multipleTrackTimeline.ScrollViewer.HorizontalOffset;
            return IsMouseNearCursorPos(dScreenPosX, ref fCursorXPosition);
        }

        /// <summary>
        /// Always writes the cursor's content x into fCursorXPosition, even when it returns false.
        /// The test is a strict distance below SNAP_DELTA pixels.
        /// </summary>
        public bool IsMouseNearCursorPos(double fAbsScreenPosX, ref double fCursorXPosition)
        {
            fCursorXPosition = getCursorScreenXPosition();

            // only valid if in a snap range
            if (Math.Abs(fCursorXPosition - fAbsScreenPosX) < GlobalDefines.SNAP_DELTA)
                return true;

            return false;
        }

        /// <summary>
        /// Listeners can reject the position through IsPositionOk. On rejection the stored time is
        /// kept, but item visibility and the marker are not refreshed. The marker is centred on the
        /// cursor by subtracting half its desired width and hidden when it falls outside the
        /// viewport.
        /// </summary>
        private void UpdateCursorPosition(bool bNotifyListeners)
        {
            double fNewPosition = GetCursorPosition();
            bool bOk = true;
            if (bNotifyListeners &&  OnCursorPositionChanged != null)
            {
                // let registered listeners check the position
                var args = new PositionChangedEventArgs(fNewPosition, bOk);
                OnCursorPositionChanged(this, args);
                bOk = args.IsPositionOk;
            }

            if (bOk)
            {
                // update items to be shown/hidden
                multipleTrackTimeline.UpdateItemsOnCursorPositionChanged(fNewPosition);

                // fine! get putside and update the screen positions
                double dCursorXScreenPos = getCursorScreenXPosition();
                double dScreenX = dCursorXScreenPos - multipleTrackTimeline.ScrollViewer.HorizontalOffset;
                positionControl.RenderTransform = new TranslateTransform(dScreenX - positionControl.DesiredSize.Width / 2.0, 0);
                positionControl.Visibility = (dScreenX >= 0 && dScreenX <= multipleTrackTimeline.ScrollViewer.ViewportWidth) ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// The panel's Height and both markers follow the inner timeline's height so the markers
        /// span all tracks.
        /// </summary>
        private void multipleTrackTimeline_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // update height of cursor and mouse control
            Height = e.NewSize.Height;
            mouseControl.Height = e.NewSize.Height;
            positionControl.Height = e.NewSize.Height;
        }

        void TimelinePanel_MouseLeave(object sender, MouseEventArgs e)
        {
            mouseControl.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Without a cursor drag, a click over the time panel selects the top item and moves the
        /// cursor; a click in a track moves the cursor only when no item is hit. During a drag, the
        /// cursor is set where the button was released, or, if released outside the tracks, at the
        /// drag start x on the track where the drag began. In that mode the drag state and the
        /// mouse capture are always cleared at the end.
        /// </summary>
        void TimelinePanel_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            #region handle event

            Point ptMouse = new Point();
            int iTrackIndex = -1;
            ITimelineItem targetItem = null;
            MultipleTrackTimelinePanel.MouseEventPosition evPos = multipleTrackTimeline.GetEventPositionForPoint(e.GetPosition(multipleTrackTimeline), ref iTrackIndex, ref ptMouse);

            if (!m_bInCursorEditing)
            {
                // we are not in cursor editing mode, thus just select top most item and move cursor to current position
                targetItem = multipleTrackTimeline.GetTopMostItemAtEventPoint(ptMouse, evPos, iTrackIndex, TimelineFilterValues.FilterBaseItem);
                if (evPos == MultipleTrackTimelinePanel.MouseEventPosition.MouseEventPosition_OverTimePanel)
                {
                    multipleTrackTimeline.ForceSingleItemSelection(targetItem, true);
                    SetCursorPosition(multipleTrackTimeline.ScreenToTime(ptMouse.X, true, Scale), true);
                }
                else if (evPos != MultipleTrackTimelinePanel.MouseEventPosition.MouseEventPosition_Outside && targetItem == null)
                {
                    SetCursorPosition(multipleTrackTimeline.ScreenToTime(ptMouse.X, false, Scale), true);
                }
            }
            else
            {
                // we are currently in cursor editing mode, thus move visually current item to new position and terminate editing mode
                if (evPos != MultipleTrackTimelinePanel.MouseEventPosition.MouseEventPosition_Outside)
                {
                    bool bOverTimePanel = evPos == MultipleTrackTimelinePanel.MouseEventPosition.MouseEventPosition_OverTimePanel;
                    targetItem = multipleTrackTimeline.GetTopMostItemAtXPos(ptMouse.X, !bOverTimePanel, TimelineFilterValues.FilterBaseItem);
                    multipleTrackTimeline.ForceSingleItemSelection(targetItem, true);

                    SetCursorPosition(multipleTrackTimeline.ScreenToTime(ptMouse.X, bOverTimePanel, Scale), true);
                }
                else if (m_CurrentActionDragDropPanel != null && m_fLastCursorPosition > 0)
                {
                    targetItem = m_CurrentActionDragDropPanel.GetTopMostItemAtXPos(m_fLastCursorPosition, true, TimelineFilterValues.FilterBaseItem);
                    m_CurrentActionDragDropPanel.ForceSingleItemSelection(targetItem, true, true);
                    SetCursorPosition(multipleTrackTimeline.ScreenToTime(m_fLastCursorPosition, false, Scale), true);
                }
                m_bInCursorEditing = false;
                m_CurrentActionDragDropPanel = null;
                Mouse.Capture(null);
            }

            #endregion
        }

        /// <summary>
        /// Takes focus, records the track under the mouse, and starts a cursor drag only if that
        /// track allows it and the press lies within SNAP_DELTA of the cursor. Capturing the mouse
        /// keeps move and up events coming to this panel while the pointer leaves it.
        /// </summary>
        void TimelinePanel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Focus();

            #region handle event

            double dCursorScreenPos = 0.0;
            Point ptMouse = new Point();
            int iTrackIndex = -1;
            MultipleTrackTimelinePanel.MouseEventPosition evPos = multipleTrackTimeline.GetEventPositionForPoint(e.GetPosition(multipleTrackTimeline), ref iTrackIndex, ref ptMouse);
            if (evPos != MultipleTrackTimelinePanel.MouseEventPosition.MouseEventPosition_Outside)
                m_CurrentActionDragDropPanel = multipleTrackTimeline.GetTrackAt(iTrackIndex);
            else
                m_CurrentActionDragDropPanel = null;

            if (m_CurrentActionDragDropPanel != null && m_CurrentActionDragDropPanel.PositionCursorDraggingAllowed() && IsMouseNearCursorPos(e.GetPosition(multipleTrackTimeline), ref dCursorScreenPos))
            {
                // the command is about dragging already, so start that dragging and don't change the selected state of the items
                m_bInCursorEditing = true;
                m_fLastCursorPosition = dCursorScreenPos;
                Mouse.Capture(this);
            }
            #endregion
        }

        /// <summary>
        /// Runs on every move. While dragging, the cursor time follows the mouse through
        /// doSetCursorPosition, without scrolling or notifying, and the closing
        /// UpdateCursorPosition(false) only redraws; listeners are asked again on mouse-up. The
        /// mouse marker is hidden over items and during a drag, and it is positioned in this
        /// control's coordinates.
        /// </summary>
        void TimelinePanel_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            multipleTrackTimeline.UpdateScrollPos();

            // set position of mouse cursor
            bool bMouseOverTimeItem = multipleTrackTimeline.IsAnyItemAtPos(e, TimelineFilterValues.FilterBaseItem);

            mouseControl.Visibility = (bMouseOverTimeItem || m_bInCursorEditing) ? Visibility.Hidden : Visibility.Visible;
            if (m_bInCursorEditing)
            {
                // handle moving of cursor itself
                Point pt = e.GetPosition(multipleTrackTimeline);
                doSetCursorPosition(multipleTrackTimeline.ScreenToTime(pt.X, true, Scale));
            }

            if (!bMouseOverTimeItem)
                mouseControl.RenderTransform = new TranslateTransform(e.GetPosition(this).X - mouseControl.DesiredSize.Width / 2.0, 0);


            if (OnMousePositionChanged != null)
                OnMousePositionChanged(this, new MousePositionChangedEventArgs(e.GetPosition(this)));

            UpdateCursorPosition(false);
        }

        /// <summary>
        /// Sizes the markers, resets the cursor to time 0 and fits the zoom. ZoomFit can already
        /// raise OnZoomChanged through the scale callback when Scale changes; it is raised here
        /// again with the current Scale either way, before listeners are told about the cursor.
        /// </summary>
        void TimelinePanel_Loaded(object sender, RoutedEventArgs e)
        {
            mouseControl.Height = multipleTrackTimeline.ActualHeight;
            positionControl.Height = multipleTrackTimeline.ActualHeight;

            lock (m_CursorPositionLock)
            {
                m_fCursorPosition = 0.0;
            }
            ZoomFit();

            if (OnZoomChanged != null)
                OnZoomChanged(this, new ZoomChangedEventArgs(Scale));

            UpdateCursorPosition(true);          
        }

        /// <summary>
        /// Fits the total duration plus 5% into the control width: a width of 1050 and a duration
        /// of 100 give 1050 / 105 = 10 pixels per time unit, which the Scale setter then clamps.
        /// Nothing happens after a manual zoom, before layout gives a width, or when the duration
        /// is near zero.
        /// </summary>
        private void UpdateAutoscale()
        {
            if (m_bManualZoomChange)
                return;

            if (ActualWidth > 0)
            {
                double Scale_offset = GetTotalDuration() * 1.05;
                if (Scale_offset > 0.00001)
                    Scale = ActualWidth / Scale_offset;
            }
        }

        /// <summary>
        /// Called from the scale callback between Push and Pop; redraws the cursor marker without
        /// asking listeners.
        /// </summary>
        private void HandleUpdateScale(double fScale)
        {
            multipleTrackTimeline.setScale(fScale);
            if (OnZoomChanged != null)
                OnZoomChanged(this, new ZoomChangedEventArgs(fScale));

            UpdateCursorPosition(false);
        }
        
        /// <summary>
        /// Chooses the time anchor with the old scale: the cursor time if its pixel x lies strictly
        /// inside the viewport and above 0, otherwise the time at the viewport's horizontal middle.
        /// </summary>
        private void PushCursorPosition(double fScale)
        {
            Rect viewportRect = multipleTrackTimeline.GetViewPortRect();

            // The pixel x here is time times scale and is compared with the viewport rectangle
            // from GetViewPortRect.
            double dCursorXPosition = GetCursorPosition() * fScale;          
            if (dCursorXPosition > 0 && viewportRect.X < dCursorXPosition && viewportRect.Width + viewportRect.X > dCursorXPosition)
            {
                // only set position when Cursor is in view !
                m_fWorldCenterOfZoom = GetCursorPosition();
                return;
            }

            // Zoom with center of timeline
            double dMiddle = viewportRect.Width / 2.0 + viewportRect.X;
            m_fWorldCenterOfZoom = TimelineUtils.ScreenToTime(dMiddle, fScale);
        }

        /// <summary>
        /// Scrolls so the anchor sits at the viewport centre at the new Scale.
        /// ScrollToHorizontalOffset returns the offset actually used, so the marker is placed
        /// relative to the real scroll position. Only a negative x hides the marker here.
        /// </summary>
        private void PopCursorPosition(double fScale)
        {
            double dNewCursorScreenPos = TimelineUtils.TimeToScreenPos(m_fWorldCenterOfZoom, Scale);
            double dMiddle = multipleTrackTimeline.ScrollViewer.ViewportWidth / 2.0;
            double fNewScreenX = dNewCursorScreenPos - dMiddle;

            // Set ScrollOffset to zoom Center
            fNewScreenX = multipleTrackTimeline.ScrollToHorizontalOffset(fNewScreenX);

            double fScreenX = getCursorScreenXPosition();
            fScreenX -= fNewScreenX;
            positionControl.RenderTransform = new TranslateTransform(fScreenX - positionControl.DesiredSize.Width / 2.0, 0);
            positionControl.Visibility = (fScreenX >= 0) ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Maps a 0–1 factor quadratically to Scale = Min + Max * f^2, so low factors give finer
        /// zoom steps: f = 0.5 gives Min + 0.25 * Max. f = 1 gives Min + Max, which the setter
        /// clamps to Max.
        /// </summary>
        public void SetZoomScale(double fFactor)
        {
            m_bManualZoomChange = true;
            Scale = GlobalDefines.MinPanelScaleValue + GlobalDefines.MaxPanelScaleValue * fFactor * fFactor;
        }

        /// <summary>
        /// Inverse of SetZoomScale, sqrt((Scale - Min) / Max): Min + 0.25 * Max returns 0.5. An
        /// invalid Scale counts as Min, and negative ratios are floored at 0 before the square
        /// root.
        /// </summary>
        public double GetZoomScale()
        {
            double fScale = Scale;

            if (double.IsNaN(fScale) || double.IsInfinity(fScale))
                fScale = GlobalDefines.MinPanelScaleValue;
            return Math.Sqrt(Math.Max(0, (fScale - GlobalDefines.MinPanelScaleValue) / GlobalDefines.MaxPanelScaleValue));
        }

        /// <summary>
        /// Bindable 0–1 zoom factor. The setter raises Scale01 again after SetZoomScale and takes
        /// focus.
        /// </summary>
        public double Scale01
        {
            get { return (GetZoomScale()); }
            
            set 
            {
                SetZoomScale(value);
                
                firePropertyChanged("Scale01");
                Focus();
            }
        }

        /// <summary>
        /// Multiplies Scale by 4/3; ZoomMinus uses 3/4, so one step each way restores the scale
        /// unless the Max or Min clamp applied in between.
        /// </summary>
        public void ZoomPlus()
        {
            m_bManualZoomChange = true;
            Scale *= 4.0/3.0;
        }

        public void ZoomMinus()
        {
            m_bManualZoomChange = true;
            Scale *= 3.0/4.0;
        }

        /// <summary>
        /// Runs UpdateAutoscale with the manual-zoom flag cleared so a fit happens even after
        /// manual zooming, then restores the flag so later edits behave as before.
        /// </summary>
        public void ZoomFit()
        {
            bool bOldMode = m_bManualZoomChange;
            m_bManualZoomChange = false;
            UpdateAutoscale();
            m_bManualZoomChange = bOldMode;
        }

        /// <summary>
        /// Inverse of Scale: at 10 pixels per time unit one pixel is 0.1 time units.
        /// </summary>
        public double GetTimePerPixel()
        {
            return (1.0 / Scale);
        }

        public void UpdateItemData(ItemData item)
        {
            if (item == null)
                return;

            multipleTrackTimeline.UpdateItemData(item);
        }
        
        public int GetItemCount()
        {
            return multipleTrackTimeline.GetItemCount();
        }

        public List<ItemData> GetSelectedItemsOfSameType(ItemData ItemType)
        {
            return multipleTrackTimeline.GetSelectedItemsOfSameType(ItemType);
        }

        public List<ItemData> GetItemsAtTimestamp(double fTimestamp)
        {
            return multipleTrackTimeline.GetItemsAtTimestamp(fTimestamp);
        }

        public List<ItemData> GetAllItems()
        {
            return multipleTrackTimeline.GetAllItems();
        }

        public double GetTotalDuration()
        {
            return multipleTrackTimeline.GetTotalDuration();
        }

        public Object GetDataContextFromItemData(ItemData item)
        {
            return multipleTrackTimeline.GetDataContextFromItemData(item);
        }

        /// <summary>
        /// Starts a batch: blocks per-item autoscale and preview updates and tells the inner
        /// timeline and OnUpdateChanged listeners.
        /// </summary>
        public void BeginUpdate()
        {
            m_bBlockUpdate = true;
            multipleTrackTimeline.BeginUpdate();
            if (OnUpdateChanged != null)
                OnUpdateChanged(this, new OnUpdateEventArgs(true));
        }

        /// <summary>
        /// Ends a batch: the inner timeline is ended first so UpdateAutoscale sees the final
        /// duration, then listeners, the empty placeholder and focus are updated.
        /// </summary>
        public void EndUpdate()
        {
            m_bBlockUpdate = false;
            multipleTrackTimeline.EndUpdate();
            UpdateAutoscale();
            if (OnUpdateChanged != null)
                OnUpdateChanged(this, new OnUpdateEventArgs(false));

            updateDragDropitemsInHereState();
            Focus();
        }

        /// <summary>
        /// Autoscale runs only outside a batch; focus is taken only when items were reorganized.
        /// </summary>
        public void ReplaceItem(TimelineUtils.ReplaceItem replaceItem, bool bReorganizeItems)
        {
            multipleTrackTimeline.ReplaceItem(replaceItem, bReorganizeItems);
            if (!m_bBlockUpdate)
                UpdateAutoscale();
            if (bReorganizeItems)
                Focus();
        }

        /// <summary>
        /// Deletes through the inner timeline, passing true, then refreshes the placeholder and,
        /// outside a batch, the scale.
        /// </summary>
        public void DeleteItems(List<ItemData> items)
        {
            multipleTrackTimeline.DeleteItems(items, true);
            updateDragDropitemsInHereState();
            if (!m_bBlockUpdate)
                UpdateAutoscale();
        }

        /// <summary>
        /// Asks listeners about the cursor position on the first call only, because the flag set
        /// here makes later calls return early.
        /// </summary>
        private void AutoUpdatePreview()
        {
            if (m_bAutoUpdatePreview)
                return;

            m_bAutoUpdatePreview = true;
            UpdateCursorPosition(true);
        }

        /// <summary>
        /// Picks a target track, then lets that track insert the transfer object at the cursor
        /// time. When bit value 4 or 2 is set in FilterValue, the track comes from the SortIndex of
        /// the top chained item under the cursor pixel (time times Scale); otherwise track 0 is
        /// used. Outside a batch, the scale, the preview and focus are refreshed afterwards.
        /// </summary>
        public void AddItemAtNearestCursorPosition(TransferObject ddo)
        {
            int newItemSortIndex = 0;
            if ((ddo.FilterValue & 4) > 0 || (ddo.FilterValue & 2) > 0)
            {
                // try to get a proper track index for av items
                double dCursorXScreenPos = GetCursorPosition() * Scale;
                ITimelineItem topMostItem = multipleTrackTimeline.GetTopMostItemAtXPos(dCursorXScreenPos, true, TimelineFilterValues.FilterChainedItemData);
                if (topMostItem != null)
                    newItemSortIndex = topMostItem.Data.SortIndex;
            }

            InnerDragDropPanel trackPanel = multipleTrackTimeline.GetTrackByTrackIndex(newItemSortIndex);
            if (trackPanel == null)
                return; // out of range

            trackPanel.AddItemAtNearestCursorPosition(ddo, GetCursorPosition(), !m_bBlockUpdate);
            if (!m_bBlockUpdate)
            {
                UpdateAutoscale();
                AutoUpdatePreview();
                Focus();
            }
        }

        /// <summary>
        /// Clamps the caller's SortIndex in place to [0, NumTracks - 1]: with 3 tracks, 7 becomes 2
        /// and -1 becomes 0. bCreateGap selects moving later items versus inserting with no gap;
        /// outside a batch, the scale, the preview and focus are refreshed.
        /// </summary>
        public void AddItem(ItemData itemData, bool bCreateGap)
        {
            if (itemData == null)
                return;

            // correct sort index
            if (itemData.SortIndex < 0)
                itemData.SortIndex = 0;
            itemData.SortIndex = Math.Min(itemData.SortIndex, multipleTrackTimeline.NumTracks - 1);

            InnerDragDropPanel trackPanel = multipleTrackTimeline.GetTrackByTrackIndex(itemData.SortIndex);
            if (trackPanel == null)
                return; // out of range

            if (bCreateGap)
                trackPanel.AddItem(itemData, !m_bBlockUpdate, true, true, GapCreationMode.GapCreationMode_MoveItems);
            else
                trackPanel.AddItem(itemData, !m_bBlockUpdate, true, false, GapCreationMode.GapCreationMode_MakeNoGap);
            if (!m_bBlockUpdate)
            {
                UpdateAutoscale();
                AutoUpdatePreview();
                Focus();
            }
        }

        /// <summary>
        /// Same flow as the ItemData overload, applied to an existing item's Data, whose SortIndex
        /// is changed in place.
        /// </summary>
        public void AddItem(TimelineBaseItem item, bool bCreateGap)
        {
            if (item == null)
                return;

            // correct sort index
            if (item.Data.SortIndex < 0)
                item.Data.SortIndex = 0;
            item.Data.SortIndex = Math.Min(item.Data.SortIndex, multipleTrackTimeline.NumTracks - 1);

            InnerDragDropPanel trackPanel = multipleTrackTimeline.GetTrackByTrackIndex(item.Data.SortIndex);
            if (trackPanel == null)
                return; // out of range

            if (bCreateGap)
                trackPanel.AddItem(item, !m_bBlockUpdate, true, true, GapCreationMode.GapCreationMode_MoveItems);
            else
                trackPanel.AddItem(item, !m_bBlockUpdate, true, false, GapCreationMode.GapCreationMode_MakeNoGap);
            if (!m_bBlockUpdate)
            {
                UpdateAutoscale();
                AutoUpdatePreview();
                Focus();
            }
        }

        /// <summary>
        /// Clearing the manual-zoom flag here lets the next added content autofit; the scale itself
        /// is not recalculated by this call.
        /// </summary>
        public void RemoveAllItems(bool bResetToAutoScale)
        {
            if (bResetToAutoScale)
                m_bManualZoomChange = false;

            multipleTrackTimeline.RemoveAllItems();
            Focus();
        }

        /// <summary>
        /// Every set is clamped to [MinPanelScaleValue, MaxPanelScaleValue] before it reaches the
        /// dependency property and its change callback.
        /// </summary>
        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            set 
            {
                SetScaleAnimation(Math.Min(GlobalDefines.MaxPanelScaleValue, Math.Max(GlobalDefines.MinPanelScaleValue, value)));
            }
        }

        /// <summary>
        /// Writes the dependency property directly, which runs onScaleChangedCallback, and raises
        /// Scale01 so bindings to the 0–1 factor refresh.
        /// </summary>
        public void SetScaleAnimation(double fTargetScale)
        {
            SetValue(ScaleProperty, fTargetScale);
            firePropertyChanged("Scale01");
        }

        public void SetDraggingAllowed(bool bAllowed)
        {
            multipleTrackTimeline.SetDraggingAllowed(bAllowed);
        }

        /// <summary>
        /// Moves the cursor with scrolling and listener notification, then takes focus.
        /// </summary>
        public void GotoTime(double fPosition)
        {
            SetCursorPosition(fPosition, true);
            Focus();
        }

        /// <summary>
        /// Offsets the current time by nFrameCount times FrameRateNum / FrameRateDen; with that
        /// ratio r, n frames move the cursor by n * r. GotoTime clamps the result to the timeline.
        /// </summary>
        private void SkipXFrames(int nFrameCount, bool bNotifyListeners)
        {
            double fCurrentCursorPosition = 0;
            lock (m_CursorPositionLock)
            {
                fCurrentCursorPosition = m_fCursorPosition;
            }

            double fFrameDurationAtCurrentFramerate = (double)MainWindow.Instance.Settings.FrameRateNum / (double)MainWindow.Instance.Settings.FrameRateDen;
            double dTimestamp = ((double)nFrameCount) * fFrameDurationAtCurrentFramerate;

            double fNewCursorPosition = fCurrentCursorPosition + dTimestamp;
            GotoTime(fNewCursorPosition);
        }

        /// <summary>
        /// Frame-step cases move the cursor themselves through SkipXFrames and leave the target at
        /// -1, so the final check skips them. Other cases compute a target, and GotoTime runs only
        /// if it is at least 0 and differs from the current time by the 0.00001 tolerance.
        /// </summary>
        public void SkipTo(SkipPositions skipPos, bool bNotifyListeners)
        {
            double fCurrentCursorPosition = GetCursorPosition();

            double fNewCursorPosition = -1;
            switch (skipPos)
            {
                case SkipPositions.Skip2End:
                    fNewCursorPosition = GetTotalDuration();
                    break;

                case SkipPositions.Skip2Frame_Next1:
                    SkipXFrames(1, bNotifyListeners);
                    break;

                case SkipPositions.Skip2Frame_Next15:
                    SkipXFrames(15, bNotifyListeners);
                    break;

                case SkipPositions.Skip2Frame_Prev1:
                    SkipXFrames(-1, bNotifyListeners);
                    break;

                case SkipPositions.Skip2Frame_Prev15:
                    SkipXFrames(-15, bNotifyListeners);
                    break;

                case SkipPositions.Skip2Start:
                    fNewCursorPosition = multipleTrackTimeline.GetTimestampForSkipPosition(skipPos, fCurrentCursorPosition, -1);
                    break;

                case SkipPositions.Skip2VideoItem_Next:
                    fNewCursorPosition = multipleTrackTimeline.GetTimestampForSkipPosition(skipPos, fCurrentCursorPosition, -1);
                    break;

                case SkipPositions.Skip2VideoItem_Prev:
                    fNewCursorPosition = multipleTrackTimeline.GetTimestampForSkipPosition(skipPos, fCurrentCursorPosition, -1);
                    break;
            }

            if (fNewCursorPosition >= 0 && utils.IsDoubleNotEqual(fNewCursorPosition, fCurrentCursorPosition, 0.00001))
                GotoTime(fNewCursorPosition);
        }

        /// <summary>
        /// Explicit interface member that forwards to the control's own Background.
        /// </summary>
        System.Windows.Media.Brush ITimelinePanel.Background
        {
            get { return Background; }
            set { Background = value; }
        }

        #endregion

    }
}
