/*
 * Bit flags for timeline item kinds and insert behaviour; values combine with OR and are tested
 * with AND.
 */
namespace MovieStudio.TimelinePanel
{
   using MovieStudio.Classes;
   using MovieStudio.Classes.ItemProcessor;
   using MovieStudio.Classes.TransferItems;
   using MovieStudio.Controls;
   using MovieStudio.Interfaces;
   using MovieStudio.Interop.ItemData;
   using MovieStudio.TimelinePanel.Events;
   using MovieStudio.TimelinePanel.InnerItems;
   using System;
   using System.Diagnostics.CodeAnalysis;
   using System.Windows;
   using System.Windows.Controls;

   [Flags]
   public enum TimelineFilterValues
   {
      /// <summary>
      /// FilterNone is 0, so ANDing any value with it always gives zero and never matches a flag.
      /// </summary>
      FilterNone = 0x0,
      FilterBaseItem = 0x1,

      // items based on ADAV
      FilterChainedItemData = 0x2,
      FilterReferenceItemData = 0x4,
      FilterChainedVideoPictureItemData = 0x8,
      FilterTransitionItemData = 0x10,

      /// <summary>
      /// From 0x20 upward the flags name length and cursor behaviour rather than item kinds; for
      /// example FilterReferenceItemData | FilterAutoLengthToReferenceItem is 0x24.
      /// </summary>
      FilterAutoLengthToReferenceItem = 0x20,
      FilterRepositionCursorAfterInsert = 0x40,
      FilterAutoLengthToTotalLength = 0x80,
   };
}
