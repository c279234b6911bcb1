/*
 * Shared contract for accordion preview items: selection and label, thumbnail and size refresh, a
 * loading state with cancellable pending threads, an item type, filter updates and context menu
 * entries.
 */
namespace MovieStudio.Classes.AccordionItems
{
   using System.ComponentModel;

   public interface IPreviewItem : INotifyPropertyChanged
   {
      bool Selected { get; set; }
      string Label { get; }

      void ReloadThumbnail();
      void RefreshSize();

      bool IsLoading { get; }
      void CancelPendingThreads();

      PreviewItemType getItemType { get; }
      void UpdateFilter(PreviewItemFilter filter);
      void AddContextMenuEntry(MainCommands command);
   }
}
