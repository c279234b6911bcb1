/*
 * Shows storyboard items in one horizontal row and answers position, time and selection queries
 * about them. Hit-test queries share TemporarilyItemsList and m_nTempFilter: each one clears the
 * dictionary, sets the filter, runs VisualTreeHelper.HitTest with a callback that fills the
 * dictionary, then copies the result and clears it again. ScreenToTime and TimeToScreenPos find
 * the nearest video, picture or theme-background item at or before a point, interpolate inside it,
 * and extrapolate past it at the default pixels per second. UpdateSelections keeps
 * m_FirstSelectedItem as the anchor for shift and ctrl clicks. A plain mouse-down on an already
 * selected item only sets m_bDragSelection, and HandleOnPreviewMouseLeftButtonUp applies the
 * selection later if no drag happened.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Classes;
using MovieStudio.Interfaces;
using MovieStudio.Interop.ItemData;
using MovieStudio.TimelinePanel;
using MovieStudio.TimelinePanel.Events;
using Peru;

namespace MovieStudio.StoryboardPanel.InnerItems {
    [StyleTypedPropertyAttribute(Property = "ItemContainerStyle", StyleTargetType = typeof(StoryboardListItem))]
    public class StoryboardList : ItemsControl {

        #region Constants

        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Half-width in pixels of the strip probed for x-position queries, so x = 100 probes from
        /// 97 to 103.
        /// </summary>
        private const int SEARCH_DELTA = 3;

        #endregion Constants

        #region Member Variables

        /// <summary>
        /// Anchor for shift-range and ctrl selection. It is replaced on a plain click or when
        /// nothing is hit, and kept while shift or ctrl is held.
        /// </summary>
        ITimelineItem m_FirstSelectedItem;
        /// <summary>
        /// Only X is read: GetItemScreenStartPos(StoryboardBaseItem) uses it as the left origin for
        /// index-based positions.
        /// </summary>
        Point m_ptInitialItemOffset;
        /// <summary>
        /// Set when a plain mouse-down lands on an already selected item, so the selection change
        /// waits for mouse-up and a multi-selection survives the start of a drag.
        /// </summary>
        private bool m_bDragSelection;

        #endregion Member Variables

        /// <summary>
        /// Fills in defaults only where no other value was given: a transparent background, a
        /// horizontal recycling VirtualizingStackPanel, and a container template that is just a
        /// ContentPresenter.
        /// </summary>
        public StoryboardList() {
            // Comparing with the metadata default tells whether a style or caller has already set
            // the value; if so, it is kept.
            if (Background == BackgroundProperty.GetMetadata(this).DefaultValue) {
                Background = Brushes.Transparent;
            }
            if (ItemsPanel == ItemsPanelProperty.GetMetadata(this).DefaultValue) {
                var factory = new FrameworkElementFactory(typeof(VirtualizingStackPanel));
                factory.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Horizontal);
                factory.SetValue(VirtualizingStackPanel.IsItemsHostProperty, true);
                factory.SetValue(VirtualizingStackPanel.IsVirtualizingProperty, true);
                factory.SetValue(VirtualizingStackPanel.VirtualizationModeProperty, VirtualizationMode.Recycling);

                var template = new ItemsPanelTemplate();
                template.VisualTree = factory;
                ItemsPanel = template;
            }
            if (ItemContainerStyle == null) {
                var style = new Style();
                var controlTemplate = new ControlTemplate(typeof(StoryboardListItem));
                controlTemplate.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
                var setter = new Setter(TemplateProperty, controlTemplate);
                style.Setters.Add(setter);
                ItemContainerStyle = style;
            }
            // Scrolling is turned off on the control itself; the view offset is tracked in
            // CurrentHorizontalScrollOffset instead.
            SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            SetValue(ScrollViewer.CanContentScrollProperty, false);
            CurrentHorizontalScrollOffset = 0.0;
            VerticalContentAlignment = VerticalAlignment.Top;
            MinHeight = GlobalDefines.timeline_height;
            AllowDrop = true;
        }

        /// <summary>
        /// Every generated container is a StoryboardListItem, so hit tests can climb from any
        /// visual to one and read its Item.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride() {
            var container = new StoryboardListItem();
            return container;
        }

        /// <summary>
        /// Items that are already StoryboardListItem instances are used as their own containers.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item) {
            return item is StoryboardListItem;
        }

        #region Event Handling

        /// <summary>
        /// Raised after a selection change with TrackIndex; the flag is true only from
        /// ForceSingleItemSelection when it asks for a single item.
        /// </summary>
        public event EventHandler<ItemSelectionChangedEventArgs> OnItemSelectionChanged;

        #endregion

        #region Properties

        //catch the match of the parent track index, so only one notification is necessary
        public int TrackIndex { get; set; }

        public Point InitialItemOffset {
            get {
                return m_ptInitialItemOffset;
            }
            set {
                m_ptInitialItemOffset = value;
            }
        }

        /// <summary>
        /// Pixels the view is scrolled by. It is added to relative positions to make them absolute
        /// and subtracted to go back.
        /// </summary>
        public double CurrentHorizontalScrollOffset { get; set; }

        #endregion Properties

        /// <summary>
        /// Climbs from the hit visual to the enclosing StoryboardListItem inside this list. Returns
        /// null if there is none, or if its item's FilterValue shares no bit with nFilter.
        /// </summary>
        StoryboardListItem GetItemFromVisualItem(DependencyObject o, TimelineFilterValues nFilter) {
            StoryboardListItem topMostItem = utils.FindParentItem<StoryboardListItem>(o, this);
            if (topMostItem != null && (topMostItem.Item.FilterValue & nFilter) == 0) {
                return null;
            }
            return topMostItem;
        }

        /// <summary>
        /// Scratch store for hit-test callbacks, keyed by UniqueId so a container hit through
        /// several child visuals is counted once. Every query clears it before and after, so
        /// queries must not overlap.
        /// </summary>
        Dictionary<long, StoryboardListItem> TemporarilyItemsList = new Dictionary<long, StoryboardListItem>();

        /// <summary>
        /// Stops the hit test at the first matching item, which leaves at most one entry; WPF
        /// reports visual hits topmost first.
        /// </summary>
        private HitTestResultBehavior CollectSingleItemCallback(HitTestResult result) {
            StoryboardListItem pItem = GetItemFromVisualItem(result.VisualHit, m_nTempFilter);
            if (pItem != null && (pItem.Item.FilterValue & m_nTempFilter) > 0 && (!TemporarilyItemsList.ContainsKey(pItem.Item.UniqueId))) {
                TemporarilyItemsList.Add(pItem.Item.UniqueId, pItem);
                return HitTestResultBehavior.Stop;
            }
            return HitTestResultBehavior.Continue;
        }

        /// <summary>
        /// Keeps going through every hit and collects each distinct matching item.
        /// </summary>
        private HitTestResultBehavior CollectItemsCallback(HitTestResult result) {
            StoryboardListItem pItem = GetItemFromVisualItem(result.VisualHit, m_nTempFilter);
            if (pItem != null && (pItem.Item.FilterValue & m_nTempFilter) > 0 && (!TemporarilyItemsList.ContainsKey(pItem.Item.UniqueId))) {
                TemporarilyItemsList.Add(pItem.Item.UniqueId, pItem);
            }
            return HitTestResultBehavior.Continue;
        }

        /// <summary>
        /// A relative position is shifted into control coordinates before hit testing.
        /// </summary>
        public StoryboardListItem DoGetTopMostItemAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter) {
            // The probe is a vertical strip 2 × SEARCH_DELTA wide over the full height; with x =
            // 50 it covers 47 to 53.
            TemporarilyItemsList.Clear();
            m_nTempFilter = nFilter;
            if (!bIsAbsoluteScreenPosGiven) {
                fScreenXPos += CurrentHorizontalScrollOffset;
            }
            var rect = new Rect(fScreenXPos - SEARCH_DELTA, 0, SEARCH_DELTA * 2, ActualHeight);
            RectangleGeometry pGeom = new RectangleGeometry(rect);
            VisualTreeHelper.HitTest(this, null, new HitTestResultCallback(CollectSingleItemCallback), new GeometryHitTestParameters(pGeom));
            if (TemporarilyItemsList.Count == 0) {
                return null;
            }
            // CollectSingleItemCallback stops after one add, so this is the only entry.
            var foundItem = TemporarilyItemsList.Values.ElementAt(0);
            TemporarilyItemsList.Clear();
            return foundItem;
        }

        /// <summary>
        /// Collects every matching item under the point, such as an overlapping transition and base
        /// item. It returns an empty list, not null, on no hit.
        /// </summary>
        protected List<StoryboardListItem> DoGetItemsAtPoint(Point pt, TimelineFilterValues nFilter) {
            TemporarilyItemsList.Clear();
            m_nTempFilter = nFilter;
            VisualTreeHelper.HitTest(this, null, new HitTestResultCallback(CollectItemsCallback), new PointHitTestParameters(pt));
            if (TemporarilyItemsList.Count == 0) {
                return new List<StoryboardListItem>();
            }
            var foundItems = new List<StoryboardListItem>(TemporarilyItemsList.Values);
            TemporarilyItemsList.Clear();
            return foundItems;
        }

        public List<StoryboardListItem> GetItemsAtXRange(
            double fXPos,
            double fDistance,
            TimelineFilterValues nFilter) {
            // fXPos must already be absolute; the strip spans fXPos ± fDistance over the full
            // height.
            TemporarilyItemsList.Clear();
            m_nTempFilter = nFilter;
            var rect = new Rect(fXPos - fDistance, 0, fDistance + fDistance, ActualHeight);
            RectangleGeometry pGeom = new RectangleGeometry(rect);
            VisualTreeHelper.HitTest(this, null, new HitTestResultCallback(CollectItemsCallback), new GeometryHitTestParameters(pGeom));
            var foundItems = new List<StoryboardListItem>(TemporarilyItemsList.Values);
            TemporarilyItemsList.Clear();
            return foundItems;
        }

        /// <summary>
        /// Point version of the topmost lookup; it returns null when nothing matching is under pt.
        /// </summary>
        protected StoryboardListItem DoGetTopMostItemAtPoint(Point pt, TimelineFilterValues nFilter) {
            TemporarilyItemsList.Clear();
            m_nTempFilter = nFilter;
            VisualTreeHelper.HitTest(this, null, new HitTestResultCallback(CollectSingleItemCallback), new PointHitTestParameters(pt));
            if (TemporarilyItemsList.Count == 0) {
                return null;
            }
            var pFoundItem = TemporarilyItemsList.Values.ElementAt(0);
            TemporarilyItemsList.Clear();
            return pFoundItem;
        }

        public List<ItemData> GetItemsAtTimestamp(double fTimestamp) {
            // Layout is refreshed first so that containers sit where hit testing will look for
            // them.
            UpdateLayout();
            // The timestamp becomes an absolute x, and base items within ±SEARCH_DELTA pixels are
            // collected, so two neighbours meeting near that x can both be returned.
            var founditems = GetItemsAtXRange(TimeToScreenPos(fTimestamp, true), SEARCH_DELTA, TimelineFilterValues.FilterBaseItem);
            var pItemsList = new List<ItemData>();
            for (int i = 0; i < founditems.Count; i++) {
                if (founditems[i].Item != null && founditems[i].Item.Data != null) {
                    pItemsList.Add(founditems[i].Item.Data);
                }
            }
            // Sorting only matters with two or more results, which are returned in ascending time
            // order.
            if (pItemsList.Count > 1) {
                pItemsList.Sort(TimelineUtils.AscItemDataTimeComparer);
            }
            return pItemsList;
        }

        /// <summary>
        /// Scans Items in order and considers only video, picture or theme-background items. It
        /// keeps the one starting at or left of fScreenXPos with the smallest gap and stops at the
        /// first one starting to the right, which relies on Items being in left-to-right order.
        /// Example: starts 0, 120, 240 and x = 150 give the item at 120 with offset 30, and the
        /// scan breaks at 240. With no match the offset stays double.MaxValue.
        /// </summary>
        private StoryboardBaseItem FindItemBeforeNextToXPos(double fScreenXPos, ref double fFoundItemStartOffset) {
            StoryboardBaseItem pFoundItem = null;
            fFoundItemStartOffset = double.MaxValue;
            for (int i = 0; i < Items.Count; i++) {
                var pItem = Items[i] as StoryboardBaseItem;
                if (pItem != null && utils.IsVideoPictureOrThemeBackgroundItem(pItem.Data)) {
                    // The static type StoryboardBaseItem selects the index-based overload, not the
                    // layout-based one.
                    double fItemScreenStartPos = GetItemScreenStartPos(pItem, true);
                    double fCurbelowScreenXPos = fScreenXPos - fItemScreenStartPos;
                    if ((fCurbelowScreenXPos >= 0) && (fCurbelowScreenXPos <= fFoundItemStartOffset)) {
                        pFoundItem = pItem;
                        fFoundItemStartOffset = fCurbelowScreenXPos;
                    }
                    if (fCurbelowScreenXPos < 0) {
                        //afterwards time distance is always greater
                        break;
                    }
                }
            }
            return pFoundItem;
        }

        /// <summary>
        /// Same scan as FindItemBeforeNextToXPos but over Data.StartTime, returning the gap in
        /// seconds.
        /// </summary>
        private StoryboardBaseItem FindItemBeforeStartTime(double fSearchedStartTime, ref double fFoundStartTimeOffset) {
            StoryboardBaseItem pFoundItem = null;
            fFoundStartTimeOffset = double.MaxValue;
            for (int i = 0; i < Items.Count; i++) {
                var pItem = Items[i] as StoryboardBaseItem;
                if (pItem != null && utils.IsVideoPictureOrThemeBackgroundItem(pItem.Data)) {
                    double fCurbelowSearchedStartTime = fSearchedStartTime - pItem.Data.StartTime;
                    if ((fCurbelowSearchedStartTime >= 0) && (fCurbelowSearchedStartTime <= fFoundStartTimeOffset)) {
                        pFoundItem = pItem;
                        fFoundStartTimeOffset = fCurbelowSearchedStartTime;
                    }
                    if (fCurbelowSearchedStartTime < 0) {
                        //afterwards time distance is always greater
                        break;
                    }
                }
            }
            return pFoundItem;
        }

        /// <summary>
        /// Example: item at x = 120, PreferredWidth 100, Duration 5. For x = 150 the offset 30 is
        /// within the width, so the result is StartTime + 30 × 0.05 = StartTime + 1.5. For x = 250
        /// the result is EndTime + (250 − 120 − 100) / pixels-per-second. With no item found, the
        /// result is x / pixels-per-second.
        /// </summary>
        public double ScreenToTime(double fScreenXPos, bool bIsRelScreenXPos) {
            if (bIsRelScreenXPos) {
                fScreenXPos += CurrentHorizontalScrollOffset;
            }
            double fFoundItemStartOffset = double.MaxValue;
            double fFoundItemStartTime = 0.0;
            double fPosToAdd = fScreenXPos;
            StoryboardBaseItem pFoundItem = FindItemBeforeNextToXPos(fScreenXPos, ref fFoundItemStartOffset);
            if (pFoundItem != null) {
                //is position inside item?
                if (fFoundItemStartOffset <= pFoundItem.PreferredWidth) {
                    // Seconds per pixel inside the found item.
                    double d = pFoundItem.Data.Duration / pFoundItem.PreferredWidth;
                    fFoundItemStartTime = pFoundItem.Data.StartTime + fFoundItemStartOffset * d;
                    fPosToAdd = 0.0;
                } else {
                    fFoundItemStartTime = pFoundItem.Data.EndTime;
                    double fItemScreenStartPos = GetItemScreenStartPos(pFoundItem, true);
                    fPosToAdd = fScreenXPos - fItemScreenStartPos - pFoundItem.PreferredWidth;
                }
            }
            // A zero or negative leftover adds nothing, so positions left of every item map to 0.
            if (fPosToAdd > 0.0) {
                fFoundItemStartTime += fPosToAdd / GlobalDefines.storyboard_default_pixel_per_seconds;
            }
            return fFoundItemStartTime;
        }

        /// <summary>
        /// Inverse of ScreenToTime. Example: item StartTime 10, Duration 5, start x 120, width 100.
        /// For t = 11.5 the offset 1.5 is within the duration, so x = 120 + 1.5 / 0.05 = 150. For a
        /// time past the item, x = 220 + (t − EndTime) × pixels-per-second.
        /// </summary>
        public double TimeToScreenPos(double fTimeStamp, bool bReturnAbsolutePosition) {
            double fFoundItemStartOffset = double.MaxValue;
            double fScreenPos = 0.0;
            double fTimeToAdd = fTimeStamp;
            StoryboardBaseItem pFoundItem = FindItemBeforeStartTime(fTimeStamp, ref fFoundItemStartOffset);
            if (pFoundItem != null) {
                double fItemScreenStartPos = GetItemScreenStartPos(pFoundItem, true);
                if (fFoundItemStartOffset <= pFoundItem.Data.Duration) {
                    double d = pFoundItem.Data.Duration / pFoundItem.PreferredWidth;
                    fScreenPos = fItemScreenStartPos + fFoundItemStartOffset / d;
                    fTimeToAdd = 0.0;
                } else {
                    fScreenPos = fItemScreenStartPos + pFoundItem.PreferredWidth;
                    fTimeToAdd = fTimeStamp - pFoundItem.Data.EndTime;
                }
            }
            if (fTimeToAdd > 0.0) {
                fScreenPos += fTimeToAdd * GlobalDefines.storyboard_default_pixel_per_seconds;
            }
            // Converts to a position relative to the scrolled view.
            if (!bReturnAbsolutePosition) {
                fScreenPos -= CurrentHorizontalScrollOffset;
            }
            return fScreenPos;
        }

        //there is only one track per timeline visible so no need to get VerticalOffset
        internal double GetItemScreenStartPos(StoryboardListItem listItem, bool bReturnAbsolutePosition = true) {
            // Null logs a warning and returns 0. A container inside this control's visual tree
            // gives its laid-out x; otherwise the index-based overload for its Item is used.
            if (listItem != null) {
                if (IsAncestorOf(listItem)) {
                    var startPosition =
                        listItem.TransformToAncestor(this).Transform(new Point(0, 0));
                    if (bReturnAbsolutePosition) {
                        return startPosition.X;
                    } else {
                        return startPosition.X - CurrentHorizontalScrollOffset;
                    }
                } else {
                    return GetItemScreenStartPos(listItem.Item, bReturnAbsolutePosition);
                }
            }
            log.Warning("listItem is null, returning default value");
            return 0;
        }

        protected double GetItemScreenStartPos(StoryboardBaseItem item, bool bReturnAbsolutePosition = true) {
            // Assumes equal-width items: offset 10, index 3 and width 120 give 370. An item not in
            // Items has index −1 and gives InitialItemOffset.X − width.
            double x = InitialItemOffset.X + (Items.IndexOf(item) * GlobalDefines.storyboard_item_width);
            if (!bReturnAbsolutePosition) {
                x -= CurrentHorizontalScrollOffset;
            }
            return x;
        }

        /// <summary>
        /// Returns the first entry whose reference-item status (utils.IsReferenceItem) matches
        /// refitem's, or null for a null or empty list or no match.
        /// </summary>
        private ITimelineItem getFirstIdenticalItemType(ITimelineItem refitem, List<ITimelineItem> Items) {
            if (Items == null || Items.Count == 0) {
                return null;
            }
            bool bNeedElementsLinked = utils.IsReferenceItem(refitem.Data);
            foreach (var item in Items) {
                var baseItem = item as ITimelineItem;
                if (bNeedElementsLinked == utils.IsReferenceItem(baseItem.Data)) {
                    return baseItem;
                }
            }
            return null;
        }

        internal StoryboardBaseItem GetUpdatedHoveredItemOnDragMode(DragEventArgs e, double fPosOffset, ITimelineItem draggedItem) {
            // The pointer position plus fPosOffset is treated as relative; DoGetTopMostItemAtXPos
            // adds the scroll offset itself.
            var pos = e.GetPosition(this);
            pos.X += fPosOffset;
            StoryboardBaseItem hoveredItem = null;
            StoryboardListItem itemAtMousePos = DoGetTopMostItemAtXPos(pos.X, false, TimelineFilterValues.FilterChainedItemData | TimelineFilterValues.FilterTransitionItemData);
            if (itemAtMousePos != null) {
                hoveredItem = itemAtMousePos.Item;
            }
            // With nothing under the pointer, left of 0 picks the first item and at or beyond the
            // last item's end picks the last; anything else returns null.
            if (hoveredItem == null && Items.Count > 0) {
                if (pos.X < 0) {
                    hoveredItem = Items[0] as StoryboardBaseItem;
                } else {
                    var lastItem = (StoryboardBaseItem)Items[Items.Count - 1];
                    var nLastItemMaxPos = GetItemScreenStartPos(lastItem) + lastItem.PreferredWidth;
                    if (pos.X >= nLastItemMaxPos) {
                        hoveredItem = lastItem;
                    }
                }
            }
            if (hoveredItem == null) {
                return null;
            }
            // The left half of the hovered item marks Before and the right half After. The dragged
            // item is never marked but is still returned.
            double fHoveredItemHalfPos = GetItemScreenStartPos(hoveredItem, true) + (hoveredItem.PreferredWidth / 2);
            if (pos.X < fHoveredItemHalfPos) {
                if (draggedItem != hoveredItem)
                {
                    hoveredItem.DropPosition = StoryboardBaseItem.ItemDropPositions.Before;
                }
            } else {
                if (draggedItem != hoveredItem)
                {
                    hoveredItem.DropPosition = StoryboardBaseItem.ItemDropPositions.After;
                }
            }
            return hoveredItem;
        }

        internal void HandleOnPreviewMouseLeftButtonUp(bool bDragDropActionEnded, List<ITimelineItem> itemsAtMousePos) {
            // After a drag-drop, UpdateSelections with a null list clears the anchor and deselects
            // every item.
            if (bDragDropActionEnded) {
                UpdateSelections(null, false, false, false);
            } else if (m_bDragSelection) {
                bool bCtrl = (Keyboard.Modifiers & ModifierKeys.Control) > 0;
                bool bShift = (Keyboard.Modifiers & ModifierKeys.Shift) > 0;
                if (!bCtrl && !bShift) {
                    UpdateSelections(itemsAtMousePos, bCtrl, bShift, false);
                }
            }
            // Cleared on every release so a stale flag cannot defer the next click.
            m_bDragSelection = false;
        }

        /// <summary>
        /// True when any item has IsHovered, which StoryboardListItem sets on mouse enter and
        /// leave.
        /// </summary>
        internal bool CheckIsItemDraggable(bool bCheckForHoveredItems) {
            bool bFoundItemToDrag = false;
            for (int i = 0; i < Items.Count; i++) {
                StoryboardBaseItem pItem = Items[i] as StoryboardBaseItem;
                if (pItem != null && pItem.IsHovered) {
                    bFoundItemToDrag = true;
                    break;
                }
            }
            return bFoundItemToDrag;
        }

        /// <summary>
        /// Results follow Items order. With bCloneItems the caller gets Clone() copies, so changing
        /// them leaves the list's items untouched.
        /// </summary>
        public List<ITimelineItem> GetSelectedItems(bool bCloneItems) {
            var outlist = new List<ITimelineItem>();
            foreach (Object objItem in Items) {
                var item = TimelineUtils.GetItemFromListObject(objItem);
                if (item != null && item.Selected) {
                    if (bCloneItems) {
                        outlist.Add(((ITimelineItem)item.Clone()));
                    } else {
                        outlist.Add(item);
                    }
                }
            }
            return outlist;
        }

        public void SetDragSelectionPossible(bool bIsDragSelectionPossible) {
            m_bDragSelection = bIsDragSelectionPossible;
        }

        /// <summary>
        /// The first entry of ItemsAtMousePos counts as the clicked item.
        /// </summary>
        public void UpdateSelections(List<ITimelineItem> ItemsAtMousePos, bool bCtrl, bool bShift, bool bMouseDown, bool bNotifyListeners = true) {
            ITimelineItem pItemAtMousePos = null;
            if (ItemsAtMousePos != null && ItemsAtMousePos.Count > 0) {
                pItemAtMousePos = ItemsAtMousePos[0];
            }
            // Plain press on a selected item: nothing changes and no event fires; mouse-up decides
            // later.
            if (bMouseDown && !bShift && !bCtrl && pItemAtMousePos != null && pItemAtMousePos.Selected) {
                m_bDragSelection = true;
                return;
            }
            // Holding shift or ctrl keeps the earlier anchor; a plain click or a miss replaces it.
            if (m_FirstSelectedItem == null || pItemAtMousePos == null || (!bShift && !bCtrl)) {
                m_FirstSelectedItem = pItemAtMousePos;
            }
            if (m_FirstSelectedItem != null && ItemsAtMousePos != null && ItemsAtMousePos.Count > 0) {
                // Ctrl-clicking an item of another selection type makes it the new anchor and
                // deselects all others; the final loop then toggles it.
                if (bCtrl && !TimelineUtils.IsSameSelectionType(m_FirstSelectedItem, ItemsAtMousePos[0])) {
                    m_FirstSelectedItem = ItemsAtMousePos[0];
                    pItemAtMousePos = m_FirstSelectedItem;
                    for (int i = 0; i < Items.Count; i++) {
                        ITimelineItem pItem = (ITimelineItem)Items[i];
                        if (pItem != pItemAtMousePos) {
                            pItem.Selected = false;
                        }
                    }
                }
            }
            // On shift, if the clicked item's type differs from the anchor, another hit item with
            // the anchor's reference status is used. If there is none, the clicked item becomes
            // the sole selection and ForceSingleItemSelection raises the event.
            if (m_FirstSelectedItem != null && ItemsAtMousePos != null && ItemsAtMousePos.Count > 0 && bShift) {
                if (!TimelineUtils.IsSameSelectionType(m_FirstSelectedItem, ItemsAtMousePos[0])) {
                    ITimelineItem pNewSel = getFirstIdenticalItemType(m_FirstSelectedItem, ItemsAtMousePos);
                    if (pNewSel == null) {
                        m_FirstSelectedItem = ItemsAtMousePos[0];
                        pItemAtMousePos = m_FirstSelectedItem;
                        ForceSingleItemSelection(pItemAtMousePos, true);
                        return;
                    }
                    pItemAtMousePos = pNewSel;
                }
            }
            if (bShift && m_FirstSelectedItem != null && pItemAtMousePos != null) {
                // Range from the earlier start to the later end. Example: anchor 10–15 and clicked
                // 30–35 give (10, 35), and an item 20–25 is selected. The bounds are strict, so an
                // item is selected only if its start or end lies strictly inside and it matches
                // the anchor's type.
                double fMinSelectionTime = Math.Min(m_FirstSelectedItem.Data.StartTime, pItemAtMousePos.Data.StartTime);
                double fMaxSelectionTime = Math.Max(m_FirstSelectedItem.Data.StartTime + m_FirstSelectedItem.Data.Duration, pItemAtMousePos.Data.EndTime);
                for (int i = 0; i < Items.Count; i++) {
                    var pItem = (ITimelineItem)Items[i];
                    pItem.Selected =
                        ((pItem.Data.StartTime > fMinSelectionTime && pItem.Data.StartTime < fMaxSelectionTime) ||
                         (pItem.Data.EndTime > fMinSelectionTime && pItem.Data.EndTime < fMaxSelectionTime)) &&
                        TimelineUtils.IsSameSelectionType(pItem, m_FirstSelectedItem);
                }
                //Notify observer for item selection changes
                if (bNotifyListeners && OnItemSelectionChanged != null) {
                    OnItemSelectionChanged(this, new ItemSelectionChangedEventArgs(TrackIndex, false));
                }
                return;
            }
            // Without ctrl, the clicked item is selected if it matches the anchor's type and all
            // others are cleared. With ctrl, only the clicked item toggles, and it can turn on
            // only if its type matches.
            for (int i = 0; i < Items.Count; i++) {
                StoryboardBaseItem pItem = (StoryboardBaseItem)Items[i];
                if (pItem == pItemAtMousePos) {
                    pItem.Selected = bCtrl ? !pItem.Selected && TimelineUtils.IsSameSelectionType(pItem, m_FirstSelectedItem) : TimelineUtils.IsSameSelectionType(pItem, m_FirstSelectedItem);
                } else if (!bCtrl) {
                    pItem.Selected = false;
                }
            }
            //Notify observer for item selection changes
            if (bNotifyListeners && OnItemSelectionChanged != null) {
                OnItemSelectionChanged(this, new ItemSelectionChangedEventArgs(TrackIndex, false));
            }
        }

        /// <summary>
        /// With bNeedSingleItemOnly every other item is deselected; otherwise itemToSelect is added
        /// to the current selection.
        /// </summary>
        public void ForceSingleItemSelection(ITimelineItem itemToSelect, bool bNeedSingleItemOnly, bool bNotifyListeners = true) {
            for (int i = 0; i < Items.Count; i++) {
                StoryboardBaseItem pItem = (StoryboardBaseItem)Items[i];
                if (bNeedSingleItemOnly) {
                    pItem.Selected = pItem == itemToSelect;
                } else {
                    pItem.Selected = pItem == itemToSelect || pItem.Selected;
                }
            }
            if (bNotifyListeners && OnItemSelectionChanged != null) {
                OnItemSelectionChanged(this, new ItemSelectionChangedEventArgs(TrackIndex, bNeedSingleItemOnly));
            }
        }

        /// <summary>
        /// Unwraps the container to its StoryboardBaseItem, or returns null when nothing matching
        /// was hit.
        /// </summary>
        public ITimelineItem GetTopMostItemAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter) {
            StoryboardListItem item = DoGetTopMostItemAtXPos(fScreenXPos, bIsAbsoluteScreenPosGiven, nFilter);
            if (item == null) {
                return null;
            }
            return item.Item;
        }

        public ITimelineItem GetTopMostItemAtPoint(Point pt, TimelineFilterValues nFilter) {
            StoryboardListItem item = DoGetTopMostItemAtPoint(pt, nFilter);
            if (item == null) {
                return null;
            }
            return item.Item;
        }

        public List<ITimelineItem> GetItemsAtPoint(Point pt, TimelineFilterValues nFilter) {
            var pItemsList = new List<ITimelineItem>();
            List<StoryboardListItem> founditems = DoGetItemsAtPoint(pt, nFilter);
            foreach (StoryboardListItem tmp in founditems) {
                StoryboardBaseItem pItem = tmp.Item;
                if (pItem != null) {
                    pItemsList.Add(pItem);
                }
            }
            return pItemsList;
        }

        /// <summary>
        /// A relative position is made absolute before GetItemsAtXRange, and the probe spans
        /// SEARCH_DELTA on each side.
        /// </summary>
        public List<ITimelineItem> GetItemsAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter) {
            // Containers whose Item is null are dropped from the result.
            var pItemsList = new List<ITimelineItem>();
            if (!bIsAbsoluteScreenPosGiven) {
                fScreenXPos += CurrentHorizontalScrollOffset;
            }
            List<StoryboardListItem> founditems = GetItemsAtXRange(fScreenXPos, SEARCH_DELTA, nFilter);
            foreach (StoryboardListItem tmp in founditems) {
                StoryboardBaseItem pItem = tmp.Item;
                if (pItem != null) {
                    pItemsList.Add(pItem);
                }
            }
            return pItemsList;
        }

        /// <summary>
        /// Filter read by the hit-test callbacks, which get no extra parameters; each query sets it
        /// right before calling HitTest.
        /// </summary>
        TimelineFilterValues m_nTempFilter;
    }
}
