using System;

namespace MovieStudio.TimelinePanel.Events
{
    /// <summary>
    /// Contains Data of the Position to be skipped to.
    /// </summary>
    public class SkipToTimeEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the new Time.
        /// </summary>
        /// <param name="fTime"></param>
        public SkipToTimeEventArgs(double fTime)
        {
            // The value is passed through unchanged; no range check or clamping is done here, so
            // receivers must handle negative or out-of-range times themselves.
            Time = fTime;
        }

        /// <summary>
        /// Indicated the new Time.
        /// </summary>
        public double Time { get; private set; }
    }



    /// <summary>
    /// Contains Data of the Position to double clicked.
    /// </summary>
    public class SelectedCutControlChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the SelectedItemType-Number (Audio or Video) and the current Time.
        /// </summary>
        /// <param name="nSelectedControl"></param>
        /// <param name="fTime"></param>
        public SelectedCutControlChangedEventArgs(int nSelectedControl, double fTime)
        {
            // The control number is stored as given; nothing here restricts it to known audio or
            // video values.
            SelectedControl = nSelectedControl;
            // Time is stored as given, with no check against the item or timeline length.
            Time = fTime;
        }

        /// <summary>
        /// Indicated the SelectedItemType-Number (Audio or Video).
        /// </summary>
        public int SelectedControl { get; private set; }

        /// <summary>
        /// Indicates the current Time.
        /// </summary>
        public double Time { get; private set; }
    }
}
