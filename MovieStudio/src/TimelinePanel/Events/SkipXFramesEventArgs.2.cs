using System;

namespace MovieStudio.TimelinePanel.Events
{
    /// <summary>
    /// Contains Data of the Position to be skipped to by X Frames.
    /// </summary>
    public class SkipXFramesEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the Number Frames to be skipped.
        /// </summary>
        /// <param name="nFrameCount"></param>
        public SkipXFramesEventArgs(int nFrameCount)
        {
            // FrameCount is stored unchecked, so zero or negative counts reach the handler as they
            // are.
            FrameCount    = nFrameCount;
            // -1.0 marks "no time stamp set yet"; a handler that computes the target time
            // overwrites it, and the raiser can test for the negative value to see whether anyone
            // did.
            NewTimeStamp  = -1.0;
        }


        /// <summary>
        /// Indicates the Number Frames to be skipped.
        /// </summary>
        public int FrameCount { get; private set; }


        /// <summary>
        /// Indicates the time stamp to set. Default value is -1.0.
        /// </summary>
        public double NewTimeStamp { get; set; }
    }
}
