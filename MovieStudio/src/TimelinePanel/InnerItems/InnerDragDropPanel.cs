/*
 * Implements one timeline track as a WPF panel that handles the mouse and drag-and-drop for its
 * items: it selects them, sets the hover cursor, resizes an item from its start or end edge, drags
 * items inside the track or between tracks, and accepts files dropped from outside. A left-button
 * press records a candidate item and a start point. Mouse moves past the system drag distance then
 * start either a blocking DoDragDrop or an edge resize. The drag events move an adorner, apply
 * snapping to the playback cursor and to item edges, and choose the drop effect. On drop a
 * DropFilesOperation calls back once per item and then a finished handler that removes broken
 * chains, reorganizes the track and reports results. State is kept in shared flags and in the
 * drag, cutting and adorner fields, and ResetState together with DeinitializeAdorners clears it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using Common.Logging;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Adav2.Classes;
using Adav2.Interop;
using Adav2.Classes.ImageFilters;
using FreeImageAPI;
using MovieStudio.Classes;
using MovieStudio.Classes.ItemProcessor;
using MovieStudio.MVVM.Commands;
using MovieStudio.Interop;
using MovieStudio.Interfaces;
using MovieStudio.Interop.MediaService;
using MovieStudio.Interop.ThemeXml;
using MovieStudio.Interop.ItemData;
using MovieStudio.Classes.TransferItems;
using MovieStudio.MediaDB;
using MovieStudio.TimelinePanel.Controls;
using MovieStudio.TimelinePanel.Events;
using Image = System.Windows.Controls.Image;
using PrioJobSystem;
using MovieStudio.Classes.MetaReader;
using MovieStudio.Themes;
using System.Windows.Input;



namespace MovieStudio.TimelinePanel.InnerItems
{
    /// <summary>
    /// Track panel that adds selection, hover cursors, edge resizing and drag-and-drop to the item
    /// layout inherited from InnerItemPanel, and raises events so the owner can react to drag
    /// state, selection changes, item commands and custom snapping.
    /// </summary>
    public class InnerDragDropPanel : InnerItemPanel, ITimelineDragDropTrack
    {
        // --- members ---
        #region members
        private const int        SNAP_MIN_ITEM_WIDTH                     =           5;          // items smaller than this value will not be snapped on their left or right side (but they can be inserted between items)

        /// <summary>
        /// Shared class logger; it records exceptions caught while building or running a drag, and
        /// the timeline position used by AddItemAtNearestCursorPosition.
        /// </summary>
        private static readonly ILog                log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Visual that follows the pointer during a drag. It is created only when null (in
        /// InitializeDragAdorner or StartExternalDragging) and destroyed and nulled in
        /// DeinitializeAdorners. Its initial offset and child width feed both snapping and the
        /// final drop position.
        /// </summary>
        private DragAdorner m_dragAdorner = null;
        /// <summary>
        /// Host scroll viewer. Its HorizontalOffset converts panel-relative x positions into
        /// absolute timeline positions, and its ScrollChanged event pushes the viewport offset to
        /// every item.
        /// </summary>
        private ScrollViewer m_Scrollviewer = null;
        
        /// <summary>
        /// Item being dragged. It is set on mouse down over a hovered item with no cut edge, or
        /// created from the transfer object when an external drag enters. On drop its start time is
        /// subtracted from the drop time, which turns that time into an offset.
        /// </summary>
        private TimelineBaseItem m_CurrentDragObject = null;
        /// <summary>
        /// Item whose start or end edge was pressed. It holds the mouse capture, and while
        /// m_bIsCutting is set it follows the pointer as a live resize.
        /// </summary>
        private TimelineBaseItem m_CuttingObject = null;

        /// <summary>
        /// Set only when the press found a drag or cutting candidate. While it is set, mouse moves
        /// test the drag threshold instead of updating hovers.
        /// </summary>
        private bool m_bIsMouseDown = false;
        /// <summary>
        /// Internal means the transfer object's source is this panel. External covers other tracks
        /// and file lists. The from-other-trackline flag switches the effect from Copy to Move.
        /// </summary>
        private bool m_bIsInternalDragging = false;
        private bool m_bIsExternalDragging = false;
        private bool m_bIsExternalDraggingFromOtherTrackline = false;
        private bool m_bIsCutting = false;

        /// <summary>
        /// Press position in panel coordinates, compared with the system minimum drag distances
        /// before a drag or resize begins. It also serves as the adorner position when an internal
        /// drag starts.
        /// </summary>
        private Point m_ptEventStartPosition;

        /// <summary>
        /// Counter passed by reference to the TimelineUtils drag-scroll helpers; ResetDragging
        /// returns it to its start value.
        /// </summary>
        private int m_nDragScrollWaitCounter = 0;

        /// <summary>
        /// Supplies the playback cursor: proximity tests for snapping and cursor shape, the
        /// editing-blocked check on press, and cursor placement after double clicks and inserts.
        /// </summary>
        private ICursorHandlingProvider     m_CursorHandlingProvider  = null;       // interface

        /// <summary>
        /// Replaced on every mouse move by a hit test at the pointer. Index 0 is treated as the
        /// primary hit item everywhere in this class.
        /// </summary>
        private List<TimelineBaseItem> m_ItemsAtMousePos = new List<TimelineBaseItem>();
        /// <summary>
        /// Action control under the pointer on the primary hit item, or null. When it is non-null,
        /// double-click commands are skipped and PositionCursorDraggingAllowed returns false.
        /// </summary>
        private ItemActionControl m_ActualItemCommandAction = null;

        /// <summary>
        /// save the first selected item on multi-key selection
        /// </summary>
        private TimelineBaseItem m_FirstSelectedItem = null;
        /// <summary>
        /// Keeps the mouse and drag handlers from being subscribed twice when Loaded fires more
        /// than once.
        /// </summary>
        private bool m_bHandlersRegistered = false;

        /// <summary>
        /// Set when the press lands on an already selected item with no modifier keys. The
        /// multi-selection is then kept so the group can be dragged. If the button is released
        /// without a drag, the selection collapses to the clicked item.
        /// </summary>
        private bool m_bDragSelection = false;
        
        /// <summary>
        /// This event is fired when a modificating action should be done on an item in the timeline (f.e.. shift or unshift item from its reference etc)
        /// </summary>
        public event EventHandler<ItemActionEventArgs> OnItemAction = null;

        /// <summary>
        /// Reports drag start, in-drag progress, drag end and drop results, each tagged with this
        /// track's index.
        /// </summary>
        public event EventHandler<DragDropStateChangedEventArgs> OnDragDropState = null;

        /// <summary>
        /// Raised after selection changes; the flag in the arguments tells listeners whether only a
        /// single selection type is allowed.
        /// </summary>
        public event EventHandler<ItemSelectionChangedEventArgs> OnSelectionChanged = null;

        /// <summary>
        /// When subscribed, this handler decides item snapping and the built-in
        /// SnapOffsetForReferencePointFound is skipped; it is raised for the left edge and, if
        /// needed, the right edge of the dragged item.
        /// </summary>
        public event EventHandler<SnapToReferencePositionEventArgs> OnSnapToReferencePosition = null;

        /// <summary>
        /// Items currently shifted sideways to show where a transition would attach, keyed by
        /// UniqueId. Entries stay until the pointer leaves their snap range or
        /// CleanAllHoveredVisualItems moves them back to 0.
        /// </summary>
        private Dictionary<long, TimelineBaseItem> VisualItemsList = new Dictionary<long, TimelineBaseItem>();
        #endregion

        /// <summary>
        /// allow drag and drop of inner items
        /// </summary>
        private bool m_bDraggingAllowed = true;

        #region public methods

        /// <summary>
        /// The scroll viewer is dereferenced at once, so it must not be null. Mouse and drag
        /// handlers are attached on Loaded, not here.
        /// </summary>
        public InnerDragDropPanel(ScrollViewer scrollviewer, ICursorHandlingProvider cursorHandlingProvider, int nTrackIndex = 0)
            : base(true, false, nTrackIndex)
        {
            m_Scrollviewer = scrollviewer;
            m_Scrollviewer.ScrollChanged += new ScrollChangedEventHandler(m_Scrollviewer_ScrollChanged);
            m_CursorHandlingProvider = cursorHandlingProvider;
            this.AllowDrop = true;
            m_FirstSelectedItem = null;
            m_ActualItemCommandAction = null;
            this.Loaded += new RoutedEventHandler(DragDropPanel_Loaded);
        }

        /// <summary>
        /// Converts the horizontal scroll offset into time and hands it to every child's overlay.
        /// Nothing happens while the panel is unloaded or hidden.
        /// </summary>
        void m_Scrollviewer_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        {
            if (!this.IsLoaded || !this.IsVisible)
            {
                return;
            }
            double fScreenPosX = TimelineUtils.ScreenToTime(e.HorizontalOffset, m_fScale);

            foreach (TimelineBaseItem item in base.Children)
            {
                item.SetOverlayViewPortOffset(fScreenPosX);
            }
        }

        /// <summary>
        /// replace item with new item. this can be more than one item when previewMode is enabled and the item is e.g.
        /// stickerItem which could have sa source image and a reference item
        /// </summary>
        /// <param name="replaceItem">the item which should be replaced together with its replacement items</param>
        /// <param name="bReorganizeItems">should the whole track be reorganized?</param>
        public override void ReplaceItem(TimelineUtils.ReplaceItem replaceItem, bool bReorganizeItems)
        {
            // The base replacement runs without reorganizing, so the track is reorganized at most
            // once, at the end, after the new children have received the viewport offset.
            base.ReplaceItem(replaceItem, false);

            double fItemsViewPortOffset = TimelineUtils.ScreenToTime(m_Scrollviewer.HorizontalOffset, m_fScale);

            // find all new added items and call SetOverlayViewPortOffset
            int index;
            foreach (ItemData item in replaceItem.NewItems)
            {
                index = FindChildIndexByUniqueId(item.UniqueId);
                // A new item that the base did not insert as a child is simply skipped.
                if (index >= 0)
                {
                    ((TimelineBaseItem) InternalChildren[index]).SetOverlayViewPortOffset(
                        fItemsViewPortOffset);
                }
            }

            if (bReorganizeItems)
            {
                HandleOrganizeItems(true);
            }
        }

        /// <summary>
        /// Attaches the preview mouse and drag handlers once, then re-enables dragging on every
        /// load.
        /// </summary>
        void DragDropPanel_Loaded(object sender, RoutedEventArgs e)
        {
            if (!m_bHandlersRegistered)
            {
                this.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(DragDropPanel_PreviewMouseLeftButtonDown);
                this.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(DragDropPanel_PreviewMouseLeftButtonUp);
                this.PreviewMouseMove += new MouseEventHandler(DragDropPanel_PreviewMouseMove);
                this.MouseLeave += new MouseEventHandler(InnerDragDropPanel_MouseLeave);

                this.PreviewDrop += new DragEventHandler(DragDropPanel_PreviewDrop);
                this.PreviewQueryContinueDrag += new QueryContinueDragEventHandler(DragDropPanel_PreviewQueryContinueDrag);
                this.PreviewDragEnter += new DragEventHandler(DragDropPanel_PreviewDragEnter);
                this.PreviewDragOver += new DragEventHandler(DragDropPanel_PreviewDragOver);
                this.PreviewDragLeave += new DragEventHandler(DragDropPanel_PreviewDragLeave);
            }
            m_bHandlersRegistered = true;
            m_bDraggingAllowed = true;
        }

        /// <summary>
        /// Drag entering the track: the state flags set up by StartExternalDragging decide the
        /// effect. An internal drag always moves. An external drag copies, or moves when it comes
        /// from another track, and anything else is refused.
        /// </summary>
        void DragDropPanel_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // startExternalDragging might return false in the case the item we are getting does not contain the ddo (then we need to wait until dragOver detects valid insert position)
            bool bValidDdo = this.StartExternalDragging(e);

            if (m_bIsInternalDragging)
            {
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                // OR-ing keeps the external flag from an earlier enter, because
                // StartExternalDragging returns false when an adorner already exists.
                m_bIsExternalDragging |= bValidDdo;

                if (m_bIsExternalDragging)
                {
                    e.Effects = (m_bIsExternalDraggingFromOtherTrackline) ? DragDropEffects.Move : DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Leaving the track removes the adorner and the hover shifts. Because ResetDragging(false)
        /// sends no DragEnd and clears none of the dragging flags, a later re-enter still sees the
        /// earlier drag kind.
        /// </summary>
        void DragDropPanel_PreviewDragLeave(object sender, DragEventArgs e)
        {
            if (m_bIsInternalDragging || m_bIsExternalDragging)
            {
                DeinitializeAdorners();
                ResetDragging(false);
            }

            if (!m_bIsInternalDragging)
            {
                if (m_bIsExternalDragging)
                {
                    e.Effects = (m_bIsExternalDraggingFromOtherTrackline) ? DragDropEffects.Move : DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Moves every hover-shifted item back to offset 0 and forgets them.
        /// </summary>
        private void CleanAllHoveredVisualItems()
        {
            foreach (KeyValuePair<long, TimelineBaseItem> visItem in VisualItemsList)
            {
                visItem.Value.moveTo(0);
            }
            VisualItemsList.Clear();
        }

        // returns: -1 if invalid position, otherwise the new timestamp
        private double GetTransitionDropStartTime(double fXPosition, bool bIgnoreSnapRange, bool bVisualizeHover)
        {
            // Collects chained items within twice SNAP_DELTA of the pointer and merges them into
            // VisualItemsList, so items hovered on an earlier call are re-checked and un-shifted
            // once the pointer moves away.
            List<TimelineBaseItem> items = GetTimeLineItemsAtXRange(fXPosition, GlobalDefines.SNAP_DELTA*2, TimelineFilterValues.FilterChainedItemData);
            foreach (TimelineBaseItem item in items)
            {
                if (!VisualItemsList.ContainsKey(item.UniqueId))
                {
                    VisualItemsList.Add(item.UniqueId, item);
                }
            }
            // Keys are copied because the loop below removes entries from the dictionary.
            List<long> visItemsIds = new List<long>(VisualItemsList.Keys);

            // Holds the smallest edge distance found so far; an edge only updates the result when
            // it is closer than this.
            double fHighestSnapDiff = 1e50;
            // Stays -1 when no edge qualifies, which callers read as an invalid transition
            // position.
            double fCentralTimestamp = -1;
            bool bItemFound = false;
            for (int i = 0; i < visItemsIds.Count(); i++)
            {
                TimelineBaseItem item = VisualItemsList[visItemsIds[i]];
                double fItemStartPos = GetItemScreenStartPos(item);
                double fDeltaStart = Math.Abs(fItemStartPos - fXPosition);
                double fDeltaEnd = Math.Abs((fItemStartPos - fXPosition) + item.ActualWidth);
                // The first chained item in the list fixes the result to its own start time, and
                // later edges can no longer change it, though they are still hovered or cleaned.
                if (!bItemFound && (item.FilterValue & TimelineFilterValues.FilterChainedItemData) > 0)
                {
                    bItemFound = true;
                    fCentralTimestamp = item.Data.StartTime; 
                }
                // With bIgnoreSnapRange every collected item is a candidate whatever its distance,
                // which AddItemAtNearestCursorPosition uses for cursor-based inserts.
                if (bIgnoreSnapRange || fDeltaStart < GlobalDefines.SNAP_DELTA || fDeltaEnd < GlobalDefines.SNAP_DELTA)
                {
                    // Pointer is nearer the item's left edge, so the left neighbour decides
                    // whether the transition fits there.
                    if (fDeltaStart < fDeltaEnd)
                    {
                        // check whether there is a free space after (or previous) one item 
                        bool bFreeSpace = false;
                        int idx = 0;
                        // Walks left from the item. A chained neighbour, or one ending at or after
                        // this start (gap at most 0.00001), means free space; the first real gap
                        // ends the search. Example: start 10.0 with the previous item ending at
                        // 10.0 gives a gap of 0 and is accepted, while a previous item ending at
                        // 8.0 gives a gap of 2.0 and stops the search.
                        for (idx = base.Children.IndexOf(item) - 1; idx >= 0; idx--)
                        {
                            TimelineBaseItem checkItem = (TimelineBaseItem)base.Children[idx];
                            double fItemStartCheckDiff = item.Data.StartTime - checkItem.Data.EndTime;
                            if ((checkItem.FilterValue & TimelineFilterValues.FilterChainedItemData) > 0 || fItemStartCheckDiff <= 0.00001)
                            {
                                bFreeSpace = true;
                                break;
                            }
                            else if (fItemStartCheckDiff > 0.00001)
                            {
                                break;
                            }
                        }

                        if (bFreeSpace)
                        {
                            if (fDeltaStart < fHighestSnapDiff)
                            {
                                fHighestSnapDiff = fDeltaStart;
                                if (!bItemFound)
                                {
                                    fCentralTimestamp = item.Data.StartTime; 
                                }
                            }

                            // visualize "hover"
                            if (bVisualizeHover)
                            {
                                // Shifts the item to mark the hover; it stays in VisualItemsList
                                // until cleaned.
                                item.moveTo(10);
                            }
                            // clean left hover
                            else
                            {
                                // Without visualization the shift is undone at once and the item
                                // is dropped from the hover list.
                                item.moveTo(0);
                                VisualItemsList.Remove(item.UniqueId);
                            }
                        }
                    }
                    else
                    {
                        // check whether there is a free space before (or previous) one item 
                        double fPrevStartPos = -1;
                        // Walks right from the item with the same touching-or-chained rule; the
                        // touching neighbour's start becomes the candidate timestamp.
                        for (int idx = base.Children.IndexOf(item) + 1; idx < base.Children.Count; idx++)
                        {
                            TimelineBaseItem checkItem = (TimelineBaseItem)base.Children[idx];
                            double fItemStartCheckDiff = checkItem.Data.StartTime - item.Data.EndTime;
                            if ((checkItem.FilterValue & TimelineFilterValues.FilterChainedItemData) > 0 || fItemStartCheckDiff <= 0.00001)
                            {
                                fPrevStartPos = checkItem.Data.StartTime;
                                break;
                            }
                            else if (fItemStartCheckDiff > 0.00001)
                            {
                                break;
                            }
                        }

                        // A value of -1 means no touching right neighbour, so this end edge gives
                        // no position.
                        if (fPrevStartPos >= 0)
                        {
                            if (fDeltaEnd < fHighestSnapDiff)
                            {
                                fHighestSnapDiff = fDeltaEnd;
                                if (!bItemFound)
                                {
                                    fCentralTimestamp = fPrevStartPos;
                                }
                            }

                            // visualize "hover"
                            if (bVisualizeHover)
                            {
                                item.moveTo(-10);
                            }
                            // clean right hover
                            else
                            {
                                item.moveTo(0);
                                VisualItemsList.Remove(item.UniqueId);
                            }
                        }
                    }
                }
                else
                {
                    // Outside the snap range: the item is restored and no longer tracked.
                    item.moveTo(0);
                    VisualItemsList.Remove(item.UniqueId);
                }
            }

            return fCentralTimestamp;
        }

        /// <summary>
        /// Returns the distance from a reference position to the playback cursor when the provider
        /// reports the pointer near it. Example: reference at 100 with the cursor at 103 gives an
        /// offset of +3.
        /// </summary>
        private bool CheckSnapToCursorPosition(double fReferencePos, bool bIsRelativeReferencePosition, out double fSnapOffset)
        {
            double fCursorPos = 0;
            double fRefPos = fReferencePos;

            if (bIsRelativeReferencePosition)
            {
                // Callers passing panel-relative positions get the scroll offset added so the
                // provider compares absolute positions.
                fRefPos += m_Scrollviewer.HorizontalOffset;     // convert to absolute position
            }
            
            if (m_CursorHandlingProvider != null && m_CursorHandlingProvider.IsMouseNearCursorPos(fRefPos, ref fCursorPos))
            {
                fSnapOffset = fCursorPos - fRefPos;
                return true;
            }
            fSnapOffset = 0;
            return false;
        }

        /// <summary>
        /// Checks chained and reference items near the position and returns the offset to the first
        /// start or end edge within SNAP_DELTA, start tested first. Example: reference 200 and an
        /// item starting at 197 give -3.
        /// </summary>
        public bool SnapOffsetForReferencePointFound(double fReferencePos, out double fSnapOffset)
        {
            fSnapOffset = 0;
            TimelineFilterValues filterValue = TimelineFilterValues.FilterChainedItemData | TimelineFilterValues.FilterReferenceItemData;

            List<TimelineBaseItem> items = GetTimeLineItemsAtXRange(fReferencePos, GlobalDefines.SNAP_DELTA, filterValue);
            
            bool bFound = false;
            foreach (TimelineBaseItem item in items)
            {
                double fXPosOfFoundItem = GetItemScreenStartPos(item);
                fSnapOffset = fXPosOfFoundItem - fReferencePos;
                if (Math.Abs(fSnapOffset) < GlobalDefines.SNAP_DELTA)
                {
                    bFound = true;
                    break;
                }

                fXPosOfFoundItem = GetItemScreenEndPos(item);
                fSnapOffset = fXPosOfFoundItem - fReferencePos;
                if (Math.Abs(fSnapOffset) < GlobalDefines.SNAP_DELTA)
                {
                    bFound = true;
                    break;
                }
            }
            // No edge matched, so the offset left over from the last tried edge is discarded.
            if (!bFound)
            {
                fSnapOffset = 0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Snap offset for a dragged item's left edge, tried against the cursor first and then
        /// against items. If nothing snaps and a width is given, the same is tried for the right
        /// edge. Example: pointer 150 and grab offset 20 test 130 first; with a width of 60 the
        /// right edge tests 190. A width of 0 or less (callers pass -1 for file lists and resizing)
        /// tests only the left edge.
        /// </summary>
        private double GetReferenceOffset(Point p, double fInitialXOffset, double fDragItemWidth)
        {
            // check edge without item size included
            double fReferenceTestSize = p.X - fInitialXOffset;
            double fSnapOffsetForPos;

            if (CheckSnapToCursorPosition(fReferenceTestSize, false, out fSnapOffsetForPos))
            {
                return fSnapOffsetForPos;
            }
            
            // When a handler is subscribed but reports no valid snap, the built-in item snapping
            // is not tried for this edge.
            if (OnSnapToReferencePosition != null)
            {
                // call event handler to handle snapping other than to cursor position
                SnapToReferencePositionEventArgs eventArg = new SnapToReferencePositionEventArgs(fReferenceTestSize);
                OnSnapToReferencePosition(this, eventArg);
                if (eventArg.IsSnapOffsetValid)
                {
                    return eventArg.SnapOffset;
                }
            }
            else
            {
                // finally, base SnapOffsetCalculation for referencePosition (without Audio
                if (SnapOffsetForReferencePointFound(fReferenceTestSize, out fSnapOffsetForPos))
                {
                    return fSnapOffsetForPos;
                }
            }


            // No width is known, so the right edge cannot be tested and no snapping applies.
            if (fDragItemWidth <= 0)
            {
                return 0;
            }

            fReferenceTestSize += fDragItemWidth;

            if (CheckSnapToCursorPosition(fReferenceTestSize, false, out fSnapOffsetForPos))
            {
                return fSnapOffsetForPos;
            }


            if (OnSnapToReferencePosition != null)
            {
                // call event handler to handle snapping other than to cursor position
                SnapToReferencePositionEventArgs eventArg = new SnapToReferencePositionEventArgs(fReferenceTestSize);
                OnSnapToReferencePosition(this, eventArg);
                if (eventArg.IsSnapOffsetValid)
                {
                    return eventArg.SnapOffset;
                }
            }
            else
            {
                // finally, base SnapOffsetCalculation
                if (SnapOffsetForReferencePointFound(fReferenceTestSize, out fSnapOffsetForPos))
                {
                    return fSnapOffsetForPos;
                }
            }

            return 0;
        }

        /// <summary>
        /// Snapping is switched off only while Ctrl is the sole modifier; Ctrl with Shift still
        /// snaps because Modifiers is compared for equality.
        /// </summary>
        private bool DoSnapToItemsOnDragDrop
        {
            get
            {
                return !(Keyboard.Modifiers == ModifierKeys.Control);
            }
        }

        /// <summary>
        /// Runs repeatedly while a drag is over the track. It applies snapping to the adorner,
        /// checks the drop position, scrolls near the viewport edges, reports InDrag and sets the
        /// effect.
        /// </summary>
        void DragDropPanel_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Drags this panel did not accept on enter are refused without further checks.
            bool bValidPosition = (m_bIsInternalDragging || m_bIsExternalDragging);

            if (bValidPosition)
            {
                // The scroll-viewer position places the adorner, while the panel position drives
                // snapping and transition hit tests.
                Point actualScrollViewerMousePos = e.GetPosition(m_Scrollviewer);
                Point actualPanelMousePos = e.GetPosition(this);
                
                // get item to z-reorder
                // check whether the adorned element is a timeline item
                if (e.Data.GetDataPresent(TransferObject.DraggingId))
                {
                    TransferObject ddo = (TransferObject)e.Data.GetData(TransferObject.DraggingId);

                    // With filter bit 4 set, validity comes from GetTransitionDropStartTime, which
                    // also shows the hover shift. No snap offset is applied in this branch.
                    if ((ddo.FilterValue & 4) > 0)
                    {
                        // check whether we have a valid drop position for chained items
                        bValidPosition = (GetTransitionDropStartTime(actualPanelMousePos.X, false, true) >= 0);
                    }
                    else
                    {
                        if (DoSnapToItemsOnDragDrop && m_dragAdorner != null)
                        {
                            // Shifts the adorner by the snap offset for both edges of the dragged
                            // item, using the grab offset and adorner width.
                            actualScrollViewerMousePos.X += GetReferenceOffset(actualPanelMousePos, m_dragAdorner.GetInitialOffset().X, m_dragAdorner.VisualChildWidth);
                        }

                        // With filter bit 2 set, the adorner x plus the scroll offset, converted
                        // to time, must be a position TimelineUtils accepts for reference items.
                        if ((ddo.FilterValue & 2) > 0)
                        {
                            // check whether we have a valid drop position for reference items
                            double fTimeStampStart = actualScrollViewerMousePos.X + m_Scrollviewer.HorizontalOffset;
                            double fTimestampStart = TimelineUtils.ScreenToTime(fTimeStampStart, m_fScale);
                            bValidPosition = TimelineUtils.IsValidReferenceItemDropPosition(fTimestampStart, InternalChildren);
                        }
                    }
                }
                else if (e.Data is DataObject && ((DataObject)e.Data).ContainsFileDropList() && DoSnapToItemsOnDragDrop)
                {
                    // Dropped files have no known width, so only the left edge snaps.
                    actualScrollViewerMousePos.X += GetReferenceOffset(actualPanelMousePos, 0, -1);
                }

                if (m_dragAdorner != null)
                {
                    // The adorner shows its error state whenever the position is invalid.
                    m_dragAdorner.ShowError = !bValidPosition;
                }
                UpdateDragAdorner(actualScrollViewerMousePos);
                // Scrolls the viewer when the pointer nears its edge; the wait counter paces how
                // often this happens.
                TimelineUtils.HandleDragScrolling(e, m_Scrollviewer, ref m_nDragScrollWaitCounter);

                if (OnDragDropState != null)
                {
                    OnDragDropState(this, new DragDropStateChangedEventArgs(this.TrackIndex, DragAndDropState.InDrag));
                }
            }
            if (!bValidPosition)
            {
                e.Effects = DragDropEffects.None;
            }
            else
            {
                // A valid position moves internal drags and drags from other tracks, and copies
                // all other drags.
                e.Effects = (m_bIsInternalDragging || m_bIsExternalDraggingFromOtherTrackline) ? DragDropEffects.Move : DragDropEffects.Copy;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Raised on the drag source, so this covers drags started from this track. Escape cancels
        /// the drag and clears all drag state and adorners.
        /// </summary>
        void DragDropPanel_PreviewQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            if (e.EscapePressed)
            {
                // cancel operation on esc
                e.Action = DragAction.Cancel;
                ResetState();
                DeinitializeAdorners();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Places one dropped item. Reference items go straight in after a position check. Other
        /// items are inserted at a timestamp-derived index, and on internal drops the old copy is
        /// then removed and its referenced items are moved along.
        /// </summary>
        private ItemResults DoDropItem(ITimelineItem droppedItem, bool bIsInternalDrop, GapCreationMode nGapMode, bool bJustAddedFromExtern, bool bReorganizeItems, ThemeItem.ThemePositionEnum preferedInsertPosition = 0)
        {
            TimelineBaseItem droppedTimelineItem = TimelineUtils.ConvertTimelineItemToType<TimelineBaseItem>(droppedItem);
            if (droppedTimelineItem == null)
            {
                return ItemResults.ir_not_allowed;
            }
            
            int index;

            // reference items can directly be inserted in the track 
            if (utils.IsReferenceItem(droppedTimelineItem.Data))
            {
                // Reference items are refused when their start time is not a valid reference
                // position among the current children.
                if (!TimelineUtils.IsValidReferenceItemDropPosition(droppedTimelineItem.Data.StartTime, this.InternalChildren))
                {
                    return ItemResults.ir_not_allowed;
                }
                if (bIsInternalDrop)
                {
                    index = FindChildIndexByUniqueId(droppedTimelineItem.Data.UniqueId);
                    if (index != -1)
                    {
                        // For reference items the old instance is removed before inserting, so the
                        // copy does not count against the new position.
                        InternalChildren.RemoveAt(index);
                    }
                }
                // Appended with index GetItemCount(); InsertItem, not this index, decides any
                // further placement.
                return InsertItem(droppedTimelineItem, this.GetItemCount(), nGapMode, bReorganizeItems, bJustAddedFromExtern);
            }
            else
            {
                // calculates also proper position if cut item is in drag operation
                int nInsertIdx = FindIndexToAddItemAtTimestamp(droppedTimelineItem, preferedInsertPosition);
                // Stays -1 unless this is an internal drop of an item already on the track.
                int nCutIdx = -1;
                if (nInsertIdx < 0)
                {
                    return ItemResults.ir_not_allowed;
                }
                if (bIsInternalDrop)
                {
                    nCutIdx = FindChildIndexByUniqueId(droppedTimelineItem.Data.UniqueId);
                    // Inserting at or before the old copy pushes it one index up. Example: old
                    // copy at 3 and a new insert at 2 means the old copy is removed from 4.
                    if (nCutIdx != -1 && nInsertIdx <= nCutIdx) // inserting in front of the cut item moves it one position up
                    {
                        nCutIdx++;
                    }
                }

                // insert item (important! first) insert, then remove cut item, otherwise cut item is not detected as part of reference if inserted directly in between referencedItems of that reference!
                ItemResults eRes = InsertItem(droppedTimelineItem, nInsertIdx, nGapMode, false, bJustAddedFromExtern);

                // remove old cutted item (at old position) if there was one!
                if (nCutIdx > -1 && nCutIdx < InternalChildren.Count)
                {
                    // The old start time is read before removal so referenced items can keep their
                    // distance to it.
                    double fTimestampOldPosition = ((TimelineBaseItem)InternalChildren[nCutIdx]).Data.StartTime;
                    InternalChildren.RemoveAt(nCutIdx);
                
                    // check also whether referenced items have been cutted, if so update them to the new position
                    List<ItemData> lReferencedItems = TimelineUtils.GetReferenceItemsByUniqueId(droppedTimelineItem.UniqueId, this.InternalChildren);
                    // Each referenced item keeps its offset from the moved item. Example: old
                    // start 10 and a referenced item at 12 give a delta of 2; with the new start
                    // at 30 it moves to 32.
                    foreach (ItemData item in lReferencedItems)
                    {
                        double fTimestampDelta = item.StartTime - fTimestampOldPosition;
                        item.StartTime = droppedTimelineItem.Data.StartTime + fTimestampDelta;
                    }
                }

                // Reorganization is optional here because the drop callback passes false and the
                // track is organized once when the operation finishes.
                if (bReorganizeItems)
                {
                    HandleOrganizeItems(true);
                }
                return eRes;
            }
        }

        // another loop for cleanup the track in case do find a fully unfinished transition chain
        // There are cases e.g. external drag and drop where the transition is dropped on a track where the reference items are missing
        // This would lead to an broken state. This problem cannot be checked on the dropping dest, because we don't know whether theres an referenceitem which will be droped with another DoDropItem call
        private ItemResults CleanUpItems()
        {
            // Removes items that TimelineUtils no longer allows at their index, scanning from the
            // end. After each removal the scan restarts because one removal can break a
            // neighbouring chain, and it stops after a full pass without removal or when the track
            // is empty.
            bool bFoundFaultyTransitions = false;

            bool bReStart = true;
            while (bReStart && InternalChildren.Count > 0)
            {
                bReStart = false;
                for (int idx = InternalChildren.Count - 1; idx >= 0; idx--)
                {
                    if (!TimelineUtils.IsActualItemAllowedDetail(idx, this.InternalChildren))
                    {
                        bReStart = true;
                        bFoundFaultyTransitions = true;
                        InternalChildren.RemoveAt(idx);
                        break;
                    }
                }
            }

            // Reports additional deletions only when at least one item was removed; otherwise ok.
            if (bFoundFaultyTransitions)
            {
                return ItemResults.ir_additional_items_deleted;
            }
            else
            {
                return ItemResults.ir_ok;
            }
        }

        /// <summary>
        /// Turns a drop into a DropFilesOperation. It computes a snapped start-time offset, gathers
        /// the items for the drag kind and executes the operation; the callback then places each
        /// item and the finished handler tidies up.
        /// </summary>
        void DragDropPanel_PreviewDrop(object sender, DragEventArgs e)
        {
            double x = 0;
            // Drops refused during drag-over, or that were never accepted as a drag, are only
            // marked handled.
            if (e.Effects == DragDropEffects.None || (!m_bIsInternalDragging && !m_bIsExternalDragging))
            {
                e.Handled = true;
                return;
            }

            Point NewScrollViewerPos = e.GetPosition(m_Scrollviewer);
            // From here on x is an absolute timeline position in screen units.
            NewScrollViewerPos.X += m_Scrollviewer.HorizontalOffset; // conversation to absolute positions

            // Snapping uses both edges when an item is dragged with an adorner, and only the left
            // edge for file lists.
            if (DoSnapToItemsOnDragDrop)
            {
                if (e.Data.GetDataPresent(TransferObject.DraggingId) && m_dragAdorner != null)
                {
                    NewScrollViewerPos.X += GetReferenceOffset(e.GetPosition(this), m_dragAdorner.GetInitialOffset().X, m_dragAdorner.VisualChildWidth);
                }
                else
                {
                    NewScrollViewerPos.X += GetReferenceOffset(e.GetPosition(this), 0, -1);
                }
            }

            if (m_dragAdorner != null)
            {
                // Subtracting the grab offset makes the item's left edge, not the pointer, decide
                // the start time.
                NewScrollViewerPos.X -= m_dragAdorner.GetInitialOffset().X ;
            }
            
            // Drop times before 0 are clamped to 0.
            x = Math.Max(TimelineUtils.ScreenToTime(NewScrollViewerPos.X, m_fScale), 0);

            // With a drag object, x becomes a delta from its current start. The callback adds it
            // to every item, so a multi-selection keeps its spacing. Example: drop at 25 with the
            // drag object at 10 gives 15, so a selected item at 40 lands at 55. Without a drag
            // object, x is used as is.
            if (m_CurrentDragObject != null)
                x -= m_CurrentDragObject.Data.StartTime;

            var dropOperation = new DropFilesOperation(OnDrop_DropFilesOperation_DoDropCallback, TimelineItemFactory.CreateItemFromUriObject);

            dropOperation.SetStartTimeDropOffset(x);
            dropOperation.OnFinished += new LongOperation.LongOperationFinishedHandler(OnDrop_DropFilesOperation_OnFinished);
            if (m_bIsInternalDragging || m_bIsExternalDragging)
            {
                // Shift creates a gap at the drop point; otherwise following items are moved.
                dropOperation.GapMode = (Keyboard.Modifiers == ModifierKeys.Shift) ? GapCreationMode.GapCreationMode_CreateGap : GapCreationMode.GapCreationMode_MoveItems;
                // Internal drops take clones of all selected items and add a clone of the drag
                // object if it was not selected.
                if (m_CurrentDragObject != null && m_bIsInternalDragging) // this is the item look only if we are using the internal dragging (so it might be a reorg item, which needs to add the item in the timeline)
                {
                    dropOperation.IsInternalDragDrop = true;
                    dropOperation.AddItems(GetSelectedItems(true), false);
                    if (!dropOperation.IsUniqueIdInItemList(m_CurrentDragObject.Data.UniqueId))
                        dropOperation.AddItem((ITimelineItem)m_CurrentDragObject.Clone());
                }
                else if (m_bIsExternalDragging)
                {
                    dropOperation.IsInternalDragDrop = false;
                    dropOperation.AreItemsJustAddedFromExtern = true;
                    // External drags may carry a transfer object, a drag object set on enter, or a
                    // file list, tried in that order.
                    TransferObject ddo = (TransferObject)e.Data.GetData(TransferObject.DraggingId);

                    if (ddo != null)
                    {
                        TimelineBaseItem itemFromDDO = TimelineItemFactory.CreateItemFromTransferredObject(ddo);
                        // Items from another track: that track's selected items are taken, then
                        // deleted from the source and the source reorganized before this operation
                        // runs.
                        if (ddo.TransferSource != null && ddo.TransferSource is ITimelineDragDropTrack)
                        {
                            ITimelineDragDropTrack _dragdorp = (ITimelineDragDropTrack)ddo.TransferSource;
                            dropOperation.AddItems(_dragdorp.GetSelectedItems(false), true);
                            if (itemFromDDO != null && !dropOperation.IsUniqueIdInItemList(itemFromDDO.Data.UniqueId))
                                dropOperation.AddItem(itemFromDDO);
                            _dragdorp.DeleteItems(TimelineUtils.CreateItemDataListFromTimeLineItems(dropOperation.Items), false);  // delete also from ddo transfer source
                            _dragdorp.HandleOrganizeItems(false);
                        }
                        else if (itemFromDDO != null)
                        {
                            dropOperation.AddItem(itemFromDDO);
                        }
                    }
                    else if (m_CurrentDragObject != null)
                    {
                        dropOperation.AddItem(m_CurrentDragObject);
                    }
                    else if (e.Data is DataObject && ((DataObject)e.Data).ContainsFileDropList())
                    {
                        dropOperation.AddExternalDropFileList(((DataObject)e.Data).GetFileDropList());
                    }

                    // Only the external path tears down here; for internal drags
                    // StartInternalDragging does it once DoDragDrop returns.
                    DeinitializeAdorners();
                    ResetState();
                }
                // Runs the operation, which calls the drop callback for each item and then the
                // finished handler.
                dropOperation.Execute();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Per-item callback of the drop operation. It adds the drop offset to the start time, puts
        /// values below 0.00001 at exactly 0, re-snaps transitions to a free chained position
        /// without hover, and places the item without reorganizing.
        /// </summary>
        private ItemResults OnDrop_DropFilesOperation_DoDropCallback(DropFilesOperation dropOperation, ITimelineItem item, double fStartTimeDropOffset)
        {
            item.Data.StartTime += fStartTimeDropOffset;

            if (item.Data.StartTime < 0.00001)
            {
                item.Data.StartTime = 0.0; // exact value
            }

            // for transitions it is treated the same as in DoDrop for chained items. We are not able to drop a transition with selected startpos if no reference items are present at that position!

            if (utils.IsTransitionItem(item.Data))
            {
                // Transitions need a chained edge near the new start; -1 refuses the drop of this
                // item.
                double fStartTime = GetTransitionDropStartTime(TimelineUtils.TimeToScreenPos(item.Data.StartTime, m_fScale), false, false);
                if (fStartTime < 0)
                {
                    return ItemResults.ir_not_allowed;
                }
                else
                {
                    // otherwise take fStartTime (note: this is not snapped exactly with the startTime, but we don't no about a better solution now)
                    item.Data.StartTime = fStartTime;
                }
            }

            // Reorganization is left to OnDrop_DropFilesOperation_OnFinished so it runs once for
            // the whole drop.
            return DoDropItem(item, dropOperation.IsInternalDragDrop, dropOperation.GapMode, dropOperation.AreItemsJustAddedFromExtern, false);
        }

        /// <summary>
        /// Runs after all items were handled. It unsubscribes, shows Dolby or codec dialogs, clears
        /// the operation, removes broken chains, reorganizes, shows each non-ok result and reports
        /// whether anything was dropped.
        /// </summary>
        private void OnDrop_DropFilesOperation_OnFinished(LongOperation operation)
        {
            if (operation != null)
                operation.OnFinished -= new LongOperation.LongOperationFinishedHandler(OnDrop_DropFilesOperation_OnFinished);

            bool bItemsDropped = false;
            List<ItemResults> eFinalRes = new List<ItemResults>();
            DropFilesOperation dropOperation = operation as DropFilesOperation;
            if (dropOperation != null)
            {
                bItemsDropped = dropOperation.AreItemsAdded;
                eFinalRes.AddRange(dropOperation.ResultCodes);

                if (dropOperation.HasDolbyError)
                {
                    MainWindow.Instance.ShowDolbyTrialErrorDecoder();
                }
                if (dropOperation.HasCodecError)
                {
                    MainWindow.Instance.ShowCodecError();
                }
                dropOperation.ClearDataAndReferences();
            }

            // A cleanup result is added only if the same code is not already in the list; the
            // operation's own codes are shown as collected.
            ItemResults eRes = CleanUpItems();
            if (eRes != ItemResults.ir_ok && !eFinalRes.Contains(eRes))
                eFinalRes.Add(eRes);

            HandleOrganizeItems(true);

            foreach (ItemResults item in eFinalRes)
            {
                if (item != ItemResults.ir_ok)
                {
                    TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, item);
                }
            }

            if (OnDragDropState != null)
            {
                OnDragDropState(this, new DragDropDroppedEventArgs(this.TrackIndex, bItemsDropped));
            }
        }

        /// <summary>
        /// Ends a press. A running resize is applied and gaps are recorded for the reorganize step.
        /// Otherwise double clicks and action controls on the hit item are handled. All press state
        /// is then reset and the selection is cleared or narrowed.
        /// </summary>
        void DragDropPanel_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // After a resize or drag the selection is cleared, unless a branch below handles a
            // command and keeps it.
            bool bCleanSelection = (m_bIsCutting || m_bIsInternalDragging || m_bIsExternalDragging);

            if (m_bIsCutting && m_CuttingObject != null)
            {
                // The resize rectangle is in screen units, and its x and width are converted to
                // time for the resizer.
                Rect newRect = m_CuttingObject.GetResizingResult();
                ItemResizer itemResizer = new ItemResizer(TimelineUtils.ScreenToTime(newRect.X, m_fScale), TimelineUtils.ScreenToTime(newRect.Width, m_fScale));

                // list with gaps after processing
                TimeGap timeGap = itemResizer.GetResizedArea(m_CuttingObject.Data, GapCreationMode.GapCreationMode_CutItems);

                // The old duration tells whether a chained item got shorter.
                double fOldCuttedDuration = m_CuttingObject.Data.Duration;
                itemResizer.process(m_CuttingObject.Data);
                m_CuttingObject.Width = newRect.Width;


                // recognize bounds which should be shifted or unshifted on consequent items

                if (timeGap != null)
                {
                    // A resized reference item stores the gap under its own id for the organize
                    // step.
                    if ((m_CuttingObject.FilterValue & TimelineFilterValues.FilterReferenceItemData) > 0)
                    {
                        m_aInsertedItemsInfo[m_CuttingObject.UniqueId] = new InsertedItemInfo(m_CuttingObject.UniqueId, timeGap, false);
                    }
                    else if ((m_CuttingObject.FilterValue & TimelineFilterValues.FilterChainedItemData) > 0 && m_CuttingObject.Data.Duration < fOldCuttedDuration)
                    {
                        // we need to move the next item up, since we shortened the duration of the transition, since chained items are a reference item, they do not provide an unshift action -> 
                        // we need to create a timegap and add it to the next item
                        List<ItemData> items = TimelineUtils.CreateItemDataListFromTimeLineItems(base.Children);
                        // For a shortened chained item the next chained item gets a gap of the
                        // same length at its end time.
                        int idx = base.Children.IndexOf(m_CuttingObject);
                        int nextIdx = utils.GetNextChainedItemIndex(items, idx, false);
                        if (nextIdx >= 0)
                        {
                            TimelineBaseItem nextItem = (TimelineBaseItem)base.Children[nextIdx];
                            timeGap = new TimeGap(nextItem.Data.EndTime, timeGap.Duration, timeGap.GapMode);
                            m_aInsertedItemsInfo[nextItem.UniqueId] = new InsertedItemInfo(nextItem.UniqueId, timeGap, false);
                        }
                    }
                }

                if (OnDragDropState != null)
                {
                    OnDragDropState(this, new DragDropDroppedEventArgs(this.TrackIndex, false));
                }
                DeinitializeAdorners();
                // Organizing applies the recorded gaps and settles positions after the resize.
                HandleOrganizeItems(true);
            }
            else if (m_ItemsAtMousePos.Count > 0)
            {
                // The release of a double click runs the same command path as the press, so the
                // command can be raised from both handlers.
                if (e.ClickCount >= 2)
                {
                    // doubleclick
                    if (m_ActualItemCommandAction == null)
                    {
                        MainCommands doubleClickCommand = m_ItemsAtMousePos[0].GetDoubleclickCommand();
                        if (doubleClickCommand > MainCommands.CMD_UNDEFINED)
                        {
                            m_CuttingObject = m_CurrentDragObject = null;   // dispose last hover object
                            ForceSingleItemSelection(m_ItemsAtMousePos[0], true);

                            if (OnItemAction != null)
                            {
                                // Moves the playback cursor to the click, then sends a clone of
                                // the item with the command and the click time within the item.
                                // Example: click at 12.5 on an item starting at 10 gives 2.5.
                                m_CursorHandlingProvider.SetCursorPosition(TimelineUtils.ScreenToTime(e.GetPosition((InnerDragDropPanel)sender).X, m_fScale), true);

                                OnItemAction(this, new ItemActionEventArgs((ItemData)m_ItemsAtMousePos[0].Data.Clone(false), doubleClickCommand, TimelineUtils.ScreenToTime(e.GetPosition((InnerDragDropPanel)sender).X, m_fScale) - m_ItemsAtMousePos[0].Data.StartTime));
                                bCleanSelection = false;
                                m_bDragSelection = false;
                            }
                        }
                    }
                }
                else if (m_ActualItemCommandAction != null)
                {
                    // single click && actioncontrol is visible
                    m_ItemsAtMousePos[0].UpdateActionButtonVisualStates(m_ActualItemCommandAction, false);
                    // Cursor-inside actions use the playback cursor relative to the item; it must
                    // lie after the start and no later than the duration.
                    if (m_ActualItemCommandAction.NeedsCursorInsideItem)
                    {
                        // delete selection: a cursor inside item action should only work for one item per time.
                        ForceSingleItemSelection(m_ItemsAtMousePos[0], true);

                        double fRelativePos = m_CursorHandlingProvider.GetCursorPosition() - m_ItemsAtMousePos[0].Data.StartTime;
                        if (fRelativePos <= 0 || fRelativePos > m_ItemsAtMousePos[0].Data.Duration)
                        {
                            // The drag state is reset before this early return.
                            ResetState();
                            return;
                        }

                        if (OnItemAction != null)
                        {
                            OnItemAction(this, new ItemActionEventArgs((ItemData)m_ItemsAtMousePos[0].GetClonedItemDataForActionButton(m_ActualItemCommandAction), m_ActualItemCommandAction.ActionCommand, fRelativePos));
                        }
                    }
                    else
                    {
                        // Commands that need a single item force a single selection; otherwise
                        // Ctrl adds the hit item and other cases go through UpdateSelections with
                        // Shift.
                        bool bNeedSingleItemOnly = TimelineUtils.CommandNeedsSingleItemSelection(m_ActualItemCommandAction.ActionCommand);
                        if (bNeedSingleItemOnly)
                        {
                            ForceSingleItemSelection(m_ItemsAtMousePos[0], true);
                        }
                        else
                        {
                            bool bCtrl = (Keyboard.Modifiers & ModifierKeys.Control) > 0;
                            bool bShift = (Keyboard.Modifiers & ModifierKeys.Shift) > 0;
                            if (bCtrl)
                                ForceSingleItemSelection(m_ItemsAtMousePos[0], false);
                            else
                                UpdateSelections(m_ItemsAtMousePos, false, bShift, true);
                        }

                        if (OnItemAction != null)
                        {
                            OnItemAction(this, new ItemActionEventArgs((ItemData)m_ItemsAtMousePos[0].GetClonedItemDataForActionButton(m_ActualItemCommandAction), m_ActualItemCommandAction.ActionCommand));
                        }
                    }
                    // A handled action keeps the selection and cancels the deferred drag
                    // selection.
                    bCleanSelection = false;
                    m_bDragSelection = false;
                }
            }
            ResetState();

            // Deselects all items.
            if (bCleanSelection)
            {
                UpdateSelections(null, false, false, false);
            }
            else if (m_bDragSelection)
            {
                // A deferred press on a selected item narrows the selection to the hit item only
                // without modifiers; calling with bMouseDown false skips the early return in
                // UpdateSelections.
                bool bCtrl = (Keyboard.Modifiers & ModifierKeys.Control) > 0;
                bool bShift = (Keyboard.Modifiers & ModifierKeys.Shift) > 0;
                if (!bCtrl && !bShift)
                {
                    UpdateSelections(m_ItemsAtMousePos, bCtrl, bShift, false, true);
                }
            }
            m_bDragSelection = false;
        }

        /// <summary>
        /// While dragging is allowed, marks the hovered item, sets its cut edge from the pointer
        /// distance and restores its z-order; every other item loses hover and cut edge. Then it
        /// picks the cursor shape.
        /// </summary>
        private void UpdateHovers(TimelineBaseItem hoveredItem, Point ptOverThis)
        {
            bool bHandMouse = false;
            bool bScrollMouse = false;

            if (DraggingAllowed)
            {
                for (int i = 0; i < base.Children.Count; i++)
                {
                    TimelineBaseItem item = (TimelineBaseItem)base.Children[i];

                    // A null hoveredItem clears the hover on every item.
                    item.IsHovered = (item == hoveredItem);

                    if (item.IsHovered)
                    {
                        double fStartPos = GetItemScreenStartPos(item);
                        double fEndPos = GetItemScreenEndPos(item);
                        double fActRange = fEndPos - fStartPos;

                        // Items of SNAP_MIN_ITEM_WIDTH (5) or less get no cut edge; the end edge
                        // is tested before the start edge.
                        if (fActRange > SNAP_MIN_ITEM_WIDTH && fEndPos - ptOverThis.X < GlobalDefines.SNAP_CUT_DELTA)
                        {
                            item.CutPosition = TimelineCutPositions.CutPosition_End;
                            bScrollMouse = true;
                        }
                        else if (fActRange > SNAP_MIN_ITEM_WIDTH && ptOverThis.X - fStartPos < GlobalDefines.SNAP_CUT_DELTA)
                        {
                            item.CutPosition = TimelineCutPositions.CutPosition_Start;
                            bScrollMouse = true;
                        }
                        else
                        {
                            item.CutPosition = TimelineCutPositions.CutPosition_None;
                            bHandMouse = true;
                        }
                        // Restores the item's own z-order; CuttingStarted raises a resized item to
                        // 10000.
                        Panel.SetZIndex(base.Children[i], ((TimelineBaseItem)base.Children[i]).zOrder);
                    }
                    else
                    {
                        item.CutPosition = TimelineCutPositions.CutPosition_None;
                    }
                }
            }

            double fCursorPos2 = 0;
            // set the cursor depending on the position on our item.
            if (DraggingAllowed && ptOverThis.X >= 0 && m_CursorHandlingProvider.IsMouseNearCursorPos(ptOverThis.X, ref fCursorPos2))
            {
                // Being near the playback cursor wins over item edges and shows the horizontal
                // scroll cursor.
                Mouse.OverrideCursor = Cursors.ScrollWE;
            }
            else if (bScrollMouse)
            {
                Mouse.OverrideCursor = Cursors.ScrollWE;
            }
            else if (bHandMouse)
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
            else
            {
                // A null override returns control of the cursor to the elements.
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Dragging the playback cursor on the track is allowed only when item dragging is enabled
        /// and no action control is under the pointer.
        /// </summary>
        public bool PositionCursorDraggingAllowed()
        {
            // on an true returnvariable the cursor can be dragged on timeline track
            return this.DraggingAllowed && m_ActualItemCommandAction == null;
        }

        /// <summary>
        /// A press state with the button already released means the release was missed, so the drag
        /// state is torn down. Hovers and the cursor override are always cleared.
        /// </summary>
        void InnerDragDropPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            if (m_bIsMouseDown && e.LeftButton == MouseButtonState.Released)
            {
                // mouse lost!
                DeinitializeAdorners();
                ResetState();
            }
            Mouse.OverrideCursor = null;
            // A point with x -1 clears all hovers and skips the cursor proximity test.
            UpdateHovers(null, new Point(-1,-1));
        }

        /// <summary>
        /// The action control comes from the primary hit item only; with nothing under the pointer
        /// it is cleared.
        /// </summary>
        private void CheckForActualItemAction(MouseEventArgs e)
        {
            if (m_ItemsAtMousePos.Count > 0)
            {
                m_ActualItemCommandAction = m_ItemsAtMousePos[0].GetActualItemActionControl(e);
            }
            else
            {
                m_ActualItemCommandAction = null;
            }
        }

        /// <summary>
        /// Refreshes the hit list and action control on every move. While pressed, it starts a drag
        /// or resize once the pointer passes the system drag distance and updates a running resize;
        /// otherwise it updates hovers.
        /// </summary>
        void DragDropPanel_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!(sender is InnerDragDropPanel))
            {
                return;
            }

            Point ptPosOnClickedElement = e.GetPosition(this);
            // Hit items are recomputed here, so mouse-down and mouse-up use the list from the
            // latest move.
            m_ItemsAtMousePos = GetTimeLineItemsAtPoint(ptPosOnClickedElement, TimelineFilterValues.FilterBaseItem);
            
            CheckForActualItemAction(e);

            if (m_bIsMouseDown)
            {
                if (m_CurrentDragObject != null)
                {
                    if (!m_bIsInternalDragging)
                    {
                        // remove drag scroll (ignore direction)
                        if (Math.Abs(ptPosOnClickedElement.X - m_ptEventStartPosition.X) > SystemParameters.MinimumHorizontalDragDistance || // A
                            Math.Abs(ptPosOnClickedElement.Y - m_ptEventStartPosition.Y) > SystemParameters.MinimumVerticalDragDistance) // B
                        {
                            m_bDragSelection = false;
                            // The pointer position relative to the item becomes the adorner grab
                            // offset. StartInternalDragging runs the blocking DoDragDrop, and
                            // state is reset by the time it returns.
                            StartInternalDragging(e.GetPosition(m_CurrentDragObject));
                            return;
                        }
                    }
                }
                else if (m_CuttingObject != null)
                {
                    // The resize starts only after the same drag-distance test as a drag.
                    if (!m_bIsCutting)
                    {
                        if (Math.Abs(ptPosOnClickedElement.X - m_ptEventStartPosition.X) > SystemParameters.MinimumHorizontalDragDistance || // A
                            Math.Abs(ptPosOnClickedElement.Y - m_ptEventStartPosition.Y) > SystemParameters.MinimumVerticalDragDistance) // B
                        {
                            m_bDragSelection = false;
                            CuttingStarted(ptPosOnClickedElement);
                            return;
                        }
                    }
                    if (m_bIsCutting && m_CuttingObject != null)
                    {
                        Point actualPanelMousePos = ptPosOnClickedElement;
                        if (DoSnapToItemsOnDragDrop)
                        {
                            // The moving edge snaps to the cursor or to item edges unless Ctrl
                            // alone is held.
                            actualPanelMousePos.X += GetReferenceOffset(ptPosOnClickedElement, 0, -1);
                        }

                        // GlobalDefines.MinItemScreenWidth keeps the item from shrinking below
                        // that width.
                        m_CuttingObject.UpdateResizingPosition(actualPanelMousePos.X, GlobalDefines.MinItemScreenWidth);

                        // Reports InDrag on every resize move.
                        if (OnDragDropState != null)
                        {
                            OnDragDropState(this, new DragDropStateChangedEventArgs(this.TrackIndex, DragAndDropState.InDrag));
                        }
                    }
                }
            }
            else
            {
                // With nothing pressed, only hovers and the cursor shape change.
                if (m_ItemsAtMousePos.Count > 0)
                {
                    UpdateHovers(m_ItemsAtMousePos[0], ptPosOnClickedElement);
                }
                else
                {
                    UpdateHovers(null, ptPosOnClickedElement);
                }
            }
        }

        /// <summary>
        /// Returns the first item whose reference-ness matches the given item, or null for an empty
        /// or null list.
        /// </summary>
        private TimelineBaseItem getFirstIdenticalItemType(TimelineBaseItem refitem, List<TimelineBaseItem> Items)
        {
            if (Items == null || Items.Count == 0)
                return null;

            foreach (TimelineBaseItem item in Items)
            {
                if (utils.IsReferenceItem(refitem.Data) == utils.IsReferenceItem(item.Data))
                    return item;
            }

            return null;
        }

        // find out the new selected items. It is possible that there are more than one item at the mouse selection (e.g. transition, sticker)
        private void UpdateSelections(List<TimelineBaseItem> ItemsAtMousePos, bool bCtrl, bool bShift, bool bMouseDown, bool bNotifyListeners = true)
        {
            // The primary hit item is null when the click hit nothing.
            TimelineBaseItem hitItem = null;
            if (ItemsAtMousePos != null && ItemsAtMousePos.Count > 0)
            {
                hitItem = ItemsAtMousePos[0];
            }

            // A plain press on an already selected item defers the change so the whole selection
            // can be dragged; mouse-up or the drag start decides later.
            if (bMouseDown && !bShift && !bCtrl && hitItem.Selected)
            {
                m_bDragSelection = true;
                return;
            }

            // intial selection
            if (m_FirstSelectedItem == null || hitItem == null || (!bShift && !bCtrl)) // reset first selection if no extra modifier is pressed
                m_FirstSelectedItem = hitItem;

            // dismiss first selected item if the type is not maching
            if (m_FirstSelectedItem != null && ItemsAtMousePos != null && ItemsAtMousePos.Count > 0)
            {
                // Ctrl on a different selection type restarts the selection at the new item and
                // deselects everything else.
                if (bCtrl && !TimelineUtils.IsSameSelectionType(m_FirstSelectedItem, ItemsAtMousePos[0]))
                {
                    m_FirstSelectedItem = ItemsAtMousePos[0];
                    hitItem = m_FirstSelectedItem;
                    for (int i = 0; i < base.Children.Count; i++)
                    {
                        TimelineBaseItem item = (TimelineBaseItem)base.Children[i];
                        if (item != hitItem)
                            item.Selected = false;
                    }
                }
            }
            if (m_FirstSelectedItem != null && ItemsAtMousePos != null && ItemsAtMousePos.Count > 0)
            {
                // Shift on a different type first looks for another hit item of the same
                // reference-ness; if there is none, the new item becomes the only selection.
                if (bShift && !TimelineUtils.IsSameSelectionType(m_FirstSelectedItem, ItemsAtMousePos[0]))
                {
                    TimelineBaseItem sameTypeItem = getFirstIdenticalItemType(m_FirstSelectedItem, ItemsAtMousePos);
                    if (sameTypeItem == null)
                    {
                        m_FirstSelectedItem = ItemsAtMousePos[0];
                        hitItem = m_FirstSelectedItem;

                        ForceSingleItemSelection(hitItem, true);
                        return;
                    }
                    else
                        hitItem = sameTypeItem;
                }
            }


            // range selection
            if (bShift)
            {
                // The range runs from the earlier start to the later end of the first and hit
                // items, and items are selected when their start or end lies strictly inside it.
                // Example: first item 10–15 and hit item 30–35 give 10–35; the first item is
                // selected through its end 15, but an item spanning exactly 10–35 is not.
                double fItemMin = Math.Min(m_FirstSelectedItem.Data.StartTime, hitItem.Data.StartTime);
                double fItemMax = Math.Max(m_FirstSelectedItem.Data.StartTime + m_FirstSelectedItem.Data.Duration, hitItem.Data.EndTime);

                for (int i = 0; i < base.Children.Count; i++)
                {
                    TimelineBaseItem item = (TimelineBaseItem)base.Children[i];
                    item.Selected = ((item.Data.StartTime > fItemMin && item.Data.StartTime < fItemMax) || (item.Data.EndTime > fItemMin && item.Data.EndTime < fItemMax));
                    item.Selected = item.Selected && TimelineUtils.IsSameSelectionType(item, m_FirstSelectedItem);   // only select items with the same type as m_FirstSelectedItem
                }

                if (bNotifyListeners && OnSelectionChanged != null)
                {
                    OnSelectionChanged(this, new ItemSelectionChangedEventArgs(this.TrackIndex, false));
                }
            }
            // only select items with the same type as m_FirstSelectedItem
            else
            {
                // Single or Ctrl selection. Ctrl toggles the hit item only if it matches the first
                // item's type; without Ctrl the hit item is selected when it matches and all
                // others are cleared.
                for (int i = 0; i < base.Children.Count; i++)
                {
                    TimelineBaseItem item = (TimelineBaseItem)base.Children[i];
                    if (item == hitItem)
                    {
                        item.Selected = (bCtrl) ? (!item.Selected && TimelineUtils.IsSameSelectionType(item, m_FirstSelectedItem)) : TimelineUtils.IsSameSelectionType(item, m_FirstSelectedItem);
                    }
                    else if (!bCtrl)
                    {
                        item.Selected = false;
                    }
                }
                if (bNotifyListeners && OnSelectionChanged != null)
                {
                    OnSelectionChanged(this, new ItemSelectionChangedEventArgs(this.TrackIndex, false));    // do not allow other selection types
                }
            }
        }

        /// <summary>
        /// Force selection for the inner drag and drop item
        /// </summary>
        /// <param name="itemToSelect">the item to select</param>
        public void ForceSingleItemSelection(ITimelineItem itemToSelect, bool bNeedSingleItemOnly, bool bNotifyListeners = true)
        {
            // Single mode selects only the given item, and a null item deselects all; otherwise
            // the item is added to the current selection.
            for (int i = 0; i < base.Children.Count; i++)
            {
                ITimelineItem item = (ITimelineItem)base.Children[i];
                if (bNeedSingleItemOnly)
                {
                    item.Selected = (item == itemToSelect);
                }
                else
                {
                    item.Selected = (item == itemToSelect || item.Selected);
                }
            }

            if (bNotifyListeners && OnSelectionChanged != null)
            {
                OnSelectionChanged(this, new ItemSelectionChangedEventArgs(this.TrackIndex, bNeedSingleItemOnly));   // only allow same selection type
            }
        }

        /// <summary>
        /// Posted to the dispatcher so the action controls refresh later, with the cursor time
        /// captured as the argument.
        /// </summary>
        public void UpdateItemsOnCursorPositionChanged(double fCursorTimePosition)
        {
            Dispatcher.BeginInvoke(new Action<double>((_fTime) =>
                                                     {
                                                         // update item's action controls
                                                         foreach (TimelineBaseItem item in this.InternalChildren)
                                                         {
                                                             item.UpdateActionControlsOnCursorPositionChanged(_fTime);
                                                         }
                                                     }), fCursorTimePosition);
        }

        /// <summary>
        /// Starts a press. It clears the previous candidates, stops when editing is blocked, and
        /// then either raises a double-click command or updates the selection. While dragging is
        /// allowed it also picks a resize candidate (item edge) or a drag candidate (hovered item)
        /// and records the start point.
        /// </summary>
        void DragDropPanel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((sender is InnerDragDropPanel))
            {
                // Candidates from an earlier press are discarded so a click on empty space cannot
                // drag anything.
                m_CurrentDragObject = m_CuttingObject = null;

                // While editing is blocked, a press changes neither the selection nor the drag
                // state.
                if (m_CursorHandlingProvider.IsEditingBlocked())
                {
                    return;
                }

                if (m_ItemsAtMousePos != null && m_ItemsAtMousePos.Count > 0)
                {
                    if (e.ClickCount >= 2)
                    {
                        // doubleclick
                        if (m_ActualItemCommandAction == null)
                        {
                            MainCommands doubleClickCommand = m_ItemsAtMousePos[0].GetDoubleclickCommand();
                            if (doubleClickCommand > MainCommands.CMD_UNDEFINED)
                            {
                                m_CuttingObject = m_CurrentDragObject = null;   // dispose last hover object
                                ForceSingleItemSelection(m_ItemsAtMousePos[0], true);

                                if (OnItemAction != null)
                                {
                                    m_CursorHandlingProvider.SetCursorPosition(TimelineUtils.ScreenToTime(e.GetPosition((InnerDragDropPanel)sender).X, m_fScale), true);
                                    OnItemAction(this, new ItemActionEventArgs((ItemData)m_ItemsAtMousePos[0].Data.Clone(false), doubleClickCommand, TimelineUtils.ScreenToTime(e.GetPosition((InnerDragDropPanel)sender).X, m_fScale) - m_ItemsAtMousePos[0].Data.StartTime));
                                }
                            }
                        }
                    }
                    else
                    {
                        // Shows the pressed state on the action button before the selection
                        // changes.
                        if (m_ActualItemCommandAction != null)
                        {
                            m_ItemsAtMousePos[0].UpdateActionButtonVisualStates(m_ActualItemCommandAction, true);
                        }

                        // single click
                        bool bCtrl = (Keyboard.Modifiers & ModifierKeys.Control) > 0;
                        bool bShift = (Keyboard.Modifiers & ModifierKeys.Shift) > 0;
                        // May defer the change (m_bDragSelection) when a selected item is pressed
                        // without modifiers.
                        UpdateSelections(m_ItemsAtMousePos, bCtrl, bShift, true);

                        if (DraggingAllowed)
                        {
                            // cutting
                            if (m_ItemsAtMousePos[0].CutPosition != TimelineCutPositions.CutPosition_None)
                            {
                                // The cut edge set by UpdateHovers selects resizing, and the item
                                // captures the mouse so the resize keeps receiving moves.
                                m_CuttingObject = m_ItemsAtMousePos[0];
                                Mouse.Capture(m_CuttingObject);
                            }
                            else if (m_ItemsAtMousePos[0].IsHovered)
                            {
                                // Only the hovered item can start a drag; without hover nothing is
                                // dragged.
                                m_CurrentDragObject = m_ItemsAtMousePos[0];
                            }
                            
                            // drag'n'drop preparation
                            m_bIsMouseDown = (m_CurrentDragObject != null || m_CuttingObject != null);
                            if (m_bIsMouseDown)
                            {
                                m_ptEventStartPosition = e.GetPosition((InnerDragDropPanel)sender);
                            }
                        }
                    }
                }
                else
                {
                    // No items on default selection... clear item list
                    TimelineBaseItem baseItem = GetTopMostTimeLineItemAtXPos(e.GetPosition((InnerDragDropPanel)sender).X, TimelineFilterValues.FilterBaseItem);
                    // A click on empty space selects the topmost base item at that x, or deselects
                    // all when there is none.
                    ForceSingleItemSelection(baseItem, true);
                }
            }
        }

        /// <summary>
        /// Releases capture, undoes the transition hover shifts and resets the scroll pacing. It
        /// sends DragEnd only when asked, and it leaves the state flags alone.
        /// </summary>
        private void ResetDragging(bool bNotifyEndDrag)
        {
            if (bNotifyEndDrag && OnDragDropState != null)
            {
                OnDragDropState(this, new DragDropStateChangedEventArgs(this.TrackIndex, DragAndDropState.DragEnd));
            }

            Mouse.Capture(null);
            CleanAllHoveredVisualItems();
            TimelineUtils.ResetDragScrollWaitCounter(ref m_nDragScrollWaitCounter);
        }

        /// <summary>
        /// Clears every press, drag and resize flag and both candidate items on top of
        /// ResetDragging; by default it also reports DragEnd.
        /// </summary>
        private void ResetState(bool bNotifyEndDrag = true)
        {
            ResetDragging(bNotifyEndDrag);
            m_bIsMouseDown = false;
            m_bIsInternalDragging = false;
            m_bIsExternalDragging = false;
            m_bIsExternalDraggingFromOtherTrackline = false;
            m_bIsCutting = false;
            m_CurrentDragObject = m_CuttingObject = null;
        }

        /// <summary>
        /// Lets the owner end a drag from outside without a DragEnd notification.
        /// </summary>
        public void HandleDragAndDropEnd()
        {
            DeinitializeAdorners();
            ResetState(false);
        }

        /// <summary>
        /// Get position offset, e.g for itemdata with a clip start position (such as videoitem)
        /// Used for cutting VI items to a smaller item segment.
        /// </summary>
        /// <param name="item">itemdata which we want to resize</param>
        /// <returns></returns>
        private double getItemResizingStartOffset(ItemData item)
        {
            // Video items return their clip start in screen units, transitions, text and pictures
            // return -1, and every other item returns 0.
            VideoItemData videoitem = item as VideoItemData;

            if (videoitem != null)
            {
                return TimelineUtils.TimeToScreenPos(videoitem.VideoStartTime, m_fScale);
            }
            else if (utils.IsTransitionItem(item) || item is TextItemData || item is PictureItemData)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Non-transitions use their own suggested maximum. A transition may last at most half of
        /// each neighbouring chained item. Example: previous 4 s and next 6 s give min(2, 3) = 2 s.
        /// Without a previous item the value stays -1, so it falls back to the suggested maximum,
        /// as any result at or below MinItemLength does.
        /// </summary>
        private double getItemMaxAllowedDuration(TimelineBaseItem item)
        {
            if (!utils.IsTransitionItem(item.Data))
            {
                return item.Data.GetSuggestedMaximumAllowedDuration();
            }
            
            // transistions
            List<ItemData> aItems = TimelineUtils.CreateItemDataListFromTimeLineItems(base.Children);
            int index = base.Children.IndexOf(item);

            double fMaxDuration = -1;

            // take into account the previous items
            int nPrevItemIndex = utils.GetPrevChainedItemIndex(aItems, index, false);
            if (nPrevItemIndex >= 0)
            {
                ItemData prevItem = aItems[nPrevItemIndex];
                fMaxDuration = prevItem.Duration / 2;
            }

            // take into account the next items
            int nNextItemIndex = utils.GetNextChainedItemIndex(aItems, index, false);
            if (nNextItemIndex >= 0)
            {
                ItemData nextItem = aItems[nNextItemIndex];
                fMaxDuration = Math.Min(fMaxDuration, nextItem.Duration / 2);
            }

            if (fMaxDuration <= GlobalDefines.MinItemLength)
            {
                fMaxDuration = item.Data.GetSuggestedMaximumAllowedDuration();
            }
            
            return fMaxDuration;
        }

        /// <summary>
        /// This methods is called when the item should be cutted/resized. 
        /// Prepare the aspects: store the lastStart+End so we can do a drag and drop with the same offsets which we store here...
        /// </summary>
        /// <param name="MousePosOnPanel">the actual mouse position on the panel</param>
        private void CuttingStarted(Point MousePosOnPanel)
        {
            // Begins an edge resize. The item is raised above its neighbours and laid out, then
            // given its start point, maximum width, clip offset and height, and it follows the
            // pointer at once.
            if (!DraggingAllowed) return;

            m_bIsCutting = true;
            if (m_CuttingObject != null)
            {
                Point ptTopLeft = GetItemStartPoint(m_CuttingObject);

                // Layout is updated after the z-order change so the item's size and position are
                // current before resizing starts.
                Panel.SetZIndex(m_CuttingObject, 10000);
                this.UpdateLayout();
                // Whether the start edge or the end edge moves is taken from the cut position set
                // while hovering.
                m_CuttingObject.StartResizing(ptTopLeft.X, TimelineUtils.TimeToScreenPos(getItemMaxAllowedDuration(m_CuttingObject), m_fScale), getItemResizingStartOffset(m_CuttingObject.Data), m_CuttingObject.ActualHeight, (m_CuttingObject.CutPosition == TimelineCutPositions.CutPosition_Start));
                m_CuttingObject.UpdateResizingPosition(MousePosOnPanel.X, GlobalDefines.MinItemScreenWidth);

                if (OnDragDropState != null)
                {
                    // Reports the start of the resize to listeners as a drag start.
                    OnDragDropState(this, new DragDropStartedEventArgs(this.TrackIndex, true, false));
                }
            }
        }

        /// <summary>
        /// return all selected items of our timeline (if they have the same type or type = null; dervied items are also supported)
        /// </summary>
        /// <param name="ItemType">return all items of this type (so we can filter)</param>
        /// <returns>all selected items of our timeline</returns>
        public List<ItemData> GetSelectedItemsOfSameType(ItemData ItemType)
        {
            // A null type returns every selected item's data; otherwise only items whose selection
            // type matches.
            List<ItemData> items = new List<ItemData>();
            foreach (TimelineBaseItem item in this.InternalChildren)
            {
                if (item.Selected)
                {
                    if (ItemType == null || TimelineUtils.IsSameSelectionType(ItemType, item.Data))
                    {
                        items.Add(item.Data);
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// return all selected items of our timeline
        /// </summary>
        /// <returns>all selected items of our timeline</returns>
        public List<ITimelineItem> GetSelectedItems(bool bCloneItems)
        {
            // Clones keep the dragged copies apart from the track's live items; without cloning
            // the live items are returned.
            List<ITimelineItem> items = new List<ITimelineItem>();
            foreach (ITimelineItem item in this.InternalChildren)
            {
                if (item.Selected)
                {
                    if (bCloneItems)
                    {
                        items.Add((ITimelineItem)item.Clone());
                    }
                    else
                    {
                        items.Add(item);
                    }
                }
            }
            return items;
        }
        
        /// <summary>
        /// Accepts a drag entering the track. A transfer object goes through InitializeDragAdorner;
        /// a file list is accepted when any file looks like video, audio or a picture. It returns
        /// true only when a drag was newly set up.
        /// </summary>
        private bool StartExternalDragging(DragEventArgs e)
        {
            if (!DraggingAllowed)
                return false;

            TransferObject ddo = (TransferObject)e.Data.GetData(TransferObject.DraggingId);
            
            if (ddo != null)
            {
                if (OnDragDropState != null)
                {
                    // The first flag is true when filter bit 4 is clear; this is raised before the
                    // adorner exists.
                    OnDragDropState(this, new DragDropStartedEventArgs(this.TrackIndex, ((ddo.FilterValue & 4) == 0), true));
                }
                
                Point actualScrollViewerMousePos = e.GetPosition(this);

                return InitializeDragAdorner(actualScrollViewerMousePos, ddo);
            }
            // could also be exterma filelists
            else if (e.Data is DataObject && ((DataObject)e.Data).ContainsFileDropList())
            {
                bool bIsValidDragObject = false;
                // One file the main window guesses it can handle is enough to accept the whole
                // list.
                foreach (string file in ((DataObject)e.Data).GetFileDropList())
                {
                    Peru.Uri uri = Peru.Pathes.NativePathToUri(file);
                    if (MainWindow.Instance.GuessCanHandleFile(uri, Filetypes.FT_Video, Filetypes.FT_Audio, Filetypes.FT_Picture))
                    {
                        bIsValidDragObject = true;
                        break;
                    }
                }
                
                if (bIsValidDragObject)
                {
                    if (OnDragDropState != null)
                    {
                        OnDragDropState(this, new DragDropStartedEventArgs(this.TrackIndex, true, false));
                    }

                    // File drags get a generic adorner with the default item height, created only
                    // once per drag.
                    if (m_dragAdorner == null)
                    {
                        Point ptPosOnUs = e.GetPosition(this);
                        AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);

                        m_dragAdorner = new DragAdorner(layer, GlobalDefines.timeline_default_item_height, 5, 0.5); // maybe more than one, not important now
                        UpdateDragAdorner(ptPosOnUs); // to avoid flickering
                        Mouse.Capture(m_dragAdorner);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Creates the drag item from the transfer object when none exists and classifies the drag
        /// as internal or from another track. The adorner is sized from the item's duration times
        /// the scale. It returns true only when it created a new adorner, and any exception is
        /// logged and returns false.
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
                    m_CurrentDragObject = TimelineItemFactory.CreateItemFromTransferredObject(ddo);
                    if (m_CurrentDragObject == null)
                    {
                        return false;
                    }
                }

                // The source is compared by reference; any other source that is a drag-drop track
                // counts as another trackline.
                if (ddo.TransferSource == this)
                {
                    m_bIsInternalDragging = true;
                }
                else if (ddo.TransferSource != null && ddo.TransferSource is ITimelineDragDropTrack)
                {
                    m_bIsExternalDraggingFromOtherTrackline = true;
                }

                if (m_dragAdorner == null)
                {
                    AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);

                    m_dragAdorner = new DragAdorner(layer, m_CurrentDragObject, (m_CurrentDragObject.Data.Duration * m_fScale), ddo.AdornerOffset.X, ddo.AdornerOffset.Y, 0.5);

                    // update layout on end, to prevent flickering on start
                    UpdateDragAdorner(actualMousePos);
                    Mouse.Capture(m_dragAdorner);

                    return true;
                }
            }
            catch (Exception ex)
            {
                log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Starts a drag from this track. It wraps the drag item in a transfer object carrying the
        /// grab offset, reports the start, creates the adorner at the press point and runs
        /// DoDragDrop.
        /// </summary>
        private void StartInternalDragging(Point ActualPointOnClickedElement)
        {
            if (!DraggingAllowed) return;

            Mouse.Capture(m_dragAdorner);

            TransferObject ddo = TransferObjectFactory.createFromTimelineItem(this, m_CurrentDragObject);
            ddo.AdornerOffset = ActualPointOnClickedElement;

            DataObject dragData = new DataObject(TransferObject.DraggingId, ddo);

            if (OnDragDropState != null)
            {
                OnDragDropState(this, new DragDropStartedEventArgs(this.TrackIndex, ((ddo.FilterValue & 2) > 0), true));
            }

            InitializeDragAdorner(m_ptEventStartPosition, ddo);

            try
            {
                // DoDragDrop blocks until the drop or cancel has been handled, including this
                // panel's own drop handler.
                DragDrop.DoDragDrop(this, dragData, DragDropEffects.Move);
            }
            catch (Exception ex)
            {
                log.Exception(ex);
            }

            // Always tears down afterwards, whether the drag ended normally or by exception.
            DeinitializeAdorners();
            ResetState();
        }

        /// <summary>
        /// Does nothing when no adorner exists.
        /// </summary>
        private void UpdateDragAdorner(Point currentPosition)
        {
            if (m_dragAdorner != null)
            {
                m_dragAdorner.UpdatePosition(currentPosition.X, currentPosition.Y);
            }
        }

        /// <summary>
        /// Besides the drag adorner, this ends any running resize of the cutting item, but it
        /// leaves that field set.
        /// </summary>
        private void DeinitializeAdorners()
        {
             if (m_dragAdorner != null)
            {
                m_dragAdorner.Destroy();
                m_dragAdorner = null;
             }

             if (m_CuttingObject != null)
             {
                 m_CuttingObject.EndResizing();
             }
        }
        
        /// <summary>
        /// Every item inserted into this track gets its action controls turned on before the base
        /// insertion.
        /// </summary>
        public override ItemResults InsertItem(TimelineBaseItem item, int nIndex, GapCreationMode nGapMode, bool bReorganizeItems = true, bool bJustAddedFromExtern = true)
        {
            item.EnableActionControls = true;
            return base.InsertItem(item, nIndex, nGapMode, bReorganizeItems, bJustAddedFromExtern);
        }

        /// <summary>
        /// Appends at the current item count and optionally shows the error for a non-ok result.
        /// </summary>
        public ItemResults AddItem(TimelineBaseItem item, bool bReorganizeItems, bool bDisplayErrors, bool bJustAddedFromExtern = true, GapCreationMode nGapMode = GapCreationMode.GapCreationMode_MoveItems)
        {
            ItemResults eRes = InsertItem(item, GetItemCount(), nGapMode, bReorganizeItems, bJustAddedFromExtern);

            if (eRes != ItemResults.ir_ok)
            {
                if (bDisplayErrors)
                {
                    TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, eRes);
                }
            }

            return eRes;
        }

        /// <summary>
        /// Inserts an item from a transfer object at the given cursor time. Transitions are snapped
        /// to the nearest free chained edge, and the cursor then moves to the new start.
        /// </summary>
        public void AddItemAtNearestCursorPosition(TransferObject ddo, double fCursorPosition, bool bReorganizeItems = true)
        {
            // create TimelineBaseItem
            TimelineBaseItem item = TimelineItemFactory.CreateItemFromTransferredObject(ddo);
            if (item == null)
            {
                TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_not_supported);
                return;
            }
            log.Info("adding item to timeline position: " + fCursorPosition);
            
            // GetItemStartPosAtCursorPosition
            item.Data.StartTime += Math.Max(0, fCursorPosition);

            // handle possible Transitions
            if ((item.FilterValue & TimelineFilterValues.FilterChainedItemData) > 0)
            {
                // The snap range is ignored so any collected chained edge counts; only a positive
                // start is accepted, otherwise a not-allowed message is shown.
                double fStartTime = GetTransitionDropStartTime(TimelineUtils.TimeToScreenPos(item.Data.StartTime, m_fScale), true, false);
                if (fStartTime > 0)
                {
                    item.Data.StartTime = fStartTime;
                }
                else
                {
                    TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_not_allowed);
                    return;
                }
            }

            // Uses the item's preferred insert position when computing the index.
            ItemResults eRes = DoDropItem(item, false, GapCreationMode.GapCreationMode_MoveItems, true, bReorganizeItems, item.GetPreferredInsertPosition());
            if (eRes != ItemResults.ir_ok)
            {
                TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, eRes);
                return;
            }

            // The cursor follows only a successful insert.
            m_CursorHandlingProvider.SetCursorPosition(item.Data.StartTime, false);
        }

        /// <summary>
        /// Builds the visual item from data; unsupported data returns ir_not_supported, with a
        /// message only when errors are shown.
        /// </summary>
        public ItemResults AddItem(ItemData itemData, bool bReorganizeItems, bool bDisplayErrors, bool bJustAddedFromExtern = true, GapCreationMode nGapMode = GapCreationMode.GapCreationMode_MoveItems)
        {
            TimelineBaseItem item = TimelineItemFactory.CreateItemFromItemData(itemData);
            if (item == null)
            {
                if (bDisplayErrors)
                {
                    TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_not_supported);
                }
                return ItemResults.ir_not_supported;
            }
            return AddItem(item, bReorganizeItems, bDisplayErrors, bJustAddedFromExtern, nGapMode);
        }

        /// <summary>
        /// When false, presses, hovers and drag starts skip drag and resize handling; Loaded sets
        /// it back to true.
        /// </summary>
        public bool DraggingAllowed
        {
            set
            {
                m_bDraggingAllowed = value;
            }
            get
            {
                return m_bDraggingAllowed;
            }
        }
        #endregion

        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Content)]
        public new UIElementCollection Children
        {
            get
            {
                // Reading Children through this type always throws, so the class itself works
                // through base.Children and InternalChildren.
                throw new InvalidOperationException();
            }
        }

        public ITimelineItem GetTopMostItemAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter)
        {
            if (bIsAbsoluteScreenPosGiven)
            {
                // Absolute positions are turned back into panel-relative ones before the hit test.
                fScreenXPos -= m_Scrollviewer.HorizontalOffset;    // convert to relative position
            }

            return GetTopMostTimeLineItemAtXPos(fScreenXPos, nFilter);
        }

        public ITimelineItem GetTopMostItemAtPoint(Point pt, TimelineFilterValues nFilter)
        {
            return GetTopMostTimeLineItemAtPoint(pt, nFilter);
        }

        // fCursorPosition: just an reference position e.g. for skip2End actions
        public double GetTimestampForSkipPosition(SkipPositions skipPos, double fCursorPosition, double fDefaultTimeStamp = -1)
        {
            if (skipPos == SkipPositions.Skip2End)
            {
                // Skip2End ignores the cursor and returns the track's total duration.
                return GetTotalDuration();
            }

            // Every other skip position is resolved by TimelineUtils from the cursor, the default
            // timestamp and the current children.
            return TimelineUtils.FindTimestampForSkipPosition(skipPos, fCursorPosition, fDefaultTimeStamp, InternalChildren);
        }
    }
}
