/*
 * Wraps an inner storyboard timeline in a fixed-scale panel, adds a draggable position cursor
 * drawn as an overlay marker, passes item queries and edits through to that timeline and re-raises
 * its events. The cursor is kept as a time and a screen X under one lock: doSetCursorPosition
 * clamps the time and converts it to X. UpdateCursorPosition then notifies listeners, who may
 * veto, refreshes the timeline items and moves the marker. A left press near the cursor starts a
 * drag with mouse capture, moves drag it, and the release commits the position and selects an
 * item. BeginUpdate and EndUpdate bracket batch edits, and a small action control shows a
 * transition's icon and duration tooltip.
 */
using Ash_Lang2.Interop;
using MovieStudio;
using MovieStudio.Classes;
using MovieStudio.Classes.TransferItems;
using MovieStudio.Controls;
using MovieStudio.Interfaces;
using MovieStudio.Interop;
using MovieStudio.Interop.ItemData;
using MovieStudio.StoryboardPanel;
using MovieStudio.TimelinePanel;
using MovieStudio.TimelinePanel.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;



namespace MovieStudio.StoryboardPanel
{
    /// <summary>
    /// Interaktionslogik für StoryboardPanel.xaml
    /// </summary>
    public partial class StoryboardPanel : UserControl, ITimelinePanel, ICursorHandlingProvider
    {
        /// <summary>
        /// Marker drawn at the cursor; it is not hit-test visible, so clicks on it pass through to
        /// the timeline beneath.
        /// </summary>
        private MouseControl positionControl = null;
        /// <summary>
        /// Cursor time, kept within 0 to GetTotalDuration() by doSetCursorPosition; read and
        /// written under m_CursorPositionLock together with m_fCursorXPosition.
        /// </summary>
        private double m_fCursorPosition = 0.0f;
        /// <summary>
        /// Cursor X in unscrolled timeline coordinates; UpdateCursorPosition subtracts
        /// CalcCurrentScrollOffset before placing the marker.
        /// </summary>
        private double m_fCursorXPosition = 0.0f;
        /// <summary>
        /// Set from a left press near the cursor until the matching release; while set, mouse moves
        /// drag the cursor and IsEditingBlocked returns true.
        /// </summary>
        private bool m_bInCursorEditing = false;
        private object m_CursorPositionLock = new object();
        /// <summary>
        /// Cursor X captured when a drag starts, reused when the button is released outside the
        /// timeline, but only if it is above 0.
        /// </summary>
        private double m_fLastCursorPosition = 0.0f;

        #region Dispatcher-Events

        /// <summary>
        /// Raised by UpdateCursorPosition; a handler can clear IsPositionOk on the arguments to
        /// stop the items and marker from being updated.
        /// </summary>
        public event EventHandler<PositionChangedEventArgs> OnCursorPositionChanged;
        public event EventHandler<MousePositionChangedEventArgs> OnMousePositionChanged;
        public event EventHandler<OnUpdateEventArgs> OnUpdateChanged;
        public event EventHandler OnItemsChanged;
        public event EventHandler<ItemActionEventArgs> OnItemAction;
        public event EventHandler<UriItemDroppedEventArgs> OnUriItemDropped;
        #endregion



        #region Constructors and init

        public StoryboardPanel()
        {

            // Focusable so the Focus calls after clicks and edits can take keyboard focus;
            // FocusVisualStyle null suppresses the focus rectangle.
            this.Focusable = true;
            this.FocusVisualStyle = null;


            InitializeComponent();
            // The marker is built in code after InitializeComponent, because ChildContainer exists
            // only after that call.
            positionControl = new MouseControl(MouseControl.ControlType.ct_position);
            positionControl.HorizontalAlignment = HorizontalAlignment.Left;
            positionControl.VerticalAlignment = VerticalAlignment.Top;
            positionControl.IsHitTestVisible = false;
            ChildContainer.Children.Add(positionControl);


            storyboardTimeline.SizeChanged += new SizeChangedEventHandler(storyboardTimeline_SizeChanged);
            storyboardTimeline.OnOrganizeItems += new EventHandler(storyboardTimeline_OnOrganizeItems);
            storyboardTimeline.OnItemAction += new EventHandler<ItemActionEventArgs>(storyboardTimeline_OnItemAction);
            storyboardTimeline.OnDragDropState += new EventHandler<DragDropStateChangedEventArgs>(storyboardTimeline_OnDragDropState);
            storyboardTimeline.OnUriItemDropped += new EventHandler<UriItemDroppedEventArgs>(storyboardTimeline_OnUriItemDropped);
            storyboardTimeline.BasePanel = this;

          

            


        }

