/*
 * Hosts a multi-track timeline and adds a time cursor, a mouse marker and zooming on top of it,
 * turning mouse, wheel and skip commands into cursor moves and scale changes. Item-action,
 * drag-drop and dropped-URI events from the inner timeline are forwarded to this control's own
 * listeners. Changing the Scale dependency property runs a callback that records an anchor time at
 * the old scale, pushes the new scale into the tracks, then scrolls so the anchor stays in place.
 * The cursor time is kept under a lock and clamped to the total duration. Autoscale fits all items
 * to the width until the user zooms by hand, and BeginUpdate/EndUpdate postpone it during batch
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;


using MovieStudio.Controls;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interfaces;

using MovieStudio.Classes;
using System.Windows.Media.Animation;
using MovieStudio.TimelinePanel.Events;
using MovieStudio.Classes.TransferItems;
using MovieStudio.TimelinePanel.InnerItems;

namespace MovieStudio.TimelinePanel
{
    /// <summary>
    /// Interaction logic for TimelinePanel.xaml
    /// </summary>
    public partial class TimelinePanel : NotifyPropertyChangedUserControl, IZoomableTimelinePanel, ITimelinePanel, ICursorHandlingProvider
    {
        /// <summary>
        /// Guards every read and write of m_fCursorPosition in this class, including the reset in
        /// the Loaded handler and the reads in the skip helpers.
        /// </summary>
        private Object m_CursorPositionLock = new object();

        /* we have multiple timeline panel layers, we only allow 
         * drag and drop on one panel at a time
         * this variable keeps that panel which is allowed to hamdle the drag and drop
         */ 
        private ITimelineTrack m_CurrentActionDragDropPanel;

        /// <summary>
        /// Cursor time in timeline units. doSetCursorPosition and the Loaded handler keep it within
        /// 0 to GetTotalDuration().
        /// </summary>
        private double m_fCursorPosition;
        /// <summary>
        /// Marker that follows the mouse over empty areas. positionControl is the marker drawn at
        /// the cursor time; both are hit-test invisible overlays.
        /// </summary>
        private MouseControl mouseControl;
        private MouseControl positionControl;
        /// <summary>
        /// True from a mouse press near the cursor on a track that allows cursor dragging until the
        /// following mouse-up.
        /// </summary>
        private bool m_bInCursorEditing;
        /// <summary>
        /// Absolute screen x of the cursor taken at the press that started cursor editing. It stays
        /// -1 until the first such press, and mouse-up only uses it when it is above 0.
        /// </summary>
        private double m_fLastCursorPosition;
        /// <summary>
        /// Non-null exactly while the routed action-menu handler is registered, so it is never
        /// added twice or removed when absent.
        /// </summary>
        private TimelineBaseItem.ActionMenuClickedHandler m_actionHandler;
        /// <summary>
        /// Passed to every track created by the constructor and AddTrack.
        /// </summary>
        private ScrollViewer m_HeaderScrollViewer;

        #region scaling of timeline panel
        /// <summary>
        /// The default scale is 1.0. Every value change goes through onScaleChangedCallback, which
        /// keeps the view anchored while zooming.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(TimelinePanel), new PropertyMetadata(1.0, new PropertyChangedCallback(onScaleChangedCallback)));
        public static void onScaleChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {            
            TimelinePanel panel = (TimelinePanel)d;

            double oldValue = (double)e.OldValue;
            double newValue = (double)e.NewValue;

            // A NaN or infinite scale becomes 0, and the check below then skips the update, so the
            // tracks never receive an unusable scale.
            if (double.IsNaN(newValue) || double.IsInfinity(newValue))
            {
                newValue = 0.0;
            }

            if (newValue > 0.0)
            {
                // The anchor time is computed with the old scale and the scroll is restored with
                // the new one, so the point under the mouse, or the cursor or viewport middle when
                // Ctrl was held, stays on screen.
                panel.PushCursorPosition(oldValue);
                panel.HandleUpdateScale(newValue);
                panel.PopCursorPosition(newValue);
            }            
        }

        /// <summary>
        /// Maps the interface's Background to the control's own Background property.
        /// </summary>
        Brush ITimelinePanel.Background
        {
            get
            {
                return base.Background;
            }
            set
            {
                base.Background = value;
            }
        }

        public double Scale
        {
            get { 
                return (double)GetValue(ScaleProperty); 
            }
            set 
            {
                // Clamps to MinPanelScaleValue..MaxPanelScaleValue before storing. Every path
                // through this setter, including autoscale and ZoomPlus/ZoomMinus, is therefore
                // bounded.
                SetScaleAnimation(Math.Min(GlobalDefines.MaxPanelScaleValue, Math.Max(GlobalDefines.MinPanelScaleValue, value))); 
            }
        }

        public void SetScaleAnimation(double fTargetScale)
        {
            // Stores the value without clamping and triggers onScaleChangedCallback. The Scale01
            // notification lets bindings to the 0..1 zoom factor re-read it.
            this.SetValue(ScaleProperty, fTargetScale);
            this.firePropertyChanged("Scale01");
        }

        #endregion

        #region cursor handling        
        /// <summary>
        /// Listeners can reject a new position by clearing IsPositionOk. UpdateCursorPosition then
        /// skips updating the items and the marker.
        /// </summary>
        public event System.EventHandler<PositionChangedEventArgs> OnCursorPositionChanged;
        public event System.EventHandler<MousePositionChangedEventArgs> OnMousePositionChanged;
        public event System.EventHandler<OnUpdateEventArgs> OnUpdateChanged;
        public event System.EventHandler OnItemsChanged;

        public event System.EventHandler<ZoomChangedEventArgs> OnZoomChanged;

        public event System.EventHandler<ItemActionEventArgs> OnItemAction;

        public event System.EventHandler<UriItemDroppedEventArgs> OnUriItemDropped;

        #endregion

        #region for scaling we push and pop the world positions on the mouse pointer
        /// <summary>
        /// Time under the zoom anchor. PushCursorPosition writes it at the old scale and
        /// PopCursorPosition reads it at the new one.
        /// </summary>
        private double m_fWorldCenterOfZoom;
        /// <summary>
        /// Mouse x relative to the viewport when a pointer-anchored zoom starts. The scroll is
        /// chosen so that the anchor time lands at this x again.
        /// </summary>
        private double m_fScreenPosOfZoom;
        /// <summary>
        /// Set by the wheel handler just before it changes the scale, and cleared at the end of
        /// PopCursorPosition. Scale changes from other paths therefore anchor on the mouse pointer.
        /// </summary>
        private bool m_bCtrlPressedOnMouseWheel;
        #endregion

        #region block update
        /// <summary>
        /// Set between BeginUpdate and EndUpdate. While set, add, delete and replace skip
        /// autoscale, preview and focus. It is a single flag, so the first EndUpdate clears it.
        /// </summary>
        private bool m_bBlockUpdate;
        /// <summary>
        /// While true, UpdateAutoscale does nothing. The wheel, ZoomPlus/ZoomMinus and SetZoomScale
        /// set it. It is cleared when the timeline has no items and by RemoveAllItems(true).
        /// </summary>
        private bool m_bManualZoomChange;    // set to true if scale value has been changed by user
        #endregion

        /// <summary>
        /// Once set by AutoUpdatePreview it is not cleared anywhere here. Only the first call sends
        /// the full cursor update.
        /// </summary>
        private bool m_bAutoUpdatePreview;

        #region constructor / destructor        
        public TimelinePanel(ScrollViewer HeaderScrollViewer)
        {            
            m_HeaderScrollViewer = HeaderScrollViewer;

            // Focus is needed so keyboard skip commands reach the panel. The focus rectangle is
            // suppressed.
            this.Focusable = true;            
            this.FocusVisualStyle = null;

            InitializeComponent();

            // Each reorganisation raises OnItemsChanged and refreshes the empty-timeline hint and
            // the manual-zoom flag.
            this.multipleTrackTimeline.OnOrganizeItems += new EventHandler(multipleTrackTimeline_OnOrganizeItem);            
            this.multipleTrackTimeline.OnItemAction += new EventHandler<ItemActionEventArgs>(multipleTrackTimeline_OnItemAction);

            this.multipleTrackTimeline.OnDragDropState += new System.EventHandler<DragDropStateChangedEventArgs>(multipleTrackTimeline_OnDragDropState);

            this.multipleTrackTimeline.OnUriItemDropped += new System.EventHandler<UriItemDroppedEventArgs>(multipleTrackTimeline_OnUriItemDropped);

            // Initial marker heights, cursor reset, zoom fit and the first notifications happen on
            // Loaded, when ActualHeight and ActualWidth are known.
            this.Loaded += new RoutedEventHandler(TimelinePanel_Loaded);

            this.PreviewMouseMove += new System.Windows.Input.MouseEventHandler(TimelinePanel_PreviewMouseMove);
            this.PreviewMouseUp += new MouseButtonEventHandler(TimelinePanel_PreviewMouseUp);
            this.PreviewMouseDown += new MouseButtonEventHandler(TimelinePanel_PreviewMouseDown);
            this.PreviewMouseWheel += new MouseWheelEventHandler(TimelinePanel_PreviewMouseWheel);
            this.MouseLeave += new System.Windows.Input.MouseEventHandler(TimelinePanel_MouseLeave);

            this.multipleTrackTimeline.SizeChanged += new SizeChangedEventHandler(multipleTrackTimeline_SizeChanged);
            
            /* add track to create the first track, which will be always there */            
           this.multipleTrackTimeline.AddTrack(this, HeaderScrollViewer);

            // Both markers are added to ChildContainer over the timeline. They are hit-test
            // invisible, so clicks and moves still reach the tracks below.
            mouseControl = new MouseControl(MouseControl.ControlType.ct_mouse);
            positionControl = new MouseControl(MouseControl.ControlType.ct_position);

            mouseControl.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            mouseControl.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            positionControl.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            positionControl.VerticalAlignment = System.Windows.VerticalAlignment.Top;

            this.ChildContainer.Children.Add(mouseControl);
            this.ChildContainer.Children.Add(positionControl);

            mouseControl.IsHitTestVisible = false;
            positionControl.IsHitTestVisible = false;

            // init local vars for zoom
            m_fWorldCenterOfZoom = 0.0;
            // No zoom anchor exists yet. The first scale change computes one in
            // PushCursorPosition.
            m_fScreenPosOfZoom = 0.0;
            m_bCtrlPressedOnMouseWheel = false;

            m_bBlockUpdate = false;
            m_bManualZoomChange = false;
            m_bAutoUpdatePreview = false;
            m_bInCursorEditing = false;
            // -1 makes the mouse-up fallback, which requires a value above 0, do nothing until a
            // cursor drag has started.
            m_fLastCursorPosition = -1.0;

            // The action-menu handler is registered only while the panel is visible. The call
            // below sets the initial state from the current visibility.
            this.IsVisibleChanged += new System.Windows.DependencyPropertyChangedEventHandler(TimelinePanel_IsVisibleChanged);
            m_actionHandler = null;

            this.HandleRegisterActionMenuClickedHandler(this.IsVisible);
        }

        private void TimelinePanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.HandleRegisterActionMenuClickedHandler((bool)e.NewValue);
        }

        private void HandleRegisterActionMenuClickedHandler(bool bIsVisible)
        {
            // Adds the handler only when visible and not yet added, and removes it only when
            // hidden and present. Repeated calls with the same state change nothing.
            if (bIsVisible && (m_actionHandler == null))
            {
                m_actionHandler = TimelineItem_OnActionMenuClicked;
                this.AddHandler(TimelineBaseItem.OnActionMenuClickedEvent, m_actionHandler);
            }
            else if (!bIsVisible && (m_actionHandler != null))
            {
                this.RemoveHandler(TimelineBaseItem.OnActionMenuClickedEvent, m_actionHandler);
                m_actionHandler = null;
            }
        }

        private void TimelineItem_OnActionMenuClicked(object sender, TimelineBaseItem.ActionMenuClickedRoutedEventArgs e)
        {
            // Marked handled so the routed event does not bubble further once this panel has
            // turned it into OnItemAction.
            e.Handled = true;

            ItemActionMenuItem menuItem = e.ActionMenu;
            ITimelineItem item = e.OriginalSource as ITimelineItem;

            // A menu click from a source that is not an ITimelineItem, or without a menu, is
            // ignored.
            if ((item == null) || (menuItem == null))
            {
                return;
            }

            if (menuItem.NeedsCursorInsideItem)
            {
                // The item is selected before the range check. A click with the cursor outside the
                // item still changes the selection but raises no action.
                this.multipleTrackTimeline.ForceSingleItemSelection(item, true);

                // Offset of the cursor into the item. With start 10 and duration 4, a cursor at 12
                // gives 2 and raises the action, while a cursor at 10 or 15 gives 0 or 5 and
                // returns.
                double xPosOnItem = this.GetCursorPosition() - item.Data.StartTime;
                if ((xPosOnItem <= 0.0) || (xPosOnItem > item.Data.Duration))
                {
                    return;
                }

                if (this.OnItemAction != null)
                {
                    ItemData data = item.GetClonedItemDataForActionButton(menuItem);

                    this.OnItemAction(this, new ItemActionEventArgs(data, menuItem.ActionCommand, xPosOnItem));
                }

                return;
            }

            this.multipleTrackTimeline.ForceSingleItemSelection(item, false);

            if (this.OnItemAction != null)
            {
                ItemData data = item.GetClonedItemDataForActionButton(menuItem);

                // -1 tells listeners there is no position on the item for this action.
                this.OnItemAction(this, new ItemActionEventArgs(data, menuItem.ActionCommand, -1));
            }
        }

        private void multipleTrackTimeline_OnDragDropState(object sender, DragDropStateChangedEventArgs e)
        {            
            // Null args are ignored. Start, end and drop are the only states acted on, and others
            // pass through the switch unhandled.
            if (null == e)
            {
                return;
            }

            switch (e.State)
            {
                case DragAndDropState.DragStart:
                    DragDropStartedEventArgs ddsea = e as DragDropStartedEventArgs;
                    // The help overlay is created and shown only when the drag asks for it.
                    // DragEnd always runs the hide storyboard.
                    if ((null != ddsea) && ddsea.DisplayHelpOverlay)
                    {
                        this.helpoverlaycontent.Content = new DragDropHelpOverlay();
                        this.BeginStoryboard((Storyboard)this.Resources["ShowHelpOverlay"]);
                    }
                    break;

                case DragAndDropState.DragEnd:
                    // The track sort index from the event goes to the inner timeline, which
                    // finishes the drag before the overlay is hidden.
                    this.multipleTrackTimeline.HandleDragAndDropEnd(e.TrackSortIndex);
                    this.BeginStoryboard((Storyboard)this.Resources["HideHelpOverlay"]);
                    break;

                case DragAndDropState.ItemDropped:
                    DragDropDroppedEventArgs dddea = e as DragDropDroppedEventArgs;
                    // Autoscale runs only when the drop actually added items. Any manual zoom
                    // still wins inside UpdateAutoscale.
                    if ((null != dddea) && dddea.ItemsAdded)
                    {
                        UpdateAutoscale();
                    }
                    break;
            }
        }

        private void TimelinePanel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Remembered for PushCursorPosition and PopCursorPosition. With Ctrl held, the zoom
            // centres on the cursor instead of the mouse pointer.
            this.m_bCtrlPressedOnMouseWheel = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

            // A nonzero stored setting reverses the wheel direction.
            int nDelta = (MainWindow.Instance.LoadInt(GlobalDefines.REG_REVERSE_MOUSEWHEEL, 0) != 0)
                ? -e.Delta
                : e.Delta;

            // The wheel works in the 0..1 zoom factor space, not on the raw scale. A factor of 0.5
            // becomes 0.54 or 0.46, and a delta of 0 counts as down.
            double fScale = GetZoomScale();

            // Up: 120, Down -120
            if (nDelta > 0)
            {
                fScale+=0.04;
            }
            else
            {
                fScale-=0.04;
            }

            // Clamped to 0..1 so SetZoomScale maps it into the Min..Max scale range.
            if (fScale > 1.0) fScale = 1.0;
            if (fScale < 0.0) fScale = 0.0;

            SetZoomScale(fScale);
        }

        /// <summary>
        /// Re-raises the inner timeline's drop with this panel as sender, without changing the
        /// args.
        /// </summary>
        private void multipleTrackTimeline_OnUriItemDropped(object sender, UriItemDroppedEventArgs e)
        {
            if (OnUriItemDropped != null)
            {
                OnUriItemDropped(this, e);
            }
        }
        
        private void multipleTrackTimeline_OnItemAction(object sender, ItemActionEventArgs e)
        {
            if (OnItemAction != null)
            {
                // A negative TimeOnItem means no position was given. The offset of the cursor into
                // the item is used instead.
                if (e.TimeOnItem < 0.0)
                {
                    // automatically set the mouse position on item
                    e.TimeOnItem = GetCursorPosition() - e.Item.StartTime;
                }

                // check if mouse time is really on item
                if ((e.TimeOnItem < 0.0) || (e.TimeOnItem > e.Item.Duration))
                {
                    // set timeOnItem to item mid
                    e.TimeOnItem = e.Item.Duration / 2;
                }

                // The args are changed in place before forwarding. With start 10, duration 4 and
                // cursor 20, the offset 10 exceeds 4, so listeners get 2 (the middle).
                OnItemAction(this, e);
            }
        }
        
        private void multipleTrackTimeline_OnOrganizeItem(object sender, System.EventArgs e)
        {
            if (OnItemsChanged != null)
            {
                // Raised with null event args, so listeners must not dereference them.
                OnItemsChanged(this, null);
            }

            updateDragDropitemsInHereState();
        }

        private void updateDragDropitemsInHereState()
        {
            var hasItems = this.multipleTrackTimeline.HasTrackItems;

            // if there are no more items, we change back to auto scale
            if (!hasItems)
            {
                m_bManualZoomChange = false;
            }
            
            // The drop hint fades out as soon as any track has items and fades back in when all
            // are gone.
            if (hasItems)
            {
                this.dragDropItemsInHere.FadeOut();
            }
            else
            {
                this.dragDropItemsInHere.FadeIn();
            }
        }
        #endregion

        #region ITimelinePanel members
        public bool IsZoomable
        {
            // Always true. This panel supports zooming.
            get { return true; }
        }

        #endregion

        #region cursor position handling
        public void SetCursorPosition(double fPosition, bool bNotifyListeners)
        {
            // The time is clamped first, so the scroll logic below works on the stored value, not
            // the requested one.
            doSetCursorPosition(fPosition);

            double fPos = getCursorScreenXPosition();
            // fDist is the cursor's x relative to the left edge of the viewport. It is negative
            // when the cursor lies left of the view.
            double fDist = fPos - this.multipleTrackTimeline.ScrollViewer.HorizontalOffset;

            // Near or past the left edge, the view scrolls so the cursor sits DRAG_SCROLL_OFFSET
            // in from the left. Math.Min allows this branch only to scroll left.
            if ((fDist < GlobalDefines.DRAG_SCROLL_OFFSET) && (this.multipleTrackTimeline.ScrollViewer.HorizontalOffset > 0))
            {
                fPos = Math.Min(this.multipleTrackTimeline.ScrollViewer.HorizontalOffset, fPos - GlobalDefines.DRAG_SCROLL_OFFSET);
                this.multipleTrackTimeline.ScrollToHorizontalOffset(fPos);
            }
            else
            {
                // fDist becomes the distance past the right edge. With offset 500, viewport 800
                // and cursor x 1400, it is 100, so the view scrolls to
                // 1400-800+DRAG_SCROLL_OFFSET, capped at ScrollableWidth.
                fDist -= this.multipleTrackTimeline.ScrollViewer.ViewportWidth;

                if (fDist > 0.0)
                {
                    fPos = Math.Min(this.multipleTrackTimeline.ScrollViewer.ScrollableWidth, fPos - this.multipleTrackTimeline.ScrollViewer.ViewportWidth + GlobalDefines.DRAG_SCROLL_OFFSET);
                    this.multipleTrackTimeline.ScrollToHorizontalOffset(fPos);
                }
            }

            // Notifies listeners when requested and marks the update as a click, so items react as
            // to a click.
            this.UpdateCursorPosition(bNotifyListeners, false, true);
        }

        private void doSetCursorPosition(double fNewPosition)
        {
            lock (m_CursorPositionLock)
            {
                // With a total duration of 0 every position becomes 0. Negative times become 0,
                // and times past the end become the end.
                m_fCursorPosition = Math.Min(Math.Max(0, fNewPosition), GetTotalDuration());
            }
        }

        public double GetCursorPosition()
        {
            lock (m_CursorPositionLock)
            {
                return m_fCursorPosition;
            }
        }

        protected double getCursorScreenXPosition()
        {
            lock (m_CursorPositionLock)
            {                
                // Returns the absolute x in the scrolled content, not relative to the viewport.
                // Callers subtract HorizontalOffset for viewport coordinates.
                return multipleTrackTimeline.TimeToScreenPos(m_fCursorPosition, Scale, true);
            }
        }

        public bool IsEditingBlocked()
        {
            // True while the user drags the cursor, meaning a press near the cursor has not yet
            // been released.
            return m_bInCursorEditing;
        }

        public bool IsMouseNearCursorPos(System.Windows.Point ptOverStoryboardTimeline, ref double fCursorXPosition)
        {
            // Points outside tracks and the time panel never count as near the cursor.
            if (multipleTrackTimeline.GetEventPositionForPoint(ptOverStoryboardTimeline).m_MouseEventPosition == MultipleTrackTimelinePanel.MouseEventPosition.MouseEventPosition_Outside)
            {
                return false;
            }

            // Converts the viewport-relative point into content coordinates, matching
            // getCursorScreenXPosition.
            double fAbsScreenPosX = ptOverStoryboardTimeline.X + this.multipleTrackTimeline.ScrollViewer.HorizontalOffset;

            return this.IsMouseNearCursorPos(fAbsScreenPosX, ref fCursorXPosition);
        }

        public bool IsMouseNearCursorPos(double fAbsScreenPosX, ref double fCursorXPosition)
        {
            // The cursor x is written to the ref argument even when the result is false.
            fCursorXPosition = getCursorScreenXPosition();

            // A strict comparison, so a distance of exactly SNAP_DELTA does not count as near.
            if (Math.Abs(fCursorXPosition - fAbsScreenPosX) < GlobalDefines.SNAP_DELTA)
            {
                return true;
            }

            return false;
        }

        private void UpdateCursorPosition(bool bNotifyListeners, bool bMouseMove, bool bMouseClick)
        {
            // The position is read once. Listeners see that value even if the cursor changes
            // during notification.
            double fPos = GetCursorPosition();
            bool bPosOk = true;

            // first of all notify all listeners that the cursor position has changed
            if (bNotifyListeners)
            {
                if (OnCursorPositionChanged != null)
                {
                    PositionChangedEventArgs PosChEventArgs = new PositionChangedEventArgs(fPos, bPosOk);
                    OnCursorPositionChanged(this, PosChEventArgs);

                    // A listener can reject the position. The stored cursor time is then kept but
                    // items and the marker are not refreshed.
                    bPosOk = PosChEventArgs.IsPositionOk;
                }
            }

            // secondly all items update their state if cursor position is handled
            if (bPosOk)
            {
                // Items refresh before the marker moves. The two flags tell them whether this
                // comes from a mouse move or a click.
                multipleTrackTimeline.UpdateItemsOnCursorPositionChanged(fPos, bMouseMove, bMouseClick);

                // third, update the GUI            
                fPos = getCursorScreenXPosition();
                fPos -= this.multipleTrackTimeline.ScrollViewer.HorizontalOffset;
                // Centres the marker on the cursor by shifting it half its desired width to the
                // left.
                this.positionControl.RenderTransform = new System.Windows.Media.TranslateTransform(fPos - positionControl.DesiredSize.Width / 2, 0);
                // Hidden when the cursor is scrolled out of view, on either side of the viewport.
                this.positionControl.Visibility = ((fPos >= 0) && (fPos <= this.multipleTrackTimeline.ScrollViewer.ViewportWidth)) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            }            
        }
        #endregion

        #region handling event
        void multipleTrackTimeline_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Both markers are kept shorter than the timeline by the system horizontal scroll-bar
            // height.
            this.mouseControl.Height = e.NewSize.Height - System.Windows.Forms.SystemInformation.HorizontalScrollBarHeight;
            this.positionControl.Height = e.NewSize.Height - System.Windows.Forms.SystemInformation.HorizontalScrollBarHeight;
        }

        private void TimelinePanel_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The mouse marker shows again on the next move over an empty area.
            this.mouseControl.Visibility = System.Windows.Visibility.Hidden;
        }        

        private void TimelinePanel_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ITimelineItem realTopMostItem = null;

            // find out where the mouse-click 'only' has happened
            MultipleTrackTimelinePanel.MousePosition eventPos = multipleTrackTimeline.GetEventPositionForPoint(e.GetPosition(this.multipleTrackTimeline));

            // for normal cursor handling with mouse click
           if (!m_bInCursorEditing)
            {
                // Without cursor editing, a click on the time panel selects the topmost item
                // there, or clears the selection when none is found, and moves the cursor.
                realTopMostItem = multipleTrackTimeline.GetTopMostItemAtEventPoint(eventPos.m_MousePosOnPanelOrTrack, eventPos.m_MouseEventPosition, eventPos.m_nTrackIndex, TimelineFilterValues.FilterBaseItem);

                if (eventPos.m_MouseEventPosition == MultipleTrackTimelinePanel.MouseEventPosition.MouseEventPosition_OverTimePanel)
                {
                    multipleTrackTimeline.ForceSingleItemSelection(realTopMostItem, true);
                    SetCursorPosition(multipleTrackTimeline.ScreenPosToTime(eventPos.m_MousePosOnPanelOrTrack.X, Scale, true), true);
                }
                else if((eventPos.m_MouseEventPosition != MultipleTrackTimelinePanel.MouseEventPosition.MouseEventPosition_Outside && realTopMostItem == null ))
                {                    
                    // On a track, the cursor moves only when the click hits no item. Clicks on
                    // items leave the cursor where it is.
                    SetCursorPosition(multipleTrackTimeline.ScreenPosToTime(eventPos.m_MousePosOnPanelOrTrack.X, Scale, false), true);
                }
            }
           else // cursor editing
           {
               // While editing, the release point decides the new cursor time. Listeners are
               // notified only here, because moves during the drag do not notify.
               if (eventPos.m_MouseEventPosition != MultipleTrackTimelinePanel.MouseEventPosition.MouseEventPosition_Outside)
               {
                    // mouse is over timeline
                    bool bIsOverTimePanel = (eventPos.m_MouseEventPosition == MultipleTrackTimelinePanel.MouseEventPosition.MouseEventPosition_OverTimePanel);

                    // Inside a track the item search ignores the track index and uses only x (the
                    // flag is true); over the time panel the flag is false.
                    realTopMostItem = multipleTrackTimeline.GetTopMostItemAtXPos(eventPos.m_MousePosOnPanelOrTrack.X, !bIsOverTimePanel, TimelineFilterValues.FilterBaseItem);

                    multipleTrackTimeline.ForceSingleItemSelection(realTopMostItem, true);
                    SetCursorPosition(multipleTrackTimeline.ScreenPosToTime(eventPos.m_MousePosOnPanelOrTrack.X, Scale, bIsOverTimePanel), true);
                }
                else if (m_CurrentActionDragDropPanel != null && m_fLastCursorPosition > 0.0)
               {
                   // position of mouse is not reliable, for instance if user moves cursor out of timeline-panel while editing, position of mouse can not be calculated
                    // so we take the last position
                    realTopMostItem = m_CurrentActionDragDropPanel.GetTopMostItemAtXPos(m_fLastCursorPosition, true, TimelineFilterValues.FilterBaseItem);
                   
                    // Uses the x saved at the press, not the last drag position. A release outside
                    // the panel selects and jumps to where the drag started.
                    m_CurrentActionDragDropPanel.ForceSingleItemSelection(realTopMostItem, true, true /* notify so that filter panels and so on are updated */);

                    SetCursorPosition(multipleTrackTimeline.ScreenPosToTime(m_fLastCursorPosition, Scale, false), true);
                }

                // The editing state and capture end on every release during editing, whether or
                // not a new position was set.
                m_bInCursorEditing = false;
                m_CurrentActionDragDropPanel = null;

                // Releases the capture taken at mouse-down so other controls receive mouse input
                // again.
                System.Windows.Input.Mouse.Capture(null);
            }
        }

        /// <summary>
        /// A press only starts cursor dragging on a track that allows it and within SNAP_DELTA of
        /// the cursor. The press x is stored for the mouse-up fallback, and capturing the mouse on
        /// the panel itself keeps moves and the release coming even outside the panel.
        /// </summary>
        private void TimelinePanel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // take focus on mouse pressed to make keyboard skipping work
            this.Focus();

            // Filled by IsMouseNearCursorPos with the cursor's absolute x and stored below if
            // editing starts.
            double fCursorXPosition = 0.0;

            // find out where the track/panel position the mouse-button has pressed down
            MultipleTrackTimelinePanel.MousePosition eventPos = multipleTrackTimeline.GetEventPositionForPoint(e.GetPosition(this.multipleTrackTimeline));
            // The track under the press is remembered. Mouse-up uses it as the selection target
            // when the release happens outside the timeline.
            if (eventPos.m_MouseEventPosition != MultipleTrackTimelinePanel.MouseEventPosition.MouseEventPosition_Outside)
            {
                m_CurrentActionDragDropPanel = multipleTrackTimeline.GetTrackByTrackIndex(eventPos.m_nTrackIndex);
            }
            else
            {
                m_CurrentActionDragDropPanel = null;
            }

            // start editing the cursor
            if (m_CurrentActionDragDropPanel != null && m_CurrentActionDragDropPanel.PositionCursorDraggingAllowed() && IsMouseNearCursorPos(e.GetPosition(this.multipleTrackTimeline), ref fCursorXPosition))
            {
                m_bInCursorEditing = true;
                m_fLastCursorPosition = fCursorXPosition;
                System.Windows.Input.Mouse.Capture(this);
            }
        }

        private void TimelinePanel_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Scroll syncing runs on every move, whether or not editing is active.
            this.multipleTrackTimeline.UpdateScrollPos();

            bool bIsAnyItemAtPos = multipleTrackTimeline.IsAnyItemAtPos(e, TimelineFilterValues.FilterBaseItem);
            
            // The mouse marker hides over items and during cursor editing, so it does not overlap
            // them.
            this.mouseControl.Visibility = ((bIsAnyItemAtPos == true) || (m_bInCursorEditing == true)) ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;

            // cursor editing ?
            if (m_bInCursorEditing)
            {
                System.Windows.Point ptOverStoryBoardTimeline = e.GetPosition(this.multipleTrackTimeline);

                // do not notify the changes now !
                doSetCursorPosition( multipleTrackTimeline.ScreenPosToTime(ptOverStoryBoardTimeline.X, Scale, true));
            }            
            
            if (bIsAnyItemAtPos == false)
            {
                // Positioned in this control's coordinates and centred on the mouse, like the
                // cursor marker.
                this.mouseControl.RenderTransform = new System.Windows.Media.TranslateTransform(e.GetPosition(this).X - mouseControl.DesiredSize.Width / 2, 0);
            }

            if (OnMousePositionChanged != null)
            {
                OnMousePositionChanged(this, new MousePositionChangedEventArgs(e.GetPosition(this)));
            }

            // always update everything (also on timer event)
            UpdateCursorPosition(false, true, false);
        }
                
        private void TimelinePanel_Loaded(object sender, RoutedEventArgs e)
        {            
            // Initial heights use the full ActualHeight. Later size changes subtract the
            // scroll-bar height.
            this.mouseControl.Height = multipleTrackTimeline.ActualHeight;
            this.positionControl.Height = multipleTrackTimeline.ActualHeight;

            lock (m_CursorPositionLock)
            {
                m_fCursorPosition = 0.0;
            }
            // Fits the scale to the content without changing whether the user has zoomed by hand.
            ZoomFit();

            // send the current scale
            if (OnZoomChanged != null)
            {
                // Sends the current scale explicitly, because the fit may leave Scale unchanged
                // and then no callback fires.
                OnZoomChanged(this, new ZoomChangedEventArgs(this.Scale) );
            }

            // send the current cursor position
            UpdateCursorPosition(true, true, true);            
        }
        #endregion

        private void UpdateAutoscale()
        {
            // A manual zoom blocks every autoscale path: drops, adds, deletes, replaces and
            // EndUpdate.
            if (m_bManualZoomChange)
            {
                return;
            }

            if (this.ActualWidth > 0.0)
            {
                // calc auto scale of panel width up to total duration of items in storyboard
                // but only if no level change was done by user
                double fTotalDuration = GetTotalDuration() * 1.05;

                // The 1.05 factor leaves roughly 5% free space. Width 1000 and duration 100 give
                // 1000/105, about 9.52 pixels per time unit. An empty or zero-length timeline
                // keeps its scale.
                if (fTotalDuration > 0.00001)
                {
                    // Goes through the clamping setter, which does not set m_bManualZoomChange, so
                    // later autoscales keep running.
                    Scale = this.ActualWidth / fTotalDuration;
                }
            }
        }

        #region scale handling
        private void HandleUpdateScale(double fScale)
        {
            // The tracks get the new scale before listeners hear of it, so handlers reading the
            // timeline see the new geometry.
            multipleTrackTimeline.setScale(fScale);

            // send the current scale
            if (OnZoomChanged != null)
            {
                OnZoomChanged(this, new ZoomChangedEventArgs(fScale));
            }

            // send the current cursor position
            UpdateCursorPosition(false, true, true);
        }

        private void PushCursorPosition(double fScale)
        {
            if (!m_bCtrlPressedOnMouseWheel)
            {
                // save world coord of the mouse pointer
                Point ptMouse = System.Windows.Input.Mouse.GetPosition(this.multipleTrackTimeline);
                m_fScreenPosOfZoom = ptMouse.X;

                // The viewport X is the current horizontal offset. Adding the viewport-relative
                // mouse x gives the absolute position to convert into time.
                Rect rcViewPort = multipleTrackTimeline.GetViewPortRect();
                m_fWorldCenterOfZoom = multipleTrackTimeline.ScreenPosToTime(rcViewPort.X + m_fScreenPosOfZoom, fScale, false);
            }
            else
            {
                Rect rcViewPort = multipleTrackTimeline.GetViewPortRect();
                // Converts the cursor time to absolute x at the old scale for the visibility test
                // below.
                double fAbsoluteCursorPos = GetCursorPosition() * fScale;
                
                // is cursor within current view port ?
                if ((fAbsoluteCursorPos > 0) && (rcViewPort.X < fAbsoluteCursorPos) && ((rcViewPort.Width + rcViewPort.X) > fAbsoluteCursorPos))
                {
                    m_fWorldCenterOfZoom = GetCursorPosition();
                }
                else
                {
                    // calc middle of current viewport
                    double fAbsoluteMidPos = rcViewPort.Width / 2 + rcViewPort.X;
                    m_fWorldCenterOfZoom = multipleTrackTimeline.ScreenPosToTime(fAbsoluteMidPos, fScale, false);
                }
            }
        }

        private void PopCursorPosition(double fScale)
        {
            if (!m_bCtrlPressedOnMouseWheel)
            {
                // pop world coord of the mouse pointer
                double off = multipleTrackTimeline.TimeToScreenPos(m_fWorldCenterOfZoom, fScale, true) - m_fScreenPosOfZoom;
                // Scrolls so the anchor time lands under the same mouse x at the new scale.
                multipleTrackTimeline.ScrollToHorizontalOffset(off);
            }
            else
            {
                // keep mouse pos after zoom
                double absoluteMidPos = multipleTrackTimeline.TimeToScreenPos(m_fWorldCenterOfZoom, Scale, true);
                // Half the viewport width, so the anchor time ends up centred after the zoom.
                double viewportSize = this.multipleTrackTimeline.ScrollViewer.ViewportWidth / 2;
                double scrollPos = absoluteMidPos - viewportSize;
                // The return value is the scroll offset the timeline actually applied. The marker
                // below uses it rather than the requested one.
                scrollPos = multipleTrackTimeline.ScrollToHorizontalOffset(scrollPos);

                // Scroll position may have been corrected

                // adjust cursor position
                double fPos = getCursorScreenXPosition();

                fPos -= scrollPos;
                this.positionControl.RenderTransform = new System.Windows.Media.TranslateTransform(fPos - positionControl.DesiredSize.Width / 2, 0);
                // Only the left bound is checked here. A cursor past the right edge still counts
                // as visible until the next UpdateCursorPosition.
                this.positionControl.Visibility = ((fPos >= 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden);
            }

            // Cleared so the next scale change defaults to anchoring on the mouse pointer.
            m_bCtrlPressedOnMouseWheel = false;
        }

        public void SetZoomScale(double fFactor)
        {               
            m_bManualZoomChange = true;
            // Quadratic mapping gives finer steps at low zoom. A factor of 0.5 gives Min + Max/4;
            // a factor of 1 gives Min + Max, which the setter clamps to Max.
            Scale = GlobalDefines.MinPanelScaleValue + GlobalDefines.MaxPanelScaleValue * fFactor * fFactor;
        }

        public double GetZoomScale()
        {
            double scale = Scale;
            if (double.IsNaN(scale) || double.IsInfinity(scale))
            {
                scale = GlobalDefines.MinPanelScaleValue;
            }

            // Inverse of SetZoomScale: Min + Max/4 maps back to sqrt(0.25) = 0.5. Max(0) keeps the
            // root defined if the scale is below Min.
            return Math.Sqrt(Math.Max(0.0, (scale - GlobalDefines.MinPanelScaleValue) / GlobalDefines.MaxPanelScaleValue));            
        }

        public double Scale01
        {
            get { return GetZoomScale(); }
            // Setting the factor counts as a manual zoom and returns focus to the panel for
            // keyboard skipping.
            set{                
                this.SetZoomScale(value);
                this.firePropertyChanged("Scale01");
                this.Focus();
            }
        }

        public void ZoomPlus()
        {           
            m_bManualZoomChange = true;
            // Each step multiplies the scale by 1/0.75, about 1.333 (2.0 becomes about 2.667).
            // ZoomMinus multiplies by 0.75; both are clamped by the setter.
            Scale = 1.0 / 0.75 * Scale;
        }

        public void ZoomMinus()
        {           
            m_bManualZoomChange = true;
            Scale = 0.75 * Scale;
        }

        public void ZoomFit()
        {                                
            // The flag is cleared only around the call, so the fit runs even after a manual zoom
            // and manual mode continues afterwards.
            bool bLastZoomState = m_bManualZoomChange;
            m_bManualZoomChange = false;
            UpdateAutoscale();
            m_bManualZoomChange = bLastZoomState;            
        }
        #endregion

        #region IStoryboardTimeline Members     
        public double GetTimePerPixel()
        {
            // Scale is in pixels per time unit, as autoscale's width/duration shows, so this
            // returns the time covered by one pixel.
            return 1.0 / Scale;
        }
        public void UpdateItemData(ItemData item)
        {
            // Null items are ignored instead of being passed on.
            if (item == null) return;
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

        public List<ItemData> GetTimeLineItemsAtTimeRange(double fTimestamp, double fDistance)
        {
            return multipleTrackTimeline.GetTimeLineItemsAtTimeRange(fTimestamp, fDistance);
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
        public void BeginUpdate()
        {
            // Raised with true here and false in EndUpdate, so listeners can pause their own work
            // during batch edits.
            m_bBlockUpdate = true;
            multipleTrackTimeline.BeginUpdate();

            if (OnUpdateChanged != null)
            {
                OnUpdateChanged(this, new OnUpdateEventArgs(true));
            }
        }
        public void EndUpdate()
        {
            m_bBlockUpdate = false;

            multipleTrackTimeline.EndUpdate();
            // The autoscale skipped during the batch runs once here, unless the user has zoomed by
            // hand.
            UpdateAutoscale();

            if (OnUpdateChanged != null)
            {
                OnUpdateChanged(this, new OnUpdateEventArgs(false));
            }

            // Refreshes the hint and manual-zoom flag, because reorganisation events during the
            // batch may not reflect the final item set.
            updateDragDropitemsInHereState();

            this.Focus();
        }

        public void ReplaceItem(TimelineUtils.ReplaceItem replaceItem, bool bReorganizeItems)
        {
            multipleTrackTimeline.ReplaceItem(replaceItem, bReorganizeItems);

            // if reorganizing not necessary we should also update autoscale
            if (!m_bBlockUpdate)
            {
                UpdateAutoscale();
            }

            if (bReorganizeItems)
            {
                this.Focus();
            }
        }

        public void DeleteItems(List<ItemData> items)
        {
            // The deletion is applied by the inner timeline before the hint state is refreshed, so
            // emptying the timeline resets the manual zoom at once.
            multipleTrackTimeline.DeleteItems(items, true);

            updateDragDropitemsInHereState();

            if (!m_bBlockUpdate)
            {
                UpdateAutoscale();
            }
        }

        private void AutoUpdatePreview()
        {
            // The first call sends a notified cursor update with both move and click flags. Every
            // later call returns here.
            if (m_bAutoUpdatePreview)
            {
                return;
            }

            m_bAutoUpdatePreview = true;
            UpdateCursorPosition(true, true, true);            
        }

        public void AddItemAtNearestCursorPosition(TransferObject  ddo)
        {
            // The sort index of the first selected item. A negative value falls back to 0 below.
            int nSelectedSortIndex = multipleTrackTimeline.getSortIndexOfFirstSelectedItem();
            int nTargetSortIndex = 0;
            // Only when FilterValue has bit 2 or bit 4 set is the target found at the cursor.
            // Otherwise the selected item's index is used directly.
            if ((ddo.FilterValue & 4) > 0 || (ddo.FilterValue & 2) > 0)
            {                
                // Cursor time converted to absolute x at the current scale, the form the
                // x-position searches take.
                double fCursorXPos = GetCursorPosition() * Scale;
                ITimelineItem curItem = null;
                
                // is there an item a) selected and b) at the cursor position ?
                if (nSelectedSortIndex >= 0)
                {
                    // The selected item's track is searched first, so an item there wins over one
                    // at the same time in another track.
                    curItem = multipleTrackTimeline.GetTopMostItemAtXPosFromTrackBySortIndex(nSelectedSortIndex, fCursorXPos, true, TimelineFilterValues.FilterChainedItemData);
                }

                // is there an item at cursor position which could be combined with the item to add ?                    
                if (curItem == null)
                {
                    curItem = multipleTrackTimeline.GetTopMostItemAtXPos(fCursorXPos, true, TimelineFilterValues.FilterChainedItemData);
                }

                // use sortIndex of last found  item at cursor position
                if (curItem != null)
                {
                    // With no matching item at the cursor, the target stays at 0.
                    nTargetSortIndex = curItem.Data.SortIndex;
                }
            } 
            else
            {
                nTargetSortIndex = nSelectedSortIndex;
            }                        
            
            if (nTargetSortIndex < 0)
            {
                nTargetSortIndex = 0;
            }

            // get next track to drop ddo
            InnerDragDropPanel theCorrectTrack = multipleTrackTimeline.GetTrackByItemSortIndex(nTargetSortIndex);
            if (theCorrectTrack == null)
            {
                return;
            }

            // Track reorganisation is requested only outside a batch, matching AddItem.
            theCorrectTrack.AddItemAtNearestCursorPosition(ddo, GetCursorPosition(), !m_bBlockUpdate);

            if (!m_bBlockUpdate)
            {
                UpdateAutoscale();
                AutoUpdatePreview();
                this.Focus();
            }
        }
        
        /// <summary>
        /// Add a ItemData to storyboard
        /// The ItemData is converted into the derived item type
        /// Each ItemData should be used for only one item
        /// Attention: Ownership of item passes to this storyboard object        
        /// </summary>
        /// <param name="itemData">ItemData for the the item to add</param>       
        /// <param name="bCreateGap">define that the timeline-panel should create a gap between items, true if a gap should be created, else false </param>        
        
        public void AddItem(ItemData itemData, bool bCreateGap)
        {
            // A null item is ignored.
            if (itemData == null)
            {
                return;
            }

            if (itemData.SortIndex < 0)
            {
                itemData.SortIndex = 0;
            }

            // Clamps the caller's SortIndex in place to a valid track. An index of 7 with three
            // tracks becomes 2.
            itemData.SortIndex = Math.Min(itemData.SortIndex, multipleTrackTimeline.GetTackCount()-1);

            // get next track to drop item
            InnerDragDropPanel track = multipleTrackTimeline.GetTrackByItemSortIndex(itemData.SortIndex);
            if (null == track)
            {
                return;                
            }

            // With a gap, the track moves existing items aside; without one, no gap is made.
            if (bCreateGap)
            {
                track.AddItem(itemData, !m_bBlockUpdate, true, true, GapCreationMode.GapCreationMode_MoveItems);
            }
            else
            {
                track.AddItem(itemData, !m_bBlockUpdate, true, false, GapCreationMode.GapCreationMode_MakeNoGap);
            }

            // Outside a batch the scale is refitted and the preview updated. Inside one, EndUpdate
            // does the autoscale.
            if (!m_bBlockUpdate)
            {
                UpdateAutoscale();
                AutoUpdatePreview();
                this.Focus();
            }
        }

        /// <summary>
        /// Add a TimelineBaseItem item to storyboard
        /// </summary>
        /// <param name="item">TimelineBaseItem for the the item to add</param>       
        /// <param name="bCreateGap">define that the timeline-panel should create a gap between items, true if a gap should be created, else false </param>        
        public void AddItem(TimelineBaseItem item, bool bCreateGap)
        {   
            // Same flow as the ItemData overload, but the item's Data.SortIndex is clamped and the
            // ready-made item is passed to the track.
            if (item == null)
            {
                return;
            }

            if (item.Data.SortIndex < 0)
            {
                item.Data.SortIndex = 0;
            }

            // Changes the item's own Data.SortIndex, so the caller sees the clamped value.
            item.Data.SortIndex = Math.Min(item.Data.SortIndex, multipleTrackTimeline.GetTackCount() - 1);
            
            // get next track to drop item
            InnerDragDropPanel track = multipleTrackTimeline.GetTrackByItemSortIndex(item.Data.SortIndex);
            if (null == track)
            {
                return;
            }
                        
            if (bCreateGap)
            {
                track.AddItem(item, !m_bBlockUpdate, true, true, GapCreationMode.GapCreationMode_MoveItems);
            }
            else
            {
                track.AddItem(item, !m_bBlockUpdate, true, false, GapCreationMode.GapCreationMode_MakeNoGap);
            }

            // Skipped during a batch. EndUpdate then refits the scale.
            if (!m_bBlockUpdate)
            {
                UpdateAutoscale();
                AutoUpdatePreview();
                this.Focus();
            }
        }

        public void RemoveAllItems(bool bResetToAutoScale)
        {
            // With false, a manual zoom survives the clearing. With true, the next fill is
            // autoscaled.
            if (bResetToAutoScale)
            {
                m_bManualZoomChange = false;
            }

            multipleTrackTimeline.RemoveAllItems();
            this.Focus();
        }

        #endregion

        #region stepping of cursor        
        /// <summary>
        /// the cursor moves to the given time
        /// </summary>
        /// <param name="fPosition"></param>        
        public void GotoTime(double fPosition)
        {            
            // Always notifies listeners and auto-scrolls the cursor into view through
            // SetCursorPosition.
            this.SetCursorPosition(fPosition, true);
            this.Focus();
        }

        private void SkipXSeconds(int nDeltaTime, bool bNotifyListeners)
        {
            double position = 0.0;
            // Reads the position under the lock. GotoTime later clamps the sum, so skipping past
            // either end stops at 0 or the total duration.
            lock (m_CursorPositionLock)
            {
                position = m_fCursorPosition;
            }

            double newPosition = position + nDeltaTime;

            GotoTime(newPosition);
        }

        private void SkipXFrames(int nFrameCount, bool bNotifyListeners)
        {
            double position = 0.0;
            // Reads the position under the lock. GotoTime later clamps the result into range.
            lock (m_CursorPositionLock)
            {
                position = m_fCursorPosition;
            }
            
            // Frame rate
            double fFrameTime = ((double)MainWindow.Instance.Settings.FrameRateNum ) / ((double)MainWindow.Instance.Settings.FrameRateDen);

            double fDiff = (double)nFrameCount * fFrameTime;

            double newPosition = position + fDiff;

            GotoTime(newPosition);
        }
        #endregion
                        
        public void SkipTo(SkipPositions skipPos, bool bNotifyListeners)
        {
            double fPos = GetCursorPosition();
            // -1 means no target. The frame and second cases move the cursor themselves and leave
            // it at -1.
            double fNewPos = -1.0;

            switch (skipPos)
            {
                case SkipPositions.Skip2End:
                    // The end is the total duration, the largest value doSetCursorPosition allows.
                    fNewPos = GetTotalDuration();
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

                case SkipPositions.Skip2Time_Prev1:
                    SkipXSeconds(-1, bNotifyListeners);
                    break;

                case SkipPositions.Skip2Time_Next1:
                    SkipXSeconds(1, bNotifyListeners);
                    break;

                case SkipPositions.Skip2Time_Prev15:
                    SkipXSeconds(-15, bNotifyListeners);
                    break;

                case SkipPositions.Skip2Time_Next15:
                    SkipXSeconds(15, bNotifyListeners);
                    break;

                case SkipPositions.Skip2Time_Prev60:
                    SkipXSeconds(-60, bNotifyListeners);
                    break;

                case SkipPositions.Skip2Time_Next60:
                    SkipXSeconds(60, bNotifyListeners);
                    break;

                case SkipPositions.Skip2Start:
                    // The start and item jumps ask the inner timeline for a target time based on
                    // the current cursor.
                    fNewPos = multipleTrackTimeline.GetTimestampForSkipPosition(skipPos, fPos, -1.0);
                    break;

                case SkipPositions.Skip2VideoItem_Next:
                    fNewPos = multipleTrackTimeline.GetTimestampForSkipPosition(skipPos, fPos, -1.0);
                    break;

                case SkipPositions.Skip2VideoItem_Prev:
                    fNewPos = multipleTrackTimeline.GetTimestampForSkipPosition(skipPos, fPos, -1.0);
                    break;
            }

            // Moves only to a valid, different time, so repeating a jump that is already satisfied
            // raises no notification.
            if (fNewPos >= 0 && utils.IsDoubleNotEqual(fNewPos, fPos))
            {
                GotoTime(fNewPos);
            }           
        }

        public void AddTrack()
        {
            // New tracks share the header scroll viewer given to the constructor.
            this.multipleTrackTimeline.AddTrack(this, m_HeaderScrollViewer);
            // a new track starts at scale 1; it gets the current one like the others
            this.multipleTrackTimeline.setScale(this.Scale);
        }

        public void SetDraggingAllowed(bool bAllowed)
        {
            // Passed straight to the inner timeline, which applies it to its tracks.
            multipleTrackTimeline.SetDraggingAllowed(bAllowed);
        }
    }
}
