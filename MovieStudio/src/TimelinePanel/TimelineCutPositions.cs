/*
 * Cut position choices: none (0), start (1) or end (2).
 */
namespace MovieStudio.TimelinePanel
{
   public enum TimelineCutPositions
   {
      CutPosition_None = 0, 
      CutPosition_Start,
      CutPosition_End,
   }
}
