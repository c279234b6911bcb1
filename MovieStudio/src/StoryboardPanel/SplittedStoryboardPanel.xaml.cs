/*
 * Hosts a storyboard track with two lanes under a time ruler: a list of chained items
 * (dragDropList) and a lane of reference items (InnerReferenceItemsPanel). It handles selection,
 * item actions, cutting (edge resizing) and drag and drop for both lanes. Chained items live in
 * m_items in timeline order, and anything utils.IsReferenceItem accepts is routed to the reference
 * lane instead. Edits normally end in HandleOrganizeItems, which runs OverlayItemOrganizer over
 * all items, applies the inserts and deletes it asks for, caches the total duration and refreshes
 * views and listeners unless updates are blocked. The mouse and drag handlers share state (press
 * flag, drag or cut object, adorner, hovered item) that EndDragMode resets. Drops go through a
 * DropFilesOperation whose per-item callback places items and whose finish handler organizes once.
 */
#region Includes
using MovieStudio.Classes.TransferItems;
using MovieStudio.Interop.ItemData;
using Peru;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;

using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Data;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using MovieStudio.Classes;
using MovieStudio.Interfaces;
using MovieStudio.TimelinePanel.Events;
using MovieStudio.TimelinePanel;
using MovieStudio.TimelinePanel.InnerItems;
using MovieStudio.StoryboardPanel.InnerItems;
using MovieStudio.Classes.ItemProcessor;
#endregion

namespace MovieStudio.StoryboardPanel
{
    /// <summary>
    /// Interaction logic for SplittedStoryboardPanel.xaml
    /// </summary>
    public partial class SplittedStoryboardPanel : StackPanel, ITimelineDragDropTrack, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised at the end of HandleOrganizeItems, after organizer results are applied and the
        /// view is refreshed, with null event args.
        /// </summary>
        public event EventHandler OnOrganizeItems;
        /// <summary>
        /// Raised by DoItemAction with cloned item data, the command and a time offset measured
        /// from the item start.
        /// </summary>
        public event EventHandler<ItemActionEventArgs> OnItemAction;
        /// <summary>
        /// Carries drag, cut and drop state changes; every event is stamped with this panel's
        /// SortIndex, which is 0.
        /// </summary>
        public event EventHandler<DragDropStateChangedEventArgs> OnDragDropState;
        /// <summary>
        /// Re-raised from the selection events of both inner lanes with this panel as sender, so
        /// listeners see a single source.
        /// </summary>
        public event EventHandler<ItemSelectionChangedEventArgs> OnItemSelectionChanged;
        /// <summary>
        /// Raised per externally dropped video, picture or audio item, carrying that item's URI.
        /// </summary>
        public event EventHandler<UriItemDroppedEventArgs> OnUriItemDropped;
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        #region Member

        /// <summary>
        /// Result of hit testing a point against the ruler, the reference lane and the chained-item
        /// list; GetEventPositionForPoint defines the order of the tests.
        /// </summary>
        public enum MouseEventPosition
        {
            MouseEventPosition_Outside,
            MouseEventPosition_OverTimePanel,
            MouseEventPosition_OverReferencePanel,
            MouseEventPosition_OverMainPanel
        }

        /// <summary>
        /// Chained items in timeline order, transitions included; insertion, moves and transition
        /// links all depend on the index positions here.
        /// </summary>
        private ObservableCollection<StoryboardBaseItem> m_items;
        /// <summary>
        /// Filtered view over m_items that hides transition items; exposed through DisplayItems.
        /// </summary>
        private CollectionViewSource m_displayItems;
        /// <summary>
        /// While set, HandleOrganizeItems returns at once and InsertChainedItem skips its placement
        /// check; clearing it through IsUpdateBlocked runs one full organize.
        /// </summary>
        private bool m_bBlockUpdate;
        /// <summary>
        /// Cached from the last organizer run; stays 0 until HandleOrganizeItems first gets a
        /// result.
        /// </summary>
        private double m_fTotalDuration;
        private StoryboardPanel m_BasePanel;

        /// <summary>
        /// Set on mouse down only when a drag or cut target was found; mouse move uses it to decide
        /// whether to test the drag threshold.
        /// </summary>
        private bool m_bIsMouseDown;
        /// <summary>
        /// Panel-relative press point, used for drag-threshold distances and for the double-click
        /// time offset.
        /// </summary>
        private Point m_ptEventStartPosition;
        private bool m_bIsInternalDragging;
        private bool m_bIsExternalDragging;
        /// <summary>
        /// True when the transfer source is another track implementing ITimelineDragDropTrack; such
        /// drags show Move and the items are removed from the source track on drop.
        /// </summary>
        private bool m_bIsExternalDraggingFromOtherTrackline;
        /// <summary>
        /// Item armed for dragging on mouse down, or built from transfer data when a drag enters
        /// from outside; its start time turns the drop position into a shift.
        /// </summary>
        private StoryboardBaseItem m_CurrentDragObject;
        /// <summary>
        /// Chained item currently showing a drop marker during drag-over; its DropPosition is reset
        /// to None whenever it changes or adorners are removed.
        /// </summary>
        private StoryboardBaseItem m_CurrentHoveredObject;
        /// <summary>
        /// Hit-test result refreshed on each mouse move that no child handled; index 0 is treated
        /// as the item under the mouse.
        /// </summary>
        private List<ITimelineItem> m_ItemsAtMousePos;
        private bool m_bIsCutting;
        /// <summary>
        /// Item whose cut edge was pressed; it stays armed until EndDragMode, and m_bIsCutting
        /// turns true only after the drag threshold is crossed.
        /// </summary>
        private StoryboardBaseItem m_CuttingObject;
        /// <summary>
        /// Action control of the top item under the mouse, or null; a non-null value suppresses
        /// double-click commands and blocks cursor dragging.
        /// </summary>
        private ItemActionControl m_ActualItemCommandAction;
        private DragAdorner m_dragAdorner;
        /// <summary>
        /// Passed by reference to the TimelineUtils auto-scroll helper during drag-over and reset
        /// when adorners are removed.
        /// </summary>
        private int m_nDragScrollWaitCounter;
        /// <summary>
        /// This panel's origin in main window coordinates, recomputed before each adorner move.
        /// </summary>
        private Point m_fAdornerOffset;
        /// <summary>
        /// Set by the drop callback when a video, picture or theme background item was placed
        /// successfully, so the finish handler runs CleanUpItems.
        /// </summary>
        private bool m_bDroppedChainedItems;

        #endregion

        #region Ctros/Dtors
        public SplittedStoryboardPanel()
        {
            // The view is wired to m_items and its filter before InitializeComponent, so
            // DisplayItems already returns a filtered view while the XAML part is built.
            m_items = new ObservableCollection<StoryboardBaseItem>();
            m_displayItems = new CollectionViewSource();
            m_displayItems.Source = m_items;
            m_displayItems.Filter += new FilterEventHandler(m_displayItems_Filter);
            InitializeComponent();

            m_bIsMouseDown = false;
            m_bIsInternalDragging = false;
            m_bIsExternalDragging = false;
            DraggingAllowed = true;

            m_bBlockUpdate = false;
            m_fTotalDuration = 0;

            // The inner lanes get sort indexes -2 and -1 while this panel reports 0; only the
            // reference lane's arrange events drive a height change, and the chained list keeps
            // the fixed storyboard height.
            dragDropList.SortIndex = -2;
            Panel.SetZIndex(dragDropList, 0);
            dragDropList.Height = GlobalDefines.storyboard_height;
            dragDropList.OnItemSelectionChanged += ItemsPanel_OnItemSelectionChanged;

            InnerReferenceItemsPanel.BasePanel = this;
            InnerReferenceItemsPanel.SortIndex = -1;
            Panel.SetZIndex(InnerReferenceItemsPanel, 0);
            InnerReferenceItemsPanel.ActionControlsEnabled = true; /* reference items can handle action controls */
            InnerReferenceItemsPanel.OnItemSelectionChanged += ItemsPanel_OnItemSelectionChanged;
            InnerReferenceItemsPanel.OnItemsArranged += ItemsPanel_OnItemsArrangeChanged;

            // Raised after InitializeComponent so bindings created there re-read DisplayItems.
            firePropertyChanged("DisplayItems");

            /* add a drag action */
            this.AllowDrop = true;
            this.IsVisibleChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.TimelinePanel_IsVisibleChanged);

