/*
 * Turns mouse input and WPF drag-and-drop events on one timeline track into item moves, edge
 * resizes (cuts), drops from other tracks or the file system, selection changes and action-button
 * commands. Mouse down records the item to drag or cut and the start point. Mouse move starts an
 * internal drag through DragDrop.DoDragDrop, or starts resizing, once the system drag distance is
 * exceeded. The drag enter, over, leave and drop handlers keep a snapping drag adorner in step
 * with the pointer. A drop builds a DropFilesOperation whose callback places each item through
 * DoDropItem and whose finish handler cleans up, reorganizes and reports errors. The gesture
 * flags, the drag and cut objects and the adorner are shared by all handlers, so ResetState and
 * DeinitializeAdorners must run when a gesture ends. Listeners learn about progress, selection and
 * commands through the public events.
 */
using MovieStudio.Interfaces;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Documents;
using System.Windows.Media;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System;
using System.Windows.Input;
using Common.Logging.Classes;
using System.Windows.Threading;
using MovieStudio.Interop.ItemData;
using MovieStudio.Classes.ItemProcessor;
using MovieStudio.TimelinePanel.Events;
using MovieStudio.Classes.TransferItems;
using System.Windows.Media.Animation;
using Common.Logging.Interfaces;
using MovieStudio.Interop.ThemeXml;
using MovieStudio.Classes;

namespace MovieStudio.TimelinePanel.InnerItems
{
    /// <summary>
    /// Base class for timeline. Handles all actions like Dragging, Dropping
    /// resorting items and updating the underlying datasource.
    /// </summary>
    ///
    public class InnerDragDropPanel : InnerItemPanelEx, ITimelineDragDropTrack
    {
        #region delegates and events
        /// <summary>
        /// event, raised when one of the action controls was clicked (doubleclick, stopactioncontrol,..)
        /// </summary>
        public event EventHandler<ItemActionEventArgs> OnItemAction;
        /// <summary>
        /// event, that is raised when something was dropped in our track
        /// (a file from the explorer, or dragging a clip to another track)
        /// </summary>
        public event EventHandler<DragDropStateChangedEventArgs> OnDragDropState;
        /// <summary>
        /// event occurs only when our track receives the news that one item is selected
        /// (not programmatically called UpdateSelections(), but internally because of mouse)
        /// </summary>
        public event EventHandler<ItemSelectionChangedEventArgs> OnSelectionChanged;

        /// <summary>
        /// event raised when we need to receive a reference position (for the generated associated blue marker line)
        /// </summary>
        public event EventHandler<SnapToReferencePositionEventArgs> OnSnapToReferencePosition;

        /// <summary>
        /// event raised when we uri item is dropped is dropped
        /// </summary>
        public event EventHandler<UriItemDroppedEventArgs> OnUriItemDropped;
        #endregion

        #region logger
        /// <summary>
        /// Shared logger; it records exceptions thrown while a drag starts or an adorner is built,
        /// and the mismatched-item case in DoDropItem.
        /// </summary>
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        #endregion

        #region member variables, properties
        /// <summary>
        /// Visual that follows the pointer during a drag. InitializeDragAdorner or
        /// StartExternalDragging create it lazily, and only DeinitializeAdorners destroys and nulls
        /// it. Many handlers test it for null, because drag flags can be set while no adorner
        /// exists, for example after a drag leave.
        /// </summary>
        private DragAdornerBestFit m_dragAdorner = null;            // adorner showing the drag stuff...
        /// <summary>
        /// Minimum width in pixels handed to the adorner built for file drops from outside the
        /// application.
        /// </summary>
        private const int SNAP_MIN_ITEM_WIDTH = 5;                  // item width for snapping visualization
        /// <summary>
        /// Backing field of DraggingAllowed; the Loaded handler sets it to true again on every
        /// load.
        /// </summary>
        private bool m_bDraggingAllowed = true;
        private ScrollViewer m_Scrollviewer;
        /// <summary>
        /// Set on mouse down over a hovered item, or built from the transfer object when a drag
        /// enters from elsewhere. While it is non-null, new mouse-down presses are ignored, until
        /// ResetState clears it.
        /// </summary>
        private TimelineBaseItem m_CurrentDragObject = null;        // object we are dragging
        /// <summary>
        /// Set on mouse down when the hover logic found an item edge under the pointer; the resize
        /// result is committed to its data on mouse up.
        /// </summary>
        private TimelineBaseItem m_CuttingObject = null;            // object we are cutting
        private bool m_bIsMouseDown = false;                        // mouse was pushed down
        /// <summary>
        /// Kind of drag in progress: internal means the transfer source is this panel; external is
        /// set when StartExternalDragging accepted the data; the other-trackline flag marks a drag
        /// whose source is another ITimelineDragDropTrack and turns the effect from Copy into Move.
        /// ResetState clears all three, ResetDragging does not.
        /// </summary>
        private bool m_bIsInternalDragging = false;                 // dragging in one track
        private bool m_bIsExternalDragging = false;                 // dragging from explorer
        private bool m_bIsExternalDraggingFromOtherTrackline = false;  // dragging from other track
        private bool m_bIsCutting = false;                          // cutting in progress
        /// <summary>
        /// Guard that stops the mouse-up handler from running again while it is still running; it
        /// is cleared on both of its exit paths.
        /// </summary>
        private bool m_bInMouseUp = false;
        /// <summary>
        /// Mouse-down point in panel coordinates; moves are measured against it with the system
        /// minimum drag distance, and it is the adorner start point of an internal drag.
        /// </summary>
        private Point m_ptEventStartPosition;                       // point where footage was clicked with the mouse
        /// <summary>
        /// Counter passed by reference to TimelineUtils.HandleDragScrolling on every drag-over;
        /// ResetDragging sets it back.
        /// </summary>
        private int m_nDragScrollWaitCounter = 0;
        /// <summary>
        /// Items that GetTransitionDropStartTime has shifted to show a free transition slot, keyed
        /// by UniqueId. It carries over between calls, and CleanAllHoveredVisualItems moves every
        /// entry back to offset 0 and empties it.
        /// </summary>
        private Dictionary<long, TimelineBaseItem> VisualItemsList = new Dictionary<long, TimelineBaseItem>();
        private ICursorHandlingProvider m_CursorHandlingProvider = null; // reference to cursor handling provider
        /// <summary>
        /// Rebuilt on every mouse move over the panel; mouse down and mouse up read it, and mouse
        /// down tests it for null because it stays null until the first move.
        /// </summary>
        private List<TimelineBaseItem> m_ItemsAtMousePos = null;    // all items at mouse position (in same track, but different subtracks)
        /// <summary>
        /// Refreshed by CheckForActualItemAction on each move. When it is non-null a press only
        /// changes button visuals and the command fires on release; it also makes
        /// PositionCursorDraggingAllowed return false.
        /// </summary>
        private ItemActionControl m_ActualItemCommandAction = null; // action control at the actual cursor position
        /// <summary>
        /// Anchor of Shift range selection, and the item whose selection type decides what Ctrl and
        /// Shift may add.
        /// </summary>
        private TimelineBaseItem m_FirstSelectedItem = null;        // for selection handling with shift/ctrl
        /// <summary>
        /// Loaded can fire again when the panel is reattached; this flag keeps the handlers from
        /// being attached twice.
        /// </summary>
        private bool m_bHandlersRegistered = false;

        /// <summary>
        /// Set when a press without modifiers lands on an already selected item, so a
        /// multi-selection can be dragged as a whole. If neither a drag, a cut nor an action clears
        /// it, mouse up collapses the selection to the clicked item.
        /// </summary>
        private bool m_bDragSelection = false;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="scrollviewer">the scrollviewer hosting our track</param>
        /// <param name="cursorHandlingProvider">provider for handling the timeline cursor</param>
        /// <param name="nTrackIndex">which track index do we live at</param>
        /// <param name="timeConverter">for positioning items on the specific screen positions regarding their timestamps</param>
        /// <param name="trackSynchronizer">the reference for the global track synchronizer</param>
        public InnerDragDropPanel(ScrollViewer scrollviewer, ICursorHandlingProvider cursorHandlingProvider, int nTrackIndex, ITimeConverter timeConverter, ITrackSynchronizer trackSynchronizer)
            : base(nTrackIndex, timeConverter, trackSynchronizer)
        {
            // Alpha 1 keeps the panel practically invisible but still hit-testable, so clicks and
            // drops over empty timeline areas reach these handlers; a null background would let
            // them pass through.
            this.Background = new SolidColorBrush(Color.FromArgb(1, 1, 1, 1));
            m_Scrollviewer = scrollviewer;
            // Scrolling must reposition item overlays, so the panel follows the hosting
            // scrollviewer.
            m_Scrollviewer.ScrollChanged += m_Scrollviewer_ScrollChanged;
            m_CursorHandlingProvider = cursorHandlingProvider;

            // Without AllowDrop the drag enter, over and drop events would never reach this panel.
            this.AllowDrop = true;

            m_FirstSelectedItem = null;
            m_ActualItemCommandAction = null;

            // The mouse and drop handlers are attached on Loaded rather than here.
            this.Loaded += DragDropPanel_Loaded;   
        }


        private void DragDropPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Only the first load attaches the handlers; later loads only reset the dragging
            // permission.
            if (!m_bHandlersRegistered)
            {
                // mouse management
                this.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(DragDropPanel_PreviewMouseLeftButtonDown);
                this.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(DragDropPanel_PreviewMouseLeftButtonUp);
                this.PreviewMouseMove += new MouseEventHandler(DragDropPanel_PreviewMouseMove);
                this.MouseLeave += new MouseEventHandler(InnerDragDropPanel_MouseLeave);

                // drop management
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
        /// Converts the horizontal scroll offset in pixels into a timeline time at the current
        /// scale and hands it to every child, so each item can place its overlay relative to the
        /// visible area.
        /// </summary>
        void m_Scrollviewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // While unloaded or hidden, scroll changes are ignored; the offset is set again when
            // items are replaced.
            if (!this.IsLoaded || !this.IsVisible)
            {
                return;
            }

            double timeOffset = m_TimeConverter.ScreenPosToTime(e.HorizontalOffset, m_fScale);

            foreach (var itmOuter in base.Children)
            {
                // Every child is treated as a TimelineBaseItem, as throughout this class.
                var itm = (TimelineBaseItem)itmOuter;
                itm.SetOverlayViewPortOffset(timeOffset);
            }
        }

        /// <summary>
        /// replaces timeline items
        /// </summary>
        public override void ReplaceItem(TimelineUtils.ReplaceItem replaceItem, bool bReorganizeItems)
        {
            // The base replaces the items without reorganizing, so the reorganization below runs
            // once, after the new items have their viewport offset.
            base.ReplaceItem(replaceItem, false);

            double timeOffset = m_TimeConverter.ScreenPosToTime(
                m_Scrollviewer.HorizontalOffset, m_fScale);
            
            foreach (var itmOuter in replaceItem.NewItems)
            {
                // Each new item is looked up by UniqueId to give it the same viewport offset the
                // scroll handler gives existing children; items not found are skipped.
                int nReplacedPos = FindChildIndexByUniqueId(itmOuter.UniqueId, true, 0);
                if (nReplacedPos >= 0)
                {
                    var itm = (TimelineBaseItem)InternalChildren[nReplacedPos];
                    itm.SetOverlayViewPortOffset(timeOffset);
                }
            }


            if (bReorganizeItems)
            {
                HandleOrganizeItems(true);
            }
        }

        private void DragDropPanel_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // Enter events whose position lies outside the panel's own size are consumed without
            // starting a drag.
            Point ptOverThis = e.GetPosition(this);
            if (ptOverThis.X < 0 || ptOverThis.X > this.ActualWidth || ptOverThis.Y < 0 || ptOverThis.Y > this.ActualHeight)
            {
                e.Handled = true;
                return;
            }

            // StartExternalDragging must run first: for a transfer object it calls
            // InitializeDragAdorner, which sets m_bIsInternalDragging when the source is this
            // panel, so the check below sees the updated flag.
            bool bIsExternalDragging = StartExternalDragging(e);
            if (m_bIsInternalDragging)
            {
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                // The OR keeps an external drag alive when the pointer leaves and re-enters, since
                // a re-entry may not create a new adorner.
                m_bIsExternalDragging |= bIsExternalDragging;
                if (m_bIsExternalDragging)
                {
                    // Items from another track are removed there on drop, so they move; files and
                    // other sources are copied.
                    e.Effects = m_bIsExternalDraggingFromOtherTrackline ? DragDropEffects.Move : DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }
            e.Handled = true;
        }

