using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interfaces;
using System.Windows.Media;
using MovieStudio.TimelinePanel.Events;
using MovieStudio.TimelinePanel.InnerItems;
using MovieStudio.TimelinePanel;
using MovieStudio.Classes;
using MovieStudio;

namespace MovieStudio.StoryboardPanel.InnerItems
{
  /// <summary>
  /// Storyboard reference item panel control
  /// </summary>
  public class StoryboardRefItemPanel : System.Windows.Controls.Panel
  {
    #region Members
    #endregion
    #region Events
    /// <summary>
    /// delegate for the onItemSelectionChanged event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="args"></param>
    public event EventHandler<ItemSelectionChangedEventArgs>  OnItemSelectionChanged;
    /// <summary>
    /// delegate for the onItemsArranged event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="args"></param>
    public event EventHandler<ItemArrangeChangeEventArgs>     OnItemsArranged;
    #endregion
    private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
    #region Constructor
    /// <summary>
    /// constructor
    /// </summary>
    public StoryboardRefItemPanel()
    {
      // BasePanel stays null until the host sets it. TimeToScreenPos falls back until then.
      this.BasePanel                    = null;
      this.ActionControlsEnabled        = true;
      this.AllowDrop                    = true;
    }
    private Dictionary<long, ITimelineItem> TemporarilyItemsList = new Dictionary<long, ITimelineItem>();
    public int SortIndex { get; set; }
    public bool ActionControlsEnabled { get; set; }
    public SplittedStoryboardPanel BasePanel { get; set; }
    public double CurrentHorizontalScrollOffset { get; set; }
    [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]  
    public new UIElementCollection Children { get { throw new System.InvalidOperationException(); } }
    public bool HasItems { get { return base.Children.Count > 0; } }
    #endregion Constructor
    #region Public methods
    /// <summary>
    /// adds a new timeline item to this panel
    /// </summary>
    /// <param name="data">data reference</param>
    /// <param name="bReplaceInteralItem">Enables/disables unique item replacement</param>
    /// <param name="bReorganizeItems">Avoids reorg item arrangement if set to false</param>
    /// <param name="bDisplayErrors">true if error messages should be displayed</param>
    /// <returns>ItemResults</returns>
    public ItemResults AddItem(ItemData data, bool bReplaceInteralItem, bool bReorganizeItems, bool bDisplayErrors)
    {
      ItemResults eResult               = ItemResults.ir_ok;
      StoryboardBaseItem tlitem         = TimelineUtils.ConvertTimelineItemToType<StoryboardBaseItem>(data, ActionControlsEnabled);

      if (null != tlitem)
      {
        // Errors are passed as false here so the message is shown at most once, by the check
        // below.
        eResult = AddItem(tlitem, bReplaceInteralItem, bReorganizeItems, false);
      }
      else
      {
        eResult                         = ItemResults.ir_not_supported;
      }
      if (bDisplayErrors && eResult != ItemResults.ir_ok)
      {
        TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, eResult);
      }
      return eResult;
    }
    /// <summary>
    /// adds a timeline item to this panel
    /// </summary>
    /// <param name="item">item</param>
    /// <param name="bReplaceInteralItem">Enables/disables unique item replacement</param>
    /// <param name="bReorganizeItems">Avoids reorg item arrangement if set to false</param>
    /// <param name="bDisplayErrors">true if error messages should be displayed</param>
    /// <returns>result</returns>
    public ItemResults AddItem(StoryboardBaseItem item, bool bReplaceInteralItem, bool bReorganizeItems, bool bDisplayErrors)
    {
      ItemResults result                = InsertItem(item, base.Children.Count, bReplaceInteralItem, bReorganizeItems);
      if (bDisplayErrors && result != ItemResults.ir_ok)
      {
        TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, result);
      }
      return result;
    }
    public ItemResults InsertItem(StoryboardBaseItem item, int nIndex, bool bReplaceInteralItem, bool bReorganizeItems)
    {
      // Only reference items are accepted. Null or non-reference data returns ir_not_allowed and
      // leaves the children untouched.
      if (null == item || !utils.IsReferenceItem(item.Data))
      {
        return ItemResults.ir_not_allowed;
      }
      if (bReplaceInteralItem)
      {
        // Removal happens before insertion, so nIndex counts in the shortened list. AddItem passes
        // the count taken before removal, and that still appends because of the >= check below.
        int nExistingItemIndex          = FindChildIndexByUniqueId(item.Data.UniqueId, false, 0);
        if (-1 != nExistingItemIndex)
        {
          base.Children.RemoveAt(nExistingItemIndex);
        }
      }
      item.EnableActionControls         = ActionControlsEnabled;
      // Every item in this panel carries SortIndex 0. UpdateItemData keeps the same rule.
      item.Data.SortIndex               = 0;
      // Out-of-range indexes are clamped. Example: with 3 children, nIndex 7 appends at 3 and
      // nIndex -2 inserts at 0.
      if (base.Children.Count <= nIndex)
      {
        base.Children.Add(item);
      }
      else if (nIndex < 0)
      {
        base.Children.Insert(0, item);
      }
      else
      {
        base.Children.Insert(nIndex, item);
      }

      if (bReorganizeItems && null != BasePanel)
      {
        BasePanel.HandleOrganizeItems(true);
      }
      
      return ItemResults.ir_ok;
    }
    public void RemoveAllItems(bool bReorganizeItems)
    {
      base.Children.Clear();
      if (bReorganizeItems && null != BasePanel)
      {
        BasePanel.HandleOrganizeItems(true);
      }
    }
    /// <summary>
    /// Deletes the item from this panel with the uniqueid of the given data
    /// </summary>
    /// <param name="data">data of the item</param>
    public void DeleteItem(ItemData data)
    {
      if (!MovieStudio.Classes.utils.IsReferenceItem(data))
      {
        return;
      }
      // Only the first child with this UniqueId is removed. No reorganize is triggered here.
      int idx                       = FindChildIndexByUniqueId(data.UniqueId, false, 0);
      if (idx >= 0)
      {
        base.Children.RemoveAt(idx);
      }
    }

    public bool DeleteReferenceItemsForParentUniqueId(long nParentID)
    {
      // The targets are collected before any removal, so deleting does not disturb the list being
      // walked. Each DeleteItem then looks its item up again by UniqueId.
      List<ItemData> itemstodelete        = TimelineUtils.GetReferenceItemsByUniqueId(nParentID, base.Children);
      if (null == itemstodelete || itemstodelete.Count < 1)
      {
        return false;
      }
      foreach (ItemData data in itemstodelete)
      {
        DeleteItem(data);
      }
      return true;
    }
    /// <summary>
    /// updates the given item data in this panel
    /// </summary>
    /// <param name="item">itemdata</param>
    public void UpdateItemData(ItemData item)
    {
      int idx                       = FindChildIndexByUniqueId(item.UniqueId, false, 0);
      if (idx < 0)
      {
        return;
      }
      StoryboardBaseItem tlitem     = TimelineUtils.ConvertTimelineItemToType<StoryboardBaseItem>(item, ActionControlsEnabled);
      // The replacement keeps the start time of the child already on screen, so a StartTime in the
      // incoming data is ignored.
      tlitem.Data.StartTime         = ((StoryboardBaseItem)base.Children[idx]).Data.StartTime;
      tlitem.Data.SortIndex         = 0;
      // Removing and reinserting at the same index keeps the item's place among the children.
      base.Children.RemoveAt(idx);
      base.Children.Insert(idx, tlitem);
      if (null != this.BasePanel)
      {
        this.BasePanel.HandleOrganizeItems(true);
      }
    }
    /// <summary>
    /// Returns the absolute positionn of the given timestamp in seconds
    /// </summary>
    /// <param name="fTimeStamp">the timestamp in seconds</param>
    /// <param name="bReturnAbsolutePosition">true if absolute screen position should be returned, false if its should use the scroll offset</param>
    /// <returns>the absolute position in x</returns>
    public double TimeToScreenPos(double fTimeStamp, bool bReturnAbsolutePosition)
    {
      if (null != this.BasePanel)
      {
        return BasePanel.TimeToScreenPos(fTimeStamp, bReturnAbsolutePosition);
      }
      else
      {
        // Without a BasePanel the position is the constant 1.0, whatever the timestamp. Example:
        // in relative mode with scroll offset 40, the result is -39.
        double fxpos                    = 1.0;
        if (!bReturnAbsolutePosition)
        {
          fxpos                        -= this.CurrentHorizontalScrollOffset;
        }
        return fxpos;
      }
    }
    /// <summary>
    /// MeasureOverride for layout purposes
    /// </summary>
    /// <param name="availableSize">size</param>
    /// <returns>measure result</returns>
    protected override Size MeasureOverride(Size availableSize)
    {
      double fMaxHeight                 = 0.0;
      double fMaxWidth                  = 0.0;
      foreach (StoryboardBaseItem item in this.InternalChildren)
      {
        item.Measure(new Size(item.Data.Duration, availableSize.Height));
        item.UpdateItemWidth(TimeToScreenPos);
        fMaxHeight                      = Math.Max(fMaxHeight, item.DesiredSize.Height);
        fMaxWidth                       = Math.Max(fMaxWidth, item.PreferredWidth );
      }
      return new Size(fMaxWidth, fMaxHeight); 
    }
    /// <summary>
    /// ArrangeOverride for layout purposes
    /// </summary>
    /// <param name="finalSize">final size</param>
    /// <returns>finalsize</returns>
    protected override Size ArrangeOverride( Size finalSize )
    {
      List<Rect> childpositionslist     = new List<Rect>();
      double fMaxBottom                 = 0.0;
      foreach (StoryboardBaseItem item in this.InternalChildren)
      {
        ItemData data                   = item.Data;
        Rect ChildRect                  = new Rect(TimeToScreenPos(data.StartTime, true), GlobalDefines.timeline_item_y_offset, item.PreferredWidth, item.DesiredSize.Height);
        if (utils.IsReferenceItem(data))
        {
          bool bOverlapping             = true;
          // Each shift restarts the scan over all placed rectangles, because the new position may
          // hit one that was already checked. Example: A is placed at y=10 with height 30. B
          // overlaps A and moves to y=40. If B then hits C at y=40, it moves again by C's height.
          while (bOverlapping)
          {
            bOverlapping                = false;
            foreach (Rect childrect in childpositionslist)
            {
              Rect intersection         = Rect.Intersect(ChildRect, childrect);
              // The tolerance means rectangles that only touch edges are not an overlap, so an
              // item starting exactly where another ends stays on the same row.
              if (intersection.Width > 1e-05 && intersection.Height > 1e-05)
              {
                bOverlapping            = true;
                // The rectangle moves down by the height of the rectangle it hit, not by its own
                // height.
                ChildRect.Offset(0f, childrect.Height);
                break;
              }
            }
          }
          // Only reference items are recorded. Any other item is never shifted and never pushes a
          // later item down.
          childpositionslist.Add(ChildRect);
        }

        // The lowest bottom edge is reported through OnItemsArranged. It includes shifted rows, so
        // the host can fit the stacked height.
        if (ChildRect.Bottom > fMaxBottom)
        {
          fMaxBottom                    = ChildRect.Bottom;
        }
        // The arranged width is never below splittedstoryboard_item_minwidth, even when
        // PreferredWidth is smaller or zero.
        item.Arrange(new Rect(new Point(ChildRect.Left, ChildRect.Top),
                              new Size(Math.Max(GlobalDefines.splittedstoryboard_item_minwidth, ChildRect.Width), ChildRect.Height)));
      }

      if (null != OnItemsArranged)
      {
        OnItemsArranged(this, new ItemArrangeChangeEventArgs(fMaxBottom));
      }
      return finalSize;
    }
    internal void HandleOnPreviewMouseLeftButtonUp(bool bDragDropActionEnded, List<ITimelineItem> itemsAtMousePos)
    {
      if (bDragDropActionEnded)
      {
        // Nothing is under the cursor and no modifier is held, so every item is deselected and
        // listeners are notified.
        UpdateSelections(null, false, false, false);
      }
      else if (m_bDragSelection)
      {
        bool bCtrl                        = (Keyboard.Modifiers & ModifierKeys.Control) > 0;
        bool bShift                       = (Keyboard.Modifiers & ModifierKeys.Shift) > 0;
        // With a modifier held on release, the selection made on mouse-down stands.
        if (!bCtrl && !bShift)
        {
          UpdateSelections(itemsAtMousePos, bCtrl, bShift, false);
        }
      }
      // Reset on every release, so drag selection applies only to the press that armed it.
      m_bDragSelection                    = false;
    }
    protected ITimelineItem GetItemFromVisualItem(DependencyObject o, TimelineFilterValues nFilter)
    {
      ITimelineItem item = utils.FindParentItem<ITimelineItem>(o, this);
      if (item != null && (item.FilterValue & nFilter) == 0)
      {
        item = null;
      }
      return item;
    }
    // Process hit-testing and return "Stop"
    private HitTestResultBehavior CollectSingleItemCallback(HitTestResult result)
    {
      ITimelineItem item = GetItemFromVisualItem(result.VisualHit, m_nTempFilter);
      // Stop keeps only the first new match. WPF hit testing visits visuals top-most first, so
      // that match is the top-most item. The key check matters because several visuals of one item
      // resolve to the same UniqueId, and Dictionary.Add would throw on a duplicate key.
      if (null != item && ((item.FilterValue & m_nTempFilter) > 0) && !TemporarilyItemsList.Keys.Contains(item.UniqueId))
      {
        TemporarilyItemsList.Add(item.UniqueId, item);
        return HitTestResultBehavior.Stop;
      }
      return HitTestResultBehavior.Continue;
    }
    /// <summary>
    /// The filter and TemporarilyItemsList are shared by every hit-test method. Each one sets them
    /// before its HitTest and clears them afterwards, so these calls must not overlap.
    /// </summary>
    private TimelineFilterValues m_nTempFilter;
    // Process hit-testing and return "Continue"  // collect all items
    private HitTestResultBehavior CollectItemsCallback(HitTestResult result)
    {
      ITimelineItem item = GetItemFromVisualItem(result.VisualHit, m_nTempFilter);
      if (null != item && ((item.FilterValue & m_nTempFilter) > 0) && !TemporarilyItemsList.Keys.Contains(item.UniqueId))
      {
        TemporarilyItemsList.Add(item.UniqueId, item);
      }
      return HitTestResultBehavior.Continue;
    }
    /// <summary>
    /// retrieves a top most item at the given x screen position
    /// </summary>
    /// <param name="fScreenXPos">screenposition</param>
    /// <param name="bIsAbsoluteScreenPosGiven">true if xpos scroll offset is already included, false if its an relative offset to the panel</param>
    /// <param name="nFilter">filter for the item to retrieve</param>
    /// <returns>null if nothing has been found, otherwise specified timeline item</returns>
    protected ITimelineItem DoGetTopMostItemAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter)
    {
      TemporarilyItemsList.Clear();
      m_nTempFilter                     = nFilter;
      double fSearchDelta               = SEARCH_DELTA;
      if (!bIsAbsoluteScreenPosGiven)
      {
        // This converts a panel-relative x to absolute. Example: x 150 with scroll offset 500
        // gives 650.
        fScreenXPos                    += this.CurrentHorizontalScrollOffset;
      }

      // Perform the hit test using a RectangleGeometry and the CollectSingleItemCallback callback
      RectangleGeometry HitArea         = new RectangleGeometry(new Rect(fScreenXPos - fSearchDelta, 0.0f, fSearchDelta * 2.0 , this.ActualHeight ) );
      VisualTreeHelper.HitTest(this, null, new HitTestResultCallback(CollectSingleItemCallback), new GeometryHitTestParameters(HitArea));
      if (TemporarilyItemsList.Count == 0)
      {
        return null;
      }
      ITimelineItem item                = TemporarilyItemsList.Values.First();
      TemporarilyItemsList.Clear();
      return item;
    }
    
    internal List<ITimelineItem> GetItemsAtPoint(Point pt, TimelineFilterValues nFilter)
    {
      TemporarilyItemsList.Clear();
      m_nTempFilter                     = nFilter;
      VisualTreeHelper.HitTest(this, null, new HitTestResultCallback(CollectItemsCallback), new PointHitTestParameters(pt));
      if (TemporarilyItemsList.Count == 0)
      {
        return new List<ITimelineItem>();
      }
      List<ITimelineItem> itemsResult   = new List<ITimelineItem>(TemporarilyItemsList.Values);
      TemporarilyItemsList.Clear();
      return itemsResult;
    }

    public List<ITimelineItem> GetItemsAtXRange(double fXPos, double fDistance, TimelineFilterValues nFilter)
    {
      TemporarilyItemsList.Clear();
      m_nTempFilter                     = nFilter;
      // The strip spans fXPos ± fDistance.
      RectangleGeometry HitArea         = new RectangleGeometry(new Rect(fXPos - fDistance, 0.0f, fDistance + fDistance , this.ActualHeight ) );
      VisualTreeHelper.HitTest(this, null, new HitTestResultCallback(CollectItemsCallback), new GeometryHitTestParameters(HitArea));
      List<ITimelineItem> itemsResult   = new List<ITimelineItem>(TemporarilyItemsList.Values);
      TemporarilyItemsList.Clear();
      return itemsResult;
    }

    /// <summary>
    /// searches for an item at the given point
    /// </summary>
    /// <param name="pt">point</param>
    /// <param name="nFilter">filter set for item to search</param>
    /// <returns>The search item, otherwise null</returns>
    protected ITimelineItem DoGetTopMostItemAtPoint(Point pt, TimelineFilterValues nFilter)
    {
      TemporarilyItemsList.Clear();
      m_nTempFilter = nFilter;
      VisualTreeHelper.HitTest(this, null, new HitTestResultCallback(CollectSingleItemCallback), new PointHitTestParameters(pt));
      if (TemporarilyItemsList.Count == 0)
      {
        return null;
      }
      ITimelineItem item                = TemporarilyItemsList.Values.First();
      TemporarilyItemsList.Clear();
      return item;
    }
    public List<ItemData> GetTimeLineItemsAtTimeRange(double fTimestamp, double fDistance)
    {
      // UpdateLayout comes first so hit testing sees positions from any pending add, move or
      // reorganize.
      UpdateLayout();
      double fLeftPos                   = BasePanel.TimeToScreenPos(fTimestamp, true);
      double fRightPos                  = BasePanel.TimeToScreenPos(fTimestamp + fDistance, true);
      List<ITimelineItem> ItemsAtLeftPos = GetItemsAtXRange(fLeftPos, fRightPos - fLeftPos, TimelineFilterValues.FilterBaseItem);
      List<ItemData> resultItems        = new List<ItemData>();
      for (int i = 0; i < ItemsAtLeftPos.Count; i++)
      {
        resultItems.Add(ItemsAtLeftPos[i].Data);
      }
      return resultItems;
    }
    /// <summary>
    /// method to get the timeitems at the given timestamp.
    /// </summary>
    /// <param name="fTimestamp">the timestamp in seconds</param>
    /// <returns></returns>
    public List<ItemData> GetItemsAtTimestamp(double fTimestamp)
    {
      UpdateLayout();
      // SEARCH_DELTA makes a 6-pixel strip around the scroll-relative cursor position.
      List<ITimelineItem> ItemsAtTime   = GetItemsAtXRange(TimeToScreenPos(fTimestamp, false), SEARCH_DELTA, TimelineFilterValues.FilterBaseItem);
      List<ItemData> resultItems        = new List<ItemData>();
      for (int i = 0; i < ItemsAtTime.Count; i++)
      {
        resultItems.Add(ItemsAtTime[i].Data);
      }
      return resultItems;
    }
    /// <summary>
    /// finds the index of the item with the given uniqueid in this panel
    /// </summary>
    /// <param name="nUniqueId">the unique id</param>
    /// <param name="bUseInternalChildrenCollection">true if the internal children collection should be searched</param>
    /// <param name="nStartIndex">the index to start the search at</param>
    /// <returns>the index of the item with the given uniqueid, otherwise -1</returns>
    protected int FindChildIndexByUniqueId(long nUniqueId, bool bUseInternalChildrenCollection, int nStartIndex)
    {
      UIElementCollection items               = bUseInternalChildrenCollection ? this.InternalChildren : base.Children;
      return TimelineUtils.FindItemIndexByUniqueId(nUniqueId, items, nStartIndex);
    }
    private ITimelineItem getFirstIdenticalItemType(ITimelineItem refitem, List<ITimelineItem> Items)
    {
      if (null == Items || Items.Count == 0)
      {
        return null;
      }
      foreach (ITimelineItem item in Items)
      {
        // Only reference-or-not is compared here, not the full selection type.
        if (utils.IsReferenceItem(refitem.Data) == utils.IsReferenceItem(item.Data))
        {
          return item;
        }
      }
      return null;
    }
    /// <summary>
    /// returns the number of items in this panel
    /// </summary>
    /// <returns>the number of items in this panel</returns>
    public int GetItemCount()
    {
      return base.Children.Count;
    }
    /// <summary>
    /// Finds an item identified by the given uniquied
    /// </summary>
    /// <param name="nUniqueId">the unique id</param>
    /// <returns>the item with the given unique, otherwise null</returns>
    public StoryboardBaseItem FindItemByUniqueId(long nUniqueId)
    {
      int nIndex              = FindChildIndexByUniqueId(nUniqueId, false, 0);
      if (nIndex >= 0)
      {
        return TimelineUtils.ConvertTimelineItemToType<StoryboardBaseItem>(base.Children[nIndex]);
      }
      return null;
    }
    public void MoveRefItemsWithParent(long nParentUniqueId, double fOldStartTime, double fNewStartTime)
    {
      List<ItemData> itemstomove        = TimelineUtils.GetReferenceItemsByUniqueId(nParentUniqueId, base.Children);
      if (null == itemstomove || itemstomove.Count < 1)
      {
        return;
      }
      foreach (ItemData data in itemstomove)
      {
        // Each reference item keeps its distance from the parent's start. Example: parent moves
        // from 10 to 15, so an item at 12 goes to 17.
        double delta                    = data.StartTime - fOldStartTime;
        data.StartTime                  = fNewStartTime + delta;
      }
      // Both are invalidated so widths are remeasured and rows restacked for the new times.
      InvalidateMeasure();
      InvalidateArrange();
    }
    /// <summary>
    /// handles layout of overlapping items
    /// </summary>
    /// <param name="organizerResults"></param>
    public void HandleRefItemPropertiesInOrganizeResults(ItemOrganizerResult organizerResults)
    {
      if (null == organizerResults || null == BasePanel)
      {
        return;
      }
      InvalidateArrange();
      // mirror positions to graphical item representations
      for (int i = 0; i < base.Children.Count; i++)
      {
        StoryboardBaseItem stroyboarditem = (StoryboardBaseItem)base.Children[i];
        long ID                         = stroyboarditem.UniqueId;
        if (organizerResults.ItemsOldPositions.ContainsKey(ID))
        {
          // The delta is the old screen position minus the new one. Example: old 100 and new 140
          // pass -40 to move.
          double fXDelta            = BasePanel.TimeToScreenPos(organizerResults.ItemsOldPositions[ID], true);
          fXDelta                  -= BasePanel.TimeToScreenPos(stroyboarditem.Data.StartTime, true);
          stroyboarditem.move(fXDelta, 0.0);
        }
        stroyboarditem.UpdateItemWidth(BasePanel.TimeToScreenPos);
        ChangeZIndex(stroyboarditem, stroyboarditem.zOrder);
      }
    }
    
    /// <summary>
    /// ChangeZIndex
    /// </summary>
    /// <param name="item"></param>
    /// <param name="value"></param>
    public void ChangeZIndex(StoryboardBaseItem item, int value)
    {
      // The stored ZIndex is zOrder × 100. Example: zOrder 2 gives ZIndex 200.
      Panel.SetZIndex(item, value * 100);
    }
