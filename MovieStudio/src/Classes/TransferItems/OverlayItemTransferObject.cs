/*
 * Holds the overlay type, text and duration for a dragged overlay item. It is always marked as a
 * floating transfer object. Text and duration are stored exactly as given, with no checks.
 */
using MovieStudio.Classes.AccordionItems;
using System.Windows;

namespace MovieStudio.Classes.TransferItems
{
    public class OverlayItemTransferObject : TransferObject
    {
        public OverlayItemTransferObject( object transferSource, OverlayPreviewItem.OverlayType Type, string sText, double fDuration )
            : base( transferSource )
        {
            m_fDuration = fDuration;
            m_sText     = sText;
            // The floating bit (2) replaces the 0 set by the base constructor.
            m_nFilterValue  = TransferObject.FilterFloatingTransferredObject;

            mType           = Type;
        }

        public string Text
        {
            get { return m_sText; }
        }

        public double Duration
        {
            get { return m_fDuration; }
        }

        public OverlayPreviewItem.OverlayType Type
        {
            get { return mType; }
        }



        private string m_sText;
        private double m_fDuration;

        private OverlayPreviewItem.OverlayType mType;
    }
}
