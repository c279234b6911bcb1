/*
 * Wraps a dragged effect description and derives its duration and filter bits from the effect
 * type. Transitions take the main window's default transition length and the transition and
 * chained bits. Every other effect type is floating, with a duration of -1.0.
 */
using MovieStudio.Interop.EffectXml;
using System.Windows;

namespace MovieStudio.Classes.TransferItems
{
    public class EffectXmlItemTransferObject : TransferObject
    {
        public EffectXmlItemTransferObject( object transferSource, MovieStudio.Interop.EffectXml.EffectXml EffectXml )
            : base( transferSource )
        {
            m_EffectXml = EffectXml;

            // The effect is dereferenced at once, so a null argument throws here.
            m_fDuration = (m_EffectXml.GetEffectType == EffectXml.EffectType.et_transition)
                        ?   MainWindow.Instance.DefaultTransitionItemLength
                        :   -1.0; //	default

            // A transition gets 4 | 1 = 5, and any other effect gets 2.
            m_nFilterValue	= (m_EffectXml.GetEffectType == EffectXml.EffectType.et_transition)
                            ?   TransferObject.FilterTransitionTransferredObject | TransferObject.FilterChainedTransferredObject
                            :   TransferObject.FilterFloatingTransferredObject;
        }

        public double Duration
        {
            get { return m_fDuration; }
        }

        public MovieStudio.Interop.EffectXml.EffectXml effectXml
        {
            get { return m_EffectXml; }
        }



        private MovieStudio.Interop.EffectXml.EffectXml m_EffectXml;
        private double m_fDuration;
    }
}
