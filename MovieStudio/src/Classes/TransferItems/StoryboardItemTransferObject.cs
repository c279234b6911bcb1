/*
 * Wraps a dragged storyboard item and rebuilds the filter value from the item's own bits and data
 * type. A floating bit on the item adds 1, transition data adds 4, and a transition bit on the
 * item adds 2.
 */
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Interop.ItemData;
using MovieStudio.StoryboardPanel;
using System.Windows;

namespace MovieStudio.Classes.TransferItems
{
    public class StoryboardItemTransferObject : TransferObject
    {
        public StoryboardItemTransferObject( object transferSource, StoryboardBaseItem item )
            :base( transferSource )
        {
            // The item is read right away, so a null item throws.
            m_DraggedObject     = item;
            m_nFilterValue      = 0;
            
            // The three additions use distinct bits, so the sum never carries. For example, an
            // item with filter 2 and transition data gives 1 + 4 = 5, and an item with filter 4
            // gives 2.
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

        public StoryboardBaseItem StoryboardItem
        {
            get { return m_DraggedObject; }
        }



        private StoryboardBaseItem m_DraggedObject;
    }
}
