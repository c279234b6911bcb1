using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Common.Logging.Interfaces;
using Common.Logging.Classes;

using MovieStudio.Interop.ItemData;
using static MovieStudio.Interop.ThemeXml.ThemeItem;
using MovieStudio.Classes;

namespace MovieStudio.TimelinePanel.InnerItems
{
	public class InnerItemPanel : Panel
	{
		// statics
		private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
		protected const int SEARCH_DELTA = 3; // px
		
		protected double m_fScale = 1.0;
		private bool m_bBlockUpdate = false;
		private double m_fTotalDuration = 0;
        // Filters 
        private TimelineFilterValues m_nTempFilter;

        private Dictionary<long, TimelineBaseItem> TemporarilyItemsList = new Dictionary<long, TimelineBaseItem>();

        protected Dictionary<long, InsertedItemInfo> m_aInsertedItemsInfo = new Dictionary<long, InsertedItemInfo>();

        // handlers to be notified, when this tracks items changes due to the workings of the OverlayItemOrganizer
        public event OverlayItemOrganizer.CheckGetMaxDurationCallback OnCheckGetMaxDuration;
        public event EventHandler OnItemOrganizedHandler;

        private bool m_bActionControlsEnabled;
        private bool m_bRemoveGapsOnOrganize;
        private int m_nTrackIndex;
		
        // ctor
        public InnerItemPanel(bool bActionControlsEnabled, bool bRemoveGapsOnOrganize, int nTrackIndex = 0)
        {            
            this.m_bActionControlsEnabled = bActionControlsEnabled;
            this.m_bRemoveGapsOnOrganize = bRemoveGapsOnOrganize;
            this.TrackIndex = nTrackIndex;
            this.Children.Clear();
            m_aInsertedItemsInfo.Clear();
        }

        public int TrackIndex
        {
            get { return m_nTrackIndex; }
            set 
            {
                // An unchanged index returns early, so children are only re-tagged on a real
                // change.
                if (m_nTrackIndex == value)
                    return;
                
                m_nTrackIndex = value;

                // make sure to set new index to all children
                foreach (TimelineBaseItem item in this.Children)
                    item.SortIndex = m_nTrackIndex;
            }
        }
	    
	    public void BeginUpdate()
		{
			m_bBlockUpdate = true;
		}
		
		/// <summary>
		/// There is no nesting count: one EndUpdate ends every BeginUpdate and always runs an
		/// organize pass.
		/// </summary>
		public void EndUpdate(bool bNotifyReorganizeListeners)
		{
			m_bBlockUpdate = false;
			this.HandleOrganizeItems(bNotifyReorganizeListeners);
		}

        public int GetItemCount()
        {
            return Children.Count;
        }

		/// <summary>
		/// Returns true only when linked reference items were removed as well. Removing the item
		/// alone returns false, and so does an item that is not found.
		/// </summary>
		protected bool DeleteItemAndReferences(ItemData item)
		{
            bool bReferencesRemoved = false;
            long nUniqueIdToLookFor = 0;

            // first find item itself
            int nIndex = FindChildIndexByUniqueId(item.UniqueId, true);
            if (nIndex >= 0)
            {
                nUniqueIdToLookFor = item.UniqueId;
                InternalChildren.RemoveAt(nIndex);
            }

            // search for any references...
            if (nUniqueIdToLookFor != 0)
            {
				// loop reverse, to remove any referencing items as well!
				for (int i = InternalChildren.Count-1; i >= 0; i--)
				{
                    ItemData idata2 = ((TimelineBaseItem)InternalChildren[i]).Data;
                    if (utils.IsReferenceItem(idata2))
					{
                        IReferenceItemData idata = idata2 as IReferenceItemData;
                        if (idata.ReferenceId == nUniqueIdToLookFor)
                        {
                            bReferencesRemoved = true;
                            InternalChildren.RemoveAt(i);
                        }
					}
				}
            }

            return bReferencesRemoved;
        }
		
		/// <summary>
		/// deletes a list of items
		/// </summary>
		/// <param name="ItemsToDelete">a list of items to delete</param>
		/// <param name="bReorganizeItems">flag, if the items are to be reorganied after deletion</param>
		public void DeleteItems(List<ItemData> ItemsToDelete, bool bReorganizeItems)
		{
            bool bReferencesDeleted = false;
			foreach (ItemData item in ItemsToDelete)
                bReferencesDeleted |= this.DeleteItemInternal(item, bReorganizeItems);

            // hint, if items were deleted
            if (bReferencesDeleted)
                TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_additional_items_deleted);
		}

