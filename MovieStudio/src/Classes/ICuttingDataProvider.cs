/*
 * Gives the player a start and end time plus an indexed list of Cutting entries whose size is
 * CuttingCounts.
 */
namespace MovieStudio.Classes
{
   using MovieStudio.Interop.ItemData;
   using static MovieStudio.TimelinePanel.AdvCuttingTimelinePanel;

   public interface ICuttingDataProvider
   {
      double VideoStartTimeForPlayer { get; }
      double VideoEndTimeForPlayer { get; }
      int CuttingCounts { get; }
      /// <summary>
      /// nIndex selects one Cutting; CuttingCounts gives the count to loop against.
      /// </summary>
      Cutting GetCut(int nIndex);
   }
}
