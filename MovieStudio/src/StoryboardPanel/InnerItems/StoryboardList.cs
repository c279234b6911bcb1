/*
 * Displays storyboard items in a horizontal row, converts between pixel positions and timeline
 * times, finds items under a point or inside an x band, and keeps item selection and drag-drop
 * markers up to date. The hit-test queries share TemporarilyItemsList and m_nTempFilter. Each
 * query clears the dictionary and sets the filter, runs VisualTreeHelper.HitTest with a callback
 * that adds matching containers keyed by UniqueId, then copies the result and clears the
 * dictionary again, so queries must not overlap. Time and pixel conversion looks for the nearest
 * video, picture or theme background item and interpolates within it, and past that item it
 * extrapolates at the default pixels per second. Selection changes set Selected on items according
 * to the Ctrl and Shift keys and the remembered anchor item, then raise OnItemSelectionChanged
 * with SortIndex.
 */
using Common.Logging.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using MovieStudio.Classes;
using MovieStudio.TimelinePanel;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interfaces;


namespace MovieStudio.StoryboardPanel.InnerItems
{
    /// <summary>
    /// Lets tools treat ItemContainerStyle as a style for StoryboardListItem, the container type
    /// that GetContainerForItemOverride creates.
    /// </summary>
    [StyleTypedProperty(Property="ItemContainerStyle", StyleTargetType=typeof(StoryboardListItem))]
    public class StoryboardList : ItemsControl
    {
        #region private variables

        /// <summary>
        /// Used to log a warning when GetItemScreenStartPos is passed a null container.
        /// </summary>
        private static readonly ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Holds hit-test results keyed by UniqueId, so an item hit through several of its visuals
        /// is counted once. The Collect callbacks fill it, and each query clears it before and
        /// after use.
        /// </summary>
        private Dictionary<long, StoryboardListItem> TemporarilyItemsList = new Dictionary<long, StoryboardListItem>();

        /// <summary>
        /// Anchor item for Ctrl and Shift selection. A Shift range starts from it, and other items
        /// must have the same selection type to be selected with it.
        /// </summary>
        private ITimelineItem m_FirstSelectedItem = null;
        /// <summary>
        /// Set when a plain mouse down lands on an already selected item, or through
        /// SetDragSelectionPossible. If the button is then released without modifiers, the
        /// selection shrinks to the item under the mouse. HandleOnPreviewMouseLeftButtonUp always
        /// resets it.
        /// </summary>
        private bool m_bDragSelection = false;

        /// <summary>
        /// The x value is the origin from which index-based item start positions are counted.
        /// </summary>
        private Point m_ptInitialItemOffset = new Point();

        /// <summary>
        /// Carries the query's filter to the hit-test callbacks, since HitTestResultCallback only
        /// receives the hit result.
        /// </summary>
        private TimelineFilterValues m_nTempFilter;

        /// <summary>
        /// Half width in pixels of the band searched around an x position. For example, x = 100
        /// searches from 97 to 103.
        /// </summary>
        private const int SEARCH_DELTA = 3;

        #endregion
        
        #region events

        public event EventHandler<TimelinePanel.Events.ItemSelectionChangedEventArgs> OnItemSelectionChanged;

        #endregion

        #region constructor

        /// <summary>
        /// Each default below is applied only while the property still equals its registered
        /// default value.
        /// </summary>
        public StoryboardList()
            : base()
        {
            if (Background == (Brush)(BackgroundProperty.GetMetadata(this).DefaultValue))
            {
                // A transparent background, unlike a null one, makes the empty area of the control
                // hit-testable, so mouse and drop events arrive there too.
                Background = Brushes.Transparent;
            }
            
            if (ItemsPanel == ItemsPanelProperty.GetMetadata(this).DefaultValue)
            {
                // The items host is a horizontal VirtualizingStackPanel in Recycling mode, so a
                // container can be reused for a different item and StoryboardListItem.Item can
                // change over time.
                FrameworkElementFactory factoryPanel = new FrameworkElementFactory(typeof(VirtualizingStackPanel));
                factoryPanel.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Horizontal);
                factoryPanel.SetValue(VirtualizingStackPanel.IsItemsHostProperty, true);
                factoryPanel.SetValue(VirtualizingStackPanel.IsVirtualizingProperty, true);
                factoryPanel.SetValue(VirtualizingStackPanel.VirtualizationModeProperty, VirtualizationMode.Recycling);

                ItemsPanelTemplate template = new ItemsPanelTemplate();
                template.VisualTree = factoryPanel;
                ItemsPanel = template;
            }