        #endregion

        #region Public global interface methods

        public bool IsZoomable
        {
            // The storyboard view has a fixed scale: it is not zoomable, Scale01 always reads 1.0
            // and writes are ignored.
            get { return false; }
        }

        public double Scale01
        {
            get { return 1.0; }
            set { }
        }

        Brush ITimelinePanel.Background
        {
            get { return this.Background; }
            set { this.Background = value; }
        }

        /// <summary>
        /// These query and edit methods hand the call straight to the inner timeline and return its
        /// result unchanged.
        /// </summary>
        public int GetItemCount()
        {
            return storyboardTimeline.GetItemCount();
        }

        public List<ItemData> GetAllItems()
        {
            return storyboardTimeline.GetAllItems();
        }

        public double GetTotalDuration()
        {
            return storyboardTimeline.GetTotalDuration();
        }


        public void SetDraggingAllowed(bool bAllowed)
        {
            storyboardTimeline.SetDraggingAllowed(bAllowed);
        }

        public void UpdateItemData(ItemData item)
        {
            storyboardTimeline.UpdateItemData(item);
        }

        public object GetDataContextFromItemData(ItemData item)
        {
            return storyboardTimeline.GetDataContextFromItemData(item);
        }

        public List<ItemData> GetItemsAtTimestamp(double fTimestamp)
        {
            return storyboardTimeline.GetItemsAtTimestamp(fTimestamp);
        }

        public List<ItemData> GetTimeLineItemsAtTimeRange(double fTimestamp, double fDistance)
        {
            return storyboardTimeline.GetTimeLineItemsAtTimeRange(fTimestamp, fDistance);
        }

        public List<ItemData> GetSelectedItemsOfSameType(ItemData ItemType)
        {
            return storyboardTimeline.GetSelectedItemsOfSameType(ItemType);
        }

        public void AddTrack()
        {
            //Not required/visible/usable in Storyboard Panel.
            //Method is only defined in interface for SplittedTimelinePanel
        }

        #endregion

        #region UI evenet handlers

        /// <summary>
        /// On load the cursor is reset to time 0 and X 0, and listeners are notified so they start
        /// at the same position.
        /// </summary>
        private void panel_Loaded(object sender, RoutedEventArgs e)
        {
            positionControl.Height = storyboardTimeline.ActualHeight;
            lock (m_CursorPositionLock)
            {
                m_fCursorPosition = 0.0;
                m_fCursorXPosition = 0.0;
            }
            UpdateCursorPosition(true, true, true);
        }

        /// <summary>
        /// Keeps the marker as tall as the storyboard when the timeline is resized.
        /// </summary>
        void storyboardTimeline_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            positionControl.Height = storyboardTimeline.CurrentStoryboardHeight;
        }


        /// <summary>
        /// After items are reorganized, listeners are told, and the empty-timeline hint is faded in
        /// or out to match.
        /// </summary>
        private void storyboardTimeline_OnOrganizeItems(object sender, EventArgs e)
        {
            if (OnItemsChanged != null)
            {
                OnItemsChanged(this, null);
            }

            updateDragDropitemsInHereState();
        }

        /// <summary>
        /// The cursor keeps its time, but its X is recomputed, because changed item durations can
        /// move where that time is drawn.
        /// </summary>
        private void storyboardTimeline_OnItemAction(object sender, ItemActionEventArgs e)
        {
            if (OnItemAction != null)
            {
                OnItemAction(this, e);
            }

            //force update to current cursor position (Item durations etc. have changed!)
            lock (m_CursorPositionLock)
            {
                m_fCursorXPosition = storyboardTimeline.TimeToScreenPos(m_fCursorPosition, true);
            }
            UpdateCursorPosition(false, true, true);
        }

        private void storyboardTimeline_OnUriItemDropped(object sender, UriItemDroppedEventArgs e)
        {
            if (OnUriItemDropped != null)
            {
                OnUriItemDropped(this, e);
            }
        }


