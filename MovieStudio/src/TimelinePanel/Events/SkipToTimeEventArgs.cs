/*
 * Carries the target time of a skip, fixed by the constructor.
 */
using System;

namespace MovieStudio.TimelinePanel.Events
{
    public class SkipToTimeEventArgs : EventArgs
    {
        public SkipToTimeEventArgs(double fTime)
        {
            Time = fTime;
        }

        public double Time { get; private set; }
    }
}
