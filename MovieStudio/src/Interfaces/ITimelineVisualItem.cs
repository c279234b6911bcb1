/*
 * Empty marker interface; implementing it adds no members.
 */
namespace MovieStudio.Interfaces
{

   public interface ITimelineVisualItem
   {
   }
}
