/*
 * Carries a frame count to skip; NewTimeStamp starts at -1 and is publicly settable, so a handler
 * can hand back a resulting time.
 */
using System;

namespace MovieStudio.TimelinePanel.Events
{
    public class SkipXFramesEventArgs : EventArgs
    {
        public SkipXFramesEventArgs(int nFrameCount)
        {
            FrameCount = nFrameCount;
            NewTimeStamp = -1;
        }

        public int FrameCount { get; private set; }
        public double NewTimeStamp { get; set; }
    }
}
