/*
 * Carries whether the start and end cutting cursors are enabled, both fixed by the constructor and
 * readable through get-only properties.
 */
using System;

namespace MovieStudio.TimelinePanel.Events
{
    public class CuttingEnabledChangedEventArgs : EventArgs
    {
        public CuttingEnabledChangedEventArgs(bool bStartCursorEnabled, bool bEndCursorEnabled)
        {
            StartCursorEnabled = bStartCursorEnabled;
            EndCursorEnabled = bEndCursorEnabled;
        }

        public bool StartCursorEnabled { get; private set; }
        public bool EndCursorEnabled { get; private set; }
    }
}
