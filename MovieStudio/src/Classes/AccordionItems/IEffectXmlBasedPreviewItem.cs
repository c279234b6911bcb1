/*
 * Preview item whose content comes from an EffectXml object, exposed read-only through Xml.
 */
namespace MovieStudio.Classes.AccordionItems
{
   using MovieStudio.Interop.EffectXml;
   using System.ComponentModel;

   public interface IEffectXmlBasedPreviewItem : IPreviewItem, INotifyPropertyChanged
   {
      EffectXml Xml { get; }
   }
}
