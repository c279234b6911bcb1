/*
 * Carries a WPF Point for a mouse position change, fixed by the constructor.
 */
using System;
using System.Windows;

namespace MovieStudio.TimelinePanel.Events
{
    public class MousePositionChangedEventArgs : EventArgs
    {
        public MousePositionChangedEventArgs(Point ptPosition)
        {
            Position = ptPosition;
        }

        public Point Position { get; private set; }
    }
}
