/*
 * Hosts several timeline tracks in one grid and joins them with a shared time ruler, a shared
 * background panel and a header column. AddTrack builds one InnerDragDropPanel per track inside
 * ItemsForegroundPanel, subscribes to its events and re-raises most of them with this panel as
 * sender. Calls from outside are routed to one track by an item's SortIndex, or sent to every
 * track in child order, with the results merged. Per-track layout data in m_aTrackInfos drives the
 * sub-track create, resize and cleanup methods, which keep the header, background and track panels
 * in step. BeginUpdate and EndUpdate must be called as a pair, because while the block flag is
 * set, organize notifications and scroll syncing stop.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MovieStudio.TimelinePanel
{
    /// <summary>
    /// Interaction logic for MultipleTrackTimelinePanel.xaml
    /// </summary>
    public partial class MultipleTrackTimelinePanel : Grid, 
                                                      Interfaces.ITimeConverter,
                                                      Interfaces.ITrackSynchronizer,
                                                      Interfaces.ITrackButtonListener
    {
        /// <summary>
        /// Longest duration across all tracks, as last worked out by
        /// dragDropPanel_OnCheckGetMaxDuration; GetTotalDuration returns this cached value and
        /// nothing else recomputes it.
        /// </summary>
        private double m_fTotalDuration;
        /// <summary>
        /// Set between BeginUpdate and EndUpdate; while true, dragDropPanel_OnOrganizeItem returns
        /// at once, so neither OnOrganizeItems nor the scroll sync runs.
        /// </summary>
        private bool m_bBlockUpdate;

        /// <summary>
        /// One entry per AddTrack call, added in the same order as the track panels, so an index
        /// here matches a child index in ItemsForegroundPanel.
        /// </summary>
        private List<Interfaces.TrackInfo> m_aTrackInfos;

        /// <summary>
        /// Created on the first AddTrack call and placed in itemsBackgroundPanelBorder; later calls
        /// reuse it.
        /// </summary>
        private ItemsBackgroundPanel m_ItemsBackgroundPanel;
        /// <summary>
        /// Taken from the header scroll viewer's Border on the first AddTrack call, or created
        /// there if the Border is empty.
        /// </summary>
        private HeaderStackPanel m_HeaderStackPanel;
        /// <summary>
        /// Captured on the first AddTrack call only; the organize handler and UpdateScrollPos use
        /// it to mirror the vertical scroll of innerScrollViewer.
        /// </summary>
        private ScrollViewer m_HeaderScrollViewer;



        /// <summary>
        /// Raised, with this panel as sender, after a track reorganizes its items, or once at the
        /// end of EndUpdate, DeleteItems and RemoveAllItems; it is suppressed while updates are
        /// blocked.
        /// </summary>
        public event System.EventHandler OnOrganizeItems;

        public event System.EventHandler<Events.DragDropStateChangedEventArgs> OnDragDropState;

        public event System.EventHandler<Events.ItemActionEventArgs> OnItemAction;

        public event System.EventHandler<Events.UriItemDroppedEventArgs> OnUriItemDropped;



        /// <summary>
        /// The track info list is created before InitializeComponent, so it already exists while
        /// the XAML-defined elements are being built.
        /// </summary>
        public MultipleTrackTimelinePanel()
        {
            m_aTrackInfos = new List<Interfaces.TrackInfo>();

            InitializeComponent();

            m_bBlockUpdate = false;
        }

        /// <summary>
        /// The shared time ruler that sits above all tracks and follows the horizontal scroll
        /// offset.
        /// </summary>
        public InnerTimePanel TimePanel
        {
            get
            {
                return innerTimePanel;
            }
        }

        /// <summary>
        /// The scroll viewer that holds every track; its offsets drive the ruler and the header
        /// scroll.
        /// </summary>
        public ScrollViewer ScrollViewer
        {
            get
            {
                return innerScrollViewer;
            }
        }

        /// <summary>
        /// Marks the preview wheel event as handled and raises a fresh MouseWheelEvent, with the
        /// same device, timestamp and delta, directly on innerScrollViewer, so the scroll viewer
        /// gets the wheel input itself.
        /// </summary>
        private void InnerScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            e.Handled = true;

            System.Windows.Input.MouseWheelEventArgs eArgs = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
            eArgs.RoutedEvent = UIElement.MouseWheelEvent;

            innerScrollViewer.RaiseEvent(eArgs);
        }

        /// <summary>
        /// Appends one track: a TrackInfo entry, then a drag-drop panel whose index is the child
        /// count before it is added (the first track gets 0, the second 1). The header scroll
        /// viewer argument is used only on the first call, and its Content is expected to be a
        /// Border.
        /// </summary>
        public void AddTrack(MovieStudio.Interfaces.ICursorHandlingProvider cursorHandlingProvider, ScrollViewer HeaderScrollViewer)
        {
            // Added before the panel so that m_aTrackInfos and ItemsForegroundPanel.Children stay
            // the same length and share indexes.
            m_aTrackInfos.Add(new Interfaces.TrackInfo());

            // The panel gets this object twice, once as time converter and once as track
            // synchronizer, plus the current child count as its track index.
            InnerItems.InnerDragDropPanel dragDropPanel = new MovieStudio.TimelinePanel.InnerItems.InnerDragDropPanel(innerScrollViewer, cursorHandlingProvider, ItemsForegroundPanel.Children.Count, this, this);
            dragDropPanel.Margin = new Thickness(0, 0, 0, 1);

            dragDropPanel.OnItemOrganizedHandler += dragDropPanel_OnOrganizeItem;
            dragDropPanel.OnItemAction += dragDropPanel_OnItemAction;
            dragDropPanel.OnUriItemDropped += dragDropPanel_OnUriItemDropped;
            dragDropPanel.OnDragDropState += dragDropPanel_OnDragDropState;
            // Every track asks this panel for the overall maximum duration, so the total spans all
            // tracks rather than one.
            dragDropPanel.OnCheckGetMaxDuration += dragDropPanel_OnCheckGetMaxDuration;
            dragDropPanel.OnSelectionChanged += dragDropPanel_OnSelectionChanged;
            dragDropPanel.OnSnapToReferencePosition += dragDropPanel_OnSnapToReferencePosition;

            this.ItemsForegroundPanel.Children.Add(dragDropPanel);

            if(null == itemsBackgroundPanelBorder.Child)
            {
                m_ItemsBackgroundPanel = new ItemsBackgroundPanel(this);
                itemsBackgroundPanelBorder.Child = m_ItemsBackgroundPanel;
            }

            if(null == m_HeaderScrollViewer)
            {
                m_HeaderScrollViewer = HeaderScrollViewer;

                Border borderContent = m_HeaderScrollViewer.Content as Border;

                if(null != borderContent.Child)
                {
                    m_HeaderStackPanel = borderContent.Child as HeaderStackPanel;
                }
                else
                {
                    m_HeaderStackPanel = new HeaderStackPanel(this);
                    borderContent.Child = m_HeaderStackPanel;
                }
            }

            // Runs last, after all handlers are attached and the panel is in the tree, so events
            // raised while the default tracks are added already reach this panel.
            dragDropPanel.AddDefaultTracks();
        }

        /// <summary>
        /// Clamps the sort index into the valid child range instead of failing: with 4 tracks, -3
        /// maps to track 0 and 7 maps to track 3.
        /// </summary>
        public InnerItems.InnerDragDropPanel GetTrackByItemSortIndex(int nSortIndex)
        {
            if (nSortIndex < 0)
            {
                nSortIndex = 0;
            }

            if (nSortIndex >= ItemsForegroundPanel.Children.Count)
            {
                nSortIndex = ItemsForegroundPanel.Children.Count - 1;
            }

            return ItemsForegroundPanel.Children[nSortIndex] as InnerItems.InnerDragDropPanel;
        }

        /// <summary>
        /// Unlike GetTrackByItemSortIndex, any index outside the range falls back to track 0 and is
        /// not clamped to the last track: with 4 tracks, 7 yields track 0.
        /// </summary>
        public MovieStudio.TimelinePanel.InnerItems.InnerDragDropPanel GetTrackByTrackIndex(int nChildIndex)
        {
            if (nChildIndex < 0 ||
                nChildIndex >= ItemsForegroundPanel.Children.Count)
            {
                nChildIndex = 0;
            }

            return ItemsForegroundPanel.Children[nChildIndex] as InnerItems.InnerDragDropPanel;
        }

        public int GetTackCount()
        {
            return ItemsForegroundPanel.Children.Count;
        }

        public enum MouseEventPosition
        {
            MouseEventPosition_Outside,
            MouseEventPosition_OverTimePanel,
            MouseEventPosition_OverTrack,
        }

        /// <summary>
        /// Result of hit-testing. m_nTrackIndex is -1 when outside and 0 over the time panel.
        /// m_MousePosOnPanelOrTrack is relative to whichever element was hit.
        /// </summary>
        public struct MousePosition
        {
            public MouseEventPosition        m_MouseEventPosition;
            public int                       m_nTrackIndex;
            public Point                     m_MousePosOnPanelOrTrack;
        }

        /// <summary>
        /// Hit-tests in order: first the time ruler, then the scroll viewport, and within it each
        /// track from top to bottom. A point below all tracks, but still inside the viewport, is
        /// pinned to the last track.
        /// </summary>
        public MultipleTrackTimelinePanel.MousePosition GetEventPositionForPoint(Point ptOnThisElement)
        {
            MousePosition pos = new MousePosition();
            pos.m_MouseEventPosition = MouseEventPosition.MouseEventPosition_Outside;
            pos.m_nTrackIndex = -1;
            pos.m_MousePosOnPanelOrTrack = new Point();

            // The first test uses time panel coordinates. Anything left of it, above it, or past
            // the visible scroll width counts as outside.
            pos.m_MousePosOnPanelOrTrack = this.TranslatePoint(ptOnThisElement, innerTimePanel);
            if (pos.m_MousePosOnPanelOrTrack.X < 0 ||
                pos.m_MousePosOnPanelOrTrack.X >= innerScrollViewer.ViewportWidth ||
                pos.m_MousePosOnPanelOrTrack.Y < 0
               )
            {
                pos.m_MouseEventPosition = MouseEventPosition.MouseEventPosition_Outside;
                return pos;
            }

            // This point lies within the ruler's width and above its bottom edge, so it counts as
            // over the time panel, with track index 0.
            if (pos.m_MousePosOnPanelOrTrack.X >= 0 &&
                pos.m_MousePosOnPanelOrTrack.X < innerScrollViewer.ViewportWidth &&
                pos.m_MousePosOnPanelOrTrack.Y >= 0 &&
                pos.m_MousePosOnPanelOrTrack.Y < innerTimePanel.ActualHeight
               )
            {
                pos.m_nTrackIndex = 0;
                pos.m_MouseEventPosition = MouseEventPosition.MouseEventPosition_OverTimePanel;
                return pos;
            }

            // The next test uses scroll viewer coordinates. Here the right and bottom edges are
            // inclusive, unlike the exclusive width test used for the ruler.
            pos.m_MousePosOnPanelOrTrack = this.TranslatePoint(ptOnThisElement, innerScrollViewer);
            if (pos.m_MousePosOnPanelOrTrack.X >= 0 &&
                pos.m_MousePosOnPanelOrTrack.X <= innerScrollViewer.ViewportWidth &&
                pos.m_MousePosOnPanelOrTrack.Y >= 0 &&
                pos.m_MousePosOnPanelOrTrack.Y <= innerScrollViewer.ViewportHeight
               )
            {
                // Enumrate through all inner track panels and find out the position of the pointer
                for (int i = 0; i < ItemsForegroundPanel.Children.Count; i++)
                {
                    InnerItems.InnerDragDropPanel panel = ItemsForegroundPanel.Children[i] as InnerItems.InnerDragDropPanel;
                    if (null != panel)
                    {
                        pos.m_MousePosOnPanelOrTrack = this.TranslatePoint(ptOnThisElement, panel);
                        // Only the left edge is tested on X, since the viewport test already
                        // bounded the width. The first track whose height range holds the Y value
                        // wins.
                        if (pos.m_MousePosOnPanelOrTrack.X >= 0 &&
                            pos.m_MousePosOnPanelOrTrack.Y >= 0 &&
                            pos.m_MousePosOnPanelOrTrack.Y <= panel.ActualHeight)
                        {
                            pos.m_nTrackIndex = i;
                            pos.m_MouseEventPosition = MouseEventPosition.MouseEventPosition_OverTrack;
                            return pos;
                        }
                    }
                }

                // If not found, limit the track Index to the last track and correct the Y position
                // so that it points right beside the last track
                if (ItemsForegroundPanel.Children.Count > 0)
                {
                    // Example: the point is inside the viewport but below three tracks. The index
                    // becomes 2 and Y is set to that track's height, so the point sits right on
                    // its bottom edge.
                    pos.m_nTrackIndex = ItemsForegroundPanel.Children.Count - 1;

                    InnerItems.InnerDragDropPanel panel = ItemsForegroundPanel.Children[pos.m_nTrackIndex] as InnerItems.InnerDragDropPanel;
                    pos.m_MousePosOnPanelOrTrack = this.TranslatePoint(ptOnThisElement, panel);
                    pos.m_MousePosOnPanelOrTrack.Y = panel.ActualHeight;

                    pos.m_MouseEventPosition = MouseEventPosition.MouseEventPosition_OverTrack;
                    return pos;
                }
            }

            // Reached when the point is outside the viewport, or when there are no tracks at all.
            pos.m_MouseEventPosition = MouseEventPosition.MouseEventPosition_Outside;
            return pos;
        }






        /// <summary>
        /// The common path after any change to item layout. It forwards the notification, then
        /// syncs the ruler to the horizontal offset and the header to the vertical offset. Passing
        /// null event args is fine here, because e is only forwarded.
        /// </summary>
        private void dragDropPanel_OnOrganizeItem(object sender, System.EventArgs e)
        {
            if (true == m_bBlockUpdate)
            {
                return;
            }

            if (null != OnOrganizeItems)
            {
                OnOrganizeItems(this, e);
            }

            innerTimePanel.SetOffset(innerScrollViewer.HorizontalOffset);
            m_HeaderScrollViewer.ScrollToVerticalOffset(innerScrollViewer.VerticalOffset);
        }

        private void dragDropPanel_OnDragDropState(object sender, Events.DragDropStateChangedEventArgs e)
        {
            if (null != OnDragDropState)
            {
                OnDragDropState(this, e);
            }
        }

        private void dragDropPanel_OnItemAction(object sender, Events.ItemActionEventArgs e)
        {
            if (null != OnItemAction)
            {
                OnItemAction(this, e);
            }
        }

        private void dragDropPanel_OnUriItemDropped(object sender, Events.UriItemDroppedEventArgs e)
        {
            if (null != OnUriItemDropped)
            {
                OnUriItemDropped(this, e);
            }
        }

        /// <summary>
        /// Returns the largest of the sender's proposed duration and every other track's current
        /// total, and caches it. Example: the sender proposes 12 and the other tracks report 10 and
        /// 15, so 15 is stored and returned.
        /// </summary>
        private double dragDropPanel_OnCheckGetMaxDuration(object sender, double fNewDuration)
        {
            m_fTotalDuration = fNewDuration;

            foreach (InnerItems.InnerDragDropPanel track in ItemsForegroundPanel.Children)
            {
                // The sender is skipped because its new duration is the one passed in, not the
                // value its GetTotalDuration would give yet.
                if (track != sender)
                {
                    double fTempDur = track.GetTotalDuration();
                    if (fTempDur > m_fTotalDuration)
                    {
                        m_fTotalDuration = fTempDur;
                    }
                }
            }

            return m_fTotalDuration;
        }

        /// <summary>
        /// Acts only when a track forces single selection. Every other track, told apart by
        /// SortIndex, then has its selection cleared by a call with a null item.
        /// </summary>
        private void dragDropPanel_OnSelectionChanged(object sender, Events.ItemSelectionChangedEventArgs e)
        {
            if (false == e.IsSingleSelctionForced)
            {
                return;
            }

            foreach (InnerItems.InnerDragDropPanel track in ItemsForegroundPanel.Children)
            {
                if (track.SortIndex != e.SourceTrackSortIndex)
                {
                    track.ForceSingleItemSelection(null, true, false);
                }
            }
        }

        /// <summary>
        /// Asks every track for a snap offset to the reference position and keeps the one with the
        /// smallest absolute value. Example: tracks return 5, -3 and 4, so the result is -3. On a
        /// tie the earlier track's offset stays. If no track finds one, IsSnapOffsetValid stays
        /// false and SnapOffset stays at double.MaxValue.
        /// </summary>
        public void dragDropPanel_OnSnapToReferencePosition(object sender, Events.SnapToReferencePositionEventArgs e)
        {
            e.IsSnapOffsetValid = false;
            e.SnapOffset = double.MaxValue;

            double fSnapOffset = 0;
            foreach (InnerItems.InnerDragDropPanel track in ItemsForegroundPanel.Children)
            {
                fSnapOffset = 0;

                if (false == track.SnapOffsetForReferencePointFound(e.ReferencePosition, out fSnapOffset))
                {
                    continue;
                }

                if (true == e.IsSnapOffsetValid &&
                    Math.Abs(fSnapOffset) >= Math.Abs(e.SnapOffset))
                {
                    continue;
                }

                e.IsSnapOffsetValid = true;
                e.SnapOffset = fSnapOffset;
            }
        }

        /// <summary>
        /// True as soon as any track reports items; it stops at the first one found.
        /// </summary>
        public bool HasTrackItems
        {
            get
            {
                foreach (InnerItems.InnerDragDropPanel track in ItemsForegroundPanel.Children)
                {
                    if (true == track.HasItems)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Passes the cursor time and mouse flags on to every track, so each updates its own items.
        /// </summary>
        public void UpdateItemsOnCursorPositionChanged(double fCursorTimePosition,
                                                       bool bMouseMove,
                                                       bool bMouseClick)
        {
            foreach (InnerItems.InnerDragDropPanel track in ItemsForegroundPanel.Children)
            {
                track.UpdateItemsOnCursorPositionChanged(fCursorTimePosition, bMouseMove, bMouseClick);
            }
        }

        /// <summary>
        /// Resolves the track by sort index, clamped like GetTrackByItemSortIndex, and asks only
        /// that track. The hit is returned as a TimelineBaseItem cast.
        /// </summary>
        public Interfaces.ITimelineItem GetTopMostItemAtXPosFromTrackBySortIndex(int nSortIndex, double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter)
        {
            Interfaces.ITimelineItem result = null;

            InnerItems.InnerDragDropPanel track = GetTrackByItemSortIndex(nSortIndex);
            if (null != track)
            {
                result = track.GetTopMostItemAtXPos(fScreenXPos, bIsAbsoluteScreenPosGiven, nFilter) as TimelineBaseItem;
            }

            return result;
        }

        /// <summary>
        /// Scans the tracks in child order by X only and returns the first track's top-most hit, so
        /// upper tracks take priority over lower ones.
        /// </summary>
        public Interfaces.ITimelineItem GetTopMostItemAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter)
        {
            for (int i = 0; i < ItemsForegroundPanel.Children.Count; i++)
            {
                InnerItems.InnerDragDropPanel track = ItemsForegroundPanel.Children[i] as InnerItems.InnerDragDropPanel;
                if (null != track)
                {
                    TimelineBaseItem item = track.GetTopMostItemAtXPos(fScreenXPos, bIsAbsoluteScreenPosGiven, nFilter) as TimelineBaseItem;
                    if (null != item)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// With a null item, the first track receives the call; otherwise the item's own track
        /// does. Here the third argument is true, while the selection-changed handler passes false
        /// when it clears the other tracks.
        /// </summary>
        public void ForceSingleItemSelection(Interfaces.ITimelineItem itemToSelect, bool bNeedSingleItemOnly)
        {
            InnerItems.InnerDragDropPanel track = ItemsForegroundPanel.Children[0] as InnerItems.InnerDragDropPanel;
            if (null != itemToSelect)
            {
                track = GetTrackByItemSortIndex(itemToSelect.SortIndex);
            }

            if (null != track)
            {
                track.ForceSingleItemSelection(itemToSelect, bNeedSingleItemOnly, true);
            }
        }

        /// <summary>
        /// Uses the same hit-test as GetEventPositionForPoint. Only a point over a track counts,
        /// and the track-local point is passed on, including a point pinned to the last track's
        /// bottom edge.
        /// </summary>
        public bool IsAnyItemAtPos(MouseEventArgs e, TimelineFilterValues nFilter)
        {
            if (null == e)
            {
                return false;
            }

            MultipleTrackTimelinePanel.MousePosition pos = GetEventPositionForPoint(e.GetPosition(this));
            if (pos.m_MouseEventPosition != MultipleTrackTimelinePanel.MouseEventPosition.MouseEventPosition_OverTrack)
            {
                return false;
            }

            InnerItems.InnerDragDropPanel track = GetTrackByTrackIndex(pos.m_nTrackIndex);
            if (null != track)
            {
                return track.IsAnyItemAtPos(pos.m_MousePosOnPanelOrTrack, nFilter);
            }

            return false;
        }

        /// <summary>
        /// Sends the update only to the track chosen by the item's SortIndex, clamped into range; a
        /// null item is ignored.
        /// </summary>
        public void UpdateItemData(MovieStudio.Interop.ItemData.ItemData item)
        {
            if (null == item)
            {
                return;
            }

            InnerItems.InnerDragDropPanel track = GetTrackByItemSortIndex(item.SortIndex);
            if (null != track)
            {
                track.UpdateItemData(item);
            }
        }

        /// <summary>
        /// Sum of each track's item count.
        /// </summary>
        public int GetItemCount()
        {
            int nCount = 0;
            foreach (InnerItems.InnerDragDropPanel track in ItemsForegroundPanel.Children)
            {
                nCount += track.GetItemCount();
            }
            return nCount;
        }

        /// <summary>
        /// Each track contributes its matching selected items, appended in child order.
        /// </summary>
        public List<MovieStudio.Interop.ItemData.ItemData> GetSelectedItemsOfSameType(MovieStudio.Interop.ItemData.ItemData item)
        {
            List<MovieStudio.Interop.ItemData.ItemData> selectedItems = new List<MovieStudio.Interop.ItemData.ItemData>();

            foreach (InnerItems.InnerDragDropPanel track in ItemsForegroundPanel.Children)
            {
                selectedItems.AddRange(track.GetSelectedItemsOfSameType(item));
            }

            return selectedItems;
        }

        /// <summary>
        /// Returns the SortIndex of the first track, in child order, that has any selection, or -1
        /// if none does.
        /// </summary>
        public int getSortIndexOfFirstSelectedItem()
        {
            foreach (InnerItems.InnerDragDropPanel track in ItemsForegroundPanel.Children)
            {
                if (track.GetSelectedItems(false).Count > 0)
                {
                    return track.SortIndex;
                }
            }

            return -1;
        }

        /// <summary>
        /// Gathers the matches from every track into one list; the meaning of timestamp and
        /// distance is left to each track's own method.
        /// </summary>
        public List<MovieStudio.Interop.ItemData.ItemData> GetTimeLineItemsAtTimeRange(double fTimestamp, double fDistance)
        {
            List<MovieStudio.Interop.ItemData.ItemData> timeLineItems = new List<MovieStudio.Interop.ItemData.ItemData>();

            foreach (InnerItems.InnerDragDropPanel track in ItemsForegroundPanel.Children)
            {
                timeLineItems.AddRange(track.GetTimeLineItemsAtTimeRange(fTimestamp, fDistance));
            }

            return timeLineItems;
        }

        public List<MovieStudio.Interop.ItemData.ItemData> GetItemsAtTimestamp(double fTimestamp)
        {
            List<MovieStudio.Interop.ItemData.ItemData> items = new List<MovieStudio.Interop.ItemData.ItemData>();

            foreach (InnerItems.InnerDragDropPanel track in ItemsForegroundPanel.Children)
            {
                items.AddRange(track.GetItemsAtTimestamp(fTimestamp));
            }

            return items;
        }

        /// <summary>
        /// Walks the tracks from last to first, so the items of the bottom track come first in the
        /// list. GetTimestampForSkipPosition receives them in this order.
        /// </summary>
        public List<MovieStudio.Interop.ItemData.ItemData> GetAllItems()
        {
            List<MovieStudio.Interop.ItemData.ItemData> items = new List<MovieStudio.Interop.ItemData.ItemData>();

            for (int i = ItemsForegroundPanel.Children.Count - 1; i >= 0; i--)
            {
                InnerItems.InnerDragDropPanel track = ItemsForegroundPanel.Children[i] as InnerItems.InnerDragDropPanel;
                if (null != track)
                {
                    items.AddRange(track.GetAllItems());
                }
            }

            return items;
        }

        /// <summary>
        /// Returns the cached maximum from the duration callback. It is not recomputed here, so it
        /// can lag until a track reports a duration again.
        /// </summary>
        public double GetTotalDuration()
        {
            return m_fTotalDuration;
        }

        /// <summary>
        /// Routes to the item's track by SortIndex, clamped; null is returned for a null item or
        /// when no track is found.
        /// </summary>
        public object GetDataContextFromItemData(MovieStudio.Interop.ItemData.ItemData item)
        {
            if (null == item)
            {
                return null;
            }

            InnerItems.InnerDragDropPanel track = GetTrackByItemSortIndex(item.SortIndex);
            if (null != track)
            {
                return track.GetDataContextFromItemData(item);
            }

            return null;
        }

        /// <summary>
        /// Sets the block flag first and then lets each track batch its own changes; pair it with
        /// EndUpdate.
        /// </summary>
        public void BeginUpdate()
        {
            m_bBlockUpdate = true;

            foreach (InnerItems.InnerDragDropPanel track in ItemsForegroundPanel.Children)
            {
                track.BeginUpdate();
            }
        }

        /// <summary>
        /// Clears the flag before ending each track's batch, with false passed through, then runs a
        /// single organize pass, so listeners and scroll positions update once for the whole batch.
        /// </summary>
        public void EndUpdate()
        {
            m_bBlockUpdate = false;

            foreach (InnerItems.InnerDragDropPanel track in ItemsForegroundPanel.Children)
            {
                track.EndUpdate(false);
            }

            dragDropPanel_OnOrganizeItem(this, null);
        }

        /// <summary>
        /// A null wrapper, or a null old item, is ignored; otherwise the replacement goes to the
        /// old item's track by SortIndex.
        /// </summary>
        public void ReplaceItem(TimelineUtils.ReplaceItem replaceItem, bool bReorganizeItems)
        {
            if (null == replaceItem || null == replaceItem.OldItem)
            {
                return;
            }

            InnerItems.InnerDragDropPanel track = GetTrackByItemSortIndex(replaceItem.OldItem.SortIndex);
            if (null != track)
            {
                track.ReplaceItem(replaceItem, bReorganizeItems);
            }
        }

        /// <summary>
        /// Groups items by SortIndex into buckets, so each track deletes its own items in one call.
        /// Example: items with SortIndex 0, 2 and 2 give three buckets. Bucket 1 is empty and
        /// skipped, and track 2 gets both of its items in one call.
        /// </summary>
        public void DeleteItems(List<Interop.ItemData.ItemData> items, bool bReorganizeItems)
        {
            if (null == items || items.Count < 1)
            {
                return;
            }

            List<List<Interop.ItemData.ItemData>> aSortedItems = new List<List<Interop.ItemData.ItemData>>();
            foreach (Interop.ItemData.ItemData item in items)
            {
                int nListEntry = item.SortIndex;

                // Grows the bucket list until it reaches the item's index, so the bucket position
                // equals the SortIndex.
                while (aSortedItems.Count <= nListEntry)
                {
                    aSortedItems.Add(new List<Interop.ItemData.ItemData>());
                }

                aSortedItems[nListEntry].Add(item);
            }

            for (int i = 0; i < aSortedItems.Count; i++)
            {
                List<Interop.ItemData.ItemData> aCurrentList = aSortedItems[i];
                if (null == aCurrentList || aCurrentList.Count < 1)
                {
                    continue;
                }

                // Each bucket index is used as a child index; an index past the last track falls
                // back to track 0, as GetTrackByTrackIndex does.
                InnerItems.InnerDragDropPanel track = GetTrackByTrackIndex(i);
                if (null != track)
                {
                    // Each track deletes with false and then organizes itself once. Listeners are
                    // told only once, by the single organize pass after the loop.
                    track.DeleteItems(aCurrentList, false);
                    track.HandleOrganizeItems(false);
                }
            }

            dragDropPanel_OnOrganizeItem(this, null);
        }

        /// <summary>
        /// Each track clears with false, and then one organize pass notifies listeners and re-syncs
        /// scrolling.
        /// </summary>
        public void RemoveAllItems()
        {
            foreach (InnerItems.InnerDragDropPanel track in ItemsForegroundPanel.Children)
            {
                track.RemoveAllItems(false);
            }

            dragDropPanel_OnOrganizeItem(this, null);
        }

        public void SetDraggingAllowed(bool bAllowed)
        {
            foreach (InnerItems.InnerDragDropPanel track in ItemsForegroundPanel.Children)
            {
                track.DraggingAllowed = bAllowed;
            }
        }

        /// <summary>
        /// Ends the drag on every track except the one whose SortIndex matches the notifier, which
        /// is assumed to have handled its own end.
        /// </summary>
        public void HandleDragAndDropEnd(int nNotifierTrackSortIndex)
        {
            foreach (InnerItems.InnerDragDropPanel track in ItemsForegroundPanel.Children)
            {
                if (track.SortIndex != nNotifierTrackSortIndex)
                {
                    track.HandleDragAndDropEnd();
                }
            }
        }

        /// <summary>
        /// Skip2End returns the cached total duration at once. Every other skip position is worked
        /// out from all items, listed from the last track to the first.
        /// </summary>
        public double GetTimestampForSkipPosition(Interfaces.SkipPositions skipPos, double fCursorPosition, double fDefaultTimeStamp = -1)
        {
            if (skipPos == Interfaces.SkipPositions.Skip2End)
            {
                return GetTotalDuration();
            }

            return TimelineUtils.FindTimestampForSkipPosition(skipPos, fCursorPosition, fDefaultTimeStamp, GetAllItems());
        }

        /// <summary>
        /// The same ruler and header syncing as the organize handler, but it runs even while
        /// updates are blocked.
        /// </summary>
        public void UpdateScrollPos()
        {
            innerTimePanel.SetOffset(innerScrollViewer.HorizontalOffset);
            m_HeaderScrollViewer.ScrollToVerticalOffset(innerScrollViewer.VerticalOffset);
        }

        /// <summary>
        /// Applies the zoom scale to the ruler and to every track, so their pixel-per-time mapping
        /// stays the same.
        /// </summary>
        public void setScale(double fScale)
        {
            innerTimePanel.setScale(fScale);

            foreach (InnerItems.InnerDragDropPanel track in ItemsForegroundPanel.Children)
            {
                track.setScale(fScale);
            }
        }

        /// <summary>
        /// The visible area in scroll content coordinates: offsets as the origin, viewport size as
        /// the extent.
        /// </summary>
        public Rect GetViewPortRect()
        {
            return new Rect(innerScrollViewer.HorizontalOffset, innerScrollViewer.VerticalOffset, innerScrollViewer.ViewportWidth, innerScrollViewer.ViewportHeight);
        }

        /// <summary>
        /// UpdateLayout makes the requested scroll take effect now, so the offset read back is
        /// current. The returned offset can differ from the request, because ScrollViewer clamps it
        /// to the scrollable range.
        /// </summary>
        public double ScrollToHorizontalOffset(double fOffset)
        {
            innerScrollViewer.ScrollToHorizontalOffset(fOffset);
            innerScrollViewer.UpdateLayout();
            innerTimePanel.SetOffset(innerScrollViewer.HorizontalOffset);

            return innerScrollViewer.HorizontalOffset;
        }

        /// <summary>
        /// Over a track, the point is tested against that one track. Over the time panel, only the
        /// X value is used, with tracks tried top to bottom. In any other case the result is null.
        /// </summary>
        public Interfaces.ITimelineItem GetTopMostItemAtEventPoint(Point pt, MultipleTrackTimelinePanel.MouseEventPosition ptRelToElement, int nTrackIndex, TimelineFilterValues nFilter)
        {
            Interfaces.ITimelineItem result = null;

            if (ptRelToElement == MultipleTrackTimelinePanel.MouseEventPosition.MouseEventPosition_OverTrack &&
                nTrackIndex >= 0)
            {
                result = GetTrackByTrackIndex(nTrackIndex).GetTopMostItemAtPoint(pt, nFilter);
            }
            else if (ptRelToElement == MultipleTrackTimelinePanel.MouseEventPosition.MouseEventPosition_OverTimePanel)
            {
                result = GetTopMostItemAtXPos(pt.X, false, nFilter);
            }

            return result;
        }

        /// <summary>
        /// Converts pixels to time by dividing by the scale. A relative position first gets the
        /// horizontal offset added. Example: with scale 10, offset 200 and relative X 50, the
        /// result is (50 + 200) / 10 = 25.
        /// </summary>
        public double ScreenPosToTime(double fScreenXPos, double fScaleFactor, bool bIsRelScreenXPos)
        {
            if (true == bIsRelScreenXPos)
            {
                fScreenXPos += innerScrollViewer.HorizontalOffset;
            }

            return (fScreenXPos / fScaleFactor);
        }

        /// <summary>
        /// Reverse of ScreenPosToTime. Example: time 25 at scale 10 gives 250 absolute, and 250 -
        /// 200 = 50 relative when the offset is 200.
        /// </summary>
        public double TimeToScreenPos(double fTime, double fScaleFactor, bool bReturnAbsolutePosition)
        {
            double fResult = fTime * fScaleFactor;

            if (false == bReturnAbsolutePosition)
            {
                fResult -= innerScrollViewer.HorizontalOffset;
            }

            return fResult;
        }

        #region ITrackSynchronizer implementierung

        public int GetCountOfAllItems()
        {
            return GetItemCount();
        }

        #endregion








        /// <summary>
        /// Static counter, so sub-track ids are unique across every instance of this panel in the
        /// process, not just within one. Each CreateSubTrack call takes the current value and
        /// increments it.
        /// </summary>
        private static int g_nTrackuniqueId = 0;

        #region ITrackButonListener Implementierung

        /// <summary>
        /// Returns null for an index at or past the end of the track info list.
        /// </summary>
        public Interfaces.TrackInfo GetTrackInfo(int nTrackIndex)
        {
            if (m_aTrackInfos.Count <= nTrackIndex)
            {
                return null;
            }

            return m_aTrackInfos[nTrackIndex];
        }

        /// <summary>
        /// Linear search for the sub-track with that unique id. If none matches, the result is 0,
        /// the first sub-track, not an error value.
        /// </summary>
        public int TrackUniqueIdToSubIndex(int nTrackIndex, int nTrackUniqueId)
        {
            for (int i = 0; i < m_aTrackInfos[nTrackIndex].m_SubTracks.Count; i++)
            {
                if (m_aTrackInfos[nTrackIndex].m_SubTracks[i].m_nTrackUniqueId == nTrackUniqueId)
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Resizes one sub-track and then recomputes each track's start Y as the running sum of all
        /// earlier sub-track heights. Then it tells the header, the background, and the affected
        /// track panel, in that order.
        /// </summary>
        public void OnMinMaxClicked(bool bMinimize, int nTrackIndex, int nTrackUniqueId)
        {
            if (m_aTrackInfos.Count <= nTrackIndex)
            {
                return;
            }

            int nSubTrackIndex1 = TrackUniqueIdToSubIndex(nTrackIndex, nTrackUniqueId);

            m_aTrackInfos[nTrackIndex].m_SubTracks[nSubTrackIndex1].ChangeSize(bMinimize);

            double fY = 0.0;
            // Example: track 0 has sub-tracks 30 and 20 high, so track 0 starts at 0 and track 1
            // starts at 50.
            for (int i1 = 0; i1 < m_aTrackInfos.Count; i1++)
            {
                m_aTrackInfos[i1].m_fStartY = fY;

                for (int i2 = 0; i2 < m_aTrackInfos[i1].m_SubTracks.Count; i2++)
                {
                    fY += m_aTrackInfos[i1].m_SubTracks[i2].m_fHeight;
                }
            }

            m_HeaderStackPanel.ForceTrackSizeChange(nTrackIndex, nSubTrackIndex1, nTrackUniqueId, this);
            m_ItemsBackgroundPanel.ForceTrackSizeChange(nTrackIndex, nSubTrackIndex1, nTrackUniqueId, this);
            GetTrackByTrackIndex(nTrackIndex).ForceTrackSizeChange(nTrackIndex, nSubTrackIndex1, nTrackUniqueId, this);
        }

        /// <summary>
        /// Inserts a new sub-track with a fresh unique id at the given position, or appends it when
        /// the position is negative. Example: with the counter at 7, the new sub-track gets id 7
        /// and the counter becomes 8. Header, background and every track panel are notified, and
        /// then start Y values are recomputed.
        /// </summary>
        public Interfaces.SubTrackInfo CreateSubTrack(int nTrackIndex, int nTrackSubIndex1, MovieStudio.Interfaces.TrackType type, object sender)
        {
            if (m_aTrackInfos.Count <= nTrackIndex)
            {
                return null;
            }

            if (nTrackSubIndex1 < 0)
            {
                nTrackSubIndex1 = m_aTrackInfos[nTrackIndex].m_SubTracks.Count;
            }

            int nTrackUniqueId = g_nTrackuniqueId;
            g_nTrackuniqueId++;

            Interfaces.SubTrackInfo newSubTrack = new Interfaces.SubTrackInfo(type, nTrackUniqueId);

            m_aTrackInfos[nTrackIndex].m_SubTracks.Insert(nTrackSubIndex1, newSubTrack);

            m_HeaderStackPanel.OnCreateSubTrack(nTrackIndex, nTrackSubIndex1, nTrackUniqueId, type, sender, this);
            m_ItemsBackgroundPanel.OnCreateSubTrack(nTrackIndex, nTrackSubIndex1, nTrackUniqueId, type, sender);

            // Every track panel is told, not just the owner, so that each one can adjust its
            // layout for the new sub-track of track nTrackIndex.
            for (int i = 0; i < GetTackCount(); i++)
            {
                GetTrackByTrackIndex(i).OnCreateSubTrack(nTrackIndex, nTrackSubIndex1, nTrackUniqueId, type, sender);
            }

            double fY = 0.0;
            for (int i1 = 0; i1 < m_aTrackInfos.Count; i1++)
            {
                m_aTrackInfos[i1].m_fStartY = fY;

                for (int i2 = 0; i2 < m_aTrackInfos[i1].m_SubTracks.Count; i2++)
                {
                    fY += m_aTrackInfos[i1].m_SubTracks[i2].m_fHeight;
                }
            }

            return newSubTrack;
        }

        /// <summary>
        /// Removes a sub-track that has no overlay item positions when its type matches the
        /// sub-track just before it. Position 0 is never removed. After each removal the scan
        /// restarts, because the indexes have shifted.
        /// </summary>
        public void CleanupEmptySubTracks(object sender)
        {
            for (int nTrackIndex = 0; nTrackIndex < m_aTrackInfos.Count; nTrackIndex++)
            {
                bool bRepeat = true;
                // Example: types A, A(empty), A(empty), B. The first pass removes position 1,
                // leaving A, A(empty), B. The second pass removes position 1 again, leaving A, B.
                // The third pass finds nothing to remove.
                while (true == bRepeat)
                {
                    bRepeat = false;

                    for (int nSubTrackIndex1 = 1; nSubTrackIndex1 < m_aTrackInfos[nTrackIndex].m_SubTracks.Count; nSubTrackIndex1++)
                    {
                        // Only keep empty subtracks, if there is an empty trackIndex 
                        // with different type or sub track index
                        if (m_aTrackInfos[nTrackIndex].m_SubTracks[nSubTrackIndex1].m_TrackType
                            != m_aTrackInfos[nTrackIndex].m_SubTracks[nSubTrackIndex1 - 1].m_TrackType)
                        {
                            continue;
                        }

                        if (0 == m_aTrackInfos[nTrackIndex].m_SubTracks[nSubTrackIndex1].m_OverlayItemPositions.Count)
                        {
                            // The header and background are told before the entry is removed,
                            // while the index still points to the sub-track being dropped.
                            m_HeaderStackPanel.OnBeforeRemoveSubTrack(nTrackIndex, nSubTrackIndex1, sender);
                            m_ItemsBackgroundPanel.OnBeforeRemoveSubTrack(nTrackIndex, nSubTrackIndex1, sender);

                            m_aTrackInfos[nTrackIndex].m_SubTracks.RemoveAt(nSubTrackIndex1);
                            bRepeat = true;
                            break;
                        }
                    }
                }
            }

            // Start Y values are recomputed after all removals, using the same running sum as in
            // OnMinMaxClicked.
            double fY = 0.0;
            for (int i1 = 0; i1 < m_aTrackInfos.Count; i1++)
            {
                m_aTrackInfos[i1].m_fStartY = fY;

                for (int i2 = 0; i2 < m_aTrackInfos[i1].m_SubTracks.Count; i2++)
                {
                    fY += m_aTrackInfos[i1].m_SubTracks[i2].m_fHeight;
                }
            }
        }

        #endregion


#pragma warning disable CS0108
        public System.Windows.Controls.UIElementCollection Children
        {
            get
            {
                throw new InvalidOperationException();
            }
        }
#pragma warning restore CS0108

        /// <summary>
        /// Only marks the preview wheel event as handled; unlike
        /// InnerScrollViewer_PreviewMouseWheel, it raises nothing in its place.
        /// </summary>
        private void innerScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            e.Handled = true;
        }
    }
}
