/*
 * Wraps a dragged theme item and marks it chained or floating by theme type. It also copies the
 * item's default duration, which is exposed as pictureDuration.
 */
using MovieStudio.Interop.ThemeXml;

namespace MovieStudio.Classes.TransferItems
{
    public class ThemeItemTransferObject : TransferObject
    {
        public ThemeItemTransferObject( object transferSource, MovieStudio.Interop.ThemeXml.ThemeItem item )
            : base( transferSource )
        {
            m_ThemeItem = item;
            switch (m_ThemeItem.ThemeType)
            {
                // Only theme backgrounds are chained; every other theme type floats.
                case ThemeItem.ThemeTypeEnum.tt_background:
                    m_nFilterValue = TransferObject.FilterChainedTransferredObject;
                    break;

                default:
                    m_nFilterValue = TransferObject.FilterFloatingTransferredObject;
                    break;
            }
            
            // The duration is copied once, so later changes to the item's DefaultDuration do not
            // show through pictureDuration.
            m_fDuration = item.DefaultDuration;
        }

        public ThemeItem Item
        {
            get { return m_ThemeItem; }
        }

        public double pictureDuration
        {
            get { return m_fDuration; }
        }



        private ThemeItem m_ThemeItem;
        private double m_fDuration;

    }
}
