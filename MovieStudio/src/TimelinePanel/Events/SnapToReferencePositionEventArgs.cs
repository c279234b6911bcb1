/*
 * Carries a reference position for snapping; SnapOffset and IsSnapOffsetValid start at 0 and false
 * and are publicly settable for a handler to fill in.
 */
using System;

namespace MovieStudio.TimelinePanel.Events
{
    public class SnapToReferencePositionEventArgs : EventArgs
    {
        public SnapToReferencePositionEventArgs(double fReferencePos)
        {
            ReferencePosition = fReferencePos;
            SnapOffset = 0;
            IsSnapOffsetValid = false;
        }

        public double ReferencePosition { get; protected set; }
        public double SnapOffset { get; set; }
        public bool IsSnapOffsetValid { get; set; }
    }
}
