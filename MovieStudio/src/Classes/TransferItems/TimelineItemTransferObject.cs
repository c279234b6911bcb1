/*
 * Wraps a dragged timeline item and rebuilds the filter value from the item's own bits and data
 * type, using the same rules as the storyboard wrapper. A floating bit adds 1, transition data
 * adds 4, and a transition bit adds 2.
 */
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Interop.ItemData;
using MovieStudio.TimelinePanel;
using System.Windows;

namespace MovieStudio.Classes.TransferItems
{
    public class TimelineItemTransferObject : TransferObject
    {
        public TimelineItemTransferObject( object transferSource, TimelineBaseItem item )
            :base( transferSource )
        {
            m_DraggedObject     = item;
            m_nFilterValue      = 0;
            
            // The bits are distinct, so the sum never overlaps. For example, item filter 2 plus
            // transition data gives 5, and item filter 4 gives 2.
            if (((int)m_DraggedObject.FilterValue & TransferObject.FilterFloatingTransferredObject) > 0)
            {
                m_nFilterValue++;
            }

            if (m_DraggedObject.Data as TransitionItemData != null)
            {
                m_nFilterValue += TransferObject.FilterTransitionTransferredObject;
            }

            if (((int)m_DraggedObject.FilterValue & TransferObject.FilterTransitionTransferredObject) > 0)
            {
                m_nFilterValue += TransferObject.FilterFloatingTransferredObject;
            }
        }

        public TimelineBaseItem TimelineItem
        {
            get { return m_DraggedObject; }
        }



        private TimelineBaseItem m_DraggedObject;
    }
}
