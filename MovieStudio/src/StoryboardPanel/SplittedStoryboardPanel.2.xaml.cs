/*
 * Drives a storyboard strip with two lanes, a ruler and a horizontally scrolling viewer. The main
 * lane (dragDropList) shows the chained items held in m_items through a view that hides
 * transitions, and the reference lane (InnerReferenceItemsPanel) keeps its own items. Preview
 * mouse handlers turn presses into selection, double-click or action-button commands, a drag
 * started through DoDragDrop, or edge cutting. The drag-over and drop handlers move the adorner,
 * snap positions and feed a DropFilesOperation, whose per-item callback calls DoDropItem and whose
 * finish handler cleans up. Every edit path ends in HandleOrganizeItems, which merges organizer
 * results into both lanes and does nothing while IsUpdateBlocked is set. The drag and cut flags
 * are shared by all handlers, and EndDragMode resets them.
 */
using Common.Logging.Classes;
using Common.Logging.Interfaces;

using MovieStudio.Classes;
using MovieStudio.Classes.ItemProcessor;
using MovieStudio.Classes.TransferItems;
using MovieStudio.Interfaces;
using MovieStudio.Interop;
using MovieStudio.Interop.ItemData;
using MovieStudio.StoryboardPanel.InnerItems;
using MovieStudio.TimelinePanel;
using MovieStudio.TimelinePanel.Events;
using MovieStudio.TimelinePanel.InnerItems;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;


namespace MovieStudio.StoryboardPanel
{
    /// <summary>
    /// Interaction logic for StoryboardPanel.xaml
    /// </summary>
    public partial class SplittedStoryboardPanel : StackPanel, ITimelineDragDropTrack, INotifyPropertyChanged
    {
        /// <summary>
        /// Class-wide logger; it is also handed into the dispatcher lambda that runs DoDragDrop, so
        /// exceptions raised during a drag get logged.
        /// </summary>
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Raised at the end of HandleOrganizeItems when handlers are to be notified, with null
        /// event args.
        /// </summary>
        public event EventHandler OnOrganizeItems;
        /// <summary>
        /// Raised by DoItemAction with a copy of the item data, the command, and a time offset
        /// measured from the item's start.
        /// </summary>
        public event EventHandler<ItemActionEventArgs> OnItemAction;
        /// <summary>
        /// Carries drag and cut progress (started, in drag, dropped, end) with this panel's
        /// TrackIndex of 0.
        /// </summary>
        public event EventHandler<DragDropStateChangedEventArgs> OnDragDropState;
        /// <summary>
        /// Fed by both inner lanes through ItemsPanel_OnItemSelectionChanged, with this panel put
        /// in as sender.
        /// </summary>
        public event EventHandler<ItemSelectionChangedEventArgs> OnItemSelectionChanged;

        /// <summary>
        /// Main-lane items in timeline order, transitions included; reference items are never
        /// stored here. FindIndexToAddItemAtTimestamp, UpdateTransitionReferences and CleanUpItems
        /// all depend on index order matching time order.
        /// </summary>
        private ObservableCollection<StoryboardBaseItem> m_items;
        /// <summary>
        /// View source over m_items; its filter drops transitions, so DisplayItems lists only
        /// non-transition main items.
        /// </summary>
        private CollectionViewSource m_displayItems = null;
        /// <summary>
        /// While true, HandleOrganizeItems returns at once and InsertChainedItem skips its overlap
        /// check, so many edits can be batched into one organize when the flag is cleared.
        /// </summary>
        private bool m_bBlockUpdate;
        /// <summary>
        /// Total duration reported by the last organizer run; GetTotalDuration and the skip-to-end
        /// lookup return it.
        /// </summary>
        private double m_fTotalDuration;

        /// <summary>
        /// This panel reports track 0, while the constructor gives the main lane -2 and the
        /// reference lane -1.
        /// </summary>
        public int TrackIndex { get { return 0; } }

        public SplittedStoryboardPanel()
        {
            // The collection and its filtered view are created before InitializeComponent, so
            // DisplayItems already has a view once the markup's elements exist.
            m_items = new ObservableCollection<StoryboardBaseItem>();
            m_displayItems = new CollectionViewSource();
            m_displayItems.Source = m_items;
            // The filter runs for each item whenever the view is refreshed; HandleOrganizeItems
            // refreshes it after every notified organize.
            m_displayItems.Filter += new FilterEventHandler(m_displayItems_Filter);

            InitializeComponent();

            m_bIsMouseDown = false;  
            m_bIsInternalDragging = false;
            m_bIsExternalDragging = false;

            this.DraggingAllowed = true;
            m_bBlockUpdate = false;
            m_fTotalDuration = 0.0;

            // Each inner lane gets its own negative index, separate from this panel's 0, and the
            // main lane's height is fixed to the storyboard height.
            dragDropList.TrackIndex = -2;
            dragDropList.Height = GlobalDefines.storyboard_height;
            // Both lanes report selection changes through the same forwarder, so listeners see one
            // event source.
            dragDropList.OnItemSelectionChanged += ItemsPanel_OnItemSelectionChanged;

            // The reference lane gets a back-reference to this panel, and its action controls are
            // turned on.
            InnerReferenceItemsPanel.BasePanel = this;
            InnerReferenceItemsPanel.TrackIndex = -1;
            InnerReferenceItemsPanel.ActionControlsEnabled = true;
            InnerReferenceItemsPanel.OnItemSelectionChanged += ItemsPanel_OnItemSelectionChanged;

            // Raises the change for DisplayItems so bindings read the filtered view again with the
            // filter attached.
            firePropertyChanged("DisplayItems"); // ensure, that intial filter defs are applied

            // we want to handle the drag&drop stuff on our own
            this.AllowDrop = true;

            // The routed action-menu handler is attached only while the panel is visible; this
            // keeps that in step with visibility changes.
            this.IsVisibleChanged += TimelinePanel_IsVisibleChanged;

            m_actionHandler = null;
            // Handles the case where the panel is already visible at construction; m_actionHandler
            // being null means no handler is registered yet.
            HandleRegisterActionMenuClickedHandler(this.IsVisible);
        }

        private void TimelinePanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Passes the new visibility through, so hiding the panel detaches the handler and
            // showing it attaches a new one.
            HandleRegisterActionMenuClickedHandler((bool)e.NewValue);
        }

        /// <summary>
        /// Holds the registered delegate; RemoveHandler needs the same instance, and a non-null
        /// value marks that registration is active.
        /// </summary>
        private TimelineBaseItem.ActionMenuClickedHandler m_actionHandler;

        /// <summary>
        /// Keeps at most one registration. For example, two calls with true in a row make the
        /// second call see a non-null handler and do nothing, and two calls with false leave
        /// nothing to remove.
        /// </summary>
        private void HandleRegisterActionMenuClickedHandler(bool bIsVisible)
        {
            if (bIsVisible && m_actionHandler == null)
            {
                m_actionHandler = new TimelineBaseItem.ActionMenuClickedHandler(TimelineItem_OnActionMenuClicked);
                // Attached on this panel, so OnActionMenuClickedEvent raised by any descendant
                // item bubbles up to TimelineItem_OnActionMenuClicked.
                this.AddHandler(TimelineBaseItem.OnActionMenuClickedEvent, m_actionHandler);
            }
            else if (!bIsVisible && m_actionHandler != null)
            {
                this.RemoveHandler(TimelineBaseItem.OnActionMenuClickedEvent, m_actionHandler);
                m_actionHandler = null;
            }
        }

        private void TimelineItem_OnActionMenuClicked(object sender, TimelineBaseItem.ActionMenuClickedRoutedEventArgs e)
        {
            // Marked handled before any checks, so outer elements never process the menu click,
            // even when the source is not a timeline item.
            e.Handled = true;
            ItemActionMenuItem ami = e.ActionMenu;
            ITimelineItem item = e.OriginalSource as ITimelineItem;
            // The menu entry and an ITimelineItem source are both required; otherwise the click is
            // swallowed with no action.
            if (item == null || ami == null)
            {
                return;
            }

            // needed for MainCommands
            if (ami.NeedsCursorInsideItem == true)
            {
                // Commands that work at the cursor first select the clicked item alone.
                ForceSingleItemSelection(item, true, true);

                // Offset of the cursor inside the item. For example, an item starting at 10 with
                // the cursor at 12.5 gives 2.5. A cursor exactly on the start (0) or past the end
                // cancels the action; a cursor exactly on the end is accepted.
                double fTime = BasePanel.GetCursorPosition() - item.Data.StartTime;
                if (fTime <= 0.0 || fTime > item.Data.Duration)
                {
                    return;
                }

                // The last argument is false because this is not a double-click, so the cursor is
                // not moved.
                this.DoItemAction(item.GetClonedItemDataForActionButton(ami), ami.ActionCommand, fTime, false);
            }
            else // needed for PreconfiguredCommands or MainCommands
            {
                ForceSingleItemSelection(item, false, true);

                // Passing -1 makes DoItemAction take the offset from the cursor, and fall back to
                // the item's middle when the cursor is outside the item.
                this.DoItemAction(item.GetClonedItemDataForActionButton(ami), ami.ActionCommand, -1, false);
            }
        }

        /// <summary>
        /// Owning storyboard panel; it supplies cursor position, snapping and the editing-blocked
        /// state. Several handlers do nothing while it is null.
        /// </summary>
        public MovieStudio.StoryboardPanel.StoryboardPanel BasePanel
        {
            get
            {
                return m_BasePanel;
            }
            set
            {
                m_BasePanel = value;
            }
        }

        /// <summary>
        /// Exposes the live collection; changes made through it bypass InsertChainedItem and take
        /// effect only at the next organize.
        /// </summary>
        public ObservableCollection<StoryboardBaseItem> Items
        {
            get
            {
                return m_items;
            }
        }

        /// <summary>
        /// Filtered view over m_items, without transition items.
        /// </summary>
        public System.ComponentModel.ICollectionView DisplayItems
        {
            get
            {
                return m_displayItems.View;
            }
        }

        // used to remove transition items from the main content view
        private void m_displayItems_Filter(object sender, FilterEventArgs e)
        {
            // Objects that are not storyboard items and transition items are rejected; every other
            // storyboard item is shown.
            StoryboardBaseItem si = e.Item as StoryboardBaseItem;

            if (si != null)
            {
                e.Accepted = !utils.IsTransitionItem(si.Data);
                return;
            }

            e.Accepted = false;
        }

        private void UpdateAdornerOffset()
        {
            // Stores where this panel's origin lies in main-window coordinates, because the drag
            // adorner is positioned relative to the window.
            m_fAdornerOffset = this.TranslatePoint(new Point(0, 0), MainWindow.Instance);
        }

        #region update on surface changed

        private void innerScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // current scrolling only changes horizontal offset
            if (Math.Abs(e.HorizontalChange) < 0.00001)
            {
                return;
            }

