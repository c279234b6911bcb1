/*
 * One timeline entry: a cloneable wrapper around ItemData with a unique id, filter flags, layout
 * values for height, z-order, sort index and sub-track, and selection and hover state.
 */
namespace MovieStudio.Interfaces
{
   using MovieStudio.Classes;
   using MovieStudio.Interop.ItemData;
   using MovieStudio.TimelinePanel;
   using System;
   using System.Windows;
   using System.Windows.Controls;
   using System.Windows.Input;

   public interface ITimelineItem : ICloneable
   {
      long UniqueId { get; }
      /// <summary>
      /// FilterValue is a TimelineFilterValues flag set, so one item can carry several flags at
      /// once.
      /// </summary>
      TimelineFilterValues FilterValue { get; }
      ItemData Data { get; }
      double PreferredHeight { get; }
      bool Selected { get; set; }
      bool EnableActionControls { get; set; }
      bool IsHovered { get; set; }
      int zOrder { get; }
      int SortIndex { get; }
      int SubTrack { get; }
      TimelineItemType Type { get; }

      /// <summary>
      /// Action controls are resolved from mouse event arguments, and their visual state is updated
      /// with the hovered control and the mouse-button state.
      /// </summary>
      ItemActionControl GetActualItemActionControl (MouseEventArgs e);
      MainCommands GetDoubleclickCommand ();
      ItemData GetClonedItemDataForActionButton (object actionButton);
      void UpdateActionButtonVisualStates (ItemActionControl hoveredActionButton, bool bIsMouseDown);
   }
}
