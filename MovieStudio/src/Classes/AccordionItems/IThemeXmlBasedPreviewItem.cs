/*
 * Preview item backed by a whole ThemeXml, exposed read-only through Xml.
 */
namespace MovieStudio.Classes.AccordionItems
{
   using MovieStudio.Interop.ThemeXml;
   using System.ComponentModel;

   public interface IThemeXmlBasedPreviewItem : IPreviewItem, INotifyPropertyChanged
   {
      ThemeXml Xml { get; }
   }
}