		private bool DeleteItemInternal(ItemData item, bool bReorganizeItems)
		{
			bool bReferencesDeleted = this.DeleteItemAndReferences(item);
			
			// loop items again, to remove all items that do not pass new item validation...
			bool bAgainToCheck = true;
			// Each deletion can make other items invalid. The scan restarts from the end after
			// every removal, because indexes shift and an earlier check may no longer hold. The
			// loop ends only after a full pass removes nothing, or when the panel is empty.
			while (bAgainToCheck && InternalChildren.Count > 0)
			{
				bAgainToCheck = false;
				for (int idx = InternalChildren.Count-1; idx >= 0; idx--)
				{
					if (!TimelineUtils.IsActualItemAllowedDetail(idx, InternalChildren))
					{
						bAgainToCheck = true;
						bReferencesDeleted = true;
						// Any cascaded removal counts as deleted references, so the caller shows
						// the additional-items message.
						this.DeleteItemAndReferences(((TimelineBaseItem)Children[idx]).Data);
						break;
					}
				}
			}
			
			// now, reorganize everything
			if (bReorganizeItems)
				HandleOrganizeItems(true);

            return bReferencesDeleted;
		}

		/// <summary>
		/// replace an existing item with a list of new items
		/// </summary>
		/// <param name="replaceItem"></param>
		/// <param name="bReorganizeItems"></param>
        public virtual void ReplaceItem(TimelineUtils.ReplaceItem replaceItem, bool bReorganizeItems)
		{
			// beeing a reference item within the list of new replacement items is FORBIDDEN, this must be changed!
			// all references of old item change in the new referenced item...
			replaceItem.ChangeReferenceItemsFromOldToNewItems(this.InternalChildren);

			// add new items
			for (int i = 0; i < replaceItem.NewItems.Count; i++)
			{
                TimelineBaseItem item = TimelineItemFactory.CreateItemFromItemData(replaceItem.NewItems[i], this.m_bActionControlsEnabled);
				if (item == null)
				{
                    TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ItemResults.ir_not_allowed);
				}
				else
				{
					// added logic to determine correct insertion index
					int nIndex = FindIndexToAddItemAtTimestamp(item, ThemePositionEnum.tp_begin, false);

                    ItemResults nAddItemResult = this.InsertItem(item, nIndex, GapCreationMode.GapCreationMode_MakeNoGap, false, true);
					if (nAddItemResult != ItemResults.ir_ok)
						TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, nAddItemResult);
				}
			}

			// remove old item and any references
			this.DeleteItemAndReferences(replaceItem.OldItem);

			// reorganize all items again
			if (bReorganizeItems)
				HandleOrganizeItems(true);
		}
		
        public virtual ItemResults InsertItem(TimelineBaseItem item, int nIndex, GapCreationMode nGapMode, bool bReorganizeItems = true, bool bJustAddedFromExtern = true)
        {
            List<ItemData> itemsToDelete = null;

            // dont check when inner panel is blocking updates
            if (!m_bBlockUpdate && !TimelineUtils.IsNewItemAllowedDetail(item, InternalChildren, nIndex, true, out itemsToDelete))
                return ItemResults.ir_not_allowed;

            item.SortIndex = this.TrackIndex;

            // An index past the end appends and a negative index puts the item first, so callers
            // can pass -1 from FindIndexToAddItemAtTimestamp.
            if (Children.Count <= nIndex)
                Children.Add(item);
            else if (nIndex < 0 )
                Children.Insert(0, item);
            else
                Children.Insert(nIndex, item);

            // Keyed by UniqueId, so inserting the same item again overwrites its entry. The
            // dictionary is cleared after each organize run.
            m_aInsertedItemsInfo[item.UniqueId] = new InsertedItemInfo(item.UniqueId, nGapMode, bJustAddedFromExtern);

            // delete items if any
            if (itemsToDelete != null)
            {
                // Items pushed out by the new one are removed without reorganizing; the organize
                // step below covers it.
                this.DeleteItems(itemsToDelete, false);
            }

            // now organize...
            if (bReorganizeItems)
                this.HandleOrganizeItems(true);

            // the return value here also is the place, that can be used to give feedback to player
            // for example: ir_item_replaced>>statusmsg: "4th item replaced by new item!"            
            if (itemsToDelete != null && itemsToDelete.Count > 0)
                return ItemResults.ir_replaced;

            return ItemResults.ir_ok;
        }
		
		public virtual void RemoveAllItems(bool bNotifyListeners = true)
		{
			Children.Clear();
            this.HandleOrganizeItems(bNotifyListeners);
        }
		
		public void setScale(double fValue)
		{
			m_fScale = fValue;
			
			foreach (TimelineBaseItem item in InternalChildren)
			{				
				// items with 0 duration should be visible as blocks at timeline
				item.Width = Math.Max(GlobalDefines.MinItemScreenWidth, item.Data.Duration * m_fScale);
				item.SetOverlayOffsetScale(m_fScale);
			}

            // important: Measure and Arrange items again
            this.InvalidateMeasure();
            this.InvalidateArrange();
        }
		
		protected override Size MeasureOverride(Size availableSize)
		{
			double fMaxItemHeight = 0;
			double fMaxContentWidth = 0;
			
			foreach (TimelineBaseItem item in InternalChildren)
			{
				item.Measure(new Size(item.Data.Duration * m_fScale, availableSize.Height));
				fMaxItemHeight = Math.Max(fMaxItemHeight, item.DesiredSize.Height);
				// The desired width is the latest item end in pixels, not the sum of widths.
				// Example: start 4, duration 6, scale 10 gives 100.
				fMaxContentWidth = Math.Max(((item.Data.Duration + item.Data.StartTime) * m_fScale), fMaxContentWidth);
			}
			
			return new Size(fMaxContentWidth, fMaxItemHeight);
		}
		
		protected override Size ArrangeOverride(Size finalSize)
		{
			List<Rect> alreadyArrangedReferences = new List<Rect>();

			foreach (TimelineBaseItem item in InternalChildren)
			{
				ItemData idata = item.Data;
				
                Rect actualItemRelativeSize = new Rect(idata.StartTime, GlobalDefines.timeline_item_y_offset, idata.Duration, item.DesiredSize.Height);
 			
                if (!utils.IsReferenceItem(idata))
				{
					// Time is scaled to pixels only at arrange time. The width never drops below
					// MinItemScreenWidth, so zero-length items stay clickable.
					item.Arrange(new Rect(new Point(actualItemRelativeSize.Left * this.m_fScale, actualItemRelativeSize.Top), new Size(Math.Max(GlobalDefines.MinItemScreenWidth, (actualItemRelativeSize.Width) * this.m_fScale), actualItemRelativeSize.Height)));
				}
				else
				{					
					// do stacking by building a virtual rect (which is actual position possibly shifted down) and looking, if intersecting with any arranged...
					bool bIntersectionFound = true;
					// A shifted rect is checked against every arranged reference again, because
					// moving down can make it hit one further down. Example: three references at
					// start 0, duration 5, height 20. The first stays at y_offset, the second
					// moves to y_offset+20, and the third moves twice, to y_offset+40.
					while (bIntersectionFound)
					{
						bIntersectionFound = false;
						foreach(Rect notOverlayingRect in alreadyArrangedReferences)
						{
							Rect intersection = Rect.Intersect(actualItemRelativeSize, notOverlayingRect);
							// The small threshold means rects that only touch at an edge do not
							// count as overlapping, so items placed end to end stay on one row.
							if (intersection.Width > 0.00001 && intersection.Height > 0.00001)
							{
								bIntersectionFound = true;
								// could be move down to rectangle above...? No: would produce a lot more screen overlappings for underlying items...
								actualItemRelativeSize.Offset(0, notOverlayingRect.Height);
								break;
							}
						}
					}
					
					alreadyArrangedReferences.Add(actualItemRelativeSize);
					item.Arrange(new Rect(new Point(actualItemRelativeSize.Left * this.m_fScale, actualItemRelativeSize.Top), new Size(Math.Max(GlobalDefines.MinItemScreenWidth, (actualItemRelativeSize.Width) * this.m_fScale), actualItemRelativeSize.Height)));					
				}
			}

            return finalSize;
        }
		
		#region organize items
		
		/// <summary>
		/// With no handler attached, the requested duration is accepted unchanged.
		/// </summary>
		private double checkGetMaxDuration(object sender, double fNewDuration)
		{
			if (OnCheckGetMaxDuration != null)
				return OnCheckGetMaxDuration(this, fNewDuration);
			return fNewDuration;
		}
		
		public void HandleOrganizeItems(bool bNotifyHandlers)
		{
			// While an update is blocked, nothing is organized and the inserted-item info is kept
			// until EndUpdate.
			if (m_bBlockUpdate)
				return;
			
            ItemOrganizerResult organizerResult = OverlayItemOrganizer.Organize(TimelineUtils.CreateItemDataListFromTimeLineItems(Children), m_aInsertedItemsInfo, checkGetMaxDuration, m_bRemoveGapsOnOrganize);
            // Cleared right after the organizer call, so each insert hint is used by exactly one
            // organize pass.
            m_aInsertedItemsInfo.Clear();
            this.InvalidateArrange();
			
			if (organizerResult != null)
			{
				m_fTotalDuration = organizerResult.TotalDuration;

                // new item list
                List<ItemData> resultItemsToAdd = organizerResult.ItemsToInsert;
				if (resultItemsToAdd != null && resultItemsToAdd.Count > 0)
				{
                    int nIndex;
					foreach (ItemData idata in resultItemsToAdd)
					{
						TimelineBaseItem item = TimelineItemFactory.CreateItemFromItemData(idata, this.m_bActionControlsEnabled);
						item.SortIndex = this.TrackIndex;

						// reference items are appended to the child container,
						// all other items are inserted at the position of their timestamp
						if ((item.FilterValue & TimelineFilterValues.FilterReferenceItemData) > 0)
						    Children.Add(item);
						else
						{
						    // added logic to determine correct insertion index
						    nIndex = FindIndexToAddItemAtTimestamp(item, ThemePositionEnum.tp_begin, utils.IsTransitionItem(item.Data));
                            // A negative index means the panel is empty, so the item is added at
                            // the end.
                            if (nIndex < 0)
                                nIndex = GetItemCount();

						    Children.Insert(nIndex, item);
						}

					}
					resultItemsToAdd.Clear();
				}
                resultItemsToAdd = null;

                // items to delete
				List<ItemData> resultItemsToRemove = organizerResult.ItemsToDelete;
				if (resultItemsToRemove != null && resultItemsToRemove.Count > 0)
				{
					DeleteItems(resultItemsToRemove, false);
					resultItemsToRemove.Clear();
				}
                resultItemsToRemove = null;

				for (int i = 0; i < Children.Count; i++)
				{
					TimelineBaseItem item = (TimelineBaseItem)Children[i];
					long nUniqueId = item.UniqueId;
					
					// any moved items?
					if (organizerResult.ItemsOldPositions.ContainsKey(nUniqueId))
					{
						// correct difference in timeline, resulting from movements and zooms at the same time;
						// => difference is determined between item screen pos minus start time screen pos;
						// if an item is moved within timeline AND zoom is changed directly afterwards, the item may
						// will ignore the excact pixel boundarys, and start at time.startmovedpos screen pos...
						// The following is used to correct this error:
                        item.move((organizerResult.ItemsOldPositions[nUniqueId] * this.m_fScale) - (item.Data.StartTime * this.m_fScale), 0);
					}

					// any overlay offsets?							
					if (organizerResult.ItemsOverlayOffsets.ContainsKey(nUniqueId))
						item.SetOverlayOffset(organizerResult.ItemsOverlayOffsets[nUniqueId]);
					else
						item.SetOverlayOffset(0);
					
					item.SetOverlayOffsetScale(this.m_fScale);

					// any changed items?
					if (organizerResult.ResizedItems.Contains(nUniqueId))
					{
					    item.Width = TimelineUtils.TimeToScreenPos(item.Data.Duration, this.m_fScale);
					}

                    // Z order is reapplied on every pass, because inserting items changes child
                    // order and with it the default drawing order.
                    System.Windows.Controls.Panel.SetZIndex(Children[i], item.zOrder);
				}
			}
			
			// notify listeners
            if (OnItemOrganizedHandler != null)
            {
                if (bNotifyHandlers)
                    OnItemOrganizedHandler(this, null);
            }						
		}
		
		#endregion
		
		#region search items
		
		protected TimelineBaseItem GetTimeLineItemFromVisualItem(DependencyObject o, TimelineFilterValues nFilter)
		{
            TimelineBaseItem result = utils.FindParentItem<TimelineBaseItem>(o, this);

            // if result is not null AND filter of item does not match
            if ((result != null) && ((result.FilterValue & nFilter) == 0))
                return null;
            return result;
		}
		
		/// <summary>
		/// gets the topmost item at a given x position = any position on timeline panel
		/// </summary>
		/// <param name="fScreenXPos"></param>
		/// <returns></returns>
        public TimelineBaseItem GetTopMostTimeLineItemAtXPos(double fScreenXPos, TimelineFilterValues nFilter)
        {
            // alternative method, that grabs all items at the given position and returns topmost
            TemporarilyItemsList.Clear();
            m_nTempFilter = nFilter;            

            // create a geometry and perform a hit test
            RectangleGeometry circleGeometry = new RectangleGeometry(new Rect(fScreenXPos - SEARCH_DELTA, 0, 2* SEARCH_DELTA, this.ActualHeight));
            VisualTreeHelper.HitTest(  
                this, 
                null, 
                new HitTestResultCallback(this.CollectSingleItemCallback),
                new GeometryHitTestParameters(circleGeometry));

            if (TemporarilyItemsList.Count == 0)
                return null;
            return TemporarilyItemsList.Values.First();
        }

        protected List<TimelineBaseItem> GetTimeLineItemsAtPoint(Point pt, TimelineFilterValues nFilter)
        {
            TemporarilyItemsList.Clear();
            m_nTempFilter = nFilter;
            VisualTreeHelper.HitTest(
                this,
                null,
                new HitTestResultCallback(this.CollectItemsCallback),
                new PointHitTestParameters(pt));

            if (TemporarilyItemsList.Count == 0)
                return new List<TimelineBaseItem>();
            return new List<TimelineBaseItem>(TemporarilyItemsList.Values);
        }

        protected List<TimelineBaseItem> GetTimeLineItemsAtXRange(double fXPos, double fDistance, TimelineFilterValues nFilter)
        {
            TemporarilyItemsList.Clear();
            m_nTempFilter = nFilter;

            // create a geometry and perform a hit test
            RectangleGeometry circleGeometry = new RectangleGeometry(new Rect(fXPos - fDistance, 0, fDistance+fDistance, this.ActualHeight));
            VisualTreeHelper.HitTest(
                this,
                null,
                new HitTestResultCallback(this.CollectItemsCallback),
                new GeometryHitTestParameters(circleGeometry));

            return new List<TimelineBaseItem>(TemporarilyItemsList.Values);
        }

        private HitTestResultBehavior CollectSingleItemCallback(HitTestResult result)
        {
            TimelineBaseItem a2 = GetTimeLineItemFromVisualItem(result.VisualHit, m_nTempFilter);

            // The filter is checked here as well, because GetTimeLineItemFromVisualItem lets every
            // item through when none was found.
            if ((a2 != null) && (a2.FilterValue & m_nTempFilter) > 0 && !TemporarilyItemsList.ContainsKey(a2.UniqueId))
            {
                TemporarilyItemsList.Add(a2.UniqueId, a2);
                // WPF reports hits topmost first, so stopping at the first matching item gives the
                // topmost one.
                return HitTestResultBehavior.Stop;
            }

            return HitTestResultBehavior.Continue;
        }

        private HitTestResultBehavior CollectItemsCallback(HitTestResult result)
        {
            TimelineBaseItem a2 = GetTimeLineItemFromVisualItem(result.VisualHit, m_nTempFilter);

            if ((a2 != null) && (a2.FilterValue & m_nTempFilter) > 0 && !TemporarilyItemsList.ContainsKey(a2.UniqueId))
            {
                TemporarilyItemsList.Add(a2.UniqueId, a2);
            }

            return HitTestResultBehavior.Continue;
        }


        public TimelineBaseItem GetTopMostTimeLineItemAtPoint(Point pt, TimelineFilterValues nFilter)
        {
            TemporarilyItemsList.Clear();
            m_nTempFilter = nFilter;

            VisualTreeHelper.HitTest(
                this, 
                null, 
                new HitTestResultCallback(this.CollectSingleItemCallback),
                new PointHitTestParameters(pt));

            if (TemporarilyItemsList.Count == 0)
                return null;
            return TemporarilyItemsList.Values.First();
		}
		
		protected Point GetItemStartPoint(TimelineBaseItem item)
		{
			if (this.IsAncestorOf(item))
			{
				// Works only for items in this panel's visual tree. For any other item a warning
				// is logged and (0,0) is returned.
				return item.TransformToAncestor(this).Transform(new Point(0,0));
			}
			log.Warning("item is not an ancestor if this, returning default value");
			return new Point(0,0);
		}
		
		protected double GetItemScreenStartPos(TimelineBaseItem item)
		{
			return TimelineUtils.TimeToScreenPos(item.Data.StartTime, this.m_fScale);
		}
		
		protected double GetItemScreenEndPos(TimelineBaseItem item)
		{
			return TimelineUtils.TimeToScreenPos(item.Data.StartTime + item.Data.Duration, this.m_fScale);
		}

        public object GetDataContextFromItemData(ItemData item)
        {
            int nIndex = this.FindChildIndexByUniqueId(item.UniqueId, false);
            if (nIndex >= 0)
            {
                return ((TimelineBaseItem)Children[nIndex]).DisplayElement.DataContext;
            }

            return null;
        }

        public bool IsAnyItemAtPos(Point pt, TimelineFilterValues nFilter)
        {
            return (GetTopMostTimeLineItemAtPoint(pt, nFilter) != null);
        }

        public List<ItemData> GetItemsAtTimestamp(double fTimestamp)
        {
            // UpdateLayout must be called before screenpos can be obtained!
            this.UpdateLayout();

            List<TimelineBaseItem> tmp = GetTimeLineItemsAtXRange(
                    TimelineUtils.TimeToScreenPos(fTimestamp, this.m_fScale),
                    SEARCH_DELTA, TimelineFilterValues.FilterBaseItem);

            List<ItemData> res = new List<ItemData>();
            for (int i = 0; i < tmp.Count; i++)
                res.Add(tmp[i].Data);

            return res;
        }

        #endregion

        #region get items

        protected int FindChildIndexByUniqueId(long nUniqueId, bool bUseInternalChildrenCollection)
        {
            System.Windows.Controls.UIElementCollection o = bUseInternalChildrenCollection ? InternalChildren : Children;
            return TimelineUtils.FindItemIndexByUniqueId(nUniqueId, o);
        }

        /// <summary>
        /// gets whether any child controls are contained
        /// </summary>
        /// <returns></returns>
        public bool HasItems
        {
            get 
            {
                return Children.Count > 0;
            }
        }

        /// <summary>
        /// gets all child elements
        /// </summary>
        /// <returns></returns>
        public List<ItemData> GetAllItems()
        {
            return TimelineUtils.CreateItemDataListFromTimeLineItems(this.Children);
        }

        /// <summary>
        /// returns the overall duration (highest item end time)
        /// </summary>
        /// <returns></returns>
        public double GetTotalDuration()
        {
            return m_fTotalDuration;
        }

        /// <summary>
        /// re-creates display element according to ItemData
        /// </summary>
        /// <param name="item"></param>
        public void UpdateItemData(ItemData item)
        {
            int nIndex = this.FindChildIndexByUniqueId(item.UniqueId, false);
            if (nIndex < 0)
                return;

            TimelineBaseItem newItem = TimelineItemFactory.CreateItemFromItemData(item, this.m_bActionControlsEnabled);
            // The rebuilt item keeps the current start time, so re-creating it does not move it on
            // the timeline.
            newItem.Data.StartTime = ((TimelineBaseItem)Children[nIndex]).Data.StartTime;
            newItem.SortIndex = this.TrackIndex;

            Children.RemoveAt(nIndex);
            Children.Insert(nIndex, newItem);
            this.HandleOrganizeItems(true);
        }

        #region additional operation support

        /// <summary>
        /// searches for a place to add an item
        /// </summary>
        /// <param name="itemToAdd"></param>
        /// <param name="pos"></param>
        /// <param name="bInsertBeforeOnSameStartTime"></param>
        /// <returns>
        /// Index >= 0 for valid content and Index < 0 for empty content
        /// </returns>
        protected int FindIndexToAddItemAtTimestamp(TimelineBaseItem itemToAdd, ThemePositionEnum pos = ThemePositionEnum.tp_begin, bool bInsertBeforeOnSameStartTime = true)
        {
            int nIndex = utils.FindIndexToAddItemAtTimestamp(TimelineUtils.CreateItemDataListFromTimeLineItems(InternalChildren), itemToAdd.Data.StartTime, bInsertBeforeOnSameStartTime);

            // hint: utils.FindIndexToAddItemAtTimestamp returns Index >= 0 for valid content and Index < 0 for empty content

            if (nIndex < 0)
                return -1;

            // TP_AFTER steps back one slot but never below 0.
            if (pos == ThemePositionEnum.tp_end)
                nIndex = Math.Max(0, nIndex - 1);
            
            return nIndex;
        }
		
		#endregion

		#endregion
    }
}
