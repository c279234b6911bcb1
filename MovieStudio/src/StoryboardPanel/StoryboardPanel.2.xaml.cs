using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MovieStudio.TimelinePanel;
using MovieStudio.Interfaces;
using MovieStudio.TimelinePanel.TimelineUtils;
using System;
using MovieStudio.TimelinePanel.Events;
using MovieStudio.Controls;
using MovieStudio.Classes;

using System.Collections.Generic;

namespace MovieStudio.StoryboardPanel
{
    /// <summary>
    /// Interaktionslogik für StoryboardPanel.xaml
    /// </summary>
    public partial class StoryboardPanel : UserControl, ITimelinePanel, ICursorHandlingProvider
    {
        private MouseControl positionControl = null;

        double m_fCursorPosition = 0;           // Cursorposition über den gesamten Timeline-Raum bzw. ....
        double m_fCursorXPosition = 0;          // Absolute ZEIT-Zeiger Position (ohne Berücksichtigung des Scrolloffsets) .... in [ms]
        bool m_bInCursorEditing = false;
        double m_fLastCursorPosition = -1;
        
        public event EventHandler<PositionChangedEventArgs> OnCursorPositionChanged;
        public event EventHandler<MousePositionChangedEventArgs> OnMousePositionChanged;
        public event EventHandler<OnUpdateEventArgs> OnUpdateChanged;
        public event EventHandler OnItemsChanged;
        public event EventHandler<ItemActionEventArgs> OnItemAction;
        private object m_CursorPositionLock = new object();


        public StoryboardPanel()
        {
            this.Focusable = true;
            this.FocusVisualStyle = null;
            InitializeComponent();

            positionControl = new MouseControl(MouseControl.ControlType.ct_position);
            positionControl.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            positionControl.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            positionControl.IsHitTestVisible = false;
            ChildContainer.Children.Add(positionControl);

            // Register Size Change
            storyboardTimeline.SizeChanged += new SizeChangedEventHandler(storyboardTimeline_SizeChanged);
            storyboardTimeline.OnOrganizeItems += new EventHandler(storyboardTimeline_OnOrganizeItems);
            storyboardTimeline.OnItemAction += new EventHandler<ItemActionEventArgs>(storyboardTimeline_OnItemAction);
            storyboardTimeline.OnDragDropState += new EventHandler<DragDropStateChangedEventArgs>(storyboardTimeline_OnDragDropState);


            storyboardTimeline.BasePanel = this;
        }

        /// <summary>
        /// returns whether the panel can be zoomed
        /// </summary>
        public bool IsZoomable
        {
            get { return false; }
        }


        public double Scale01
        {
            get
            {
                return 1.0;
            }
            set { }
        }

        Brush ITimelinePanel.Background
        {
            get { return this.Background; }
            set { this.Background = value; }
        }

        public int GetItemCount()
        {
            return storyboardTimeline.GetItemCount();
        }

        public List<Interop.ItemData.ItemData> GetAllItems()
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

        public void UpdateItemData(Interop.ItemData.ItemData item)
        {
            storyboardTimeline.UpdateItemData(item);
        }

        public object GetDataContextFromItemData(Interop.ItemData.ItemData item)
        {
            return storyboardTimeline.GetDataContextFromItemData(item);
        }

        public List<Interop.ItemData.ItemData> GetItemsAtTimestamp(double fTimestamp)
        {
            return storyboardTimeline.GetItemsAtTimestamp(fTimestamp);
        }

        public List<Interop.ItemData.ItemData> GetSelectedItemsOfSameType(Interop.ItemData.ItemData ItemType)
        {
            return storyboardTimeline.GetSelectedItemsOfSameType(ItemType);
        }

        private void panel_Loaded(object sender, RoutedEventArgs e)
        {
            this.positionControl.Height = storyboardTimeline.ActualHeight; // ....*ActualHeight*....
            
            lock (m_CursorPositionLock)
            {
                m_fCursorPosition = 0;
                m_fCursorXPosition = 0;
            }
            UpdateCursorPosition(true);
        }

        private void storyboardTimeline_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            positionControl.Height = storyboardTimeline.CurrentStoryboardHeight;
        }

        private void storyboardTimeline_OnOrganizeItems(object sender, EventArgs e)
        {
            if (OnItemsChanged != null)
                OnItemsChanged(this, null);
            updateDragDropitemsInHereState();
        }

        private void storyboardTimeline_OnItemAction(object sender, ItemActionEventArgs e)
        {
            if (OnItemAction != null) {
                OnItemAction(this, e);
            }

            lock (m_CursorPositionLock)
            {
                // Position des Cursors anpassen ....
                m_fCursorXPosition = storyboardTimeline.TimeToScreenPos(m_fCursorPosition, true);
            }
            UpdateCursorPosition(false); // da keine Positionsänderung ==> nicht senden!!; Main-Timeline neu skalieren
        }

