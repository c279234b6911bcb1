// Type: MovieStudio.TimelinePanel.InnerItems.InnerItemPanelEx
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Classes;
using MovieStudio.Interfaces;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.ThemeXml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MovieStudio.TimelinePanel.InnerItems
{
  /// <summary>
  /// A WPF panel that lays out the timeline items of one track, the track whose index is SortIndex,
  /// in sub-tracks stacked from top to bottom. The track synchronizer supplies the sub-track types,
  /// heights and start Y for that index. Inserts, deletes, replacements and updates change Children
  /// and then call HandleOrganizeItems. That method passes the item data and the pending insert
  /// info to OverlayItemOrganizer.Organize, applies the returned inserts, deletes, moves, offsets
  /// and resizes, gives reference items a sub-track and raises OnItemOrganizedHandler. BeginUpdate
  /// and EndUpdate stop that pass until EndUpdate runs it once. The hit-test queries share
  /// TemporarilyItemsList and m_nTempFilter, which each query clears and refills.
  /// </summary>
  public class InnerItemPanelEx : Panel
  {
    private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
    /// <summary>
    /// Half-width in panel pixels of the strips used to hit-test around an x position. For example,
    /// x = 100 tests the strip from 97 to 103 over the full panel height.
    /// </summary>
    protected const int SEARCH_DELTA = 3;
    /// <summary>
    /// Set by BeginUpdate and cleared by EndUpdate. While it is true, HandleOrganizeItems returns
    /// at once and InsertItem skips its allowed check.
    /// </summary>
    private bool m_bBlockUpdate;
    /// <summary>
    /// TotalDuration from the last organizer result. It is 0 before the first pass and keeps its
    /// old value when Organize returns null.
    /// </summary>
    private double m_fTotalDuration;
    private int m_nSortIndex;
    /// <summary>
    /// Filter for the hit-test callbacks, set by each query before it calls
    /// VisualTreeHelper.HitTest.
    /// </summary>
    private TimelineFilterValues m_nTempFilter;
    /// <summary>
    /// Items collected by the hit-test callbacks, keyed by UniqueId, so an item hit through several
    /// of its visuals counts once.
    /// </summary>
    private Dictionary<long, TimelineBaseItem> TemporarilyItemsList = new Dictionary<long, TimelineBaseItem>();
    /// <summary>
    /// Pending insert info keyed by item id. Entries pile up while updates are blocked and are
    /// handed to the organizer and cleared on the next unblocked HandleOrganizeItems. A later
    /// insert of the same id overwrites the earlier entry.
    /// </summary>
    protected Dictionary<long, InsertedItemInfo> m_aInsertedItemsInfo = new Dictionary<long, InsertedItemInfo>();
    /// <summary>
    /// Pixels per time unit. Item width is max(MinItemScreenWidth, Duration * scale); for example,
    /// duration 4 at scale 25 gives 100 pixels.
    /// </summary>
    protected double m_fScale;
    protected ITimeConverter m_TimeConverter = null;
    protected ITrackSynchronizer m_TrackSynchronizer = null;

    /// <summary>
    /// SortIndex is assigned through its setter, which returns early when the value equals the
    /// default 0. This makes no difference here because the panel has no children yet.
    /// </summary>
    public InnerItemPanelEx(int nTrackIndex, ITimeConverter timeConverter, ITrackSynchronizer trackSynchronizer)
    {
      this.m_TimeConverter = timeConverter;
      this.m_TrackSynchronizer = trackSynchronizer;
      this.m_fScale = 1.0;
      this.m_bBlockUpdate = false;
      this.SortIndex = nTrackIndex;
      this.Children.Clear();
      this.m_aInsertedItemsInfo.Clear();
    }

    /// <summary>
    /// Each call creates a sub-track even if one of that type already exists, so calling this twice
    /// gives two of each type. The order matters, because each type is placed relative to the
    /// sub-tracks added before it.
    /// </summary>
    public void AddDefaultTracks()
    {
      this.AddSubTrackAtBestPosition(TrackType.VideoPicture);
      this.AddSubTrackAtBestPosition(TrackType.Transition);
      this.AddSubTrackAtBestPosition(TrackType.VideoEffects);
      this.AddSubTrackAtBestPosition(TrackType.AnimatedOverlay);
      this.AddSubTrackAtBestPosition(TrackType.TextOverlays);
      this.AddSubTrackAtBestPosition(TrackType.Music);
    }

    /// <summary>
    /// Track index used for every synchronizer lookup. The setter copies a changed value to every
    /// child; setting the same value leaves the children alone.
    /// </summary>
    public int SortIndex
    {
      get
      {
        return this.m_nSortIndex;
      }
      set
      {
        if (this.m_nSortIndex == value)
          return;
        this.m_nSortIndex = value;
        foreach (TimelineBaseItem timelineBaseItem in this.Children)
          timelineBaseItem.SortIndex = this.m_nSortIndex;
      }
    }

    /// <summary>
    /// Returns early when this panel is the sender. HandleOrganizeItems passes this panel to
    /// CreateSubTrack and CleanupEmptySubTracks, so any notification those calls cause does not
    /// start another pass from here.
    /// </summary>
    public void ForceTrackSizeChange(int nTrackIndex, int nTrackSubIndex, int nTrackUniqueId, object sender)
    {
      if (sender == this)
        return;
      this.InvalidateMeasure();
      this.InvalidateArrange();
      this.HandleOrganizeItems(true);
    }

    public void OnCreateSubTrack(int nTrackIndex, int nTrackSubIndex, int nTrackUniqueId, TrackType type, object sender)
    {
    }

    public void OnBeforeRemoveSubTrack(int nTrackIndex, int nTrackSubIndex, object sender)
    {
    }

    /// <summary>
    /// Not counted: nested BeginUpdate calls are all ended by the first EndUpdate.
    /// </summary>
    public void BeginUpdate()
    {
      this.m_bBlockUpdate = true;
    }

    /// <summary>
    /// Always runs one organize pass, even if no change happened while updates were blocked.
    /// </summary>
    public void EndUpdate(bool bNotifyReorganizeListeners)
    {
      this.m_bBlockUpdate = false;
      this.HandleOrganizeItems(bNotifyReorganizeListeners);
    }

    public int GetItemCount()
    {
      return this.Children.Count;
    }

    /// <summary>
    /// Removes the child with the item's id, then walks backwards and removes every reference item
    /// whose ReferenceId is that id. Walking backwards keeps RemoveAt from shifting indexes not yet
    /// visited. Returns true only when a referencing item was removed, not for the item itself.
    /// When the id is not found, or is 0, nothing else is scanned and the result is false.
    /// </summary>
    protected bool DeleteItemAndReferences(ItemData item)
    {
      bool flag1 = false;
      long num = 0;
      int childIndexByUniqueId = this.FindChildIndexByUniqueId(item.UniqueId, true, 0);
      if (childIndexByUniqueId >= 0)
      {
        num = item.UniqueId;
        this.InternalChildren.RemoveAt(childIndexByUniqueId);
      }
      if (num != 0L)
      {
        for (int index = this.InternalChildren.Count - 1; index >= 0; --index)
        {
          ItemData itemData = ((TimelineBaseItem) this.InternalChildren[index]).Data;
          if (utils.IsReferenceItem(itemData))
          {
            IReferenceItemData referenceItemData = itemData as IReferenceItemData;
            if ((referenceItemData != null ? referenceItemData.ReferenceId : 0L) == num)
            {
              flag1 = true;
              this.InternalChildren.RemoveAt(index);
            }
          }
        }
      }
      return flag1;
    }

    /// <summary>
    /// The not-allowed cleanup results are ORed, so the message about extra deleted items is shown
    /// at most once per call. When bReorganizeItems is true, an organize pass runs after each item,
    /// not once at the end.
    /// </summary>
    public void DeleteItems(List<ItemData> ItemsToDelete, bool bReorganizeItems)
    {
      bool flag = false;
      foreach (ItemData item in ItemsToDelete)
        flag |= this.DeleteItemInternal(item, bReorganizeItems);
      if (!flag)
        return;
      TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_additional_items_deleted);
    }

    /// <summary>
    /// After the item is removed, the loop looks from the end for the first child that
    /// IsActualItemAllowedDetail rejects. It deletes that child and its references, then restarts,
    /// because each deletion can make other items invalid. It stops when a full scan finds nothing
    /// or the panel is empty. Returns true if anything besides the requested item was removed.
    /// </summary>
    private bool DeleteItemInternal(ItemData item, bool bReorganizeItems)
    {
      bool flag1 = this.DeleteItemAndReferences(item);
      bool flag2 = true;
      while (flag2 && this.InternalChildren.Count > 0)
      {
        flag2 = false;
        for (int index = this.InternalChildren.Count - 1; index >= 0; --index)
        {
          if (!TimelineUtils.IsActualItemAllowedDetail(index, this.InternalChildren))
          {
            flag2 = true;
            flag1 = true;
            this.DeleteItemAndReferences(((TimelineBaseItem) this.Children[index]).Data);
            break;
          }
        }
      }
      if (bReorganizeItems)
        this.HandleOrganizeItems(true);
      return flag1;
    }

    /// <summary>
    /// Reference items are re-pointed before the old item is deleted, because
    /// DeleteItemAndReferences removes every reference item still carrying the old id. New items
    /// that the factory cannot build, or that InsertItem refuses, are reported one by one while the
    /// loop goes on. Inserts skip reorganizing so that at most one pass runs at the end.
    /// </summary>
    public virtual void ReplaceItem(TimelineUtils.ReplaceItem replaceItem, bool bReorganizeItems)
    {
      replaceItem.ChangeReferenceItemsFromOldToNewItems(this.InternalChildren);
      for (int index = 0; index < replaceItem.NewItems.Count; ++index)
      {
        TimelineBaseItem newItem = TimelineItemFactory.CreateItemFromItemData(replaceItem.NewItems[index], true);
        if (newItem == null)
        {
          TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_not_supported);
        }
        else
        {
          // A negative bestFitIndex makes InsertItem put the item at the front.
          int nIndex = this.FindBestFittingIndexToAddItemAtTimestamp(newItem, ThemeItem.ThemePositionEnum.tp_none).bestFitIndex;
          ItemResults itemResults = this.InsertItem(newItem, nIndex, GapCreationMode.GapCreationMode_MakeNoGap, false, true);
          if (itemResults != ItemResults.ir_ok)
            TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, itemResults);
        }
      }
      this.DeleteItemAndReferences(replaceItem.OldItem);
      if (!bReorganizeItems)
        return;
      this.HandleOrganizeItems(true);
    }

    /// <summary>
    /// When updates are not blocked, IsNewItemAllowedDetail can refuse the item (ir_not_allowed,
    /// nothing changed) or list items that must be deleted for it. An index at or past Count
    /// appends and a negative index inserts at 0; with 3 children, nIndex 5 appends at 3 and nIndex
    /// -1 goes to 0. Returns ir_replaced when items were listed, otherwise ir_ok, which is what
    /// blocked inserts always return.
    /// </summary>
    public virtual ItemResults InsertItem(TimelineBaseItem item, int nIndex, GapCreationMode nGapMode, bool bReorganizeItems, bool bJustAddedFromExtern)
    {
      List<ItemData> itemsToDelete = null;
      if (!this.m_bBlockUpdate && !TimelineUtils.IsNewItemAllowedDetail(item, this.InternalChildren, nIndex, true, out itemsToDelete))
        return ItemResults.ir_not_allowed;
      item.SortIndex = this.SortIndex;
      if (this.Children.Count <= nIndex)
        this.Children.Add(item);
      else if (nIndex < 0)
        this.Children.Insert(0, item);
      else
        this.Children.Insert(nIndex, item);
      // Records the gap mode and origin for the next organize pass.
      this.m_aInsertedItemsInfo[item.UniqueId] = new InsertedItemInfo(item.UniqueId, nGapMode, bJustAddedFromExtern);
      if (itemsToDelete != null)
        this.DeleteItems(itemsToDelete, false);
      if (bReorganizeItems)
        this.HandleOrganizeItems(true);
      return itemsToDelete != null && itemsToDelete.Count > 0 ? ItemResults.ir_replaced : ItemResults.ir_ok;
    }

    /// <summary>
    /// Clears every child. Pending insert info is dropped by the following pass unless updates are
    /// blocked.
    /// </summary>
    public virtual void RemoveAllItems(bool bNotifyListeners = true)
    {
      this.Children.Clear();
      this.HandleOrganizeItems(bNotifyListeners);
    }

    /// <summary>
    /// Widths are set here right away, then measure and arrange are invalidated to recompute
    /// heights and positions at the new scale.
    /// </summary>
    public void setScale(double fValue)
    {
      this.m_fScale = fValue;
      foreach (TimelineBaseItem timelineBaseItem in this.InternalChildren)
      {
        timelineBaseItem.Width = Math.Max(GlobalDefines.MinItemScreenWidth, timelineBaseItem.Data.Duration * this.m_fScale);
        timelineBaseItem.SetOverlayOffsetScale(this.m_fScale);
      }
      this.InvalidateMeasure();
      this.InvalidateArrange();
    }

    /// <summary>
    /// Sum of all sub-track heights of this track; 0 when the synchronizer has no info for
    /// SortIndex.
    /// </summary>
    protected double GetCalculatedPanelHeight()
    {
      double num = 0.0;
      TrackInfo trackInfo = this.m_TrackSynchronizer.GetTrackInfo(this.m_nSortIndex);
      if (trackInfo != null)
      {
        for (int index = 0; index < trackInfo.m_SubTracks.Count; ++index)
          num += trackInfo.m_SubTracks[index].m_fHeight;
      }
      return num;
    }

    /// <summary>
    /// The width is the right edge, in pixels, of the farthest item: the max of StartTime * scale +
    /// width. For example, start 10 and duration 2 at scale 20 give 200 + 40 = 240. availableSize
    /// is not used, and an empty panel measures 0 wide.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
      double height = this.GetCalculatedPanelHeight();
      double num1 = 0.0;
      foreach (TimelineBaseItem timelineBaseItem in this.InternalChildren)
      {
        double width = Math.Max(GlobalDefines.MinItemScreenWidth, timelineBaseItem.Data.Duration * this.m_fScale);
        timelineBaseItem.Measure(new Size(width, height));
        double num2 = width + timelineBaseItem.Data.StartTime * this.m_fScale;
        num1 = Math.Max(num2, num1);
      }
      return new Size(num1, height);
    }

    /// <summary>
    /// Adds the heights of every sub-track above the nSubTrack-th sub-track of the item's type,
    /// counting only that type. With [VideoPicture 50, Text 20, Text 20], a Text item on sub-track
    /// 1 gets 50 + 20 = 70. If there are too few matching sub-tracks, the result is the total
    /// height; a negative nSubTrack counts as 0.
    /// </summary>
    protected double getItemYOffset(TimelineItemType itemType, int nSubTrack)
    {
      double num = 0.0;
      if (nSubTrack < 0)
        nSubTrack = 0;
      TrackType trackTypeForItemType = this.GetTrackTypeForItemType(itemType);
      TrackInfo trackInfo = this.m_TrackSynchronizer.GetTrackInfo(this.m_nSortIndex);
      if (trackInfo != null)
      {
        for (int index = 0; index < trackInfo.m_SubTracks.Count; ++index)
        {
          if (trackInfo.m_SubTracks[index].m_TrackType != trackTypeForItemType)
          {
            num += trackInfo.m_SubTracks[index].m_fHeight;
          }
          else
          {
            if (nSubTrack == 0)
              return num;
            num += trackInfo.m_SubTracks[index].m_fHeight;
            --nSubTrack;
          }
        }
      }
      return num;
    }

    /// <summary>
    /// Y values are in scrolled coordinates: track start minus the vertical offset. The first pass
    /// looks for a sub-track of the item's type that contains the pointer Y, with both edges
    /// counted. The second pass takes the first sub-track of that type. With neither, the result is
    /// the pointer Y and sub-track 0. The sub-track id is the index among all sub-tracks, not among
    /// those of one type.
    /// </summary>
    protected InnerItemPanelEx.BestFittingPosition GetBestTrackFittingPosition(Point currentPosition, TimelineItemType itemType, double fScrollviewerVerticalOffset)
    {
      TrackType trackTypeForItemType = this.GetTrackTypeForItemType(itemType);
      double num = -fScrollviewerVerticalOffset;
      TrackInfo trackInfo = this.m_TrackSynchronizer.GetTrackInfo(this.m_nSortIndex);
      if (trackInfo != null)
      {
        num = trackInfo.m_fStartY - fScrollviewerVerticalOffset;
        for (int index = 0; index < trackInfo.m_SubTracks.Count; ++index)
        {
          if (trackInfo.m_SubTracks[index].m_TrackType == trackTypeForItemType && num <= currentPosition.Y && num + trackInfo.m_SubTracks[index].m_fHeight >= currentPosition.Y)
            return new InnerItemPanelEx.BestFittingPosition(num, this.SortIndex, index);
          num += trackInfo.m_SubTracks[index].m_fHeight;
        }
        num = trackInfo.m_fStartY - fScrollviewerVerticalOffset;
        for (int index = 0; index < trackInfo.m_SubTracks.Count; ++index)
        {
          if (trackInfo.m_SubTracks[index].m_TrackType == trackTypeForItemType)
            return new InnerItemPanelEx.BestFittingPosition(num, this.SortIndex, index);
          num += trackInfo.m_SubTracks[index].m_fHeight;
        }
      }
      return new InnerItemPanelEx.BestFittingPosition(currentPosition.Y, this.SortIndex, 0);
    }

    /// <summary>
    /// x is StartTime * scale and y comes from the item's type and SubTrack. Height is the
    /// DesiredSize from MeasureOverride, and the width keeps the same minimum rule as measuring.
    /// finalSize is returned unchanged.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
      foreach (TimelineBaseItem timelineBaseItem in this.InternalChildren)
      {
        ItemData data = timelineBaseItem.Data;
        Rect rect1 = new Rect(data.StartTime, this.getItemYOffset(timelineBaseItem.Type, timelineBaseItem.SubTrack), data.Duration, timelineBaseItem.DesiredSize.Height);
        Rect finalRect = new Rect(new Point(rect1.Left * this.m_fScale, rect1.Top), new Size(Math.Max(GlobalDefines.MinItemScreenWidth, rect1.Width * this.m_fScale), rect1.Height));
        timelineBaseItem.Arrange(finalRect);
      }
      return finalSize;
    }

    public event OverlayItemOrganizer.CheckGetMaxDurationCallback OnCheckGetMaxDuration;

    /// <summary>
    /// Without subscribers, the proposed duration is returned unchanged. With several subscribers,
    /// the last handler's result is used, as with any multicast delegate.
    /// </summary>
    private double checkGetMaxDuration(object sender, double fNewDuration)
    {
      if (this.OnCheckGetMaxDuration != null)
        return this.OnCheckGetMaxDuration(this, fNewDuration);
      return fNewDuration;
    }

    /// <summary>
    /// Returns the nSubTrack-th sub-track of the given type, counted from 0 among that type only.
    /// Returns null when fewer exist or the track has no info; a negative nSubTrack counts as 0.
    /// </summary>
    private SubTrackInfo GetSubTrackInfo(TrackType type, int nSubTrack)
    {
      if (nSubTrack < 0)
        nSubTrack = 0;
      TrackInfo trackInfo = this.m_TrackSynchronizer.GetTrackInfo(this.m_nSortIndex);
      if (trackInfo != null)
      {
        for (int index = 0; index < trackInfo.m_SubTracks.Count; ++index)
        {
          if (trackInfo.m_SubTracks[index].m_TrackType == type)
          {
            if (nSubTrack == 0)
              return trackInfo.m_SubTracks[index];
            --nSubTrack;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Item types without a case of their own map to VideoPicture.
    /// </summary>
    protected TrackType GetTrackTypeForItemType(TimelineItemType itemType)
    {
      switch (itemType)
      {
        case TimelineItemType.Transition:
          return TrackType.Transition;
        case TimelineItemType.VideoEffects:
          return TrackType.VideoEffects;
        case TimelineItemType.Audio:
        case TimelineItemType.ThemeMusic:
          return TrackType.Music;
        case TimelineItemType.Text:
        case TimelineItemType.ThemeSubtitleText:
          return TrackType.TextOverlays;
        case TimelineItemType.ThemeSubtitle:
          return TrackType.AnimatedOverlay;
        default:
          return TrackType.VideoPicture;
      }
    }

    /// <summary>
    /// Places the new sub-track right after the last existing one of the same type. With none, it
    /// goes after the sub-track whose type value is closest at or below the new type's value; for
    /// instance, existing values 1, 3 and 5 put a new 4 after the 3. With nothing below, or no
    /// track info, the index is -1 and the sub-track goes to position 0.
    /// </summary>
    private SubTrackInfo AddSubTrackAtBestPosition(TrackType type)
    {
      int num1 = -1;
      TrackInfo trackInfo1 = this.m_TrackSynchronizer.GetTrackInfo(this.m_nSortIndex);
      if (trackInfo1 != null)
      {
        for (int index = 0; index < trackInfo1.m_SubTracks.Count; ++index)
        {
          if (trackInfo1.m_SubTracks[index].m_TrackType == type)
            num1 = index;
        }
      }
      if (num1 < 0)
      {
        int num2 = (int) type;
        int num3 = -1;
        int num4 = 1000;
        if (trackInfo1 != null && trackInfo1.m_SubTracks.Count > 0)
        {
          for (int index = trackInfo1.m_SubTracks.Count - 1; index >= 0; --index)
          {
            int num5 = num2 - (int) trackInfo1.m_SubTracks[index].m_TrackType;
            if (num5 >= 0 && num5 < num4)
            {
              num4 = num5;
              num3 = index;
            }
          }
        }
        num1 = num3;
      }
      return this.m_TrackSynchronizer.CreateSubTrack(this.m_nSortIndex, num1 + 1, type, this);
    }

    public void HandleOrganizeItems(bool bNotifyHandlers)
    {
      if (this.m_bBlockUpdate)
        return;
      // Organize gets the current item data, the pending insert info and the max-duration
      // callback.
      ItemOrganizerResult organizerResult = OverlayItemOrganizer.Organize(TimelineUtils.CreateItemDataListFromTimeLineItems(this.Children), this.m_aInsertedItemsInfo, new OverlayItemOrganizer.CheckGetMaxDurationCallback(this.checkGetMaxDuration), false);
      // Cleared right after use, so each insert's gap mode applies to a single pass.
      this.m_aInsertedItemsInfo.Clear();
      this.InvalidateArrange();
      if (organizerResult != null)
      {
        this.m_fTotalDuration = organizerResult.TotalDuration;
        List<ItemData> itemsToInsert = organizerResult.ItemsToInsert;
        if (itemsToInsert != null && itemsToInsert.Count > 0)
        {
          foreach (ItemData itemData in itemsToInsert)
          {
            TimelineBaseItem timelineBaseItem = TimelineItemFactory.CreateItemFromItemData(itemData, true);
            timelineBaseItem.SortIndex = this.SortIndex;
            // Reference items are always appended. All others go to the
            // index that fits their timestamp, or to the end when no index fits (negative result).
            if ((timelineBaseItem.FilterValue & TimelineFilterValues.FilterReferenceItemData) > 0)
            {
              this.Children.Add(timelineBaseItem);
            }
            else
            {
              // A negative best-fit index puts the item at the end here, while InsertItem puts it
              // at the front.
              int num2 = this.FindBestFittingIndexToAddItemAtTimestamp(timelineBaseItem, ThemeItem.ThemePositionEnum.tp_none).bestFitIndex;
              if (num2 < 0)
                num2 = this.GetItemCount();
              this.Children.Insert(num2, timelineBaseItem);
            }
          }
          // The organizer's lists are cleared after use.
          itemsToInsert.Clear();
        }
        List<ItemData> itemsToDelete = organizerResult.ItemsToDelete;
        if (itemsToDelete != null && itemsToDelete.Count > 0)
        {
          this.DeleteItems(itemsToDelete, false);
          itemsToDelete.Clear();
        }
        for (int index1 = 0; index1 < this.Children.Count; ++index1)
        {
          TimelineBaseItem timelineBaseItem = (TimelineBaseItem) this.Children[index1];
          long uniqueId = timelineBaseItem.UniqueId;
          // ItemsOldPositions holds start times from before organizing, and move gets the pixel
          // distance from the new start back to the old one. For example, old 12, new 10 and scale
          // 20 give 40.
          if (organizerResult.ItemsOldPositions.ContainsKey(uniqueId))
            timelineBaseItem.move((organizerResult.ItemsOldPositions[uniqueId] - timelineBaseItem.Data.StartTime) * this.m_fScale, 0.0);
          // Items without an offset in this pass are reset to 0, so an old offset does not linger.
          if (organizerResult.ItemsOverlayOffsets.ContainsKey(uniqueId))
            timelineBaseItem.SetOverlayOffset(organizerResult.ItemsOverlayOffsets[uniqueId]);
          else
            timelineBaseItem.SetOverlayOffset(0.0);
          timelineBaseItem.SetOverlayOffsetScale(this.m_fScale);
          // Only items the organizer resized get a new width, through the time converter.
          if (organizerResult.ResizedItems.Contains(uniqueId))
            timelineBaseItem.Width = Math.Max(GlobalDefines.MinItemScreenWidth, this.m_TimeConverter.TimeToScreenPos(timelineBaseItem.Data.Duration, this.m_fScale, true));
          Panel.SetZIndex(this.Children[index1], timelineBaseItem.zOrder);
        }
      }
      // Sub-track occupancy is rebuilt from scratch on every pass, so stale rectangles from
      // removed or moved items do not block placement.
      TrackInfo trackInfo = this.m_TrackSynchronizer.GetTrackInfo(this.m_nSortIndex);
      if (trackInfo != null)
      {
        for (int index = 0; index < trackInfo.m_SubTracks.Count; ++index)
          trackInfo.m_SubTracks[index].m_OverlayItemPositions.Clear();
      }
      for (int index1 = 0; index1 < this.Children.Count; ++index1)
      {
        TimelineBaseItem timelineBaseItem = (TimelineBaseItem) this.Children[index1];
        // Every item starts on sub-track 0, and only reference items are moved to higher ones
        // below.
        timelineBaseItem.SubTrack = 0;
        if (utils.IsReferenceItem(timelineBaseItem.Data))
        {
          // The rectangle spans the item's time range at a fixed height of 10 from y 0, so any two
          // rectangles overlap vertically and only time decides a collision.
          Rect rect1 = new Rect(timelineBaseItem.Data.StartTime, 0.0, timelineBaseItem.Data.Duration, 10.0);
          bool flag = true;
          int index3 = 0;
          // First fit: sub-tracks of the item's type are tried from 0 upward. An overlap counts
          // only when it exceeds 1E-05 in both width and height, so items that just touch share a
          // sub-track. For example, A [0,5], B [3,8] and C [5,9] give A 0, B 1 and C 0.
          while (flag)
          {
            flag = false;
            SubTrackInfo subTrackInfo = this.GetSubTrackInfo(this.GetTrackTypeForItemType(timelineBaseItem.Type), index3);
            if (subTrackInfo == null)
            {
              // When all existing sub-tracks of the type are taken, a new one is created after the
              // last of that type. It becomes index3, the number already tried.
              SubTrackInfo addSubTrackAtBestPosition = this.AddSubTrackAtBestPosition(this.GetTrackTypeForItemType(timelineBaseItem.Type));
              addSubTrackAtBestPosition.m_OverlayItemPositions.Add(rect1);
              timelineBaseItem.SubTrack = index3;
              break;
            }
            foreach (Rect overlayItemPosition in subTrackInfo.m_OverlayItemPositions)
            {
              Rect rect2 = Rect.Intersect(rect1, overlayItemPosition);
              if (rect2.Width > 1E-05 && rect2.Height > 1E-05)
              {
                flag = true;
                ++index3;
                break;
              }
            }
            if (!flag)
            {
              timelineBaseItem.SubTrack = index3;
              subTrackInfo.m_OverlayItemPositions.Add(rect1);
              break;
            }
          }
        }
      }
      // Runs only after every reference item is placed, so the synchronizer sees the final
      // occupancy of this track.
      this.m_TrackSynchronizer.CleanupEmptySubTracks(this);
      // Listeners are told only when asked and when someone is subscribed; sender is this panel
      // and the args are null.
      if (!bNotifyHandlers || this.OnItemOrganizedHandler == null)
        return;
      this.OnItemOrganizedHandler(this, null);
    }

    /// <summary>
    /// Walks up from the hit visual to the enclosing TimelineBaseItem under this panel. Returns
    /// null when there is none or when none of its filter bits match nFilter.
    /// </summary>
    protected TimelineBaseItem GetTimeLineItemFromVisualItem(DependencyObject o, TimelineFilterValues nFilter)
    {
      TimelineBaseItem timelineBaseItem = utils.FindParentItem<TimelineBaseItem>(o, this);
      if (timelineBaseItem != null && (timelineBaseItem.FilterValue & nFilter) == 0)
        return null;
      return timelineBaseItem;
    }

    /// <summary>
    /// WPF reports hits from top to bottom, so stopping at the first new item that matches yields
    /// the top-most one.
    /// </summary>
    private HitTestResultBehavior CollectSingleItemCallback(HitTestResult result)
    {
      TimelineBaseItem fromVisualItem = this.GetTimeLineItemFromVisualItem(result.VisualHit, this.m_nTempFilter);
      if (fromVisualItem != null && (fromVisualItem.FilterValue & this.m_nTempFilter) > 0 && !this.TemporarilyItemsList.ContainsKey(fromVisualItem.UniqueId))
      {
        this.TemporarilyItemsList.Add(fromVisualItem.UniqueId, fromVisualItem);
        return HitTestResultBehavior.Stop;
      }
      return HitTestResultBehavior.Continue;
    }

    /// <summary>
    /// Keeps going through all hits, collecting each distinct item that matches.
    /// </summary>
    private HitTestResultBehavior CollectItemsCallback(HitTestResult result)
    {
      TimelineBaseItem fromVisualItem = this.GetTimeLineItemFromVisualItem(result.VisualHit, this.m_nTempFilter);
      if (fromVisualItem != null && (fromVisualItem.FilterValue & this.m_nTempFilter) > 0 && !this.TemporarilyItemsList.ContainsKey(fromVisualItem.UniqueId))
        this.TemporarilyItemsList.Add(fromVisualItem.UniqueId, fromVisualItem);
      return HitTestResultBehavior.Continue;
    }

    /// <summary>
    /// Tests a strip 2 * SEARCH_DELTA wide, centered on the x position, over the full panel height.
    /// </summary>
    public TimelineBaseItem GetTopMostTimeLineItemAtXPos(double fScreenXPos, TimelineFilterValues nFilter)
    {
      this.TemporarilyItemsList.Clear();
      this.m_nTempFilter = nFilter;
      VisualTreeHelper.HitTest(this, null, new HitTestResultCallback(this.CollectSingleItemCallback), new GeometryHitTestParameters(new RectangleGeometry(new Rect(fScreenXPos - SEARCH_DELTA, 0.0, 2 * SEARCH_DELTA, this.ActualHeight))));
      if (this.TemporarilyItemsList.Count == 0)
        return null;
      return this.TemporarilyItemsList.Values.First<TimelineBaseItem>();
    }

    protected List<TimelineBaseItem> GetTimeLineItemsAtPoint(Point pt, TimelineFilterValues nFilter)
    {
      this.TemporarilyItemsList.Clear();
      this.m_nTempFilter = nFilter;
      VisualTreeHelper.HitTest(this, null, new HitTestResultCallback(this.CollectItemsCallback), new PointHitTestParameters(pt));
      if (this.TemporarilyItemsList.Count == 0)
        return new List<TimelineBaseItem>();
      // Returns a copy, so the next query clearing the dictionary leaves this list intact.
      return new List<TimelineBaseItem>(this.TemporarilyItemsList.Values);
    }

    protected List<TimelineBaseItem> GetTimeLineItemsAtXRange(double fXPos, double fDistance, TimelineFilterValues nFilter)
    {
      this.TemporarilyItemsList.Clear();
      this.m_nTempFilter = nFilter;
      // The rectangle runs from fXPos - fDistance to fXPos + fDistance over the full panel height.
      VisualTreeHelper.HitTest(this, null, new HitTestResultCallback(this.CollectItemsCallback), new GeometryHitTestParameters(new RectangleGeometry(new Rect(fXPos - fDistance, 0.0, fDistance + fDistance, this.ActualHeight))));
      return new List<TimelineBaseItem>(this.TemporarilyItemsList.Values);
    }

    public TimelineBaseItem GetTopMostTimeLineItemAtPoint(Point pt, TimelineFilterValues nFilter)
    {
      this.TemporarilyItemsList.Clear();
      this.m_nTempFilter = nFilter;
      VisualTreeHelper.HitTest(this, null, new HitTestResultCallback(this.CollectSingleItemCallback), new PointHitTestParameters(pt));
      if (this.TemporarilyItemsList.Count == 0)
        return null;
      return this.TemporarilyItemsList.Values.First<TimelineBaseItem>();
    }

    /// <summary>
    /// Returns the item's top-left corner in panel coordinates. When this panel is not the item's
    /// visual ancestor, it logs a warning and returns (0, 0).
    /// </summary>
    protected Point GetItemStartPoint(TimelineBaseItem item)
    {
      if (this.IsAncestorOf(item))
        return item.TransformToAncestor(this).Transform(new Point(0.0, 0.0));
      InnerItemPanelEx.log.Warning("item is not an ancestor if this, returning default value");
      return new Point(0.0, 0.0);
    }

    /// <summary>
    /// Null when no child has the item's id.
    /// </summary>
    public object GetDataContextFromItemData(ItemData item)
    {
      int childIndexByUniqueId = this.FindChildIndexByUniqueId(item.UniqueId, false, 0);
      if (childIndexByUniqueId >= 0)
        return ((TimelineBaseItem) this.Children[childIndexByUniqueId]).DisplayElement.DataContext;
      return null;
    }

    public bool IsAnyItemAtPos(Point pt, TimelineFilterValues nFilter)
    {
      return this.GetTopMostTimeLineItemAtPoint(pt, nFilter) != null;
    }

    protected double GetItemScreenStartPos(TimelineBaseItem item)
    {
      return this.m_TimeConverter.TimeToScreenPos(item.Data.StartTime, this.m_fScale, true);
    }

    protected double GetItemScreenEndPos(TimelineBaseItem item)
    {
      return this.m_TimeConverter.TimeToScreenPos(item.Data.StartTime + item.Data.Duration, this.m_fScale, true);
    }

    /// <summary>
    /// UpdateLayout runs first so the hit test sees positions after any pending changes. The
    /// timestamp and the distance both go through the time converter, and only items matching
    /// FilterBaseItem are returned.
    /// </summary>
    public List<ItemData> GetTimeLineItemsAtTimeRange(double fTimestamp, double fDistance)
    {
      this.UpdateLayout();
      double x = this.m_TimeConverter.TimeToScreenPos(fTimestamp, this.m_fScale, true);
      double distance = this.m_TimeConverter.TimeToScreenPos(fDistance, this.m_fScale, true);
      List<TimelineBaseItem> itemsAtXrange = this.GetTimeLineItemsAtXRange(x, distance, TimelineFilterValues.FilterBaseItem);
      List<ItemData> itemDataList = new List<ItemData>();
      for (int index = 0; index < itemsAtXrange.Count; ++index)
        itemDataList.Add(itemsAtXrange[index].Data);
      return itemDataList;
    }

    /// <summary>
    /// Same lookup as GetTimeLineItemsAtTimeRange, with a fixed window of SEARCH_DELTA pixels on
    /// each side.
    /// </summary>
    public List<ItemData> GetItemsAtTimestamp(double fTimestamp)
    {
      this.UpdateLayout();
      List<TimelineBaseItem> itemsAtXrange = this.GetTimeLineItemsAtXRange(this.m_TimeConverter.TimeToScreenPos(fTimestamp, this.m_fScale, true), SEARCH_DELTA, TimelineFilterValues.FilterBaseItem);
      List<ItemData> itemDataList = new List<ItemData>();
      for (int index = 0; index < itemsAtXrange.Count; ++index)
        itemDataList.Add(itemsAtXrange[index].Data);
      return itemDataList;
    }

    /// <summary>
    /// Delete paths search InternalChildren, and lookups for reading search Children.
    /// </summary>
    protected int FindChildIndexByUniqueId(long nUniqueId, bool bUseInternalChildrenCollection, int nStartIndex)
    {
      UIElementCollection col = bUseInternalChildrenCollection ? this.InternalChildren : this.Children;
      return TimelineUtils.FindItemIndexByUniqueId(nUniqueId, col, nStartIndex);
    }

    public bool HasItems
    {
      get
      {
        return this.Children.Count > 0;
      }
    }

    public List<ItemData> GetAllItems()
    {
      return TimelineUtils.CreateItemDataListFromTimeLineItems(this.Children);
    }

    /// <summary>
    /// Only a pass with a non-null organizer result updates this value.
    /// </summary>
    public double GetTotalDuration()
    {
      return this.m_fTotalDuration;
    }

    /// <summary>
    /// Does nothing for an unknown id. Otherwise it builds a new visual from the new data but keeps
    /// the old StartTime, puts it at the same index and runs a pass. No insert info is recorded, so
    /// the organizer treats it as an existing item.
    /// </summary>
    public void UpdateItemData(ItemData item)
    {
      int childIndexByUniqueId = this.FindChildIndexByUniqueId(item.UniqueId, false, 0);
      if (childIndexByUniqueId < 0)
        return;
      TimelineBaseItem newItem = TimelineItemFactory.CreateItemFromItemData(item, true);
      newItem.Data.StartTime = ((TimelineBaseItem) this.Children[childIndexByUniqueId]).Data.StartTime;
      newItem.SortIndex = this.SortIndex;
      this.Children.RemoveAt(childIndexByUniqueId);
      this.Children.Insert(childIndexByUniqueId, newItem);
      this.HandleOrganizeItems(true);
    }

    public event EventHandler OnItemOrganizedHandler;

    /// <summary>
    /// Passes all current items' data plus the new item's id and start time. Callers handle a
    /// negative bestFitIndex themselves.
    /// </summary>
    protected utils.fittingResult FindBestFittingIndexToAddItemAtTimestamp(TimelineBaseItem itemToAdd, ThemeItem.ThemePositionEnum preferedInsertPosition)
    {
      return utils.FindBestFittingIndexToAddItemAtTimestamp(TimelineUtils.CreateItemDataListFromTimeLineItems(this.InternalChildren), itemToAdd.Data.UniqueId, itemToAdd.Data.StartTime, preferedInsertPosition);
    }

    /// <summary>
    /// Y offset in scrolled coordinates, the track index, and the sub-track index among all
    /// sub-tracks of that track.
    /// </summary>
    public struct BestFittingPosition
    {
      public double m_fYOffset;
      public int m_nTrackId;
      public int m_nSubTrackId;

      public BestFittingPosition(double fYOffset, int nTrackId, int nSubTrackId)
      {
        this.m_fYOffset = fYOffset;
        this.m_nTrackId = nTrackId;
        this.m_nSubTrackId = nSubTrackId;
      }
    }
  }
}
