/*
 * Carries a dragged audio file's uri and duration to the drop target. The base class keeps the
 * drag source and the filter value.
 */
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Interop.ItemData;
using System.Windows;


namespace MovieStudio.Classes.TransferItems
{
    public class AudioItemTransferObject : TransferObject
    {
        public AudioItemTransferObject( object transferSource, Peru.Uri uri, double duration )
            : base( transferSource )
        {
            // Replaces the base constructor's 0 with the floating bit (2). Audio is never marked
            // chained.
            m_nFilterValue	= TransferObject.FilterFloatingTransferredObject;
            m_AudioUri 	    = uri;
            m_fDuration		= duration;
        }

        public Peru.Uri audioUri
        {
            get { return m_AudioUri; }
        }

        public double audioDuration
        {
            get { return m_fDuration; }
        }


        
        private Peru.Uri m_AudioUri;
        private double m_fDuration;
    }
}
