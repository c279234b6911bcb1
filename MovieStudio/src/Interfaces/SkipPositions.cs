namespace MovieStudio.Interfaces
{
   /// <summary>
   /// Cursor skip targets; the Frame values step back or forward by 1 or 15 frames, the Time values by 1, 15 or 60 seconds.
   /// </summary>
   public enum SkipPositions
   {
      Skip2Start,
      Skip2End,

      Skip2VideoItem_Next,
      Skip2VideoItem_Prev,

      Skip2Frame_Prev1,
      Skip2Frame_Next1,

      Skip2Frame_Prev15,
      Skip2Frame_Next15,

      Skip2Time_Prev1,
      Skip2Time_Next1,
      Skip2Time_Prev15,
      Skip2Time_Next15,
      Skip2Time_Prev60,
      Skip2Time_Next60,
   }
}
