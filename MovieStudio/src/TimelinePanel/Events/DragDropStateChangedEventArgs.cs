/*
 * Base event data for drag-and-drop changes, holding the track sort index and the state;
 * subclasses fix the state through this constructor.
 */
using System;

namespace MovieStudio.TimelinePanel.Events
{
    public class DragDropStateChangedEventArgs : EventArgs
    {
        public DragDropStateChangedEventArgs(int nTrackSortIndex, DragAndDropState state)
        {
            TrackSortIndex = nTrackSortIndex;
            State = state;
        }

        public int TrackSortIndex { get; protected set; }
        public DragAndDropState State { get; protected set; }
    }
}
