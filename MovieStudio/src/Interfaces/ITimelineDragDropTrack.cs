/*
 * Internal track that adds selected-item retrieval, deletion and item organization to the hit
 * testing and selection members of ITimelineTrack.
 */
namespace MovieStudio.Interfaces
{
   using MovieStudio.Classes;
   using MovieStudio.Interop.ItemData;
   using MovieStudio.TimelinePanel;
   using MovieStudio.TimelinePanel.Events;
   using System.Collections.Generic;
   using System.Windows;
   using System.Windows.Controls;

   internal interface ITimelineDragDropTrack : ITimelineTrack
   {
      List<ITimelineItem> GetSelectedItems (bool bCloneItems);
      /// <summary>
      /// bReorganizeItems is passed along with the list to delete; HandleOrganizeItems runs
      /// organization separately, with or without notifying handlers.
      /// </summary>
      void DeleteItems (List<ItemData> ItemsToDelete, bool bReorganizeItems);
      void HandleOrganizeItems (bool bNotifyHandlers);
   }
}