            m_actionHandler = null;
            // Attaches the action-menu handler at once if the panel is already visible; otherwise
            // the IsVisibleChanged handler does it later.
            HandleRegisterActionMenuClickedHandler(this.IsVisible);
        }

        /// <summary>
        /// Each visibility change attaches or detaches the routed action-menu handler.
        /// </summary>
        void TimelinePanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            HandleRegisterActionMenuClickedHandler((bool)(e.NewValue));
        }

        /// <summary>
        /// Keeps the routed action-menu handler attached only while the panel is visible.
        /// m_actionHandler doubles as the registration flag: non-null means attached, and the same
        /// delegate is handed to RemoveHandler. A call with the visibility already reflected does
        /// nothing, so the handler is never added twice.
        /// </summary>
        void HandleRegisterActionMenuClickedHandler(bool bIsVisible)
        {
            if (bIsVisible && m_actionHandler == null)
            {
                m_actionHandler = TimelineItem_OnActionMenuClicked;
                this.AddHandler(TimelineBaseItem.OnActionMenuClickedEvent, m_actionHandler);
            }
            else if (!bIsVisible && m_actionHandler != null)
            {
                this.RemoveHandler(TimelineBaseItem.OnActionMenuClickedEvent, m_actionHandler);
                m_actionHandler = null;
            }
        }

        private TimelineBaseItem.ActionMenuClickedHandler m_actionHandler;
        #endregion

        #region Action-Handler
        /// <summary>
        /// Handles action-menu clicks bubbling up from items. The event is marked handled before
        /// validation, so it stops here even when the source is not an ITimelineItem or no menu is
        /// attached.
        /// </summary>
        void TimelineItem_OnActionMenuClicked(object sender, TimelineBaseItem.ActionMenuClickedRoutedEventArgs e)
        {
            e.Handled = true;
            ItemActionMenuItem actionMenu = e.ActionMenu;
            ITimelineItem timelineItem = e.OriginalSource as ITimelineItem;
            if (timelineItem == null || actionMenu == null) return;

            if (actionMenu.NeedsCursorInsideItem)
            {
                /* pos needs to be inside item */
                ForceSingleItemSelection(timelineItem, true);

                // Cursor offset into the item: with start 10 and duration 5, a cursor at 12 gives
                // 2 and runs the action, while a cursor at 10 gives 0 and one at 15.5 gives 5.5,
                // and both are ignored. An offset exactly equal to the duration is accepted.
                double fSelectedTimeStamp = BasePanel.GetCursorPosition() - timelineItem.Data.StartTime;
                if (fSelectedTimeStamp <= 0 || fSelectedTimeStamp > timelineItem.Data.Duration) return;

                DoItemAction(timelineItem.GetClonedItemDataForActionButton(actionMenu), actionMenu.ActionCommand, fSelectedTimeStamp, false);
            }
            else
            {
                /* execute command without pos position restriction */
                ForceSingleItemSelection(timelineItem, false);
                // Passing -1 lets DoItemAction derive the offset from the cursor or fall back to
                // the item midpoint.
                DoItemAction(timelineItem.GetClonedItemDataForActionButton(actionMenu), actionMenu.ActionCommand, -1, false);
            }
        }
        #endregion

        /// <summary>
        /// Fixed at 0; the inner lanes are given -2 and -1 in the constructor.
        /// </summary>
        public int SortIndex
        {
            get { return 0; }
        }

        public StoryboardPanel BasePanel
        {
            get { return m_BasePanel; }
            set { m_BasePanel = value; }
        }

        /// <summary>
        /// Returns m_items itself rather than a copy; DisplayItems is the transition-free view over
        /// the same collection.
        /// </summary>
        public ObservableCollection<StoryboardBaseItem> Items { get { return m_items; } }

        public System.ComponentModel.ICollectionView DisplayItems
        {
            get { return m_displayItems.View; }
        }

        /// <summary>
        /// Accepts only StoryboardBaseItem entries that are not transitions and rejects anything
        /// else. Transitions stay in m_items and are reached from their predecessor through
        /// NextTransition, which UpdateTransitionReferences maintains.
        /// </summary>
        private void m_displayItems_Filter(object sender, FilterEventArgs e)
        {
            StoryboardBaseItem item = e.Item as StoryboardBaseItem;
            if (item != null)
            {
                e.Accepted = !utils.IsTransitionItem(item.Data);
            }
            else
                e.Accepted = false;
        }

        #region private helper funcs
        /// <summary>
        /// Needed because the adorner is positioned in MainWindow coordinates while all drag
        /// positions here are relative to this panel, which may have moved since the last update.
        /// </summary>
        private void UpdateAdornerOffset()
        {
            m_fAdornerOffset = this.TranslatePoint(new Point(0, 0), MainWindow.Instance);
        }

        /// <summary>
        /// Only horizontal scrolling is propagated; a change below 0.00001, as in a vertical-only
        /// scroll, returns early. The ruler and both lanes receive the same horizontal offset so
        /// their time positions stay aligned.
        /// </summary>
        private void innerScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (Math.Abs(e.HorizontalChange) < 0.00001)
                return;

            innerTimePanel.SetOffset(innerScrollViewer.HorizontalOffset, true);
            InnerReferenceItemsPanel.CurrentHorizontalScrollOffset = innerScrollViewer.HorizontalOffset;
            dragDropList.CurrentHorizontalScrollOffset = innerScrollViewer.HorizontalOffset;
        }

        /// <summary>
        /// Clamps the reference lane height to the range 60 to 120: a reported MaxHeight of 30
        /// gives 60, 150 gives 120 and 90 stays 90. The height is only written when it differs from
        /// the current one by more than 1, so sub-pixel fluctuations cause no relayout.
        /// </summary>
        private void ItemsPanel_OnItemsArrangeChanged(object sender, ItemArrangeChangeEventArgs e)
        {
            double fHeight = Math.Max(60, e.MaxHeight);
            fHeight = Math.Min(120, fHeight);
            if (Math.Abs(fHeight - InnerReferenceItemsPanel.Height) > 1)
            {
                InnerReferenceItemsPanel.Height = fHeight;
            }
        }

        private void ItemsPanel_OnItemSelectionChanged(object sender, ItemSelectionChangedEventArgs e)
        {
            if (OnItemSelectionChanged != null)
                OnItemSelectionChanged.Invoke(this, e);
        }
        #endregion

        #region Properties
        public bool DraggingAllowed
        {
            get;
            set;
        }

        public double CurrentStoryboardHeight
        {
            // Ruler height plus the visible height of the scroll viewer that holds both lanes.
            get { return innerTimePanel.ActualHeight + innerScrollViewer.ViewportHeight; }
        }

        /// <summary>
        /// Classifies a panel-relative point and returns, through mousePosOnPanel, the point
        /// translated into the element that matched. Tests run in order: outside the ruler's X
        /// range or above its top is Outside at once; inside the ruler is OverTimePanel; otherwise
        /// the point must lie in the scroll viewer's viewport, and then in the reference lane,
        /// which is checked first, or in the chained list. A point below both lanes or outside the
        /// viewport is Outside, with mousePosOnPanel holding the last translation made.
        /// </summary>
        public MouseEventPosition GetEventPositionForPoint(Point ptOnThisElement, ref Point mousePosOnPanel)
        {
            /* transform point onto the innerTimePanelCanvas */
            mousePosOnPanel = this.TranslatePoint(ptOnThisElement, innerTimePanel);
            if (mousePosOnPanel.X < 0 || mousePosOnPanel.X >= innerTimePanel.ActualWidth || mousePosOnPanel.Y < 0)
            {
                return MouseEventPosition.MouseEventPosition_Outside;
            }
            /* inner time panel */
            else if (mousePosOnPanel.X >= 0 && mousePosOnPanel.X < innerTimePanel.ActualWidth 
                && mousePosOnPanel.Y >= 0 && mousePosOnPanel.Y < innerTimePanel.ActualHeight)
            {
                return MouseEventPosition.MouseEventPosition_OverTimePanel;
            }

            /* transform point onto the innerScrollviewer */
            mousePosOnPanel = this.TranslatePoint(ptOnThisElement, innerScrollViewer);
            // Viewport bounds are inclusive on the far edges, unlike the exclusive right edge of
            // the ruler test above.
            if (mousePosOnPanel.X >= 0
                && mousePosOnPanel.X <= innerScrollViewer.ViewportWidth
                && mousePosOnPanel.Y >= 0
                && mousePosOnPanel.Y <= innerScrollViewer.ViewportHeight)
            {
                /* innerScrollViewer panel */
                /* transform point onto the innerRefPanel */
                mousePosOnPanel = this.TranslatePoint(ptOnThisElement, InnerReferenceItemsPanel);
                if (mousePosOnPanel.X >= 0 && mousePosOnPanel.Y >= 0 && mousePosOnPanel.Y < InnerReferenceItemsPanel.ActualHeight)
                {
                    /* over reference panel */
                    return MouseEventPosition.MouseEventPosition_OverReferencePanel;
                }
                else
                {
                    /* transform point onto the lower list */
                    mousePosOnPanel = this.TranslatePoint(ptOnThisElement, dragDropList);
                    if (mousePosOnPanel.X >= 0 && mousePosOnPanel.Y >= 0 && mousePosOnPanel.Y <= dragDropList.ActualHeight)
                    {
                        /* over main panel */
                        return MouseEventPosition.MouseEventPosition_OverMainPanel;
                    }
                }
            }

            return MouseEventPosition.MouseEventPosition_Outside;
        }
        #endregion

        #region Update Helpers
        private void firePropertyChanged(string sName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(sName));
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns false without a BasePanel; otherwise defers to it and receives the cursor's X
        /// position through the ref argument.
        /// </summary>
        private bool IsMouseNearCursorPos(Point ptOverThis, ref double fCursorXPos)
        {
            return m_BasePanel != null && m_BasePanel.IsMouseNearCursorPos(ptOverThis, ref fCursorXPos);
        }

        /// <summary>
        /// Chooses the mouse cursor from the hover state in priority order: near the play cursor
        /// inside the panel with dragging allowed shows ScrollWE, a resizable edge reported by the
        /// reference lane shows ScrollWE, a draggable item shows Hand, and anything else clears the
        /// override. A negative X, as passed by OnMouseLeave, skips hit testing, so the position
        /// stays Outside and only the override reset remains.
        /// </summary>
        private void UpdateHovers(ITimelineItem hoveredItem, Point ptOverThis)
        {
            MouseEventPosition evPos = MouseEventPosition.MouseEventPosition_Outside;
            Point mousePosOnPanel = new Point();
            if (ptOverThis.X >= 0)
            {
                evPos = GetEventPositionForPoint(ptOverThis, ref mousePosOnPanel);
            }

            bool bDraggingNearCursor = false;
            bool bHovered = false;
            if (evPos == MouseEventPosition.MouseEventPosition_OverReferencePanel)
            {
                // The reference lane also reports, through bDraggingNearCursor, whether the mouse
                // is near a resizable edge; the chained list only reports draggability.
                bHovered = InnerReferenceItemsPanel.CheckIsItemDraggableAndUpdateHovers(hoveredItem, mousePosOnPanel.X, ref bDraggingNearCursor);
            }
            else if (evPos == MouseEventPosition.MouseEventPosition_OverMainPanel)
            {
                bHovered = dragDropList.CheckIsItemDraggable(hoveredItem != null);
            }

            double fCursorXPos = 0;
            if (DraggingAllowed
                && ptOverThis.X >= 0
                && IsMouseNearCursorPos(ptOverThis, ref fCursorXPos)
                && evPos != MouseEventPosition.MouseEventPosition_Outside)
            {
                /* is hovering above a cursor position */
                Mouse.OverrideCursor = Cursors.ScrollWE;
            }
            else if (bDraggingNearCursor)
            {
                /* resizing a control */
                Mouse.OverrideCursor = Cursors.ScrollWE;
            }
            else if (bHovered)
            {
                /* hovering above a item */
                Mouse.OverrideCursor = Cursors.Hand;
            }
            else
            {
                /* restore mouse cursor */
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Resolves the time offset inside the item and raises OnItemAction. A negative fTime means
        /// use the cursor, giving cursor minus StartTime. If that is still outside 0..Duration the
        /// midpoint is used: with StartTime 10, Duration 6 and the cursor at 20 the offset 10
        /// exceeds 6, so 3 is sent.
        /// </summary>
        private void DoItemAction(MovieStudio.Interop.ItemData.ItemData item, MainCommands command, double fTime, bool bIsDoubleClick)
        {
            if (fTime < 0)
                fTime = (BasePanel.GetCursorPosition() - item.StartTime);

            if (fTime < 0 || fTime > item.Duration)
                fTime = item.Duration / 2;

            /* set cursor to clicked item */
            if (bIsDoubleClick && m_BasePanel != null)
                m_BasePanel.SetCursorPosition(fTime, true);

            if (OnItemAction != null)
                OnItemAction.Invoke(this, new ItemActionEventArgs(item, command, fTime));
        }

        /// <summary>
        /// Places one dropped item. Reference items only need a valid drop position and are handed
        /// to the reference lane. Chained items go to the index FindIndexToAddItemAtTimestamp picks
        /// for the drop time. For an internal drop the item's current index is passed too, so
        /// InsertChainedItem moves the existing entry instead of adding a second one. Returns
        /// ir_not_allowed when conversion fails, the position is invalid or no index is found.
        /// </summary>
        private ItemResults DoDropItem(ITimelineItem dropItem, double fDropAtStartTime, bool bIsInternalDrop, bool bReorganizeItems)
        {
            StoryboardBaseItem newItem = TimelineUtils.ConvertTimelineItemToType<StoryboardBaseItem>(dropItem);
            if (newItem == null) return ItemResults.ir_not_allowed;

            if (utils.IsReferenceItem(newItem.Data))
            {
                /* reference items can be placed wherever the last/any item placement */
                if (!TimelineUtils.IsValidReferenceItemDropPosition(newItem.Data, fDropAtStartTime, m_items, GetTotalDuration())) 
                    return ItemResults.ir_not_allowed;

                return InnerReferenceItemsPanel.AddItem(newItem, bIsInternalDrop, bReorganizeItems, false);
            }

            int nIndex = FindIndexToAddItemAtTimestamp(fDropAtStartTime, utils.IsTransitionItem(newItem.Data));
            int nOrgIndexToDelete = -1;
            if (nIndex < 0) return ItemResults.ir_not_allowed;

            // The old start time is captured before the move so the reference items attached to
            // this item can be shifted by the same distance afterwards.
            double fOldStartTime = -1;
            if (bIsInternalDrop)
            {
                nOrgIndexToDelete = TimelineUtils.FindItemIndexByUniqueId(newItem.Data.UniqueId, m_items, 0);
                if (nOrgIndexToDelete != -1)
                    fOldStartTime = m_items[nOrgIndexToDelete].Data.StartTime;
            }
            
            // Inserted without organizing; the optional organize below runs once, after the
            // reference items have moved.
            ItemResults result = InsertChainedItem(newItem, nIndex, nOrgIndexToDelete, false);
            if (bIsInternalDrop && fOldStartTime > -1 && TimelineUtils.IsItemResultsOk(result))
            {
                /* move reference items */
                InnerReferenceItemsPanel.MoveRefItemsWithParent(newItem.UniqueId, fOldStartTime, newItem.Data.StartTime);
            }

            if (bReorganizeItems)
                HandleOrganizeItems(true);

            return result;
        }

        /// <summary>
        /// Repeatedly scans m_items from the back, removes the first item IsActualItemAllowedDetail
        /// rejects and restarts, because one removal can invalidate neighbours. The loop ends after
        /// a pass removes nothing or the list is empty. Returns ir_additional_items_deleted if
        /// anything was removed, else ir_ok.
        /// </summary>
        private ItemResults CleanUpItems()
        {
            /* cleanup items */
            bool bRemovedItems = false;
            bool bCont = true;
            while (bCont && m_items.Count > 0)
            {
                bCont = false;
                for (int i = m_items.Count - 1; i >= 0; i--)
                {
                    if (!TimelineUtils.IsActualItemAllowedDetail(i, m_items))
                    {
                        bCont = true;
                        bRemovedItems = true;
                        m_items.RemoveAt(i);
                        break;
                    }
                }
            }

            if (bRemovedItems)
                return ItemResults.ir_additional_items_deleted;

            return ItemResults.ir_ok;
        }
        #endregion

        #region Item-Handling
        /// <summary>
        /// Setting the current value again does nothing; switching from blocked to unblocked runs
        /// HandleOrganizeItems(true) once to apply everything that was deferred.
        /// </summary>
        public bool IsUpdateBlocked
        {
            get { return m_bBlockUpdate; }
            set
            {
                if (m_bBlockUpdate == value)
                    return;

                m_bBlockUpdate = value;
                if (!m_bBlockUpdate)
                {
                    HandleOrganizeItems(true);
                }
            }
        }

        /// <summary>
        /// Adds or moves one chained item at nIndex; null and reference items are refused. Unless
        /// updates are blocked, IsNewItemAllowedDetail must accept the placement and may return
        /// existing items to replace, which are deleted after insertion. When nOrgIndexToDelete
        /// points at an entry with the same UniqueId, that entry is moved and takes over the new
        /// item's properties instead of a second copy being inserted. Indexes at or past the end
        /// append, negative ones insert at the front. Returns ir_replaced when items were replaced,
        /// else ir_ok.
        /// </summary>
        protected ItemResults InsertChainedItem(StoryboardBaseItem item, int nIndex, int nOrgIndexToDelete, bool bReorganizeItems)
        {
            if (item == null || utils.IsReferenceItem(item.Data))
            {
                return ItemResults.ir_not_allowed;
            }

            List<ItemData> oldItemsToReplace = null;
            if (!m_bBlockUpdate && !TimelineUtils.IsNewItemAllowedDetail(item, m_items, nIndex, true, out oldItemsToReplace))
            {
                return ItemResults.ir_not_allowed;
            }
            item.EnableActionControls = true; /* chained items can always handle action controls */
            item.Data.SortIndex = 0;

            if (nOrgIndexToDelete != -1 && nOrgIndexToDelete >= 0 && nOrgIndexToDelete < m_items.Count && m_items[nOrgIndexToDelete].UniqueId == item.UniqueId)
            {
                /* internal item moving */
                TimelineUtils.MovePropertiesFromItemToItem(item.Data, m_items[nOrgIndexToDelete].Data);

                /*
                 * 1. move forward:  moving to index 4 of 0-10, so if origindex is 2, nIndex must be 3 because the items get removed before
                 * 2. move inside: during removing an item, we have to decrease our targetindex for the target item
                 * 3. arrange items: check that our index stays inside the item bounds
                 * */

                /* move forward */
                if (nIndex > 0 && nIndex > nOrgIndexToDelete)
                    nIndex--;

                /* do not replace with itself */
                if (nIndex != nOrgIndexToDelete)
                {
                    /* move items */
                    if (m_items.Count <= nIndex)
                    {
                        // A target past the end moves the entry into the last slot.
                        m_items.Move(nOrgIndexToDelete, m_items.Count - 1);
                    }
                    else if (nIndex < 0)
                    {
                        m_items.Move(nOrgIndexToDelete, 0);
                    }
                    else
                    {
                        m_items.Move(nOrgIndexToDelete, nIndex);
                    }
                }
            }
            else
            {
                if (m_items.Count <= nIndex)
                {
                    /* our item goes to the back */
                    m_items.Add(item);
                }
                else if (nIndex < 0)
                {
                    /* our item goes to the front */
                    m_items.Insert(0, item);
                }
                else
                {
                    /* our item replaces a part of an existing element, add it and remove that target item */
                    m_items.Insert(nIndex, item);
                }
            }

            if (oldItemsToReplace != null)
            {
                // Replaced items are removed after the insertion and without organizing;
                // DeleteItems may cascade to items that became invalid.
                DeleteItems(oldItemsToReplace, false);
            }

            if (bReorganizeItems)
                HandleOrganizeItems(true);

            if (oldItemsToReplace != null && oldItemsToReplace.Count > 0)
                return ItemResults.ir_replaced;

            return ItemResults.ir_ok;
        }

        /// <summary>
        /// Creates a display item from raw data. Reference items go to the reference lane after
        /// their own StartTime passes the drop-position check; chained items are appended at the
        /// end of m_items. Organizing happens right away unless updates are blocked. Any result
        /// other than ir_ok, including ir_replaced, is reported through HandleTimelinePanelMessage.
        /// </summary>
        public void AddItem(ItemData itemData, bool bCreateGap)
        {
            StoryboardBaseItem item = StoryboardItemFactory.CreateItemFromItemData(itemData, true);
            if (item == null)
            {
                TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_not_supported);
                return;
            }

            ItemResults result = ItemResults.ir_ok;
            double fDropAtStartTime = item.Data.StartTime;
            if (utils.IsReferenceItem(item.Data))
            {
                if (!TimelineUtils.IsValidReferenceItemDropPosition(item.Data, fDropAtStartTime, m_items, GetTotalDuration()))
                {
                    TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_not_allowed);
                    return;
                }

                result = InnerReferenceItemsPanel.AddItem(item, false, !m_bBlockUpdate, false);
            }
            else
            {
                /* add item at given index */
                result = InsertChainedItem(item, m_items.Count, -1, !m_bBlockUpdate);
            }

            if (result != ItemResults.ir_ok)
                TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, result);
        }

        /// <summary>
        /// Adds a transferred item at the play cursor, or at time 0 when there are no chained
        /// items. The item's own StartTime acts as an offset and the cursor time is added to it, so
        /// StartTime 2 with the cursor at 30 lands at 32. Only an ir_ok result moves the cursor to
        /// the new start.
        /// </summary>
        public void AddItemAtNearestCursorPosition(TransferObject ddo)
        {
            StoryboardBaseItem item = StoryboardItemFactory.CreateItemFromTransferredObject(ddo);
            if (item == null)
            {
                TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_not_supported);
                return;
            }

            double fDropAtStartTime = BasePanel.GetCursorPosition();
            if (m_items.Count == 0) fDropAtStartTime = 0;
            log.Info("adding item to timeline position: " + fDropAtStartTime.ToString());

            /* add offset of cursorTimestamp and realStoryboardStarttime */
            item.Data.StartTime += Math.Max(0, fDropAtStartTime);
            ItemResults result = DoDropItem(item, item.Data.StartTime, false, !m_bBlockUpdate);
            if (result != ItemResults.ir_ok)
                TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, result);
            else
            {
                if (m_BasePanel != null)
                    m_BasePanel.SetCursorPosition(item.Data.StartTime, false);
            }
        }

        /// <summary>
        /// Removes one item. Reference items are delegated to the reference lane and the method
        /// reports false. A chained item is located by UniqueId and removed, then the reference
        /// lane is asked to delete the reference items for that parent id; the return value tells
        /// whether it deleted any. An id not found in m_items removes nothing.
        /// </summary>
        protected bool DeleteItemAndReferences(MovieStudio.Interop.ItemData.ItemData item)
        {
            if (utils.IsReferenceItem(item))
            {
                InnerReferenceItemsPanel.DeleteItem(item);
                return false;
            }

            /* normal item */
            long nItemType = 0;
            int nIndex = TimelineUtils.FindItemIndexByUniqueId(item.UniqueId, m_items, 0);
            if (nIndex >= 0)
            {
                // nItemType holds the removed item's UniqueId; it stays 0 when nothing was
                // removed, which skips the reference cleanup below.
                nItemType = item.UniqueId;
                m_items.RemoveAt(nIndex);
            }

            bool bItemsDeleted = false;
            if (nItemType != 0)
                bItemsDeleted = InnerReferenceItemsPanel.DeleteReferenceItemsForParentUniqueId(nItemType);
            return bItemsDeleted;
        }

        /// <summary>
        /// Deletes each listed item and shows a single ir_additional_items_deleted message if any
        /// deletion cascaded to other items. With bReorganizeItems set, every deletion organizes on
        /// its own.
        /// </summary>
        public void DeleteItems(List<ItemData> ItemsToDelete, bool bReorganizeItems)
        {
            bool bAdditionalItemsDeleted = false;
            foreach (ItemData item in ItemsToDelete)
            {
                if (DeleteItemInternal(item, bReorganizeItems))
                    bAdditionalItemsDeleted = true;
            }

            if (bAdditionalItemsDeleted)
                TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_additional_items_deleted);
        }

        /// <summary>
        /// Deletes one item and, for chained items, cascades: after the removal the list is
        /// rescanned from the back, and each item IsActualItemAllowedDetail rejects is deleted
        /// together with its reference items before the next rescan. Deleting a reference item
        /// skips the cascade. Returns true when anything beyond the requested item went away.
        /// </summary>
        private bool DeleteItemInternal(MovieStudio.Interop.ItemData.ItemData item, bool bReorganizeItems)
        {
            /* normal item deleted? check if other items are no longer valid */
            bool bMoreDeleted = DeleteItemAndReferences(item);

            bool bCont = !utils.IsReferenceItem(item);
            while (bCont && m_items.Count > 0)
            {
                /* check if any normal chained item is no longer valid */
                bCont = false;
                for (int i = m_items.Count - 1; i >= 0; i--)
                {
                    if (!TimelineUtils.IsActualItemAllowedDetail(i, m_items))
                    {
                        bCont = true;
                        bMoreDeleted = true;
                        DeleteItemAndReferences(m_items[i].Data);
                        break;
                    }
                }
            }

            if (bReorganizeItems)
                HandleOrganizeItems(true);

            return bMoreDeleted;
        }

        public void RemoveAllItems()
        {
            // Clears both lanes and organizes once, which recomputes the cached duration when the
            // organizer returns a result and notifies listeners.
            m_items.Clear();
            InnerReferenceItemsPanel.RemoveAllItems(false);
            HandleOrganizeItems(true);
        }

        /// <summary>
        /// Swaps one chained item for a list of new ones. References pointing at the old item are
        /// first redirected in both lanes. The new items are sorted by time and inserted from the
        /// old item's index onward, so they take consecutive slots ahead of it; if the old item is
        /// not in m_items each is placed by its start time instead. The old item and its references
        /// are removed last, and the insertions skip organizing so only the final optional organize
        /// runs.
        /// </summary>
        public void ReplaceItem(TimelineUtils.ReplaceItem replaceItem, bool bReorganizeItems)
        {
            replaceItem.ChangeReferenceItemsFromOldToNewItems(InnerReferenceItemsPanel.GetAllItems());
            replaceItem.ChangeReferenceItemsFromOldToNewItems(m_items);

            int nOldIndex = -1;
            long nOldItemUid = replaceItem.OldItem.UniqueId;
            for (int i = 0; i < m_items.Count; i++)
            {
                if (m_items[i].UniqueId == nOldItemUid)
                {
                    nOldIndex = i;
                    break;
                }
            }

            List<ItemData> variableItemList = replaceItem.NewItems;
            if (variableItemList != null && variableItemList.Count > 1)
            {
                variableItemList.Sort(TimelineUtils.AscItemDataTimeComparer);
            }
            for (int i = 0; i < variableItemList.Count; i++)
            {
                StoryboardBaseItem obj = StoryboardItemFactory.CreateItemFromItemData(variableItemList[i], true);
                if (obj == null)
                {
                    TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_not_allowed);
                    continue;
                }

                // Example: the old item at index 5 and three new items give indexes 5, 6 and 7,
                // pushing the old item to 8 before it is deleted.
                int nIndex = nOldIndex + i;
                /* we want to replace exact one index, otherwise add to timeline by timestamp position */
                if (nOldIndex < 0) nIndex = FindIndexToAddItemAtTimestamp(obj.Data.StartTime, utils.IsTransitionItem(obj.Data));

                /* add item at given index with known old index, because we have special problems in move mode */
                ItemResults result = InsertChainedItem(obj, nIndex, -1, false /* dont organize items */);

                if (result != ItemResults.ir_ok)
                    TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, result);
            }

            DeleteItemAndReferences(replaceItem.OldItem);
            if (bReorganizeItems)
                HandleOrganizeItems(true);
        }

        /// <summary>
        /// Central reorganize step; it returns at once while updates are blocked, skipping
        /// notifications too. Otherwise the organizer receives every item of both lanes from
        /// GetAllItems. Its TotalDuration is cached, items it wants inserted are added (reference
        /// items to their lane, chained ones at the index matching their start time), items it
        /// wants removed go through DeleteItems, and the reference lane applies its own part of the
        /// result.
        /// </summary>
        public void HandleOrganizeItems(bool bNotifyHandlers)
        {
            if (m_bBlockUpdate)
                return;

            ItemOrganizerResult result = OverlayItemOrganizer.Organize(GetAllItems(), null, null, true);
            if (result != null)
            {
                m_fTotalDuration = result.TotalDuration;
                List<MovieStudio.Interop.ItemData.ItemData> itemsToAdd = result.ItemsToInsert;

                if (itemsToAdd != null && itemsToAdd.Count > 0)
                {
                    /* inefficent: rebuild all data! */
                    foreach (ItemData item in itemsToAdd)
                    {
                        if (utils.IsReferenceItem(item))
                        {
                            InnerReferenceItemsPanel.AddItem(item, false, false, false);
                            continue;
                        }

                        StoryboardBaseItem newItem = TimelineUtils.ConvertTimelineItemToType<StoryboardBaseItem>(item, true);
                        int nIndex = FindIndexToAddItemAtTimestamp(newItem.Data.StartTime, utils.IsTransitionItem(newItem.Data));
                        if (nIndex < 0)
                            nIndex = GetItemCount();
                        newItem.Data.SortIndex = 0;
                        newItem.EnableActionControls = true; /* chained items can always handle action controls */
                        m_items.Insert(nIndex, newItem);
                    }
                    // The organizer's lists are emptied after they have been applied.
                    itemsToAdd.Clear();
                }
                itemsToAdd = null;

                List<ItemData> itemsToDelete = result.ItemsToDelete;
                if (itemsToDelete != null && itemsToDelete.Count > 0)
                {
                    DeleteItems(itemsToDelete, false);
                    itemsToDelete.Clear();
                }
                itemsToDelete = null;

                InnerReferenceItemsPanel.HandleRefItemPropertiesInOrganizeResults(result);
            }

            // Notification order: transition links are rebuilt first, then the filtered view is
            // refreshed and OnOrganizeItems raised, and the ruler is updated last with the current
            // scroll offset and items.
            if (bNotifyHandlers)
            {
                UpdateTransitionReferences();
                DisplayItems.Refresh();
                if (OnOrganizeItems != null)
                    OnOrganizeItems(this, null);

                innerTimePanel.SetOffset(innerScrollViewer.HorizontalOffset, false);
                innerTimePanel.UpdateItems(m_items);
            }
        }

        /// <summary>
        /// Links each non-transition item to the transition directly after it and clears the link
        /// otherwise. Trace for [A, T, B, C]: A gets T, while B and C get null. With two
        /// transitions in a row, [A, T1, T2], A gets T1 and T2 links to nothing.
        /// </summary>
        private void UpdateTransitionReferences()
        {
            StoryboardBaseItem pPreviousItem = null;
            foreach (StoryboardBaseItem storyboardItem in m_items)
            {
                if (utils.IsTransitionItem(storyboardItem.Data))
                {
                    if (pPreviousItem != null)
                    {
                        pPreviousItem.NextTransition = storyboardItem.DisplayElement as TransitionItem;
                        pPreviousItem = null;
                    }
                    continue;
                }
                else
                {
                    if (pPreviousItem != null)
                    {
                        pPreviousItem.NextTransition = null;
                    }
                    pPreviousItem = storyboardItem;
                }
            }

            if (pPreviousItem != null)
                pPreviousItem.NextTransition = null;
        }

        /// <summary>
        /// Returns the insertion index for a start time among chained items, skipping transitions.
        /// Items that end at or before the time are passed; inside an item, the first half places
        /// the new item before it and the second half after it. With A [0,10) and B [10,20): time
        /// 14 gives 1 (before B), 16 gives 2, 25 gives 2 and any negative time gives 0. The result
        /// is never negative and at most m_items.Count.
        /// </summary>
        protected int FindIndexToAddItemAtTimestamp(double fStartTime, bool bInsertBeforeReasonTransition)
        {
            if (fStartTime < 0) return 0;
            int nIndex = 0;
            while (nIndex < m_items.Count)
            {
                StoryboardBaseItem si = m_items[nIndex];
                if (utils.IsTransitionItem(si.Data))
                {
                    nIndex++;
                    continue;
                }

                double fItemStart = si.Data.StartTime;
                // EndTime is exclusive: a start exactly at EndTime goes after the item.
                if (fStartTime >= si.Data.EndTime)
                {
                    nIndex++;
                }
                else
                {   
                    if (fStartTime < fItemStart)
                    {
                        /* our item should start early as the old item */
                        break;
                    }
                    double fHalfLenghItem = fItemStart + si.Data.Duration / 2;

                    /* only exchange time pos of item */
                    if (fStartTime <= fHalfLenghItem)
                        break;

                    nIndex++;
                }
            }

            return nIndex;
        }
        #endregion

        #region overrideable handlers - state, highlighting
        /* events */
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Decides what a left click starts; a child that handled the event wins, and blocked
            // editing stops here. A double click on an item with no action control under the mouse
            // runs its double-click command at the clicked time and ends drag mode. A single click
            // updates the selection with Ctrl and Shift as modifiers and, if dragging is allowed,
            // arms either cutting (the item reports a cut edge) or dragging (the item is hovered),
            // recording the press point. A click on empty space selects the topmost item found at
            // that X across both lanes.
            base.OnPreviewMouseLeftButtonDown(e);

            /* was already handled by a child! */
            if (e.Handled) return;

            m_CurrentDragObject = null;
            m_CuttingObject = null;

            if (BasePanel == null || BasePanel.IsEditingBlocked())
                return;

            // m_ItemsAtMousePos was filled by the preceding OnPreviewMouseMove.
            if (m_ItemsAtMousePos.Count > 0)
            {
                if (e.ClickCount >= 2)
                {
                    /* try double click */
                    if (m_ActualItemCommandAction == null)
                    {
                        /* only handle double clicks below waveform panel */
                        MainCommands doubleclickCommand = m_ItemsAtMousePos[0].GetDoubleclickCommand();
                        if (doubleclickCommand > 0)
                        {
                            ForceSingleItemSelection(m_ItemsAtMousePos[0], true);
                            // The command receives the stored press position converted to time,
                            // minus the item start.
                            DoItemAction(m_ItemsAtMousePos[0].Data.Clone(false), doubleclickCommand, ScreenToTime(m_ptEventStartPosition.X, true) - m_ItemsAtMousePos[0].Data.StartTime, true);
                            EndDragMode();
                            return;
                        }
                    }
                }
                else
                {
                    if (m_ActualItemCommandAction != null)
                    {
                        /* restore visual states of item */
                        m_ItemsAtMousePos[0].UpdateActionButtonVisualStates(m_ActualItemCommandAction, true);
                    }

                    // Modifiers are tested as flags, so holding Ctrl and Shift together sets both.
                    bool bNeedsCtrl = (Keyboard.Modifiers & ModifierKeys.Control) > 0;
                    bool bNeedsShift = (Keyboard.Modifiers & ModifierKeys.Shift) > 0;
                    UpdateSelections(m_ItemsAtMousePos, bNeedsCtrl, bNeedsShift, true);

                    if (DraggingAllowed)
                    {
                        /* not when clicked on the action button itself */
                        StoryboardBaseItem itemUnderMouse = m_ItemsAtMousePos[0] as StoryboardBaseItem;
                        if (itemUnderMouse != null)
                        {
                            // A cut edge takes precedence over dragging when both apply.
                            if (itemUnderMouse.CutPosition != TimelineCutPositions.CutPosition_None)
                                m_CuttingObject = itemUnderMouse;
                            else if (itemUnderMouse.IsHovered)
                                m_CurrentDragObject = itemUnderMouse;

                            if (m_CurrentDragObject != null || m_CuttingObject != null)
                            {
                                m_bIsMouseDown = true;
                                m_ptEventStartPosition = e.GetPosition(this);
                            }
                        }
                    }
                }
            }
            else
            {
                /* deselect everything */
                ITimelineItem topItem = GetTopMostItemAtXPos(e.GetPosition(this).X, false, TimelineFilterValues.FilterBaseItem);
                ForceSingleItemSelection(topItem, true);
            }
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            // Recovers from a mouse-up that happened elsewhere: with a press pending, no drag
            // active and the button already released, all drag state is reset before anything
            // else.
            if (m_bIsMouseDown && !m_bIsInternalDragging && !m_bIsExternalDragging && e.LeftButton != MouseButtonState.Pressed)
            {
                /* mouse up has been missed, we can no longer be in drag mode */
                EndDragMode();
            }

            /* was already handled by a child! */
            if (e.Handled) return;

            // Hit testing runs on each move that no child handled, even during a press, so the
            // item list and the action control follow the mouse.
            Point ptCurPosition = e.GetPosition(this);
            Point mousePosOnPanel = new Point();
            MouseEventPosition ptRelElement = GetEventPositionForPoint(ptCurPosition, ref mousePosOnPanel);
            m_ItemsAtMousePos = GetItemsAtPoint(mousePosOnPanel, ptRelElement, TimelineFilterValues.FilterBaseItem);
            CheckForActualItemAction(e);
            if (m_bIsMouseDown)
            {
                if (m_CurrentDragObject != null)
                {
                    /* dragging item */
                    Vector vecDrag = m_ptEventStartPosition - ptCurPosition;

                    /* Has not yet started an internal drag, but the mouse-down/move of the Dragobject should trigger that */
                    if (!m_bIsInternalDragging && (Math.Abs(vecDrag.X) > SystemParameters.MinimumHorizontalDragDistance ||
                            Math.Abs(vecDrag.Y) > SystemParameters.MinimumVerticalDragDistance))
                    {
                        if (BasePanel == null || BasePanel.IsEditingBlocked())
                        {
                            EndDragMode();
                            return;
                        }

                        if (DraggingAllowed)
                        {
                            // Drag selection is switched off in both lanes while an item is
                            // dragged.
                            SetDragSelectionPossible(false);

                            TransferObject ddo = TransferObjectFactory.createFromStoryboardItem(this, m_CurrentDragObject);
                            // The grab point inside the dragged item is stored so the adorner and
                            // the drop position keep the same offset under the mouse.
                            ddo.AdornerOffset = e.GetPosition(m_CurrentDragObject);
                            DataObject dragData = new DataObject(TransferObject.DraggingId, ddo);

                            InitializeDragAdorner(m_ptEventStartPosition, ddo);
                            e.Handled = true;
                            // DoDragDrop runs in a later dispatcher callback, after this handler
                            // has returned with Handled set. DoDragDrop blocks until the drop
                            // completes, and EndDragMode then resets this panel; a logged
                            // exception does not skip that reset. The panel, data object and
                            // logger reach the lambda as arguments.
                            this.Dispatcher.BeginInvoke((Action<SplittedStoryboardPanel, DataObject, ILog>) 
                                ((d_src, d_obj, lv_log) => {
                                    try
                                    {
                                        DragDrop.DoDragDrop(d_src, d_obj, DragDropEffects.Move);
                                    }
                                    catch (Exception ex)
                                    {
                                        lv_log.Exception(ex);
                                    }
                                    /* end dragging adorner exactly at time of drop, wpf will jump to invalid instance if we call it too early manually */
                                    d_src.EndDragMode();
                                }), 
                                this, dragData, log);
                        }
                    }
                }
                else if (m_CuttingObject != null)
                {
                    /* cutting item */
                    Vector vecDrag = m_ptEventStartPosition - ptCurPosition;

                    /* Has not yet started a internal drag, but the mouse-down/move of the Dragobject should trigger that */
                    if (!m_bIsCutting)
                    {
                        // Cutting uses the same system drag thresholds as item dragging.
                        if (Math.Abs(vecDrag.X) > SystemParameters.MinimumHorizontalDragDistance ||
                            Math.Abs(vecDrag.Y) > SystemParameters.MinimumVerticalDragDistance)
                        {
                            if (BasePanel == null || BasePanel.IsEditingBlocked())
                            {
                                EndDragMode();
                                return;
                            }

                            if (DraggingAllowed)
                            {
                                SetDragSelectionPossible(false);
                                // The first move past the threshold only starts cutting; the edge
                                // follows the mouse on later moves.
                                CuttingStarted(ptCurPosition);
                                return;
                            }
                        }
                    }

                    if (m_bIsCutting && m_CuttingObject != null)
                    {
                        Point ptNewPosition = ptCurPosition;

                        // Snapping is on unless Ctrl alone is held; the offset is computed with no
                        // grab offset and a width of -1, so only the moving edge is tested.
                        if (DoSnapToItemsOnDragDrop)
                        {
                            ptNewPosition.X += GetReferenceSnappingOffset(ptCurPosition, 0, -1);
                        }

                        m_CuttingObject.UpdateResizingPositionScreen(ptNewPosition.X);

                        if (OnDragDropState != null)
                            OnDragDropState(this, new DragDropStateChangedEventArgs(SortIndex, MovieStudio.TimelinePanel.Events.DragAndDropState.InDrag));
                    }
                }
            }
            else
            {
                if (m_ItemsAtMousePos.Count > 0)
                    UpdateHovers(m_ItemsAtMousePos[0], ptCurPosition);
                else
                    UpdateHovers(null, ptCurPosition);
            }
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Finishes whatever the press started. A cut becomes a new start and duration applied
            // with ItemResizer; a click on an item runs either its double-click command or the
            // action control under the mouse. Drag mode then ends and both lanes get the release
            // together with bEndDrag, which is cleared when a command ran.
            base.OnPreviewMouseLeftButtonUp(e);

            /* if there are no storyboard items below cursor -> end drag/cutting */
            bool bEndDrag = m_bIsCutting || m_bIsInternalDragging || m_bIsExternalDragging;

            if (m_bIsCutting && m_CuttingObject != null)
            {
                /* cutting item */
                Rect cutRect = m_CuttingObject.GetResizingResult();
                // Converts the resized rectangle back into times relative to the item. At 20
                // pixels per second, an item starting at 10 s with cutRect.X 50 and Width 100
                // gives fStart 2.5 and fDuration 5, so the kept part runs from 12.5 s to 17.5 s.
                // When cutRect.X is practically 0 the start stays at offset 0 and only the
                // duration changes.
                double fbaseOffset = TimeToScreenPos(m_CuttingObject.Data.StartTime, true) + cutRect.X;
                double fStart = 0;
                if (Math.Abs(cutRect.X) > 0.00001)
                {
                    fStart = Math.Max(ScreenToTime(fbaseOffset, false), 0);
                    fStart -= m_CuttingObject.Data.StartTime;
                }
                double fDuration = ScreenToTime(fbaseOffset + cutRect.Width, false) - m_CuttingObject.Data.StartTime - fStart;
                ItemResizer resizeOperation = new ItemResizer(fStart, fDuration);
                resizeOperation.process(m_CuttingObject.Data);

                // The resized pixel width is kept as the item's preferred width.
                m_CuttingObject.PreferredWidth = cutRect.Width;

                if (OnDragDropState != null)
                    OnDragDropState(this, new DragDropDroppedEventArgs(SortIndex, false));
                DeinitializeAdorners(false);
                HandleOrganizeItems(true);
            }
            else if (m_ItemsAtMousePos.Count > 0)
            {
                // Action buttons of the item under the mouse return to their released visual
                // state.
                m_ItemsAtMousePos[0].UpdateActionButtonVisualStates(m_ActualItemCommandAction, false);
                if (e.ClickCount >= 2)
                {
                    /* try double click */
                    if (m_ActualItemCommandAction == null)
                    {
                        /* only handle double clicks below waveform panel */
                        MainCommands doubleclickCommand = m_ItemsAtMousePos[0].GetDoubleclickCommand();
                        if (doubleclickCommand > 0)
                        {
                            ForceSingleItemSelection(m_ItemsAtMousePos[0], true);
                            DoItemAction(m_ItemsAtMousePos[0].Data.Clone(false), doubleclickCommand, ScreenToTime(m_ptEventStartPosition.X, true) - m_ItemsAtMousePos[0].Data.StartTime, true);
                            bEndDrag = false;
                        }
                    }
                }
                else if (m_ActualItemCommandAction != null)
                {
                    /* called a item action */
                    if (m_ActualItemCommandAction.NeedsCursorInsideItem)
                    {
                        ForceSingleItemSelection(m_ItemsAtMousePos[0], true);

                        double fSelectedTimeStamp = BasePanel.GetCursorPosition() - m_ItemsAtMousePos[0].Data.StartTime;
                        // Here the cursor must lie strictly inside the item: an offset of exactly
                        // 0 or exactly Duration runs nothing.
                        if (fSelectedTimeStamp > 0 && fSelectedTimeStamp < m_ItemsAtMousePos[0].Data.Duration)
                            DoItemAction(m_ItemsAtMousePos[0].GetClonedItemDataForActionButton(m_ActualItemCommandAction), 
                                m_ActualItemCommandAction.ActionCommand, fSelectedTimeStamp, false);
                    }
                    else
                    {
                        if (TimelineUtils.CommandNeedsSingleItemSelection(m_ActualItemCommandAction.ActionCommand))
                        {
                            ForceSingleItemSelection(m_ItemsAtMousePos[0], true);
                        }
                        else
                        {
                            bool bNeedsCtrl = (Keyboard.Modifiers & ModifierKeys.Control) > 0;
                            bool bNeedsShift = (Keyboard.Modifiers & ModifierKeys.Shift) > 0;
                            // For reference items Ctrl forces a single selection and Shift is
                            // still honoured; for chained items Ctrl keeps the other selected
                            // items instead of replacing them.
                            if (utils.IsReferenceItem(m_ItemsAtMousePos[0].Data))
                            {
                                /* changed ref items, but multi selection relations don't make sense! */
                                if (bNeedsCtrl)
                                    ForceSingleItemSelection(m_ItemsAtMousePos[0], false);
                                else
                                    UpdateSelections(m_ItemsAtMousePos, false, bNeedsShift, true);
                            }
                            else
                            {
                                ForceSingleItemSelection(m_ItemsAtMousePos[0], !bNeedsCtrl);
                            }
                        }
                        DoItemAction(m_ItemsAtMousePos[0].GetClonedItemDataForActionButton(m_ActualItemCommandAction), m_ActualItemCommandAction.ActionCommand, -1, false);
                    }
                    // bEndDrag is cleared so both lanes receive false for this release.
                    bEndDrag = false;
                }
            }

            /* end dragging adorner before redraw */
            EndDragMode();

            /* maintenance redraw */
            dragDropList.HandleOnPreviewMouseLeftButtonUp(bEndDrag, m_ItemsAtMousePos);
            InnerReferenceItemsPanel.HandleOnPreviewMouseLeftButtonUp(bEndDrag, m_ItemsAtMousePos);
        }

        protected override void OnPreviewDragEnter(DragEventArgs e)
        {
            // StartExternalDragging classifies the data and builds the adorner. Internal drags and
            // drags from another track show Move, other recognized external data shows Copy, and
            // unrecognized data shows None.
            base.OnPreviewDragEnter(e);
            StartExternalDragging(e);
            if (m_bIsInternalDragging)
            {
                e.Effects = DragDropEffects.Move;
            }
            else if (m_bIsExternalDragging)
            {
                e.Effects = m_bIsExternalDraggingFromOtherTrackline ? DragDropEffects.Move : DragDropEffects.Copy;
            }
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        protected override void OnPreviewDragLeave(DragEventArgs e)
        {
            /* remove our dragadorner */
            if (m_bIsInternalDragging || m_bIsExternalDragging)
            {
                // Leaving removes the adorner but keeps the drag flags; re-entering goes through
                // OnPreviewDragEnter, which resets and rebuilds the drag state.
                DeinitializeAdorners(false);
            }

            // During an internal drag the effect is left as it was.
            if (!m_bIsInternalDragging)
            {
                if (m_bIsExternalDragging)
                {
                    e.Effects = m_bIsExternalDraggingFromOtherTrackline ? DragDropEffects.Move : DragDropEffects.Copy;
                }
                else
                    e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            // Resets the cursor override and hover state when the mouse leaves; the (-1,-1) point
            // makes UpdateHovers skip hit testing. A pending press with the button already up ends
            // drag mode, as in OnPreviewMouseMove.
            base.OnMouseLeave(e);
            if (m_bIsMouseDown && e.LeftButton != MouseButtonState.Pressed)
            {
                /* mouse up has been missed, we can no longer be in drag mode */
                EndDragMode();
            }

            Mouse.OverrideCursor = null;
            UpdateHovers(null, new Point(-1, -1));
        }
        #endregion

        #region 2013  Dragdrop features
        private bool DoSnapToItemsOnDragDrop
        {
            // True unless the modifiers are exactly Control; Ctrl+Shift still snaps.
            get { return Keyboard.Modifiers != ModifierKeys.Control; }
        }
        protected override void OnPreviewDragOver(DragEventArgs e)
        {
            // Runs on each drag-over while a drag is active: it decides whether the drop is
            // allowed, moves the adorner and marks it as an error when not, auto-scrolls the
            // viewer and reports InDrag. The effect becomes None when not allowed, otherwise Move
            // or Copy.
            base.OnPreviewDragOver(e);

            bool bAllowDragging = m_bIsInternalDragging || m_bIsExternalDragging;
            if (bAllowDragging)
            {
                Point p = e.GetPosition(this);
                Point pAdjusted = p;

                /* handle snapping */
                bool bIsSnapCheckAllowed = true;
                bool bIsReferenceItem = false;
                if (e.Data.GetDataPresent(TransferObject.DraggingId))
                {
                    TransferObject ddo = (TransferObject)e.Data.GetData(TransferObject.DraggingId);
                    // Transfers with bit value 4 in FilterValue take the hover-based path below
                    // with extra first and last checks; transfers with neither 4 nor 1 set are
                    // validated by time position only and skip the hover update.
                    if ((ddo.FilterValue & 4) > 0)
                    {
                        bIsReferenceItem = true;
                    }
                    else if ((ddo.FilterValue & 1) == 0)
                    {
                        if (DoSnapToItemsOnDragDrop)
                        {
                            /* reference items to undergo snapping */
                            pAdjusted.X = pAdjusted.X + GetReferenceSnappingOffset(p, m_dragAdorner.GetInitialOffset().X, m_dragAdorner.VisualChildWidth);
                        }
                        // Validity is checked at the adorner's left edge: the adjusted X minus the
                        // grab offset, converted to time.
                        bAllowDragging = TimelineUtils.IsValidReferenceItemDropPosition(null, ScreenToTime(pAdjusted.X - m_dragAdorner.GetInitialOffset().X, true), m_items, GetTotalDuration());
                        bIsSnapCheckAllowed = false;
                    }
                }

                if (bIsSnapCheckAllowed)
                {
                    /* update item on drop points */
                    double fHoverXOffset = 0;
                    if (m_dragAdorner != null)
                        fHoverXOffset -= m_dragAdorner.GetInitialOffset().X;

                    // The hovered chained item is recomputed with the grab offset subtracted; when
                    // it changes, the previous item's drop marker is cleared.
                    StoryboardBaseItem obj = dragDropList.GetUpdatedHoveredItemOnDragMode(e, fHoverXOffset, m_CurrentDragObject);
                    if (obj != m_CurrentHoveredObject)
                    {
                        if (m_CurrentHoveredObject != null)
                        {
                            m_CurrentHoveredObject.DropPosition = StoryboardBaseItem.ItemDropPositions.None;
                        }
                        m_CurrentHoveredObject = obj;
                    }

                    if (bIsReferenceItem)
                    {
                        /* transition items can not be added before/after first/last item of chained items */
                        if (m_CurrentHoveredObject == null)
                        {
                            bAllowDragging = false;
                        }
                        else
                        {
                            // A Before drop on index 0, or on an item not in m_items (index -1),
                            // is refused, as is an After drop on the last item.
                            int nIndexOfHoverdItem = m_items.IndexOf(m_CurrentHoveredObject);
                            if ((nIndexOfHoverdItem < 1) && m_CurrentHoveredObject.DropPosition == StoryboardBaseItem.ItemDropPositions.Before)
                            {
                                bAllowDragging = false;
                            }
                            else if ((nIndexOfHoverdItem >= m_items.Count - 1) && m_CurrentHoveredObject.DropPosition == StoryboardBaseItem.ItemDropPositions.After)
                            {
                                bAllowDragging = false;
                            }
                        }
                    }
                }

                if (m_dragAdorner != null)
                    m_dragAdorner.ShowError = !bAllowDragging;
                UpdateDragAdorner(pAdjusted);
                // Scrolls the viewer when the drag nears an edge, paced by
                // m_nDragScrollWaitCounter.
                TimelineUtils.HandleDragScrolling(e, innerScrollViewer, ref m_nDragScrollWaitCounter);

                if (OnDragDropState != null)
                    OnDragDropState(this, new DragDropStateChangedEventArgs(this.SortIndex, DragAndDropState.InDrag));
            }

            if (!bAllowDragging)
            {
                e.Effects = DragDropEffects.None;
            }
            else
            {
                // Internal drags and drags from another track move; external data is copied.
                e.Effects = (m_bIsInternalDragging || m_bIsExternalDraggingFromOtherTrackline) ? DragDropEffects.Move : DragDropEffects.Copy;
            }
            e.Handled = true;
        }

        protected override void OnDrop(DragEventArgs e)
        {
            // A drop with no effect or no active drag only clears the adorner. Otherwise the drop
            // point becomes a time offset and a DropFilesOperation places the items, calling
            // OnDrop_DropFilesOperation_DoDropCallback per item and
            // OnDrop_DropFilesOperation_OnFinished at the end.
            if (e.Effects == DragDropEffects.None || (!m_bIsInternalDragging && !m_bIsExternalDragging))
            {
                /* dragging was not possible - hide adorners */
                EndDragMode();
                e.Handled = true;
                base.OnDrop(e);
                return;
            }

            base.OnDrop(e);

            /* get absolute xpos */
            double fOffset = 0;
            // Offset computation: panel X, snapped for reference drag objects only, plus the
            // scroll offset for an absolute position, minus the grab offset, converted to time and
            // clamped at 0. With a drag object its own start is subtracted, giving a shift: an
            // item at 10 s whose left edge lands on 14 s gives 4, and every moved item shifts by
            // 4. File drops have no drag object, so the offset is the absolute drop time.
            Point p = e.GetPosition(this);
            if (DoSnapToItemsOnDragDrop)
            {
                if (m_dragAdorner != null && m_CurrentDragObject != null && utils.IsReferenceItem(m_CurrentDragObject.Data))
                {
                    /* snap only for reference items! */
                    p.X = p.X + GetReferenceSnappingOffset(p, m_dragAdorner.GetInitialOffset().X, m_dragAdorner.VisualChildWidth);
                }
            }
            p.X += innerScrollViewer.HorizontalOffset;

            /* update p by aligned adorner offsets to screen */
            if (m_dragAdorner != null)
            {
                p.X = p.X - m_dragAdorner.GetInitialOffset().X;
            }

            fOffset = Math.Max(ScreenToTime(p.X, false), 0);
            if (m_CurrentDragObject != null)
            {
                fOffset -= m_CurrentDragObject.Data.StartTime;
            }

            // The operation receives the per-item placement callback and the factory used for
            // URI-based items.
            DropFilesOperation operation = new DropFilesOperation(OnDrop_DropFilesOperation_DoDropCallback, StoryboardItemFactory.CreateItemFromUriObject);
            operation.SetStartTimeDropOffset(fOffset);
            operation.OnFinished += OnDrop_DropFilesOperation_OnFinished;
            // Internal drags move the whole selection of the lane the grabbed item belongs to; the
            // grabbed item is added as a clone when it was not selected.
            if (m_CurrentDragObject != null && m_bIsInternalDragging)
            {
                /* add selected storyboard items */
                operation.IsInternalDragDrop = true;
                if (utils.IsReferenceItem(m_CurrentDragObject.Data))
                {
                    operation.AddItems(this.InnerReferenceItemsPanel.GetSelectedItems(true), false);
                }
                else
                {
                    operation.AddItems(this.dragDropList.GetSelectedItems(true), false);
                }

                /* make sure original droppping item is added, too */
                if (!operation.IsUniqueIdInItemList(m_CurrentDragObject.Data.UniqueId))
                {
                    operation.AddItem((ITimelineItem)m_CurrentDragObject.Clone(), false);
                }
            }
            else if (m_bIsExternalDragging)
            {
                operation.IsInternalDragDrop = false;
                operation.AreItemsJustAddedFromExtern = true;
                TransferObject transferObj = (TransferObject)e.Data.GetData(TransferObject.DraggingId);
                // From another track, the source's selection plus the grabbed item are collected,
                // then deleted from the source and the source is reorganized without notifying its
                // listeners.
                if (transferObj != null && transferObj.TransferSource != null && transferObj.TransferSource is ITimelineDragDropTrack)
                {
                    TimelineBaseItem standardItemToMove = TimelineItemFactory.CreateItemFromTransferredObject(transferObj);
                    ITimelineDragDropTrack fromPanel = (ITimelineDragDropTrack)transferObj.TransferSource;

                    /* delete items in Source track */
                    operation.AddItems(fromPanel.GetSelectedItems(false), true);
                    if (standardItemToMove != null)
                    {
                        if (!operation.IsUniqueIdInItemList(standardItemToMove.Data.UniqueId))
                            operation.AddItem(standardItemToMove, true);
                    }

                    fromPanel.DeleteItems(TimelineUtils.CreateItemDataListFromTimeLineItems(operation.Items), false);
                    fromPanel.HandleOrganizeItems(false);
                }
                else if (m_CurrentDragObject != null)
                {
                    operation.AddItem(m_CurrentDragObject, true);
                }
                else
                {
                    /* external drag n drop operation(s) */
                    if (e.Data is DataObject && ((DataObject)(e.Data)).ContainsFileDropList())
                    {
                        operation.AddExternalDropFileList(((DataObject)(e.Data)).GetFileDropList());
                    }
                }

                // External drops end drag mode here; an internal drag is ended by the dispatcher
                // callback started in OnPreviewMouseMove once DoDragDrop returns.
                EndDragMode();
            }

            operation.Execute();
            e.Handled = true;
        }

        /// <summary>
        /// Per-item callback of the drop operation. The item's start is shifted by the common
        /// offset, and values below 0.00001 become 0. Placement goes through DoDropItem without
        /// organizing, since the finish handler organizes once for the whole drop. External video,
        /// picture and audio items are reported through OnUriItemDropped with their URI. A
        /// successful drop of a video, picture or theme background item sets
        /// m_bDroppedChainedItems.
        /// </summary>
        private ItemResults OnDrop_DropFilesOperation_DoDropCallback(DropFilesOperation dropOperation, ITimelineItem item, double fStartTimeDropOffset, Point MouseDropPosition)
        {
            item.Data.StartTime += fStartTimeDropOffset;
            if (item.Data.StartTime < 0.00001)
                item.Data.StartTime = 0;

            ItemResults result = ItemResults.ir_ok;
            // Internal and external drops are both placed by the shifted start time.
            if (dropOperation.IsInternalDragDrop)
            {
                /* only pass fOffset as StartSeconds value! other times are ignored */
                result = DoDropItem(item, item.Data.StartTime, true, false);
            }
            else
            {
                /* is external dragdrop */
                result = DoDropItem(item, item.Data.StartTime, false, false);
                if (item.Data is MovieStudio.Interop.ItemData.VideoItemData)
                {
                    MovieStudio.Interop.ItemData.VideoItemData currentE = item.Data as MovieStudio.Interop.ItemData.VideoItemData;
                    if (currentE != null)
                    {
                        if (this.OnUriItemDropped != null)
                            this.OnUriItemDropped(this, new UriItemDroppedEventArgs(currentE.URI));
                    }
                }
                else if (item.Data is MovieStudio.Interop.ItemData.PictureItemData)
                {
                    MovieStudio.Interop.ItemData.PictureItemData currentE = item.Data as MovieStudio.Interop.ItemData.PictureItemData;
                    if (currentE != null)
                    {
                        if (this.OnUriItemDropped != null)
                            this.OnUriItemDropped(this, new UriItemDroppedEventArgs(currentE.URI));
                    }
                }
                else if (item.Data is MovieStudio.Interop.ItemData.AudioItemData)
                {
                    MovieStudio.Interop.ItemData.AudioItemData currentE = item.Data as MovieStudio.Interop.ItemData.AudioItemData;
                    if (currentE != null)
                    {
                        if (this.OnUriItemDropped != null)
                            this.OnUriItemDropped(this, new UriItemDroppedEventArgs(currentE.URI));
                    }
                }
            }

            if (TimelineUtils.IsItemResultsOk(result) && utils.IsVideoPictureOrThemeBackgroundItem(item.Data))
            {
                m_bDroppedChainedItems = true;
            }

            return result;
        }

        /// <summary>
        /// Runs once the drop operation ends. It unsubscribes itself, collects the per-item result
        /// codes, shows any error dialogs the operation flagged and releases the operation's data.
        /// It then cleans up chained items if some were dropped, organizes with notification and
        /// shows one message per non-ok code. OnDragDropState gets a dropped event only when the
        /// operation succeeded and placed at least one item.
        /// </summary>
        private void OnDrop_DropFilesOperation_OnFinished(LongOperation operation)
        {
            if (operation != null)
                operation.OnFinished -= OnDrop_DropFilesOperation_OnFinished;

            bool bItemsAdded = false;
            List<ItemResults> results = new List<ItemResults>();
            DropFilesOperation dropOperation = operation as DropFilesOperation;
            if (dropOperation != null)
            {
                bItemsAdded = (dropOperation.Result && dropOperation.NumDroppedItems > 0);
                results.AddRange(dropOperation.ResultCodes);
                if (dropOperation.HasDolbyError)
                {
                    MainWindow.Instance.ShowDolbyTrialErrorDecoder();
                }
                if (dropOperation.HasCodecError)
                {
                    MainWindow.Instance.ShowCodecError(null);
                }
                dropOperation.ClearDataAndReferences();
            }

            if (m_bDroppedChainedItems)
            {
                ItemResults result = CleanUpItems();
                if (result != ItemResults.ir_ok)
                {
                    // CleanUpItems' code is added only if it is not already among the results, so
                    // its message appears once.
                    if (!results.Contains(result)) results.Add(result);
                }
            }

            /* normal organize items, apply and handle.. */
            HandleOrganizeItems(true);

            /* handle messages */
            foreach (ItemResults result in results)
            {
                if (result != ItemResults.ir_ok)
                    TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, result);
            }

            if (bItemsAdded && OnDragDropState != null)
                OnDragDropState(this, new DragDropDroppedEventArgs(this.SortIndex, false));
        }

        /// <summary>
        /// Ends any drag or cut: removes the adorner (raising DragEnd unless told otherwise),
        /// releases mouse capture, ends resizing on the cut item and clears every press, drag and
        /// cut flag. Calling it with nothing active only repeats these resets.
        /// </summary>
        private void EndDragMode(bool bNotifyEndDrag=true)
        {
            /* remove our dragadorner */
            DeinitializeAdorners(bNotifyEndDrag);

            if (this.IsMouseCaptured)
            {
                this.ReleaseMouseCapture();
            }

            /* end drag mode/cutting mode */
            m_bIsMouseDown = false;
            m_CurrentDragObject = null;
            m_bIsCutting = false;
            if (m_CuttingObject != null)
                m_CuttingObject.EndResizing();
            m_CuttingObject = null;

            m_bIsInternalDragging = false;
            m_bIsExternalDragging = false;
            m_bIsExternalDraggingFromOtherTrackline = false;
        }

        /// <summary>
        /// Switches into cutting and prepares the item for on-screen resizing. Pixel bounds come
        /// from the item: its start position, a width for its suggested maximum duration and a
        /// minimum width, while max width and z position are passed as -1. The item is raised to
        /// z-index 10000 and layout is updated before resizing starts so ActualHeight is current.
        /// The last argument is true when the start edge is being cut. The current mouse X is
        /// applied at once and a cut-started event is raised.
        /// </summary>
        private void CuttingStarted(Point MousePosOnPanel)
        {
            if (!DraggingAllowed) return;

            m_bIsCutting = true;
            if (m_CuttingObject != null)
            {
                double fMinRelativeStart, fCurrentWidth, fMinWidth, fMaxWidth, fZPos;

                /* show red cut line on overlay canvas, reorganize it later */
                fMinRelativeStart = TimeToScreenPos(m_CuttingObject.Data.StartTime, false);
                fCurrentWidth = TimeToScreenPos(m_CuttingObject.Data.StartTime + m_CuttingObject.Data.GetSuggestedMaximumAllowedDuration(), false);
                fCurrentWidth -= fMinRelativeStart;
                fMinWidth = GetItemMinAllowedDurationPixels(m_CuttingObject);
                fMaxWidth = -1;
                fZPos = -1;

                /* ensure that the item is always over the overlay */
                Panel.SetZIndex(m_CuttingObject, 10000);

                this.UpdateLayout();
                m_CuttingObject.StartResizingScreen(fMinRelativeStart, fMinWidth, fCurrentWidth, 0, fMaxWidth, fZPos, m_CuttingObject.ActualHeight,
                    (m_CuttingObject.CutPosition == TimelineCutPositions.CutPosition_Start ? true : false));
                m_CuttingObject.UpdateResizingPositionScreen(MousePosOnPanel.X);
                if (OnDragDropState != null)
                    OnDragDropState(this, new DragDropStartedEventArgs(this.SortIndex, true));
            }
        }

        /// <summary>
        /// Minimum resize width in pixels: theme items use their MinimumDuration converted with
        /// TimeToScreenPos, but never less than the global minimum width; every other item type
        /// uses the global minimum.
        /// </summary>
        private double GetItemMinAllowedDurationPixels(TimelineBaseItem item)
        {
            MovieStudio.Interop.ItemData.ThemeItemData tbkItem = item.Data as MovieStudio.Interop.ItemData.ThemeItemData;
            if (tbkItem != null)
            {
                double fPixels = TimeToScreenPos(tbkItem.MinimumDuration, false);
                return Math.Max(GlobalDefines.splittedstoryboard_item_minwidth, fPixels);
            }

            return GlobalDefines.splittedstoryboard_item_minwidth;
        }

        /// <summary>
        /// Decides on drag enter what is being dragged. With dragging off it returns false at once
        /// and leaves the flags as they were; otherwise the flags are reset. A TransferObject goes
        /// to InitializeDragAdorner. A file list counts only if at least one file can be handled as
        /// movie, audio or picture; then a started event is raised, the drag is marked external
        /// and, if none exists, a plain rectangle adorner of the default item height is created and
        /// captures the mouse.
        /// </summary>
        private bool StartExternalDragging(DragEventArgs e)
        {
            if (!DraggingAllowed) return false;

            m_bIsExternalDragging = false;
            m_bIsInternalDragging = false;

            // DataObject.GetData yields null when no TransferObject is present, so the cast passes
            // null through to the file-list check.
            TransferObject ddo = (TransferObject)e.Data.GetData(TransferObject.DraggingId);
            if (ddo != null)
            {
                /* dragging storyboard item */
                Point dragPosition = e.GetPosition(this);
                return InitializeDragAdorner(dragPosition, ddo);
            }

            if (e.Data is DataObject && ((DataObject)(e.Data)).ContainsFileDropList())
            {
                m_CurrentDragObject = null;
                bool bHasMediaFiles = false;
                System.Collections.Specialized.StringCollection sc = ((DataObject)(e.Data)).GetFileDropList();
                foreach (string sFilename in sc)
                {
                    Peru.Uri objUri = Pathes.NativePathToUri(sFilename);
                    if (MainWindow.Instance.GuessCanHandleFile(objUri, MovieStudio.Interop.Filetypes.ftMovie, MovieStudio.Interop.Filetypes.ftAudio, MovieStudio.Interop.Filetypes.ftPicture))
                    {
                        bHasMediaFiles = true;
                        break;
                    }
                }

                if (bHasMediaFiles)
                {
                    /* create new item from this */
                    if (OnDragDropState != null)
                        OnDragDropState(this, new DragDropStartedEventArgs(this.SortIndex, false));

                    m_bIsExternalDragging = true;

                    /* initialize adorner with external data */
                    if (m_dragAdorner == null)
                    {
                        Point dragPosition = e.GetPosition(this);
                        AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(this);
                        Point ptAdornerOffset = e.GetPosition(adornerLayer);
                        m_dragAdorner = new DragAdorner(adornerLayer, (Style)Application.Current.Resources["TimelinePanel.DragAdorner.RectStyle"],
                            (Brush)Application.Current.Resources["TimelinePanel.DragAdorner.Fill.Brush"], 
                            ptAdornerOffset, (double)GlobalDefines.timeline_default_item_height, 
                            5);
                        UpdateDragAdorner(dragPosition);
                        Mouse.Capture(m_dragAdorner);
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sets up drag state for a TransferObject. The drag object is built from the transfer data
        /// only when no drag is already armed, as for drags from outside. A source equal to this
        /// panel means internal; any other is external, and a source that is a track also sets the
        /// other-track flag. A started event reports whether the item is a reference item. Only
        /// creating a new adorner returns true; an existing adorner, a failed conversion or a
        /// logged exception return false.
        /// </summary>
        private bool InitializeDragAdorner(Point actualMousePos, TransferObject ddo)
        {
            try
            {
                if (ddo == null)
                {
                    return false;
                }

                if (m_CurrentDragObject == null)
                {
                    m_CurrentDragObject = StoryboardItemFactory.CreateItemFromTransferredObject(ddo);
                    if (m_CurrentDragObject == null)
                        return false;
                }

                if (ddo.TransferSource == this)
                {
                    m_bIsInternalDragging = true;
                }
                else
                {
                    m_bIsExternalDragging = true;

                    /* addition track line dragging (with insert!) */
                    if (ddo.TransferSource != null && ddo.TransferSource is ITimelineDragDropTrack)
                    {
                        m_bIsExternalDraggingFromOtherTrackline = true;
                    }
                }

                if (OnDragDropState != null)
                    OnDragDropState(this, new DragDropStartedEventArgs(this.SortIndex, utils.IsReferenceItem(m_CurrentDragObject.Data)));

                if (m_dragAdorner == null)
                {
                    Point ptAdornerOffsetInternal = ddo.AdornerOffset;
                    AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(this);
                    m_dragAdorner = new DragAdorner(adornerLayer, m_CurrentDragObject, 
                        (Style)Application.Current.Resources["TimelinePanel.DragAdorner.RectStyle"], 
                        (Brush)Application.Current.Resources["TimelinePanel.DragAdorner.Fill.Brush"],
                        m_CurrentDragObject.Width, ptAdornerOffsetInternal.X, ptAdornerOffsetInternal.Y, 0.5, false);
                    UpdateDragAdorner(actualMousePos);
                    Mouse.Capture(m_dragAdorner);
                    return true;
                }
            }
            catch (Exception e2)
            {
                log.Exception(e2);
            }
            
            return false;
        }

        /// <summary>
        /// Places the adorner at the panel-relative point converted to main window coordinates.
        /// </summary>
        private void UpdateDragAdorner(Point currentPosition)
        {
            if (m_dragAdorner != null)
            {
                UpdateAdornerOffset();
                m_dragAdorner.UpdatePosition(m_fAdornerOffset.X + currentPosition.X, m_fAdornerOffset.Y + currentPosition.Y, -1, true);
            }
        }

        /// <summary>
        /// Tears down drag visuals: optional DragEnd event, mouse capture released, adorner
        /// destroyed, the hovered item's drop marker cleared and the auto-scroll counter reset.
        /// </summary>
        private void DeinitializeAdorners(bool bNotifyEndDrag)
        {
            if (bNotifyEndDrag && OnDragDropState != null)
                OnDragDropState(this, new DragDropStateChangedEventArgs(this.SortIndex, DragAndDropState.DragEnd));

            /* release mouse drag capture */
            Mouse.Capture(null);

            if (m_dragAdorner != null)
            {
                m_dragAdorner.Destroy();
                m_dragAdorner = null;
            }

            if (m_CurrentHoveredObject != null)
            {
                m_CurrentHoveredObject.DropPosition = StoryboardBaseItem.ItemDropPositions.None;
            }
            m_CurrentHoveredObject = null;

            TimelineUtils.ResetDragScrollWaitCounter(ref m_nDragScrollWaitCounter);
        }
        #endregion

        #region Snap (dis)connection
        /// <summary>
        /// Checks whether an X position lies near the play cursor and returns the shift needed to
        /// reach it. Relative positions are made absolute by adding the scroll offset: a reference
        /// of 100 with scroll 300 is tested at 400, and a cursor at 405 gives +5. Without a
        /// BasePanel or a match the offset is 0 and the result false.
        /// </summary>
        private bool CheckSnapToCursorPosition(double fReferencePos, bool bIsRelativeReferencePosition, out double fSnapOffset)
        {
            double fCurCursorPosition = 0;
            double fCurrentReferencePosition = fReferencePos;
            if (bIsRelativeReferencePosition)
                fCurrentReferencePosition += innerScrollViewer.HorizontalOffset;

            if (BasePanel != null && BasePanel.IsMouseNearCursorPos(fCurrentReferencePosition, ref fCurCursorPosition))
            {
                fSnapOffset = fCurCursorPosition - fCurrentReferencePosition;
                return true;
            }

            fSnapOffset = 0;
            return false;
        }

        /// <summary>
        /// Finds a snap target for an X position: first the left and right borders of chained items
        /// near it, then the start and end of reference items near it. The first border closer than
        /// SNAP_DELTA wins and its signed distance is returned, so a border at 103 for a reference
        /// at 100 gives +3. When nothing matches the offset is 0.
        /// </summary>
        public bool SnapOffsetForReferencePointFound(double fReferencePos, out double fSnapOffset)
        {
            bool bIsSnapOffsetFound = false;
            fSnapOffset = 0;

            /* search chained items in main list */
            IEnumerable<StoryboardListItem> list = dragDropList.GetItemsAtXRange(fReferencePos, GlobalDefines.SNAP_DELTA, TimelineFilterValues.FilterChainedItemData);
            foreach (StoryboardListItem timelineLaneItem in list)
            {
                /* check left border */
                double fOffsetTimelineChainedItemsStart = dragDropList.GetItemScreenStartPos(timelineLaneItem, true);
                fSnapOffset = fOffsetTimelineChainedItemsStart - fReferencePos;
                if (Math.Abs(fSnapOffset) < GlobalDefines.SNAP_DELTA)
                {
                    bIsSnapOffsetFound = true;
                    break;
                }

                /* check right border */
                fOffsetTimelineChainedItemsStart += timelineLaneItem.ActualWidth;
                fSnapOffset = fOffsetTimelineChainedItemsStart - fReferencePos;
                if (Math.Abs(fSnapOffset) < GlobalDefines.SNAP_DELTA)
                {
                    bIsSnapOffsetFound = true;
                    break;
                }
            }
            if (bIsSnapOffsetFound) return true;

            /* search ref items in ref lane */
            IEnumerable<ITimelineItem> list2 = InnerReferenceItemsPanel.GetItemsAtXRange(fReferencePos, GlobalDefines.SNAP_DELTA, TimelineFilterValues.FilterReferenceItemData);
            foreach (TimelineBaseItem timelineReferenceItem in list2)
            {
                /* check left border */
                double fOffsetRefStart = TimeToScreenPos(timelineReferenceItem.Data.StartTime, true);
                fSnapOffset = fOffsetRefStart - fReferencePos;
                if (Math.Abs(fSnapOffset) < GlobalDefines.SNAP_DELTA)
                {
                    bIsSnapOffsetFound = true;
                    break;
                }

                /* check right border */
                fOffsetRefStart = TimeToScreenPos(timelineReferenceItem.Data.EndTime, true);
                fSnapOffset = fOffsetRefStart - fReferencePos;
                if (Math.Abs(fSnapOffset) < GlobalDefines.SNAP_DELTA)
                {
                    bIsSnapOffsetFound = true;
                    break;
                }
            }

            if (!bIsSnapOffsetFound)
            {
                fSnapOffset = 0;
            }

            return bIsSnapOffsetFound;
        }

        /// <summary>
        /// Snap shift for a dragged rectangle, tried in order: its left edge against item borders,
        /// its left edge against the cursor, then, only for a positive width, its right edge
        /// against item borders and against the cursor. The first hit wins, and 0 means no snap.
        /// The left edge is the mouse X minus the grab offset.
        /// </summary>
        private double GetReferenceSnappingOffset(Point p, double fInitialXOffset, double fDragItemWidth)
        {
            double fDragStartPos = p.X - fInitialXOffset;
            double fSnapOffset = 0;

            /* checks for existing items which might snap to a given point */
            /* stage one, check existing items first and try to snap on their borders */
            if (SnapOffsetForReferencePointFound(fDragStartPos, out fSnapOffset))
                return fSnapOffset;

            /* stage two, check cursor position */
            if (CheckSnapToCursorPosition(fDragStartPos, true, out fSnapOffset))
                return fSnapOffset;

            /* stage three, check end pos of our rectangle */
            if (fDragItemWidth <= 0)
                return 0;
            fDragStartPos += fDragItemWidth;
            if (SnapOffsetForReferencePointFound(fDragStartPos, out fSnapOffset))
                return fSnapOffset;

            /* stage four, cursor pos for the end of the cutter */
            if (CheckSnapToCursorPosition(fDragStartPos, true, out fSnapOffset))
                return fSnapOffset;

            return 0;
        }
        #endregion

        #region highlighting items
        /// <summary>
        /// Collects items under a point already translated into the element
        /// GetEventPositionForPoint reported. Over the ruler only X counts, and reference items
        /// come before chained ones; Outside yields an empty list.
        /// </summary>
        private List<ITimelineItem> GetItemsAtPoint(Point pt, MouseEventPosition ptRelToElement, TimelineFilterValues nFilter)
        {
            List <ITimelineItem> items = new List<ITimelineItem>();

            if (ptRelToElement == MouseEventPosition.MouseEventPosition_OverReferencePanel)
            {
                items.AddRange(InnerReferenceItemsPanel.GetItemsAtPoint(pt, nFilter));
            }
            else if (ptRelToElement == MouseEventPosition.MouseEventPosition_OverMainPanel)
            {
                items.AddRange(dragDropList.GetItemsAtPoint(pt, nFilter));
            }
            else if (ptRelToElement == MouseEventPosition.MouseEventPosition_OverTimePanel)
            {   
                items.AddRange(InnerReferenceItemsPanel.GetItemsAtXPos(pt.X, false, TimelineFilterValues.FilterBaseItem));
                items.AddRange(dragDropList.GetItemsAtXPos(pt.X, false, TimelineFilterValues.FilterBaseItem));
            }
          
            return items;
        }

        /// <summary>
        /// The action control is taken from the first item only; with no item under the mouse it is
        /// cleared.
        /// </summary>
        private void CheckForActualItemAction(MouseEventArgs e)
        {
            if (m_ItemsAtMousePos.Count > 0)
            {
                m_ActualItemCommandAction = m_ItemsAtMousePos[0].GetActualItemActionControl(e);
                return;
            }
            m_ActualItemCommandAction = null;
        }

        /// <summary>
        /// Both lanes receive the same hit list and modifiers, and each lane applies them to its
        /// own items.
        /// </summary>
        private void UpdateSelections(List<ITimelineItem> ItemsAtMousePos, bool bCtrl, bool bShift, bool bMouseDown, bool bNotifyListeners=true)
        {
            /*
                Selection-handling:
                1) if a chained item is clicked in main track, and ref-items are inside drag-selection-rectangle (and not clicked on ref-item) - clear selection on ref stack is done internally
                2) if a ref item is clicked in ref track, and chained items are inside drag-selection-rectangle (and not clicked on chained-item) - clear selection on main stack is done externatively here
            */
            dragDropList.UpdateSelections(ItemsAtMousePos, bCtrl, bShift, bMouseDown, bNotifyListeners);
            InnerReferenceItemsPanel.UpdateSelections(ItemsAtMousePos, bCtrl, bShift, bMouseDown, bNotifyListeners);
        }

        /// <summary>
        /// Applied to both lanes together so drag selection is on or off in the whole track.
        /// </summary>
        private void SetDragSelectionPossible(bool bIsDragSelectionPossible)
        {
            dragDropList.SetDragSelectionPossible(bIsDragSelectionPossible);
            InnerReferenceItemsPanel.SetDragSelectionPossible(bIsDragSelectionPossible);
        }

        /// <summary>
        /// Chained selection first, then reference selection; bCloneItems is passed to both lanes.
        /// </summary>
        public List<ITimelineItem> GetSelectedItems(bool bCloneItems)
        {
            List<ITimelineItem> items = dragDropList.GetSelectedItems(bCloneItems);
            items.AddRange(InnerReferenceItemsPanel.GetSelectedItems(bCloneItems));
            return items;
        }
        #endregion

        #region misc
        /// <summary>
        /// Time and pixel conversion is delegated to the chained list, so both lanes and the drop
        /// math share its scale.
        /// </summary>
        public double ScreenToTime(double fScreenXPos, bool bIsRelScreenXPos)
        {
            return dragDropList.ScreenToTime(fScreenXPos, bIsRelScreenXPos);
        }

        public double TimeToScreenPos(double fTimeStamp, bool bReturnAbsolutePosition)
        {
            return dragDropList.TimeToScreenPos(fTimeStamp, bReturnAbsolutePosition);
        }

        public double CalcCurrentScrollOffset()
        {
            return innerScrollViewer.HorizontalOffset;
        }

        /// <summary>
        /// Counts both lanes, not only m_items.
        /// </summary>
        public int GetItemCount()
        {
            return m_items.Count + InnerReferenceItemsPanel.GetItemCount();
        }

        /// <summary>
        /// Chained items in list order followed by reference items; this is the input
        /// HandleOrganizeItems gives the organizer.
        /// </summary>
        public List<ItemData> GetAllItems()
        {
            List<ItemData> items = TimelineUtils.CreateItemDataListFromTimeLineItems(m_items);
            items.AddRange(InnerReferenceItemsPanel.GetAllItems());
            return items;
        }

        /// <summary>
        /// Value cached by HandleOrganizeItems; 0 before the first organize.
        /// </summary>
        public double GetTotalDuration()
        {
            return m_fTotalDuration;
        }

        public void SetDraggingAllowed(bool bAllowed)
        {
            this.DraggingAllowed = bAllowed;
        }

        /// <summary>
        /// Refreshes one item from new data. Reference items are handed to their lane. A chained
        /// item is rebuilt, keeps the old start time and replaces the entry at the same index,
        /// after which everything is organized. Ids not found in m_items are ignored.
        /// </summary>
        public void UpdateItemData(ItemData item)
        {
            if (utils.IsReferenceItem(item))
            {
                InnerReferenceItemsPanel.UpdateItemData(item);
                return;
            }

            int index = TimelineUtils.FindItemIndexByUniqueId(item.UniqueId, m_items, 0);
            if (index < 0)
                return;

            StoryboardBaseItem organized = TimelineUtils.ConvertTimelineItemToType<StoryboardBaseItem>(item, true);
            organized.Data.StartTime = m_items[index].Data.StartTime;
            organized.Data.SortIndex = organized.Data.SortIndex;

            m_items.RemoveAt(index);
            m_items.Insert(index, organized);
            HandleOrganizeItems(true);
        }

        /// <summary>
        /// Returns the DataContext of the display element of the item with the same UniqueId,
        /// searching the lane that matches the item kind; null when no item is found.
        /// </summary>
        public object GetDataContextFromItemData(ItemData data)
        {
            StoryboardBaseItem pItem = null;
            if (utils.IsReferenceItem(data))
            {
                pItem = InnerReferenceItemsPanel.FindItemByUniqueId(data.UniqueId);
            }
            else
            {
                 int index = TimelineUtils.FindItemIndexByUniqueId(data.UniqueId, m_items, 0);
                 if (index >= 0)
                     pItem = m_items[index];
            }

            if (pItem == null)
                return null;

            return pItem.DisplayElement.DataContext;
        }

        public List<ItemData> GetTimeLineItemsAtTimeRange(double fTimestamp, double fDistance)
        {
            List<ItemData> items = dragDropList.GetTimeLineItemsAtTimeRange(fTimestamp, fDistance);
            items.AddRange(InnerReferenceItemsPanel.GetTimeLineItemsAtTimeRange(fTimestamp, fDistance));
            return items;
        }

        public List<ItemData> GetItemsAtTimestamp(double fTimestamp)
        {
            List<ItemData> items = dragDropList.GetItemsAtTimestamp(fTimestamp);
            items.AddRange(InnerReferenceItemsPanel.GetItemsAtTimestamp(fTimestamp));
            return items;
        }

        /// <summary>
        /// Transition data is answered by the chained list directly. Otherwise the selection of the
        /// matching lane, or of both lanes for null, is filtered to selected items of the same
        /// selection type; a null type accepts every selected item.
        /// </summary>
        public List<ItemData> GetSelectedItemsOfSameType(ItemData ItemType)
        {
            if (ItemType is MovieStudio.Interop.ItemData.TransitionItemData)
            {
                return dragDropList.GetSelectedTransitionItems(ItemType, false);
            }

            List<ItemData> items = new List<ItemData>();
            IList<ITimelineItem> itemList = null;
            if (ItemType == null)
            {
                itemList = GetSelectedItems(false);
            }
            else if (utils.IsReferenceItem(ItemType))
            {
                itemList = InnerReferenceItemsPanel.GetSelectedItems(false);
            } 
            else
            {
                itemList = dragDropList.GetSelectedItems(false);
            }

            if (itemList == null)
                return items;

            foreach (ITimelineItem item in itemList)
            {
                if (item.Selected)
                {
                    if (ItemType == null /* is not defined */ || TimelineUtils.IsSameSelectionType(ItemType, item.Data))
                    {
                        items.Add(item.Data);
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// The reference lane is updated on every call, chained items only on a click. For a click
        /// each chained item is told whether any transition lies at the cursor time.
        /// </summary>
        public void UpdateItemsOnCursorPositionChanged(double fCursorTimePosition, bool bMouseMove, bool bMouseClick)
        {
            InnerReferenceItemsPanel.UpdateItemsOnCursorPositionChanged(fCursorTimePosition, bMouseMove, bMouseClick);
            if (bMouseClick)
            {
                bool bHasTransition = false;
                /* transition items on cursor? */
                List<MovieStudio.Interop.ItemData.ItemData> itemsAtTimestamp = GetItemsAtTimestamp(fCursorTimePosition);
                foreach(ItemData item in itemsAtTimestamp)
                {
                    if (item is MovieStudio.Interop.ItemData.TransitionItemData)
                    {
                        bHasTransition = true;
                        break;
                    }
                }

                /* hide action button of items except at cursorposition */
                foreach (StoryboardBaseItem storyboardItem in m_items)
                {
                    storyboardItem.UpdateActionControlsOnCursorPositionChanged(fCursorTimePosition, bMouseMove, bMouseClick, bHasTransition);
                }
            }
        }

        public bool PositionCursorDraggingAllowed()
        {
            // Cursor dragging is refused while the mouse is over an item action control.
            return DraggingAllowed && m_ActualItemCommandAction == null;
        }

        public bool HasItems
        {
            get
            {
                if (dragDropList.HasItems)
                    return true;

                if (InnerReferenceItemsPanel.HasItems)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// At the same X, reference items win over chained items.
        /// </summary>
        public ITimelineItem GetTopMostItemAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter)
        {
            ITimelineItem item = InnerReferenceItemsPanel.GetTopMostItemAtXPos(fScreenXPos, bIsAbsoluteScreenPosGiven, nFilter);
            if (item != null)
                return item;
            return dragDropList.GetTopMostItemAtXPos(fScreenXPos, bIsAbsoluteScreenPosGiven, nFilter);
        }

        /// <summary>
        /// The point must already be relative to the element named by ptRelToElement; Outside
        /// returns null.
        /// </summary>
        public ITimelineItem GetTopMostItemAtPoint(Point pt, MouseEventPosition ptRelToElement, TimelineFilterValues nFilter)
        {
            ITimelineItem topItem = null;
            if (ptRelToElement == MouseEventPosition.MouseEventPosition_OverReferencePanel)
            {
                topItem = InnerReferenceItemsPanel.GetTopMostItemAtPoint(pt, nFilter);
            }
            else if (ptRelToElement == MouseEventPosition.MouseEventPosition_OverMainPanel)
            {
                topItem = dragDropList.GetTopMostItemAtPoint(pt, nFilter);
            }
            else if (ptRelToElement == MouseEventPosition.MouseEventPosition_OverTimePanel)
            {
                topItem = GetTopMostItemAtXPos(pt.X, false, nFilter);
            }

            return topItem;
        }

        /// <summary>
        /// Panel-relative variant: the point is classified and translated before the lookup.
        /// </summary>
        public ITimelineItem GetTopMostItemAtPoint(Point pt, TimelineFilterValues nFilter)
        {
            Point mousePosOnPanel = new Point();
            MouseEventPosition ptRelToElement = GetEventPositionForPoint(pt, ref mousePosOnPanel);
            return GetTopMostItemAtPoint(mousePosOnPanel, ptRelToElement, nFilter);
        }

        /// <summary>
        /// Routes to the lane of the item; a null item goes to the chained list.
        /// </summary>
        public void ForceSingleItemSelection(ITimelineItem itemToSelect, bool bNeedSingleItemOnly, bool bNotifyListeners = true)
        {
            if (itemToSelect != null && utils.IsReferenceItem(itemToSelect.Data))
            {
                InnerReferenceItemsPanel.ForceSingleItemSelection(itemToSelect, bNeedSingleItemOnly, bNotifyListeners);
            }
            else
            {
                dragDropList.ForceSingleItemSelection(itemToSelect, bNeedSingleItemOnly, bNotifyListeners);
            }
        }

        /// <summary>
        /// Skip2End returns the cached total duration; other skip positions are resolved from the
        /// chained items only.
        /// </summary>
        public double GetTimestampForSkipPosition(SkipPositions skipPos, double fCursorPosition, double fDefaultTimeStamp = -1)
        {
            if (skipPos == SkipPositions.Skip2End)
                return GetTotalDuration();
            return TimelineUtils.FindTimestampForSkipPosition(skipPos, fCursorPosition, fDefaultTimeStamp, m_items);
        }
        #endregion
    }
}
