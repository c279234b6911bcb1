/*
 * A WPF panel that holds storyboard reference items and places each one horizontally by converting
 * its start time to a screen X. When BasePanel is set, the time-to-X conversion is delegated to
 * it; otherwise TimelineUtils and CurrentHorizontalScrollOffset are used. Reference items whose
 * rectangles would overlap are stacked downward in ArrangeOverride. Hit-test queries share
 * TemporarilyItemsList and m_nTempFilter with the VisualTreeHelper callbacks, so each query sets
 * the filter and clears the list before hit testing. Selection state carries across calls in
 * m_FirstSelectedItem, the anchor for range selection, and in m_bDragSelection, which is set on
 * mouse-down and consumed on mouse-up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using MovieStudio.Interfaces;
using MovieStudio.StoryboardPanel.InnerItems;
using MovieStudio.TimelinePanel;
using MovieStudio.TimelinePanel.Events;
using MovieStudio.TimelinePanel.InnerItems;
using MovieStudio.Interop.ItemData;
using MovieStudio.Classes;

namespace MovieStudio.StoryboardPanel.InnerItems {
	/// <summary>
	/// Every child is cast to StoryboardBaseItem or ITimelineItem during layout and selection, so
	/// any child that is not one of these throws InvalidCastException.
	/// </summary>
	public class StoryboardRefItemPanel : Panel {

		#region Properties
		public int TrackIndex { get; set; }
		/// <summary>
		/// Copied to each inserted item's EnableActionControls and passed to every data-to-item
		/// conversion.
		/// </summary>
		public bool ActionControlsEnabled { get; set; }
		/// <summary>
		/// When null, reorganizing after changes is skipped and TimeToScreenPos falls back to the
		/// local conversion with the scroll offset.
		/// </summary>
		public SplittedStoryboardPanel BasePanel { get; set; }
		/// <summary>
		/// Subtracted from absolute X to get relative X, and added back when a relative X must be
		/// turned into panel coordinates.
		/// </summary>
		public double CurrentHorizontalScrollOffset { get; set; }
		#endregion

		public event EventHandler<ItemSelectionChangedEventArgs> OnItemSelectionChanged;

		/// <summary>
		/// Scratch buffer written by the hit-test callbacks; keying by UniqueId makes an item hit
		/// through several of its visuals count once.
		/// </summary>
		private Dictionary<long, ITimelineItem> TemporarilyItemsList = new Dictionary<long, ITimelineItem>();
		/// <summary>
		/// For example, a click at X 100 searches the band from 97 to 103.
		/// </summary>
		private const int SEARCH_DELTA = 3;	// how close on xpos user has to click on an item to make it hover or select it ? pixels = SEARCH_DELTA * 2;

		/// <summary>
		/// Anchor for shift-range selection; it persists between UpdateSelections calls until a
		/// plain click or an empty hit replaces it.
		/// </summary>
		private ITimelineItem m_FirstSelectedItem;
		/// <summary>
		/// Set when a mouse-down lands on an already selected item; it is read and always cleared
		/// in HandleOnPreviewMouseLeftButtonUp.
		/// </summary>
		private bool m_bDragSelection;
		private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

		public StoryboardRefItemPanel() {

			BasePanel = null;
			ActionControlsEnabled = true;
			AllowDrop = true;
		}

		/// <summary>
		/// Hiding Children makes outside code go through AddItem, InsertItem and DeleteItem; code
		/// in this class uses base.Children, and a caller holding a Panel reference still reaches
		/// the base collection.
		/// </summary>
		[System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
		public new UIElementCollection Children {
			get { throw new InvalidOperationException(); }
		}

		public bool HasItems {
			get {
				return base.Children.Count > 0;
			}
		}

		/// <summary>
		/// Conversion returning null is reported as ir_not_allowed; the inner call is told not to
		/// show errors, so a message appears at most once, from here.
		/// </summary>
		public ItemResults AddItem(ItemData data, bool bReplaceInteralItem, bool bReorganizeItems, bool bDisplayErrors) {

			ItemResults ir = ItemResults.ir_ok;
			StoryboardBaseItem item = TimelinePanel.TimelineUtils.ConvertTimelineItemToType<StoryboardBaseItem>(data, ActionControlsEnabled);
			if (item != null) {
				ir = AddItem(item, bReplaceInteralItem, bReorganizeItems, false);
			} else {
				ir = ItemResults.ir_not_allowed;
			}

			if (bDisplayErrors && ir != ItemResults.ir_ok) {
				TimelinePanel.TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ir);
			}
			return ir;
		}

		public ItemResults AddItem(StoryboardBaseItem item, bool bReplaceInteralItem, bool bReorganizeItems, bool bDisplayErrors) {

			// Passing the current child count as the index appends the item at the end.
			ItemResults ir = InsertItem(item, base.Children.Count, bReplaceInteralItem, bReorganizeItems);
			if (bDisplayErrors && ir != ItemResults.ir_ok) {
				TimelinePanel.TimelineUtils.HandleTimelinePanelMessage(MainWindow.Instance, ir);
			}

			return ir;
		}

		public ItemResults InsertItem(StoryboardBaseItem item, int nIndex, bool bReplaceInteralItem, bool bReorganizeItems = true) {

			// Only reference items are accepted here; null and non-reference data are rejected
			// before anything changes.
			if (item == null || !utils.IsReferenceItem(item.Data)) {
				return ItemResults.ir_not_allowed;
			}

			// The existing child with the same UniqueId is removed first, so the item is never
			// listed twice and nIndex is applied to the shortened collection.
			if (bReplaceInteralItem) {
				int nIdx = FindChildIndexByUniqueId(item.Data.UniqueId, false);
				if (nIdx != -1) {
					base.Children.RemoveAt(nIdx);
				}
			}

			item.EnableActionControls = ActionControlsEnabled;
			item.Data.SortIndex = 0;

			// Out-of-range indexes are clamped: with 3 children, an index of 5 appends at position
			// 3 and -1 inserts at position 0.
			if (base.Children.Count <= nIndex) {
				base.Children.Add(item);
			}
			else if(nIndex < 0) {
				base.Children.Insert(0, item);
			} else {
				base.Children.Insert(nIndex, item);
			}

			if (bReorganizeItems && BasePanel != null) {
				BasePanel.HandleOrganizeItems(true);
			}

			return ItemResults.ir_ok;
		}

		/// <summary>
		/// Reorganizing is optional so that batches of changes can trigger it once at the end.
		/// </summary>
		public void RemoveAllItems(bool bReorganizeItems) {

			base.Children.Clear();

			if (bReorganizeItems && BasePanel != null) {
				BasePanel.HandleOrganizeItems(true);
			}
		}

		/// <summary>
		/// Non-reference data and unknown ids are ignored silently; no reorganize is triggered.
		/// </summary>
		public void DeleteItem(ItemData data) {

			if (!utils.IsReferenceItem(data)) {
				return;
			}

			int nIdx = FindChildIndexByUniqueId(data.UniqueId, false);
			if (nIdx >= 0) {
				base.Children.RemoveAt(nIdx);
			}
		}

		/// <summary>
		/// Returns false when no reference items linked to the parent id exist; otherwise each one
		/// is removed through DeleteItem.
		/// </summary>
		public bool DeleteReferenceItemsForParentUniqueId(long nParentID) {

			List<ItemData> LinkedItems = TimelineUtils.GetReferenceItemsByUniqueId(nParentID, base.Children);
			if(LinkedItems == null || LinkedItems.Count < 1) {
				return false;
			}

			foreach(ItemData data in LinkedItems) {
				DeleteItem(data);
			}
			return true;
		}

		/// <summary>
		/// Replaces the child at its current index with a freshly converted item, so its z-position
		/// within Children stays the same; unknown ids do nothing.
		/// </summary>
		public void UpdateItemData(ItemData item) {

			int nIndex = FindChildIndexByUniqueId(item.UniqueId, false);
			if (nIndex < 0) {
				return;
			}

			StoryboardBaseItem sbItem = TimelinePanel.TimelineUtils.ConvertTimelineItemToType<StoryboardBaseItem>(item, ActionControlsEnabled);
			sbItem.Data.StartTime = ((StoryboardBaseItem)base.Children[nIndex]).Data.StartTime;			// do not touch start time. that might have been adjusted in some manner
			sbItem.Data.SortIndex = 0;
			base.Children.RemoveAt(nIndex);
			base.Children.Insert(nIndex, sbItem);

			if (BasePanel != null) {
				BasePanel.HandleOrganizeItems(true);
			}
		}

		/// <summary>
		/// For example, without BasePanel, an absolute position of 500 with a scroll offset of 120
		/// gives a relative position of 380.
		/// </summary>
		public double TimeToScreenPos(double fTimeStamp, bool bReturnAbsolutePosition) {
			if (BasePanel != null) {
				return BasePanel.TimeToScreenPos(fTimeStamp, bReturnAbsolutePosition);
			}
			double fPos = TimelineUtils.TimeToScreenPos(fTimeStamp, 1);
			if(!bReturnAbsolutePosition) {
				fPos -= CurrentHorizontalScrollOffset;
			}
			return fPos;
		}

		/// <summary>
		/// The desired size is the widest PreferredWidth and the tallest DesiredSize among the
		/// children, with 0 by 0 when the panel is empty.
		/// </summary>
		protected override Size MeasureOverride(Size availableSize) {
			double fMaxHeight = 0.0;
			double fMaxWidth = 0.0;

			foreach (StoryboardBaseItem item in InternalChildren) {
				// Duration is passed as the width constraint; the pixel width is then taken from
				// UpdateItemWidth, which uses this panel's time-to-X conversion.
				item.Measure(new Size(item.Data.Duration, availableSize.Height));
				item.UpdateItemWidth(TimeToScreenPos);
				fMaxHeight = Math.Max(fMaxHeight, item.DesiredSize.Height);
				fMaxWidth = Math.Max(fMaxWidth, item.PreferredWidth);
			}
			return new Size(fMaxWidth, fMaxHeight);
		}

		/// <summary>
		/// Arranges children in collection order; only reference items are recorded in
		/// arrangedRects, so other items are neither moved nor treated as obstacles.
		/// </summary>
		protected override Size ArrangeOverride(Size finalSize) {

			List<Rect> arrangedRects = new List<Rect>();
			foreach (StoryboardBaseItem item in InternalChildren) {
				ItemData data = item.Data;
				Rect rv = new Rect(TimeToScreenPos(data.StartTime, true), GlobalDefines.timeline_item_y_offset, item.PreferredWidth, item.DesiredSize.Height);

				// position ref items in row-style, so no other items is hovered by them
				if (utils.IsReferenceItem(data)) {
					// Each time an overlap is found, the rectangle drops by that rectangle's
					// height and the scan restarts. For example, with A at the top offset and
					// height 20, an overlapping B goes to offset plus 20, and a C overlapping both
					// goes to plus 20, hits B, then lands at plus 40.
					bool bIntersectedOtherItem = true;
					while (bIntersectedOtherItem) {
						bIntersectedOtherItem = false;
						foreach (Rect rvExisting in arrangedRects) {
							Rect rvInt = Rect.Intersect(rv, rvExisting);
							// The small threshold ignores rectangles that only touch at an edge,
							// where the intersection has no positive width or height.
							if (rvInt.Width > 0.00001 && rvInt.Height > 0.00001) {
								bIntersectedOtherItem = true;
								rv.Offset(0, rvExisting.Height);
								break;
							}
						}
					}
					arrangedRects.Add(rv);
				}

				// The minimum width is applied only here, so overlap testing uses PreferredWidth
				// even when a narrower item is drawn wider.
				item.Arrange(new Rect(new Point(rv.Left, rv.Top), new Size(Math.Max(GlobalDefines.storyboard_item_min_width, rv.Width), rv.Height)));
			}
			return finalSize;
		}

		/// <summary>
		/// Passing a null list to UpdateSelections clears the anchor and deselects every item,
		/// because no child matches a null item and no modifier is set.
		/// </summary>
		internal void HandleOnPreviewMouseLeftButtonUp(bool bDragDropActionEnded, List<ITimelineItem> itemsAtMousePos) {

			if (bDragDropActionEnded) {
				// left button released and the sbitem is hovered. reset to single selection
				UpdateSelections(null, false, false, false);
			} else if(m_bDragSelection) {
				bool bCtrlPressed = ((Keyboard.Modifiers & ModifierKeys.Control) > 0);
				bool bShiftPressed = ((Keyboard.Modifiers & ModifierKeys.Shift) > 0);
				// drag selection
				if (!bShiftPressed && !bCtrlPressed) {
					UpdateSelections(itemsAtMousePos, bCtrlPressed, bShiftPressed, false);
				}
			}
			m_bDragSelection = false;
		}

		/// <summary>
		/// visual can be both SBItem or ControlThumb
		/// </summary>
		protected ITimelineItem GetItemFromVisualItem(DependencyObject o, TimelineFilterValues nFilter) {

			// Walks up from the hit visual to its ITimelineItem ancestor within this panel; an
			// item whose FilterValue shares no bit with nFilter is discarded.
			ITimelineItem item = utils.FindParentItem<ITimelineItem>(o, this);
			if (item != null && ((item.FilterValue & nFilter) == 0)) {
				return null;
			}
			return item;
		}

		/// <summary>
		/// Filter shared with the hit-test callbacks, which cannot take extra parameters; it is set
		/// before every HitTest call.
		/// </summary>
		TimelineFilterValues m_nTempFilter;
		/// <summary>
		/// Stops at the first new matching item, so the list holds at most one entry; WPF reports
		/// hits topmost first.
		/// </summary>
		private HitTestResultBehavior CollectSingleItemCallback(HitTestResult result) {
			ITimelineItem item = GetItemFromVisualItem(result.VisualHit, m_nTempFilter);
			if (item != null && ((item.FilterValue & m_nTempFilter) > 0) && !TemporarilyItemsList.ContainsKey(item.UniqueId)) {
				TemporarilyItemsList.Add(item.UniqueId, item);
				return HitTestResultBehavior.Stop;	// stop searching through visual tree
			}
			return HitTestResultBehavior.Continue;	// continue searching through visual tree
		}

		/// <summary>
		/// Keeps walking the whole visual tree, collecting each distinct matching item once.
		/// </summary>
		private HitTestResultBehavior CollectItemsCallback(HitTestResult result) {
			ITimelineItem item = GetItemFromVisualItem(result.VisualHit, m_nTempFilter);
			if (item != null && ((item.FilterValue & m_nTempFilter) > 0) && !TemporarilyItemsList.ContainsKey(item.UniqueId)) {
				TemporarilyItemsList.Add(item.UniqueId, item);
			}
			return HitTestResultBehavior.Continue;
		}

		/// <summary>
		/// fScreenXPos    - position on screen, where the item search proceed.
		/// bAbsoluteScreenPos - True if fScreenXPos is not relative to our visualTree!
		/// </summary>
		/// <returns>SBItem which has been searched for. null if item not found</returns>
		protected ITimelineItem DoGetTopMostItemAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter) {

			TemporarilyItemsList.Clear();
			m_nTempFilter = nFilter;
			
			// translate to absolute position (relative to baseCanvas)
			if (!bIsAbsoluteScreenPosGiven) {
				// The relative position lacks scrolling; adding the offset gives the
				// panel coordinates for the hit test.
				fScreenXPos += CurrentHorizontalScrollOffset;
			}

			// The search rectangle spans the full panel height, so an item is found regardless of
			// which row ArrangeOverride stacked it into.
			RectangleGeometry myRectangleGeometry = new RectangleGeometry(new Rect(fScreenXPos - SEARCH_DELTA, 0.0, SEARCH_DELTA + SEARCH_DELTA, ActualHeight));
			VisualTreeHelper.HitTest(this, null, CollectSingleItemCallback, new GeometryHitTestParameters(myRectangleGeometry));
			if (TemporarilyItemsList.Count == 0) {
				return null;
			}
			ITimelineItem item = TemporarilyItemsList.Values.First();
			TemporarilyItemsList.Clear();
			return item;
		}

		/// <summary>
		/// Always returns a new list, which is empty when nothing matches, and leaves the shared
		/// buffer cleared.
		/// </summary>
		internal List<ITimelineItem> GetItemsAtPoint(Point pt, TimelineFilterValues nFilter) {

			TemporarilyItemsList.Clear();
			m_nTempFilter = nFilter;
			VisualTreeHelper.HitTest(this, null, CollectItemsCallback, new PointHitTestParameters(pt));
			if (TemporarilyItemsList.Count == 0) {
				return new List<ITimelineItem>();
			}

			List<ITimelineItem> listItems = new List<ITimelineItem>(TemporarilyItemsList.Values);
			TemporarilyItemsList.Clear();
			return listItems;
		}

		/// <summary>
		/// fXPos is taken as panel coordinates without scroll adjustment; the band is 2 × fDistance
		/// wide, for example 6 pixels for a distance of 3.
		/// </summary>
		public List<ITimelineItem> GetItemsAtXRange(double fXPos, double fDistance, TimelineFilterValues nFilter) {

			TemporarilyItemsList.Clear();
			m_nTempFilter = nFilter;

			RectangleGeometry myRectangleGeometry = new RectangleGeometry(new Rect(fXPos - fDistance, 0.0, fDistance + fDistance, ActualHeight));
			VisualTreeHelper.HitTest(this, null, CollectItemsCallback, new GeometryHitTestParameters(myRectangleGeometry));

			List<ITimelineItem> listItems = new List<ITimelineItem>(TemporarilyItemsList.Values);
			TemporarilyItemsList.Clear();
			return listItems;
		}

		/// <summary>
		/// ScreenXPos is relative to our visualtree!
		/// </summary>
		protected ITimelineItem DoGetTopMostItemAtPoint(Point pt, TimelineFilterValues nFilter) {

			TemporarilyItemsList.Clear();
			m_nTempFilter = nFilter;
			VisualTreeHelper.HitTest(this, null, CollectSingleItemCallback, new PointHitTestParameters(pt));
			if (TemporarilyItemsList.Count == 0) {
				return null;
			}
			ITimelineItem item = TemporarilyItemsList.Values.First();
			TemporarilyItemsList.Clear();
			return item;
		}

		public List<ItemData> GetItemsAtTimestamp(double fTimestamp) {

			// UpdateLayout flushes pending measure and arrange, so the hit test sees positions
			// that reflect recent StartTime changes.
			UpdateLayout();
			List<ITimelineItem> items = GetItemsAtXRange(TimeToScreenPos(fTimestamp, false), SEARCH_DELTA, TimelineFilterValues.FilterBaseItem);

			List<ItemData> dataItems = new List<ItemData>();
			for(int i = 0; i < items.Count; i++) {
				dataItems.Add(items[i].Data);
			}
			return dataItems;
		}

		/// <summary>
		/// Callers treat a negative result as not found.
		/// </summary>
		protected int FindChildIndexByUniqueId(long nUniqueId, bool bUseInternalChildrenCollection) {
			UIElementCollection coll = bUseInternalChildrenCollection ? InternalChildren : base.Children;
			return TimelineUtils.FindItemIndexByUniqueId(nUniqueId, coll);
		}

		/// <summary>
		/// returns first item of the same reference type as refitem, if one is available.
		/// otherwise - null
		/// </summary>
		private ITimelineItem getFirstIdenticalItemType(ITimelineItem refitem, List<ITimelineItem> Items) {

			if (Items == null || Items.Count == 0) {
				return null;
			}
			foreach(ITimelineItem item in Items) {
				if (utils.IsReferenceItem(refitem.Data) == utils.IsReferenceItem(item.Data)) {
					return item;
				}
			}
			return null;
		}

		#region Properties
		public int GetItemCount() {
			return base.Children.Count;
		}
		#endregion

		public StoryboardBaseItem FindItemByUniqueId(long nUniqueId) {

			int nIndex = FindChildIndexByUniqueId(nUniqueId, false);
			if (nIndex >= 0) {
				return TimelineUtils.ConvertTimelineItemToType<StoryboardBaseItem>(base.Children[nIndex]);
			}
			return null;
		}

		/// <summary>
		/// Keeps each linked item's distance from its parent: with the parent moving from 10 to 15,
		/// an item at 12 (offset 2) moves to 17.
		/// </summary>
		public void MoveRefItemsWithParent(long nParentUniqueId, double fOldStartTime, double fNewStartTime) {

			List<ItemData> LinkedItems = TimelineUtils.GetReferenceItemsByUniqueId(nParentUniqueId, base.Children);
			if (LinkedItems == null || LinkedItems.Count < 1) {
				return;
			}

			foreach (ItemData item in LinkedItems) {
				double fOffset = item.StartTime - fOldStartTime;
				item.StartTime = fNewStartTime + fOffset;
			}
			// StartTime changes do not trigger layout by themselves, so measure and arrange are
			// invalidated to reposition the items.
			InvalidateMeasure();
			InvalidateArrange();
		}

		/// <summary>
		/// called by owner storyboardPanel to
		/// update position, z-order(IsHovered) and - if any changes to properties occurs - attach item to new parent
		/// </summary>
		public void HandleRefItemPropertiesInOrganizeResults(ItemOrganizerResult organizerResults) {

			if (organizerResults == null || BasePanel == null) {
				return;
			}
			InvalidateArrange();
			for (int i = 0; i < base.Children.Count; i++) {
				StoryboardBaseItem item = (StoryboardBaseItem)base.Children[i];
				long nUniqueId = item.UniqueId;

				if (organizerResults.ItemsOldPositions.ContainsKey(nUniqueId)) {
					// Passes move the pixel difference from the new X to the old X; for example,
					// an old X of 300 and a new X of 250 give move(50, 0).
					double fOldItemX = BasePanel.TimeToScreenPos(organizerResults.ItemsOldPositions[nUniqueId], true);
					fOldItemX -= BasePanel.TimeToScreenPos(item.Data.StartTime, true);
					item.move(fOldItemX, 0);
				}
				item.UpdateItemWidth(BasePanel.TimeToScreenPos);
				Panel.SetZIndex(base.Children[i], item.zOrder);
			}
		}

		#region manage selected items
		public void SetDragSelectionPossible(bool bIsDragSelectionPossible) {
			m_bDragSelection = bIsDragSelectionPossible;
		}

		/// <summary>
		/// update selection status of items according to itemsAtMousePos, bCtrl, bShift, 
		/// m_FirstSelectedItem
		/// </summary>
		public void UpdateSelections(List<ITimelineItem> ItemsAtMousePos, bool bCtrl, bool bShift, bool bMouseDown, bool bNotifyListeners = true) {

			ITimelineItem Item = null;
			// The first list entry is treated as the topmost item.
			if (ItemsAtMousePos != null && ItemsAtMousePos.Count > 0) {
				// use always topmost item
				Item = ItemsAtMousePos[0];
			}

			// do not change anything on selection, if the item is already selected as only item and mouse is downed for start of, eg, dragging.
			if (bMouseDown && !bShift && !bCtrl && Item != null && Item.Selected) {
				m_bDragSelection = true;
				return;
			}

			// save first (recent) selected item, if it was null OR we are not in "multiselect mode".
			if (m_FirstSelectedItem == null || Item == null || (!bShift && !bCtrl)) {
				m_FirstSelectedItem = Item;
			}

			// reset the m_FirstSelectedItem
			if (m_FirstSelectedItem != null && ItemsAtMousePos != null && ItemsAtMousePos.Count > 0) {
				// Ctrl-clicking an item of a different selection type than the anchor starts over:
				// the clicked item becomes the anchor and all other items are deselected.
				if (bCtrl && !TimelineUtils.IsSameSelectionType(m_FirstSelectedItem, ItemsAtMousePos[0])) {
					// skip first item and reset selection using _only_ the second item on the list
					m_FirstSelectedItem = ItemsAtMousePos[0];
					Item = m_FirstSelectedItem;

					for (int i = 0; i < base.Children.Count; i++) {
						ITimelineItem sbItem = (ITimelineItem)base.Children[i];
						if (sbItem != Item) {
							sbItem.Selected = false;
						}
					}
				}
			}

			// reset the m_FirstSelectedItem
			if (m_FirstSelectedItem != null && ItemsAtMousePos != null && ItemsAtMousePos.Count > 0) {

				// With Shift and a different type, the first listed item of the anchor's reference
				// kind is used instead; if there is none, the clicked item alone is selected, and
				// listeners get -2 rather than TrackIndex.
				if (bShift && !TimelineUtils.IsSameSelectionType(m_FirstSelectedItem, ItemsAtMousePos[0])) {

					ITimelineItem sortedItem = getFirstIdenticalItemType(m_FirstSelectedItem, ItemsAtMousePos);
					if (sortedItem == null) {
						m_FirstSelectedItem = ItemsAtMousePos[0];
						Item = m_FirstSelectedItem;
						ForceSingleItemSelection(Item, true, true);
						return;
					}

					Item = sortedItem;
				}
			}

			// toggle selection
			if(bShift && Item != null) {
				// The anchor's end is computed as StartTime plus Duration, while the clicked
				// item's end uses EndTime.
				double fMinTimestamp = Math.Min(m_FirstSelectedItem.Data.StartTime, Item.Data.StartTime);
				double fMaxTimestamp = Math.Max(m_FirstSelectedItem.Data.StartTime + m_FirstSelectedItem.Data.Duration, Item.Data.EndTime);

				for (int i = 0; i < base.Children.Count; i++) {
					ITimelineItem sbItem = (ITimelineItem)base.Children[i];
					// The bounds are strict: for a range of 10 to 35, an item spanning exactly 10
					// to 35 is not selected, but an item spanning 10 to 20 is, through its end.
					sbItem.Selected = ((sbItem.Data.StartTime > fMinTimestamp && sbItem.Data.StartTime < fMaxTimestamp) ||
						(sbItem.Data.EndTime > fMinTimestamp && sbItem.Data.EndTime < fMaxTimestamp)
						) && TimelineUtils.IsSameSelectionType(sbItem, m_FirstSelectedItem);
				}

				if (bNotifyListeners && OnItemSelectionChanged != null) {
					OnItemSelectionChanged(this, new ItemSelectionChangedEventArgs(TrackIndex, false));
				}
				return;
			}

			// reset all other items, if NOT in multiselect mode
			for (int i = 0; i < base.Children.Count; i++) {

				// A plain click selects the clicked item when it matches the anchor's type and
				// clears all others, while Ctrl toggles only the clicked item and leaves the rest
				// unchanged.
				ITimelineItem sbItem = (ITimelineItem)base.Children[i];
				if (sbItem == Item) {
					// invert selected state, if ctrl-key is pressed
					sbItem.Selected = bCtrl ? (!sbItem.Selected && TimelineUtils.IsSameSelectionType(sbItem, m_FirstSelectedItem)) : TimelineUtils.IsSameSelectionType(sbItem, m_FirstSelectedItem);
				} else if (!bCtrl) {
					sbItem.Selected = false;
				}
			}
			if (bNotifyListeners && OnItemSelectionChanged != null) {
				OnItemSelectionChanged(this, new ItemSelectionChangedEventArgs(TrackIndex, false));
			}
		}
		#endregion

		#region update items on various other events (for internal purpose mainly)
		public void UpdateItemsOnCursorPositionChanged(double fCursorTimePosition) {

			// Queued on the dispatcher, so the method returns at once and the items are updated
			// later on the UI thread with the captured time.
			this.Dispatcher.BeginInvoke((Action<double>)((_fTime) => {

				// although it seems odd, we just have to call the updateActionControls here, as walking through our items and
				// get actual heights for them (which would be the more appropriate way) hogs the performance.
				foreach (StoryboardBaseItem item in base.Children) {
					item.UpdateActionControlsOnCursorPositionChanged(_fTime);
				}
			}), fCursorTimePosition);
		}

		/// <param name="fAbsPosXOnThisPanel">indicates the absolute pos on this panel, where the mouse is currently hovered.</param>
		public bool CheckIsItemDraggableAndUpdateHovers(ITimelineItem hoveredItem, double fAbsPosXOnThisPanel, ref bool bCuttingPossible) {

			bool bIsDraggable = false;
			bCuttingPossible = false;

			for (int i = 0; i < base.Children.Count; i++) {
				StoryboardBaseItem item = (StoryboardBaseItem)base.Children[i];
				item.IsHovered = (item == hoveredItem);
				if (item.IsHovered) {
					double fNearbyPosition = TimeToScreenPos(item.Data.EndTime, true);
					// The difference is negative when the mouse is past the item's end, so that
					// position also enables cutting at the end.
					if (fNearbyPosition - fAbsPosXOnThisPanel < GlobalDefines.SNAP_CUT_DELTA) {
						item.CutPosition = TimelineCutPositions.CutPosition_End;
						bCuttingPossible = true;
					} else {
						item.CutPosition = TimelineCutPositions.CutPosition_None;
					}

					bIsDraggable = true;
					Panel.SetZIndex(base.Children[i], item.zOrder);
				} else {
					item.CutPosition = TimelineCutPositions.CutPosition_None;
				}
			}
			return bIsDraggable;
		}
		#endregion

		/// <summary>
		/// return all selected items. useful for rubberband-selection bounding-box checking or grouping items
		/// </summary>
		/// <returns>returns a list of all selected items</returns>
		public List<ITimelineItem> GetSelectedItems(bool bCloneItems) {
			List<ITimelineItem> SelectedItems = new List<ITimelineItem>();
			foreach (ITimelineItem item in InternalChildren) {
				if (item.Selected) {
					if (bCloneItems) {
						SelectedItems.Add((ITimelineItem)item.Clone());
					} else {
						SelectedItems.Add(item);
					}
				}
			}
			return SelectedItems;
		}

		public List<ItemData> GetAllItems() {
			List<ItemData> ids = TimelineUtils.CreateItemDataListFromTimeLineItems(base.Children);
			return ids;
		}

		/// <summary>
		/// bNeedSingleItemOnly true selects only itemToSelect; false adds it to the current
		/// selection. Listeners receive -2 here instead of TrackIndex.
		/// </summary>
		public void ForceSingleItemSelection(ITimelineItem itemToSelect, bool bNeedSingleItemOnly, bool bNotifyListeners = true) {

			for (int i = 0; i < base.Children.Count; i++) {
				ITimelineItem item = (ITimelineItem)base.Children[i];
				if (bNeedSingleItemOnly) {
					item.Selected = (item == itemToSelect);
				} else {
					item.Selected = (item == itemToSelect) || item.Selected;
				}
			}
			if (bNotifyListeners && OnItemSelectionChanged != null) {
				OnItemSelectionChanged(this, new ItemSelectionChangedEventArgs(-2, bNeedSingleItemOnly));
			}
		}

		/// <summary>
		/// fScreenXPos is relative to our visualtree!
		/// </summary>
		public ITimelineItem GetTopMostItemAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter) {
			return DoGetTopMostItemAtXPos(fScreenXPos, bIsAbsoluteScreenPosGiven, nFilter);
		}

		/// <summary>
		/// pos is relative to our visualtree!
		/// </summary>
		public ITimelineItem GetTopMostItemAtPoint(Point pt, TimelineFilterValues nFilter) {
			return DoGetTopMostItemAtPoint(pt, nFilter);
		}

		/// <summary>
		/// Returns every matching item in the SEARCH_DELTA band, instead of only the topmost one.
		/// </summary>
		public List<ITimelineItem> GetItemsAtXPos(double fScreenXPos, bool bIsAbsoluteScreenPosGiven, TimelineFilterValues nFilter) {

			// translate to absolute position (relative to baseCanvas)
			if (!bIsAbsoluteScreenPosGiven) {
				fScreenXPos += CurrentHorizontalScrollOffset;
			}
			// The band spans SEARCH_DELTA on each side of the X position.
			return GetItemsAtXRange(fScreenXPos, SEARCH_DELTA, nFilter);
		}
	}
}
