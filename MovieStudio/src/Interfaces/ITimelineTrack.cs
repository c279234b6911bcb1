/*
 * Internal per-track hit testing, single-item selection, cursor dragging permission and
 * skip-target lookup.
 */
namespace MovieStudio.Interfaces
{
   using MovieStudio.TimelinePanel;
   using System.Windows;

   internal interface ITimelineTrack
   {
      ITimelineItem GetTopMostItemAtPoint (Point pt, TimelineFilterValues nFilter);
      ITimelineItem GetTopMostItemAtXPos (double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter);
      /// <summary>
      /// bNotifyListeners defaults to true, so a caller that omits it notifies listeners.
      /// </summary>
      void ForceSingleItemSelection (ITimelineItem itemToSelect, bool bNeedSingleItemOnly, bool bNotifyListeners = true);
      bool PositionCursorDraggingAllowed ();
      /// <summary>
      /// fDefaultTimeStamp defaults to -1 when the caller omits it.
      /// </summary>
      double GetTimestampForSkipPosition (SkipPositions skipPos, double fCursorPosition, double fDefaultTimeStamp = -1);
   }
}
