/*
 * Carries the sort index of the track a selection change came from, and whether single selection
 * is forced, exposed as IsSingleSelctionForced.
 */
using System;

namespace MovieStudio.TimelinePanel.Events
{
    public class ItemSelectionChangedEventArgs : EventArgs
    {
        public ItemSelectionChangedEventArgs(int nSourceTrackSortIndex, bool bForceSingleSelect)
        {
            SourceTrackSortIndex = nSourceTrackSortIndex;
            IsSingleSelctionForced = bForceSingleSelect;
        }

        public int SourceTrackSortIndex { get; protected set; }
        public bool IsSingleSelctionForced { get; protected set; }
    }
}