        /// <summary>
        /// The help overlay is shown at drag start only when DragDropStartedEventArgs asks for it,
        /// and hidden at drag end; other states are ignored.
        /// </summary>
        private void storyboardTimeline_OnDragDropState(object sender, DragDropStateChangedEventArgs e)
        {
            if (e == null) return;

            switch (e.State)
            {
                case DragAndDropState.DragEnd:
                    {
                        this.BeginStoryboard((Storyboard)Resources["HideHelpOverlay"]);
                        break;
                    }

                case DragAndDropState.DragStart:
                    {
                        DragDropStartedEventArgs args = e as DragDropStartedEventArgs;
                        if (args != null)
                        {
                            if (args.DisplayHelpOverlay)
                            {
                                helpoverlaycontent.Content = new DragDropHelpOverlay();
                                this.BeginStoryboard((Storyboard)Resources["ShowHelpOverlay"]);
                            }
                        }
                        break;
                    }

                default: break;
            }
        }





        /// <summary>
        /// A preview handler runs before the timeline's own. Dragging starts only if the timeline
        /// allows it and the press is within SNAP_DELTA of the cursor. Capturing the mouse to the
        /// marker keeps the moves and the release arriving while the pointer is outside the panel.
        /// </summary>
        private void panel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {


            this.Focus();

            double screenCursorPositionX = 0.0;
            if (storyboardTimeline.PositionCursorDraggingAllowed() &&
                IsMouseNearCursorPos(e.GetPosition(storyboardTimeline), ref screenCursorPositionX))
            {
                m_bInCursorEditing = true;
                m_fLastCursorPosition = screenCursorPositionX;
                Mouse.Capture(positionControl);
            }
        }

        /// <summary>
        /// Without a drag, a click over the time panel selects the topmost item there and moves the
        /// cursor to the click; a click elsewhere inside the timeline moves the cursor only when no
        /// item is under the point. With a drag, the release ends it.
        /// </summary>
        private void panel_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

            Point ptOverStoryboardTimeline = new Point();
            ITimelineItem relevantTimeLineItem = null;
            SplittedStoryboardPanel.MouseEventPosition posStoryboardTimeline =
                storyboardTimeline.GetEventPositionForPoint(e.GetPosition(storyboardTimeline), ref ptOverStoryboardTimeline);

            if (!m_bInCursorEditing)
            {

                relevantTimeLineItem = storyboardTimeline.GetTopMostItemAtPoint(ptOverStoryboardTimeline, posStoryboardTimeline, TimelineFilterValues.FilterBaseItem);

                if (posStoryboardTimeline == SplittedStoryboardPanel.MouseEventPosition.MouseEventPosition_OverTimePanel) // this one already does the splitterMoveCheck
                {

                    storyboardTimeline.ForceSingleItemSelection(relevantTimeLineItem, true, true);

                    SetCursorPosition(storyboardTimeline.ScreenToTime(ptOverStoryboardTimeline.X, true), true);

                }

                // handle normal mouse click
                else if (posStoryboardTimeline != SplittedStoryboardPanel.MouseEventPosition.MouseEventPosition_Outside && relevantTimeLineItem == null)  //do further checking for visualisation panel / timeline
                {
                    //Set Cursor Position, no item found
                    SetCursorPosition(storyboardTimeline.ScreenToTime(ptOverStoryboardTimeline.X, false), true);

                }
            }