#endregion
    #region selection handling
    private bool m_bDragSelection       = false;
    public void SetDragSelectionPossible(bool bIsDragSelectionPossible)
    {
      m_bDragSelection                  = bIsDragSelectionPossible;
    }
    public void UpdateSelections(List<ITimelineItem> ItemsAtMousePos, bool bCtrl, bool bShift, bool bMouseDown, bool bNotifyListeners = true)
    {
      ITimelineItem nTopMostItemUnderCursor = null;
      if (null != ItemsAtMousePos && ItemsAtMousePos.Count > 0)        
      {
        nTopMostItemUnderCursor         = ItemsAtMousePos[0];
      }
      // A plain mouse-down on an item that is already selected only arms drag selection and keeps
      // the current selection. HandleOnPreviewMouseLeftButtonUp then settles it on release.
      if (bMouseDown && !bShift && !bCtrl && null != nTopMostItemUnderCursor && nTopMostItemUnderCursor.Selected)
      {
        m_bDragSelection                = true;
        return;
      }
      // The anchor for shift ranges is reset when there is no anchor, nothing is under the cursor,
      // or no modifier is held.
      if (null == m_FirstSelectedItem || null == nTopMostItemUnderCursor || (!bShift && !bCtrl))
      {
        m_FirstSelectedItem             = nTopMostItemUnderCursor;
      }
      
      // A ctrl-click on an item of a different selection type restarts the selection there and
      // clears every other item, so a ctrl selection never mixes types.
      if (null != m_FirstSelectedItem && null != ItemsAtMousePos && ItemsAtMousePos.Count > 0 && bCtrl && !TimelineUtils.IsSameSelectionType(m_FirstSelectedItem, ItemsAtMousePos[0]))
      {
        m_FirstSelectedItem             = ItemsAtMousePos[0];
        nTopMostItemUnderCursor         = m_FirstSelectedItem;
        for (int i = 0; i < base.Children.Count; i++)
        {
          ITimelineItem item            = (ITimelineItem)base.Children[i];
          if (item != nTopMostItemUnderCursor)
          {
            item.Selected               = false;
          }
        }
      }

      // A shift-click of a different type ranges to the first hit item whose reference state
      // matches the anchor. If no hit item matches, it falls back to a single selection.
      if (null != m_FirstSelectedItem && null != ItemsAtMousePos && ItemsAtMousePos.Count > 0 && bShift && !TimelineUtils.IsSameSelectionType(m_FirstSelectedItem, ItemsAtMousePos[0]))
      {
        ITimelineItem firstItemofSameType           = getFirstIdenticalItemType(m_FirstSelectedItem, ItemsAtMousePos);
        if (null == firstItemofSameType)
        {
          m_FirstSelectedItem           = ItemsAtMousePos[0];
          nTopMostItemUnderCursor       = m_FirstSelectedItem;
          // This path always notifies listeners with -2, whatever bNotifyListeners says.
          ForceSingleItemSelection(nTopMostItemUnderCursor, true, true);
          return;
        }
        nTopMostItemUnderCursor         = firstItemofSameType;
      }

      if (bShift)
      {
        // The range runs from the earlier start to the later end, and both bounds are exclusive.
        // An item of the anchor's type is selected when its start or its end lies strictly inside.
        // Example: anchor 10–15 and target 20–25 give range 10–25. An item at 12–14 is selected;
        // one at 25–30 is not.
        double fStartTime               = Math.Min(m_FirstSelectedItem.Data.StartTime, nTopMostItemUnderCursor.Data.StartTime);
        double fEndTime                 = Math.Max((m_FirstSelectedItem.Data.StartTime + m_FirstSelectedItem.Data.Duration), nTopMostItemUnderCursor.Data.EndTime);
        for (int i = 0; i < base.Children.Count; i++)
        {
          ITimelineItem item            = (ITimelineItem)base.Children[i];
          item.Selected                 = ((item.Data.StartTime > fStartTime && item.Data.StartTime < fEndTime) || (item.Data.EndTime > fStartTime && item.Data.EndTime < fEndTime)) &&
                                          TimelineUtils.IsSameSelectionType(item, m_FirstSelectedItem);
        }
        if (bNotifyListeners && null != OnItemSelectionChanged)
        {
          OnItemSelectionChanged(this, new ItemSelectionChangedEventArgs(SortIndex, false));
        }
        return;
      }
      for (int i = 0; i < base.Children.Count; i++)
      {
        ITimelineItem item                = (ITimelineItem)base.Children[i];
        if (item == nTopMostItemUnderCursor)
        {
          // With ctrl the clicked item toggles, and other items stay as they are. Without ctrl,
          // the clicked item is selected and all others are cleared.
          item.Selected                   = (bCtrl ? (!item.Selected && TimelineUtils.IsSameSelectionType(item, m_FirstSelectedItem)) :
                                                     TimelineUtils.IsSameSelectionType(item, m_FirstSelectedItem));
        }
        else if (!bCtrl)
        {
          item.Selected                 = false;
        }
      }
      if (bNotifyListeners && null != OnItemSelectionChanged)
      {
        OnItemSelectionChanged(this, new ItemSelectionChangedEventArgs(SortIndex, false));
      }
    }
    #endregion
    /// <summary>
    /// This method forces all items to be updated
    /// </summary>
    /// <param name="fCursorTimePosition">the cursor time position</param>
    /// <param name="bMouseMove">true if the cursor was moved by the mouse</param>
    /// <param name="bMouseClick">true if the cursor was set by a mouse click</param>
    public void UpdateItemsOnCursorPositionChanged(double fCursorTimePosition, bool bMouseMove, bool bMouseClick)
    {
      if(bMouseClick)
      {
        bool bTransitionAtTimeStamp        = false;
        // The transition check runs now, before dispatch, and its result is passed to every item.
        List<ItemData> itemsattimestamp    = GetItemsAtTimestamp(fCursorTimePosition);
        foreach(ItemData data in itemsattimestamp)
        {
          if(data is TransitionItemData)
          {
            bTransitionAtTimeStamp         = true;
            break;
          }
        }
        
        // The per-item update is queued on the dispatcher with the values captured here. It
        // reaches whatever children exist when it runs. Mouse moves without a click update
        // nothing.
        Dispatcher.BeginInvoke(new Action<double, bool, bool, bool>((_fTime, _bMouseMove, _bMouseClick, _bTransitionAtTimeStamp) => {
          
          foreach(StoryboardBaseItem item in base.Children)
          {
            item.UpdateActionControlsOnCursorPositionChanged(_fTime, _bMouseMove, _bMouseClick, _bTransitionAtTimeStamp);
          }
        }), fCursorTimePosition, bMouseMove, bMouseClick, bTransitionAtTimeStamp);
      }
    }
    public bool CheckIsItemDraggableAndUpdateHovers(ITimelineItem hoveredItem, double fAbsPosXOnThisPanel, ref bool bCuttingPossible)
    {
      bool bIsDraggable               = false;
      bCuttingPossible                = false;
      for(int i = 0; i < base.Children.Count; i++)
      {
        StoryboardBaseItem item       = (StoryboardBaseItem)base.Children[i];
        item.IsHovered                = (item == hoveredItem);
        if (item.IsHovered)
        {
          double fXEnd                = TimeToScreenPos(item.Data.EndTime, true);
          double fXStart              = TimeToScreenPos(item.Data.StartTime, true);
          // The end edge is tested before the start, so on an item narrower than twice
          // SNAP_CUT_DELTA the end edge wins.
          if( Math.Abs(fXEnd - fAbsPosXOnThisPanel) < GlobalDefines.SNAP_CUT_DELTA)
          {
            item.CutPosition          = TimelineCutPositions.CutPosition_End;
            bCuttingPossible          = true;
          }
          else if (Math.Abs(fXStart - fAbsPosXOnThisPanel) < GlobalDefines.SNAP_CUT_DELTA)
          {
            item.CutPosition          = TimelineCutPositions.CutPosition_Start;
            bCuttingPossible          = true;
          }
          else
          {
            item.CutPosition          = TimelineCutPositions.CutPosition_None;
          }
          // The result is true whenever hoveredItem is one of this panel's children. Being near a
          // cut edge does not change it.
          bIsDraggable                = true;
          ChangeZIndex(item, item.zOrder);
        }
        else
        {
          // Every item that is not hovered has its cut position cleared, so at most one item shows
          // a cut edge.
          item.CutPosition            = TimelineCutPositions.CutPosition_None;
        }
      }
      return bIsDraggable;
    }

    public List<ITimelineItem> GetSelectedItems(bool bCloneItems)
    {
      List<ITimelineItem> selectedlist    = new List<ITimelineItem>();
      foreach (ITimelineItem item in InternalChildren)
      {
        if(item.Selected)
        {
          if (bCloneItems)
          {
            selectedlist.Add((ITimelineItem)item.Clone());
          }
          else
          {
            selectedlist.Add(item);
          }
        }
      }
      return selectedlist;
    }
    public List<ItemData> GetAllItems()
    {
      return TimelineUtils.CreateItemDataListFromTimeLineItems(base.Children);
    }
    public void ForceSingleItemSelection(ITimelineItem itemToSelect, bool bNeedSingleItemOnly, bool bNotifyListeners = true)
    {
      for(int i = 0; i < base.Children.Count; i++)
      {   
        ITimelineItem item                = (ITimelineItem)base.Children[i];
        if (bNeedSingleItemOnly)
        {
          item.Selected                   = (item == itemToSelect);
        }
        else
        {
          // Without bNeedSingleItemOnly the item is added to the existing selection, not swapped
          // in for it.
          item.Selected                 = (item == itemToSelect || item.Selected);
        }
      }
      if (bNotifyListeners && null != OnItemSelectionChanged)
      {
        // -2 is sent here in place of SortIndex.
        OnItemSelectionChanged(this, new ItemSelectionChangedEventArgs(-2, bNeedSingleItemOnly));
      }
    }
    #region help functions
    private const int SEARCH_DELTA      = 3;
    /// <summary>
    /// retrieves a top most item at the given x screen position
    /// </summary>
    /// <param name="fScreenXPos">screenposition</param>
    /// <param name="bIsAbsoluteScreenPosGiven">true if xpos scroll offset is already included, false if its an relative offset to the panel</param>
    /// <param name="nFilter">filter for the item to retrieve</param>
    /// <returns>null if nothing has been found, otherwise specified timeline item</returns>
    public ITimelineItem GetTopMostItemAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter)
    {
      return DoGetTopMostItemAtXPos(fScreenXPos, bIsAbsoluteScreenPosGiven, nFilter);
    }
    /// <summary>
    /// searches for an item at the given point
    /// </summary>
    /// <param name="pt">point</param>
    /// <param name="nFilter">filter set for item to search</param>
    /// <returns>The search item, otherwise null</returns>
    public ITimelineItem GetTopMostItemAtPoint(Point pt, TimelineFilterValues nFilter)
    {
      return DoGetTopMostItemAtPoint(pt, nFilter);
    }
    /// <summary>
    /// retrieves the items at the given x position
    /// </summary>
    /// <param name="fScreenXPos"></param>
    /// <param name="bIsAbsoluteScreenPosGiven"></param>
    /// <param name="nFilter"></param>
    /// <returns></returns>
    public List<ITimelineItem> GetItemsAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter)
    {
      if (!bIsAbsoluteScreenPosGiven)
      {
        fScreenXPos                    += this.CurrentHorizontalScrollOffset;
      }
      return GetItemsAtXRange(fScreenXPos, SEARCH_DELTA, nFilter);
    }
    
    #endregion

    #region Attributes
    private ITimelineItem m_FirstSelectedItem             = null;
     #endregion
  }
}
