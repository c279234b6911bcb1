/*
 * Drag-and-drop event whose state is fixed to DragAndDropState.ItemDropped for a track sort index,
 * adding whether the drop added items.
 */
namespace MovieStudio.TimelinePanel.Events
{
    public class DragDropDroppedEventArgs : DragDropStateChangedEventArgs
    {
        public DragDropDroppedEventArgs(int nTrackSortIndex, bool bItemsAdded)
            : base(nTrackSortIndex, DragAndDropState.ItemDropped)
        {
            ItemsAdded = bItemsAdded;
        }

        public bool ItemsAdded { get; protected set; }
    }
}