            // The ruler and both lanes get the same horizontal offset, so ticks and items stay
            // lined up while scrolling.
            innerTimePanel.SetOffset(innerScrollViewer.HorizontalOffset, true);
            InnerReferenceItemsPanel.CurrentHorizontalScrollOffset = innerScrollViewer.HorizontalOffset;
            dragDropList.CurrentHorizontalScrollOffset = innerScrollViewer.HorizontalOffset;
        }

        #endregion
        #region Implementation of ITimelineTrack

        /// <summary>
        /// When false, cutting, dragging and the cursor-grab hover are suppressed;
        /// SetDraggingAllowed sets the same property.
        /// </summary>
        public bool DraggingAllowed { get; set; }

        private void ItemsPanel_OnItemSelectionChanged(object sender, ItemSelectionChangedEventArgs e)
        {
            // The lane's event args are passed on unchanged; only the sender becomes this panel.
            if (this.OnItemSelectionChanged != null)
            {
                OnItemSelectionChanged(this, e);
            }
        }

        #endregion

        #region Mixed private helpers

        public double CurrentStoryboardHeight
        {
            get
            {
                // Sum of the ruler's rendered height and the scroll viewer's visible height.
                return innerTimePanel.ActualHeight + innerScrollViewer.ViewportHeight;
            }
        }

        /// <summary>
        /// The sub-area a point falls in; GetEventPositionForPoint returns it and the item queries
        /// are routed by it.
        /// </summary>
        public enum MouseEventPosition
        {
            MouseEventPosition_Outside,
            MouseEventPosition_OverTimePanel,
            MouseEventPosition_OverReferencePanel,
            MouseEventPosition_OverMainPanel,
        }

        /// <summary>
        /// Tests the ruler first, then, inside the scroll viewer's viewport, the reference lane
        /// before the main lane. The ref parameter receives the point in the coordinates of the
        /// element that matched. When nothing matches, it holds the last translation tried.
        /// </summary>
        public MouseEventPosition GetEventPositionForPoint(Point ptOnThisElement, ref Point mousePosOnPanel)
        {
            // over time panel
            mousePosOnPanel = this.TranslatePoint(ptOnThisElement, innerTimePanel);
            // Being left of or right of the ruler's width, or above it, counts as outside even
            // when the point lies inside the scroll viewer, so the ruler's width also bounds the
            // lanes horizontally.
            if (mousePosOnPanel.X<0 || mousePosOnPanel.X >= innerTimePanel.ActualWidth || mousePosOnPanel.Y < 0)
            {
                return MouseEventPosition.MouseEventPosition_Outside;
            }
            else if (  (mousePosOnPanel.X >= 0 && mousePosOnPanel.X < innerTimePanel.ActualWidth)
                    && (mousePosOnPanel.Y >= 0 && mousePosOnPanel.Y < innerTimePanel.ActualHeight))
            {
                return MouseEventPosition.MouseEventPosition_OverTimePanel;
            }

            // over scroll viewer
            mousePosOnPanel = this.TranslatePoint(ptOnThisElement, innerScrollViewer);
            if (  (mousePosOnPanel.X >= 0 && mousePosOnPanel.X <= innerScrollViewer.ViewportWidth)
                && (mousePosOnPanel.Y >= 0 && mousePosOnPanel.Y <= innerScrollViewer.ViewportHeight) )
            {
                // The reference lane is checked before the main lane, and only its height limits
                // the match; the viewport check above has already bounded X and the lower edge.
                mousePosOnPanel = this.TranslatePoint(ptOnThisElement, InnerReferenceItemsPanel);
                if ((mousePosOnPanel.X >= 0 && mousePosOnPanel.Y >= 0 && mousePosOnPanel.Y < InnerReferenceItemsPanel.ActualHeight))
                {
                   
                    return MouseEventPosition.MouseEventPosition_OverReferencePanel;
                }

                // Points below the main lane's height fall through to Outside.
                mousePosOnPanel = this.TranslatePoint(ptOnThisElement, dragDropList);
                if (mousePosOnPanel.X >= 0 && mousePosOnPanel.Y >= 0 && mousePosOnPanel.Y <= dragDropList.ActualHeight)
                {
                   
                    return MouseEventPosition.MouseEventPosition_OverMainPanel;
                }
            }

            return MouseEventPosition.MouseEventPosition_Outside;
        }

        #endregion

        #region notifications

        private void firePropertyChanged(string sName)
        {
            // Raised only when a listener is attached.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(sName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region private helper functions

        /// <summary>
        /// Delegates to the base panel, which writes the cursor's snapped X position into
        /// fCursorXPos. Without a base panel, the mouse is never near the cursor.
        /// </summary>
        private bool IsMouseNearCursorPos(Point ptOverThis, ref double fCursorXPos)
        {
            if (m_BasePanel != null)
            {
                return m_BasePanel.IsMouseNearCursorPos(ptOverThis, ref fCursorXPos);
            }
            return false;
        }

        /// <summary>
        /// Chooses the mouse override cursor. The order is: near the playback cursor inside a
        /// sub-area gives the resize-arrows cursor, a reference-item seeker drag also gives it, a
        /// draggable item gives the hand, and anything else resets it. A negative X, as
        /// OnMouseLeave passes, skips the hit test and leaves the position Outside.
        /// </summary>
        private void UpdateHovers(ITimelineItem hoveredItem, Point ptOverThis)
        {
            MouseEventPosition pos = MouseEventPosition.MouseEventPosition_Outside;
            Point ptOverChild = new Point(0, 0);
            if (ptOverThis.X >= 0)
            {
                pos = GetEventPositionForPoint(ptOverThis, ref ptOverChild);
            }

            bool bIsRefItemSeekerDragging = false;
            bool bIsRefItemDraggable = false;

            if (pos == MouseEventPosition.MouseEventPosition_OverReferencePanel)
            {
                // Over the reference lane, this call also updates hover visuals and reports
                // through the ref flag whether the item's seeker is being dragged.
                bIsRefItemDraggable = InnerReferenceItemsPanel.CheckIsItemDraggableAndUpdateHovers(hoveredItem, ptOverChild.X, ref bIsRefItemSeekerDragging);
            }
            else if (pos == MouseEventPosition.MouseEventPosition_OverMainPanel)
            {
                // Over the main lane, only whether any item is hovered is passed on.
                bIsRefItemDraggable = dragDropList.CheckIsItemDraggable(hoveredItem != null);
            }

            double fSnappedPosition = 0.0;
            // Grabbing the cursor needs dragging to be allowed and the point to lie inside one of
            // the sub-areas.
            if (DraggingAllowed == true 
                && ptOverThis.X >= 0 
                && IsMouseNearCursorPos(ptOverThis, ref fSnappedPosition) == true
                && pos != MouseEventPosition.MouseEventPosition_Outside )
            {
                System.Windows.Input.Mouse.OverrideCursor = Cursors.ScrollWE; // cross
            }
            else if (bIsRefItemSeekerDragging)
            {
                System.Windows.Input.Mouse.OverrideCursor = Cursors.ScrollWE; // cross
            }
            else if (bIsRefItemDraggable)
            {
                System.Windows.Input.Mouse.OverrideCursor = Cursors.Hand;
            }
            else
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// fTime is an offset from the item's start. A negative value means the cursor position is
        /// used, and an offset outside 0..Duration falls back to half the duration. For example, an
        /// item at 20 with duration 8 and the cursor at 35 gives 15, which is replaced by 4.
        /// </summary>
        private void DoItemAction(ItemData item, MainCommands command, double fTime, bool bIsDoubleClick)
        {
            if (fTime < 0.0) // negative time means: use cursor position
            {
                fTime = BasePanel.GetCursorPosition() - item.StartTime;
            }

            if (fTime < 0.0 || fTime > item.Duration)
            {
                fTime = (item.Duration / 2.0);
            }

            if (bIsDoubleClick == true && m_BasePanel != null)
            {
                // Only double-clicks move the cursor, handing the computed fTime to the base
                // panel's SetCursorPosition before the event is raised.
                m_BasePanel.SetCursorPosition(fTime, true);
            }

            if (this.OnItemAction != null)
            {
                OnItemAction(this, new ItemActionEventArgs(item, command, fTime));
            }
        }

        /// <summary>
        /// Places one dropped item. Reference items go to the reference lane once the start time is
        /// valid there. Chained items get an insert index from their start time, and internal drops
        /// find their old index by unique id, so InsertChainedItem moves the item instead of adding
        /// a copy. ir_not_allowed comes back when conversion, position or index fails.
        /// </summary>
        private ItemResults DoDropItem(ITimelineItem dropItem, double fDropAtStartTime, bool bIsInternalDrop, bool bReorganizeItems)
        {
            StoryboardBaseItem item = TimelineUtils.ConvertTimelineItemToType<StoryboardBaseItem>(dropItem);
            if (item == null)
            {
                return ItemResults.ir_not_allowed;
            }
            if (utils.IsReferenceItem(item.Data))
            {
                if (TimelineUtils.IsValidReferenceItemDropPosition(fDropAtStartTime, m_items) == false)
                {
                    return ItemResults.ir_not_allowed;
                }
                return InnerReferenceItemsPanel.AddItem(item, bIsInternalDrop, bReorganizeItems, false);
            }

            // Transitions pass true, so on an equal start time they go before the existing item.
            int nIndexToInsert = FindIndexToAddItemAtTimestamp(fDropAtStartTime, utils.IsTransitionItem(item.Data));
            int nOrgIndexToDelete = -1;

            if (nIndexToInsert < 0)
            {
                return ItemResults.ir_not_allowed;
            }

            // remove from original position, include references
            double fOrgStartTime = -1.0;
            if (bIsInternalDrop == true)
            {
                nOrgIndexToDelete = TimelineUtils.FindItemIndexByUniqueId(item.Data.UniqueId, m_items);
                if (nOrgIndexToDelete != -1)
                {
                    fOrgStartTime = m_items[nOrgIndexToDelete].Data.StartTime;
                }
            }

            // Reorganizing is left to the bReorganizeItems branch below, so callers like the drop
            // callback can organize once for many items.
            ItemResults res = InsertChainedItem(item, nIndexToInsert, nOrgIndexToDelete, false);

            // update positions of associated ref items
            if (bIsInternalDrop == true && fOrgStartTime > -1.0 && TimelineUtils.IsItemResultsOk(res))
            {
                // Reference items tied to this parent are shifted by the parent's move, from its
                // old start to the new start set during insertion; this happens only on success.
                InnerReferenceItemsPanel.MoveRefItemsWithParent(item.UniqueId, fOrgStartTime, item.Data.StartTime);
            }

            if (bReorganizeItems == true)
            {
                HandleOrganizeItems(true);
            }

            return res;
        }

        /// <summary>
        /// Repeats full scans from the end and removes the first item the chain rules no longer
        /// allow. The scan restarts after each removal, because removing one item can change
        /// whether others are allowed, and stops after a clean pass. Unlike DeleteItemInternal, it
        /// removes straight from m_items and leaves reference items alone.
        /// </summary>
        private ItemResults CleanUpItems()
        {
            bool bItemsDeleted = false;

            if (m_items.Count > 0)
            {
                bool bAgain = true;
                while (bAgain == true)
                {
                    bAgain = false;

                    // from end to start not to break item chaining
                    for (int c = m_items.Count - 1; c >= 0; c--)
                    {
                        if (TimelineUtils.IsActualItemAllowedDetail(c, m_items) == false)
                        {
                            bAgain = true;
                            bItemsDeleted = true;
                            m_items.RemoveAt(c);
                            break;
                        }
                    }
                }
            }

            // ir_additional_items_deleted tells the drop finish handler to show a message about
            // the extra removals.
            return (bItemsDeleted == true) ? ItemResults.ir_additional_items_deleted : ItemResults.ir_ok;
        }

        #endregion

        #region private members

        #region block update mechanism

        /// <summary>
        /// Batches edits: while set, organizing is skipped. Clearing it runs one full organize with
        /// notification; setting the value it already has does nothing.
        /// </summary>
        public bool IsUpdateBlocked
        {
            get
            {
                return m_bBlockUpdate;
            }
            set
            {
                if (m_bBlockUpdate == value)
                {
                    return;
                }
                m_bBlockUpdate = value;

                if (m_bBlockUpdate == false)
                {
                    HandleOrganizeItems(true);
                }
            }
        }

        #endregion

        #region Adding and Deleting

        // items gets adapted and reorganized within this function - findItemPosition will not be recalcualted
        protected ItemResults InsertChainedItem(StoryboardBaseItem item, int nIndex, int nOrgIndexToDelete, bool bReorganizeItems = true)
        {
            // Reference items are rejected because they live in the reference lane; null is
            // rejected too.
            if (item == null || utils.IsReferenceItem(item.Data))
            {
                return ItemResults.ir_not_allowed;
            }

            List<ItemData> itemsToDelete = null; ;
            // Unless updates are blocked, the chain check may refuse the item or return overlapped
            // items in itemsToDelete. While blocked, the list stays null and nothing gets
            // replaced.
            if (m_bBlockUpdate == false && TimelineUtils.IsNewItemAllowedDetail(item, m_items, nIndex, true, out itemsToDelete) == false)
            {
                return ItemResults.ir_not_allowed;
            }

            // A placed item always gets its action controls turned on and its sort index reset to
            // 0.
            item.EnableActionControls = true;
            item.Data.SortIndex = 0;

            // if moved, save properties - do not move list entries, this will be done when adding or erasing items
            if (nOrgIndexToDelete != -1 && nOrgIndexToDelete >= 0
                && nOrgIndexToDelete < m_items.Count && m_items[nOrgIndexToDelete].UniqueId == item.UniqueId)
            {
                // Move case: the existing entry stays in the collection and is moved to the new
                // slot. The passed item is not inserted; properties are carried across between the
                // two data objects.
                TimelineUtils.MovePropertiesFromItemToItem(item.Data, m_items[nOrgIndexToDelete].Data);

                // if behind point without this item, move one position up
                if (nIndex > 0 && nIndex > nOrgIndexToDelete)
                {
                    // The target index was computed with the original still in the list, so it
                    // drops by one when the original sits before it. For example, original at 1
                    // and target 4 gives a final slot of 3.
                    nIndex--;
                }

                if (nIndex != nOrgIndexToDelete)
                {
                    // An index past the end moves the item to the last slot, and a negative index
                    // moves it to the first.
                    if (m_items.Count <= nIndex)
                    {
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
            else // add
            {
                // Add case clamps the same way: an index at or past Count appends, and a negative
                // index inserts at the front.
                if (m_items.Count <= nIndex)
                {
                    m_items.Add(item);
                }
                else if (nIndex < 0)
                {
                    m_items.Insert(0, item);
                }
                else
                {
                    m_items.Insert(nIndex, item);
                }
            }

            // remove overlapped items only after insertion, since we need the data of deleted items to be re-added
            if( itemsToDelete != null)
            {
                // Overlapped items are deleted only after the new item is in place, so their data
                // is still there while the insertion is evaluated.
                DeleteItems(itemsToDelete, false);
            }

            if (bReorganizeItems == true)
            {
                HandleOrganizeItems(true);
            }

            // ir_replaced reports that overlapped items were removed; AddItem and ReplaceItem
            // treat it like any non-ok result and show a message.
            return (itemsToDelete != null && itemsToDelete.Count > 0) ? ItemResults.ir_replaced : ItemResults.ir_ok;
        }

        /// <summary>
        /// Builds a display item from the data. Reference items are checked and passed to the
        /// reference lane; chained items are appended at the end of the main lane. Organizing
        /// happens right away only when updates are not blocked. Any result other than ir_ok,
        /// ir_replaced included, is reported through the panel message.
        /// </summary>
        public void AddItem(ItemData itemData, bool bCreateGap)
        {
            StoryboardBaseItem item = StoryboardItemFactory.CreateItemFromItemData(itemData, true);
            if (item == null)
            {
                TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_not_supported);
                return;
            }

            ItemResults ir = ItemResults.ir_not_allowed;
            double fStartTime = item.Data.StartTime;
     
            if (utils.IsReferenceItem(item.Data))
            {
                if (TimelineUtils.IsValidReferenceItemDropPosition(fStartTime, m_items) == false)
                {
                    TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_not_allowed);
                    return;
                }
               
                ir = InnerReferenceItemsPanel.AddItem(item, false, !m_bBlockUpdate, false);
            }
            else
            {
                ir = InsertChainedItem(item, m_items.Count, -1, !m_bBlockUpdate);
            }
            if (ir != ItemResults.ir_ok)
            { 
                TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ir);
                return;
            }
        }

        /// <summary>
        /// Places a transferred item relative to the cursor. The cursor time, clamped to at least
        /// 0, is added to the item's own start. For example, a start of 2 with the cursor at 12
        /// gives 14. The cursor then moves to the new start, but only when the drop returned ir_ok.
        /// </summary>
        public void AddItemAtNearestCursorPosition(TransferObject ddo)
        {
            StoryboardBaseItem item = StoryboardItemFactory.CreateItemFromTransferredObject(ddo);
            if (item == null)
            {
                TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_not_supported);
                return;
            }

            double fTime = BasePanel.GetCursorPosition();
            // The start time is logged before the cursor offset is added.
            log.Info("adding item to timeline position: " + fTime.ToString());
            item.Data.StartTime += Math.Max(0.0, fTime);
			
            double fStartTime = item.Data.StartTime;

            ItemResults ir = DoDropItem(item, fStartTime, false, !m_bBlockUpdate);

            if (ir != ItemResults.ir_ok)
            {
                TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ir);
                return;
            }

            // The false flag is passed, as opposed to the double-click path in DoItemAction.
            BasePanel.SetCursorPosition(item.Data.StartTime, false);
        }

        /// <summary>
        /// Reference items are deleted by the reference lane, and false is returned. For chained
        /// items, the entry is removed by unique id and its reference children are deleted. The
        /// result reports only whether reference children went away. An id not found, or a unique
        /// id of 0, skips the reference cleanup.
        /// </summary>
        protected bool DeleteItemAndReferences(ItemData item)
        {
            if (utils.IsReferenceItem(item))
            {
                InnerReferenceItemsPanel.DeleteItem(item);
                return false; // do not remove, done via refpanel
            }

            long ulUniqueId = 0;

            int nOrgIndexToDelete = TimelineUtils.FindItemIndexByUniqueId(item.UniqueId, m_items);
            if (nOrgIndexToDelete >= 0)
            {
                ulUniqueId = item.UniqueId;
                m_items.RemoveAt(nOrgIndexToDelete);
            }

            bool bDeleted = false;
            if (ulUniqueId != 0)
            {
                bDeleted = InnerReferenceItemsPanel.DeleteReferenceItemsForParentUniqueId(ulUniqueId);
            }

            return bDeleted;
        }

        /// <summary>
        /// Deletes each item with its dependents and shows a single message when any extra items or
        /// references were removed as a side effect.
        /// </summary>
        public void DeleteItems(List<ItemData> ItemsToDelete, bool bReorganizeItems)
        {
            bool bItemsDeleted = false;
            foreach (ItemData item in ItemsToDelete)
            {
                bItemsDeleted |= DeleteItemInternal(item, bReorganizeItems);
            }

            if (bItemsDeleted)
            {
                TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_additional_items_deleted);
            }
        }

        /// <summary>
        /// After the explicit delete, chained-item deletions trigger repeated end-to-start scans
        /// that delete the first item the chain rules reject, together with its references, and
        /// rescan. The result is true only when references or dependent items went too, not for the
        /// explicit item alone.
        /// </summary>
        private bool DeleteItemInternal(ItemData item, bool bReorganizeItems)
        {
            bool bItemsDeleted = DeleteItemAndReferences(item);
            // Reference items skip the dependency scan, since removing them does not change the
            // main chain.
            bool bAgain = !utils.IsReferenceItem(item);

            // the referenced item was deleted, so also remove dependent items to update all trackline items
            while (bAgain == true)
            {
                bAgain = false;

                // from end to start not to break item chaining
                for (int c = m_items.Count - 1; c >= 0; c--)
                {
                    if (TimelineUtils.IsActualItemAllowedDetail(c, m_items) == false)
                    {
                        bAgain = true;
                        bItemsDeleted = true;
                        DeleteItemAndReferences(m_items[c].Data);
                        break;
                    }
                }
            }

            if (bReorganizeItems == true)
            {
                HandleOrganizeItems(true);
            }

            return bItemsDeleted;
        }

        /// <summary>
        /// Empties both lanes and organizes; while updates are blocked, the organize step returns
        /// without doing anything.
        /// </summary>
        public void RemoveAllItems()
        {
            m_items.Clear();
            InnerReferenceItemsPanel.RemoveAllItems(false);
            HandleOrganizeItems(true);
        }

        /// <summary>
        /// References are moved from the old item to the new ones first, while the old item is
        /// still in m_items. New items are sorted by start time and inserted one after another at
        /// the old item's index, ahead of it. For example, an old item at 3 with two new items
        /// fills 3 and 4, pushes the old one to 5, and then deletes it.
        /// </summary>
        public void ReplaceItem(TimelineUtils.ReplaceItem replaceItem, bool bReorganizeItems)
        {
            replaceItem.ChangeReferenceItemsFromOldToNewItems(m_items);

            int nIndex = -1;
            long ulUniqueId = replaceItem.OldItem.UniqueId;
            for (int c = 0; c < m_items.Count; c++)
            {
                if (m_items[c].UniqueId == ulUniqueId)
                {
                    nIndex = c;
                    break;
                }
            }

            List<ItemData> NewItems = replaceItem.NewItems;
            if (NewItems != null && NewItems.Count > 1)
            {
                NewItems.Sort(TimelineUtils.AscItemDataTimeComparer);
            }

            // Items whose display item cannot be created, or whose insertion does not return
            // ir_ok, are reported and skipped; the rest are still inserted.
            for (int c = 0; c < NewItems.Count; c++)
            {
                StoryboardBaseItem item = StoryboardItemFactory.CreateItemFromItemData(NewItems[c], true);
                if (item == null)
                {
                    TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_not_allowed);
                    continue;
                }

                int nNewInsertIndex = nIndex + c;
                if (nIndex < 0)
                {
                    // Without an old index, each new item is placed by its own start time instead.
                    nNewInsertIndex = FindIndexToAddItemAtTimestamp(item.Data.StartTime, utils.IsTransitionItem(item.Data));
                }

                ItemResults ir = InsertChainedItem(item, nNewInsertIndex, -1, false);
                if (ir != ItemResults.ir_ok)
                {
                    TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ir);
                    continue;
                }
            }

            // The old item, with its remaining references, is deleted only after all new items are
            // placed.
            DeleteItemAndReferences(replaceItem.OldItem);

            if (bReorganizeItems == true)
            {
                HandleOrganizeItems(true);
            }
        }

        /// <summary>
        /// Runs the organizer over all items in both lanes and applies the result. It inserts the
        /// items it asks for, deletes the ones it rejects, takes over the total duration and lets
        /// the reference lane reposition its items. With notification, it then relinks transitions,
        /// refreshes the view, raises OnOrganizeItems and redraws the ruler.
        /// </summary>
        public void HandleOrganizeItems(bool bNotifyHandlers)
        {
            // allow external update layout calls to postpone the update process
            if (m_bBlockUpdate == true)
            {
                return;
            }

            // first stage collects all changes, including moved items, but not deleted!

            // special overlays and time position will be handled automatically
            ItemOrganizerResult detail = OverlayItemOrganizer.Organize(GetAllItems(), null, null, true);

            // A null result skips all lane changes, but the notify step below still runs.
            if (detail != null)
            {
                // set total duration
                m_fTotalDuration = detail.TotalDuration;

                List<ItemData> listItemsToInsert = detail.ItemsToInsert;
                if (listItemsToInsert != null && listItemsToInsert.Count > 0)
                {
                    foreach (ItemData data in listItemsToInsert)
                    {
                        // Inserted items go to the lane matching their kind; reference items are
                        // added without reorganizing.
                        if (utils.IsReferenceItem(data))
                        {
                            InnerReferenceItemsPanel.AddItem(data, false, false, false);
                        }
                        else
                        {
                            StoryboardBaseItem it = TimelineUtils.ConvertTimelineItemToType<StoryboardBaseItem>(data, true);

                            // Chained inserts use the same timestamp rule as drops, so m_items
                            // stays in time order.
                            int nVisualIndex = FindIndexToAddItemAtTimestamp(it.Data.StartTime, utils.IsTransitionItem(it.Data));
                            if (nVisualIndex < 0)
                            {
                                nVisualIndex = GetItemCount();
                            }

                            it.Data.SortIndex = 0;
                            it.EnableActionControls = true;

                            m_items.Insert(nVisualIndex, it);
                        }

                    }
                    // The organizer's insert and delete lists are cleared after being applied.
                    listItemsToInsert.Clear();
                }

                List<ItemData> listItemsToDelete = detail.ItemsToDelete;
                if (listItemsToDelete != null && listItemsToDelete.Count > 0)
                {
                    DeleteItems(listItemsToDelete, false);
                    listItemsToDelete.Clear();
                }

                // second phase is to set the correct position for appointed referenced items
                InnerReferenceItemsPanel.HandleRefItemPropertiesInOrganizeResults(detail);

            }

            // The notify phase runs even when the organizer returned nothing, so callers passing
            // true always get a refreshed view and event.
            if (bNotifyHandlers == true)
            {
                UpdateTransitionReferences();
                DisplayItems.Refresh();

                if (this.OnOrganizeItems != null)
                {
                    OnOrganizeItems(this, null);
                }

                innerTimePanel.SetOffset(innerScrollViewer.HorizontalOffset, false);
                innerTimePanel.UpdateItems(m_items);
            }
        }

        /// <summary>
        /// Links each non-transition main item to a transition that directly follows it, and clears
        /// the link otherwise. For the sequence A, T1, B, C, T2, A gets T1, B gets none and C gets
        /// T2. A transition with no item before it, or one directly after another transition, is
        /// not linked.
        /// </summary>
        private void UpdateTransitionReferences()
        {
            StoryboardBaseItem lastItem = null;

            for (int c = 0; c < m_items.Count; c++)
            {
                StoryboardBaseItem item = m_items[c];
                if (utils.IsTransitionItem(item.Data) == true)
                {
                    if (lastItem != null)
                    {
                        // lastItem is cleared after linking, so a second transition in a row does
                        // not overwrite or reuse the link.
                        lastItem.NextTransition = item.DisplayElement as TransitionItem;
                        lastItem = null;
                    }
                }
                else
                {
                    if (lastItem != null)
                    {
                        lastItem.NextTransition = null;
                    }
                    lastItem = item;
                }
            }

            if (lastItem != null)
            {
                lastItem.NextTransition = null;
            }
        }

        #endregion

        // returns the index at which a new item can be inserted, is a valid drop area
        protected int FindIndexToAddItemAtTimestamp(double fStartTime, bool bInsertBeforeOnSameStartTime)
        {
            // item times within drop track are independant from ref track item times, so compare to own track data only
           
            if (fStartTime < 0)
            {
                // A negative start time is put at the front.
                return 0;
            }

            // Walks m_items and skips transitions and items that end at or before the start time.
            // It stops at the first item starting later, or one whose first half contains the
            // start time. For items A [0,10] and B [10,20]: a start of 14 gives 1 (before B) and
            // 16 gives 2. The result is never negative and is at most Count.
            int c = 0;
            while (c < m_items.Count)
            {
                StoryboardBaseItem item = m_items[c];

                // transitions -> always insert before! - prevent from inserting items within overlap areas
                if (utils.IsTransitionItem(item.Data) == true)
                {
                    // Skipped transitions still advance the index, so the result counts them as
                    // positions in m_items.
                    c++; // we always want to find item index
                    continue; // during iterating transitions, dont break!
                }

                double fItemStartTime = item.Data.StartTime;
                
                if (fStartTime >= item.Data.EndTime)
                {
                     c++;
                     continue;
                }

                // start time matches -> take over position
                if (utils.IsDoubleEqual(fStartTime, fItemStartTime, 0.00001))
                {
                    // On an equal start, false places the new item after the existing one and true
                    // places it before. For example, a start of 10 against B gives 2 or 1.
                    if (bInsertBeforeOnSameStartTime == false)
                    {
                        c++;
                    }
                    return c;
                }

                // above -> insert before
                if (fStartTime < fItemStartTime)
                {
                    break;
                }

                // Items that straddle the start time split at their middle: the first half inserts
                // before the item, the second half after it.
                double fMiddle = fItemStartTime + (item.Data.Duration / 2);

                if (fStartTime <= fMiddle)
                {
                    break;
                }
                else
                {
                    c++;
                }
            }

            return c;
        }

        #endregion

        #region GUI Event Propagation

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // The base handler runs first; if it handled the press, no selection or drag state is
            // touched.
            base.OnPreviewMouseLeftButtonDown(e);

            if (e.Handled == true)
            {
                return;
            }

            // Any drag or cut candidate from an earlier press is dropped before this press is
            // evaluated.
            this.m_CurrentDragObject = null;
            this.m_CuttingObject = null;

            if (BasePanel == null)
            {
                return; // no item dragging allowed, when no base panel
            }

            if (BasePanel.IsEditingBlocked() == true)
            {
                return; // no item dragging allowed, when base panel blocks editing
            }


            // m_ItemsAtMousePos comes from the last preview mouse move, so the press acts on the
            // items last seen under the pointer.
            if (m_ItemsAtMousePos.Count > 0)
            {
                if (e.ClickCount >= 2)
                {
                    // A double-click on an action button does nothing here; otherwise the item's
                    // double-click command runs, if it has one.
                    if (m_ActualItemCommandAction == null)
                    {
                        MainCommands command = m_ItemsAtMousePos[0].GetDoubleclickCommand();
                        if (command > MainCommands.mc_unknown)
                        {
                            ForceSingleItemSelection(m_ItemsAtMousePos[0], true, true);
                            // The offset inside the item is taken from the stored press position
                            // m_ptEventStartPosition, and drag mode is ended so the second click
                            // does not start a drag.
                            DoItemAction(m_ItemsAtMousePos[0].Data.Clone(false), command, ScreenToTime(m_ptEventStartPosition.X, true) - m_ItemsAtMousePos[0].Data.StartTime, true);
                            EndDragMode(true);
                            return;
                        }
                    }
                }
                else
                {
                    if (m_ActualItemCommandAction != null)
                    {
                        // The action button under the mouse is drawn as pressed;
                        // OnPreviewMouseLeftButtonUp releases it.
                        m_ItemsAtMousePos[0].UpdateActionButtonVisualStates(m_ActualItemCommandAction, true);
                    }

                    bool bCtrl = ((Keyboard.Modifiers & ModifierKeys.Control) > 0);
                    bool bShift = ((Keyboard.Modifiers & ModifierKeys.Shift) > 0);

                    // Ctrl and Shift are passed to both lanes for toggle and range selection.
                    UpdateSelections(m_ItemsAtMousePos, bCtrl, bShift, true);
                    if (DraggingAllowed == true)
                    {
                        StoryboardBaseItem item = m_ItemsAtMousePos[0] as StoryboardBaseItem;
                        if (item != null)
                        {
                            // An item showing a cut edge becomes the cutting candidate; only a
                            // hovered item without a cut edge becomes the drag candidate.
                            if (item.CutPosition != TimelineCutPositions.CutPosition_None)
                            {
                                m_CuttingObject = item;
                            }
                            else if (item.IsHovered == true)
                            {
                                m_CurrentDragObject = item;
                            }

                            if (m_CurrentDragObject != null || m_CuttingObject != null)
                            {
                                // The mouse-down flag and start point are stored only when a drag
                                // or cut can follow; OnPreviewMouseMove measures the drag distance
                                // from this point.
                                m_bIsMouseDown = true;
                                m_ptEventStartPosition = e.GetPosition(this);
                            }
                        }
                    }
                }
            }
            else
            {
                // A press on empty space selects the topmost base item at that X across both
                // lanes, or clears the selection when there is none.
                ITimelineItem emptyItem = GetTopMostItemAtXPos(e.GetPosition(this).X, false, TimelineFilterValues.FilterBaseItem);
                ForceSingleItemSelection(emptyItem, true);
            }
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);

            if (m_bIsMouseDown == true)
            {
                // A press that never turned into a drag is ended when the button turns out to be
                // released, for example after it was let go outside the panel.
                if (m_bIsInternalDragging == false && m_bIsExternalDragging == false && e.LeftButton != MouseButtonState.Pressed)
                {
                    EndDragMode();
                }
            }

            if (e.Handled == true)
            {
                return;
            }

            Point MousePosPanel = e.GetPosition(this);

            Point MousePosOnItemPanel = new Point();
            MouseEventPosition eventType = GetEventPositionForPoint(MousePosPanel, ref MousePosOnItemPanel);
            // The items under the pointer and the action control are recomputed on every move; the
            // press and release handlers depend on these values.
            m_ItemsAtMousePos = GetItemsAtPoint(MousePosOnItemPanel, eventType, TimelineFilterValues.FilterBaseItem);

            CheckForActualItemAction(e);

            if (m_bIsMouseDown == true)
            {
                if (m_CurrentDragObject != null)
                {
                    Vector diff = this.m_ptEventStartPosition - MousePosPanel;

                    // A drag starts only after the system's minimum drag distance is passed. Once
                    // a move has set the internal-drag flag, later moves do not start another
                    // drag.
                    if (m_bIsInternalDragging == false && (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
                    {
                        if( BasePanel == null || BasePanel.IsEditingBlocked() == true)
                        {
                            EndDragMode(true);
                            return;
                        }
                        if (DraggingAllowed == true)
                        {
                            // Rubber-band selection is turned off in both lanes before the drag
                            // begins.
                            SetDragSelectionPossible(false);

                            TransferObject ddo = TransferObjectFactory.createFromStoryboardItem(this, m_CurrentDragObject);
                            // The grab point inside the item is stored, so the adorner and the
                            // drop position keep the pointer at the same spot on the item.
                            ddo.AdornerOffset = e.GetPosition(m_CurrentDragObject);

                            DataObject data = new DataObject(TransferObject.DraggingId, ddo);
                            // The adorner is created here; with this panel as transfer source,
                            // InitializeDragAdorner marks the drag as internal.
                            InitializeDragAdorner(this.m_ptEventStartPosition, ddo);
                            e.Handled = true;

                            // do not execute within PreviewMouseMove event to avoid missing frames rendering
                            this.Dispatcher.BeginInvoke(new System.Action<SplittedStoryboardPanel, DataObject, ILog>(
                                (d_src, d_obj, lv_log) =>
                                {
                                    try
                                    {
                                        System.Windows.DragDrop.DoDragDrop(d_src, d_obj, DragDropEffects.Move);
                                    }
                                    catch (Exception ex)
                                    {
                                        lv_log.Exception(ex);
                                    }
                                    d_src.EndDragMode(true);
                                }), this, data, log);
                            
                        }
                    }
                }
                else if (m_CuttingObject != null)
                {
                    Vector diff = this.m_ptEventStartPosition - MousePosPanel;

                    // The first move past the threshold only starts cutting and returns; later
                    // moves update the resize.
                    if (m_bIsCutting == false)
                    {
                        if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                            Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                        {
                            if (BasePanel == null || BasePanel.IsEditingBlocked() == true)
                            {
                                EndDragMode(true);
                                return;
                            }
                            if (DraggingAllowed == false)
                            {
                                return;
                            }

                            SetDragSelectionPossible(false);
                            CuttingStarted(MousePosPanel);
                            return;
                        }
                    }

                    if (m_bIsCutting == true && m_CuttingObject != null)
                    {
                        Point p = MousePosPanel;
                        // Unless Control is the only modifier held, the edge is shifted by the
                        // nearest cursor or item snap offset.
                        if (DoSnapToItemsOnDragDrop == true)
                        {
                            p.X += GetReferenceOffset(MousePosPanel, 0, -1);
                        }

                        // The cutting item clamps the new edge so the item keeps at least the
                        // storyboard minimum width.
                        m_CuttingObject.UpdateResizingPosition(p.X, GlobalDefines.storyboard_item_min_width);

                        if (this.OnDragDropState != null)
                        {
                            OnDragDropState(this, new DragDropStateChangedEventArgs(this.TrackIndex, DragAndDropState.InDrag));
                        }
                    }
                }
            }
            else
            {
                if (m_ItemsAtMousePos.Count > 0)
                {
                    // Without a pressed button, only hover visuals and the mouse cursor are
                    // updated, using the first item under the pointer.
                    UpdateHovers(m_ItemsAtMousePos[0], MousePosPanel);
                }
                else
                {
                    UpdateHovers(null, MousePosPanel);
                }
            }
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);

            // Captured before EndDragMode clears the flags; it tells both lanes at the end whether
            // a drag or cut just finished.
            bool bNotify = (m_bIsCutting == true || m_bIsInternalDragging == true || m_bIsExternalDragging == true);

            if (m_bIsCutting == true && m_CuttingObject != null)
            {
                // The resize rectangle is in screen pixels: X is how far the start edge moved and
                // Width is the new width.
                Rect rect = m_CuttingObject.GetResizingResult();

                // new start position calculations
                double fItemCenterXoffset = TimeToScreenPos(m_CuttingObject.Data.StartTime, true) + rect.X;
                // The start moves only when the start edge moved. The new start time is clamped to
                // at least 0, and the shift is measured from the old start.
                double fStartTimeDiff = 0.0;
                if (Math.Abs(rect.X) > 0.00001)
                {
                    fStartTimeDiff = Math.Max(ScreenToTime(fItemCenterXoffset, false), 0.0);
                    fStartTimeDiff -= m_CuttingObject.Data.StartTime;
                }

                // new size calculation
                double fNewEndPosTime = ScreenToTime(fItemCenterXoffset + rect.Width, false);
                // The end time minus the new start gives the duration. For example, an old start
                // of 4 with edges mapping to 6 and 9 gives a shift of 2 and a duration of 9 - 4 -
                // 2 = 3.
                double fNewDurationTime = fNewEndPosTime - m_CuttingObject.Data.StartTime - fStartTimeDiff;

                ItemResizer sizer = new ItemResizer(fStartTimeDiff, fNewDurationTime);
                sizer.process(m_CuttingObject.Data);
                // The display width is set to the dragged width, so the item does not jump before
                // the organize lays it out.
                m_CuttingObject.PreferredWidth = rect.Width;
                
                if (OnDragDropState != null)
                {
                    OnDragDropState(this, new DragDropDroppedEventArgs(this.TrackIndex, false));
                }

                // Adorners go without a DragEnd event here; EndDragMode below sends it.
                DeinitializeAdorners(false);
                HandleOrganizeItems(true);
            }
            else if (m_ItemsAtMousePos.Count > 0)
            {
                // The action button drawn as pressed on mouse-down is released.
                m_ItemsAtMousePos[0].UpdateActionButtonVisualStates(m_ActualItemCommandAction, false);

                if (e.ClickCount >= 2)
                {
                    if (m_ActualItemCommandAction == null)
                    {
                        MainCommands command = m_ItemsAtMousePos[0].GetDoubleclickCommand();
                        if (command > MainCommands.mc_unknown)
                        {
                            ForceSingleItemSelection(m_ItemsAtMousePos[0], true, true);
                            DoItemAction(m_ItemsAtMousePos[0].Data.Clone(false), command, ScreenToTime(m_ptEventStartPosition.X, true) - m_ItemsAtMousePos[0].Data.StartTime, true);
                            // An executed double-click command suppresses the lanes' end-of-drag
                            // notification.
                            bNotify = false;
                        }
                    }
                }
                else if (m_ActualItemCommandAction != null)
                {
                    if (m_ActualItemCommandAction.NeedsCursorInsideItem == true)
                    {
                        ForceSingleItemSelection(m_ItemsAtMousePos[0], true, true);

                        double fTime = BasePanel.GetCursorPosition() - m_ItemsAtMousePos[0].Data.StartTime;
                        // Release-time actions need the cursor strictly inside the item: an offset
                        // of exactly 0 or exactly the duration does nothing.
                        if (fTime > 0.0 && fTime < m_ItemsAtMousePos[0].Data.Duration)
                        {
                            DoItemAction(m_ItemsAtMousePos[0].GetClonedItemDataForActionButton(m_ActualItemCommandAction), m_ActualItemCommandAction.ActionCommand, fTime, false);
                        }
                    }
                    else
                    {
                        // Commands needing one item select the clicked item alone. Otherwise, Ctrl
                        // on a reference item selects it without clearing others, reference items
                        // without Ctrl use the normal selection path, and chained items are
                        // selected alone unless Ctrl is held.
                        bool bSingleItem = TimelineUtils.CommandNeedsSingleItemSelection(m_ActualItemCommandAction.ActionCommand);
                        if (bSingleItem == true)
                        {
                            ForceSingleItemSelection(m_ItemsAtMousePos[0], true);
                        }
                        else
                        {
                            bool bCtrl = ((Keyboard.Modifiers & ModifierKeys.Control) > 0);
                            bool bShift = ((Keyboard.Modifiers & ModifierKeys.Shift) > 0);

                            if (utils.IsReferenceItem(m_ItemsAtMousePos[0].Data) == true)
                            {
                                if (bCtrl == true)
                                {
                                    ForceSingleItemSelection(m_ItemsAtMousePos[0], false);
                                }
                                else
                                {
                                    UpdateSelections(m_ItemsAtMousePos, false, bShift, true);
                                }
                            }
                            else
                            {
                                ForceSingleItemSelection(m_ItemsAtMousePos[0], bCtrl == false);
                            }
                        }
                        // The action runs with -1, so its time offset comes from the cursor, or
                        // from the item's middle when the cursor is outside.
                        DoItemAction(m_ItemsAtMousePos[0].GetClonedItemDataForActionButton(m_ActualItemCommandAction), m_ActualItemCommandAction.ActionCommand, -1, false);
                    }
                    bNotify = false;
                }
            }

            EndDragMode(true);

            // Both lanes get the release after drag state is reset, together with the items under
            // the pointer.
            dragDropList.HandleOnPreviewMouseLeftButtonUp(bNotify, m_ItemsAtMousePos);
            InnerReferenceItemsPanel.HandleOnPreviewMouseLeftButtonUp(bNotify, m_ItemsAtMousePos);
        }

        protected override void OnPreviewDragEnter(System.Windows.DragEventArgs e)
        {
            base.OnPreviewDragEnter(e);

            // Decides the drag type for this entry; StartExternalDragging also clears both drag
            // flags first.
            StartExternalDragging(e);

            if (m_bIsInternalDragging == true)
            {
                e.Effects = DragDropEffects.Move;
            }
            else if (m_bIsExternalDragging == true)
            {
                // Items from another track move, while dropped files and other external sources
                // are copied.
                e.Effects = m_bIsExternalDraggingFromOtherTrackline == true ? DragDropEffects.Move : DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }


        protected override void OnPreviewDragLeave(System.Windows.DragEventArgs e)
        {
            // Leaving removes the adorner without a DragEnd event; the drag flags stay set so the
            // drag can come back in.
            if (m_bIsInternalDragging == true || m_bIsExternalDragging == true)
            {
                DeinitializeAdorners(false);
            }

            if (m_bIsInternalDragging == false)
            {
                // only for external dragging in other windows
                if (m_bIsExternalDragging == true)
                {
                    // External drags keep their effect while over other windows; internal drags
                    // leave the effect unchanged.
                    e.Effects = m_bIsExternalDraggingFromOtherTrackline == true ? DragDropEffects.Move : DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }

            e.Handled = true;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            // A press that never became a drag is ended once the button is up, and the cursor and
            // hover state are reset.
            if (m_bIsMouseDown == true && e.LeftButton != MouseButtonState.Pressed)
            {
                EndDragMode();
            }
            System.Windows.Input.Mouse.OverrideCursor = null;
            UpdateHovers(null, new System.Windows.Point(-1, -1));
        }

        private bool DoSnapToItemsOnDragDrop
        {
            get
            {
                // Snapping stays on unless Control is the only modifier held; Ctrl+Shift, for
                // example, still snaps.
                return Keyboard.Modifiers == ModifierKeys.Control ? false : true;
            }
        }

        // this event is continously fired, also on stopped mouse positions and if no adorner is visible however
        protected override void OnPreviewDragOver(System.Windows.DragEventArgs e)
        {
            base.OnPreviewDragOver(e);

            // Nothing is tracked unless DragEnter recognised the drag as internal or external.
            bool bCanGoOn = (m_bIsInternalDragging == true || m_bIsExternalDragging == true);
            if (bCanGoOn == true)
            {
                Point ptTrackReferenceAdapted = e.GetPosition(this);
                Point ptTrackReference = ptTrackReferenceAdapted;
                bool bAreItemsRefItems = true;
                bool bIsTransitionDrop = false;
                
                // check different source data for converting to target data first
                // on reference items do not allow drops beyond 0 position
                if (e.Data.GetDataPresent(TransferObject.DraggingId))
                {
                    TransferObject ddo = (TransferObject)e.Data.GetData(TransferObject.DraggingId);
                    // Transition data allows drops only between chained items; see the
                    // hovered-item checks below.
                    if ((ddo.FilterValue & (int)TimelineFilterValues.FilterTransitionItemData) > 0)
                    {
                        bIsTransitionDrop = true;
                    }
                    else if ((ddo.FilterValue & TransferObject.FilterFloatingTransferredObject) > 0)
                    {
                        // For floating transferred objects, the adorner position snaps by its left
                        // or right edge. The drop time of the left edge must be a valid
                        // reference-lane position, and the main-lane hover logic is skipped.
                        if (DoSnapToItemsOnDragDrop == true)
                        {
                            ptTrackReferenceAdapted.X = ptTrackReferenceAdapted.X + GetReferenceOffset(ptTrackReferenceAdapted, m_dragAdorner.GetInitialOffset().X, m_dragAdorner.VisualChildWidth);
                        }
                        bCanGoOn = TimelineUtils.IsValidReferenceItemDropPosition(ScreenToTime(ptTrackReferenceAdapted.X - m_dragAdorner.GetInitialOffset().X, true), m_items);
                        bAreItemsRefItems = false;
                    }
                }

                // when dragging over timeline line areas, we need hover checks
                if (bAreItemsRefItems == true)
                {
                    // The lane is told how far the grab point is from the item's left edge, so the
                    // hover is judged at the item's edge and not at the pointer.
                    double fOffsetCursor = 0.0;
                    if (m_dragAdorner != null)
                    {
                        fOffsetCursor -= m_dragAdorner.GetInitialOffset().X;
                    }
                    StoryboardBaseItem item = dragDropList.GetUpdatedHoveredItemOnDragMode(e, fOffsetCursor, m_CurrentDragObject);

                    // The previous hovered item's drop marker is cleared when the hover moves to
                    // another item.
                    if (item != m_CurrentHoveredObject)
                    {
                        if (m_CurrentHoveredObject != null)
                        {
                            m_CurrentHoveredObject.DropPosition = StoryboardBaseItem.ItemDropPositions.None;
                        }
                        m_CurrentHoveredObject = item;
                    }

                    if (bIsTransitionDrop == true)
                    {
                        // Transitions need a hovered item and cannot go before the first item or
                        // after the last. With three items, index 0 with Before and index 2 with
                        // After are refused, while index 1 with After is allowed.
                        if(m_CurrentHoveredObject == null)
                        {
                            bCanGoOn = false;
                        }
                        else
                        {
                            int nPos = m_items.IndexOf(m_CurrentHoveredObject);
                            if(nPos < 1 && m_CurrentHoveredObject.DropPosition == StoryboardBaseItem.ItemDropPositions.Before)
                            {
                                bCanGoOn = false;
                            }
                            else if(nPos >= m_items.Count-1 && m_CurrentHoveredObject.DropPosition == StoryboardBaseItem.ItemDropPositions.After)
                            {
                                bCanGoOn = false;
                            }
                        }
                    }
                }

                if (m_dragAdorner != null)
                {
                    // The adorner shows an error state whenever the drop would be refused.
                    m_dragAdorner.ShowError = !bCanGoOn;
                }
                UpdateDragAdorner(ptTrackReferenceAdapted);
                // Dragging near an edge scrolls the viewer; the counter, passed by ref, throttles
                // the scrolling between calls.
                TimelineUtils.HandleDragScrolling(e, innerScrollViewer, ref m_nDragScrollWaitCounter);

                if (this.OnDragDropState != null)
                {
                    OnDragDropState(this, new DragDropStateChangedEventArgs(this.TrackIndex, DragAndDropState.InDrag));
                }
            }

            if (bCanGoOn == false)
            {
                e.Effects = DragDropEffects.None;
            }
            else
            {
                 // Internal drags and drags from another track move, and everything else copies.
                 e.Effects = m_bIsInternalDragging == true || m_bIsExternalDraggingFromOtherTrackline == true ?  DragDropEffects.Move : DragDropEffects.Copy;
            }
            e.Handled = true;
        }

        protected override void OnDrop(System.Windows.DragEventArgs e)
        {
            // A refused or unknown drag only ends drag mode and marks the event handled.
            if (e.Effects ==  DragDropEffects.None || ( m_bIsInternalDragging == false && m_bIsExternalDragging == false) )
            {
                EndDragMode();
                e.Handled = true;
                base.OnDrop(e);
                return;
            }
            base.OnDrop(e);

            double fStartTimeDropOffset = 0.0;

            Point p = e.GetPosition(this);
            // The snap offset is applied only when a reference item is dragged, using the
            // adorner's grab offset and width.
            if (DoSnapToItemsOnDragDrop == true && m_dragAdorner != null && m_CurrentDragObject != null)
            {
                if (utils.IsReferenceItem(m_CurrentDragObject.Data) == true)
                {
                    // check for references items lo/hi snap position
                    p.X = p.X + GetReferenceOffset(p, m_dragAdorner.GetInitialOffset().X, m_dragAdorner.VisualChildWidth);
                }
            }

            // The position becomes absolute on the scrolled strip and then moves back by the grab
            // offset, so it marks the item's left edge before conversion to a time of at least 0.
            p.X += innerScrollViewer.HorizontalOffset;
            if (m_dragAdorner != null)
            {
                p.X = p.X - m_dragAdorner.GetInitialOffset().X; // when within lo or hi range
            }
            fStartTimeDropOffset = Math.Max(ScreenToTime(p.X, false), 0.0);

            if (m_CurrentDragObject != null)
            {
                // Turns the time into a shift relative to the dragged item's start, applied to
                // every dropped item. For example, dragging an item from 5 to 8 gives 3, and
                // another selected item at 12 lands at 15.
                fStartTimeDropOffset -= m_CurrentDragObject.Data.StartTime; // position of clicked item in timeline to timestamp
            }

            // create new DropFilesOperation, filling it
            DropFilesOperation dropFilesOp = new DropFilesOperation(this.OnDrop_DropFilesOperation_DoDropCallback, StoryboardItemFactory.CreateItemFromUriObject);
            dropFilesOp.SetStartTimeDropOffset(fStartTimeDropOffset);
            dropFilesOp.OnFinished += OnDrop_DropFilesOperation_OnFinished;

            if (m_CurrentDragObject != null && m_bIsInternalDragging == true)
            {
                dropFilesOp.IsInternalDragDrop = true;

                if (utils.IsReferenceItem(m_CurrentDragObject.Data))
                {
                    // Internal drags take the cloned selection of the lane the dragged item
                    // belongs to, plus the dragged item when it is not selected.
                    dropFilesOp.AddItems(InnerReferenceItemsPanel.GetSelectedItems(true), false);
                }
                else
                {
                    dropFilesOp.AddItems(dragDropList.GetSelectedItems(true), false);
                }

                // add the dragged item also
                if (dropFilesOp.IsUniqueIdInItemList(m_CurrentDragObject.Data.UniqueId) == false)
                {
                    dropFilesOp.AddItem(m_CurrentDragObject.Clone(), false);
                }
            }
            else if (m_bIsExternalDragging == true)
            {
                dropFilesOp.IsInternalDragDrop = false;
                dropFilesOp.AreItemsJustAddedFromExtern = true;

                TransferObject ddo = (TransferObject)e.Data.GetData(TransferObject.DraggingId);
                if (ddo != null && ddo.TransferSource != null && ddo.TransferSource is ITimelineDragDropTrack)
                {
                    ITimelineItem refItem = TimelineItemFactory.CreateItemFromTransferredObject(ddo);

                    ITimelineDragDropTrack src = (ITimelineDragDropTrack)ddo.TransferSource;

                    // Items from another track are collected from its selection plus the dragged
                    // item, then deleted from that track, which organizes without notifying.
                    dropFilesOp.AddItems(src.GetSelectedItems(false), true);

                    // add the dragged item also
                    if (refItem != null && dropFilesOp.IsUniqueIdInItemList(refItem.Data.UniqueId) == false)
                    {
                        dropFilesOp.AddItem(refItem, true);
                    }
                    src.DeleteItems(TimelineUtils.CreateItemDataListFromTimeLineItems(dropFilesOp.Items), false);

                    src.HandleOrganizeItems(false);
                }
                else if (m_CurrentDragObject != null)
                {
                    dropFilesOp.AddItem(m_CurrentDragObject, true);
                }
                else if (e.Data is DataObject && ((DataObject)e.Data).ContainsFileDropList())
                {
                    dropFilesOp.AddExternalDropFileList(((DataObject)e.Data).GetFileDropList());
                }

                // External drags end drag mode here; internal drags end in the dispatcher lambda
                // once DoDragDrop returns.
                EndDragMode(true);
            }

            dropFilesOp.Execute();

            e.Handled = true;
        }

        /// <summary>
        /// Set by the drop callback when a chained video, picture or theme background item landed;
        /// when set, the finish handler runs CleanUpItems.
        /// </summary>
        private bool m_bDroppedChainedItems = false;

        private ItemResults OnDrop_DropFilesOperation_DoDropCallback(DropFilesOperation dropOperation, ITimelineItem item, double fStartTimeDropOffset)
        {
            // set correct start time and check only on own layer
            item.Data.StartTime += fStartTimeDropOffset;
            // After the shift, start times below 0.00001 are forced to exactly 0.
            if (item.Data.StartTime < 0.00001)
            {
                item.Data.StartTime = 0.0;
            }


            ItemResults res = ItemResults.ir_ok;
            // Internal and external drops both look up the insert slot from the shifted start.
            if (dropOperation.IsInternalDragDrop == true)
            {
                // Items are dropped without reorganizing; the finish handler organizes once for
                // the whole batch.
                res = DoDropItem(item, item.Data.StartTime, true, false);
            }
            else
            {
                res = DoDropItem(item, item.Data.StartTime, false, false);
            }

            // at least one chained item was inserted, on operation finished we need a chain position/overlap check
            if (TimelineUtils.IsItemResultsOk(res) == true && utils.IsVideoPictureOrThemeBackgroundItem(item.Data) == true)
            {
                m_bDroppedChainedItems = true;
            }

            return res;
        }

        private void OnDrop_DropFilesOperation_OnFinished(LongOperation operation)
        {
            if (operation != null)
            {
                // The handler unsubscribes itself from the finished operation.
                operation.OnFinished -= OnDrop_DropFilesOperation_OnFinished;
            }

            bool bReorganize = false;
            List<ItemResults> results = new List<ItemResults>();

            DropFilesOperation dfo = operation as DropFilesOperation;
            if (dfo != null)
            {
                // The dropped event is raised only when the operation succeeded and at least one
                // item landed.
                bReorganize = dfo.Result && dfo.NumDroppedItems > 0;
                results.AddRange(dfo.ResultCodes);
                // Each error flag on the operation shows its own error dialog on the main window.
                if (dfo.HasDolbyError == true)
                {
                    MainWindow.Instance.ShowDolbyTrialErrorDecoder();
                }
                if (dfo.HasCodecError == true)
                {
                    MainWindow.Instance.ShowCodecError();
                }
                // The operation's data and references are cleared once its results have been
                // copied.
                dfo.ClearDataAndReferences(); // free all resources for security
            }

            if (m_bDroppedChainedItems == true)
            {
                ItemResults res = CleanUpItems();
                // The cleanup result is added only when it is not already in the list, so its
                // message is not shown twice.
                if (res != ItemResults.ir_ok && results.Contains(res) == false)
                {
                    results.Add(res);
                }
            }

            // Organizing happens before the messages, so the strip shows the final layout when
            // they appear.
            HandleOrganizeItems(true);

            foreach (ItemResults item in results)
            {
                if (item != ItemResults.ir_ok)
                {
                    TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, item);
                }
            }

            if (bReorganize == true && OnDragDropState != null)
            {
                OnDragDropState(this, new DragDropDroppedEventArgs(this.TrackIndex, false));
            }
        }

        private void EndDragMode(bool bNotifyEndDrag = true)
        {
            // Adorners and capture are removed first, then each drag and cut field is reset, so
            // the next press starts clean.
            DeinitializeAdorners(bNotifyEndDrag);

            if (this.IsMouseCaptured == true)
            {
                this.ReleaseMouseCapture();
            }

            m_bIsMouseDown = false;
            m_CurrentDragObject = null;

            m_bIsCutting = false;
            if (m_CuttingObject != null)
            {
                // The cutting item's resize is ended before the reference to it is cleared.
                m_CuttingObject.EndResizing();
            }
            m_CuttingObject = null;

            m_bIsInternalDragging = false;
            m_bIsExternalDragging = false;
            m_bIsExternalDraggingFromOtherTrackline = false;
        }

        private void CuttingStarted(Point MousePosOnPanel)
        {
            if (DraggingAllowed == false)
            {
                return;
            }

            // Cutting runs only when dragging is allowed.
            m_bIsCutting = true;
            if (m_CuttingObject != null)
            {
                double fItemStartXoffset = TimeToScreenPos(m_CuttingObject.Data.StartTime, false);
                // The right edge may grow at most to the item's suggested maximum duration.
                double fMaxEndXoffset = TimeToScreenPos(m_CuttingObject.Data.StartTime + m_CuttingObject.Data.GetSuggestedMaximumAllowedDuration(), false);

                // The item is raised above its neighbours so the resize visual is drawn on top.
                Panel.SetZIndex(m_CuttingObject, 10000);

                // The layout is updated so ActualHeight is current before the resize area is set
                // up.
                this.UpdateLayout();
                // The last argument says whether the start edge, not the end edge, is being
                // dragged.
                m_CuttingObject.StartResizing(
                    fItemStartXoffset, fMaxEndXoffset - fItemStartXoffset, 0.0, m_CuttingObject.ActualHeight,
                    m_CuttingObject.CutPosition == TimelineCutPositions.CutPosition_Start);

                m_CuttingObject.UpdateResizingPosition(MousePosOnPanel.X, GlobalDefines.storyboard_item_min_width);

                if (this.OnDragDropState != null)
                {
                    // The started event marks this as a cut (true) rather than a drag.
                    OnDragDropState(this, new DragDropStartedEventArgs(this.TrackIndex, true, false));
                }
            }
        }

        private bool StartExternalDragging(System.Windows.DragEventArgs e)
        {
            // When dragging is not allowed, the drag flags keep their previous values and the drag
            // is refused.
            if (DraggingAllowed == false)
            {
                return false;
            }
            m_bIsExternalDragging = false;
            m_bIsInternalDragging = false;

            // Drags carrying a transfer object are handed to InitializeDragAdorner, which decides
            // whether they are internal or external.
            TransferObject ddo = (TransferObject)e.Data.GetData(TransferObject.DraggingId);
            if (ddo != null)
            {
                Point p = e.GetPosition(this);
                return InitializeDragAdorner(p, ddo);
            }
            else if (e.Data is DataObject && ((DataObject)e.Data).ContainsFileDropList())
            {
                m_CurrentDragObject = null; // not dragging from within timeline

                // check if can be imported and added to timeline
                bool bCanBeAdded = false;
                // The file list is accepted when at least one file, converted to a URI, is
                // reported by the main window as a type it can handle.
                foreach (string fileName in ((DataObject)e.Data).GetFileDropList())
                {
                    Peru.Uri fileUriItem = Peru.Pathes.NativePathToUri(fileName);

                    if (MainWindow.Instance.GuessCanHandleFile(fileUriItem, Filetypes.DOLBY_VIDEO_CONTAINER, Filetypes.VIDEO_CONTAINER, Filetypes.FICTIVE_RENDER_QUEUE_ITEM))
                    {
                        bCanBeAdded = true;
                        break;
                    }
                }
                if (bCanBeAdded == false)
                {
                    return false;
                }

                if (OnDragDropState != null)
                {
                    OnDragDropState(this, new DragDropStartedEventArgs(this.TrackIndex, false, false));
                }

                // Accepted file drags get a generic adorner of default item size, since there is
                // no item to show, and the adorner takes mouse capture.
                m_bIsExternalDragging = true;
                if (m_dragAdorner == null)
                {
                    Point p2 = e.GetPosition(this);
                    AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(this);
                    m_dragAdorner = new DragAdorner(adornerLayer, GlobalDefines.timeline_default_item_height, GlobalDefines.storyboard_item_width, 0.5);

                    UpdateDragAdorner(p2);
                    Mouse.Capture(m_dragAdorner);
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the existing drag object, as on an internal drag started by a press, or builds one
        /// from the transfer object. A transfer source equal to this panel marks an internal drag,
        /// and a source that is another track sets the other-trackline flag. True is returned only
        /// when a new adorner was created here; errors are logged and give false.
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
                    {
                        return false;
                    }
                }

                if (ddo.TransferSource == this)
                {
                    m_bIsInternalDragging = true;
                }
                else
                {
                    m_bIsExternalDragging = true;
                    if (ddo.TransferSource != null && ddo.TransferSource is ITimelineDragDropTrack)
                    {
                        m_bIsExternalDraggingFromOtherTrackline = true;
                    }
                }

                if (OnDragDropState != null)
                {
                    OnDragDropState(this, new DragDropStartedEventArgs(this.TrackIndex, utils.IsReferenceItem(m_CurrentDragObject.Data), false));
                }

                if (m_dragAdorner == null)
                {
                    Point pt = ddo.AdornerOffset;

                    AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(this);
                    // The adorner is built around the drag object with the grab point stored in
                    // the transfer object.
                    m_dragAdorner = new DragAdorner(adornerLayer, m_CurrentDragObject, m_CurrentDragObject.Width, pt.X, pt.Y, 0.5, false);

                    UpdateDragAdorner(actualMousePos);
                    // The adorner takes mouse capture; DeinitializeAdorners releases it.
                    Mouse.Capture(m_dragAdorner);
                    return true;
                }
            }
            catch (Exception e)
            {
                log.Exception(e);
            }

            return false;
        }

        private void UpdateDragAdorner(Point currentPosition)
        {
            // updates adorner position
            if (m_dragAdorner != null)
            {
                // The panel's window offset is recomputed on every update, so layout moves during
                // the drag are picked up.
                UpdateAdornerOffset();
                m_dragAdorner.UpdatePosition(m_fAdornerOffset.X + currentPosition.X, m_fAdornerOffset.Y + currentPosition.Y);
            }
        }

        private void DeinitializeAdorners(bool bNotifyEndDrag)
        {
            // DragEnd is raised only when requested.
            if (bNotifyEndDrag == true && OnDragDropState != null)
            {
                OnDragDropState(this, new DragDropStateChangedEventArgs(this.TrackIndex, DragAndDropState.DragEnd));
            }

            // Mouse capture is released before the adorner is destroyed.
            Mouse.Capture(null);

            if (m_dragAdorner != null)
            {
                m_dragAdorner.Destroy();
                m_dragAdorner = null;
            }

            if (m_CurrentHoveredObject != null)
            {
                // The hovered item's drop marker is cleared so no insert indicator stays behind.
                m_CurrentHoveredObject.DropPosition = StoryboardBaseItem.ItemDropPositions.None;
            }
            m_CurrentHoveredObject = null;

            TimelineUtils.ResetDragScrollWaitCounter(ref m_nDragScrollWaitCounter);
        }

        #endregion

        #region private members - drag&drop, cutting and resizing

        /// <summary>
        /// Set only on a press that can start a drag or cut; EndDragMode clears it.
        /// </summary>
        private bool m_bIsMouseDown = false; // only when mouse is down and dragging or resizing is possible
        private StoryboardBaseItem m_CurrentDragObject = null;
        /// <summary>
        /// The main item currently showing a drop marker during drag-over.
        /// </summary>
        private StoryboardBaseItem m_CurrentHoveredObject = null;
        private Point m_ptEventStartPosition = new Point();
        /// <summary>
        /// Items under the pointer from the last preview mouse move; index 0 is treated as the
        /// primary item everywhere.
        /// </summary>
        private List<ITimelineItem> m_ItemsAtMousePos = null;

        private bool m_bIsInternalDragging = false;
        private bool m_bIsExternalDragging = false;
        /// <summary>
        /// Set for drags whose source is another track; such drops move items and delete them from
        /// that track.
        /// </summary>
        private bool m_bIsExternalDraggingFromOtherTrackline = false;

        /// <summary>
        /// True after the drag threshold was passed on a cut edge, until EndDragMode.
        /// </summary>
        private bool m_bIsCutting = false;
        private StoryboardBaseItem m_CuttingObject = null;
        /// <summary>
        /// The action control under the pointer from the last move. While set, cursor dragging is
        /// refused and clicks run its command.
        /// </summary>
        private ItemActionControl m_ActualItemCommandAction = null;
        private MovieStudio.StoryboardPanel.StoryboardPanel m_BasePanel = null;

        private DragAdorner m_dragAdorner = null;
        /// <summary>
        /// Throttle counter for auto-scroll during drag-over, reset when the adorners are removed.
        /// </summary>
        private int m_nDragScrollWaitCounter = 0;
        /// <summary>
        /// This panel's origin in main-window coordinates, refreshed by UpdateAdornerOffset.
        /// </summary>
        Point m_fAdornerOffset = new Point();

        #endregion

        #region Snap To Item Functions

        // snap to cursor position
        // bIsRelativeReferencePosition: relative is used whenever a m_dragAdorner is initialized and differs to this editor
        private bool CheckSnapToCursorPosition(double fReferencePos, bool bIsRelativeReferencePosition, out double fSnapOffset)
        {
            // Relative positions get the scroll offset added before comparing with the cursor. For
            // example, a relative 100 at scroll 300 becomes 400, and a cursor at 405 gives a snap
            // offset of +5.
            double fSnapCursorPos = 0.0;
            double fReferencePosAbsolute = fReferencePos;
            if (bIsRelativeReferencePosition == true)
            {
                fReferencePosAbsolute += innerScrollViewer.HorizontalOffset;
            }

            if (BasePanel != null && BasePanel.IsMouseNearCursorPos(fReferencePosAbsolute, ref fSnapCursorPos) == true)
            {
                fSnapOffset = fSnapCursorPos - fReferencePosAbsolute;
                return true;
            }
            fSnapOffset = 0.0;
            return false;
        }

        /// <summary>
        /// Tries the start and then the end of reference items near the point, and then chained
        /// items in the main lane. The first edge within SNAP_DELTA wins, and its signed distance
        /// is the offset. With no match the offset is 0.
        /// </summary>
        public bool SnapOffsetForReferencePointFound(double fReferencePos, out double fSnapOffset)
        {
            fSnapOffset = 0.0;

            // snapping to other ref item positions
            List<ITimelineItem> itemsInRange = InnerReferenceItemsPanel.GetItemsAtXRange(fReferencePos, GlobalDefines.SNAP_DELTA, TimelineFilterValues.FilterReferenceItemData);

            bool bSnapped = false;
            double fActPos = 0.0;
            foreach (TimelineBaseItem item in itemsInRange)
            {
                // snap to the start
                fActPos = TimeToScreenPos(item.Data.StartTime, true);
                fSnapOffset = fActPos - fReferencePos;
                if (Math.Abs(fSnapOffset) < GlobalDefines.SNAP_DELTA)
                {
                    bSnapped = true;
                    break;
                }
                
                // snap to the end
                fActPos = TimeToScreenPos(item.Data.EndTime, true);
                fSnapOffset = fActPos - fReferencePos;
                if (Math.Abs(fSnapOffset) < GlobalDefines.SNAP_DELTA)
                {
                    bSnapped = true;
                    break;
                }
            }

            if (bSnapped == true)
            {
                // A reference-item match returns early, so reference items take priority over
                // chained items.
                return true;
            }

            // snapping to chained item positions
            List<StoryboardListItem> chainedItemsInRange = dragDropList.GetItemsAtXRange(fReferencePos, GlobalDefines.SNAP_DELTA, TimelineFilterValues.FilterChainedItemData);

            foreach (StoryboardListItem item in chainedItemsInRange)
            {
                // snap to the start
                fActPos = dragDropList.GetItemScreenStartPos(item, true);
                fSnapOffset = fActPos - fReferencePos;
                if (Math.Abs(fSnapOffset) < GlobalDefines.SNAP_DELTA)
                {
                    bSnapped = true;
                    break;
                }

                // snap to the end
                fActPos = fActPos + item.ActualWidth;
                fSnapOffset = fActPos - fReferencePos;
                if (Math.Abs(fSnapOffset) < GlobalDefines.SNAP_DELTA)
                {
                    bSnapped = true;
                    break;
                }
            }

            if (bSnapped == false)
            {
                fSnapOffset = 0.0;
            }

            return bSnapped;
        }

        // in cursor or items range
        private double GetReferenceOffset(Point p, double fInitialXOffset, double fDragItemWidth)
        {
            // The dragged item's left edge is checked first, against the cursor and then item
            // edges, and only after that its right edge. For example, a pointer at 250 with a grab
            // offset of 30 and a width of 80 tests 220 and then 300.
            double fReferencePos = p.X - fInitialXOffset;
            double fSnapOffset = 0.0;

            if (CheckSnapToCursorPosition(fReferencePos, true, out fSnapOffset) == true)
            {
                return fSnapOffset;
            }

            if (SnapOffsetForReferencePointFound(fReferencePos, out fSnapOffset) == true)
            {
                return fSnapOffset;
            }

            // Without a known width, only the left edge can snap.
            if (fDragItemWidth <= 0)
            {
                return 0.0;
            }
            fReferencePos += fDragItemWidth;

            if (CheckSnapToCursorPosition(fReferencePos, true, out fSnapOffset) == true)
            {
                return fSnapOffset;
            }

            if (SnapOffsetForReferencePointFound(fReferencePos, out fSnapOffset) == true)
            {
                return fSnapOffset;
            }

            return 0.0;
        }
        #endregion

        #region Mouse Position Queries - order independant

        // returns all items at position including all storyboard items
        private List<ITimelineItem> GetItemsAtPoint(Point pt, MouseEventPosition ptRelToElement, TimelineFilterValues nFilter)
        {
            // Over the ruler, items from both lanes at that X are gathered, ignoring Y, with
            // reference items first. Outside positions give an empty list.
            List<ITimelineItem> itemsAtPos = new List<ITimelineItem>();
            if (ptRelToElement == MouseEventPosition.MouseEventPosition_OverReferencePanel)
            {
                itemsAtPos.AddRange(InnerReferenceItemsPanel.GetItemsAtPoint(pt, nFilter));
            }
            else if (ptRelToElement == MouseEventPosition.MouseEventPosition_OverMainPanel)
            {
                itemsAtPos.AddRange(dragDropList.GetItemsAtPoint(pt, nFilter));
            }
            else if (ptRelToElement == MouseEventPosition.MouseEventPosition_OverTimePanel)
            {
                itemsAtPos.AddRange(InnerReferenceItemsPanel.GetItemsAtXPos(pt.X, false, TimelineFilterValues.FilterBaseItem));
                itemsAtPos.AddRange(dragDropList.GetItemsAtXPos(pt.X, false, TimelineFilterValues.FilterBaseItem));
            }
            return itemsAtPos;
        }
        #endregion

        #region actions on lists

        private void CheckForActualItemAction(System.Windows.Input.MouseEventArgs e)
        {
            if (m_ItemsAtMousePos.Count > 0)
            {
                // Only the first item under the pointer is asked for an action control.
                m_ActualItemCommandAction = m_ItemsAtMousePos[0].GetActualItemActionControl(e);
                return;
            }
            m_ActualItemCommandAction = null;
        }

        private void UpdateSelections(List<ITimelineItem> ItemsAtMousePos, bool bCtrl, bool bShift, bool bMouseDown, bool bNotifyListeners = true)
        {
            // Both lanes get the same hit list; each one applies the selection to its own items.
            dragDropList.UpdateSelections(ItemsAtMousePos, bCtrl, bShift, bMouseDown, bNotifyListeners);
            InnerReferenceItemsPanel.UpdateSelections(ItemsAtMousePos, bCtrl, bShift, bMouseDown, bNotifyListeners);
        }

        // sets whether items can be selected by dragging
        private void SetDragSelectionPossible(bool bIsDragSelectionPossible)
        {
            // Applied to both lanes, so neither starts a rubber-band selection during a drag or
            // cut.
            dragDropList.SetDragSelectionPossible(bIsDragSelectionPossible);
            InnerReferenceItemsPanel.SetDragSelectionPossible(bIsDragSelectionPossible);
        }

        public List<ITimelineItem> GetSelectedItems(bool bCloneItems)
        {
            // Main-lane items come first, followed by reference items.
            List<ITimelineItem> items = dragDropList.GetSelectedItems(bCloneItems);
            items.AddRange(InnerReferenceItemsPanel.GetSelectedItems(bCloneItems));

            return items;
        }

        public double ScreenToTime(double fScreenXPos, bool bIsRelScreenXPos)
        {
            // Time conversion is taken from the main lane, so the ruler, the reference lane and
            // drops share its scale.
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

        public int GetItemCount()
        {
            // Counts both lanes together.
            return m_items.Count + InnerReferenceItemsPanel.GetItemCount();
        }

        public List<ItemData> GetAllItems()
        {
            // Main-lane data comes first, followed by reference data; HandleOrganizeItems passes
            // this list to the organizer.
            List<ItemData> items = TimelineUtils.CreateItemDataListFromTimeLineItems(m_items);
            items.AddRange(InnerReferenceItemsPanel.GetAllItems());

            return items;
        }

        public double GetTotalDuration()
        {
            return m_fTotalDuration;
        }

        #endregion

        #region public members and helper functions

        public void SetDraggingAllowed(bool bAllowed)
        {
            this.DraggingAllowed = bAllowed;
        }

        public void UpdateItemData(ItemData item)
        {
            // Reference data is updated by the reference lane.
            if (utils.IsReferenceItem(item))
            {
                InnerReferenceItemsPanel.UpdateItemData(item);
                return;
            }

            int nOrgIndexToDelete = TimelineUtils.FindItemIndexByUniqueId(item.UniqueId, m_items);
            if (nOrgIndexToDelete < 0)
            {
                return;
            }

            // A chained item is rebuilt from the new data but keeps its old start time and list
            // slot, then the strip is organized; an unknown id is ignored.
            StoryboardBaseItem newItemWithOrgStartPos = TimelineUtils.ConvertTimelineItemToType<StoryboardBaseItem>(item, true);
            newItemWithOrgStartPos.Data.StartTime = m_items[nOrgIndexToDelete].Data.StartTime;
            newItemWithOrgStartPos.Data.SortIndex = newItemWithOrgStartPos.Data.SortIndex;
            
            m_items.RemoveAt(nOrgIndexToDelete);
            m_items.Insert(nOrgIndexToDelete, newItemWithOrgStartPos);

            HandleOrganizeItems(true);
        }


        public object GetDataContextFromItemData(ItemData data)
        {
            StoryboardBaseItem item = null;
            if (utils.IsReferenceItem(data))
            {
                // Both lanes are searched by unique id; null is returned when the item is not
                // found in the lane for its kind.
                item = InnerReferenceItemsPanel.FindItemByUniqueId(data.UniqueId);
            }
            else
            {
                int nOrgIndexToDelete = TimelineUtils.FindItemIndexByUniqueId(data.UniqueId, m_items);
                if (nOrgIndexToDelete >= 0)
                {
                    item = m_items[nOrgIndexToDelete];
                }
            }

            if (item == null)
            {
                return null;
            }

            return item.DisplayElement.DataContext;
        }

        public List<ItemData> GetItemsAtTimestamp(double fTimestamp)
        {
            List<ItemData> items = dragDropList.GetItemsAtTimestamp(fTimestamp);
            items.AddRange(InnerReferenceItemsPanel.GetItemsAtTimestamp(fTimestamp));

            return items;
        }

        public List<ItemData> GetSelectedItemsOfSameType(ItemData ItemType)
        {
            List<ItemData> selectedItems = new List<ItemData>();

            List<ITimelineItem> items = null;
            // Without a type, both lanes are searched and every selected item is returned; with a
            // type, only the lane for that kind is searched, filtered by matching selection type.
            if (ItemType == null)
            {
                items = GetSelectedItems(false);
            }
            else if( utils.IsReferenceItem(ItemType) == true)
            {
                items = InnerReferenceItemsPanel.GetSelectedItems(false);
            }
            else
            {
                items = dragDropList.GetSelectedItems(false);
            }

            if (items == null)
            {
                return selectedItems;
            }

            foreach (ITimelineItem item in items)
            {
                // The Selected flag is checked again for each returned item.
                if (item.Selected == true)
                {
                    if (ItemType == null || TimelineUtils.IsSameSelectionType(ItemType, item.Data))
                    {
                        selectedItems.Add(item.Data);
                    }
                }
            }

            return selectedItems;
        }

        public void UpdateItemsOnCursorPositionChanged(double fCursorTimePosition)
        {
            // Both lanes' action controls are updated for the new cursor time.
            InnerReferenceItemsPanel.UpdateItemsOnCursorPositionChanged(fCursorTimePosition);
            
            foreach (StoryboardBaseItem item in m_items)
            {
               item.UpdateActionControlsOnCursorPositionChanged(fCursorTimePosition);
            }
        }

        public bool PositionCursorDraggingAllowed()
        {
            // The cursor may be dragged only when dragging is allowed and no action control is
            // under the pointer.
            if (this.DraggingAllowed == true && m_ActualItemCommandAction == null)
            {
                return true;
            }
            return false;
        }

        public bool HasItems
        {
            get
            {
                // True when either lane has items.
                if (dragDropList.HasItems == true)
                {
                    return true;
                }
                if (InnerReferenceItemsPanel.HasItems == true)
                {
                    return true;
                }
                return false;
            }
        }

        public ITimelineItem GetTopMostItemAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter)
        {
            // The reference lane is asked first; the main lane answers only when it has nothing at
            // that X.
            ITimelineItem item = InnerReferenceItemsPanel.GetTopMostItemAtXPos(fScreenXPos, bIsAbsoluteScreenPosGiven, nFilter);
            if (item != null)
            {
                return item;
            }

            return dragDropList.GetTopMostItemAtXPos(fScreenXPos, bIsAbsoluteScreenPosGiven, nFilter);
        }

        public ITimelineItem GetTopMostItemAtPoint(Point pt, MouseEventPosition ptRelToElement, TimelineFilterValues nFilter)
        {
            // The point must already be relative to the element named by ptRelToElement; Outside
            // gives null.
            ITimelineItem item = null;
            if (ptRelToElement == MouseEventPosition.MouseEventPosition_OverReferencePanel)
            {
                item = InnerReferenceItemsPanel.GetTopMostItemAtPoint(pt, nFilter);
            }
            else if (ptRelToElement == MouseEventPosition.MouseEventPosition_OverMainPanel)
            {
                item = dragDropList.GetTopMostItemAtPoint(pt, nFilter);
            }
            else if (ptRelToElement == MouseEventPosition.MouseEventPosition_OverTimePanel)
            {
                item = GetTopMostItemAtXPos(pt.X, false, nFilter);
            }

            return item;
        }

        public ITimelineItem GetTopMostItemAtPoint(Point pt, TimelineFilterValues nFilter)
        {
            Point pt2 = new Point();
            // The panel point is translated into the matching child's coordinates first.
            MouseEventPosition eventType = GetEventPositionForPoint(pt, ref pt2);
            
            return GetTopMostItemAtPoint(pt2, eventType, nFilter);
        }

        public void ForceSingleItemSelection(ITimelineItem itemToSelect, bool bNeedSingleItemOnly, bool bNotifyListeners = true)
        {
            // Reference items are selected in the reference lane; anything else, null included,
            // goes to the main lane.
            if (itemToSelect != null && utils.IsReferenceItem(itemToSelect.Data) == true)
            {
                InnerReferenceItemsPanel.ForceSingleItemSelection(itemToSelect, bNeedSingleItemOnly, bNotifyListeners);
                return;
            }

            // default
            dragDropList.ForceSingleItemSelection(itemToSelect, bNeedSingleItemOnly,bNotifyListeners);
        }

        // this function returns a timestamp of the timeline at a skipto position based on the current cursor position
        // returns negative value if skip function has no valid reference
        public double GetTimestampForSkipPosition(SkipPositions skipPos, double fCursorPosition, double fDefaultTimeStamp = -1)
        {
            // Skip-to-end uses the duration from the last organize; every other skip is searched
            // among the main-lane items.
            if (skipPos == SkipPositions.Skip2End)
            {
                return GetTotalDuration();
            }

            return TimelineUtils.FindTimestampForSkipPosition(skipPos, fCursorPosition, fDefaultTimeStamp, m_items);
        }

        #endregion
    }
}