            // handle cursor edit useraction
            else
            {
                // A release inside the timeline selects the topmost item in that X column and puts
                // the cursor there; outside, the X saved at drag start is used, so the cursor
                // returns to where the drag began.
                if (posStoryboardTimeline != SplittedStoryboardPanel.MouseEventPosition.MouseEventPosition_Outside)
                {
                    bool bOverTimePanel = posStoryboardTimeline == SplittedStoryboardPanel.MouseEventPosition.MouseEventPosition_OverTimePanel;
                    relevantTimeLineItem = storyboardTimeline.GetTopMostItemAtXPos(ptOverStoryboardTimeline.X, !bOverTimePanel, TimelineFilterValues.FilterBaseItem);

                    storyboardTimeline.ForceSingleItemSelection(relevantTimeLineItem, true, true);
                    SetCursorPosition(storyboardTimeline.ScreenToTime(ptOverStoryboardTimeline.X, bOverTimePanel), true);
                }
                else if (m_fLastCursorPosition > 0.0)
                {
                    relevantTimeLineItem = storyboardTimeline.GetTopMostItemAtXPos(m_fLastCursorPosition, true, TimelineFilterValues.FilterBaseItem);

                    storyboardTimeline.ForceSingleItemSelection(relevantTimeLineItem, true, true);
                    SetCursorPosition(storyboardTimeline.ScreenToTime(m_fLastCursorPosition, false), true);
                }

                // The flag is cleared and capture released on every drag release, or later moves
                // would keep dragging the cursor.
                m_bInCursorEditing = false;
                Mouse.Capture(null);
            }


        }

        /// <summary>
        /// During a drag the cursor follows the pointer without notifying listeners; every move,
        /// dragging or not, repositions the marker and refreshes items with the mouse-move flag
        /// only.
        /// </summary>
        private void panel_PreviewMouseMove(object sender, MouseEventArgs e)
        {

            if (m_bInCursorEditing)
            {
                Point ptOverStoryboardTimeline = e.GetPosition(storyboardTimeline);
                doSetCursorPosition(storyboardTimeline.ScreenToTime(ptOverStoryboardTimeline.X, true));

            }
            //can happen always
            if (OnMousePositionChanged != null)
            {
                OnMousePositionChanged(this, new MousePositionChangedEventArgs(e.GetPosition(this)));
            }
            UpdateCursorPosition(false, true, false);



        }

        #endregion

        #region Global public methods

        /// <summary>
        /// While IsUpdateBlocked is set, AddItem and AddItemAtNearestCursorPosition skip the cursor
        /// refresh and focus. It is a plain bool, not a counter, so nested pairs unblock at the
        /// first EndUpdate.
        /// </summary>
        public void BeginUpdate()
        {
            storyboardTimeline.IsUpdateBlocked = true;
            if (OnUpdateChanged != null)
            {
                OnUpdateChanged(this, new OnUpdateEventArgs(true));
            }
        }

        public void EndUpdate()
        {
            storyboardTimeline.IsUpdateBlocked = false;
            if (OnUpdateChanged != null)
            {
                OnUpdateChanged(this, new OnUpdateEventArgs(false));
            }

            // After a batch, the empty-timeline hint is brought up to date, because single adds
            // skipped it.
            updateDragDropitemsInHereState();


            this.Focus();
        }

        /// <summary>
        /// Unless updates are blocked, listeners hear the cursor position again, because the items
        /// under the cursor may have changed.
        /// </summary>
        public void AddItem(ItemData itemData, bool bCreateGap)
        {
            storyboardTimeline.AddItem(itemData, bCreateGap);

            if (!storyboardTimeline.IsUpdateBlocked)
            {
                UpdateCursorPosition(true, true, true);
                this.Focus();
            }
        }

        public void AddItemAtNearestCursorPosition(TransferObject ddo)
        {
            storyboardTimeline.AddItemAtNearestCursorPosition(ddo);

            if (!storyboardTimeline.IsUpdateBlocked)
            {
                UpdateCursorPosition(true, true, true);
                this.Focus();
            }
        }

        /// <summary>
        /// The cursor is not refreshed here; only focus is restored when updates are not blocked.
        /// </summary>
        public void DeleteItems(List<ItemData> ItemsToDelete)
        {
            storyboardTimeline.DeleteItems(ItemsToDelete, true);


            if (!storyboardTimeline.IsUpdateBlocked)
            {
                this.Focus();
            }
        }


        public void RemoveAllItems(bool bResetToAutoScale)
        {
            storyboardTimeline.RemoveAllItems();

            if (!storyboardTimeline.IsUpdateBlocked)
            {
                this.Focus();
            }
        }

        /// <summary>
        /// Focus depends only on bReorganizeItems; IsUpdateBlocked is not checked here.
        /// </summary>
        public void ReplaceItem(TimelineUtils.ReplaceItem replaceItem, bool bReorganizeItems)
        {
            storyboardTimeline.ReplaceItem(replaceItem, bReorganizeItems);


            if (bReorganizeItems)
            {
                this.Focus();
            }
        }

        #endregion

        /// <summary>
        /// The time is clamped before conversion: with a total duration of 10, an input of -2 gives
        /// 0 and 12 gives 10. Nothing is notified here; callers follow with UpdateCursorPosition.
        /// </summary>
        private void doSetCursorPosition(double fNewPosition)
        {
            lock (m_CursorPositionLock)
            {
                m_fCursorPosition = Math.Min(Math.Max(0.0, fNewPosition), GetTotalDuration());
                m_fCursorXPosition = storyboardTimeline.TimeToScreenPos(m_fCursorPosition, true);
            }
        }

        /// <summary>
        /// The "drag items here" hint is visible only while the timeline holds no items.
        /// </summary>
        private void updateDragDropitemsInHereState()
        {
            if (storyboardTimeline.HasItems)
            {
                dragDropItemsInHere.FadeOut();
            }
            else
            {
                dragDropItemsInHere.FadeIn();
            }
        }

        #region Cursor Handling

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
                return m_fCursorXPosition;
            }
        }



        /// <summary>
        /// Stores the clamped position and then refreshes the items and marker; listeners hear of
        /// it only when bNotifyListeners is true.
        /// </summary>
        public void SetCursorPosition(double fPosition, bool bNotifyListeners)
        {
            doSetCursorPosition(fPosition);
            UpdateCursorPosition(bNotifyListeners, true, true);
        }

        public bool IsEditingBlocked()
        {
            return m_bInCursorEditing;
        }

        #endregion


        public void GotoTime(double fPosition)
        {
            SetCursorPosition(fPosition, true);
            this.Focus();
        }

        /// <summary>
        /// Offsets the cursor time by a value built from nFrameCount and the project's frame-rate
        /// settings; negative counts move backward, and SetCursorPosition clamps the result to the
        /// timeline.
        /// </summary>
        private void SkipXFrames(int nFrameCount, bool bNotifyListeners)
        {
            double fCurrentFrameTime = GetCursorPosition();
            double fFps = (double)MainWindow.Instance.Settings.FrameRateNum / MainWindow.Instance.Settings.FrameRateDen;
            double fFrameDuration = (nFrameCount * fFps);
            double fNewFrameTime = fCurrentFrameTime + fFrameDuration;

            SetCursorPosition(fNewFrameTime, bNotifyListeners);
            this.Focus();
        }

        /// <summary>
        /// Frame steps move the cursor inside SkipXFrames and leave fNewTimestamp at -1.0, so the
        /// final check does not move it a second time. Skip2End uses the total duration; start and
        /// video-item skips ask the timeline.
        /// </summary>
        public void SkipTo(SkipPositions skipPos, bool bNotifyListeners)
        {
            double fTimestamp = GetCursorPosition();

            double fNewTimestamp = -1.0;

            switch (skipPos)
            {
                case SkipPositions.Skip2End: fNewTimestamp = GetTotalDuration(); break;



                case SkipPositions.Skip2Frame_Next1: { SkipXFrames(1, bNotifyListeners); } break;
                case SkipPositions.Skip2Frame_Next15: { SkipXFrames(15, bNotifyListeners); } break;
                case SkipPositions.Skip2Frame_Prev1: { SkipXFrames(-1, bNotifyListeners); } break;
                case SkipPositions.Skip2Frame_Prev15: { SkipXFrames(-15, bNotifyListeners); } break;



                case SkipPositions.Skip2Start: fNewTimestamp = storyboardTimeline.GetTimestampForSkipPosition(skipPos, fTimestamp, (-1.0)); break;

                case SkipPositions.Skip2VideoItem_Next: fNewTimestamp = storyboardTimeline.GetTimestampForSkipPosition(skipPos, fTimestamp, (-1.0)); break;
                case SkipPositions.Skip2VideoItem_Prev: fNewTimestamp = storyboardTimeline.GetTimestampForSkipPosition(skipPos, fTimestamp, (-1.0)); break;
            }


            // The cursor moves only for a non-negative result that utils.IsDoubleNotEqual, with
            // tolerance 0.00001, treats as different; at 5.0 with a total of 5.0, Skip2End does
            // nothing and no listener is called.
            if (fNewTimestamp >= 0.0 && utils.IsDoubleNotEqual(fNewTimestamp, fTimestamp, 0.00001))
                SetCursorPosition(fNewTimestamp, bNotifyListeners);
        }






        /// <summary>
        /// Points outside the timeline never count. The scroll offset is added so the pointer is
        /// compared in the same unscrolled coordinates as the cursor X: with an offset of 200, a
        /// pointer at 50 is tested as 250.
        /// </summary>
        public bool IsMouseNearCursorPos(Point ptOverStoryboardTimeline, ref double fCursorXPosition)
        {
            Point ptOverTimeline = new Point();

            if (storyboardTimeline.GetEventPositionForPoint(ptOverStoryboardTimeline, ref ptOverTimeline) == SplittedStoryboardPanel.MouseEventPosition.MouseEventPosition_Outside)
            {
                return false;
            }


            double fAbsScreenPosX = ptOverStoryboardTimeline.X + storyboardTimeline.CalcCurrentScrollOffset();
            return IsMouseNearCursorPos(fAbsScreenPosX, ref fCursorXPosition);
        }


        /// <summary>
        /// The ref argument always receives the cursor X, hit or not; a hit needs a distance
        /// strictly below SNAP_DELTA.
        /// </summary>
        public bool IsMouseNearCursorPos(double fAbsScreenPosX, ref double fCursorXPosition)
        {
            fCursorXPosition = getCursorScreenXPosition();
            if (Math.Abs(fCursorXPosition - fAbsScreenPosX) < GlobalDefines.SNAP_DELTA)
                return true;

            return false;
        }

        #region Private helper methods

        /// <summary>
        /// Listeners run first so they can veto; bPositionOk stays true when no notification is
        /// requested or no handler is attached. The marker is centered on X by subtracting half its
        /// DesiredSize width, and hidden when X falls left of the view: X 300 with offset 320 gives
        /// -20, so it is hidden.
        /// </summary>
        private void UpdateCursorPosition(bool bNotifyListeners, bool bMouseMove, bool bMouseClick)
        {
            double fPos = GetCursorPosition();
            bool bPositionOk = true;

            if (bNotifyListeners)
            {
                if (OnCursorPositionChanged != null)
                {
                    PositionChangedEventArgs args = new PositionChangedEventArgs(fPos, bPositionOk);
                    OnCursorPositionChanged(this, args);
                    bPositionOk = args.IsPositionOk;
                }
            }

            if (bPositionOk)
            {
                storyboardTimeline.UpdateItemsOnCursorPositionChanged(fPos, bMouseMove, bMouseClick);

                //update cursor position
                fPos = getCursorScreenXPosition();

                //subtract scroll offset
                fPos -= storyboardTimeline.CalcCurrentScrollOffset();
                positionControl.RenderTransform = new TranslateTransform(fPos - (positionControl.DesiredSize.Width / 2), 0);
                positionControl.Visibility = fPos >= 0 ? Visibility.Visible : Visibility.Hidden;
            }
        }

        #endregion
    }



    /// <summary>
    /// Action control for a transition item: it runs the item-duration command, shows the
    /// transition's icon, takes its look from the application style, and names the transition in
    /// its tooltip.
    /// </summary>
    public class TransitionItemActionControl : ItemActionControl
    {
        /// <summary>
        /// Transition name copied at construction, used only to fill the tooltip.
        /// </summary>
        private string m_sTransitionName = "";

        public TransitionItemActionControl(TransitionItem item)
            : base(MainCommands.itemDurationDlg, null)
        {
            // Clears the base flag m_bNeedsCursorInsideItem for transition controls.
            m_bNeedsCursorInsideItem = false;
            m_sTransitionName = item.TransitionItemname;

            #region set image

            Image image = new Image();
            image.Source = item.TransitionItemIcon;
            image.SnapsToDevicePixels = true;
            // High-quality bitmap scaling keeps the icon smooth when the style resizes it.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

            //groesse im style setzen / definieren


            this.Content = image;
            #endregion

            //applicationrecource style setzen
            this.Style = Application.Current.TryFindResource("TransitionItemActionControlStyle") as Style;
        }


        public override string GetToolTipString()
        {
            // The %TRANSITION_NAME% placeholder in the returned text is replaced with the stored
            // name; an empty name leaves it blank.
            return Lang._("MovieStudio.TransitionItemActionControl.SetDurationTooltip", "Set duration for transition: %TRANSITION_NAME%").Replace("%TRANSITION_NAME%", m_sTransitionName);
        }
    }
}
