/*
 * Carries one flag, IsUpdateStart, set once by the constructor.
 */
using System;

namespace MovieStudio.TimelinePanel.Events
{
    public class OnUpdateEventArgs : EventArgs
    {
        public OnUpdateEventArgs(bool bIsUpdateStart)
        {
            IsUpdateStart = bIsUpdateStart;
        }

        public bool IsUpdateStart { get; private set; }
    }
}
