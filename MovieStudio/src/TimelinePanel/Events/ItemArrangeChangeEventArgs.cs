/*
 * Carries a maximum height reported for an item arrangement; only subclasses can change it.
 */
using System;

namespace MovieStudio.TimelinePanel.Events
{
    public class ItemArrangeChangeEventArgs : EventArgs
    {
        public ItemArrangeChangeEventArgs(double fMaxHeight)
        {
            MaxHeight = fMaxHeight;
        }

        public double MaxHeight { get; protected set; }
    }
}
