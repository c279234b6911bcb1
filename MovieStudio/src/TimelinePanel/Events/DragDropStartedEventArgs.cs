/*
 * Drag-and-drop event whose state is fixed to DragAndDropState.DragStart for a track sort index,
 * adding whether the help overlay should be displayed.
 */
namespace MovieStudio.TimelinePanel.Events
{
    public class DragDropStartedEventArgs : DragDropStateChangedEventArgs
    {
        public DragDropStartedEventArgs(int nTrackSortIndex, bool bDisplayDragDropHelpOverlay)
            : base(nTrackSortIndex, DragAndDropState.DragStart)
        {
            DisplayHelpOverlay = bDisplayDragDropHelpOverlay;
        }

        public bool DisplayHelpOverlay { get; protected set; }
    }
}
