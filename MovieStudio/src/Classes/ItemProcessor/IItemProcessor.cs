/*
 * Contract for a step that processes one ItemData per call.
 */
namespace MovieStudio.Classes.ItemProcessor
{
   using MovieStudio.Interop.ItemData;

   public interface IItemProcessor
   {
      void process (ItemData item);
   }
}
