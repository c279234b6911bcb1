/*
 * List box whose entries can be cleared, optionally asynchronously, or filled from a ThemeXml.
 */
namespace MovieStudio.Classes.AccordionItems
{
   using MovieStudio.Interop.ThemeXml;

   public interface ISubItemListBox
   {
      void Clear (bool bDoAsync);
      void AddItemsFromTheme (ThemeXml xml);
   }
}
