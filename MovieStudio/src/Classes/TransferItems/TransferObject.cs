/*
 * Base class for all drag payloads. It holds a fixed drag-data id, a bit filter (chained 1,
 * floating 2, transition 4) that subclasses set in their constructors, an adorner offset and a
 * weak reference to the drag source.
 */
using System.Windows;

namespace MovieStudio.Classes.TransferItems
{
    public class TransferObject
    {
        public const int FilterChainedTransferredObject     = 1;
        public const int FilterFloatingTransferredObject    = 2;
        public const int FilterTransitionTransferredObject  = 4;

        public static string DraggingId                
        {
            get{return "TransferObject";}
        }

        //	for adorner stuff
        public Point AdornerOffset { get; set; }

        //	Constructor
        public TransferObject( object transferSource)
        {
            m_nFilterValue = 0;
            AdornerOffset = new Point( 0, 0 );
            // Because the reference is weak, TransferSource returns null once the source has been
            // collected, so callers must check it.
            m_refSource		= new System.WeakReference( transferSource );
        }

        public object TransferSource
        {
            get{ return m_refSource.Target; }
        }

        public int FilterValue
        {
            get {return m_nFilterValue;}
            // The setter lets callers overwrite the bits a subclass chose.
            set {m_nFilterValue = value;}
        }

        protected int m_nFilterValue;
        private System.WeakReference	m_refSource;
    }
}
