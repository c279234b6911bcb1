/*
 * Wraps the Peru.Uri of a dropped item in a protected field set by the constructor, exposed
 * read-only through the Uri property.
 */
using Peru;
using System;

namespace MovieStudio.TimelinePanel.Events
{
    public class UriItemDroppedEventArgs : EventArgs
    {
        //------------------------------------------------------------------------------------------
        protected Peru.Uri m_Uri;
        //------------------------------------------------------------------------------------------
        public UriItemDroppedEventArgs(Peru.Uri Uri)
        {
            m_Uri = Uri;
        }
        //------------------------------------------------------------------------------------------
        public Peru.Uri Uri
        {
            // Subclasses can replace the value through m_Uri; outside code can only read it.
            get { return m_Uri; }
        }
        //------------------------------------------------------------------------------------------
    }
}
