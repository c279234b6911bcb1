/*
 * Carries an integer that selects a cut control together with a time, both fixed by the
 * constructor.
 */
using System;

namespace MovieStudio.TimelinePanel.Events
{
    public class SelectedCutControlChangedEventArgs : EventArgs
    {
        public SelectedCutControlChangedEventArgs(int nSelectedControl, double fTime)
        {
            SelectedControl = nSelectedControl;
            Time = fTime;
        }

        public int SelectedControl { get; private set; }
        public double Time { get; private set; }
    }
}
