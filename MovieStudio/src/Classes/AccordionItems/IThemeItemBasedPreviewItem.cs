/*
 * Preview item backed by a single ThemeItem, exposed read-only through Item.
 */
namespace MovieStudio.Classes.AccordionItems
{
   using MovieStudio.Interop.ThemeXml;
   using System.ComponentModel;

   public interface IThemeItemBasedPreviewItem : IPreviewItem, INotifyPropertyChanged
   {
      ThemeItem Item { get; }
   }
}
