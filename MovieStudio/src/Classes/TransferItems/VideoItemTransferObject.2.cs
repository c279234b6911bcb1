/*
 * Keeps the dragged video preview item itself, marked chained (1). Its uri and duration are read
 * from the item on each access rather than copied.
 */
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Interop.ItemData;
using System.Windows;


namespace MovieStudio.Classes.TransferItems
{
    public class VideoItemTransferObject : TransferObject
    {
        public VideoItemTransferObject( object transferSource, VideoPreviewItem item )
            : base( transferSource )
        {
            m_nFilterValue = TransferObject.FilterChainedTransferredObject;
            m_item = item;
        }

        public VideoPreviewItem Videoitem
        {
            get { return m_item; }
        }

        /// <summary>
        /// If a null item was passed to the constructor, these getters throw.
        /// </summary>
        public Peru.Uri videoUri
        {
            get { return m_item.Uri; }
        }

        public double videoDuration
        {
            get { return m_item.Duration; }
        }



        private VideoPreviewItem m_item;
    }
}
