/*
 * Carries a dragged picture's uri and duration. Unlike audio, it is marked chained (filter 1). The
 * factory builds it for video preview items whose file passes the picture check.
 */
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Interop.ItemData;
using System.Windows;


namespace MovieStudio.Classes.TransferItems
{
    public class PictureItemTransferObject : TransferObject
    {
        public PictureItemTransferObject( object transferSource, Peru.Uri uri, double duration )
            : base( transferSource )
        {
            m_nFilterValue  = TransferObject.FilterChainedTransferredObject;
            m_PictureUri    = uri;
            m_fDuration     = duration;
        }

        public Peru.Uri pictureUri
        {
            get { return m_PictureUri; }
        }

        public double pictureDuration
        {
            get { return m_fDuration; }
        }



        private Peru.Uri m_PictureUri;
        private double m_fDuration;
    }
}
