/*
 * Carries the PreviewItemFilter given to the constructor for a filter change, readable only after
 * that.
 */
using MovieStudio.Classes.AccordionItems;
using System;

namespace MovieStudio.TimelinePanel.Events
{
    public class FilterChangedEventArgs : EventArgs
    {
        public FilterChangedEventArgs(PreviewItemFilter itemFilter)
        {
            ItemFilter = itemFilter;
        }

        public PreviewItemFilter ItemFilter { get; private set; }
    }
}
