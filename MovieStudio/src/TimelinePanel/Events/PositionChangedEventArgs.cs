/*
 * Carries a timeline position and whether it is valid; validity defaults to true and stays
 * publicly writable after construction.
 */
using System;

namespace MovieStudio.TimelinePanel.Events
{
    public class PositionChangedEventArgs : EventArgs
    {
        public PositionChangedEventArgs(double fPosition, bool bPositionOk = true)
        {
            Position = fPosition;
            IsPositionOk = bPositionOk;
        }

        public double Position { get; private set; }
        public bool IsPositionOk { get; set; }
    }
}
