/*
 * Four drag stages; numeric order does not follow gesture order, since DragEnd is 1 and InDrag is
 * 2.
 */
namespace MovieStudio.TimelinePanel.Events
{
   public enum DragAndDropState
   {
      DragStart,
      DragEnd,
      InDrag,
      ItemDropped,
   }
}
