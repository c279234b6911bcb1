/*
 * Carries the new zoom scale, fixed by the constructor.
 */
using System;

namespace MovieStudio.TimelinePanel.Events
{
    public class ZoomChangedEventArgs : EventArgs
    {
        public ZoomChangedEventArgs(double fScale)
        {
            Scale = fScale;
        }

        public double Scale { get; private set; }
    }
}
