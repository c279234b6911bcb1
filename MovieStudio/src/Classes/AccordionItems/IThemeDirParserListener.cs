/*
 * Internal parser listener that also receives ThemeXml items, each together with a
 * BackgroundWorker argument.
 */
namespace MovieStudio.Classes.AccordionItems
{
   using MovieStudio.Interop.ThemeXml;
   using System.ComponentModel;

   interface IThemeDirParserListener : IDirParserListener
   {
      void AddThemeXmlbasedItem(ThemeXml xml, BackgroundWorker w);
   }
}
