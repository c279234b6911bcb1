/*
 * Three gap choices for placing items: make no gap, cut items, or move items.
 */
namespace MovieStudio.Classes
{
   public enum GapCreationMode
   {
      GapCreationMode_MakeNoGap = 0,
      GapCreationMode_CutItems,
      GapCreationMode_MoveItems,
   }
}