            if (ItemContainerStyle == null)
            {
                var style = new Style();

                // The container template only presents its content, so a StoryboardListItem draws
                // nothing of its own around the item.
                var controlTemplate = new ControlTemplate(typeof(StoryboardListItem));
                controlTemplate.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));

                var setter = new Setter(TemplateProperty, controlTemplate);
                style.Setters.Add(setter);

                ItemContainerStyle = style;
               
            }

            // The ScrollViewer does not scroll. The horizontal position is instead tracked by hand
            // in CurrentHorizontalScrollOffset and applied by the conversion and hit-test methods.
            SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            SetValue(ScrollViewer.CanContentScrollProperty, false);
            CurrentHorizontalScrollOffset = 0;

            VerticalContentAlignment = VerticalAlignment.Top;

            MinHeight = GlobalDefines.timeline_height;

            // Needed for the drag events whose DragEventArgs GetUpdatedHoveredItemOnDragMode
            // evaluates.
            AllowDrop = true;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            // Every generated container is a StoryboardListItem, which is what
            // GetItemFromVisualItem searches for when walking up from a hit visual.
            return new StoryboardListItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // An item that already is a StoryboardListItem is used as its own container and is not
            // wrapped.
            return item is StoryboardListItem;
        }


        #endregion

        #region properties
        
        /// <summary>
        /// Passed in every ItemSelectionChangedEventArgs raised here, so a listener can tell which
        /// list changed.
        /// </summary>
        public int SortIndex
        {
            get;
            set;
        }

        public Point InitialItemOffset
        {
            get
            {
                return m_ptInitialItemOffset;
            }

            set
            {
                m_ptInitialItemOffset = value;
            }
        }

        /// <summary>
        /// Pixel offset that is added to relative x positions to make them absolute and subtracted
        /// for the reverse conversion. This class sets it only in the constructor, so whoever
        /// scrolls must keep it current.
        /// </summary>
        public double CurrentHorizontalScrollOffset
        {
            get;
            set;
        }

        #endregion
        
        #region methods

        /// <summary>
        /// Walks up from a hit visual to the enclosing StoryboardListItem inside this list. Returns
        /// null when there is none or when the item's FilterValue shares no bit with nFilter.
        /// </summary>
        private StoryboardListItem GetItemFromVisualItem(DependencyObject o, TimelineFilterValues nFilter)
        {
            StoryboardListItem item = utils.FindParentItem<StoryboardListItem>(o, this);
            
            if (item != null && (item.Item.FilterValue & nFilter) == 0)
            {
                return null;
            }
            return item;
        }

        /// <summary>
        /// Hit-test results arrive topmost first, so stopping after the first newly added match
        /// leaves at most one entry: the topmost matching item.
        /// </summary>
        private HitTestResultBehavior CollectSingleItemCallback(HitTestResult result)
        {
            StoryboardListItem item = GetItemFromVisualItem(result.VisualHit, m_nTempFilter);
            
            if (item != null && (item.Item.FilterValue & m_nTempFilter) > 0)
            {
                if (!TemporarilyItemsList.ContainsKey(item.Item.UniqueId))
                {
                    TemporarilyItemsList.Add(item.Item.UniqueId, item);
                    return HitTestResultBehavior.Stop;
                }
            }
            return HitTestResultBehavior.Continue;
        }

        /// <summary>
        /// Keeps going after every hit, so all matching items under the geometry are collected.
        /// Repeat hits on the same item are skipped by UniqueId.
        /// </summary>
        private HitTestResultBehavior CollectItemsCallback(HitTestResult result)
        {
            StoryboardListItem item = GetItemFromVisualItem(result.VisualHit, m_nTempFilter);
            
            if (item != null && (item.Item.FilterValue & m_nTempFilter) > 0)
            {
                if (!TemporarilyItemsList.ContainsKey(item.Item.UniqueId))
                {
                    TemporarilyItemsList.Add(item.Item.UniqueId, item);
                }
            }

            return HitTestResultBehavior.Continue;
        }

        /// <summary>
        /// Searches a band of SEARCH_DELTA on each side of x over the full height. A relative x is
        /// first shifted by the scroll offset.
        /// </summary>
        public StoryboardListItem DoGetTopMostItemAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter)
        {
            TemporarilyItemsList.Clear();
            // The callback reads m_nTempFilter and the dictionary, so both must be reset before
            // the hit test starts.
            m_nTempFilter = nFilter;

            if (!bIsAbsoluteScreenPosGiven)
            {
                fScreenXPos += CurrentHorizontalScrollOffset;
            }

            // For example, relative x = 50 with a scroll offset of 200 gives a rectangle from 247
            // to 253 that spans the full ActualHeight.
            RectangleGeometry r = new RectangleGeometry(new Rect(fScreenXPos - SEARCH_DELTA, 0, SEARCH_DELTA * 2, ActualHeight));

            VisualTreeHelper.HitTest(this, null, new HitTestResultCallback(this.CollectSingleItemCallback), new GeometryHitTestParameters(r));

            if (TemporarilyItemsList.Count == 0)
            {
                return null;
            }

            // The single-item callback stops after its first addition, so this is the only entry.
            StoryboardListItem ret = TemporarilyItemsList.Values.First();

            TemporarilyItemsList.Clear();
            return ret;
        }

        /// <summary>
        /// Returns every matching item under the point. When nothing is hit, the result is a new
        /// empty list, not null.
        /// </summary>
        protected List<StoryboardListItem> DoGetItemsAtPoint(Point pt, TimelineFilterValues nFilter)
        {
            TemporarilyItemsList.Clear();
            m_nTempFilter = nFilter;

            VisualTreeHelper.HitTest(this, null, new HitTestResultCallback(this.CollectItemsCallback), new PointHitTestParameters(pt));

            if (TemporarilyItemsList.Count == 0)
            {
                return new List<StoryboardListItem>();
            }

            List<StoryboardListItem> ret = new List<StoryboardListItem>(TemporarilyItemsList.Values);

            TemporarilyItemsList.Clear();
            return ret;
        }

        /// <summary>
        /// fXPos is used as given, with no scroll offset added, and the band is fXPos ± fDistance.
        /// For example, 120 and 10 give the rectangle 110 to 130. The result is empty when nothing
        /// is hit.
        /// </summary>
        public List<StoryboardListItem> GetItemsAtXRange(double fXPos, double fDistance, TimelineFilterValues nFilter)
        {
            TemporarilyItemsList.Clear();
            m_nTempFilter = nFilter;

            RectangleGeometry r = new RectangleGeometry(new Rect(fXPos - fDistance, 0, fDistance + fDistance, ActualHeight));

            VisualTreeHelper.HitTest(this, null, new HitTestResultCallback(this.CollectItemsCallback), new GeometryHitTestParameters(r));

            List<StoryboardListItem> ret = new List<StoryboardListItem>(TemporarilyItemsList.Values);

            TemporarilyItemsList.Clear();
            return ret;
        }

        protected StoryboardListItem DoGetTopMostItemAtPoint(Point pt, TimelineFilterValues nFilter)
        {
            TemporarilyItemsList.Clear();
            m_nTempFilter = nFilter;

            VisualTreeHelper.HitTest(this, null, new HitTestResultCallback(this.CollectSingleItemCallback), new PointHitTestParameters(pt));

            if (TemporarilyItemsList.Count == 0)
            {
                return null;
            }

            StoryboardListItem ret = TemporarilyItemsList.Values.First();

            TemporarilyItemsList.Clear();
            return ret;
        }

        public List<ItemData> GetTimeLineItemsAtTimeRange(double fTimestamp, double fDistance)
        {
            // Refreshes layout first, so containers and their positions match the current Items
            // before times are turned into pixels and hit-tested.
            UpdateLayout();

            double dScreenPosEnd = TimeToScreenPos(fTimestamp + fDistance, true);
            double dScreenPosStart = TimeToScreenPos(fTimestamp - fDistance, true);

            // Both time ends become absolute pixels and are passed as a center and a half width.
            // For example, ends at 100 and 300 give center 200 and half width 100, so the band is
            // 100 to 300.
            List<StoryboardListItem> listItems = GetItemsAtXRange((dScreenPosStart + dScreenPosEnd) / 2, (dScreenPosEnd - dScreenPosStart) / 2, TimelineFilterValues.FilterBaseItem);
            List<ItemData> ItemTypes = new List<ItemData>();

            for (int i = 0; i < listItems.Count; i++)
            {
                // Containers whose item or data is null are left out, so the list holds only items
                // with data.
                if ((listItems[i].Item != null) && (listItems[i].Item.Data != null))
                {
                    ItemTypes.Add(listItems[i].Item.Data);
                }
            }

            if (ItemTypes.Count > 1)
            {
                // Sorted by AscItemDataTimeComparer, because the order of the hit-test results
                // does not follow time.
                ItemTypes.Sort(TimelineUtils.AscItemDataTimeComparer);
            }

            return ItemTypes;
        }

        public List<ItemData> GetItemsAtTimestamp(double fTimestamp)
        {
            UpdateLayout();

            // Same lookup as the time-range query, but over a SEARCH_DELTA band around the pixel
            // of a single timestamp.
            List<StoryboardListItem> listItems = GetItemsAtXRange(TimeToScreenPos(fTimestamp, true), SEARCH_DELTA, TimelineFilterValues.FilterBaseItem);
            List<ItemData> ItemTypes = new List<ItemData>();

            for (int i = 0; i < listItems.Count; i++)
            {
                if ((listItems[i].Item != null) && (listItems[i].Item.Data != null))
                {
                    ItemTypes.Add(listItems[i].Item.Data);
                }
            }

            if (ItemTypes.Count > 1)
            {
                ItemTypes.Sort(TimelineUtils.AscItemDataTimeComparer);
            }

            return ItemTypes;
        }

        /// <summary>
        /// Scans Items in order and looks only at video, picture or theme background items. It
        /// keeps the last one whose index-based start lies at or left of x, and returns its
        /// distance from x in fFoundItemStartOffset. The loop stops at the first item that starts
        /// right of x, so Items must be in screen order. For example, with starts 0, 160 and 320
        /// and x = 200, the result is the item at 160 with offset 40. When nothing is found, the
        /// result is null and the offset stays double.MaxValue.
        /// </summary>
        private StoryboardBaseItem FindItemBeforeNextToXPos(double fScreenXPos, ref double fFoundItemStartOffset)
        {
            StoryboardBaseItem foundItem = null;
            fFoundItemStartOffset = double.MaxValue;

            for (int i = 0; i < Items.Count; i++)
            {
                StoryboardBaseItem item = Items[i] as StoryboardBaseItem;

                if (item == null || (!utils.IsVideoPictureOrThemeBackgroundItem(item.Data)))
                {
                    continue;
                }

                double dCurrItemScreenStart = GetItemScreenStartPos(item, true);
                double dCurrOffs = fScreenXPos - dCurrItemScreenStart;
                
                if (dCurrOffs >= 0 && dCurrOffs <= fFoundItemStartOffset)
                {
                    foundItem = item;
                    fFoundItemStartOffset = dCurrOffs;
                }

                if (dCurrOffs < 0)
                {
                    break;
                }
            }

            return foundItem;
        }

        /// <summary>
        /// Same search as FindItemBeforeNextToXPos, but compares Data.StartTime with the searched
        /// time instead of pixel positions.
        /// </summary>
        private StoryboardBaseItem FindItemBeforeStartTime(double fSearchedStartTime, ref double fFoundStartTimeOffset)
        {
            StoryboardBaseItem foundItem = null;
            fFoundStartTimeOffset = double.MaxValue;

            for (int i = 0; i < Items.Count; i++)
            {
                StoryboardBaseItem item = Items[i] as StoryboardBaseItem;

                if (item == null || (!utils.IsVideoPictureOrThemeBackgroundItem(item.Data)))
                {
                    continue;
                }

                double dCurrOffs = fSearchedStartTime - item.Data.StartTime;

                if (dCurrOffs >= 0 && dCurrOffs <= fFoundStartTimeOffset)
                {
                    foundItem = item;
                    fFoundStartTimeOffset = dCurrOffs;
                }

                if (dCurrOffs < 0)
                {
                    break;
                }
            }

            return foundItem;
        }

        /// <summary>
        /// Converts a pixel x, made absolute first when it is relative, to a time in seconds.
        /// </summary>
        public double ScreenToTime(double fScreenXPos, bool bIsRelScreenXPos)
        {
            if (bIsRelScreenXPos)
            {
                fScreenXPos += CurrentHorizontalScrollOffset;
            }

            double fFoundItemStartOffset = double.MaxValue;

            double fCurrPos = 0;
            // Stays the full x when no item is found, so the time becomes x divided by the default
            // pixels per second, and any x ≤ 0 gives 0.
            double fCurrPosOffset = fScreenXPos;

            StoryboardBaseItem foundItem = FindItemBeforeNextToXPos(fScreenXPos, ref fFoundItemStartOffset);

            if (foundItem != null)
            {
                // Inside the item the time is interpolated linearly. For example, StartTime 10,
                // Duration 4, PreferredWidth 200 and offset 50 give 10 + 50 × 0.02 = 11 s. An
                // offset exactly at PreferredWidth still counts as inside.
                if (fFoundItemStartOffset <= foundItem.PreferredWidth)
                {
                    // In item between start and final position
                    double dLengthPerPixel = foundItem.Data.Duration / foundItem.PreferredWidth;
                    fCurrPos = foundItem.Data.StartTime + (fFoundItemStartOffset * dLengthPerPixel);
                    fCurrPosOffset = 0;
                }
                else
                {
                    // Beyond item end -> take item end and add part beyond item
                    fCurrPos = foundItem.Data.EndTime;

                    double dCurrItemScreenStart = GetItemScreenStartPos(foundItem, true);
                    // Pixels past the item's end, with the end at its index-based start plus
                    // PreferredWidth, are converted at the default pixels per second and added to
                    // EndTime.
                    fCurrPosOffset = fScreenXPos - dCurrItemScreenStart - foundItem.PreferredWidth;
                }
            }

            if (fCurrPosOffset > 0)
            {
                // Not inside or beyond an item -> add pixel offset / s_pps
                fCurrPos += fCurrPosOffset / GlobalDefines.storyboard_default_pixel_per_seconds;
            }

            return fCurrPos;
        }

        /// <summary>
        /// The inverse of ScreenToTime. It finds the last qualifying item starting at or before the
        /// time and interpolates within its duration. Past the end it extrapolates from start +
        /// PreferredWidth, and with no item it gives time × default pixels per second.
        /// </summary>
        public double TimeToScreenPos(double fTimeStamp, bool bReturnAbsolutePosition)
        {
            double fFoundStartTimeOffset = double.MaxValue;

            double foundScreenPos = 0;
            double fCurrPosOffset = fTimeStamp;

            StoryboardBaseItem foundItem = FindItemBeforeStartTime(fTimeStamp, ref fFoundStartTimeOffset);

            if (foundItem != null)
            {
                double startScreenPos = GetItemScreenStartPos(foundItem, true);

                if (fFoundStartTimeOffset <= foundItem.Data.Duration)
                {
                    // In item duration between start and end position
                    double lengthPerPixel = foundItem.Data.Duration / foundItem.PreferredWidth;
                    // For example, StartTime 10, Duration 4, PreferredWidth 200 and timestamp 11
                    // give an offset of 1 s at 0.02 s per pixel, so the result is start + 50.
                    foundScreenPos = startScreenPos + (fFoundStartTimeOffset / lengthPerPixel);
                    fCurrPosOffset = 0;
                }
                else
                {
                    // Beyond item end -> take item end and add part beyond item
                    foundScreenPos = startScreenPos + foundItem.PreferredWidth;
                    fCurrPosOffset = fTimeStamp - foundItem.Data.EndTime;
                }
            }

            if (fCurrPosOffset > 0)
            {
                foundScreenPos += fCurrPosOffset * GlobalDefines.storyboard_default_pixel_per_seconds;
            }

            if (!bReturnAbsolutePosition)
            {
                // For a relative result the scroll offset is subtracted, matching the addition in
                // ScreenToTime.
                foundScreenPos -= CurrentHorizontalScrollOffset;
            }

            return foundScreenPos;
        }

        /// <summary>
        /// Uses the container's real position inside this control while it is still in this list's
        /// visual tree. Otherwise it falls back to the index-based position of its item. A null
        /// container is logged and gives 0.
        /// </summary>
        internal double GetItemScreenStartPos(StoryboardListItem listItem, bool bReturnAbsolutePosition = true)
        {
            if (listItem != null)
            {
                // listItem may still have non-null Item with empty data, but already be unlinked from UI
                if (IsAncestorOf(listItem))
                {
                    Point p = listItem.TransformToAncestor(this).Transform(new Point(0, 0));
                    if (bReturnAbsolutePosition)
                    {
                        return p.X;
                    }
                    else
                    {
                        return p.X -CurrentHorizontalScrollOffset;
                    }
                }
                else
                {
                    return GetItemScreenStartPos(listItem.Item, bReturnAbsolutePosition);
                }
            }
            else
            {
                log.Warning("listItem is null, returning default value");
                return 0;
            }
        }
        
        protected double GetItemScreenStartPos(StoryboardBaseItem item, bool bReturnAbsolutePosition = true)
        {
            // Assumes every item has the same width, storyboard_item_width. For example, an origin
            // of 10, index 3 and width 160 give 490. ItemCollection.IndexOf returns -1 for an item
            // not in Items.
            double dTargetPos = m_ptInitialItemOffset.X + Items.IndexOf(item) * GlobalDefines.storyboard_item_width;

            if (!bReturnAbsolutePosition)
            {
                dTargetPos -= CurrentHorizontalScrollOffset;
            }

            return dTargetPos;
        }


        /// <summary>
        /// Returns the first item in the list whose utils.IsReferenceItem result matches refitem's.
        /// Returns null for a null or empty list or when nothing matches.
        /// </summary>
        private ITimelineItem getFirstIdenticalItemType(ITimelineItem refitem,List<ITimelineItem> Items)
        {
            if (Items == null || Items.Count==0)
            {
                return null;
            }
            foreach(ITimelineItem item in Items)
            {
                if(utils.IsReferenceItem(refitem.Data) == utils.IsReferenceItem(item.Data))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the item under the drag position, shifted by fPosOffset. If there is none, a
        /// position left of 0 maps to the first item and one at or past the last item's end maps to
        /// the last item; a gap between items gives null. The hovered item's DropPosition is then
        /// set to Before or After relative to its middle, unless it is the dragged item itself.
        /// </summary>
        internal StoryboardBaseItem GetUpdatedHoveredItemOnDragMode(DragEventArgs e, double fPosOffset, ITimelineItem draggedItem)
        {
            Point posLocal = e.GetPosition(this);

            posLocal.X += fPosOffset;

            StoryboardBaseItem hoveredItem = null;
            // Passes false, so the drag x is treated as relative and the scroll offset is added
            // before the hit test.
            StoryboardListItem itm = DoGetTopMostItemAtXPos(posLocal.X, false, TimelineFilterValues.FilterChainedItemData | TimelineFilterValues.FilterTransitionItemData);
            if (itm != null)
            {
                hoveredItem = itm.Item;
            }

            // Allow to drag beyond first and last item start/stop position
            if (hoveredItem == null && Items.Count > 0)
            {
                if (posLocal.X < 0)
                {
                    hoveredItem = Items[0] as StoryboardBaseItem;
                }
                else
                {
                    StoryboardBaseItem lastItem = (StoryboardBaseItem)Items[Items.Count - 1];
                    double fItemPosEnd = GetItemScreenStartPos(lastItem, true) + lastItem.PreferredWidth;

                    if (posLocal.X >= fItemPosEnd)
                    {
                        hoveredItem = lastItem;
                    }
                }
            }

            if (hoveredItem == null)
            {
                return null;
            }


            // For example, an item starting at 320 with PreferredWidth 160 splits at 400, so x =
            // 390 gives Before and x = 410 gives After.
            double splitPos = GetItemScreenStartPos(hoveredItem, true) + (hoveredItem.PreferredWidth / 2);
            if (posLocal.X < splitPos)
            {
                if (draggedItem != hoveredItem)
                {
                    hoveredItem.DropPosition = StoryboardBaseItem.ItemDropPositions.Before;
                }
            }
            else
            {
                if (draggedItem != hoveredItem)
                {
                    hoveredItem.DropPosition = StoryboardBaseItem.ItemDropPositions.After;
                }
            }

            return hoveredItem;
        }

        internal void HandleOnPreviewMouseLeftButtonUp(bool bDragDropActionEnded, List<ITimelineItem> itemsAtMousePos)
        {
            if (bDragDropActionEnded)
            {
                // Passing a null list clears the anchor and deselects every item, then notifies
                // listeners.
                UpdateSelections(null, false, false, false);
            }
            else if (m_bDragSelection)
            {
                bool bCtrl = ((Keyboard.Modifiers & ModifierKeys.Control) > 0);
                bool bShift = ((Keyboard.Modifiers & ModifierKeys.Shift) > 0);

                if (!bShift && !bCtrl)
                {
                    // Completes the selection deferred on mouse down: only the item under the
                    // mouse stays selected.
                    UpdateSelections(itemsAtMousePos, bCtrl, bShift, false);
                }
            }

            m_bDragSelection = false;
        }


        /// <summary>
        /// Returns true as soon as any StoryboardBaseItem in Items has IsHovered set. Containers
        /// set that flag on mouse enter and leave.
        /// </summary>
        internal bool CheckIsItemDraggable(bool bCheckForHoveredItems)
        {
            bool bFoundListItemInDragMode = false;

            for (int i = 0; i < Items.Count; i++)
            {
                StoryboardBaseItem item = Items[i] as StoryboardBaseItem;

                if (item == null)
                {
                    continue;
                }

                if (item.IsHovered)
                {
                    bFoundListItemInDragMode = true;
                    break;
                }
            }

            return bFoundListItemInDragMode;
        }

        /// <summary>
        /// Wraps the given item in a one-element list, cloned with Clone(false) when requested. It
        /// does not check any selection state.
        /// </summary>
        public List<ItemData> GetSelectedTransitionItems(ItemData ItemType, bool bCloneItems)
        {
            List<ItemData> ItemTypes = new List<ItemData>();

            if (bCloneItems)
            {
                ItemTypes.Add(ItemType.Clone(false));
            }
            else
            {
                ItemTypes.Add(ItemType);
            }
            return ItemTypes;
        }

        /// <summary>
        /// Returns the selected items in Items order, as clones when bCloneItems is true.
        /// </summary>
        public List<ITimelineItem> GetSelectedItems(bool bCloneItems)
        {
            List<ITimelineItem> ItemTypes = new List<ITimelineItem>();

            foreach (var item in Items)
            {
                ITimelineItem baseItem = TimelineUtils.GetItemFromListObject(item);

                if (baseItem != null)
                {
                    if (baseItem.Selected)
                    {
                        if (bCloneItems)
                        {
                            ItemTypes.Add((ITimelineItem)baseItem.Clone());
                        }
                        else
                        {
                            ItemTypes.Add(baseItem);
                        }
                    }
                }
            }
            return ItemTypes;
        }

        public void SetDragSelectionPossible(bool bIsDragSelectionPossible)
        {
            m_bDragSelection = bIsDragSelectionPossible;
        }

        public void UpdateSelections(List<ITimelineItem> ItemsAtMousePos, bool bCtrl, bool bShift, bool bMouseDown, bool bNotifyListeners=true)
        {
            ITimelineItem curSelectedBaseItem = null;

            if (ItemsAtMousePos != null && ItemsAtMousePos.Count > 0)
            {
                // Only the first entry of ItemsAtMousePos counts as the clicked item, apart from
                // the Shift search for a compatible type.
                curSelectedBaseItem = ItemsAtMousePos[0];
            }

            // A plain mouse down on an item that is already selected changes nothing and only arms
            // m_bDragSelection. A multi-selection can then be dragged, and the button-up handler
            // narrows it later if no drag happens.
            if (bMouseDown && !bShift && !bCtrl)
            {
                if (curSelectedBaseItem != null)
                {
                    if (curSelectedBaseItem.Selected)
                    {
                        m_bDragSelection = true;
                        return;
                    }
                }
            }

            // Make sure first selection is always correct
            if (m_FirstSelectedItem == null || curSelectedBaseItem == null || (!bShift && !bCtrl))
            {
                // The anchor is reset when there is none, nothing was clicked, or no modifier is
                // held. So a plain click always re-anchors, and a null list clears the anchor.
                m_FirstSelectedItem = curSelectedBaseItem;
            }
            // Make sure it is not mixed selection
            if (m_FirstSelectedItem != null && ItemsAtMousePos != null && ItemsAtMousePos.Count > 0 && bCtrl 
                && !TimelineUtils.IsSameSelectionType(m_FirstSelectedItem, ItemsAtMousePos[0]))
            {
                // Ctrl on an item of a different selection type restarts the selection: the
                // clicked item becomes the anchor, and every other item is deselected by the loop.
                m_FirstSelectedItem = ItemsAtMousePos[0];   // Change first selected item type, clear previusly selected items
                curSelectedBaseItem = m_FirstSelectedItem;

                for (int i = 0; i < Items.Count; i++)
                {
                    ITimelineItem item = (ITimelineItem)Items[i];

                    if (item != curSelectedBaseItem)
                    {
                        item.Selected = false;
                    }
                }
            }
            // In case first selected item is different type, just set the last item
            if (m_FirstSelectedItem != null && ItemsAtMousePos != null 
                && ItemsAtMousePos.Count > 0 && bShift
                && !TimelineUtils.IsSameSelectionType(m_FirstSelectedItem, ItemsAtMousePos[0]))
            {
                // With Shift on a different type, the code tries another item under the mouse that
                // matches the anchor's reference-ness. If there is none, the clicked item becomes
                // the sole selection and the method ends there.
                ITimelineItem newFirstItem = getFirstIdenticalItemType(m_FirstSelectedItem, ItemsAtMousePos);
                if (newFirstItem == null)
                {
                    m_FirstSelectedItem = ItemsAtMousePos[0];
                    curSelectedBaseItem = m_FirstSelectedItem;
                    ForceSingleItemSelection(curSelectedBaseItem, true, true);
                    return;
                }
                else
                {
                    curSelectedBaseItem = newFirstItem;
                }
            }
            
            // Normal selection with SHIFT key
            if (bShift && m_FirstSelectedItem != null && curSelectedBaseItem != null)
            {
                // The range runs from the earlier start to the later end of the anchor and the
                // clicked item. For example, anchor 2–5 s and clicked 8–10 s give the range 2 to
                // 10.
                double fRangeStart = Math.Min(m_FirstSelectedItem.Data.StartTime, curSelectedBaseItem.Data.StartTime);
                double fRangeEnd = Math.Max(
                    m_FirstSelectedItem.Data.StartTime + m_FirstSelectedItem.Data.Duration,
                    curSelectedBaseItem.Data.EndTime);

                for (int i = 0; i < Items.Count; i++)
                {
                    ITimelineItem item = (ITimelineItem)Items[i];

                    // An item is selected when its start or end lies strictly inside the range and
                    // it has the anchor's selection type; all other items are deselected. In the
                    // example, the anchor 2–5 s qualifies through its end at 5 s.
                    item.Selected = ((item.Data.StartTime > fRangeStart && item.Data.StartTime < fRangeEnd) || 
                        (item.Data.EndTime > fRangeStart && item.Data.EndTime < fRangeEnd)) &&
                        TimelineUtils.IsSameSelectionType(item, m_FirstSelectedItem);
                }

                if (bNotifyListeners)
                {
                    if (OnItemSelectionChanged != null)
                    {
                        OnItemSelectionChanged.Invoke(this, new TimelinePanel.Events.ItemSelectionChangedEventArgs(SortIndex, false));
                    }
                }
                return;
            }

            for (int i = 0; i < Items.Count; i++)
            {
                StoryboardBaseItem item = (StoryboardBaseItem)Items[i];

                if (item == curSelectedBaseItem)
                {
                    // A plain click selects only the clicked item. Ctrl toggles the clicked item,
                    // but it can only turn on when its type matches the anchor, and Ctrl leaves
                    // the other items as they are.
                    item.Selected = bCtrl ? (!item.Selected && TimelineUtils.IsSameSelectionType(item, m_FirstSelectedItem)) : TimelineUtils.IsSameSelectionType(item, m_FirstSelectedItem);
                }
                else
                {
                    if (!bCtrl)
                    {
                        item.Selected = false;
                    }
                }
            }

            if (bNotifyListeners)
            {
                OnItemSelectionChanged?.Invoke(this, new TimelinePanel.Events.ItemSelectionChangedEventArgs(SortIndex, false));
            }
        }

        /// <summary>
        /// With bNeedSingleItemOnly, only itemToSelect stays selected. Otherwise it is added to the
        /// current selection. The flag is also passed on in the event args.
        /// </summary>
        public void ForceSingleItemSelection(ITimelineItem itemToSelect, bool bNeedSingleItemOnly, bool bNotifyListeners = true)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                StoryboardBaseItem item = (StoryboardBaseItem)Items[i];

                if (bNeedSingleItemOnly)
                {
                    item.Selected = (item == itemToSelect);
                }
                else
                {
                    item.Selected = (item == itemToSelect) || item.Selected;
                }
            }


            if (bNotifyListeners)
            {
                if (OnItemSelectionChanged != null)
                {
                    OnItemSelectionChanged.Invoke(this, new TimelinePanel.Events.ItemSelectionChangedEventArgs(SortIndex, bNeedSingleItemOnly));
                }
            }

        }

        /// <summary>
        /// Returns the data item of the topmost matching container in the SEARCH_DELTA band, or
        /// null.
        /// </summary>
        public ITimelineItem GetTopMostItemAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter)
        {
            StoryboardListItem listitm = DoGetTopMostItemAtXPos(fScreenXPos, bIsAbsoluteScreenPosGiven, nFilter);
            if (listitm == null)
            {
                return null;
            }
            return listitm.Item;
        }

        public ITimelineItem GetTopMostItemAtPoint(Point pt, TimelineFilterValues nFilter)
        {
            StoryboardListItem listitm = DoGetTopMostItemAtPoint(pt, nFilter);
            if (listitm == null)
            {
                return null;
            }
            return listitm.Item;
        }

        /// <summary>
        /// Containers without a StoryboardBaseItem are left out of the result.
        /// </summary>
        public List<ITimelineItem> GetItemsAtPoint(Point pt, TimelineFilterValues nFilter)
        {
            List<ITimelineItem> ret = new List<ITimelineItem>();

            foreach (StoryboardListItem s in DoGetItemsAtPoint(pt, nFilter))
            {
                StoryboardBaseItem baseitm = s.Item;
                if(baseitm != null)
                {
                    ret.Add(baseitm);
                }
            }

            return ret;
        }

        /// <summary>
        /// A relative x is made absolute here because GetItemsAtXRange expects absolute positions.
        /// </summary>
        public List<ITimelineItem> GetItemsAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter)
        {
            List<ITimelineItem>ret = new List<ITimelineItem>();

            if (!bIsAbsoluteScreenPosGiven)
            {
                fScreenXPos += CurrentHorizontalScrollOffset;
            }

            // Searches a band of SEARCH_DELTA on each side of x.
            foreach (StoryboardListItem s in GetItemsAtXRange(fScreenXPos, SEARCH_DELTA, nFilter))
            {
                StoryboardBaseItem baseitm = s.Item;
                if (baseitm != null)
                {
                    ret.Add(baseitm);
                }
            }

            return ret;
        }

        #endregion
    }
}
