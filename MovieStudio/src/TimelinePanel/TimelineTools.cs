/*
 * Static helpers for the timeline panel. They convert between screen positions and time, and turn
 * the mixed objects a timeline list may hold (ITimelineItem, storyboard list items, content
 * controls or raw ItemData) into item data. They also search, sort and validate those lists. Most
 * list methods go through GetItemFromListObject or GetItemDataFromListObject, so an entry that
 * resolves to nothing is skipped rather than failing. The validators decide where transitions and
 * reference items may sit, and ReplaceItem re-points reference items after one item is replaced by
 * several pieces. The drag helpers share a wait counter that the caller owns and passes by ref.
 */
#region Using directives

using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Media.Animation;
using System.Windows.Data;
using System.Linq;
using Ash_Lang2.Interop;
using Peru;
using MovieStudio.Classes;
using System.Windows.Interactivity;
using MovieStudio.Interop.ItemData;
using MovieStudio.Dialogs;
using MovieStudio.Interfaces;

#endregion


namespace MovieStudio.TimelinePanel
{
	#region TimelineUtils

	/// <summary>
	/// Stateless utility class; every member is static except the nested ReplaceItem, which holds
	/// its own old item and replacement list.
	/// </summary>
	public class TimelineUtils
	{
		/// <summary>
		/// Builds a storyboard that fades the target's Opacity from 1 to 0.2 over one second and
		/// back, repeating forever, so one full blink cycle takes two seconds; the caller sets the
		/// target element and starts it.
		/// </summary>
		public static Storyboard createBlinkingStoryBoard()
		{
			Storyboard sb = new Storyboard();
			
			DependencyProperty[] propertyChain = new DependencyProperty[]
			{
				UIElement.OpacityProperty
			};
			
			DoubleAnimationUsingKeyFrames daukf = new DoubleAnimationUsingKeyFrames();
			// "(0)" refers to the first entry of propertyChain, so the animation drives
			// UIElement.OpacityProperty on whatever element the storyboard is applied to.
			PropertyPath propertyPath = new PropertyPath("(0)", propertyChain);
			Storyboard.SetTargetProperty(daukf,  propertyPath);
			
			EasingDoubleKeyFrame kf1 = new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0)));
			EasingDoubleKeyFrame kf2 = new EasingDoubleKeyFrame(0.2, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1000)));
			daukf.KeyFrames.Add( kf1 );
			daukf.KeyFrames.Add( kf2 );
			daukf.RepeatBehavior = RepeatBehavior.Forever;
			// AutoReverse plays the 1 to 0.2 fade backwards after each forward pass instead of
			// jumping back to full opacity.
			daukf.AutoReverse = true;
			
			sb.Children.Add( daukf );
			
			return sb;
		}
		
		/// <summary>
		/// Inverse of TimeToScreenPos: a pixel offset of 300 at a scale factor of 50 gives time 6;
		/// a scale factor of zero yields infinity or NaN rather than an exception.
		/// </summary>
		public static double ScreenToTime(double fScreenPos, double fScaleFactor)
		{
			return  fScreenPos / fScaleFactor;
		}
		
		/// <summary>
		/// Scales a time to pixels with the same factor, so time 6 at scale 50 lands at 300.
		/// </summary>
		public static double TimeToScreenPos(double fTime, double fScaleFactor)
		{
			return  fTime * fScaleFactor;
		}

		/// <summary>
		/// Both a plain success and a replacement count as a successful insert; every other result
		/// is a failure for callers that test this.
		/// </summary>
		public static bool IsItemResultsOk(InnerItems.ItemResults result)
		{
			return result == InnerItems.ItemResults.ir_ok || result == InnerItems.ItemResults.ir_replaced;
		}

		/// <summary>
		/// Maps an insert result to a localized dialog. ir_replaced shows a modal dialog that can
		/// be silenced permanently, three failure or cleanup results each show a simple message,
		/// and ir_ok or any other value shows nothing.
		/// </summary>
		public static void HandleTimelinePanelMessage(Window parent, InnerItems.ItemResults result)
		{
			// Without a running WPF application there is nothing to show a dialog on, so the
			// method returns silently.
			if (Application.Current == null )
			{
				return;
			}
			
			switch( result )
			{
				case InnerItems.ItemResults.ir_replaced:
				{
					// Shown while the setting holds -2 (the default), as SettingsDialog stores it;
					// ticking the ignore box stores -1.
					if (MainWindow.Instance.LoadInt(GlobalDefines.REG_HIDE_DIALOG_TIMELINE_ITEM_REPLACED, -2) < -1)
					{
						string sCaption = Lang._( "MovieStudio.Panelmessage.Replaced.Caption", "Item replaced" );
						string sMessage = Lang._( "MovieStudio.Panelmessage.Replaced.Message", "The inserted item was replaced by an existing one." );
						MessageDialog dlg = new MessageDialog();
						dlg.ShowIgnoreCheckbox();
						dlg.HandleShowModal( null, sMessage, sCaption, MessageBoxButton.OK, MessageBoxImage.Asterisk );
						// Once the user ticks the ignore box, the stored value no longer passes
						// the check above, so later replacements stay silent.
						if (dlg.IsIgnoredChecked)
						{
							MainWindow.Instance.StoreInt(GlobalDefines.REG_HIDE_DIALOG_TIMELINE_ITEM_REPLACED, -1);
							return;
						}
					}
				}
                break;
			
				case InnerItems.ItemResults.ir_not_allowed:
				{
					string sCaption = Lang._( "MovieStudio.Panelmessage.NotAllowed.Caption", "Insert not possible" );
   	   	   	   	   	string sMessage = Lang._( "MovieStudio.Panelmessage.NotAllowed.Message", "The item can't be inserted at the selected position." );
                    MessageDialog.Show( sMessage, sCaption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
				}
				return;

				case InnerItems.ItemResults.ir_not_supported:
				{
					string sCaption = Lang._( "MovieStudio.Panelmessage.InvalidItem.Caption", "Item not supported" );
					string sMessage = Lang._( "MovieStudio.Panelmessage.InvalidItem.Message", "The item is not supported." );
                    MessageDialog.Show( sMessage, sCaption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
				}
				return;

				case InnerItems.ItemResults.ir_additional_items_deleted:
				{
					string sCaption = Lang._( "MovieStudio.Panelmessage.MoreDeleted.Caption", "Items removed" );
					string sMessage = Lang._( "MovieStudio.Panelmessage.MoreDeleted.Message", "Some items were not needed anymore in the timeline and were removed automatically." );
                    MessageDialog.Show(sMessage, sCaption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
				}
				break;
			}
		}

		/// <summary>
		/// Resolves one list entry to its timeline item by trying, in order, the entry itself, a
		/// storyboard list item's Item, and a content control's Content; anything else gives null.
		/// </summary>
		public static ITimelineItem GetItemFromListObject(object listObject)
		{
			ITimelineItem curitem = listObject as ITimelineItem;
			if (null != curitem)
			{
				return curitem;
			}
					
			StoryboardPanel.InnerItems.StoryboardListItem timelineitem = listObject as StoryboardPanel.InnerItems.StoryboardListItem;
			if (null != timelineitem)
			{
				return timelineitem.Item;
			}
					
			ContentControl contentItem = listObject as ContentControl;
			if ( null != contentItem && contentItem.Content != null && contentItem.Content is ITimelineItem )
			{
				return contentItem.Content as ITimelineItem;
			}
			
			return null;
		}
		
		/// <summary>
		/// Raw ItemData entries are returned as they are; otherwise the Data of the resolved
		/// timeline item is returned, or null when nothing resolves.
		/// </summary>
		public static ItemData GetItemDataFromListObject(object listObject)
		{
			// if item is an itemdata -> shotcut
			ItemData itemData = listObject as ItemData;
			if (itemData != null)
			{
				return itemData;
			}

			return GetItemFromListObject(listObject)?.Data;
		}

		/// <summary>
		/// Linear search returning the index of the first entry whose resolved data has the given
		/// unique id, or -1 for a null or empty list or no match; entries that do not resolve are
		/// skipped.
		/// </summary>
		public static int FindItemIndexByUniqueId(long nUniqueId, IList aTimelineItemList)
		{
			if (null == aTimelineItemList || aTimelineItemList.Count <= 0)
			{
				return -1;
			}
						
			int nItems = aTimelineItemList.Count;
			for (int i=0; i<nItems; i++)
			{
				ItemData curdata = GetItemDataFromListObject(aTimelineItemList[i]);
				if (curdata != null && curdata.UniqueId == nUniqueId)
				{
					return i;
				}
			}
			
			return -1;
		}

		/// <summary>
		/// Gibt den ersten Index des TimeLineItems mit der übergeben UniqueId in der im übernommen Liste im Kontext
		/// der Timeline oder -1, falls nicht gefunden, zurück
		/// </summary>
		/// <param name="nUniqueId">Die zu suchende UniqueId</param>
		/// <param name="aTimelineItemList">Die Liste mit den Items</param>
		/// <param name="nStartIndex">Der zu beginnende Index</param>
		/// <returns>Der erste Index des TimeLineItems mit der übergeben UniqueId in der im übernommen Liste im Kontext
		/// der Timeline oder -1, falls nicht gefunden</returns>
		public static int FindItemIndexByUniqueId(long nUniqueId, IList aTimelineItemList, int nStartIndex)
		{
			// check parameters
			if (aTimelineItemList == null || aTimelineItemList.Count <= 0)
				return -1;

			// Starting at nStartIndex lets a caller find later entries with the same id by passing
			// the previous hit plus one.
			int nCount = aTimelineItemList.Count;
			// we have more than 0 Items in the list
			for (int i = nStartIndex; i < nCount; i++)
			{
				ItemData itemData = TimelineUtils.GetItemDataFromListObject(aTimelineItemList[i]);
				if (itemData != null && itemData.UniqueId == nUniqueId)
				{
					return i;
				}
			}

			return -1;
		}

		/// <summary>
		/// Collects every reference item whose ReferenceId equals nUniqueID. The list is walked
		/// from the end, so the result is in reverse list order; an id of zero or below always
		/// gives an empty list.
		/// </summary>
		public static List<ItemData> GetReferenceItemsByUniqueId(long nUniqueID, IList aTimelineItemList)
		{
		    List<ItemData> referencedItems = new List<ItemData>();
          	  
          	if (nUniqueID > 0)
			{
	            for (int i = aTimelineItemList.Count - 1; i >= 0; i--)
	            {
	                ItemData curdata = GetItemDataFromListObject(aTimelineItemList[i]);
	                if (curdata != null && utils.IsReferenceItem(curdata))
	                {
	        	        // Only entries that utils.IsReferenceItem accepts reach this cast, which
	        	        // reads their ReferenceId.
	        	        IReferenceItemData refdata = (IReferenceItemData)curdata;

	                    if (refdata.ReferenceId == nUniqueID)
	                    {
	                        referencedItems.Add(curdata);
	                    }
	                }
	            }
            }
			
			return referencedItems;
		}
		
		/// <summary>
		/// Only transitions are checked. A transition needs an entry on both sides of nIndex, and
		/// any transition already directly left (nIndex-1) or right (nIndex) of it is returned in
		/// ItemsToDelete; non-transitions are always allowed with an empty list.
		/// </summary>
		public static bool IsNewItemAllowedDetail(ITimelineItem item, IList aTimelineItemList, int nIndex, bool bExcludeItemUniqueId, out List<ItemData> ItemsToDelete)
		{
			ItemsToDelete = new List<ItemData>();
										
			TransitionItemData itemData = item.Data as TransitionItemData;
			if (itemData != null)
			{
				// Index 0 has no left neighbour and Count has no right one, so a transition is
				// refused there; for a list of 4, only indexes 1 to 3 pass.
				if (nIndex <= 0 || nIndex >= aTimelineItemList.Count)
				{
					return false;
				}
			
				ItemData leftitem = GetItemDataFromListObject(aTimelineItemList[nIndex-1]);
				if (null != leftitem && leftitem is TransitionItemData)
				{
					// With bExcludeItemUniqueId set, a neighbour carrying the same unique id as
					// the dragged item is not reported for deletion.
					if (!bExcludeItemUniqueId || item.UniqueId != leftitem.UniqueId)
					{
						ItemsToDelete.Add(leftitem);
					}
				}
			
				if (nIndex < aTimelineItemList.Count)
				{
					ItemData rightitem = GetItemDataFromListObject(aTimelineItemList[nIndex]);
					if (null != rightitem && rightitem is TransitionItemData)
					{
						if (!bExcludeItemUniqueId || item.UniqueId != rightitem.UniqueId)
						{
							ItemsToDelete.Add(rightitem);
						}
					}
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// Returns true when fTimestamp lies within the start and end time, both inclusive, of any
		/// item whose FilterValue has the FilterChainedVideoPictureItemData bit set.
		/// </summary>
		public static bool IsValidReferenceItemDropPosition(double fTimestamp, IList aTimelineItemList)
		{
			for (int i=0; i<aTimelineItemList.Count; i++)
			{
				ITimelineItem curItem = GetItemFromListObject(aTimelineItemList[i]);
				if (curItem != null && ((int)curItem.FilterValue & (int)TimelineFilterValues.FilterChainedVideoPictureItemData) > 0 && fTimestamp >= curItem.Data.StartTime && fTimestamp <= curItem.Data.EndTime)
				{
					return true;
				}
			}
			
			// not found
			return false;
		}

		/// <summary>
		/// Bit tested against an item's FilterValue by the four-argument overload below.
		/// </summary>
		private const int REFERENCE_PARENT_FILTER_FLAG = 2;

		/// <summary>
		/// Prüft ob beim Draggen eines ReferenceItems über die Timeline an der richtigen Stelle abgelegt wird. an diesen stehen
		/// müssen Images, Video oder Hintergrundthemes
		/// </summary>
		/// <param name="Data">ReferenceItem welches sich im Draggen befindet</param>
		/// <param name="fTimestamp">Timecode an welcher das Item sich gerade befindet</param>
		/// <param name="aTimelineItemList">Liste der Timelineitems an denen das Item sich befindet</param>
		/// <returns>true, wenn am aktuellen Timecode ein Item vorhanden ist mit diesem es verknüpft werden kann, sonst false</returns>
		public static bool IsValidReferenceItemDropPosition(ItemData Data, double fTimestamp, IList aTimelineItemList, double fTotalDuration)
		{
			// The drop needs at least this much timeline left after the cursor; a theme with a
			// positive MinimumDuration raises it.
			double min_duration = 0.1;
			if (Data != null)
			{
				ThemeItemData theme = Data as ThemeItemData;
				if (theme != null && theme.MinimumDuration > 0.0)
					min_duration = theme.MinimumDuration;
			}
			// With a total duration of 10 and a minimum of 0.1, a timestamp of 9.95 gives 10.05
			// and is refused; a total of zero or less skips this check.
			if (fTotalDuration > 0.0 && fTimestamp + min_duration > fTotalDuration)
				return false;

			// durch alle Items gehen und überprüfen ob Cursor auf diesem Item
			for (int i = 0; i < aTimelineItemList.Count; i++)
			{
				ITimelineItem current_item = GetItemFromListObject(aTimelineItemList[i]);
				if (current_item == null)
					continue;

				// es ist kein Referenceitem auf dem Cursor und somit gültig?
				// das Prüfbereich des Items geht von StartTime bis EndTime
				if (((int)current_item.FilterValue & REFERENCE_PARENT_FILTER_FLAG) > 0 && fTimestamp >= current_item.Data.StartTime && fTimestamp <= current_item.Data.EndTime)
					return true;
			}

			// auf dem Cursor konnte kein gültiges Referenceitem gefunden werden
			return false;
		}

		/// <summary>
		/// verbindet ein ReferenceItem mit dem zugrundeliegendem (visuellem) Item
		/// </summary>
		/// <param name="referenceItem">das ReferenceItem, was gebunden werden soll</param>
		/// <param name="aTimelineItemList">alle anderen Items, von denen eines als Parent des ReferenceItems benutzt werden soll</param>
		public static void BindReferenceItemToBestParent(TimelineBaseItem referenceItem, IList aTimelineItemList)
		{
			// Items whose data is not reference data are left untouched.
			IReferenceItemData referenceItemData = referenceItem.Data as IReferenceItemData;
			if (referenceItemData == null)
				return;

			for (int i = 0; i < aTimelineItemList.Count; i++)
			{
				ITimelineItem currentItem = GetItemFromListObject(aTimelineItemList[i]);
				if (currentItem == null)
					continue;

				if (utils.IsVideoPictureOrThemeBackgroundItem(currentItem.Data))
				{
					// The first item in list order that passes
					// utils.IsVideoPictureOrThemeBackgroundItem and whose span, by these two
					// comparisons, holds the reference start becomes the parent; if none matches,
					// nothing changes.
					if (utils.CompareABiggerEqualB(referenceItem.Data.StartTime, currentItem.Data.StartTime) &&
						utils.CompareASmallerB(referenceItem.Data.StartTime, currentItem.Data.EndTime))
					{
						referenceItemData.ReferenceId = currentItem.UniqueId;
						// The reference snaps to the whole parent span, taking over its start and
						// duration as well as its id.
						referenceItem.Data.StartTime = currentItem.Data.StartTime;
						referenceItem.Data.Duration = currentItem.Data.Duration;

						return;
					}
				}
			}
		}

		/// <summary>
		/// Walks left from nIndex-1: true at the first video, picture or theme background item,
		/// false at the first transition or at the list start; other entries are skipped. In
		/// [video, title, transition] with nIndex 2, the title is skipped and the video gives true.
		/// </summary>
		static bool IsVideoOrPictureAfterLastTransitionOrStart(int nIndex, IList aItemList)
		{
			while (nIndex > 0)
			{
				nIndex--;
				ItemData curdata = GetItemDataFromListObject(aItemList[nIndex]);
				if (curdata != null)
				{
					if (utils.IsVideoPictureOrThemeBackgroundItem(curdata))
					{
						return true;
					}
					if (utils.IsTransitionItem(curdata))
					{
						return false;
					}
				}
			}
			return false;
		}
		
		/// <summary>
		/// Mirror of the method above, walking right from nIndex+1 up to the last entry.
		/// </summary>
		static bool IsVideoOrPictureBeforeNextTransitionOrEnd(int nIndex, IList aItemList)
		{
			while (nIndex < aItemList.Count-1)
			{
				nIndex++;
				ItemData curdata = GetItemDataFromListObject(aItemList[nIndex]);
				if (curdata != null)
				{
					if (utils.IsVideoPictureOrThemeBackgroundItem(curdata))
					{
						return true;
					}
					if (utils.IsTransitionItem(curdata))
					{
						return false;
					}
				}
			}
			return false;
		}
		
		/// <summary>
		/// Out-of-range indexes are invalid; any entry that is not a transition, including one
		/// without data, is valid.
		/// </summary>
		public static bool IsActualItemAllowedDetail(int nIndex, IList aItemList)
		{
			if (nIndex < 0 || nIndex >= aItemList.Count)
			{
				return false;
			}
			
			// Get itemdata from listObject
			ItemData itemData = GetItemDataFromListObject(aItemList[nIndex]);
			TransitionItemData transItemData = itemData as TransitionItemData;
			if (transItemData == null)
			{
				return true;
			}
			
			// are there enough before and after the transition
			if (!IsVideoOrPictureAfterLastTransitionOrStart(nIndex, aItemList) || !IsVideoOrPictureBeforeNextTransitionOrEnd(nIndex, aItemList))
			{
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// Copies the resolved ItemData of each entry in list order and skips entries that resolve
		/// to nothing; a null or empty list gives an empty list.
		/// </summary>
		public static List<ItemData> CreateItemDataListFromTimeLineItems(IList aItemList)
		{
			List<ItemData> aTimelineItemDataList = new List<ItemData>();
			if (null == aItemList || aItemList.Count <= 0)
			{
				return aTimelineItemDataList;
			}
			
			for (int i=0; i<aItemList.Count; i++)
			{
				ItemData curdata = GetItemDataFromListObject(aItemList[i]);
				if (curdata != null)
				{
					aTimelineItemDataList.Add(curdata);
				}
			}
			
			return aTimelineItemDataList;
		}
		
		/// <summary>
		/// These five commands work on exactly one selected item; every other command gives false.
		/// </summary>
		public static bool CommandNeedsSingleItemSelection(MainCommands command)
		{
			switch (command)
			{
			case MainCommands.itemsplitting:
			case MainCommands.itemstartend:
			case MainCommands.itemedittext:
			case MainCommands.itemnormalize:
			case MainCommands.itemaddeffect:
				return true;
			}
			
			return false;
		}
		
		public static bool CommandNeedsCursorInsideItem(MainCommands command)
		{
			return command == MainCommands.itemSplitAtCurrentPosition;
		}

		/// <summary>
		/// Orders by descending start time, so the later item comes first.
		/// </summary>
		public static int DescItemTimeComparer(ITimelineItem i1, ITimelineItem i2)
		{
			if (i1.Data.StartTime > i2.Data.StartTime)
			{
				return -1;
			}
			return  1;
		}

		/// <summary>
		/// Ascending start-time comparer for mixed list objects; only ItemData and ITimelineItem
		/// resolve to data here.
		/// </summary>
		public static int AscItemDataTimeComparer(object o1, object o2)
		{
			if (o1==o2)
			{
				return 0;
			}

			ItemData data1 = ConvertTimelineItemToType<ItemData>(o1);
			ItemData data2 = ConvertTimelineItemToType<ItemData>(o2);

			// Entries without data sort after those with data, and two such entries count as
			// equal.
			if (data1 == null || data2 == null)
			{
				if (data1 != null)
				{
					return -1;
				}
				else if (data2 != null)
				{
					return 1;
				}
				
				return 0;
			}
			
			// Start times that utils.IsDoubleEqual treats as equal compare as 0, so the result
			// does not depend on tiny rounding differences.
			if (utils.IsDoubleEqual(data1.StartTime, data2.StartTime))
			{
				return 0;
			}
			else if (data1.StartTime < data2.StartTime)
			{
				return -1;
			}
			
			return 1;
		}

		/// <summary>
		/// searches for the begin or end of the first (if any) 200ms long gap in a list of timeline items considering only video and theme items. returns 0.1 if the timeline is empty =<0
		/// regards all relevant items and sorts them AFTER populating the list (Range: from first to last relevant item)
		/// </summary>
		/// <param name="timelineItems">relevant list of timeline items</param>
		/// <returns>-1 if none was found, or begin/end time of the first gap</returns>
		public static double GetFirst200msGapInRelevantItemList(List<ItemData> timelineItems)
		{
			//result variables
			List<ItemData> filteredItems = new List<ItemData>();

			//Range: from first Item to last Item
			foreach(ItemData a in timelineItems)
			{
				if(utils.IsVideoPictureOrThemeBackgroundItem(a))
				{
					filteredItems.Add(a);
				}
			}
			// With no video, picture or theme background item, 0.1 is returned as the insertion
			// point.
			if (filteredItems.Count < 1)
				return 0.1;

			// Sorting after filtering makes the gap scan below run in time order, whatever order
			// the input list had.
			filteredItems.Sort(AscItemDataTimeComparer);

			//all right, first check the special case: gap between timeline-start and first item?
			if (filteredItems[0].StartTime > 0.2)
				return filteredItems[0].StartTime;

			// Example: sorted items 0 to 3 and 3.5 to 5 leave a 0.5 gap, so 3.1 is returned, 0.1
			// past the first item's end; gaps of 0.2 or less are ignored.
			for (int i = 0; i < filteredItems.Count - 1; i ++)
			{
				if (filteredItems[i + 1].StartTime - filteredItems[i].EndTime > 0.2)
					return filteredItems[i].EndTime + 0.1;
			}

			//no 200ms gap found at all, return -1 == invalid
			return -1;
		}

		/// <summary>
		/// Two items match when both or neither are reference items per utils.IsReferenceItem; two
		/// nulls match, one null does not.
		/// </summary>
		public static bool IsSameSelectionType(ItemData item1, ItemData item2)
		{
			if (item1 == null && item2 == null )
			{
				return true;
			}
			else if (item1 == null || item2 == null )
			{
				return false;
			}
			
			bool ref1 = utils.IsReferenceItem(item1);
			bool ref2 = utils.IsReferenceItem(item2);
			
			return ref1 == ref2;
		} 
				

		/// <summary>
		/// Same rule as the ItemData overload, applied to each item's Data.
		/// </summary>
		public static bool IsSameSelectionType(ITimelineItem item1, ITimelineItem item2)
		{
			if (item1 == null && item2 == null )
			{
				return true;
			}
			else if (item1 == null || item2 == null )
			{
				return false;
			}
			
			bool ref1 = utils.IsReferenceItem(item1.Data);
			bool ref2 = utils.IsReferenceItem(item2.Data);
			
			return ref1 == ref2;
		} 
				
		/// <summary>
		/// Copies start time and duration, and for a video source also the position inside the
		/// source video; nothing happens when either side is null.
		/// </summary>
		public static void MovePropertiesFromItemToItem(ItemData fromItem, ItemData toItem)
		{
			if ( fromItem == null || toItem == null )
			{
				return;
			}
			
			toItem.StartTime = fromItem.StartTime;
			toItem.Duration = fromItem.Duration;
			
			VideoItemData fromVItem = fromItem as VideoItemData;
			VideoItemData toVItem = toItem as VideoItemData;
			if (fromVItem != null)
			{
				toVItem.VideoStartTime = fromVItem.VideoStartTime;
			}
		}
		
		/// <summary>
		/// Setting the counter to the limit makes the next drag event inside an edge zone scroll at
		/// once.
		/// </summary>
		public static void ResetDragScrollWaitCounter(ref int nDragScrollWaitCounter)
		{
			nDragScrollWaitCounter = GlobalDefines.DRAG_WAIT_COUNTER_LIMIT;
		}

		/// <summary>
		/// Scrolls the viewer by 50 units while a drag hovers within DRAG_SCROLL_OFFSET of its left
		/// or right edge. The counter throttles this: an edge event scrolls only when the counter
		/// equals the limit and resets it to 0, otherwise it increments it, so scrolling repeats
		/// every limit-plus-one edge events. Events outside both zones leave the counter unchanged.
		/// </summary>
		public static void HandleDragScrolling(DragEventArgs e, ScrollViewer scrollviewer, ref int nDragScrollWaitCounter)
		{
			if (e == null || scrollviewer == null)
			{
				return;
			}

			Point ItemPos = e.GetPosition(scrollviewer);

			// right
			if (ItemPos.X > scrollviewer.ActualWidth - GlobalDefines.DRAG_SCROLL_OFFSET && ItemPos.X < scrollviewer.ActualWidth && ItemPos.Y >= 0 && ItemPos.Y <= scrollviewer.ActualHeight)
			{
				// The counter is reset even when no horizontal scrollbar is visible, so the
				// throttling keeps the same rhythm.
				if (nDragScrollWaitCounter == GlobalDefines.DRAG_WAIT_COUNTER_LIMIT)
				{
					nDragScrollWaitCounter = 0;
					
					if (scrollviewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
					{
						scrollviewer.ScrollToHorizontalOffset(scrollviewer.HorizontalOffset + 50);
					}
				}
				else
				{
					nDragScrollWaitCounter++;
				}
			}
			else if (ItemPos.X < GlobalDefines.DRAG_SCROLL_OFFSET && ItemPos.X >= 0 && ItemPos.Y >= 0 && ItemPos.Y <= scrollviewer.ActualHeight) // left
			{
				if (nDragScrollWaitCounter == GlobalDefines.DRAG_WAIT_COUNTER_LIMIT)
				{
					nDragScrollWaitCounter = 0;
					
					if (scrollviewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
					{
						// Clamped at 0, so the offset never goes negative near the left end.
						scrollviewer.ScrollToHorizontalOffset(Math.Max(0.0f, scrollviewer.HorizontalOffset - 50));
					}
				}
				else
				{
					nDragScrollWaitCounter++;
				}
			}
		}

		/// <summary>
		/// Builds ascending, deduplicated start and/or end times of all non-reference items,
		/// optionally without transitions. Items 0 to 3 and 3 to 5 with both flags give 0, 3, 5;
		/// the duplicate check uses exact double equality.
		/// </summary>
		public static List<double> CreateSortedTimestampListFromTimelineItems(IList aTimelineItemList, bool addStartTimes, bool addEndTimes, bool removeTransitions)
		{
			List<double> aTimestampList = new List<double>();
			
			if (null == aTimelineItemList || aTimelineItemList.Count <= 0)
			{
				return aTimestampList;
			}
						
			for (int i=0; i<aTimelineItemList.Count; i++)
			{
				ItemData curdata = GetItemDataFromListObject(aTimelineItemList[i]);
				if (curdata != null && !utils.IsReferenceItem(curdata))
				{
					if (removeTransitions && utils.IsTransitionItem(curdata))
					{
						continue;
					}

					if (addStartTimes && !aTimestampList.Contains(curdata.StartTime))
					{
						aTimestampList.Add(curdata.StartTime);
					}
					
					if (addEndTimes && !aTimestampList.Contains(curdata.EndTime))
					{
						aTimestampList.Add(curdata.EndTime);
					}
				}
			}
			
			// sort
			aTimestampList.Sort();
			
			return aTimestampList;
		}


		/// <summary>
		/// Only the three listed skip positions are handled; any other returns fDefaultTimeStamp
		/// unchanged, as does a search that finds nothing.
		/// </summary>
		public static double FindTimestampForSkipPosition(Interfaces.SkipPositions skipPos, double fCursorPosition, double fDefaultTimeStamp, IList aTimelineItemList)
		{
			switch ( skipPos )
			{
				case Interfaces.SkipPositions.Skip2Start: 
				case Interfaces.SkipPositions.Skip2VideoItem_Next: 
				case Interfaces.SkipPositions.Skip2VideoItem_Prev: 
				break;

				default:
				return fDefaultTimeStamp;
			}

			double ret = fDefaultTimeStamp;

			// get timestamps
			List<double> aTimestampList = CreateSortedTimestampListFromTimelineItems(aTimelineItemList, true, skipPos != Interfaces.SkipPositions.Skip2Start, false);
			
			// For Skip2Start only start times are gathered and the earliest wins; with no items
			// the default stays.
			if (skipPos == Interfaces.SkipPositions.Skip2Start)
			{
				if (aTimestampList.Count > 0)
				{
					ret = aTimestampList[0];
				}
			}
			else if (skipPos == Interfaces.SkipPositions.Skip2VideoItem_Next)
			{
				// With timestamps 0, 3, 5 and the cursor at 4, Next stops at 5, the first value
				// strictly after the cursor.
				foreach (double aTimestamp in aTimestampList)
				{
					double nTimestamp = aTimestamp;
					if (nTimestamp > fCursorPosition)
					{
						ret = nTimestamp;
						break;
					}
				}
			}
			else if (skipPos == Interfaces.SkipPositions.Skip2VideoItem_Prev)
			{
				// Same list and cursor: Prev keeps overwriting with values below 4 and stops at 5,
				// giving 3, the last value strictly before the cursor.
				foreach (double aTimestamp in aTimestampList)
				{
					double nTimestamp = aTimestamp;
					if (nTimestamp < fCursorPosition)
					{
						ret = nTimestamp;
					}

					if (nTimestamp >= fCursorPosition)
					{
						break;
					}
				}
			}
			
			return ret;
		}

		/// <summary>
		/// Returns the object itself when it already is a T; an ITimelineItem is converted through
		/// its Data and EnableActionControls; anything else gives null.
		/// </summary>
		public static T ConvertTimelineItemToType<T>(Object item) where T : class
		{
			if (item == null)
			{
				return null;
			}
			
			if (item is T)
			{
				return item as T;
			}
			
			ITimelineItem titem = item as ITimelineItem;
			if (titem == null)
			{
				return null;
			}

			return ConvertTimelineItemToType<T>(titem.Data, titem.EnableActionControls);
		}

		/// <summary>
		/// ItemData is returned directly, while the two item types are newly created through their
		/// factories on each call; any other T gives null.
		/// </summary>
		public static T ConvertTimelineItemToType<T>(ItemData data, bool bEnableActionControls) where T : class
		{
			if (typeof(T) == typeof(ItemData))
			{
				return data as T;
			}
			
			if (typeof(T) == typeof(TimelineBaseItem))
			{
				return TimelineItemFactory.CreateItemFromItemData(data, bEnableActionControls) as T;
			}
				
			if (typeof(T) == typeof(StoryboardPanel.StoryboardBaseItem))
			{
				return StoryboardPanel.StoryboardItemFactory.CreateItemFromItemData(data, bEnableActionControls) as T;
			}
			
			return null;
		}
		
		/// <summary>
		/// Pairs an item that is being replaced with the items that take its place; NewItems should
		/// be filled, in timeline order, before ChangeReferenceItemsFromOldToNewItems runs.
		/// </summary>
		public class ReplaceItem
		{
			public ItemData OldItem;
			public List<ItemData> NewItems;
			
			public ReplaceItem(ItemData baseItem)
			{
				OldItem  = baseItem;
				NewItems = new List<ItemData>();
			}
			
			/// <summary>
			/// Moves every reference item that pointed at OldItem onto the new piece covering its
			/// position and recomputes its start time there; without OldItem, list entries or
			/// references, nothing happens.
			/// </summary>
			public void ChangeReferenceItemsFromOldToNewItems(IList aTimelineItemList)
			{
				if (OldItem == null || null == aTimelineItemList || aTimelineItemList.Count <= 0 )
				{
					// invalid
					return;
				}
				
		        // get reference to separated item
		        List<ItemData> referencedItems = GetReferenceItemsByUniqueId(OldItem.UniqueId, aTimelineItemList);
		        if (referencedItems == null || referencedItems.Count < 1)
		        {
		            return;
		        }

				// For video, positions are measured in source-video time, so pieces cut from the
				// same clip can be matched by their video ranges.
				VideoItemData videoItem = OldItem as VideoItemData;
				if (videoItem != null)
				{
	    	        for (int x = 0; x < referencedItems.Count; x++)
    	    	    {
			            // Example: OldItem starting at 10 with VideoStartTime 2 and a reference at
			            // 13 gives source position 5.
			            double posInTarget = referencedItems[x].StartTime - videoItem.StartTime + videoItem.VideoStartTime;

						// Find the video item at the reference position and change the reference id
						int nTargetIndex = NewItems.Count - 1;
						// Scanning back from the last piece, each video piece ending at or after
						// the position becomes the candidate until one ends before it. With pieces
						// covering video 2 to 4 and 4 to 8, position 5 picks index 1; non-video
						// pieces never become the candidate, and the default is the last piece.
						for (int i = NewItems.Count - 1; i >= 0; i--)
						{
							VideoItemData curvItem = NewItems[i] as VideoItemData;
							if (curvItem != null)
							{
								if (curvItem.VideoEndTime < posInTarget)
								{
									break;
								}

								nTargetIndex = i;
							}
						}

    	    	        IReferenceItemData refdata = (IReferenceItemData)referencedItems[x];
			            refdata.ReferenceId = NewItems[nTargetIndex].UniqueId;

						// check if the item was splitted, than we need to set the actual videotime
						VideoItemData vItem = NewItems[nTargetIndex] as VideoItemData;
						if (vItem != null)
						{
							// The position is clamped into the chosen piece's video range and made
							// relative to it: 5 within 4 to 8 stays 5, giving offset 1. A
							// non-video target keeps the source position unchanged.
							posInTarget = Math.Max( Math.Min( posInTarget, vItem.VideoEndTime), vItem.VideoStartTime);
							posInTarget -= vItem.VideoStartTime;
						}

			            // The reference lands at the chosen piece's timeline start plus the
			            // offset, so piece 1 starting at 20 puts the reference at 21.
			            referencedItems[x].StartTime = NewItems[nTargetIndex].StartTime + posInTarget;
		            }
		            
		            return;
		        }
		        
  	            for (int x = 0; x < referencedItems.Count; x++)
   	    	    {
		            // Outside video, the offset is measured on the timeline from the old item's
		            // start and is consumed piece by piece by duration below.
		            double posInTarget = referencedItems[x].StartTime - OldItem.StartTime;

					// find position in new item list
					int nTargetIndex = 0;
					for (int i=0;i<NewItems.Count; i++)
					{
						double itemDur = NewItems[i].Duration;
						
						// The position lands in the first piece whose duration it does not reach.
						// Example: durations 3 and 4 with position 5 give index 1 and offset 2. If
						// it passes every piece, the last piece takes it with the offset from that
						// piece's start.
						if (posInTarget - itemDur < 0 || i == NewItems.Count - 1)
						{
							nTargetIndex = i;
							break;
						}
						
						posInTarget = posInTarget - itemDur;
					}

   	    	        IReferenceItemData refdata = (IReferenceItemData)referencedItems[x];
		            refdata.ReferenceId = NewItems[nTargetIndex].UniqueId;
		            // Continuing the example, offset 2 in a piece starting at 13 places the
		            // reference at 15.
		            referencedItems[x].StartTime = NewItems[nTargetIndex].StartTime + posInTarget;
	            }
			}
		}
	}
	#endregion



}
