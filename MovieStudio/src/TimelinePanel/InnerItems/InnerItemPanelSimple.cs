/*
 * Lays out one timeline track in WPF, placing each TimelineBaseItem at StartTime times the current
 * scale with a width of Duration times scale, never narrower than
 * GlobalDefines.MinItemScreenWidth. InsertItem and DeleteItems change the child list under the
 * theme rules checked by TimelineUtils, and either can end in HandleOrganizeItems, which hands the
 * item data to OverlayItemOrganizer and applies its result: created items, deletions, moves,
 * overlay offsets, resizes and z-order. Inserted items are recorded in m_aInsertedItemsInfo until
 * that organize pass consumes and clears them. setScale feeds the measure and arrange passes, and
 * two hit-test callbacks gather matching items into a shared dictionary.
 */
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Classes;
using MovieStudio.Interfaces;
using MovieStudio.Interop.ItemData;
using static MovieStudio.Interop.ThemeXml.ThemeItem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MovieStudio.TimelinePanel.InnerItems
{
    public class InnerItemPanelSimple : Panel
    {
        //---------------------------------------------------------------------------------
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Converts a duration to a screen width for items the organizer reports as resized.
        /// </summary>
        protected ITimeConverter m_TimeConverter;
        /// <summary>
        /// Screen units per unit of item time; starts at 1 and is changed by setScale. Every width
        /// and x position in the layout is multiplied by it.
        /// </summary>
        protected double m_fScale;
        /// <summary>
        /// Hit-test results keyed by UniqueId, filled by the two collect callbacks; nothing in this
        /// class empties it, and an id already present is skipped rather than added again.
        /// </summary>
        private Dictionary<long, TimelineBaseItem> TemporarilyItemsList = new Dictionary<long, TimelineBaseItem>();
        /// <summary>
        /// Items inserted since the last HandleOrganizeItems, keyed by UniqueId; the organizer
        /// reads them and the dictionary is cleared right after, and inserting the same id twice
        /// overwrites the older entry.
        /// </summary>
        protected Dictionary<long, InsertedItemInfo> m_aInsertedItemsInfo = new Dictionary<long, InsertedItemInfo>();

        /// <summary>
        /// Total duration from the last organize result that was not null; 0 before any.
        /// </summary>
        private double m_fTotalDuration;
        /// <summary>
        /// Filter mask read by the hit-test callbacks, which take no filter argument of their own.
        /// </summary>
        private TimelineFilterValues m_nTempFilter;
        protected const int SEARCH_DELTA = 3; // 3ms
        /// <summary>
        /// Written into SortIndex of every item this panel inserts or creates; the constructor sets
        /// it to 0.
        /// </summary>
        private int m_nTrackIndex; // zindex offset to know which track...

        //---------------------------------------------------------------------------------
        public InnerItemPanelSimple(ITimeConverter timeConverter)
        {
            m_TimeConverter = timeConverter;

            m_fScale = 1;
            m_nTrackIndex = 0;
            Children.Clear();
            m_aInsertedItemsInfo.Clear();
        }
        //---------------------------------------------------------------------------------
        public int GetItemCount()
        {
            return Children.Count;
        }
        //---------------------------------------------------------------------------------
        protected bool DeleteItemAndReferences(ItemData item)
        {
            bool bItemRemoved = false;

            long nItemUniqueIdToRemove = 0;
            int nIndex = FindChildIndexByUniqueId(item.UniqueId, true, 0);
            if (nIndex >= 0)
            {
                nItemUniqueIdToRemove = item.UniqueId;
                InternalChildren.RemoveAt(nIndex);
            }

            // Remove registered items which may have references to the previous deleted item:
            if (nItemUniqueIdToRemove != 0)
            {
                // Walks backwards so RemoveAt does not shift children that are still to be
                // checked.
                for (int i = InternalChildren.Count - 1; i >= 0; i--)
                {
                    ItemData childItem = ((TimelineBaseItem)InternalChildren[i]).Data;
                    if (utils.IsReferenceItem(childItem) && (childItem as IReferenceItemData).ReferenceId == nItemUniqueIdToRemove)
                    {
                        bItemRemoved = true;
                        InternalChildren.RemoveAt(i);
                    }
                }
            }

            return bItemRemoved;
        }
        //---------------------------------------------------------------------------------
        public void DeleteItems(List<ItemData> ItemsToDelete, bool bReorganizeItems)
        {
            // ORs together whether extra items went with each deletion, so at most one
            // ir_additional_items_deleted message goes to MainWindow.Instance per call. With
            // bReorganizeItems set, each single deletion runs its own organize pass.
            bool bReferenceItemsDeleted = false;
            foreach (ItemData TrackItem in ItemsToDelete)
            {
                bReferenceItemsDeleted |= DeleteItemInternal(TrackItem, bReorganizeItems);
            }
            if (bReferenceItemsDeleted)
                TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_additional_items_deleted);
        }
        //---------------------------------------------------------------------------------
        private bool DeleteItemInternal(ItemData item, bool bReorganizeItems)
        {
            // After the item and its references are gone, the loop below looks for children that
            // TimelineUtils now rejects under theme rules.
            bool bReferenceItemsDeleted = DeleteItemAndReferences(item);

            // Remove items which may violate theme rules:
            bool bDeletedInvalidThemeItem = true;
            // Each pass scans from the end, deletes the first rejected child with its references
            // and starts over, because one removal can make another child invalid; it stops on a
            // pass that finds nothing or when the track is empty. Any such removal makes the
            // result true.
            while (bDeletedInvalidThemeItem && InternalChildren.Count > 0)
            {
                bDeletedInvalidThemeItem = false;
                for (int i = InternalChildren.Count - 1; i >= 0; i--)
                {
                    if (!TimelineUtils.IsActualItemAllowedDetail(i, InternalChildren))
                    {
                        bDeletedInvalidThemeItem = true;
                        bReferenceItemsDeleted = true;
                        DeleteItemAndReferences(((TimelineBaseItem)Children[i]).Data);
                        break;
                    }
                }
            }

            if (bReorganizeItems)
                HandleOrganizeItems(true);

            return bReferenceItemsDeleted;
        }
        //---------------------------------------------------------------------------------
        public virtual ItemResults InsertItem(TimelineBaseItem item, int nIndex, GapCreationMode nGapMode, bool bReorganizeItems, bool bJustAddedFromExtern)
        {
            // On refusal the panel is left unchanged; on success the check may also return
            // existing items that the new one replaces.
            List<ItemData> itemsForDeletion = null;
            if (!TimelineUtils.IsNewItemAllowedDetail(item, InternalChildren, nIndex, true, out itemsForDeletion))
                return ItemResults.ir_not_allowed;

            item.SortIndex = m_nTrackIndex;
            // nIndex is clamped: with 3 children, 5 appends at index 3 and -1 inserts at 0.
            if (Children.Count <= nIndex)
                Children.Add(item);
            else if (nIndex < 0)
                Children.Insert(0, item);
            else
                Children.Insert(nIndex, item);

            // Register this item as newly inserted:
            m_aInsertedItemsInfo[item.UniqueId] = new InsertedItemInfo(item.UniqueId, nGapMode, bJustAddedFromExtern);

            // Replaced items are removed without an organize pass of their own, so the single pass
            // below sees both the insert and the removals; the insert record stays until the next
            // HandleOrganizeItems.
            if (itemsForDeletion != null)
                DeleteItems(itemsForDeletion, false);

            if (bReorganizeItems)
                HandleOrganizeItems(true);

            // ir_replaced only when the check returned a non-empty deletion list.
            if (itemsForDeletion != null && itemsForDeletion.Count > 0)
                return ItemResults.ir_replaced;

            return ItemResults.ir_ok;
        }
        //---------------------------------------------------------------------------------
        public virtual void RemoveAllItems(bool bNotifyListeners = true)
        {
            // Organizing an empty list also clears pending insert records and, on a non-null
            // result, refreshes the total duration.
            Children.Clear();
            HandleOrganizeItems(bNotifyListeners);
        }
        //---------------------------------------------------------------------------------
        public void setScale(double fValue)
        {
            // Example: an item of duration 2 at scale 50 gets width 100; at scale 0.1 its 0.2
            // falls back to MinItemScreenWidth.
            m_fScale = fValue;
            foreach (TimelineBaseItem child in InternalChildren)
            {
                child.Width = Math.Max(GlobalDefines.MinItemScreenWidth, child.Data.Duration * m_fScale);

                // Inform child element about scaling of panel, so that it can arrange overlay accordingly:
                child.SetOverlayOffsetScale(m_fScale);
            }

            InvalidateMeasure(); // will invoke MeasureOverride
            InvalidateArrange(); // will invoke arrangeOverride
        }
        //---------------------------------------------------------------------------------
        protected override Size MeasureOverride(Size availableSize)
        {
            // Desired width is the furthest right edge over all children using the clamped width,
            // e.g. start 4, duration 2, scale 10 gives 40 + 20 = 60; desired height is the tallest
            // single child.
            double fMaxHeight = 0;
            double fMaxWidth = 0;
            foreach (TimelineBaseItem child in InternalChildren)
            {
                // first measure childs:
                double fNewWidth = Math.Max(GlobalDefines.MinItemScreenWidth, child.Data.Duration * m_fScale);
                // Each child is offered its scaled width and the full available height.
                child.Measure(new Size(fNewWidth, availableSize.Height));
                // measure over all items is the height:
                fMaxHeight = Math.Max(fMaxHeight, child.DesiredSize.Height);
                // calculate the maximum width to get the stack width:
                fMaxWidth = Math.Max((fNewWidth + child.Data.StartTime * m_fScale), fMaxWidth);
            }

             return new Size(fMaxWidth, fMaxHeight);
        }
        //---------------------------------------------------------------------------------
        protected override Size ArrangeOverride(Size finalSize)
        {
            // Rectangles of reference items already placed in this pass, in time units
            // horizontally and screen units vertically.
            List<Rect> allArrangedRegions = new List<Rect>();

            // Arrange items:
            foreach (TimelineBaseItem child in InternalChildren)
            {
                // We must arrange all items manual, because WPF doesn't allow to arrange single items at own will.
                ItemData childItem = child.Data;
      
                // Built in unscaled time for x and width; scaling happens only in the Arrange
                // call, so the overlap tests below compare time spans, not the widened minimum
                // screen width.
                Rect childRect = new Rect(childItem.StartTime, GlobalDefines.timeline_item_y_offset, childItem.Duration, child.DesiredSize.Height);
                // Non-reference items sit on the fixed offset row and are not recorded, so
                // reference items are moved away only from each other.
                if (!utils.IsReferenceItem(childItem))
                    child.Arrange(new Rect(new Point(childRect.Left * m_fScale, childRect.Top), new Size(Math.Max(GlobalDefines.MinItemScreenWidth, childRect.Width * m_fScale), childRect.Height)));
                else
                {
                    // For future reference items try to find a layout position which is optimal, so they won't overlay other items.
                    bool bRectangleAdjusted = true;
                    // Repeats until a full scan finds no overlap: each hit pushes the rectangle
                    // down by the height of the one it hit and restarts the scan. Two reference
                    // items covering the same time span with height 20 end 0 and 20 below the row;
                    // a third ends at 40.
                    while (bRectangleAdjusted)
                    {
                        bRectangleAdjusted = false;
                        foreach (Rect arrangedRect in allArrangedRegions)
                        {
                            Rect intersetRect = Rect.Intersect(childRect, arrangedRect);
                            // The tolerance means rectangles that merely touch at an edge do not
                            // count as overlapping.
                            if (intersetRect.Width > 1e-05 && intersetRect.Height > 1e-05)
                            {
                                bRectangleAdjusted = true;
                                // Move this item down to prevent overlapping other items:
                                childRect.Offset(0, arrangedRect.Height);
                                break;
                            }
                        }
                    }

                    allArrangedRegions.Add(childRect);
                    child.Arrange(new Rect(new Point(childRect.Left * m_fScale, childRect.Top), new Size(Math.Max(GlobalDefines.MinItemScreenWidth, childRect.Width * m_fScale), childRect.Height)));
                }
            }

            return finalSize;
        }
        //---------------------------------------------------------------------------------
        private double checkGetMaxDuration(Object sender, double fNewDuration)
        {
            // Callback for OverlayItemOrganizer that accepts every proposed duration unchanged.
            return fNewDuration;
        }
        //---------------------------------------------------------------------------------
        public void HandleOrganizeItems(bool bNotifyHandlers)
        {
            // The organizer gets an ItemData list built from Children plus the pending insert
            // records; records are cleared and an arrange is scheduled even when the result is
            // null.
            ItemOrganizerResult result = OverlayItemOrganizer.Organize(TimelineUtils.CreateItemDataListFromTimeLineItems(Children), m_aInsertedItemsInfo, checkGetMaxDuration, true);
            // Clear information about items which were inserted by user:
            m_aInsertedItemsInfo.Clear();

            // Schedule for re-arrange:
            InvalidateArrange();

            // On a null result the total duration keeps its previous value and no items change.
            if (result == null)
                return;

            m_fTotalDuration = result.TotalDuration;

            List<ItemData> itemsToInsert = result.ItemsToInsert;
            if (itemsToInsert != null && itemsToInsert.Count > 0)
            {
                // Create new track items which are required and insert them:
                foreach (ItemData itemToInsert in itemsToInsert)
                {
                    // Created items get this track's SortIndex; those with the
                    // FilterReferenceItemData flag are appended, others go to the best fitting
                    // index for their start time, or to the end when none is found.
                    TimelineBaseItem createdTrackItem = TimelineItemFactory.CreateItemFromItemData(itemToInsert, false);
                    createdTrackItem.SortIndex = m_nTrackIndex;
                    // Reference items are appended. All other items go to the index that fits
                    // their start time.
                    if ((createdTrackItem.FilterValue & TimelineFilterValues.FilterReferenceItemData) > 0)
                        Children.Add(createdTrackItem);
                    else
                    {
                        int nInsertIndex = FindBestFittingIndexToAddItemAtTimestamp(createdTrackItem).bestFitIndex;
                        if (nInsertIndex < 0)
                            nInsertIndex = GetItemCount();
                        Children.Insert(nInsertIndex, createdTrackItem);
                    }
                }
                itemsToInsert.Clear();
            }

            List<ItemData> itemsToRemove = result.ItemsToDelete;
            if (itemsToRemove != null && itemsToRemove.Count > 0)
            {
                // Deleted without reorganizing, which would call back into this method;
                // DeleteItems may still post the additional-items message.
                DeleteItems(itemsToRemove, false);
                itemsToRemove.Clear();
            }

            for (int i = 0; i < Children.Count; i++)
            {
                TimelineBaseItem childItem = (TimelineBaseItem)Children[i];
                long nUniqueIndex = childItem.UniqueId;

                // Update starttime and overlay information:
                if (result.ItemsOldPositions.ContainsKey(nUniqueIndex))
                    childItem.move((result.ItemsOldPositions[nUniqueIndex] * m_fScale) - (childItem.Data.StartTime * m_fScale), 0);

                // Items with no entry get their overlay offset reset to 0.
                if (result.ItemsOverlayOffsets.ContainsKey(nUniqueIndex))
                    childItem.SetOverlayOffset(result.ItemsOverlayOffsets[nUniqueIndex]);
                else
                    childItem.SetOverlayOffset(0);
                // Update new scaling factor for this item
                childItem.SetOverlayOffsetScale(m_fScale);

                // Only items reported as resized get a new width from the time converter; the
                // others keep theirs until setScale.
                if (result.ResizedItems.Contains(nUniqueIndex))
                    childItem.Width = m_TimeConverter.TimeToScreenPos(childItem.Data.Duration, m_fScale, true);

                Panel.SetZIndex(Children[i], childItem.zOrder);
            }
        }
        //---------------------------------------------------------------------------------
        protected TimelineBaseItem GetTimeLineItemFromVisualItem(DependencyObject o, TimelineFilterValues nFilter)
        {
            // Walks up from the hit visual to the TimelineBaseItem inside this panel; null if
            // there is none or if its FilterValue shares no bit with nFilter.
            TimelineBaseItem timeLineItem = utils.FindParentItem<TimelineBaseItem>(o, this);
            if (timeLineItem != null && (timeLineItem.FilterValue & nFilter) == 0)
                return null;

            return timeLineItem;
        }
        //---------------------------------------------------------------------------------
        private HitTestResultBehavior CollectSingleItemCallback(HitTestResult result)
        {
            // Stops the hit test at the first matching item not yet collected; hits on items
            // already in TemporarilyItemsList, or on non-matching visuals, let the search go on.
            // m_nTempFilter has to be set before the hit test starts.
            TimelineBaseItem timeLineItem = GetTimeLineItemFromVisualItem(result.VisualHit, m_nTempFilter);
            if (timeLineItem != null && (timeLineItem.FilterValue & m_nTempFilter) > 0 && !TemporarilyItemsList.ContainsKey(timeLineItem.UniqueId))
            {
                TemporarilyItemsList.Add(timeLineItem.UniqueId, timeLineItem);
                return HitTestResultBehavior.Stop; // we abort the search - the first hit is good enough...
            }

            return HitTestResultBehavior.Continue;
        }
        //---------------------------------------------------------------------------------
        private HitTestResultBehavior CollectItemsCallback(HitTestResult result)
        {
            // Unlike the single variant it never stops, so every matching item under the hit area
            // is collected once.
            TimelineBaseItem timeLineItem = GetTimeLineItemFromVisualItem(result.VisualHit, m_nTempFilter);
            if (timeLineItem != null && (timeLineItem.FilterValue & m_nTempFilter) > 0 && !TemporarilyItemsList.ContainsKey(timeLineItem.UniqueId))
                TemporarilyItemsList.Add(timeLineItem.UniqueId, timeLineItem);

            // continue search!
            return HitTestResultBehavior.Continue;
        }
        //---------------------------------------------------------------------------------
        protected int FindChildIndexByUniqueId(long nUniqueId, bool bUseInternalChildrenCollection, int nStartIndex)
        {
            // nStartIndex is passed on to TimelineUtils, which searches the chosen collection.
            UIElementCollection children = bUseInternalChildrenCollection ? InternalChildren : Children;
            return TimelineUtils.FindItemIndexByUniqueId(nUniqueId,children, nStartIndex);
        }
        //---------------------------------------------------------------------------------
        public List<ItemData> GetAllItems()
        {
            return TimelineUtils.CreateItemDataListFromTimeLineItems(Children);
        }
        //---------------------------------------------------------------------------------
        public double GetTotalDuration()
        {
            // Value from the last non-null organize result, 0 before the first.
            return m_fTotalDuration;
        }
        //---------------------------------------------------------------------------------
        protected utils.fittingResult FindBestFittingIndexToAddItemAtTimestamp(TimelineBaseItem itemToAdd)
        {
            // Passes the item's own id and start time with ThemePositionEnum.tp_none;
            // HandleOrganizeItems uses only bestFitIndex and appends when it is negative.
            return utils.FindBestFittingIndexToAddItemAtTimestamp(TimelineUtils.CreateItemDataListFromTimeLineItems(InternalChildren), itemToAdd.Data.UniqueId, itemToAdd.Data.StartTime, ThemePositionEnum.tp_none);
        }
        //---------------------------------------------------------------------------------
    }
}
