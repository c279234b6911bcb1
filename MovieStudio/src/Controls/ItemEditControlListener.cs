/*
 * Callbacks from an item edit control: EndEdit reports whether editing succeeded, ItemChanged
 * reports a change.
 */
namespace MovieStudio.Controls
{
   using MovieStudio.Interop.ItemData;
   using Peru;

   public interface ItemEditControlListener
   {
      void EndEdit (bool bEditOk);
      void ItemChanged (bool bForceNewItemDatas);
   }
}