        void storyboardTimeline_OnDragDropState(object sender, DragDropStateChangedEventArgs e)
        {
            if (e == null)
                return;
            
            switch(e.State)
            {
                case DragAndDropState.DragStart:
                    {
                        DragDropStartedEventArgs args = e as DragDropStartedEventArgs;
                        if (null != args && args.DisplayHelpOverlay)
                        {
                            helpoverlaycontent.Content = new DragDropHelpOverlay(args.DisplayPressShiftToMoveItemsMessage);
                            this.BeginStoryboard(Resources["ShowHelpOverlay"] as Storyboard);
                        }
                    }
                    break;

                case DragAndDropState.DragEnd:
                    this.BeginStoryboard(Resources["HideHelpOverlay"] as Storyboard);
                    break;
            }
        }

        private void panel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Focus();

            double fDummy = 0;
            if (storyboardTimeline.PositionCursorDraggingAllowed() &&
                IsMouseNearCursorPos(e.GetPosition(storyboardTimeline), ref fDummy))
            { 
                // Nähe Position-Linie ....
                m_bInCursorEditing = true;
                m_fLastCursorPosition = fDummy;
                Mouse.Capture(positionControl);
            }
        }

        private void panel_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Point ptOverStoryboardTimeline;
            ITimelineItem selectedItem = null;
            SplittedStoryboardPanel.MouseEventPosition mouseEventPosition = storyboardTimeline.GetEventPositionForPoint(e.GetPosition(storyboardTimeline), out ptOverStoryboardTimeline);

            if (!m_bInCursorEditing)
            {
                // Select item at point; This will check that we currently 
                // did not hit the expander/collapser, due 'HandledMouse'
                selectedItem = storyboardTimeline.GetTopMostItemAtPoint(ptOverStoryboardTimeline, mouseEventPosition, TimelineFilterValues.FilterBaseItem);

                if (mouseEventPosition == SplittedStoryboardPanel.MouseEventPosition.MouseEventPosition_OverTimePanel)
                {
                    storyboardTimeline.ForceSingleItemSelection(selectedItem, true, true);

                    SetCursorPosition(storyboardTimeline.ScreenToTime(ptOverStoryboardTimeline.X, true), true);
                }
                else if (mouseEventPosition != SplittedStoryboardPanel.MouseEventPosition.MouseEventPosition_None && selectedItem == null)
                {
                    // mouse was outside the storyboard-timeline-panel ....
                    // and set position to total duration ....
                    SetCursorPosition(storyboardTimeline.ScreenToTime(ptOverStoryboardTimeline.X, false), true);
                }
            }
            else
            {
                // fast position-change
                if (mouseEventPosition != SplittedStoryboardPanel.MouseEventPosition.MouseEventPosition_None)
                {
                    // -> da neue Cursor-Position wieder auf VisiblePanel ....
                    bool bMouseOnTimePanel = mouseEventPosition == SplittedStoryboardPanel.MouseEventPosition.MouseEventPosition_OverTimePanel;
                    selectedItem = storyboardTimeline.GetTopMostItemAtXPos(ptOverStoryboardTimeline.X, !bMouseOnTimePanel, TimelineFilterValues.FilterBaseItem);
                    storyboardTimeline.ForceSingleItemSelection(selectedItem, true, true);

                    // und Cursor-Position setzen ....
                    SetCursorPosition(storyboardTimeline.ScreenToTime(ptOverStoryboardTimeline.X, bMouseOnTimePanel), true);
                }
                else if (m_fLastCursorPosition > 0)
                {
                    selectedItem = storyboardTimeline.GetTopMostItemAtXPos(m_fLastCursorPosition, true, TimelineFilterValues.FilterBaseItem);
                    storyboardTimeline.ForceSingleItemSelection(selectedItem, true, true);
                    SetCursorPosition(storyboardTimeline.ScreenToTime(m_fLastCursorPosition, false), true);
                }

                m_bInCursorEditing = false;
                Mouse.Capture(null);
            }
        }

        private void panel_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (m_bInCursorEditing)
            {
                Point ptPosition = e.GetPosition(storyboardTimeline);
                doSetCursorPosition(storyboardTimeline.ScreenToTime(ptPosition.X, true));
            }

            if (OnMousePositionChanged != null)
                OnMousePositionChanged(this, new MousePositionChangedEventArgs(e.GetPosition(this)));

            // don't fire 'OnCursorPositionChanged'-Event, due p-Changeed-Value will result in a call to 'SetCursorPosition'
            UpdateCursorPosition(false);
        }

        public void BeginUpdate()
        {
            // prevent execution of out subscribed 'OnUpdateChanged'-Event, due we call it manually to FALSE, after 'EndUpdate' was executed ....
            storyboardTimeline.IsUpdateBlocked = true;
            if (OnUpdateChanged != null)
                OnUpdateChanged(this, new OnUpdateEventArgs(true));
        }

        public void EndUpdate()
        { 
            // allow to ...
            storyboardTimeline.IsUpdateBlocked = false;
            if (OnUpdateChanged != null)
                OnUpdateChanged(this, new OnUpdateEventArgs(false));
            updateDragDropitemsInHereState();
            this.Focus();
        }

        public void AddItem(Interop.ItemData.ItemData itemData, bool bCreateGap)
        {
            storyboardTimeline.AddItem(itemData, bCreateGap);       // Add to StoryBoard-Timeline and send event to MainWindow to add it also to Timeline ....
                                                                    // due this.AddItem was NOT called BY MainWindow.cs the timeline item will NOT be added in 
                                                                    // MainWindow::timeline_StoryBoardModified(...) ....

            if (!storyboardTimeline.IsUpdateBlocked)        // true if items are added in block-mode for quick-adding ....
            {
                UpdateCursorPosition(true);
                this.Focus();
            }
        }


        public void AddItemAtNearestCursorPosition(Classes.TransferItems.TransferObject ddo)
        {
            storyboardTimeline.AddItemAtNearestCursorPosition(ddo); // Add to StoryBoard-Timeline and send event to MainWindow to add it also to Timeline
            
            if (!storyboardTimeline.IsUpdateBlocked)        // true if items are added in block-mode for quick-adding ....
            {
                UpdateCursorPosition(true);
                this.Focus();
            }
        }

        public void DeleteItems(List<Interop.ItemData.ItemData> ItemsToDelete)
        {
            storyboardTimeline.DeleteItems(ItemsToDelete, true);
            if (!storyboardTimeline.IsUpdateBlocked)
                this.Focus();
        }

        public void RemoveAllItems(bool bResetToAutoScale)
        {
            storyboardTimeline.RemoveAllItems();
            if (!storyboardTimeline.IsUpdateBlocked)
                this.Focus();
        }

        public void ReplaceItem(ReplaceItem replaceItem, bool bReorganizeItems)
        {
            storyboardTimeline.ReplaceItem(replaceItem, bReorganizeItems);
            if (bReorganizeItems)
                this.Focus();
        }

        /// <summary>
        /// Only changes Cursor Position. NO notification of other instances!
        /// </summary>
        /// <param name="fNewPosition"></param>
        private void doSetCursorPosition(double fNewPosition)
        {
            lock (m_CursorPositionLock)
            {
                // position changed over  clicking on timeline or dragging over it ....          
                m_fCursorPosition = Math.Min(Math.Max(0, fNewPosition), GetTotalDuration());
                // update cursor's X-Position
                m_fCursorXPosition = storyboardTimeline.TimeToScreenPos(m_fCursorPosition, true);
            }
           
        }

        private void updateDragDropitemsInHereState()
        {
            bool hasItems = storyboardTimeline.HasItems;
            if (hasItems && Visibility.Visible == dragDropItemsInHere.Visibility)
            {
                this.BeginStoryboard(Resources["HideDragDropItemsInHere"] as Storyboard);
            }
            else if (!hasItems && Visibility.Visible != dragDropItemsInHere.Visibility)
            {
                this.BeginStoryboard(Resources["ShowDragDropItemsInHere"] as Storyboard);
            }
        }


        // CURSOR-Funktionen ....

        public double GetCursorPosition()
        {
            lock (m_CursorPositionLock)
            {
                return m_fCursorPosition;     // Quasi die Frame-Position ohne Berücksichtigung der Zoom-Funktion ....
            }
        }

        /// <summary>
        /// Methods returns the cursor's absolute screen position, not taking scroll offset into account.
        /// --> compare this value with others calculated at runtime.
        /// </summary>
        /// <returns>absolute screen position</returns>
        protected double getCursorScreenXPosition()
        {
            // locked and thread safe ....
            lock (m_CursorPositionLock)
            {         
                return m_fCursorXPosition;     
            }
        }

        /// <summary>
        /// Sets the cursor position and updates the cursor display.
        /// Listeners are only notified if requested.
        /// </summary>
        /// <param name="fPosition">the new cursor position</param>
        public void SetCursorPosition(double fPosition, bool bNotifyListeners)
        {
            doSetCursorPosition(fPosition);

            // update cursor and graphics
            UpdateCursorPosition(bNotifyListeners);
        }

        public bool IsEditingBlocked()
        {
            return m_bInCursorEditing;
        }

        public void GotoTime(double fPosition) 
        {
            SetCursorPosition(fPosition, true);
            this.Focus();
        }

        /// <summary>
        /// sets the current cursor-position by incrementing it by n-frames
        /// </summary>
        /// <param name="nFrameCount"></param>
        private void SkipXFrames(int nFrameCount, bool bNotifyListeners)
         {
            double fCurrentPos = GetCursorPosition();

            double fFramePerPos = (double)MainWindow.Instance.Settings.FrameRateNum / (double)MainWindow.Instance.Settings.FrameRateDen;
            double fOffset = nFrameCount * fFramePerPos;

            double fPos = fOffset + fCurrentPos;
            SetCursorPosition(fPos, bNotifyListeners);
            this.Focus();
        }



       /// <summary>
        /// work out the item-type-specific skip-positions and adds or substract values from
        /// current cursor position -(skip to frame)
        /// </summary>
        /// <param name="skipPos"></param>
        public void SkipTo(SkipPositions skipPos, bool bNotifyListeners)
        {
            // current position
            double fCurrentPos = GetCursorPosition();
            double fPositionToJump = -1;

            switch (skipPos)
            {
                case SkipPositions.Skip2End:
                    fPositionToJump = GetTotalDuration(); // Set to end ....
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
                    fPositionToJump = storyboardTimeline.GetTimestampForSkipPosition(skipPos, fCurrentPos, -1); // Set to start ....
                    break;

                case SkipPositions.Skip2VideoItem_Next:
                    fPositionToJump = storyboardTimeline.GetTimestampForSkipPosition(skipPos, fCurrentPos, -1);
                    break;

                case SkipPositions.Skip2VideoItem_Prev:
                    fPositionToJump = storyboardTimeline.GetTimestampForSkipPosition(skipPos, fCurrentPos, -1);
                    break;
            }

            if (fPositionToJump >= 0 && Classes.utils.IsDoubleNotEqual(fPositionToJump, fCurrentPos, 0.00001))
            {
                SetCursorPosition(fPositionToJump, bNotifyListeners);
            }
        }

        public bool IsMouseNearCursorPos(Point ptOverStoryboardTimeline, ref double fCursorXPosition)
        {
            Point ptOverPanel;
            SplittedStoryboardPanel.MouseEventPosition mouseEventPosition = storyboardTimeline.GetEventPositionForPoint(ptOverStoryboardTimeline, out ptOverPanel);

            if (mouseEventPosition == SplittedStoryboardPanel.MouseEventPosition.MouseEventPosition_None)
            {
                return false;
            }
            else
            {
                double fScreenPosX = (double)ptOverStoryboardTimeline.X + storyboardTimeline.CalcCurrentScrollOffset();
                return IsMouseNearCursorPos(fScreenPosX, ref fCursorXPosition);
            }
        }

        public bool IsMouseNearCursorPos(double fAbsScreenPosX, ref double fCursorXPosition)
        {
            fCursorXPosition = getCursorScreenXPosition();          // this position is already scroll-offset corrected.. 
            double fLeft = fCursorXPosition;
           
            if (Math.Abs(fLeft - fAbsScreenPosX) < GlobalDefines.SNAP_DELTA)
                return true;
            return false;
        }


        private void UpdateCursorPosition(bool bNotifyListeners)
        {
            double fCursorPosition = GetCursorPosition();
            bool bIsPositionOk = true;

            if (bNotifyListeners && OnCursorPositionChanged != null)
            {
                PositionChangedEventArgs ea = new PositionChangedEventArgs(fCursorPosition, bIsPositionOk);
                OnCursorPositionChanged(this, ea);
                
                // handle the immediate-skipping via TimeCodeEditCtrl ....
                bIsPositionOk = ea.IsPositionOk;
            }

            if (bIsPositionOk)
            {
                // Cursor und alle betroffenen Items immer anpassen!!
                storyboardTimeline.UpdateItemsOnCursorPositionChanged(fCursorPosition);

                // Update PositionFrame ....
                double fLeft = getCursorScreenXPosition();
                fLeft = fLeft - storyboardTimeline.CalcCurrentScrollOffset();
                positionControl.RenderTransform = new TranslateTransform(
                    (fLeft - (positionControl.DesiredSize.Width / 2)), 0);

                // show or hide position-marker ....
                positionControl.Visibility = (fLeft >= 0.0 ? Visibility.Visible : Visibility.Hidden);
            }

        }        
    }
}
