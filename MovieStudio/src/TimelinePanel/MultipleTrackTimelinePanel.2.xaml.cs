/*
 * Hosts a stack of drag-and-drop timeline tracks next to a time panel and a scroll viewer. Callers
 * go through it to add tracks, query and edit items, and convert between screen positions and
 * time. Each track's events arrive at handlers here, which either re-raise them with this panel as
 * sender or coordinate across tracks: the largest duration, single selection, and the nearest snap
 * offset. Tracks are inserted at the front of the child collection, so child order runs opposite
 * to track index, and several methods convert between the two. BeginUpdate and EndUpdate bracket
 * bulk changes, holding back organize notifications until one is raised at the end, and the time
 * panel's offset is kept in step with the scroll viewer's horizontal offset.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MovieStudio.TimelinePanel.Events;
using MovieStudio.TimelinePanel.InnerItems;
using MovieStudio.Classes;
using System.Collections.Generic;
using Xceed.Wpf.Toolkit;
using MovieStudio.Interfaces;

namespace MovieStudio.TimelinePanel
{
    /// <summary>
    /// Interaktionslogik für MultipleTrackTimelinePanel.xaml
    /// </summary>
    public partial class MultipleTrackTimelinePanel : StackPanel
    {
        /// <summary>
        /// Classifies a point for hit testing as outside, over the time panel, or over one of the
        /// tracks; GetEventPositionForPoint decides which case applies.
        /// </summary>
        public enum MouseEventPosition
        {
            MouseEventPosition_Outside,
            MouseEventPosition_OverTimePanel,
            MouseEventPosition_OverTrack
        };

        /// <summary>
        /// These events are re-raised from the tracks with this panel as sender. OnOrganizeItems is
        /// held back while an update is in progress, and it carries null event args when this
        /// panel's own bulk methods raise it.
        /// </summary>
        public event EventHandler OnOrganizeItems;
        public event System.EventHandler<DragDropStateChangedEventArgs> OnDragDropState;
        public event System.EventHandler<ItemActionEventArgs> OnItemAction;

        //variables
        private double m_fTotalDuration;
        /// <summary>
        /// Set between BeginUpdate and EndUpdate; while it is true, organize notifications from
        /// tracks are swallowed. It is a plain flag rather than a counter, so after nested
        /// BeginUpdate calls the first EndUpdate unblocks.
        /// </summary>
        private Boolean m_bBlockUpdate;

        public MultipleTrackTimelinePanel()
        {
            InitializeComponent();
            m_bBlockUpdate = false;
        }

        public InnerTimePanel TimePanel
        {
            get { return innerTimePanel; }
        }

        public ScrollViewer ScrollViewer
        {
            get { return innerScrollViewer; }
        }

        /// <summary>
        /// The new track's index is the current number of tracks, so the first track gets 0 and
        /// each later one the next number. Every track event is then wired to this panel's handlers
        /// so that the cross-track coordination works.
        /// </summary>
        public InnerDragDropPanel AddTrack(ICursorHandlingProvider cursorHandlingProvider)
        {
            InnerDragDropPanel dragDropPanel = new InnerDragDropPanel(innerScrollViewer, cursorHandlingProvider, InnerStackPanel.Children.Count);

            // TryFindResource returns null when the brush is not defined, so the track is left
            // without a background instead of throwing.
            dragDropPanel.Background = (System.Windows.Media.Brush)this.TryFindResource("TimelineTrackBackgroundBrush");

            dragDropPanel.Height = GlobalDefines.timeline_height;
            // A 1-pixel bottom margin separates adjacent tracks.
            dragDropPanel.Margin = new Thickness(0, 0, 0, 1);

            dragDropPanel.OnItemOrganizedHandler += new EventHandler(dragDropPanel_OnOrganizeItem);
            dragDropPanel.OnItemAction += new System.EventHandler<ItemActionEventArgs>(dragDropPanel_OnItemAction);
            dragDropPanel.OnDragDropState += new System.EventHandler<DragDropStateChangedEventArgs>(dragDropPanel_OnDragDropState);
            dragDropPanel.OnCheckGetMaxDuration += new OverlayItemOrganizer.CheckGetMaxDurationCallback(dragDropPanel_OnCheckGetMaxDuration);
            dragDropPanel.OnSelectionChanged += new System.EventHandler<ItemSelectionChangedEventArgs>(dragDropPanel_OnSelectionChanged);
            dragDropPanel.OnSnapToReferencePosition += new System.EventHandler<SnapToReferencePositionEventArgs>(dragDropPanel_OnSnapToReferencePosition);

            // Inserting at child index 0 puts the newest track first, which makes child order the
            // reverse of track index. With three tracks, track 2 sits at child 0 and track 0 sits
            // at child 2.
            InnerStackPanel.Children.Insert(0, dragDropPanel);
            return dragDropPanel;
        }

        public int NumTracks
        {
            get { return InnerStackPanel.Children.Count; }
        }

        /// <summary>
        /// The UI-elements are sorted inverted in contrast to the track order.
        /// Below methods can be used to convert between both orders.
        /// </summary>
        /// <param name="nTrackIndex"></param>
        /// <returns>Index of the selected track in the children collection</returns>
        public int ConvertTrackIndexToChildIndex(int nTrackIndex)
        {
            if (nTrackIndex < 0 || nTrackIndex >= InnerStackPanel.Children.Count)
            {
                return -1;
            }

            // Example: with 4 tracks, track index 0 maps to child 3 and track index 3 maps to
            // child 0. The same formula converts a child index back to a track index.
            return InnerStackPanel.Children.Count - nTrackIndex - 1;
        }

        /// <summary>
        /// Returns null for an out-of-range track index instead of throwing.
        /// </summary>
        public InnerDragDropPanel GetTrackByTrackIndex(int nTrackIndex)
        {
            int nChildIndex = ConvertTrackIndexToChildIndex(nTrackIndex);
            if (nChildIndex < 0)
            {
                return null;
            }

            return GetTrackAt(nChildIndex);
        }

        /// <summary>
        /// Returns the track at the specified position in the interal Children-collection.
        /// This can have a different order as the real track index!
        /// </summary>
        /// <param name="nChildIndex"></param>
        /// <returns></returns>
        public InnerDragDropPanel GetTrackAt(int nChildIndex)
        {
            if (nChildIndex < 0 || nChildIndex >= InnerStackPanel.Children.Count)
            {
                return null;
            }

            return InnerStackPanel.Children[nChildIndex] as InnerDragDropPanel;
        }

        /// <summary>
        /// trackPos receives a child index, usable with GetTrackAt, not a track index.
        /// mousePosOnPanel receives the point relative to the element that matched.
        /// </summary>
        public MouseEventPosition GetEventPositionForPoint(Point ptOnThisElement, ref int trackPos, ref Point mousePosOnPanel)
        {
            trackPos = -1;
            mousePosOnPanel = this.TranslatePoint(ptOnThisElement, innerTimePanel);
            // Points left or right of the time panel's width, or above its top edge, count as
            // outside whatever the tracks are.
            if (mousePosOnPanel.X < 0 || mousePosOnPanel.X >= innerTimePanel.ActualWidth || mousePosOnPanel.Y < 0)
            {
                return MouseEventPosition.MouseEventPosition_Outside;
            }

            // At this line X is already within the width, so the height test decides whether the
            // time panel is hit. trackPos is then set to the last child, which is the track with
            // index 0.
            if (mousePosOnPanel.X >= 0 && mousePosOnPanel.X < innerTimePanel.ActualWidth && mousePosOnPanel.Y >= 0 && mousePosOnPanel.Y < innerTimePanel.ActualHeight)
            {
                trackPos = InnerStackPanel.Children.Count - 1;
                return MouseEventPosition.MouseEventPosition_OverTimePanel;
            }

            // Before any track is tested, the point must also lie within the scroll viewer's
            // visible viewport, so tracks scrolled out of view cannot match.
            mousePosOnPanel = this.TranslatePoint(ptOnThisElement, innerScrollViewer);
            if (mousePosOnPanel.X >= 0 && mousePosOnPanel.X <= innerScrollViewer.ViewportWidth && mousePosOnPanel.Y >= 0 && mousePosOnPanel.Y <= innerScrollViewer.ViewportHeight)
            {
                // Tracks are tested in child order, and the first one whose vertical extent
                // contains the point wins. Only a left-hand X bound is checked against the track.
                for (int i = 0; i < InnerStackPanel.Children.Count; i++)
                {
                    InnerDragDropPanel dragPanel = InnerStackPanel.Children[i] as InnerDragDropPanel;
                    if (dragPanel != null)
                    {
                        mousePosOnPanel = this.TranslatePoint(ptOnThisElement, dragPanel);
                        if (mousePosOnPanel.X >= 0 && mousePosOnPanel.Y >= 0 && mousePosOnPanel.Y <= dragPanel.ActualHeight)
                        {
                            trackPos = i;
                            return MouseEventPosition.MouseEventPosition_OverTrack;
                        }
                    }
                }
            }

            // When nothing matches, mousePosOnPanel holds whichever translation was computed last.
            return MouseEventPosition.MouseEventPosition_Outside;
        }

        #region inner-event-handling

        /// <summary>
        /// Forwards an organize notification unless an update is in progress. It then realigns the
        /// time panel with the scroll viewer's horizontal offset so that the two stay in step after
        /// items move.
        /// </summary>
        private void dragDropPanel_OnOrganizeItem(object sender, EventArgs e)
        {
            if (m_bBlockUpdate)
            {
                return;
            }

            if (OnOrganizeItems != null)
            {
                OnOrganizeItems(this, e);
            }

            innerTimePanel.SetOffset(innerScrollViewer.HorizontalOffset);
        }

        private void dragDropPanel_OnDragDropState(object sender, DragDropStateChangedEventArgs e)
        {
            if (OnDragDropState != null)
            {
                OnDragDropState(this, e);
            }
        }

        private void dragDropPanel_OnItemAction(object sender, ItemActionEventArgs e)
        {
            if (OnItemAction != null)
            {
                OnItemAction(this, e);
            }
        }

        /// <summary>
        /// A track calls this when it proposes a new duration. The result is the largest of that
        /// proposal and every other track's current duration, and it is cached in m_fTotalDuration,
        /// which GetTotalDuration returns. The sender is skipped so that its old duration cannot
        /// outweigh its proposal. Example: the sender proposes 12 and the other tracks report 8.5
        /// and 15, so the result is 15.
        /// </summary>
        private double dragDropPanel_OnCheckGetMaxDuration(object sender, Double fNewDuration)
        {
            m_fTotalDuration = fNewDuration;

            // The foreach cast requires every child to be an InnerDragDropPanel; any other element
            // type would throw InvalidCastException.
            foreach (InnerDragDropPanel dragDropPanel in InnerStackPanel.Children)
            {
                if (dragDropPanel == sender)
                {
                    continue;
                }

                double fTempDuration = dragDropPanel.GetTotalDuration();

                if (fTempDuration > m_fTotalDuration)
                {
                    m_fTotalDuration = fTempDuration;
                }
            }

            return m_fTotalDuration;
        }

        /// <summary>
        /// Only forced single selections are propagated. Every track other than the source, matched
        /// by TrackIndex, has its selection cleared by being passed a null item.
        /// </summary>
        private void dragDropPanel_OnSelectionChanged(object sender, ItemSelectionChangedEventArgs e)
        {
            if (!e.IsSingleSelctionForced)
            {
                return;
            }

            foreach (InnerDragDropPanel dragDropPanel in InnerStackPanel.Children)
            {
                if (dragDropPanel.TrackIndex != e.SourceTrackIndex)
                {
                    dragDropPanel.ForceSingleItemSelection(null, true, false);
                }
            }
        }

        /// <summary>
        /// Asks each track for a snap offset to the reference position and keeps the one with the
        /// smallest absolute value. Because the search starts as invalid with double.MaxValue, the
        /// first offset found is always accepted. Example: tracks report -3 and 2, so the result is
        /// 2. On equal magnitudes the earlier child wins because the comparison is strict. If no
        /// track finds an offset, IsSnapOffsetValid stays false.
        /// </summary>
        public void dragDropPanel_OnSnapToReferencePosition(object sender, SnapToReferencePositionEventArgs e)
        {
            e.IsSnapOffsetValid = false;
            e.SnapOffset = double.MaxValue;

            double fSnapOffset = 0;

            foreach (InnerDragDropPanel dragDropPanel in InnerStackPanel.Children)
            {
                if (dragDropPanel.SnapOffsetForReferencePointFound(e.ReferencePosition, out fSnapOffset))
                {
                    if ((!e.IsSnapOffsetValid) || (Math.Abs(fSnapOffset) < Math.Abs(e.SnapOffset)))
                    {
                        e.IsSnapOffsetValid = true;
                        e.SnapOffset = fSnapOffset;
                    }
                }
            }
        }

        #endregion inner-event-handling
        #region public-methods

        /// <summary>
        /// Returns true as soon as one track reports items, and false when there are no tracks.
        /// </summary>
        public Boolean HasTrackItems
        {
            get
            {
                foreach (InnerDragDropPanel dragDropPanel in InnerStackPanel.Children)
                {
                    if (dragDropPanel.HasItems)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public void UpdateItemsOnCursorPositionChanged(double fCursorTimePosition)
        {
            foreach (InnerDragDropPanel dragDropPanel in InnerStackPanel.Children)
            {
                dragDropPanel.UpdateItemsOnCursorPositionChanged(fCursorTimePosition);
            }
        }

        /// <summary>
        /// Tracks are searched in child order, so the most recently added track, which has the
        /// highest index, is tried first, and the first hit is returned. A result that is not a
        /// TimelineBaseItem becomes null through the as cast, and the search moves on to the next
        /// track.
        /// </summary>
        public ITimelineItem GetTopMostItemAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter)
        {
            for (int i = 0; i < InnerStackPanel.Children.Count; i++)
            {
                InnerDragDropPanel dragDropPanel = InnerStackPanel.Children[i] as InnerDragDropPanel;
                if (dragDropPanel == null)
                {
                    continue;
                }

                TimelineBaseItem topMostItem = dragDropPanel.GetTopMostItemAtXPos(fScreenXPos, bIsAbsoluteScreenPosGiven, nFilter) as TimelineBaseItem;
                if (topMostItem != null)
                {
                    return topMostItem;
                }
            }

            return null;
        }

        /// <summary>
        /// The track is chosen from the item's TimeLineTrackIndex. A null item, or an index with no
        /// track, falls back to child 0, which is the track with the highest index. A non-null item
        /// must be a TimelineBaseItem, or the cast throws InvalidCastException.
        /// </summary>
        public void ForceSingleItemSelection(ITimelineItem itemToSelect, Boolean bNeedSingleItemOnly)
        {
            int nChildIndex = 0; //Default to top track
            if (itemToSelect != null)
            {
                nChildIndex = ConvertTrackIndexToChildIndex(((TimelineBaseItem)itemToSelect).TimeLineTrackIndex);
            }

            if (nChildIndex < 0)
            {
                nChildIndex = 0;
            }

            InnerDragDropPanel dragDropPanel = GetTrackAt(nChildIndex);
            if (dragDropPanel == null)
            {
                return;
            }

            dragDropPanel.ForceSingleItemSelection(itemToSelect, bNeedSingleItemOnly, true);
        }

        /// <summary>
        /// Uses the same hit test as mouse handling. Only a point over a track counts, and the
        /// point passed to that track is already relative to it.
        /// </summary>
        public Boolean IsAnyItemAtPos(MouseEventArgs e, TimelineFilterValues nFilter)
        {
            if (e == null)
            {
                return false;
            }

            Point mousePosOnPanel = new Point();
            int trackPos = -1;
            MouseEventPosition nMouseEventPosition = GetEventPositionForPoint(e.GetPosition(this), ref trackPos, ref mousePosOnPanel);
            if (nMouseEventPosition != MouseEventPosition.MouseEventPosition_OverTrack)
            {
                return false;
            }

            InnerDragDropPanel dragDropPanel = GetTrackAt(trackPos);
            return (dragDropPanel != null) && dragDropPanel.IsAnyItemAtPos(mousePosOnPanel, nFilter);
        }

        /// <summary>
        /// Here and in the other item lookups, an item's SortIndex is treated as its track index,
        /// so an item whose SortIndex has no track is ignored.
        /// </summary>
        public void UpdateItemData(Interop.ItemData.ItemData item)
        {
            if (item == null)
            {
                return;
            }

            InnerDragDropPanel dragDropPanel = GetTrackByTrackIndex(item.SortIndex);
            if (dragDropPanel == null)
            {
                return;
            }

            dragDropPanel.UpdateItemData(item);
        }

        /// <summary>
        /// Adds up the item counts of all tracks; the result is 0 when there are no tracks.
        /// </summary>
        public int GetItemCount()
        {
            int nItemCount = 0;

            foreach (InnerDragDropPanel dragDropPanel in InnerStackPanel.Children)
            {
                nItemCount += dragDropPanel.GetItemCount();
            }

            return nItemCount;
        }

        /// <summary>
        /// Results are concatenated in child order, so items from the highest track index come
        /// first.
        /// </summary>
        public List<Interop.ItemData.ItemData> GetSelectedItemsOfSameType(Interop.ItemData.ItemData item)
        {
            List<Interop.ItemData.ItemData> selectedItems = new List<Interop.ItemData.ItemData>();

            foreach (InnerDragDropPanel dragDropPanel in InnerStackPanel.Children)
            {
                selectedItems.AddRange(dragDropPanel.GetSelectedItemsOfSameType(item));
            }

            return selectedItems;
        }

        /// <summary>
        /// Items are collected in child order, highest track index first.
        /// </summary>
        public List<Interop.ItemData.ItemData> GetItemsAtTimestamp(double fTimestamp)
        {
            List<Interop.ItemData.ItemData> items = new List<Interop.ItemData.ItemData>();

            foreach (InnerDragDropPanel dragDropPanel in InnerStackPanel.Children)
            {
                items.AddRange(dragDropPanel.GetItemsAtTimestamp(fTimestamp));
            }

            return items;
        }

        /// <summary>
        /// Walks the children backwards so that items come out in ascending track order, track 0
        /// first. GetTimestampForSkipPosition uses this list.
        /// </summary>
        public List<Interop.ItemData.ItemData> GetAllItems()
        {
            List<Interop.ItemData.ItemData> items = new List<Interop.ItemData.ItemData>();

            for (int t = InnerStackPanel.Children.Count - 1; t >= 0; t--)
            {
                InnerDragDropPanel dragDropPanel = InnerStackPanel.Children[t] as InnerDragDropPanel;
                if (dragDropPanel != null)
                {
                    items.AddRange(dragDropPanel.GetAllItems());
                }
            }

            return items;
        }

        /// <summary>
        /// Returns the value cached in m_fTotalDuration by the last duration check a track
        /// requested; it is 0 until the first such check.
        /// </summary>
        public double GetTotalDuration()
        {
            return m_fTotalDuration;
        }

        /// <summary>
        /// Returns null for a null item or when the item's SortIndex has no track.
        /// </summary>
        public Object GetDataContextFromItemData(Interop.ItemData.ItemData item)
        {
            if (item == null)
            {
                return null;
            }

            InnerDragDropPanel dragDropPanel = GetTrackByTrackIndex(item.SortIndex);
            if (dragDropPanel != null)
            {
                return dragDropPanel.GetDataContextFromItemData(item);
            }

            return null;
        }

        /// <summary>
        /// The block flag is set before each track begins its own update, so organize notifications
        /// raised inside the bracket are not forwarded.
        /// </summary>
        public void BeginUpdate()
        {
            m_bBlockUpdate = true;

            for (int i = 0; i < InnerStackPanel.Children.Count; i++)
            {
                InnerDragDropPanel dragDropPanel = InnerStackPanel.Children[i] as InnerDragDropPanel;
                if (dragDropPanel != null)
                {
                    dragDropPanel.BeginUpdate();
                }
            }
        }

        public void EndUpdate()
        {
            // The flag is cleared first so that the single organize notification at the end is not
            // swallowed.
            m_bBlockUpdate = false;

            for (int i = 0; i < InnerStackPanel.Children.Count; i++)
            {
                InnerDragDropPanel dragDropPanel = InnerStackPanel.Children[i] as InnerDragDropPanel;
                if (dragDropPanel != null)
                {
                    dragDropPanel.EndUpdate(false);
                }
            }

            // One combined notification replaces those suppressed during the update, and
            // subscribers receive null event args.
            dragDropPanel_OnOrganizeItem(this, null);
        }

        /// <summary>
        /// The old item's SortIndex picks the track. Nothing happens for a null request, a null old
        /// item, or a missing track.
        /// </summary>
        public void ReplaceItem(TimelineUtils.ReplaceItem replaceItem, Boolean bReorganizeItems)
        {
            if (replaceItem == null || replaceItem.OldItem == null)
            {
                return;
            }

            InnerDragDropPanel dragDropPanel = GetTrackByTrackIndex(replaceItem.OldItem.SortIndex);
            if (dragDropPanel != null)
            {
                dragDropPanel.ReplaceItem(replaceItem, bReorganizeItems);
            }
        }

        /// <summary>
        /// Items are grouped per track so that each track removes its share in one call and
        /// organizes once, and a single panel-level notification follows.
        /// </summary>
        public void DeleteItems(List<Interop.ItemData.ItemData> items, Boolean bReorganizeItems)
        {
            if (items == null || items.Count < 1)
            {
                return;
            }

            //Sort items by timeline track
            List<List<Interop.ItemData.ItemData>> groupedItems = new List<List<Interop.ItemData.ItemData>>();
            // Builds a list indexed by SortIndex and grows it as needed. Example: SortIndex values
            // 2, 0, 2 give three groups, with group 1 left empty. SortIndex must be non-negative,
            // because a negative index makes the list indexer throw.
            foreach (Interop.ItemData.ItemData item in items)
            {
                int nSortIndex = item.SortIndex;

                while (groupedItems.Count <= nSortIndex)
                {
                    groupedItems.Add(new List<Interop.ItemData.ItemData>());
                }

                groupedItems[nSortIndex].Add(item);
            }

            // Empty groups, and groups whose index has no track, are skipped.
            for (int t = 0; t < groupedItems.Count; t++)
            {
                List<Interop.ItemData.ItemData> itemsForTrack = groupedItems[t];

                if (itemsForTrack == null || itemsForTrack.Count < 1)
                {
                    continue;
                }

                InnerDragDropPanel dragDropPanel = GetTrackByTrackIndex(t);
                if (dragDropPanel == null)
                {
                    continue;
                }

                // Deleting and organizing are separate steps for each track. The panel-level
                // notification is raised only once, after all tracks are done.
                dragDropPanel.DeleteItems(itemsForTrack, false);
                dragDropPanel.HandleOrganizeItems(false);
            }

            dragDropPanel_OnOrganizeItem(this, null);
        }

        /// <summary>
        /// Removes all items from all tracks
        /// </summary>
        public void RemoveAllItems()
        {
            for (int i = 0; i < InnerStackPanel.Children.Count; i++)
            {
                InnerDragDropPanel dragDropPanel = InnerStackPanel.Children[i] as InnerDragDropPanel;
                if (dragDropPanel != null)
                {
                    dragDropPanel.RemoveAllItems(false);
                }
            }

            // One organize notification covers every track, with null event args.
            dragDropPanel_OnOrganizeItem(this, null);
        }

        /// <summary>
        /// Sets DraggingAllowed-Flag on all tracks to the given value
        /// </summary>
        /// <param name="bAllowed"></param>
        public void SetDraggingAllowed(Boolean bAllowed)
        {
            for (int i = 0; i < InnerStackPanel.Children.Count; i++)
            {
                InnerDragDropPanel dragDropPanel = InnerStackPanel.Children[i] as InnerDragDropPanel;
                if (dragDropPanel != null)
                {
                    dragDropPanel.DraggingAllowed = bAllowed;
                }
            }
        }

        /// <summary>
        /// Every track except the one whose TrackIndex matches the notifier finishes its
        /// drag-and-drop handling; the notifier itself is left out.
        /// </summary>
        public void HandleDragAndDropEnd(int nNotifierTrackId)
        {
            for (int i = 0; i < InnerStackPanel.Children.Count; i++)
            {
                InnerDragDropPanel dragDropPanel = InnerStackPanel.Children[i] as InnerDragDropPanel;
                if (dragDropPanel != null && dragDropPanel.TrackIndex != nNotifierTrackId)
                {
                    dragDropPanel.HandleDragAndDropEnd();
                }
            }
        }

        /// <summary>
        /// Skip2End returns the cached total duration directly. Every other skip position is
        /// resolved by TimelineUtils from all items, listed in track order.
        /// </summary>
        public double GetTimestampForSkipPosition(SkipPositions skipPos, double fCursorPosition, double fDefaultTimeStamp = -1.0)
        {
            if (skipPos == SkipPositions.Skip2End)
            {
                return GetTotalDuration();
            }
            else
            {
                List<Interop.ItemData.ItemData> items = GetAllItems();
                return TimelineUtils.FindTimestampForSkipPosition(skipPos, fCursorPosition, fDefaultTimeStamp, items);
            }
        }

        /// <summary>
        /// Realigns the time panel after the scroll viewer has scrolled.
        /// </summary>
        public void UpdateScrollPos()
        {
            innerTimePanel.SetOffset(innerScrollViewer.HorizontalOffset);
        }

        /// <summary>
        /// The time panel and every track get the same scale so that their positions stay aligned.
        /// </summary>
        public void setScale(double fScale)
        {
            innerTimePanel.setScale(fScale);
            foreach (InnerDragDropPanel dragDropPanel in InnerStackPanel.Children)
            {
                dragDropPanel.setScale(fScale);
            }
        }
        
        /// <summary>
        /// Get the offset and size of the currently displayed view area of the timeline
        /// </summary>
        /// <returns>View area of the timeline as rect</returns>
        public Rect GetViewPortRect()
        {
            return new Rect(innerScrollViewer.HorizontalOffset, innerScrollViewer.VerticalOffset, innerScrollViewer.ViewportWidth, innerScrollViewer.ViewportHeight);
        }

        /// <summary>
        /// Scroll the timeline to the given horizontal offset
        /// </summary>
        /// <param name="fOffset">Offset in display pixels</param>
        /// <returns>The scroll position that could actually be set, in display pixels</returns>
        public double ScrollToHorizontalOffset(double fOffset)
        {
            // WPF applies scroll requests during layout, so UpdateLayout is forced before
            // HorizontalOffset is read. The value read is the offset after clamping to the
            // scrollable range, and it is both passed to the time panel and returned.
            innerScrollViewer.ScrollToHorizontalOffset(fOffset);
            innerScrollViewer.UpdateLayout();
            innerTimePanel.SetOffset(innerScrollViewer.HorizontalOffset);
            return innerScrollViewer.HorizontalOffset;
        }

        /// <summary>
        /// Returns the topmost item at the given event point
        /// </summary>
        /// <param name="pt"></param>
        /// <param name="ptRelToElement"></param>
        /// <param name="nTrackIdx"></param>
        /// <param name="nFilter"></param>
        /// <returns></returns>
        public ITimelineItem GetTopMostItemAtEventPoint(Point pt, MultipleTrackTimelinePanel.MouseEventPosition ptRelToElement, int nTrackIdx, TimelineFilterValues nFilter)
        {
            ITimelineItem itemAtMouseDown = null;

            // nTrackIdx is a child index, such as trackPos from GetEventPositionForPoint.
            // GetTrackAt returns null for an out-of-range index, so the index must be valid when
            // the point is over a track. Over the time panel only X matters, and it is taken as
            // relative to the visible area.
            if (ptRelToElement == MultipleTrackTimelinePanel.MouseEventPosition.MouseEventPosition_OverTrack && nTrackIdx >= 0)
            {
                itemAtMouseDown = GetTrackAt(nTrackIdx).GetTopMostItemAtPoint(pt, nFilter);
            }
            else if (ptRelToElement == MultipleTrackTimelinePanel.MouseEventPosition.MouseEventPosition_OverTimePanel)
            {
                itemAtMouseDown = GetTopMostItemAtXPos(pt.X, false, nFilter);
            }

            return itemAtMouseDown;
        }
        #endregion

        #region screent-to-abs-conversion

        /// <summary>
        /// A relative position is measured from the visible left edge, so the horizontal scroll
        /// offset is added to make it absolute before conversion. Example: an offset of 200 and a
        /// relative position of 50 give an absolute position of 250.
        /// </summary>
        public double ScreenToTime(double fScreenXPos, Boolean bIsRelScreenXPos, double fScale)
        {
            if (bIsRelScreenXPos)
            {
                fScreenXPos += innerScrollViewer.HorizontalOffset;
            }

            return TimelineUtils.ScreenToTime(fScreenXPos, fScale);
        }

        /// <summary>
        /// This is the inverse of ScreenToTime. The absolute position is computed first, and the
        /// scroll offset is subtracted only when a position relative to the visible area is wanted.
        /// </summary>
        public double TimeToScreenPos(double fTimeStamp, bool bReturnAbsolutePosition, double fScale)
        {
            double fScreenPos = TimelineUtils.TimeToScreenPos(fTimeStamp, fScale);

            if (!bReturnAbsolutePosition)
            {
                fScreenPos = fScreenPos - innerScrollViewer.HorizontalOffset;
            }

            return fScreenPos;
        }

        /// <summary>
        /// Any access through this type throws InvalidOperationException, even a read, so tracks
        /// can only be added through AddTrack. A reference typed as StackPanel still reaches the
        /// base collection, because new hides the property rather than overriding it.
        /// </summary>
        public new UIElementCollection Children
        {
            get
            {
                //prevent adding direct children, as we have to manage the added panels ourselfs 
                throw new InvalidOperationException();
            }
        }
        #endregion screen-to-abs-conversion
    }
}