        private void DragDropPanel_PreviewDragLeave(object sender, DragEventArgs e)
        {
            // Leaving destroys the adorner and restores shifted transition neighbours, but
            // ResetDragging leaves the drag flags and m_CurrentDragObject untouched, so
            // re-entering resumes the same drag.
            if (m_bIsInternalDragging || m_bIsExternalDragging)
            {
                DeinitializeAdorners();
                ResetDragging(false);
            }

            if (!m_bIsInternalDragging)
            {
                if (m_bIsExternalDragging)
                {
                    e.Effects = m_bIsExternalDraggingFromOtherTrackline ? DragDropEffects.Move : DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }
            e.Handled = true;
        }

        private void CleanAllHoveredVisualItems()
        {
            // Puts every item shifted for transition hover back to offset 0 before forgetting it.
            foreach (var item in VisualItemsList)
            {
                item.Value.moveTo(0.0);
            }

            VisualItemsList.Clear();
        }

        // bIgnoreSnapRange: is used on AddItemOnNearestCursorPos: the item should not snap
        private double GetTransitionDropStartTime(double fXPosition, 
            bool bIgnoreSnapRange, bool bVisualizeHover)
        {
            // The search window is twice the transition snap distance, so neighbours on both sides
            // of a slot are found.
            List<TimelineBaseItem> probablyAdjacentSlots = GetTimeLineItemsAtXRange(fXPosition,
               MovieStudio.Classes.GlobalDefines.SNAP_DELTA_TRANSITIONS * 2, TimelineFilterValues.FilterChainedItemData);

            // Entries from earlier calls stay in the dictionary, so neighbours shifted on a
            // previous drag-over are still evaluated and can be restored.
            foreach (var itm in probablyAdjacentSlots)
            {
                if (!VisualItemsList.ContainsKey(itm.UniqueId))
                {
                    VisualItemsList.Add(itm.UniqueId, itm);
                }
            }

            // The keys are copied because the loop removes entries from the dictionary while
            // walking it.
            List<long> adjacentSlotKeys = new List<long>(VisualItemsList.Keys);

            // 1e50 serves as an unreachable starting minimum distance; nGutScreenPosition holds a
            // timeline time, not a pixel position, and -1 means no slot.
            double minDistance = 1e50;
            double nGutScreenPosition = -1;

            bool bAudioGut = false;
            // find all left slots: it's the difference between following left/right items
            // if the difference is less than N move this slot right else unhighlight it
            // find all right slots: it's the difference between following left/right items
            // if the difference is less than N move this slot left else unhighlight it

            for (int i = 0; i < adjacentSlotKeys.Count(); i++)
            {
                TimelineBaseItem item = VisualItemsList[adjacentSlotKeys[i]];

                double fPosStart = GetItemScreenStartPos(item);
                double nDiff1 = Math.Abs(fPosStart - fXPosition);
                double nDiff2 = Math.Abs((fPosStart - fXPosition) + item.ActualWidth);

                // The first remembered item carrying the chained filter fixes the returned time to
                // its own start; afterwards bAudioGut stops later slot matches from replacing it,
                // so the nearest-edge choice below only decides the result when no such item was
                // seen.
                if (!bAudioGut && (item.FilterValue & TimelineFilterValues.FilterChainedItemData) > 0)
                {
                    bAudioGut = true;
                    nGutScreenPosition = item.Data.StartTime;
                }

                // With bIgnoreSnapRange every collected item takes part, however far its edges are
                // from the pointer.
                if ((bIgnoreSnapRange || (nDiff1 < MovieStudio.Classes.GlobalDefines.SNAP_DELTA || nDiff2 < MovieStudio.Classes.GlobalDefines.SNAP_DELTA)))
                {
                    if (nDiff1 < nDiff2)
                    {
                        // check if we really click on transition slot and not on a transition or audio item,
                        // if the chained item end time is before our start time, it is free
                        bool bIsTransitionSlot = false;
                        // find closest item before
                        for (int j = base.Children.IndexOf(item) - 1; j >= 0; j--)
                        {
                            var prevItem = (TimelineBaseItem)base.Children[j];
                            var fDiffTime = item.Data.StartTime - prevItem.Data.EndTime;

                            if ((prevItem.FilterValue & TimelineFilterValues.FilterChainedItemData) > 0
                                || fDiffTime <= 1e-5)
                            {
                                bIsTransitionSlot = true;
                                break;
                            }
                            else if (fDiffTime > 1e-5)
                            {
                                break;
                            }
                        }

                        if (bIsTransitionSlot)
                        {
                            if (nDiff1 < minDistance)
                            {
                                minDistance = nDiff1;
                                if (!bAudioGut)
                                {
                                    nGutScreenPosition = item.Data.StartTime;
                                }
                            }

                            // Hovering over a left-edge slot shifts the item right by
                            // DRAG_DROP_MOVETRANSITIONS to open the slot visibly.
                            if (bVisualizeHover)
                            {
                                item.moveTo(MovieStudio.Classes.GlobalDefines.DRAG_DROP_MOVETRANSITIONS);
                            }
                            else
                            {
                                // When a drop position is computed, the shifted item is restored
                                // and forgotten instead.
                                item.moveTo(0.0);
                                VisualItemsList.Remove(item.UniqueId);
                            }
                        }
                    }
                    else
                    {
                        double nPosEnd = -1;
                        // As on the left side, only the immediately following child decides, since
                        // both branches break; a following chained item or one starting within
                        // 1e-5 of this item's end marks a slot.
                        for (int j = base.Children.IndexOf(item) + 1; j < base.Children.Count; j++)
                        {
                            double nDiffTime = -1;
                            var actualItem = (TimelineBaseItem)base.Children[j];
                            nDiffTime = actualItem.Data.StartTime - item.Data.EndTime;

                            // need to invert sign to detect left direction thumbs
                            if ((((TimelineBaseItem)base.Children[j]).FilterValue & TimelineFilterValues.FilterChainedItemData) > 0 || nDiffTime <= 1e-5)
                            {                                
                                // For a right-edge slot the transition starts where the following
                                // child starts.
                                nPosEnd = actualItem.Data.StartTime;
                                break;
                            }
                            else if (nDiffTime > 1e-5)
                            {
                                break;
                            }
                        }

                        if (nPosEnd >= 0)
                        {
                            if (nDiff2 < minDistance)
                            {
                                minDistance = nDiff2;
                                if (!bAudioGut)
                                {
                                    nGutScreenPosition = nPosEnd;
                                }
                            }

                            if (bVisualizeHover)
                            {
                                // Right-edge slots shift the item left, the mirror of the
                                // left-edge case.
                                item.moveTo(-MovieStudio.Classes.GlobalDefines.DRAG_DROP_MOVETRANSITIONS);
                            }
                            else
                            {
                                item.moveTo(0.0);
                                VisualItemsList.Remove(item.UniqueId);
                            }
                        }
                    }
                }
                else
                {
                    // Items with both edges outside SNAP_DELTA are put back and dropped from the
                    // remembered set.
                    item.moveTo(0.0);
                    VisualItemsList.Remove(item.UniqueId);
                }
            }
            return nGutScreenPosition;
        }

        /// <summary>
        /// depending if the reference point is absolute or relative (scrolled, that its no
        /// screenspace-origin ref point), we calculate an SnapOffset
        /// </summary>
        /// <param name="fReferencePos">screen x pos to snap to</param>
        /// <param name="bIsRelativeReferencePosition">true, if the ref pos is only relative (scrollviewer outofview, needs absolute pos for mouse calc</param>
        /// <returns>true, if a snapOffset was found in perimeter</returns>
        private bool CheckSnapToCursorPosition(double fReferencePos, bool bIsRelativeReferencePosition,
            out double fSnapOffset)
        {
            double fMouseCursorPos = 0;

            double fRefPoint = fReferencePos;
            if (bIsRelativeReferencePosition)
            {
                fRefPoint += m_Scrollviewer.HorizontalOffset;
            }
            // With no cursor provider, cursor snapping never happens.
            if (m_CursorHandlingProvider != null && m_CursorHandlingProvider.IsMouseNearCursorPos(fRefPoint, ref fMouseCursorPos))
            {
                fSnapOffset = fMouseCursorPos - fRefPoint;
                return true;
            }

            fSnapOffset = 0;
            return false;
        }

        /// <summary>
        /// Logic copypasted from DragDropPanel_PreviewDrop -> CheckSnapToItemsInTracks(), replaced Drop with timestamp
        /// </summary>
        /// <param name="fReferencePos">absolute timestamp to check</param>
        public bool SnapOffsetForReferencePointFound(double fReferencePos,
            out double fSnapOffset)
        {
            fSnapOffset = 0;
            double fDistToRefPoint = 0;

            TimelineFilterValues nFilterToUse = TimelineFilterValues.FilterChainedItemData;
            foreach (TimelineBaseItem itemIter in GetTimeLineItemsAtXRange(fReferencePos, MovieStudio.Classes.GlobalDefines.SNAP_DELTA, nFilterToUse))
            {
                fDistToRefPoint = GetItemScreenStartPos(itemIter) - fReferencePos;
                if (Math.Abs(fDistToRefPoint) < MovieStudio.Classes.GlobalDefines.SNAP_DELTA)
                {
                    fSnapOffset = fDistToRefPoint;
                    return true;
                }
                fDistToRefPoint = GetItemScreenEndPos(itemIter) - fReferencePos;
                if (Math.Abs(fDistToRefPoint) < MovieStudio.Classes.GlobalDefines.SNAP_DELTA)
                {
                    fSnapOffset = fDistToRefPoint;
                    return true;
                }
            }

            // item data: callback to try to get snap offset from reference item data (two tracks, different filters)
            nFilterToUse = TimelineFilterValues.FilterReferenceItemData;
            foreach (TimelineBaseItem itemIter in GetTimeLineItemsAtXRange(fReferencePos, MovieStudio.Classes.GlobalDefines.SNAP_DELTA, nFilterToUse))
            {
                fDistToRefPoint = GetItemScreenStartPos(itemIter) - fReferencePos;
                if (Math.Abs(fDistToRefPoint) < MovieStudio.Classes.GlobalDefines.SNAP_DELTA)
                {
                    fSnapOffset = fDistToRefPoint;
                    return true;
                }
                fDistToRefPoint = GetItemScreenEndPos(itemIter) - fReferencePos;
                if (Math.Abs(fDistToRefPoint) < MovieStudio.Classes.GlobalDefines.SNAP_DELTA)
                {
                    fSnapOffset = fDistToRefPoint;
                    return true;
                }
            }

            fSnapOffset = 0;
            return false;
        }

        // snapping for event-distributing
        private bool CheckSnapToItemsInTracks(double fReferencePos, out double fSnapOffset)
        {
            // When a listener is attached it alone decides, so snapping can take every track into
            // account; the local search of SnapOffsetForReferencePointFound runs only when nobody
            // listens.
            if (OnSnapToReferencePosition != null)
            {
                SnapToReferencePositionEventArgs args = new SnapToReferencePositionEventArgs(fReferencePos);
                OnSnapToReferencePosition(this, args);

                if(args.IsSnapOffsetValid)
                {
                    fSnapOffset = args.SnapOffset;
                    return true;
                }
            }
            else if (SnapOffsetForReferencePointFound(fReferencePos, out fSnapOffset))
            {
                return true;
            }

            fSnapOffset = 0;
            return false;
        }


        /// <summary>
        /// Returns a pixel offset that moves a dragged item so one of its edges meets a nearby item
        /// edge or the timeline cursor, else 0. The leading edge is p.X minus the grab offset; item
        /// snapping beats cursor snapping, and the trailing edge is only tried when fDragItemWidth
        /// is positive. Example: p.X 300, grab offset 40, width 120 tests 260 first and then 380.
        /// Callers pass width -1 for file drops and cutting, so only one edge is tested there.
        /// </summary>
        private double GetReferenceSnappingOffset(Point p,
            double fInitialXOffset, double fDragItemWidth)
        {
            // calculate the performed SnapOffsetPosition if something is found at p.x
            double fSnapOffset = 0;

            double startPointOnDrag = p.X - fInitialXOffset;

            // snap to items in tracks when drag and dropping
            if (CheckSnapToItemsInTracks(startPointOnDrag, out fSnapOffset))
            {
                return fSnapOffset;
            }

            // snap to cursorpos when dragging
            if (CheckSnapToCursorPosition(startPointOnDrag, false, out fSnapOffset))
            {
                return fSnapOffset;
            }

            // snap to items, cursor: check the end-point of the dragged item using
            // the preview track, if there is none, we have nothing if we already got nothing
            
            // only for dropping anything else than transitions is allowed (transition: no items 
            // can follow)
            if(fDragItemWidth <= 0)
            {
                return 0;
            }

            // The trailing edge is the leading edge plus the dragged item's width in pixels.
            startPointOnDrag += fDragItemWidth;

            // snap to items in tracks when drag and dropping
            if (CheckSnapToItemsInTracks(startPointOnDrag, out fSnapOffset))
            {
                return fSnapOffset;
            }

            // snap to cursorpos when dragging
            if (CheckSnapToCursorPosition(startPointOnDrag, false, out fSnapOffset))
            {
                return fSnapOffset;
            }

            return 0;
        }

        /// <summary>
        /// Snapping is on unless exactly Control is held; since the whole modifier set is compared,
        /// Ctrl together with Shift still snaps.
        /// </summary>
        private bool DoSnapToItemsOnDragDrop
        {
            get
            {
                return Keyboard.Modifiers != ModifierKeys.Control;
            }
        }

        /// <summary>
        /// Does not change exact position, only takes snapping into account
        /// </summary>
        /// <param name="fScreenIn">mouse position</param>
        /// <param name="actualItemId">actual item id</param>
        /// <returns>modified mouse position reflecting snapping</returns>
        private double CalcBestFitX(double fScreenIn, long actualItemId)
        {
            double fRetVal = fScreenIn;
 
            // check for neighbouring things
            // if we are cloning, we want to start where the clone is
            double ptTest = m_TimeConverter.ScreenPosToTime(
                fScreenIn + m_Scrollviewer.HorizontalOffset - 
                m_dragAdorner.GetInitialXOffset, m_fScale);
           
            // search for matching items at drag&drop position
            foreach (ItemData item in GetItemsAtTimestamp(ptTest))
            {
                // we don't control the type so check for the type which we like to handle
                if (!MovieStudio.Classes.utils.IsVideoPictureOrThemeBackgroundItem(item))
                {
                    continue;
                }

                // item is not us
                if (actualItemId != item.UniqueId)
                {
                    // Despite its name this is the midpoint time of the item under the pointer.
                    double halfDuration = item.StartTime + item.Duration / 2;
                    if (ptTest <= halfDuration)
                    {
                        ptTest = item.StartTime;
                    }
                    else
                    {
                        ptTest = item.EndTime;
                    }

                    // The reverse of the conversion above, so the result is again a viewport x
                    // position with the grab offset added back.
                    fRetVal = m_TimeConverter.TimeToScreenPos(ptTest, m_fScale) - 
                        m_Scrollviewer.HorizontalOffset + m_dragAdorner.GetInitialXOffset;
                    break;
                }
            }

            return fRetVal;
            
        }

        /// <summary>
        /// Runs on every pointer move during a drag over this panel: it computes the snapped
        /// adorner position, decides whether dropping here would be valid, moves the adorner,
        /// scrolls and reports InDrag. bDragInProgress is reused as the validity result that sets
        /// the adorner error state and the drop effect.
        /// </summary>
        private void DragDropPanel_PreviewDragOver(object sender, DragEventArgs e)
        {
            bool bDragInProgress = m_bIsInternalDragging || m_bIsExternalDragging;
            if (bDragInProgress)
            {
                // Adorner positions are relative to the scrollviewer viewport, while pointOnThis,
                // in panel coordinates, is used for snapping and transition slots.
                Point adornerPosition = e.GetPosition(m_Scrollviewer);
                double fSnappedScreenOffset = adornerPosition.X;

                // handle special case of transition positioning, if we have one
                Point pointOnThis = e.GetPosition(this);
                if (e.Data.GetDataPresent(TransferObject.DraggingId))
                {
                    TransferObject ddo = (TransferObject)e.Data.GetData(TransferObject.DraggingId);
                    if ((ddo.FilterValue & TransferObject.FilterTransitionTransferredObject) > 0)
                    {
                        // A transition is valid only over a free slot; passing true for
                        // bVisualizeHover shifts the neighbours so the slot opens while hovering.
                        double nDropTime = GetTransitionDropStartTime(
                            pointOnThis.X, false, true);
                        bDragInProgress = (nDropTime >= 0);
                    }
                    else
                    {
                        // Other transfer objects get edge snapping; the adorner's grab offset and
                        // width tell which item edges to test.
                        if(DoSnapToItemsOnDragDrop && m_dragAdorner != null)
                        {
                            // calculate snap distance
                            adornerPosition.X += GetReferenceSnappingOffset(pointOnThis,
                                m_dragAdorner.GetInitialXOffset, m_dragAdorner.VisualChildWidth);

                            fSnappedScreenOffset = adornerPosition.X;
                        }

                        // calculate "fit best" with neighbouring things
                        if (ddo.FilterValue == TransferObject.FilterChainedTransferredObject)
                        {
                            // The dragged item's own id is excluded so it never snaps onto its
                            // original place.
                            fSnappedScreenOffset = CalcBestFitX(adornerPosition.X, m_CurrentDragObject.UniqueId);
                        }

                        // Floating objects are valid only where TimelineUtils allows a reference
                        // item to start, tested at the time under the snapped position.
                        if((ddo.FilterValue & TransferObject.FilterFloatingTransferredObject) > 0)
                        {
                            // can a reference item be possibly dropped at this position?
                            double nStartTime = m_TimeConverter.ScreenPosToTime(
                                fSnappedScreenOffset + m_Scrollviewer.HorizontalOffset, m_fScale);
                            bDragInProgress = TimelineUtils.IsValidReferenceItemDropPosition(null, nStartTime,
                                 InternalChildren, GetTotalDuration());
                        }

                    }
                }
                else if (e.Data is DataObject && ((DataObject)e.Data).ContainsFileDropList())
                {
                    // Files from outside only test their leading edge and then get the best fit,
                    // with id 0 excluding no item.
                    if (DoSnapToItemsOnDragDrop)
                    {
                        // calculate snap distance
                        adornerPosition.X += GetReferenceSnappingOffset(pointOnThis, 0, -1);
                    }
                    fSnappedScreenOffset = CalcBestFitX(adornerPosition.X, 0);
                }

                if (m_dragAdorner != null)
                {
                    // The adorner shows its disallowed state whenever the drop would be rejected.
                    m_dragAdorner.ShowError = !bDragInProgress;
                }

                UpdateDragAdorner(adornerPosition, fSnappedScreenOffset);
                // Drag scrolling is delegated with the shared wait counter, which ResetDragging
                // sets back.
                TimelineUtils.HandleDragScrolling(e, m_Scrollviewer, ref m_nDragScrollWaitCounter);

                if (OnDragDropState != null)
                {
                    OnDragDropState(this, new DragDropStateChangedEventArgs(SortIndex, DragAndDropState.InDrag));
                }
            }

            if (!bDragInProgress)
            {
                e.Effects = DragDropEffects.None;
            }
            else
            {
                // Internal moves and moves from another track report Move; anything else is
                // copied.
                e.Effects = (m_bIsInternalDragging || m_bIsExternalDraggingFromOtherTrackline) ? DragDropEffects.Move : DragDropEffects.Copy;
            }

            e.Handled = true;
        }
               
        private void DragDropPanel_PreviewQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            // Escape cancels the drag, restores shifted items, clears the gesture state with a
            // DragEnd notification and removes the adorner.
            if (e.EscapePressed)
            {
                e.Action = DragAction.Cancel;
                ResetState(true);
                DeinitializeAdorners();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Places one dropped item and returns the outcome. Reference items are checked against
        /// TimelineUtils and, when moved inside this track, reordered by the sub-track under the
        /// mouse; other items go to the index from FindBestFittingIndexToAddItemAtTimestamp, after
        /// which an internal drop removes the old copy and shifts attached reference items by the
        /// same time. bReorganizeItems decides whether timestamps are fixed at the end.
        /// </summary>
        private ItemResults DoDropItem(ITimelineItem droppedItem, bool bIsInternalDrop, 
            GapCreationMode nGapMode,  bool bJustAddedFromExtern, bool bReorganizeItems, 
            ThemeItem.ThemePositionEnum preferedInsertPosition, Point MouseDropPosition)
        {
            // Anything that is not a TimelineBaseItem is refused.
            var item = TimelineUtils.ConvertTimelineItemToType<TimelineBaseItem>(droppedItem);
            if (item == null)
            {
                return ItemResults.ir_not_allowed;
            }

            if (MovieStudio.Classes.utils.IsReferenceItem(item.Data))
            {
                // A reference item whose start time is not a valid drop position is refused before
                // anything changes.
                if (!TimelineUtils.IsValidReferenceItemDropPosition(
                   item.Data, item.Data.StartTime, InternalChildren, GetTotalDuration()))
                {
                    return ItemResults.ir_not_allowed;
                }                  

                // An internal move of a reference item only changes its index in the children,
                // chosen so it sorts within the sub-track under the mouse.
                if (bIsInternalDrop)
                {
                    // get old item index  (because of "draggedOverItem" is always
                    // depending on the overlapping item, where to insert, +1 or +0
                    // check for valid postitions: same track, after and before the drop item
                    int nMoveFromIndex = FindChildIndexByUniqueId(item.Data.UniqueId, true, 0);
                    // By default the item goes back to the index it was taken from.
                    int nMoveToIndex = nMoveFromIndex;   // it is where it is dropped
                    // The sub-track comes from the mouse position corrected by the vertical scroll
                    // offset.
                    int subTrack = GetBestTrackFittingPosition(MouseDropPosition, item.Type, m_Scrollviewer.VerticalOffset).m_nSubTrackId;
                    if (subTrack >= 0)
                    {
                        // does already something exist ? -> sort it to the end
                        List<ITimelineItem> trackItems = GetAllItemsFromSubTrack(subTrack, item.Type);
                        if (trackItems.Count > 0)
                        {
                            // After sorting with TimelineUtils.DescItemTimeComparer, the first
                            // entry is the default anchor; it is replaced by the last entry in
                            // that order, other than the moved item, that ends before the moved
                            // item starts.
                            trackItems.Sort(TimelineUtils.DescItemTimeComparer);
                            long nLastUniqueId = trackItems[0].UniqueId;

                            foreach (ITimelineItem dbgItem in trackItems)
                            {
                                if (dbgItem.UniqueId != item.UniqueId)
                                {
                                    if (dbgItem.Data.EndTime < item.Data.StartTime)
                                    {
                                        nLastUniqueId = dbgItem.UniqueId;
                                    }
                                }
                            }

                            // The moved item takes the anchor's index, so it is inserted in front
                            // of the anchor's current place.
                            nMoveToIndex = FindChildIndexByUniqueId(nLastUniqueId, true, 0);
                        }
                        else
                        {
                            // no items in this track: check that items before, otherwise the ones behind
                            trackItems = GetAllItemsBeforeSubTrack(subTrack, item.Type);
                            foreach (var sortingItem in trackItems)
                            {
                                if (sortingItem.UniqueId == item.UniqueId)
                                {
                                    // The moved item itself must not act as anchor; the break is
                                    // needed because the list was just changed while being
                                    // enumerated.
                                    trackItems.Remove(sortingItem);
                                    break;
                                }
                            }
                            if (trackItems.Count > 0)
                            {
                                trackItems.Sort(TimelineUtils.DescItemTimeComparer);
                                nMoveToIndex = FindChildIndexByUniqueId(trackItems[trackItems.Count - 1].UniqueId, true, 0) + 1;
                            }
                            else
                            {
                                // With no earlier sub-track items, the item follows the first
                                // sorted entry of the later sub-tracks.
                                trackItems = GetAllItemsAfterSubTrack(subTrack, item.Type);
                                foreach (var sortingItem in trackItems)
                                {
                                    if (sortingItem.UniqueId == item.UniqueId)
                                    {
                                        trackItems.Remove(sortingItem);
                                        break;
                                    }
                                }
                                if (trackItems.Count > 0)
                                {
                                    trackItems.Sort(TimelineUtils.DescItemTimeComparer);
                                    nMoveToIndex = FindChildIndexByUniqueId(trackItems[0].UniqueId, true, 0) + 1;
                                }
                            }
                        }
                    }
                    // fix index if the dragged item is moved to a higher position and we delete
                    // it at the old position
                    if (nMoveFromIndex != -1)
                    {
                        if (nMoveToIndex > nMoveFromIndex)
                        {
                            nMoveToIndex--;
                        }
                        InternalChildren.RemoveAt(nMoveFromIndex);

                        return InsertItem(item, nMoveToIndex, nGapMode, bReorganizeItems, bJustAddedFromExtern);
                    }
                    // An item not found among the children is appended at the end.
                    return InsertItem(item, GetItemCount(), nGapMode, bReorganizeItems, bJustAddedFromExtern);
                }

                if ((item.FilterValue & TimelineFilterValues.FilterReferenceItemData) > 0)
                {
                    // Reference items coming from outside are attached to the most suitable parent
                    // item before insertion.
                    TimelineUtils.BindReferenceItemToBestParent(item, InternalChildren);
                }

                return InsertItem(item, GetItemCount(), nGapMode, bReorganizeItems, bJustAddedFromExtern);
            }

            // Chained items get an insert index from the base best-fit search; a negative index
            // means no valid place.
            var foundBestFitIndex = FindBestFittingIndexToAddItemAtTimestamp(item, preferedInsertPosition);
            int nInsertIndex = foundBestFitIndex.bestFitIndex;
            int nMoveIndex = -1;

            // check if we really found a valid place
            if (nInsertIndex < 0)
            {
                return ItemResults.ir_not_allowed;
            }

            // In move-items gap mode a video, picture or theme-background item dropped onto
            // another such item takes that item's start time, so it is inserted exactly at its
            // boundary.
            if (nGapMode == GapCreationMode.GapCreationMode_MoveItems
                && MovieStudio.Classes.utils.IsVideoPictureOrThemeBackgroundItem(item.Data)
                && foundBestFitIndex.referencedItemIndex >= 0 
                && foundBestFitIndex.referencedItemIndex < InternalChildren.Count)
            {
                var refItem = (TimelineBaseItem)InternalChildren[foundBestFitIndex.referencedItemIndex];
                if (MovieStudio.Classes.utils.IsVideoPictureOrThemeBackgroundItem(refItem.Data))
                {
                    item.Data.StartTime = refItem.Data.StartTime;
                }
            }
            
            // For an internal drop the old copy is still in the children; inserting at or before
            // it pushes it one place up. Example: old copy at 4, insert at 2 leaves it at 5.
            if (bIsInternalDrop)
            {
                nMoveIndex = FindChildIndexByUniqueId(item.Data.UniqueId, true, 0);
                if((nMoveIndex != -1) && (nInsertIndex <= nMoveIndex))
                {
                    nMoveIndex++;
                }
            }

            // Reorganizing is deferred to the end of this method so the old copy can still be
            // found by index.
            ItemResults resInsert = InsertItem(item, nInsertIndex, nGapMode, false, bJustAddedFromExtern);
            // When the insert reports ir_replaced at or before the old copy, the old copy's index
            // moves back down by one.
            if ((resInsert == ItemResults.ir_replaced) && nInsertIndex <= nMoveIndex)
            {
                nMoveIndex--;
            }

            // deleting old chained item source, if needed 
            if ((nMoveIndex > -1) && (nMoveIndex < InternalChildren.Count))
            {
                // Start time of the old copy, read before removal; attached reference items are
                // shifted relative to it.
                double nOldTimeStamp = ((TimelineBaseItem)InternalChildren[nMoveIndex]).Data.StartTime;
                long nRealItem = ((TimelineBaseItem)InternalChildren[nMoveIndex]).Data.UniqueId;
                // If the item found at the computed index does not carry the moved id, every copy
                // of the id is searched instead.
                if (nRealItem != item.Data.UniqueId)
                {
                    log.Error("trying to delete wrong item: " + nRealItem + "instead of: " + item.Data.UniqueId);

                    List<int> multipleItems = new List<int>();
                    int val = FindChildIndexByUniqueId(item.Data.UniqueId, true, 0);
                    // Collects child indices carrying the id, each search starting after the last
                    // hit; a hit at index 0, or no hit, ends the loop. One hit is removed; with
                    // two, the one nearer the computed index is removed; other counts remove
                    // nothing.
                    while ((val > 0))
                    {
                        multipleItems.Add(val);
                        val = FindChildIndexByUniqueId(item.Data.UniqueId, true, val + 1);
                    }

                    if (multipleItems.Count == 1)
                    {
                        InternalChildren.RemoveAt(multipleItems[0]);
                    }
                    else if (multipleItems.Count == 2)
                    {
                        if (Math.Abs(nMoveIndex - multipleItems[0]) < Math.Abs(nMoveIndex - multipleItems[1]))
                        {
                            InternalChildren.RemoveAt(multipleItems[0]);
                        }
                        else
                        {
                            InternalChildren.RemoveAt(multipleItems[1]);
                        }
                    }
                }
                else
                {
                    InternalChildren.RemoveAt(nMoveIndex);
                }

                // references have to be moved too: check for it
                var items = TimelineUtils.GetReferenceItemsByUniqueId(item.UniqueId, InternalChildren);
                foreach (var refItemData in items)
                {
                    var fTimeDiff = refItemData.StartTime - nOldTimeStamp;
                    refItemData.StartTime = item.Data.StartTime + fTimeDiff;
                }
            }

            // fix timestamps?
            if (bReorganizeItems)
            {
                HandleOrganizeItems(true);
            }

            return resInsert;
        }

        /// <summary>
        /// Removes children that TimelineUtils no longer allows at their position, one at a time:
        /// each pass walks from the end, removes the first disallowed child and starts over,
        /// because a removal can change whether neighbours are allowed. Ends when a full pass
        /// removes nothing and reports whether anything was removed.
        /// </summary>
        private ItemResults CleanUpItems()
        {
            bool bDoResort = false;
            bool bRepeat = true;
            while (bRepeat && InternalChildren.Count > 0)
            {
                bRepeat = false;
                for (int i = InternalChildren.Count - 1; i >= 0; i--)
                {
                    if (!TimelineUtils.IsActualItemAllowedDetail(i, InternalChildren))
                    {
                        bRepeat = true;
                        bDoResort = true;
                        InternalChildren.RemoveAt(i);
                        break;
                    }
                }
            }
            
            if (bDoResort)
            {
                return ItemResults.ir_additional_items_deleted;
            }

            return ItemResults.ir_ok;
        }

        private void DragDropPanel_PreviewDrop(object sender, DragEventArgs e)
        {
            // A drop rejected by drag-over, or one arriving with no drag flag set, is consumed
            // without changes.
            if ((e.Effects == DragDropEffects.None) || (!m_bIsInternalDragging && !m_bIsExternalDragging))
            {
                e.Handled = true;
                return;
            }

            double startTimeDropOffset = 0;
            // With no items on any track the offset stays 0, so dropped items keep their own start
            // times.
            if (m_TrackSynchronizer.GetCountOfAllItems() != 0)
            {
                Point screenPos = e.GetPosition(m_Scrollviewer);
                // The drop x becomes an absolute pixel position by adding the scroll offset.
                screenPos.X += m_Scrollviewer.HorizontalOffset;
                // snapping in preview
                if (DoSnapToItemsOnDragDrop)
                {
                    // The same edge snapping as in drag-over, so the drop lands where the adorner
                    // was shown.
                    if(e.Data.GetDataPresent(TransferObject.DraggingId) && null != m_dragAdorner)
                    {
                        screenPos.X += GetReferenceSnappingOffset(e.GetPosition(this),
                            m_dragAdorner.GetInitialXOffset, m_dragAdorner.VisualChildWidth);
                    }
                    else
                    {
                        screenPos.X += GetReferenceSnappingOffset(e.GetPosition(this), 
                            0, -1);
                    }
                }

                //subtract the intial screen offset of the adorner when the mouse entered the DragDropPanel
                //to prevent that the item is jumping under the mouse pointer while dragging by a rather small delta
                if (m_dragAdorner != null && m_dragAdorner.GetItemType != TimelineItemType.Transition)
                    screenPos.X -= m_dragAdorner.GetInitialXOffset;

                // The pixel position becomes a time at the current scale; negative times are
                // clamped to 0.
                startTimeDropOffset = Math.Max(m_TimeConverter.ScreenPosToTime(screenPos.X, m_fScale), 0d);

                // Dragged items still carry their original start times, so the absolute drop time
                // is turned into a delta applied to each of them. Example: dragged item at 5 s
                // dropped at 8 s gives +3 s, and another selected item at 9 s goes to 12 s.
                if (m_CurrentDragObject != null)
                {
                    // we have controlled the screenspace position on dragging process, but
                    // now we need to calculate the timeline positions
                    startTimeDropOffset -= m_CurrentDragObject.Data.StartTime;
                }
            }

            // initialize long operation
            var longop = new DropFilesOperation(this.OnDrop_DropFilesOperation_DoDropCallback, 
                TimelineItemFactory.CreateItemFromUriObject);
            longop.SetStartTimeDropOffset(startTimeDropOffset);
            longop.SetMouseDropPosition(e.GetPosition(m_Scrollviewer));
            longop.OnFinished += this.OnDrop_DropFilesOperation_OnFinished;

            // add items
            if (m_bIsInternalDragging || m_bIsExternalDragging)
            {
                longop.GapMode = GapCreationMode.GapCreationMode_MoveItems;
                // Internal drops take clones of all selected items, plus the dragged item when it
                // was not selected; the originals stay in place until DoDropItem removes the old
                // copies.
                if (m_CurrentDragObject != null && m_bIsInternalDragging)
                {
                    longop.IsInternalDragDrop = true;

                    // add dragged object
                    longop.AddItems(GetSelectedItems(true), false);
                    if (!longop.IsUniqueIdInItemList(m_CurrentDragObject.Data.UniqueId))
                    {
                        longop.AddItem((ITimelineItem)(m_CurrentDragObject.Clone()), true);
                    }
                }
                else if (m_bIsExternalDragging)
                {
                    longop.IsInternalDragDrop = false;
                    longop.AreItemsJustAddedFromExtern = true;

                    TransferObject tranfserObject =
                                (TransferObject)e.Data.GetData(TransferObject.DraggingId);

                    if (tranfserObject != null)
                    {
                        var detailItem = TimelineItemFactory.CreateItemFromTransferredObject(tranfserObject);

                        // A drag from another track takes that track's selected items plus the
                        // dragged one; the source deletes them and reorganizes before the
                        // operation runs here.
                        var transferSource = tranfserObject.TransferSource as ITimelineDragDropTrack;
                        if (transferSource != null)
                        {
                            longop.AddItems(transferSource.GetSelectedItems(false), true);

                            if (detailItem != null && !longop.IsUniqueIdInItemList(detailItem.Data.UniqueId))
                            {
                                longop.AddItem(detailItem, true);
                            }

                            // we have to delete items from other track instead of us
                            transferSource.DeleteItems(
                                TimelineUtils.CreateItemDataListFromTimeLineItems(longop.Items), false);

                            // resorting of this items should be possible out of care
                            transferSource.HandleOrganizeItems(false);
                        }
                        else if (detailItem != null)
                        {
                            longop.AddItem(detailItem, true);
                        }                        
                    }
                    else if (m_CurrentDragObject != null) // internal processing only
                    {
                        // for transitions, the value-update has to take place before DoDropCallback()
                        longop.AddItem(m_CurrentDragObject, true);
                    }
                    else if (e.Data is DataObject && ((DataObject)e.Data).ContainsFileDropList())
                    {
                        // drop items from other tool windows of our application (e.g. media pool importer files, videostock)
                        longop.AddExternalDropFileList(((DataObject)e.Data).GetFileDropList());
                    }

                    // External drops end the gesture here; internal drops end when DoDragDrop
                    // returns in StartInternalDragging.
                    DeinitializeAdorners();
                    ResetState();
                }
               
                longop.Execute();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Places one item of a drop operation: applies the time offset, clamps times below 0.00001
        /// (including negatives) to 0, reports new media URIs for drops from outside, moves
        /// transitions onto a free slot, then calls DoDropItem without reorganizing, since the
        /// finish handler reorganizes once for all items.
        /// </summary>
        private ItemResults OnDrop_DropFilesOperation_DoDropCallback(DropFilesOperation dropOperation,
            ITimelineItem item, double fStartTimeDropOffset, Point MouseDropPosition)
        {
            item.Data.StartTime += fStartTimeDropOffset;
            if (item.Data.StartTime < 0.00001)
            {
                item.Data.StartTime = 0;
            }

            // inform about new media item
            if (!dropOperation.IsInternalDragDrop)
            {               
                // Only video, picture and audio items from outside are reported, each with its
                // URI.
                var video = item.Data as VideoItemData;
                if (video != null)
                {
                    if (OnUriItemDropped != null)
                        OnUriItemDropped(this, new UriItemDroppedEventArgs(video.URI));
                }
                else if (item.Data is PictureItemData)
                {
                    var picture = item.Data as PictureItemData;
                    if (picture != null)
                    {
                        if (OnUriItemDropped != null)
                            OnUriItemDropped(this, new UriItemDroppedEventArgs(picture.URI));
                    }
                }
                else if (item.Data is AudioItemData)
                {
                    var audio = item.Data as AudioItemData;
                    if (audio != null)
                    {
                        if (OnUriItemDropped != null)
                            OnUriItemDropped(this, new UriItemDroppedEventArgs(audio.URI));
                    }
                }
            }

            // in theory this part could be integrated in DoDropItem too: special processing,
            // because a transition needs a valid positioning, before handling it
            if (MovieStudio.Classes.utils.IsTransitionItem(item.Data))
            {
                // The drop time is converted back to pixels to find the slot; with hover
                // visualization off, shifted neighbours are restored. A transition with no slot is
                // refused.
                double nSlotPos = GetTransitionDropStartTime(
                    m_TimeConverter.TimeToScreenPos(item.Data.StartTime, m_fScale),
                    false, false);
                if (nSlotPos < 0)
                {
                    return ItemResults.ir_not_allowed;
                }
                else
                {
                    item.Data.StartTime = nSlotPos;
                }
            }

            return DoDropItem(item, dropOperation.IsInternalDragDrop, dropOperation.GapMode,
                dropOperation.AreItemsJustAddedFromExtern, false, ThemeItem.ThemePositionEnum.tp_none, MouseDropPosition);
        }

        private void OnDrop_DropFilesOperation_OnFinished(LongOperation operation)
        {
            if (operation != null)
            {
                // Detaching the handler keeps the finished operation from holding a reference to
                // this panel.
                operation.OnFinished -= this.OnDrop_DropFilesOperation_OnFinished; ;
            }

            // if only files not allowed were dropped, inform still other trackpanels, to
            // reset...
            bool bAreItemsAdded = false;
            List<ItemResults> MessageQueue = new List<ItemResults>();
            var doOperation = operation as DropFilesOperation;
            if (doOperation != null)
            {
                // Items-added flag and result codes are copied out before ClearDataAndReferences
                // clears the operation.
                bAreItemsAdded = doOperation.AreItemsAdded;
                MessageQueue.AddRange(doOperation.ResultCodes);
                // Each error flag set on the operation opens its matching main-window dialog.
                if (doOperation.HasDolbyError)
                {
                    MainWindow.Instance.ShowDolbyTrialErrorDecoder();
                }
				if (doOperation.HasCodecError)
				{
				  MainWindow.Instance.ShowCodecError(null);
				}
                doOperation.ClearDataAndReferences();
            }

            // handle cleaning up work
            ItemResults resultOfClean = CleanUpItems();
            if (resultOfClean != ItemResults.ir_ok && !MessageQueue.Contains(resultOfClean))
            {
                MessageQueue.Add(resultOfClean);
            }

            // fix timestamps for the items
            HandleOrganizeItems(true);

            // throw error messages
            foreach (ItemResults res in MessageQueue)
            {
                // Every queued code other than ir_ok is shown in turn, including repeats coming
                // from the operation.
                if (res != ItemResults.ir_ok)
                {
                    TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, res);
                }
            }

            if (OnDragDropState != null)
            {
                // The dropped notification is sent even when nothing was added, so other track
                // panels can reset their drag state.
                OnDragDropState(this, new DragDropDroppedEventArgs(SortIndex, bAreItemsAdded));
            }
        }

        /// <summary>
        /// Ends a press: commits a running cut, fires a double-click command or a released action
        /// button, then resets the gesture state and settles the selection. bNoActionDone starts
        /// true only when a cut or drag flag was set; any fired action clears it.
        /// </summary>
        private void DragDropPanel_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            bool bNoActionDone = m_bIsCutting || m_bIsInternalDragging || m_bIsExternalDragging;

            if(m_bInMouseUp)
            {
                return;
            }
            m_bInMouseUp = true;

            // Committing a cut: the resize rectangle in pixels is turned into a start time and a
            // length, ItemResizer computes the gap the resize leaves and then applies the new
            // times to the data.
            if (m_bIsCutting && m_CuttingObject != null)
            {
                Point MousePosOnPanel = e.GetPosition((InnerDragDropPanel)sender);

                // calc result values and check them (to much cutting?)
                Rect rc = m_CuttingObject.GetResizingResult();
                ItemResizer processor = new ItemResizer(
                    m_TimeConverter.ScreenPosToTime(rc.X, m_fScale),
                    m_TimeConverter.ScreenPosToTime(rc.Width, m_fScale));
                
                // result time gap
                TimeGap CreatedGap = processor.GetResizedArea(m_CuttingObject.Data, GapCreationMode.GapCreationMode_CutItems);
                
                double nDuration = m_CuttingObject.Data.Duration;
                processor.process(m_CuttingObject.Data);
				// do width last -> ontimeduration-changed updates width property too
                m_CuttingObject.Width = rc.Width;
                if (CreatedGap != null)
                {
                    // Reference items record the gap under their own id. Chained items that
                    // shrank record it starting at the end of the next chained item with content.
                    if ((m_CuttingObject.FilterValue & TimelineFilterValues.FilterReferenceItemData) > 0)
                    {
                        // An entry already stored under the same id is overwritten by the new gap.
                        m_aInsertedItemsInfo[m_CuttingObject.UniqueId] =
                            new InsertedItemInfo(m_CuttingObject.UniqueId, CreatedGap, false);
                    }
                    // cutting due to resizing results in shrunken items -> close gaps
                    else if ((m_CuttingObject.FilterValue & TimelineFilterValues.FilterChainedItemData) > 0 && m_CuttingObject.Data.Duration < nDuration)
                    {
                        // the item have to be after the last gutter item, but before the reference items start
                        List<ItemData> children = TimelineUtils.CreateItemDataListFromTimeLineItems(base.Children);
                        int chainedItemIndex = base.Children.IndexOf(m_CuttingObject);
                        int nextElementWithContent = MovieStudio.Classes.utils.GetNextChainedItemIndex(children, chainedItemIndex, false);
                        if (nextElementWithContent >= 0)
                        {
                            var nextItem = (TimelineBaseItem)base.Children[nextElementWithContent];
                            CreatedGap = new TimeGap(nextItem.Data.EndTime, CreatedGap.Duration, CreatedGap.GapMode);
                            m_aInsertedItemsInfo[nextItem.UniqueId] =
                                new InsertedItemInfo(nextItem.UniqueId, CreatedGap, false);
                        }
                    }
                }

                if (OnDragDropState != null)
                {
                    // Cutting reports a dropped state with nothing added, so other panels end
                    // their drag feedback.
                    OnDragDropState(this, new DragDropDroppedEventArgs(SortIndex, false));
                }

                DeinitializeAdorners();
                HandleOrganizeItems(true);
            }
            else if (m_ItemsAtMousePos.Count > 0)
            {
                // check for doubleclick handling
                if (e.ClickCount >= 2)
                {
                    if (m_ActualItemCommandAction == null)
                    {
                        MainCommands doubleClickCommand = m_ItemsAtMousePos[0].GetDoubleclickCommand();
                        if (doubleClickCommand != MainCommands.none)
                        {
                            m_CuttingObject = null;
                            m_CurrentDragObject = null;

                            // force selection of this item (unselect all others)
                            ForceSingleItemSelection(m_ItemsAtMousePos[0], true);

                            if (OnItemAction != null)
                            {
                                m_CursorHandlingProvider.SetCursorPosition(m_TimeConverter.ScreenPosToTime(e.GetPosition((InnerDragDropPanel)sender).X, m_fScale), true);

                                OnItemAction(this, 
                                    new ItemActionEventArgs(m_ItemsAtMousePos[0].Data.Clone(false), doubleClickCommand,
                                        m_TimeConverter.ScreenPosToTime(e.GetPosition((InnerDragDropPanel)sender).X, m_fScale) 
                                         - m_ItemsAtMousePos[0].Data.StartTime));

                                bNoActionDone = false;
                                m_bDragSelection = false;
                            }
                        }
                    }
                }
                else
                {
                    // resolve overalp of clicked action controls
                    if(m_ActualItemCommandAction != null)
                    {
                        // The pressed visual state set on mouse down is cleared before the command
                        // runs.
                        m_ItemsAtMousePos[0].UpdateActionButtonVisualStates(m_ActualItemCommandAction, false);

                         // check if command relates to cursorcontrol or to a entire item
                        if(m_ActualItemCommandAction.NeedsCursorInsideItem)
                        {
                            // force selection of this item (unselect all others)
                            ForceSingleItemSelection(m_ItemsAtMousePos[0], true);

                            // Cursor-bound commands need the cursor strictly inside the item:
                            // cursor time minus item start must be above 0 and at most the item
                            // duration. Example: item from 20 s, 10 s long, cursor 25 s gives 5 s.
                            double fDurationOfCommand = m_CursorHandlingProvider.GetCursorPosition() - 
                                m_ItemsAtMousePos[0].Data.StartTime;
                            if((fDurationOfCommand <= 0) || 
                                (fDurationOfCommand > m_ItemsAtMousePos[0].Data.Duration))
                            {
                                // m_CursorHandlingProvider has an invalid position, not set in the item
                                m_bInMouseUp = false;
                                // Leaving early skips ResetState, so the guard flag has to be
                                // cleared here.
                                return;
                            }

                            if (OnItemAction != null)
                            {
                                OnItemAction(this, 
                                    new ItemActionEventArgs(
                                    m_ItemsAtMousePos[0].GetClonedItemDataForActionButton(m_ActualItemCommandAction),
                                    m_ActualItemCommandAction.ActionCommand, fDurationOfCommand));
                            }
                        }
                        else
                        {
                            // apply and inform about selecion
                            if(TimelineUtils.CommandNeedsSingleItemSelection(m_ActualItemCommandAction.ActionCommand))
                            {
                                // force selection of this item (unselect all others)
                                ForceSingleItemSelection(m_ItemsAtMousePos[0], true);
                            }
                            else
                            {
                                // With Ctrl the clicked item is added to the selection; otherwise
                                // the normal update runs, honouring Shift.
                                bool bCtrl = ((Keyboard.Modifiers & ModifierKeys.Control) > 0);
                                bool bShift = ((Keyboard.Modifiers & ModifierKeys.Shift) > 0);

                                if(bCtrl)
                                {
                                    ForceSingleItemSelection(m_ItemsAtMousePos[0], false);
                                }
                                else
                                {
                                    UpdateSelections(m_ItemsAtMousePos, false, bShift, true);
                                }                                
                            }
                            
                            if (OnItemAction != null)
                            {
                                OnItemAction(this, 
                                    new ItemActionEventArgs(
                                    m_ItemsAtMousePos[0].GetClonedItemDataForActionButton(m_ActualItemCommandAction), 
                                    m_ActualItemCommandAction.ActionCommand, -1));
                            }
                        }

                        bNoActionDone = false;
                        m_bDragSelection = false;
                    }                    
                }
            }

            // The gesture state is cleared before the selection settles, so a later press starts
            // fresh.
            ResetState();

            // we are here too, while double clicking: don't do item selection!
            if (bNoActionDone)
            {
                // single click clears selection in any case
                UpdateSelections(null, false, false, false);
            }
            // we like to clear all other selections if no special key was applied
            else if (m_bDragSelection)
            {
                
                bool bCtrl = ((Keyboard.Modifiers & ModifierKeys.Control) > 0);
                bool bShift = ((Keyboard.Modifiers & ModifierKeys.Shift) > 0);
                if(!bCtrl && !bShift)
                {
                    // A press on an already selected item without modifiers, and without any drag
                    // or action, collapses the selection to the item under the mouse.
                    UpdateSelections(m_ItemsAtMousePos, bCtrl, bShift, false);
                }                
            }
            m_bDragSelection = false;
            m_bInMouseUp = false;
        }

        /// <summary>
        /// Marks the item under the pointer as hovered, decides whether the pointer sits on a cut
        /// edge, and picks the mouse cursor. Items wider than 5 px get an end cut within
        /// SNAP_CUT_DELTA of the right edge, else a start cut near the left edge, the end edge
        /// winning; any other spot means move. Example: item from 100 to 200 px, pointer at 196
        /// gives an end cut when SNAP_CUT_DELTA exceeds 4. With dragging disallowed the hover flags
        /// are left as they are and the cursor is reset.
        /// </summary>
        private void UpdateHovers(TimelineBaseItem hoveredItem, Point ptOverThis)
        {
            bool bCut = false;
            bool bMove = false;
            if (DraggingAllowed)
            {
                for (int i = 0; i < base.Children.Count; i++)
                {
                    var item = (TimelineBaseItem)base.Children[i];

                    item.IsHovered = (item == hoveredItem);
                    if (item.IsHovered)
                    {
                        double fStart = GetItemScreenStartPos(item);
                        double fEnd = GetItemScreenEndPos(item);
                        double fWidth = fEnd - fStart;
                        if (fWidth > 5 && (fEnd - ptOverThis.X) < MovieStudio.Classes.GlobalDefines.SNAP_CUT_DELTA)
                        {
                            item.CutPosition = TimelineCutPositions.CutPosition_End;
                            bCut = true;
                        }
                        else if (fWidth > 5 && (ptOverThis.X - fStart) < MovieStudio.Classes.GlobalDefines.SNAP_CUT_DELTA)
                        {
                            item.CutPosition = TimelineCutPositions.CutPosition_Start;
                            bCut = true;
                        }
                        else
                        {
                            item.CutPosition = TimelineCutPositions.CutPosition_None;
                            bMove = true;
                        }

                        // The hovered item's z-index is set to its own zOrder value.
                        Panel.SetZIndex(base.Children[i], ((TimelineBaseItem)base.Children[i]).zOrder);
                    }
                    else
                    {
                        item.CutPosition = TimelineCutPositions.CutPosition_None;
                    }
                }
            }

            double fSnapOffset = 0;
            // Nearness to the timeline cursor wins over edge and move cursors; a negative x, as
            // sent on mouse leave, skips that test.
            if (DraggingAllowed && ptOverThis.X >= 0 &&
               m_CursorHandlingProvider.IsMouseNearCursorPos(ptOverThis.X, ref fSnapOffset))
            {
                Mouse.OverrideCursor = Cursors.ScrollWE;
            }
            else if (bCut)
            {
                Mouse.OverrideCursor = Cursors.ScrollWE;
            }
            else if (bMove)
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
            else
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Tells the cursor handling whether the timeline cursor may be dragged: only while
        /// dragging is allowed and no action control is under the mouse.
        /// </summary>
        public bool PositionCursorDraggingAllowed()
        { 
            return m_bDraggingAllowed && (m_ActualItemCommandAction == null);
        }

        private void InnerDragDropPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            // A pending press whose button was released outside the panel never gets a mouse up
            // here, so the gesture is abandoned on leave.
            if (m_bIsMouseDown && e.LeftButton == MouseButtonState.Released)
            {
                DeinitializeAdorners();
                ResetState();
            }

            Mouse.OverrideCursor = null;
            // (-1, -1) clears every hover flag and skips the cursor-nearness test.
            UpdateHovers(null, new Point(-1, -1));
        }

        private void CheckForActualItemAction(MouseEventArgs e)
        {
            if (m_ItemsAtMousePos.Count > 0)
            {
                // Only the first item under the pointer is asked for an action control.
                m_ActualItemCommandAction = m_ItemsAtMousePos[0].GetActualItemActionControl(e);
                return;
            }

            m_ActualItemCommandAction = null;
        }

        /// <summary>
        /// Tracks the pointer: refreshes the items and action control under it, then either starts
        /// or continues a pending drag or cut, or updates hover and cursor when no button gesture
        /// is pending. Only events whose sender is this panel are handled.
        /// </summary>
        private void DragDropPanel_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (sender == this)
            {
                // find item at mousepos
                Point pt = e.GetPosition(this);
                m_ItemsAtMousePos = GetTimeLineItemsAtPoint(pt, TimelineFilterValues.FilterBaseItem);
                CheckForActualItemAction(e);

                if (m_bIsMouseDown)
                {
                    if (m_CurrentDragObject != null)
                    {
                        // A drag starts once the pointer moved beyond the system minimum drag
                        // distance on either axis.
                        if (!m_bIsInternalDragging &&
                           (Math.Abs(pt.X - m_ptEventStartPosition.X) > SystemParameters.MinimumHorizontalDragDistance ||
                            Math.Abs(pt.Y - m_ptEventStartPosition.Y) > SystemParameters.MinimumVerticalDragDistance))
                        {
                            // we are dragging something, no waiting to possibly doubleclick further actions..
                            m_bDragSelection = false;

                            // The pointer position inside the item becomes the grab offset;
                            // StartInternalDragging blocks in DoDragDrop until the drag ends.
                            StartInternalDragging(e.GetPosition(m_CurrentDragObject));
                        }
                    }
                    else if (m_CuttingObject != null)
                    {
                        if (!m_bIsCutting && (Math.Abs(pt.X - m_ptEventStartPosition.X) > SystemParameters.MinimumHorizontalDragDistance ||
                                             Math.Abs(pt.Y - m_ptEventStartPosition.Y) > SystemParameters.MinimumVerticalDragDistance))
                        {
                            // we are dragging something, no waiting to possibly doubleclick further actions..
                            m_bDragSelection = false;

                            CuttingStarted(pt);
                            // The first move past the threshold only starts resizing; later moves
                            // update it.
                            return;
                        }

                        if (m_bIsCutting && m_CuttingObject != null)
                        {
                            // snapping when cutting item
                            Point cutPoint = pt;
                            if (DoSnapToItemsOnDragDrop)
                            {
                                // Cut edges snap with width -1, so only the moving edge is tested.
                                cutPoint.X += GetReferenceSnappingOffset(pt, 0, -1);
                            }                                                              

                            m_CuttingObject.UpdateResizingPositionScreen(cutPoint.X);

                            if (OnDragDropState != null)
                            {
                                OnDragDropState(this, new DragDropStateChangedEventArgs(SortIndex, DragAndDropState.InDrag));
                            }
                        }
                    }
                }
                else
                {
                    // handle mouse cursors and mouse hover
                    if (m_ItemsAtMousePos.Count > 0)
                    {
                        UpdateHovers(m_ItemsAtMousePos[0], pt);
                    }
                    else
                    {
                        UpdateHovers(null, pt);
                    }
                }                
            }
        }

        /// <summary>
        /// searches for a item of the same type as the first param and returns it, if no match found, null
        /// </summary>
        private TimelineBaseItem getFirstIdenticalItemType(TimelineBaseItem refitem, List<TimelineBaseItem> Items)
        {
            // Matching is by whether each item is a reference item; the first item in the list
            // with the same answer as refitem is returned.
            if (Items == null || Items.Count == 0)
            {
                return null;
            }

            foreach (TimelineBaseItem item in Items)
            {
                if (MovieStudio.Classes.utils.IsReferenceItem(refitem.Data) == MovieStudio.Classes.utils.IsReferenceItem(item.Data))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Applies a click to this track's selection: plain click selects only the clicked item,
        /// Ctrl toggles it, Shift selects a time range from m_FirstSelectedItem. Items of another
        /// selection type than the anchor are never added, and crossing types resets the selection.
        /// bNotifyListeners decides whether OnSelectionChanged is raised.
        /// </summary>
        private void UpdateSelections(List<TimelineBaseItem> ItemsAtMousePos, bool bCtrl, bool bShift, bool bMouseDown, bool bNotifyListeners = true)
        {
            TimelineBaseItem SelectedItem = null;
            if (ItemsAtMousePos != null && ItemsAtMousePos.Count > 0)
            {
                SelectedItem = ItemsAtMousePos[0];
            }

            // if we already have multiple selected items, handle mouse selection
            if (bMouseDown && !bShift && !bCtrl && SelectedItem.Selected)
            {
                m_bDragSelection = true;
                return;
            }
            
            // The anchor moves to the clicked item on a plain click or when either side is
            // missing.
            if (m_FirstSelectedItem == null || SelectedItem == null || (!bShift && !bCtrl))
            {
                m_FirstSelectedItem = SelectedItem;
            }

            // if we jump with ctrl to another item select this single item, because
            // maybe we have multiple selected items if we get across audio and video
            // blocks with mouse -> illegal selection
            if (m_FirstSelectedItem != null && ItemsAtMousePos != null && ItemsAtMousePos.Count > 0 && bCtrl && 
               (TimelineUtils.IsSameSelectionType(m_FirstSelectedItem, ItemsAtMousePos[0]) == false))
            {
                m_FirstSelectedItem = ItemsAtMousePos[0];
                SelectedItem = m_FirstSelectedItem;

                for (int i = 0; i < base.Children.Count; i++)
                {
                    var item = (TimelineBaseItem)base.Children[i];
                    if (item != SelectedItem)
                    {
                        item.Selected = false;
                    }
                }
            }

            if (m_FirstSelectedItem != null && ItemsAtMousePos != null && ItemsAtMousePos.Count > 0 && bShift && 
                (TimelineUtils.IsSameSelectionType(m_FirstSelectedItem, ItemsAtMousePos[0]) == false))
            {
                // Shift across types prefers another item under the pointer that matches the
                // anchor; with none, the clicked item is selected alone.
                TimelineBaseItem itm = getFirstIdenticalItemType(m_FirstSelectedItem, ItemsAtMousePos);
                if (null == itm)
                {
                    m_FirstSelectedItem = ItemsAtMousePos[0];
                    SelectedItem = m_FirstSelectedItem;
                    ForceSingleItemSelection(SelectedItem, true);
                    return;
                }

                SelectedItem = itm;
            }

            if (bShift)
            {
                // The range runs from the earlier start to the later end of anchor and clicked
                // item; an item is selected when its start or its end lies strictly inside and it
                // matches the anchor's type. Example: anchor 2 s to 5 s, clicked 8 s to 10 s gives
                // 2 s to 10 s; an item from exactly 2 s to 10 s is not selected, since neither
                // bound is strictly inside.
                double fStart = Math.Min(m_FirstSelectedItem.Data.StartTime, SelectedItem.Data.StartTime);
                double fEnd = Math.Max(m_FirstSelectedItem.Data.StartTime + m_FirstSelectedItem.Data.Duration, SelectedItem.Data.EndTime);

                for (int i = 0; i < base.Children.Count; i++)
                {
                    var item = (TimelineBaseItem)base.Children[i];
                    item.Selected = ((item.Data.StartTime > fStart && item.Data.StartTime < fEnd)
                        || (item.Data.EndTime > fStart && item.Data.EndTime < fEnd))
                        && TimelineUtils.IsSameSelectionType(item, m_FirstSelectedItem);
                }

                if (bNotifyListeners && OnSelectionChanged != null)
                {
                    OnSelectionChanged(this, new ItemSelectionChangedEventArgs(SortIndex, false));
                }

                return;
            }
            
            for (int i = 0; i < base.Children.Count; i++)
            {
                var item = (TimelineBaseItem)base.Children[i];
                if (item == SelectedItem)
                {
                    // Ctrl toggles the clicked item, selecting it only when it matches the anchor;
                    // without Ctrl it is selected when it matches the anchor and every other item
                    // is cleared.
                    item.Selected = (bCtrl) ? 
                        (!item.Selected && TimelineUtils.IsSameSelectionType(item, m_FirstSelectedItem)) : 
                         TimelineUtils.IsSameSelectionType(item, m_FirstSelectedItem);
                }
                else if (!bCtrl)
                {
                    item.Selected = false;
                }
            }

            if (bNotifyListeners && OnSelectionChanged != null)
            {
                // The second argument is true only for a plain click.
                OnSelectionChanged(this, new ItemSelectionChangedEventArgs(SortIndex, !bShift && !bCtrl));
            }
        }

        /// <summary>
        /// allows to select one item, all other selected items of the same track are deselected
        /// </summary>
        /// <param name="itemToSelect"></param>
        /// <param name="bNeedSingleItemOnly">allows to set the selection to exactly one item, otherwise false == every selected item stays as selected</param>
        /// <param name="bNotifyListeners">true, if the selection change is reported to the listeners</param>
        public void ForceSingleItemSelection(ITimelineItem itemToSelect, bool bNeedSingleItemOnly, bool bNotifyListeners = true)
        {
            // With bNeedSingleItemOnly true and a null item, every item is deselected; the
            // empty-space click relies on this.
            for (int i = 0; i < base.Children.Count; i++)
            {
                ITimelineItem item = (ITimelineItem)base.Children[i];
                if (bNeedSingleItemOnly)
                {
                    item.Selected = (item == itemToSelect);
                }
                else
                {
                    item.Selected = (item == itemToSelect) || item.Selected;
                }
            }

            if (bNotifyListeners && OnSelectionChanged != null)
            {
                OnSelectionChanged(this, new ItemSelectionChangedEventArgs(SortIndex, bNeedSingleItemOnly));
            }
        }

        /// <summary>
        /// Only clicks do anything: it checks for a transition at the cursor time, then updates
        /// every item's action controls later through the dispatcher, passing the values as
        /// arguments so the queued call uses them as they were at call time.
        /// </summary>
        public void UpdateItemsOnCursorPositionChanged(double fCursorTimePosition, 
            bool bMouseMove, bool bMouseClick)
        {
            if(bMouseClick)
            {
                // the aspect-ratio of the transitions might be different in comparsion to last time
                bool bNeedsUpdateOfGutterItems = false;
                List<ItemData> transitions = GetItemsAtTimestamp(fCursorTimePosition);
                foreach (ItemData item in transitions)
                {
                    if (item is TransitionItemData)
                    {
                        bNeedsUpdateOfGutterItems = true;
                        break;
                    }
                }

                Dispatcher.BeginInvoke((Action<double, bool, bool, bool>)
                    ((_fTime, _bMouseMove, _bMouseClick, _bTransitionAtTimeStamp) =>
                {
                    foreach (TimelineBaseItem item in InternalChildren)
                    {
                        item.UpdateActionControlsOnCursorPositionChanged(_fTime, _bMouseMove, 
                            _bMouseClick, _bTransitionAtTimeStamp);
                    }
                }), fCursorTimePosition, bMouseMove, bMouseClick, bNeedsUpdateOfGutterItems);
            }
        }

        /// <summary>
        /// Starts a gesture: ignored while a drag or cut is pending or editing is blocked; a double
        /// click runs the double-click command, a press on an action control only updates its look,
        /// and otherwise the selection is updated and a cut or drag is prepared from the hover
        /// state of the last move.
        /// </summary>
        void DragDropPanel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is InnerDragDropPanel)
            {
                // ignore mouse if we are dragging
                if (m_CurrentDragObject != null || m_CuttingObject != null)
                {
                    return;
                }

                if (!m_CursorHandlingProvider.IsEditingBlocked())
                {
                    if (m_ItemsAtMousePos != null && m_ItemsAtMousePos.Count > 0)
                    {
                        // check for doubleclick handling
                        if (e.ClickCount >= 2)
                        {
                            if (m_ActualItemCommandAction == null)
                            {
                                MainCommands doubleClickCommand = m_ItemsAtMousePos[0].GetDoubleclickCommand();
                                if (doubleClickCommand != MainCommands.none)
                                {
                                    m_CuttingObject = null;
                                    m_CurrentDragObject = null;

                                    // force selection of this item (unselect all others)
                                    ForceSingleItemSelection(m_ItemsAtMousePos[0], true);

                                    if (OnItemAction != null)
                                    {
                                        m_CursorHandlingProvider.SetCursorPosition(m_TimeConverter.ScreenPosToTime(e.GetPosition((InnerDragDropPanel)sender).X, m_fScale), true);

                                        OnItemAction(this, 
                                           new ItemActionEventArgs(m_ItemsAtMousePos[0].Data.Clone(false), 
                                               doubleClickCommand, 
                                               m_TimeConverter.ScreenPosToTime(e.GetPosition((InnerDragDropPanel)sender).X, m_fScale) 
                                                   - m_ItemsAtMousePos[0].Data.StartTime));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // if action controls are found, handle them, otherwise handle dragging/cutting
                            if(m_ActualItemCommandAction != null)
                            {
                                // temporary update of visual states of acion controls
                                m_ItemsAtMousePos[0].UpdateActionButtonVisualStates(m_ActualItemCommandAction, true);
                                // The action itself fires on mouse up.
                                return;
                            }
                            else
                            {
                                // handle Ctrl/Shift key for Multiselection (when dragging multiple track)
                                bool bCtrl = ((Keyboard.Modifiers & ModifierKeys.Control) > 0);
                                bool bShift = ((Keyboard.Modifiers & ModifierKeys.Shift) > 0);

                                // remember items which are selected now, but can became deselected later
                                // when clicking and dragging the item, which can be moved to the back or
                                // original position
                                UpdateSelections(m_ItemsAtMousePos, bCtrl, bShift, true);
                            }                            

                            // don't allow to do anything as long as the item has empty duration -> e.g. effect is not finished...
                            if (DraggingAllowed)
                            {
                                // CutPosition was set by UpdateHovers on the last move, so the
                                // press turns into a cut only where the cursor already showed one.
                                if (m_ItemsAtMousePos[0].CutPosition != TimelineCutPositions.CutPosition_None)
                                {
                                    m_CuttingObject = m_ItemsAtMousePos[0];

                                    #region capture mouse
                                    // Capturing to the item keeps moves arriving while the pointer
                                    // leaves it; as an ancestor, the panel still receives the
                                    // tunnelling preview events.
                                    Mouse.Capture(m_CuttingObject);
                                    #endregion
                                }
                                else if (m_ItemsAtMousePos[0].IsHovered)
                                {
                                    // Only an item marked hovered becomes the drag object.
                                    m_CurrentDragObject = m_ItemsAtMousePos[0];                                    
                                }

                                // remember point only if we are moving or resizing somethign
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
                        // this is debatable: when hitting an empty space, deselect all items
                        TimelineBaseItem SelectedItem = GetTopMostTimeLineItemAtXPos(
                            e.GetPosition((InnerDragDropPanel)sender).X, TimelineFilterValues.FilterBaseItem);
                        // set new selections
                        ForceSingleItemSelection(SelectedItem, true);
                    }
                }
            }
        }

        /// <summary>
        /// Ends the visual and input side of a drag: optional DragEnd notification, capture
        /// release, restoring shifted transition neighbours and resetting the scroll counter. Drag
        /// flags and objects are left for ResetState.
        /// </summary>
        private void ResetDragging(bool bNotifyEndDrag)
        {
            if (bNotifyEndDrag && (OnDragDropState != null))
            {
                OnDragDropState(this, new DragDropStateChangedEventArgs(SortIndex, DragAndDropState.DragEnd));
            }

            Mouse.Capture(null);

            CleanAllHoveredVisualItems();
            TimelineUtils.ResetDragScrollWaitCounter(ref m_nDragScrollWaitCounter);
        }

        /// <summary>
        /// Full reset of the gesture state; a DragEnd notification is sent unless the caller passes
        /// false.
        /// </summary>
        private void ResetState(bool bNotifyEndDrag = true)
        {
            ResetDragging(bNotifyEndDrag);
            m_bIsMouseDown = false;
            m_bIsInternalDragging = false;
            m_bIsExternalDragging = false;
            m_bIsExternalDraggingFromOtherTrackline = false;
            m_bIsCutting = false;
            m_CurrentDragObject = null;
            m_CuttingObject = null;
        }

        /// <summary>
        /// Lets other components end a drag on this track without a DragEnd notification.
        /// </summary>
        public void HandleDragAndDropEnd()
        {
            DeinitializeAdorners();
            ResetState(false);
        }

        #region CuttingHandling
        /// <summary>
        /// For a start-edge resize of a video effect, the pixel position where its reference item
        /// starts; -1 for every other case.
        /// </summary>
        private double getItemMinStartPositionPixels(ItemData item, bool bResizeAtStart)
        {
            if (bResizeAtStart)
            {
                var ove = item as VideoEffectItemData;
                if (ove != null)
                {
                    for (int i = 0; i < InternalChildren.Count; i++)
                    {
                        var it = (TimelineBaseItem)InternalChildren[i];
                        if (it.Data.UniqueId == ove.ReferenceId)
                        {
                            double refStartTime = it.Data.StartTime;
                            return m_TimeConverter.TimeToScreenPos(refStartTime, m_fScale);
                        }

                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// For an end-edge resize of a video effect that is a reference item, the pixel position
        /// where its reference item ends; -1 otherwise.
        /// </summary>
        private double getItemMaxEndPositionPixels(ItemData item, bool bResizeAtStart)
        {
            if (!bResizeAtStart)
            {
                var ove = item as VideoEffectItemData;
                if (ove != null)
                {
                    var refId = ove as IReferenceItemData;
                    if(null != refId)
                    {
                        for (int i = 0; i < InternalChildren.Count; i++)
                        {
                            if (((TimelineBaseItem)InternalChildren[i]).Data.UniqueId == refId.ReferenceId)
                            {
                                double refEndTime = ((TimelineBaseItem)InternalChildren[i]).Data.EndTime;
                                return m_TimeConverter.TimeToScreenPos(refEndTime, m_fScale);
                            }
                        }
                    }
                }
            }

            return -1.0;
        }

        /// <summary>
        /// Pixel length of source material before the item's visible part, so resizing can respect
        /// it. Video uses its VideoStartTime for either edge; audio and theme music at the start
        /// edge use source duration minus item duration, never below 0, for example 60 s of source
        /// and 45 s shown gives 15 s. Transitions, text, pictures and subtitle items get -1;
        /// anything else, including audio at the end edge, gets 0.
        /// </summary>
        private double getItemResizingStartOffset(ItemData item, bool bResizeAtStart)
        {
            // check specialities
            var video = item as VideoItemData;
            if (video != null)
            {
                return m_TimeConverter.TimeToScreenPos(video.VideoStartTime, m_fScale);
            }
            else if (bResizeAtStart)
            {
                var sound = item as AudioItemData;
                if (sound != null)
                {
                    return m_TimeConverter.TimeToScreenPos(Math.Max(0, sound.AudioSourceDuration - sound.Duration), m_fScale);
                }
                else
                {
                    var themeMusic = item as ThemeItemDataMusic;
                    if(null != themeMusic)
                    {
                        return m_TimeConverter.TimeToScreenPos(Math.Max(0, themeMusic.AudioSourceDuration - themeMusic.Duration), m_fScale);
                    }
                }
            }

            // not needed for other types
            if (MovieStudio.Classes.utils.IsTransitionItem(item) 
                || item is TextItemData || item is PictureItemData || item is ThemeItemDataSubtitle 
                || item is ThemeItemDataSubtitleWithText)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Smallest width in pixels a resize may leave; theme items need at least their
        /// MinimumDuration converted to pixels.
        /// </summary>
        private double getItemMinAllowedDurationPixels(TimelineBaseItem item)
        {
            // check specialities
            var themeItem = item.Data as ThemeItemData;
            if (themeItem != null)
            {
                double fMinTime = m_TimeConverter.TimeToScreenPos(themeItem.MinimumDuration, m_fScale, false);
                return Math.Max(MovieStudio.Classes.GlobalDefines.MinItemScreenWidth, fMinTime);
            }

            return MovieStudio.Classes.GlobalDefines.MinItemScreenWidth;
        }


        /// <summary>
        /// Longest duration a resize may reach, as a time. A transition may take half of the
        /// previous and of the next chained neighbour, the smaller of both: neighbours of 6 s and 4
        /// s allow 2 s. With no previous neighbour the value stays -1, and any value not above
        /// MinItemLength falls back to the item's suggested maximum.
        /// </summary>
        private double getItemMaxAllowedDuration(TimelineBaseItem item)
        {
            // is this a transition: handle size of it
            // take into account that there are different sizes of both, we are only allowed
            // to fill it to max two third
            if (MovieStudio.Classes.utils.IsTransitionItem(item.Data))
            {
                List<ItemData> children = TimelineUtils.CreateItemDataListFromTimeLineItems(base.Children);
                int pointerIndex = base.Children.IndexOf(item);
                double fTimeAvailable = -1;
                
                int nActualIndex = MovieStudio.Classes.utils.GetPrevChainedItemIndex(children, pointerIndex, false);
                if(nActualIndex >= 0)
                {
                    fTimeAvailable = (children[nActualIndex].Duration / 2);
                }

                nActualIndex = MovieStudio.Classes.utils.GetNextChainedItemIndex(children, pointerIndex, false);
                if(nActualIndex >= 0)
                {
                    ItemData nextItem = children[nActualIndex];
                    fTimeAvailable = Math.Min(fTimeAvailable, (nextItem.Duration / 2));
                }


                if (fTimeAvailable <= MovieStudio.Classes.GlobalDefines.MinItemLength)
                {
                    // if neighbours are too near: take default length of transition
                    fTimeAvailable = item.Data.GetSuggestedMaximumAllowedDuration();
                }

                return fTimeAvailable;
            }

            // default: no restrictions
            return item.Data.GetSuggestedMaximumAllowedDuration();
        }

        /// <summary>
        /// Switches the pending cut into resizing: raises the item above its neighbours, refreshes
        /// the layout so its actual size is current, hands the item all limits for the edge being
        /// moved, applies the current pointer position and reports the start.
        /// </summary>
        private void CuttingStarted(Point MousePosOnPanel)
        {
            // disable cutting if we aren't allowed to do it
            if (!DraggingAllowed)
            {
                return;
            }

            m_bIsCutting = true;

            if (m_CuttingObject != null)
            {
                Point ItemStartPoint = GetItemStartPoint(m_CuttingObject);

                // make item always visible
                Panel.SetZIndex(m_CuttingObject, 10000);

                // to get an accurate ActualWidth, we need to update the layout first
                UpdateLayout();

                m_CuttingObject.StartResizingScreen(ItemStartPoint.X,
                   getItemMinAllowedDurationPixels(m_CuttingObject),
                   m_TimeConverter.TimeToScreenPos(
                   getItemMaxAllowedDuration(m_CuttingObject), m_fScale),
                   getItemResizingStartOffset(m_CuttingObject.Data, m_CuttingObject.CutPosition == TimelineCutPositions.CutPosition_Start),
                   getItemMinStartPositionPixels(m_CuttingObject.Data, m_CuttingObject.CutPosition == TimelineCutPositions.CutPosition_Start),
                   getItemMaxEndPositionPixels(m_CuttingObject.Data, m_CuttingObject.CutPosition == TimelineCutPositions.CutPosition_Start), 
                   m_CuttingObject.ActualHeight,
                   m_CuttingObject.CutPosition == TimelineCutPositions.CutPosition_Start);

                m_CuttingObject.UpdateResizingPositionScreen(MousePosOnPanel.X);

                if (OnDragDropState != null)
                {
                    OnDragDropState(this, new DragDropStartedEventArgs(SortIndex, true));
                }
            }
        }
        #endregion CuttingHandling      

        #region DragAndDrop Handling
        /// <summary>
        /// Items of the given type on the sub-tracks after nTrackIndex. The index of the first
        /// later sub-track of the matching track type is compared with each item's SubTrack; when
        /// no such sub-track exists it stays -1, so every item of that type is returned. Empty when
        /// track info is missing or nTrackIndex is the last sub-track.
        /// </summary>
        public List<ITimelineItem> GetAllItemsAfterSubTrack(int nTrackIndex, TimelineItemType itemtype)
        {
            List<ITimelineItem> items = new List<ITimelineItem>();

            TrackType trackTypeToSearchour = GetTrackTypeForItemType(itemtype);
            TrackInfo ourTrackInfo = m_TrackSynchronizer.GetTrackInfo(SortIndex);
            if (ourTrackInfo == null)
            {
                return items;
            }

            if (nTrackIndex + 1 >= ourTrackInfo.m_SubTracks.Count)
            {
                return items;
            }

            int nFirstSubTrackOfTypeFound = -1;
            for (int i = nTrackIndex + 1; i < ourTrackInfo.m_SubTracks.Count; i++)
            {
                if (ourTrackInfo.m_SubTracks[i].m_TrackType == trackTypeToSearchour)
                {
                    nFirstSubTrackOfTypeFound = i;
                    break;
                }
            }

            foreach (ITimelineItem item in InternalChildren)
            {
                if (item.Type == itemtype && item.SubTrack >= nFirstSubTrackOfTypeFound)
                {
                    items.Add(item);
                }
            }

            return items;
        }

        /// <summary>
        /// Items of the given type on sub-tracks before nTrackIndex: counting same-type sub-tracks
        /// before it, minus one, gives the last such row number. Example: sub-tracks video, audio,
        /// video with index 2 count one video, so row 0 items are returned; with none before, the
        /// limit is -1.
        /// </summary>
        public List<ITimelineItem> GetAllItemsBeforeSubTrack(int nTrackIndex, TimelineItemType itemtype)
        {
            List<ITimelineItem> items = new List<ITimelineItem>();

            TrackType trackTypeToSearchour = GetTrackTypeForItemType(itemtype);
            TrackInfo ourTrackInfo = m_TrackSynchronizer.GetTrackInfo(SortIndex);
            if (ourTrackInfo == null)
            {
                return items;
            }

            if(ourTrackInfo.m_SubTracks.Count - 1 < nTrackIndex)
            {
                return items;
            }

            int nLastSubTrackOfTypeFound = -1;
            for (int i = 0; i < nTrackIndex; i++)
            {
                if (ourTrackInfo.m_SubTracks[i].m_TrackType == trackTypeToSearchour)
                {
                    nLastSubTrackOfTypeFound++;
                }
            }

            foreach (ITimelineItem item in InternalChildren)
            {
                if(item.Type == itemtype && item.SubTrack <= nLastSubTrackOfTypeFound)
                {
                    items.Add(item);
                }
            }

	        return items;
        }

        /// <summary>
        /// Items of the given type on the sub-track at nTrackIndex: same-type sub-tracks up to and
        /// including it are counted, minus one, giving the row number items store. Example: video,
        /// audio, video with index 2 counts two, so row 1.
        /// </summary>
        public List<ITimelineItem> GetAllItemsFromSubTrack(int nTrackIndex, TimelineItemType itemtype)
        {
            List<ITimelineItem> items = new List<ITimelineItem>();

            TrackType trackTypeToSearchour = GetTrackTypeForItemType(itemtype);
            TrackInfo ourTrackInfo = m_TrackSynchronizer.GetTrackInfo(SortIndex);
            if (ourTrackInfo == null)
            {
                return items;
            }

            if (ourTrackInfo.m_SubTracks.Count < nTrackIndex)
            {
                return items;
            }

            int nForeignItemRowInfo = -1;
            for (int i = 0; i <= nTrackIndex; i++)
            {
                if (ourTrackInfo.m_SubTracks[i].m_TrackType == trackTypeToSearchour)
                {
                    nForeignItemRowInfo++;
                }
            }

            foreach (ITimelineItem item in InternalChildren)
            {
                if (item.Type == itemtype && item.SubTrack == nForeignItemRowInfo)
                {
                    items.Add(item);
                }
            }

            return items;
        }

        /// <summary>
        /// scale and transform the managed timeslots array into screenspace samples to use with snapping
        /// </summary>
        public List<DragAdornerBestFit.TimeSlot> GetValidVideoEffectTimeSlots()
        {
            List<DragAdornerBestFit.TimeSlot> aTimeSlots = new List<DragAdornerBestFit.TimeSlot>();
            foreach (TimelineBaseItem item in InternalChildren)
            {
                if (MovieStudio.Classes.utils.IsVideoPictureOrThemeBackgroundItem(item.Data))
                {
                    DragAdornerBestFit.TimeSlot slotItem = new DragAdornerBestFit.TimeSlot();
                    slotItem.Start = 
                        m_TimeConverter.TimeToScreenPos(item.Data.StartTime, m_fScale);
                    slotItem.End =
                        m_TimeConverter.TimeToScreenPos(item.Data.EndTime, m_fScale);

                    aTimeSlots.Add(slotItem);
                }
            }

            return aTimeSlots;
        }

        public List<ItemData> GetSelectedItemsOfSameType(ItemData ItemType)
        {
            // find selected items
            List<ItemData> selectedItems = new List<ItemData>();

            foreach (TimelineBaseItem item in InternalChildren)
            {
                if (item.Selected)
                {
                    // A null ItemType returns every selected item.
                    if (ItemType == null || TimelineUtils.IsSameSelectionType(ItemType, item.Data))
                    {
                        selectedItems.Add(item.Data);
                    }
                }
            }

            return selectedItems;
        }

        public List<ITimelineItem> GetSelectedItems(bool bCloneItems)
        {
            // find selected items
            List<ITimelineItem> selectedItems = new List<ITimelineItem>();

            foreach (ITimelineItem item in InternalChildren)
            {
                if (item.Selected)
                {
                    // Drops pass true so the originals stay untouched until DoDropItem removes
                    // them; other tracks' drops pass false and delete the originals.
                    if (bCloneItems)
                    {
                        selectedItems.Add((ITimelineItem)item.Clone());
                    }
                    else
                    {
                        selectedItems.Add(item);
                    }
                }
            }

            return selectedItems;
        }

        /// <summary>
        /// Decides whether a drag entering the panel is accepted and prepares its adorner. Transfer
        /// objects report a start (false for transitions) and return whatever InitializeDragAdorner
        /// returns, which is true only when it built a new adorner. File lists are accepted when
        /// any file is a movie, picture or audio file the main window can handle, and return true
        /// even when an adorner already exists.
        /// </summary>
        private bool StartExternalDragging(DragEventArgs e)
        {
            // disable it if we aren't allowed to drag items here
            if(!DraggingAllowed)
            {
                return false;
            }

            TransferObject ddo = (TransferObject)e.Data.GetData(TransferObject.DraggingId);

            // case one: we are dragging something inside the application: we don't have
            // to load any files for this part
            if (ddo != null)
            {
                // The started flag is true for everything except transitions.
                OnDragDropState?.Invoke(this, new DragDropStartedEventArgs(SortIndex, (ddo.FilterValue & TransferObject.FilterTransitionTransferredObject) == 0));
                // create adorner for drawing things into
                Point startPoint = e.GetPosition(this);
                return InitializeDragAdorner(startPoint, ddo);
            }
            // second case: we had a drop from outside the application (explorer): we have to load 
            // the file to find the underlying timelineitem
            if ((e.Data is DataObject) && ((DataObject)e.Data).ContainsFileDropList())
            {
                // is there at least one file we will take ?
                // check filetypes
                bool isAllowed = false;
                bool needsBestFittingChecks = false;

                // The first acceptable file decides: a movie or picture asks for best-fit checks
                // and a video-shaped adorner, audio for an audio-shaped one.
                foreach (string file in ((DataObject)e.Data).GetFileDropList())
                {
                    // even if the drop isn't valid (eg an image on the audio track), we
                    // want to show the adorner with the disallowed state!
                    Peru.Uri uri = Peru.Pathes.NativePathToUri(file);

                    if (MainWindow.Instance.GuessCanHandleFile(uri, new Interop.Filetypes[] { Interop.Filetypes.ftMovie, Interop.Filetypes.ftPicture }))
                    {
                        isAllowed = true;
                        needsBestFittingChecks = true;
                        break;
                    }
                    else if (MainWindow.Instance.GuessCanHandleFile(uri, new Interop.Filetypes[] { Interop.Filetypes.ftAudio }))
                    {
                        isAllowed = true;
                        break;
                    }
                }

                if (isAllowed)
                {
                    OnDragDropState?.Invoke(this, new DragDropStartedEventArgs(SortIndex, true));
                    
                    // create adorner for drawing things into
                    if (null == m_dragAdorner)
                    {
                        Point startPoint = e.GetPosition(this);

                        // we use our own generic class, for snapping we need more control for the visualization as on
                        // the defaulbehaviour of dragndrop
                        var layer = AdornerLayer.GetAdornerLayer(this);                        
                        // The file adorner uses the default item height and the small minimum
                        // width, since no item exists yet to measure.
                        m_dragAdorner = new DragAdornerBestFit(needsBestFittingChecks ? TimelineItemType.Video : TimelineItemType.Audio, this, layer, startPoint, MovieStudio.Classes.GlobalDefines.timeline_default_item_height, SNAP_MIN_ITEM_WIDTH);
                        UpdateDragAdorner(startPoint, startPoint.X);

                        // capture mouse, otherwise we won't receive drag and drop mouse move events while the adorner is visible
                        // NOTE: the method's name has a misleading term 'drag', but not actually for drag and drop but for what we use it!
                        Mouse.Capture(m_dragAdorner.GetobjectForMouseCapture);
                    }

                    return true;
                }
            }

            // aborting, we couldn't load anything ..
            return false;
        }

        /// <summary>
        /// Prepares a drag from a transfer object: builds the temporary drag item if none exists,
        /// marks the drag as internal or from another track, and creates the adorner only when none
        /// exists. Returns true only when it created an adorner; any exception is logged and gives
        /// false.
        /// </summary>
        private bool InitializeDragAdorner(Point actualMousePos, TransferObject ddo)
        {
            try
            {
                // reset old stuff
                if (ddo == null)
                {
                    return false;
                }

                // create a temporary item from transferobject
                // also created in DoDrop, but this is a temporary item for drag display
                if(null == m_CurrentDragObject)
                {
                    m_CurrentDragObject = TimelineItemFactory.CreateItemFromTransferredObject(ddo);
                    if (m_CurrentDragObject == null)
                    {
                        return false;
                    }
                }

                if (ddo.TransferSource == this)
                {
                    m_bIsInternalDragging = true;

                }
                else if (ddo.TransferSource != null && ddo.TransferSource is ITimelineDragDropTrack)
                {
                    m_bIsExternalDraggingFromOtherTrackline = true;
                }

                // start Adorner-dragging only if there is no mouse capture control (e.g. adornermouse has been already created)
                // for the cases, when we leave and reenter our control while dragging inside the app-> no second adorner should be created            
                if (m_dragAdorner == null)
                {
                    var layer = AdornerLayer.GetAdornerLayer(this);
                    // Width in pixels is duration times scale, at least MinItemScreenWidth; for
                    // example 4 s at scale 50 gives 200 px.
                    m_dragAdorner = new DragAdornerBestFit(m_CurrentDragObject.Type, layer, m_CurrentDragObject, 
                      Math.Max(MovieStudio.Classes.GlobalDefines.MinItemScreenWidth, 
                      m_CurrentDragObject.Data.Duration * m_fScale), ddo.AdornerOffset.X,
                      ddo.AdornerOffset.Y, 0.5, false);

                    if (m_CurrentDragObject.Data is VideoEffectItemData)
                    {
                        m_dragAdorner.SetTimeSlots(GetValidVideoEffectTimeSlots());
                    }

                    UpdateDragAdorner(actualMousePos, actualMousePos.X);

                    // Capturing keeps mouse events flowing to the adorner while it follows the
                    // pointer.
                    Mouse.Capture(m_dragAdorner.GetobjectForMouseCapture);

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
        /// Runs an internal drag: builds a transfer object with the grab offset, reports the start,
        /// prepares the adorner at the mouse-down point and blocks in DoDragDrop. While it blocks,
        /// the drag and drop handlers of this and other panels run; once it returns, the adorner
        /// and gesture state are cleared whatever the outcome.
        /// </summary>
        private void StartInternalDragging(Point ActualPointOnClickedElement)
        {
            // we can't drag anything if dragging isn't allowed
            if (!DraggingAllowed)
            {
                return;
            }

            // capture mouse for adorner in this context
            // capture needs to be released when adorner is destroyet (normally after drop, or leaving the app with mouse)
            Mouse.Capture(m_dragAdorner == null ? null : m_dragAdorner.GetobjectForMouseCapture);

            TransferObject ddo = TransferObjectFactory.createFromTimelineItem(this, m_CurrentDragObject);
            ddo.AdornerOffset = ActualPointOnClickedElement;

            var data = new DataObject(TransferObject.DraggingId, ddo);

            if (OnDragDropState != null)
            {
                // The started flag tells listeners whether the dragged object is floating.
                OnDragDropState(this, new DragDropStartedEventArgs(SortIndex, ((ddo.FilterValue & TransferObject.FilterFloatingTransferredObject) > 0)));
            }

            InitializeDragAdorner(m_ptEventStartPosition, ddo);

            try
            {
                // dragndrop WILL NOT work until perfobj is a UIElement!
                DragDrop.DoDragDrop(this, data, DragDropEffects.Move);
            }
            catch (Exception inexq)
            {
                log.Exception(inexq);
            }

            // done, dragging ended
            DeinitializeAdorners();
            ResetState();
            return;
        }

        private void UpdateDragAdorner(Point currentPosition, double fSnappedXPos)
        {
            if (m_dragAdorner != null)
            {
                // The vertical position comes from the sub-track that best fits the adorner's item
                // type at the pointer, corrected by vertical scroll; x uses both the raw and the
                // snapped value.
                double nScreenVOffs = GetBestTrackFittingPosition(currentPosition, m_dragAdorner.GetItemType, m_Scrollviewer.VerticalOffset).m_fYOffset;
                m_dragAdorner.UpdatePosition(currentPosition.X, currentPosition.Y, fSnappedXPos, nScreenVOffs);
            }
        }

        private void DeinitializeAdorners()
        {
            if (m_dragAdorner != null)
            {
                m_dragAdorner.Destroy();
                m_dragAdorner = null;
            }
            if (m_CuttingObject != null)
            {
                // An item being cut ends its resize visuals here too, so every exit path that
                // clears adorners also ends a cut.
                m_CuttingObject.EndResizing();
            }
        }
        #endregion DragAndDrop Handling

        #region additional gui controls: add
        /// <summary>
        /// add to parent with afterupdate of all datasources and aterwards it update all sources...
        /// </summary>
        public override ItemResults InsertItem(TimelineBaseItem item, int nIndex, 
            GapCreationMode nGapMode, bool bReorganizeItems, bool bJustAddedFromExtern)
        {
            // Every item inserted through this panel gets its action controls enabled.
            item.EnableActionControls = true;
            return base.InsertItem(item, nIndex, nGapMode, bReorganizeItems, bJustAddedFromExtern);
        }

        public ItemResults AddItem(TimelineBaseItem item, bool bReorganizeItems, bool bDisplayErrors, 
            bool bJustAddedFromExtern, GapCreationMode nGapMode)
        {
            // Appends at the end index; placement is then left to the base insert and the gap
            // mode.
            ItemResults res = 
                InsertItem(item, GetItemCount(), nGapMode, bReorganizeItems, bJustAddedFromExtern);
            if (res != ItemResults.ir_ok && bDisplayErrors)
            {
                TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, res);
            }

            return res;
        }

        /// <summary>
        /// Inserts an item built from a transfer object at the timeline cursor. An empty timeline
        /// forces position 0, negative cursor times count as 0, and a transition is moved to the
        /// nearest free slot regardless of snap range, only a slot time above 0 being accepted.
        /// Errors are shown to the user; success moves the cursor to the item's start.
        /// </summary>
        public void AddItemAtNearestCursorPosition(TransferObject ddo, 
            double fCursorPosition, bool bReorganizeItems)
        {
            TimelineBaseItem newItem = TimelineItemFactory.CreateItemFromTransferredObject(ddo);           
            if (newItem == null)
            {
                TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_not_supported);
                return;
            }

            if (m_TrackSynchronizer.GetCountOfAllItems() == 0)
            {
                fCursorPosition = 0;
            }

            log.Info("adding item to timeline position: " + fCursorPosition);

            // calculate the new start-item, considering possibly negative values too
            newItem.Data.StartTime += Math.Max(0, fCursorPosition);

            // for transitions, we have to check the snap position and if we can't snap,
            // don't execute the action
            if((newItem.FilterValue & TimelineFilterValues.FilterTransitionItemData) > 0)
            {
                double nDropTime = GetTransitionDropStartTime(
                    m_TimeConverter.TimeToScreenPos(newItem.Data.StartTime, m_fScale), true, false);
                if (nDropTime > 0)
                {
                    newItem.Data.StartTime = nDropTime;
                }
                else
                {
                    TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_not_allowed);
                    return;
                }
            }

            // Dropped as coming from outside, so the mouse point is never read, and with the
            // item's preferred theme insert position.
            ItemResults res = DoDropItem(newItem, false, GapCreationMode.GapCreationMode_MoveItems,
                true, bReorganizeItems, newItem.GetPreferredInsertPosition(), new Point(0, -1));
            if (res != ItemResults.ir_ok)
            {
                TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, res);
                return;
            }

            m_CursorHandlingProvider.SetCursorPosition(newItem.Data.StartTime, true);
        }

        /// <summary>
        /// Wraps AddItem for raw item data; an unsupported type returns ir_not_supported and is
        /// shown only when bDisplayErrors is set.
        /// </summary>
        public ItemResults AddItem(ItemData itemData, bool bReorganizeItems, bool bDisplayErrors, 
            bool bJustAddedFromExtern, GapCreationMode nGapMode)
        {
            TimelineBaseItem detailItem = TimelineItemFactory.CreateItemFromItemData(itemData, true);
            if (detailItem == null)
            {
                if (bDisplayErrors)
                {
                    TimelineUtils.HandleTimelinePanelMessage(
                        MainWindow.Instance, ItemResults.ir_not_supported);
                }
                return ItemResults.ir_not_supported;
            }

            return AddItem(detailItem, bReorganizeItems, bDisplayErrors, 
                bJustAddedFromExtern, nGapMode);
        }
        #endregion

        #region properties
        /// <summary>
        /// Checked before hovering marks cut edges, before cutting or dragging starts and before
        /// external drops are accepted.
        /// </summary>
        public bool DraggingAllowed
        {
            get { return m_bDraggingAllowed; }
            set { m_bDraggingAllowed = value; }
        }

        /// <summary>
        /// Reading Children through this type throws; this class itself works through base.Children
        /// and InternalChildren.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public UIElementCollection Children
        {
            get
            {
                throw new InvalidOperationException(); // must use Internal
            }
        }
        #endregion properties

        #region interfaces
        public new ITimelineItem GetTopMostItemAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter)
        {
            // is there a item at this position
            if (bIsAbsoluteScreenPosGiven)
            {
                // Absolute positions are turned into viewport positions by removing the horizontal
                // scroll offset.
                fScreenXPos -= m_Scrollviewer.HorizontalOffset;
            }
            
            return GetTopMostTimeLineItemAtXPos(fScreenXPos, nFilter);
        }

        public ITimelineItem GetTopMostItemAtPoint(Point pt, TimelineFilterValues nFilter)
        {
            return GetTopMostTimeLineItemAtPoint(pt, nFilter);
        }

        public double GetTimestampForSkipPosition(SkipPositions skipPos, 
            double fCursorPosition, double fDefaultTimeStamp = -1)
        {
            // Skipping to the end returns the total duration; every other skip target is searched
            // among the children.
            if(skipPos == SkipPositions.Skip2End)
            {
                return GetTotalDuration();
            }

            return TimelineUtils.FindTimestampForSkipPosition(skipPos, fCursorPosition,
                fDefaultTimeStamp, InternalChildren);
        }
        #endregion interfaces       
    }
}
