/*
 * Internal timeline panel contract that adds item management, batch updates, time-based queries
 * and change events to cursor handling. Callers add, replace, delete and update ItemData objects,
 * query items by timestamp or time range, and subscribe to cursor, item, update and dropped-URI
 * events.
 */
namespace MovieStudio.Interfaces
{
   using MovieStudio.Classes.TransferItems;
   using MovieStudio.Interop.ItemData;
   using MovieStudio.TimelinePanel;
   using MovieStudio.TimelinePanel.Events;
   using System;
   using System.Collections.Generic;
   using System.Windows;
   using System.Windows.Media;

   internal interface ITimelinePanel : ICursorHandlingProvider
   {
      event EventHandler<PositionChangedEventArgs> OnCursorPositionChanged;
      event EventHandler<ItemActionEventArgs> OnItemAction;
      event EventHandler OnItemsChanged;
      event EventHandler<OnUpdateEventArgs> OnUpdateChanged;
      event EventHandler<UriItemDroppedEventArgs> OnUriItemDropped;

      void AddItem (ItemData itemData, bool bCreateGap);
      /// <summary>
      /// Unlike AddItem, which takes an ItemData and a gap flag, this overload places a
      /// TransferObject at the nearest cursor position.
      /// </summary>
      void AddItemAtNearestCursorPosition (TransferObject ddo);
      void AddTrack ();
      void BeginUpdate ();
      void DeleteItems (List<ItemData> items);
      void EndUpdate ();
      List<ItemData> GetAllItems ();
      object GetDataContextFromItemData (ItemData item);
      int GetItemCount ();
      List<ItemData> GetItemsAtTimestamp (double fTimestamp);
      List<ItemData> GetSelectedItemsOfSameType (ItemData ItemType);
      /// <summary>
      /// The range is given as a start timestamp and a distance, not as a start and an end.
      /// </summary>
      List<ItemData> GetTimeLineItemsAtTimeRange (double fTimestamp, double fDistance);
      double GetTotalDuration ();
      void RemoveAllItems (bool bResetToAutoScale);
      /// <summary>
      /// Replacement is described by one TimelineUtils.ReplaceItem value instead of an old and a
      /// new item.
      /// </summary>
      void ReplaceItem (TimelineUtils.ReplaceItem replaceItem, bool bReorganizeItems);
      void SetDraggingAllowed (bool bAllowed);
      void UpdateItemData (ItemData item);

      /// <summary>
      /// IsZoomable reports zoom support; the zoom members themselves are declared on
      /// IZoomableTimelinePanel.
      /// </summary>
      bool IsZoomable { get; }
      double Scale01 { get; }
      Brush Background { get; set; }
   }
}
