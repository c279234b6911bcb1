using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using FreeImageAPI;
using Ash_Lang2.Interop;

using MovieStudio.Application;
using MovieStudio.Classes;
using MovieStudio.Dialogs;
using MovieStudio.Dialoghosts;
using MovieStudio.Designer;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interfaces;
using MovieStudio.StoryboardPanel;
using MovieStudio.Interop;
using MovieStudio.StoryboardPanel.InnerItems;
using MovieStudio.TimelinePanel.InnerItems;
using System.Windows.Threading;


namespace MovieStudio.TimelinePanel
{
    /// <summary>
    /// <c>TimelineUtils</c> Stellt statische Timeline unabhängige Hilfsmethoden bereit
    /// </summary>
    public class TimelineUtils
    {
        /// <summary>
        /// Flag in <c>ITimelineItem.FilterValue</c> für Items, mit denen ein ReferenceItem verknüpft werden kann
        /// </summary>
        private const int REFERENCE_PARENT_FILTER_FLAG = 2;

        /// <summary>
        /// erstellt ein <c>System.Windows.Media.Animation.Storyboard</c> für den Blickeffekt (siehe Scenario)
        /// </summary>
        /// <returns>das Storyboard</returns>
        public static Storyboard createBlinkingStoryBoard()
        {
            // The storyboard has no target, so the caller must attach it to an element.
            Storyboard storyboard = new Storyboard();

            DependencyProperty[] propertyChain = new DependencyProperty[] { UIElement.OpacityProperty };

            DoubleAnimationUsingKeyFrames doubleKeyFrameAnimation = new DoubleAnimationUsingKeyFrames();
            Storyboard.SetTargetProperty( doubleKeyFrameAnimation, new PropertyPath("(0)", propertyChain) );

            // Opacity goes from 1 to 0.2 over one second. AutoReverse brings it back, so one blink
            // takes two seconds and repeats forever.
            EasingDoubleKeyFrame LinearKeyFrame1 = new EasingDoubleKeyFrame( 1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0)) );
            EasingDoubleKeyFrame LinearKeyFrame2 = new EasingDoubleKeyFrame( 0.2, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1000)) );

            doubleKeyFrameAnimation.KeyFrames.Add(LinearKeyFrame1);
            doubleKeyFrameAnimation.KeyFrames.Add(LinearKeyFrame2);

            doubleKeyFrameAnimation.RepeatBehavior = RepeatBehavior.Forever;
            doubleKeyFrameAnimation.AutoReverse = true;

            storyboard.Children.Add(doubleKeyFrameAnimation);

            return storyboard;
        }

        /// <summary>
        /// prüft ein ItemResults-Ergebnis, ob es ein Fehler ist, oder nicht
        /// </summary>
        /// <param name="result">das zu prüfende ItemResults-Ergebnis</param>
        /// <returns>true, wenn es kein Fehler ist, sonst false</returns>
        public static bool IsItemResultsOk(ItemResults result)
        {
            // ir_replaced also counts as success, since the item did land in the timeline.
            return (result == ItemResults.ir_ok) || (result == ItemResults.ir_replaced);
        }

        /// <summary>
        /// Zeigt den im als Parameter übergebenen <c>ItemResult</c>-Wert repräsentierten Nachrichtendialog an
        /// </summary>
        /// <param name="result">Trägt das Ergebnis (Fehler, Warnung etc.) einer Aktion in der Timeline</param>
        public static void HandleTimelinePanelMessage(Window parent, ItemResults result)
        {
            // Without a running WPF application no dialog can be shown, so nothing is reported.
            if (System.Windows.Application.Current == null)
                return;

            switch (result)
            {
                case ItemResults.ir_replaced:
                    // Replaced and auto-deleted notices can be suppressed by the user through
                    // their keys. Not-allowed and not-supported messages are always shown.
                    MessageDialog.ShowIfNotIgnored(Lang._("MovieStudio.Panelmessage.Replaced.Message", "he inserted item was replaced with an existing one."),
                                                Lang._("MovieStudio.Panelmessage.Replaced.Caption", "Item replaced"),
                                                MessageBoxButton.OK,
                                                MessageBoxImage.Asterisk,
                                                GlobalDefines.REG_HIDE_DIALOG_TIMELINE_ITEM_REPLACED);
                    break;
                case ItemResults.ir_not_allowed:
                    string notAllowedCaption = Lang._("MovieStudio.Panelmessage.NotAllowed.Caption", "Insert not possible");
                    MessageDialog.Show(Lang._("MovieStudio.Panelmessage.NotAllowed.Message", "The item can't be inserted at the selected position."),
                                                notAllowedCaption,
                                                MessageBoxButton.OK,
                                                MessageBoxImage.Asterisk);
                    break;
                case ItemResults.ir_not_supported:
                    string notSupportedCaption = Lang._("MovieStudio.Panelmessage.InvalidItem.Caption", "Item not supported");
                    MessageDialog.Show(Lang._("MovieStudio.Panelmessage.InvalidItem.Message", "This item is not supported."),
                                                notSupportedCaption,
                                                MessageBoxButton.OK,
                                                MessageBoxImage.Asterisk);
                    break;
                case ItemResults.ir_additional_items_deleted:
                    MessageDialog.ShowIfNotIgnored(Lang._("MovieStudio.Panelmessage.MoreDeleted.Message", "Some items were no longer required and were removed from the timeline."),
                                                    Lang._("MovieStudio.Panelmessage.MoreDeleted.Caption", "Items removed"),
                                                    MessageBoxButton.OK,
                                                    MessageBoxImage.Asterisk,
                                                    GlobalDefines.REG_HIDE_DIALOG_TIMELINE_ITEM_AUTODELETED);
                    break;
                default: break;
            }
        }

        /// <summary>
        /// Gibt das an den benutzer durchgereichte Objekt als ITimelineItem zurück, falls möglich.
        /// </summary>
        /// <param name="listObject">das Userobjekt</param>
        /// <returns>entweder das ITimelineItem, es das Userobjekt implementiert, einen ContentControl, dessen Content
        /// ein ITimelineItem implementiert oder null wenn es kein ITimelineItem gibt</returns>
        public static ITimelineItem GetItemFromListObject(object listObject)
        {
            // direct type speciation
            ITimelineItem item = listObject as ITimelineItem;
            if (item != null)
                return item;

            // type specification from storyboard item
            StoryboardListItem storyBoardItem = listObject as StoryboardListItem;
            if (storyBoardItem != null)
                return storyBoardItem.Item;

            // type specification from content control
            ContentControl contentControl = listObject as ContentControl;
            if (contentControl != null && contentControl.Content != null && contentControl.Content is ITimelineItem)
                return contentControl.Content as ITimelineItem;

            // anything else
            return null;
        }

        /// <summary>
        /// Gibt das an den benutzer durchgereichte Objekt als ItemData zurück, falls möglich.
        /// </summary>
        /// <param name="listObject">das Userobjekt</param>
        /// <returns>entweder ein ItemData oder null wenn das nicht möglich ist</returns>
        public static ItemData GetItemDataFromListObject(object listObject)
        {
            // direct type speciation
            ItemData itemData = listObject as ItemData;
            if (itemData != null)
                return itemData;

            // try getting the item from the list object and see if that has an ItemData
            ITimelineItem item = GetItemFromListObject(listObject);
            if (item != null)
                return item.Data;

            // anything else
            return null;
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

            // nStartIndex is inclusive. Entries without ItemData are skipped.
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
        /// Gibt alle Items mit der übergeben UniqueId in der im übernommen Liste im Kontext
        /// der Timeline zurück
        /// </summary>
        /// <param name="nUniqueId">Die zu suchende UniqueId</param>
        /// <param name="aTimelineItemList">Die Liste mit den TimeLineItems</param>
        /// <returns>Die gefundenen Einträge</returns>
        public static List<ItemData> GetReferenceItemsByUniqueId(long nUniqueID, IList aTimelineItemList)
        {
            List<ItemData> returnedItems = new List<ItemData>();
            // An id of 0 matches nothing and yields an empty list. The list is scanned from the
            // end, so matches come back in reverse list order.
            if (nUniqueID != 0)
            {
                for (int i = aTimelineItemList.Count - 1; i >= 0; i--)
                {
                    ItemData itemData = TimelineUtils.GetItemDataFromListObject(aTimelineItemList[i]);
                    IReferenceItemData refItem;
                    if (itemData != null && utils.IsReferenceItem(itemData))
                    {
                        refItem = itemData as IReferenceItemData;
                        if (refItem.ReferenceId == nUniqueID)
                            returnedItems.Add(itemData);
                    }
                }
            }
            return returnedItems;
        }

        /// <summary>
        /// Pairs an item with the pieces that take its place, so reference items bound to the old
        /// item can be moved to the matching piece.
        /// </summary>
        public class ReplaceItem
        {
            /// <summary>
            /// das alte Item, welches ersetzt werden soll
            /// </summary>
            public ItemData OldItem;

            /// <summary>
            /// die neuen Items, mit denen das alte ersetzt werden soll
            /// </summary>
            public List<ItemData> NewItems;

            public ReplaceItem(ItemData baseItem)
            {
                OldItem = baseItem;
                NewItems = new List<ItemData>();
            }
            
            /// <summary>
            /// Rebinds every reference item that pointed at OldItem to the new piece covering the
            /// same moment, and moves its StartTime and Duration onto that piece. It does nothing
            /// when OldItem is null, the list is empty, or no reference points at OldItem.
            /// </summary>
            public void ChangeReferenceItemsFromOldToNewItems(IList aTimelineItemList)
            {
                if (OldItem == null || aTimelineItemList == null || aTimelineItemList.Count <= 0)
                    return;

                List<ItemData> oldrefitems = TimelineUtils.GetReferenceItemsByUniqueId(OldItem.UniqueId, aTimelineItemList);
                if (oldrefitems == null || oldrefitems.Count < 1)
                    return;

                // Video items map through the source-video time, which accounts for
                // VideoStartTime. All other items map by plain timeline offset and the pieces'
                // Duration.
                VideoItemData oldVideoItem = OldItem as VideoItemData;
                if (oldVideoItem != null)
                {
                    double etime;
                    int pos;
                    for (int refindex = 0; refindex < oldrefitems.Count; refindex++) //jeder ReferenceItem muss mit einem der neuen raw items im Zusammenhang stehen
                    {
                        // Worked example with old item StartTime 10, VideoStartTime 5 and a
                        // reference at 14: etime = 14 - 10 + 5 = 9. This is a position in the
                        // source video's own time, not a timeline time, so it can be matched
                        // against the pieces' VideoStartTime/VideoEndTime.
                        etime = oldrefitems[refindex].StartTime - oldVideoItem.StartTime + oldVideoItem.VideoStartTime; //relative time of the ref item in the raw video
                        // Defaults to the last piece. A reference whose etime lies past every
                        // piece's VideoEndTime therefore stays on the last piece. NewItems must
                        // not be empty here, since pos indexes it directly.
                        pos = NewItems.Count - 1;

                        // Walks backwards and stops at the first video piece whose range ends
                        // before etime. pos ends on the earliest piece that still reaches etime.
                        // This only picks the right piece when NewItems are in ascending video
                        // time. Entries that are not videos leave pos unchanged.
                        for (int raw = NewItems.Count - 1; raw >= 0; raw--) //für jedes raw Item
                        {
                            VideoItemData rawvideoitem = NewItems[raw] as VideoItemData;
                            if (rawvideoitem != null)
                            {
                                if (rawvideoitem.VideoEndTime < etime) //gehört nicht dazu
                                    break;

                                pos = raw;//dazugehörigen raw-index aufschreiben
                            }

                        }

                        (oldrefitems[refindex] as IReferenceItemData).ReferenceId = NewItems[pos].UniqueId; //pos should now be the index of the first raw item (in order) that is referenced by this reference item
                        VideoItemData newvideo = NewItems[pos] as VideoItemData;
                        if (newvideo != null) //overriding the property now would lead to "re-making" all items in the timeline and prevent all other upcoming actions on these since the shared features wouldn't apply
                        {
                            // Clamps etime into the chosen piece's video range, then makes it
                            // relative to that range. With pieces A (video 5..8) and B (video
                            // 8..12) and etime 9, pos is B, etime stays 9 and becomes 9 - 8 = 1.
                            // The reference then starts 1 s after B.StartTime.
                            etime = Math.Max(Math.Min(etime, newvideo.VideoEndTime), newvideo.VideoStartTime);
                            etime -= newvideo.VideoStartTime;
                        }
                        oldrefitems[refindex].StartTime = NewItems[pos].StartTime + etime; //transfer reference-item's startTime from old item's to newitem's relative video-time. The pos'th item contains this event
                        // The Duration is only shortened, never lengthened, so the reference
                        // cannot outlast the piece it now belongs to.
                        if(newvideo != null)
                            oldrefitems[refindex].Duration = Math.Min(oldrefitems[refindex].Duration, newvideo.Duration); //adjust reference-item's length to the raw item length
                    }
                }
                else
                {
                    double time;
                    int pos;
                    for (int refindex = 0; refindex < oldrefitems.Count; refindex++) //jeder ReferenceItem muss mit einem der neuen raw items im Zusammenhang stehen
                    {
                        // Worked example with OldItem starting at 20 and the reference at 27: time
                        // = 7. With new durations 3 and 5, the loop leaves time 4 and pos 1, so
                        // the reference starts at NewItems[1].StartTime + 4.
                        time = oldrefitems[refindex].StartTime - OldItem.StartTime; //time of the event relative to the start of the OldItem (independant of things like reverse, speedfactor)
                        pos = 0;

                        for (int raw = 0; raw < NewItems.Count; raw++)
                        {
                            // The first piece whose Duration is still larger than the remaining
                            // time contains the reference. A time exactly at a piece boundary
                            // moves on to the next piece. Past every piece, the last piece takes it.
                            if (time - NewItems[raw].Duration < 0 || raw == NewItems.Count - 1)
                            {
                                pos = raw;
                                break;
                            }
                            time -= NewItems[raw].Duration; //subtraction attention effects since raw->Duration is adjusted to speedfactor and effects
                        }
                        (oldrefitems[refindex] as IReferenceItemData).ReferenceId = NewItems[pos].UniqueId; //pos should now be the index of the first raw item (in order) that is referenced by this reference item
                        oldrefitems[refindex].StartTime = NewItems[pos].StartTime + time; //transfer reference-item's startTime from old item's to relative start from the pos'th raw item
                        oldrefitems[refindex].Duration = Math.Min(oldrefitems[refindex].Duration, NewItems[pos].Duration); //adjust reference-item's length to the raw item length
                    }
                }
            }
        }

        /// <summary>
        /// Gibt true zurück, wenn das Item data zu der Zeit fTimestamp auf die angegebene Position in Timeline eingefügt werden kann,
        /// false wenn nicht.Bestimmt noch zusätzlich die Items, die auf jeden Fall gelöscht werden müssten (Übergang vor und danach bei Übergang)
        /// </summary>
        /// <param name="item">Das einzufügene Element</param>
        /// <param name="aTimelineItemList">Die Liste mit den schon vorhanden Elementen in Timekontext</param>
        /// <param name="nIndex">Die Position des einzufügenden Eetrages in der Liste aTimelineItemList</param>
        /// <param name="bExcludeItemUniqueId">Soll das Item mit der selben UniqueId ausgeklammert werden (zum Verschieben auf der Zeitleiste)</param>
        /// <param name="ItemsToDelete">Die zusätzlichen Elemente, die im Falle einens Austasuchens durch das neue Element verschwinden müssen</param>
        /// <returns>true, wenn Item an die Stelle gesetzt werden kann</returns>
        public static bool IsNewItemAllowedDetail(ITimelineItem item, IList aTimelineItemList, int nIndex, bool bExcludeItemUniqueId, out List<ItemData> ItemsToDelete)
        {
            ItemsToDelete = new List<ItemData>();
            // Only transitions get the neighbour checks.
            if ((item.Data as TransitionItemData) != null)
            {/* insert a transition need special care, since it requires 2 items before and after the transitsion, that are deleted*/
                // A transition needs a neighbour on both sides, so index 0 and an append at the
                // end (index == Count) are both rejected.
                if (nIndex <= 0 || nIndex >= aTimelineItemList.Count)
                    return false;

                // Transitions directly before or after the insert position would sit next to the
                // new transition. They are reported for deletion rather than rejecting the insert.
                // When moving, the item's own old entry is excluded by UniqueId so it is not
                // deleted.
                ItemData previtem = TimelineUtils.GetItemDataFromListObject(aTimelineItemList[nIndex - 1]);
                if (previtem != null && previtem as TransitionItemData != null)
                    if (!bExcludeItemUniqueId || item.UniqueId != previtem.UniqueId)
                        ItemsToDelete.Add(previtem);

                if (nIndex < aTimelineItemList.Count)
                {
                    ItemData nextitem = TimelineUtils.GetItemDataFromListObject(aTimelineItemList[nIndex]);
                    if (nextitem != null && nextitem as TransitionItemData != null)
                        if (!bExcludeItemUniqueId || item.UniqueId != nextitem.UniqueId)
                            ItemsToDelete.Add(nextitem);
                }
            }

            // Items that are not transitions are always allowed at any index.
            return true;
        }

        /// <summary>
        /// verbindet ein ReferenceItem mit dem zugrundeliegendem (visuellem) Item
        /// </summary>
        /// <param name="referenceItem">das ReferenceItem, was gebunden werden soll</param>
        /// <param name="aTimelineItemList">alle anderen Items, von denen eines als Parent des ReferenceItems benutzt werden soll</param>
        public static void BindReferenceItemToBestParent(TimelineBaseItem referenceItem, IList aTimelineItemList)
        {
            // Items whose data is not an IReferenceItemData are left untouched.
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
                    // The parent span is half-open [StartTime, EndTime). A reference starting
                    // exactly at a boundary binds to the item that begins there, not the one that
                    // ends there. The first matching item in list order wins.
                    if (utils.CompareABiggerEqualB(referenceItem.Data.StartTime, currentItem.Data.StartTime) &&
                        utils.CompareASmallerB(referenceItem.Data.StartTime, currentItem.Data.EndTime))
                    {
                        // The reference is snapped to cover the whole parent item. If no visual
                        // item contains its start, it keeps its old ReferenceId and times.
                        referenceItemData.ReferenceId = currentItem.UniqueId;
                        referenceItem.Data.StartTime = currentItem.Data.StartTime;
                        referenceItem.Data.Duration = currentItem.Data.Duration;

                        return;
                    }
                }
            }
        }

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
            // The reference needs at least this much room before the end of the timeline. Themes
            // with a positive MinimumDuration require that instead of 0.1. Example: with total 30
            // and the default 0.1, a drop at 29.95 is rejected because 29.95 + 0.1 > 30.
            double min_duration = 0.1;
            if (Data != null)
            {
                ThemeItemData theme = Data as ThemeItemData;
                if (theme != null && theme.MinimumDuration > 0.0)
                    min_duration = theme.MinimumDuration;
            }
            // A total duration of zero or less skips this room check.
            if (fTotalDuration > 0.0 && fTimestamp + min_duration > fTotalDuration)
                return false;

            // durch alle Items gehen und überprüfen ob Cursor auf diesem Item
            for (int i = 0; i < aTimelineItemList.Count; i++)
            {
                // Only items carrying REFERENCE_PARENT_FILTER_FLAG in FilterValue can be parents.
                // Here both ends are inclusive, unlike BindReferenceItemToBestParent, so a drop
                // exactly on an item's EndTime still counts.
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
        /// Hilfsmethode zum Prüfen ob hinter einem Item <c>nIndex</c> in der Liste aItemList bis zum letzten Übergang ein Video bzw Foto ist
        /// </summary>
        /// <param name="nIndex">Index vom Items das betrachtet werden soll </param>
        /// <param name="aItemList">Itemliste in der geprüft wird für Videos bzw Fotos</param>
        /// <returns>true falls ein Item vor nIndex war, falls false war das Item <c>nIndex</c> zuerst</returns>
        private static bool IsVideoOrPictureAfterLastTransitionOrStart(int nIndex, IList aItemList)
        {
            // Scans backwards from the entry before nIndex. The first visual item found gives
            // true, a transition found first gives false, and reaching the list start gives false.
            // Entries without ItemData are skipped.
            while (nIndex > 0)
            {
                nIndex--;
                ItemData item = TimelineUtils.GetItemDataFromListObject(aItemList[nIndex]);
                if (item != null)
                {
                    if (utils.IsVideoPictureOrThemeBackgroundItem(item))
                        return true; // Video sowie Foto können nach jedem Übergang kommen
                    else if (utils.IsTransitionItem(item))
                        return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Hilfsmethode zum Prüfen ob hinter einem Item <c>nIndex</c> in der Liste aItemList bis zum letzten Übergang ein Video bzw Foto ist
        /// </summary>
        /// <param name="nIndex">Index vom Items das betrachtet werden soll </param>
        /// <param name="aItemList">Itemliste in der geprüft wird für Videos bzw Fotos</param>
        /// <returns>true falls ein Item nach nIndex war, falls false war das Item <c>nIndex</c> zuerst</returns>
        private static bool IsVideoOrPictureBeforeNextTransitionOrEnd(int nIndex, IList aItemList)
        {
            // Forward counterpart of the scan above: true on the next visual item, false on a
            // transition or the list end.
            while (nIndex < aItemList.Count - 1)
            {
                nIndex++;
                ItemData item = TimelineUtils.GetItemDataFromListObject(aItemList[nIndex]);
                if (item != null)
                {
                    if (utils.IsVideoPictureOrThemeBackgroundItem(item))
                        return true; // Video sowie Foto können nach jedem Übergang kommen enden
                    else if (utils.IsTransitionItem(item))
                        return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Prüft ob das Item mit dem Index <c>nIndex</c> in der Liste <c> aItemList</c> valide ist
        /// </summary>
        /// <param name="nIndex">Index vom Items, welches zu betrachten ist</param>
        /// <param name="aItemList">Liste mit den Items</param>
        /// <returns>true, wenn das Item valide, sonst false</returns>
        public static bool IsActualItemAllowedDetail(int nIndex, IList aItemList)
        {
            // An entry without ItemData is not a transition and so counts as valid below.
            if (nIndex < 0 || nIndex >= aItemList.Count)
                return false;

            // es ist kein Übergangsitem?
            if ((GetItemDataFromListObject(aItemList[nIndex]) as TransitionItemData) == null)
                return true;

            // überprüfen ob hinter dem Item video/foto vor letztem Übergang sind
            // Nach Übergangsitems können nur Video oder Foto kommen
            if (!IsVideoOrPictureAfterLastTransitionOrStart(nIndex, aItemList))
                return false;

            // überprüfen ob hinter dem Item bis zum nachfolgenden Übergang ein video/Foto kommt
            // Übergangsitems müssen von Video oder Foto gefolgt werden
            if (!IsVideoOrPictureBeforeNextTransitionOrEnd(nIndex, aItemList))
                return false;

            return true;
        }

        /// <summary>
        /// erstellt eine neue Liste aus ItemData-Objekten die aus den Timelineitems in der Liste aItemList erstellt werden
        /// </summary>
        /// <param name="aItemList">Liste mit den Timelineitems die in die ItemData-Liste umgewandelt werden sollen</param>
        /// <returns>die erstellte ItemData-Liste</returns>
        public static List<ItemData> CreateItemDataListFromTimeLineItems(IList aItemList)
        {
            List<ItemData> itemlist = new List<ItemData>();
            if (aItemList == null || aItemList.Count <= 0)
                return itemlist;

            for (int i = 0; i < aItemList.Count; i++)
            {
                ItemData template = TimelineUtils.GetItemDataFromListObject(aItemList[i]);
                if (template != null)
                    itemlist.Add(template);
            }
            return itemlist;
        }

        /// <summary>
        /// prüft ob der angegebene Kommando (<c>command</c>) ein Item benötigt, dass bereits selektiert ist
        /// (also ob das Ausführen des Kommandos ohne selektiertes Item Sinn macht oder nicht)
        /// </summary>
        /// <param name="command">das zu prüfende Kommando</param>
        /// <returns>true wenn das Kommando Single-Selection-pflichtig ist, ansonsten false</returns>
        public static bool CommandNeedsSingleItemSelection(MainCommands command)
        {
            switch (command)
            {
                case MainCommands.itemeditvideoeffects:
                case MainCommands.itemedittext:
                case MainCommands.itemnormalize:
                case MainCommands.itemstartend:
                case MainCommands.itemcutcommercials:
                case MainCommands.itemeditsharpeneffect:
                case MainCommands.itemeditcoloreffect:
                case MainCommands.itemeditaudioeffect:
                case MainCommands.itemeditsubtitle:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// prüft ob der angegebene Kommando (<c>command</c>) einen Mausklick in ein Item benötigt
        /// </summary>
        /// <param name="command">das zu prüfende Kommando</param>
        /// <returns>true wenn das Kommando auf einem Timelineitem ausgeführt werden soll, ansonsten false</returns>
        public static bool CommandNeedsCursorInsideItem(MainCommands command)
        {
            switch (command)
            {
                case MainCommands.itemSplitAtCurrentPosition:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Comparer zum Sortieren einer Liste von Items nach der absteigenden Reihenfolge der Timestamps
        /// </summary>
        /// <param name="i1">1. Item zum Vergleich</param>
        /// <param name="i2">2. Item zum Vergleich</param>
        /// <returns>-1 falls i1 später beginnt als i2, sonst 1</returns>
        public static int DescItemTimeComparer(ITimelineItem i1, ITimelineItem i2)
        {
            // Later starts sort first. Equal starts return 1 rather than 0.
            return (i1.Data.StartTime > i2.Data.StartTime) ? -1 : 1;
        }

        /// <summary>
        /// clientseitige Item-Comparer-Logik, sortiert aufsteigend nach Start- und bei gleichem Start nach Endzeit,
        /// Einträge ohne ItemData kommen ans Ende
        /// </summary>
        /// <param name="o1">Datenitem 1</param>
        /// <param name="o2">Datenitem 2</param>
        /// <returns>0 falls gleich, -1 falls i1 früher beginnt als i2 oder bei gleichem Start früher endet, sonst 1</returns>
        public static int AscItemDataTimeComparer(object o1, object o2)
        {
            if (o1 == o2) return 0;
            ItemData i1 = ConvertTimelineItemToType<ItemData>(o1);
            ItemData i2 = ConvertTimelineItemToType<ItemData>(o2);
            // Entries that yield no ItemData sort after all real items. Two such entries compare
            // equal.
            if (i1 == null || i2 == null)
            {
                return i1 != null ? -1 : (i2 != null ? 1 : 0);
            }
            // Starts and ends within 1e-05 are treated as equal, which keeps rounding noise from
            // reordering items.
            if (utils.IsDoubleEqual(i1.StartTime, i2.StartTime, 1e-05))
            {
                if (utils.IsDoubleEqual(i1.EndTime, i2.EndTime, 1e-05))
                {
                    return 0;
                }
                else if (i1.EndTime < i2.EndTime) return -1;
                else return 1;
            }
            else if (i1.StartTime < i2.StartTime) return -1;
            else return 1;
        }

        /// <summary>
        /// prüft, ob beide angegebenen Items vom gleichen Typ (<c>ReferenceItem</c> oder andere ("for full filling") Items) sind
        /// </summary>
        /// <param name="item1">das erste zu vergleichende Item</param>
        /// <param name="item2">das zweite zu vergleichende Item</param>
        /// <returns>true wenn die Items gleich sind, ansonsten false</returns>
        public static bool IsSameSelectionType(ItemData item1, ItemData item2)
        {
            // direct null checks
            if (item1 == null && item2 == null)
                return true;
            if (item1 == null || item2 == null)
                return false;

            // compare item types
            bool item1isrefitem = utils.IsReferenceItem(item1);
            bool item2isrefitem = utils.IsReferenceItem(item2);
            return item1isrefitem == item2isrefitem;
        }

        /// <summary>
        /// prüft, ob beide angegebenen Items vom gleichen Typ (<c>ReferenceItem</c> oder andere ("for full filling") Items) sind
        /// </summary>
        /// <param name="item1">das erste zu vergleichende Item</param>
        /// <param name="item2">das zweite zu vergleichende Item</param>
        /// <returns>true wenn die Items gleich sind, ansonsten false</returns>
        public static bool IsSameSelectionType(ITimelineItem item1, ITimelineItem item2)
        {
            // direct null checks
            if (item1 == null && item2 == null)
                return true;
            if (item1 == null || item2 == null)
                return false;

            // compare item types
            bool item1isrefitem = utils.IsReferenceItem(item1.Data);
            bool item2isrefitem = utils.IsReferenceItem(item2.Data);
            return item1isrefitem == item2isrefitem;
        }

        /// <summary>
        /// verschiebt Eigenschaften von einem Item zu einem anderen (z.B. Länge vor Replace)
        /// </summary>
        /// <param name="fromItem">das Item von dem Eigenschaften kopiert werden sollen</param>
        /// <param name="toItem">das Item an das Eigenschaften gereicht werden sollen</param>
        public static void MovePropertiesFromItemToItem(ItemData fromItem, ItemData toItem)
        {
            if (fromItem == null || toItem == null)
                return;

            // ItemData-properties
            toItem.StartTime = fromItem.StartTime;
            // VideoStartTime is only copied when both items are videos. Other properties of toItem
            // are kept.
            toItem.Duration = fromItem.Duration;

            // move special item properties
            VideoItemData fromVideoItem = fromItem as VideoItemData;
            VideoItemData toVideoItem = toItem as VideoItemData;
            if (fromVideoItem != null && toVideoItem != null)
            {
                toVideoItem.VideoStartTime = fromVideoItem.VideoStartTime;
            }
        }

        /// <summary>
        /// Setting the counter to the limit makes the next drag event inside an edge band scroll at
        /// once.
        /// </summary>
        public static void ResetDragScrollWaitCounter(ref int nDragScrollWaitCounter)
        {
            nDragScrollWaitCounter = GlobalDefines.DRAG_WAIT_COUNTER_LIMIT;
        }

        /// <summary>
        /// behandelt den scrollvorgang innerhalb des scrollviewers bei draggen der fenstermitte
        /// </summary>
        /// <param name="e">drag-event argument</param>
        /// <param name="scrollviewer">beinhaltender scrollviewer</param>
        public static void HandleDragScrolling(DragEventArgs e, ScrollViewer scrollviewer, ref int nDragScrollWaitCounter)
        {
            if (e == null || scrollviewer == null)
                return;
            Point p = e.GetPosition(scrollviewer);
            // The right edge band is DRAG_SCROLL_OFFSET wide inside the viewer and must also be
            // within its height. Positions outside the viewer never scroll.
            if (p.X > scrollviewer.ActualWidth - GlobalDefines.DRAG_SCROLL_OFFSET && p.X < scrollviewer.ActualWidth && p.Y >= 0 && p.Y <= scrollviewer.ActualHeight)
            {
                // Throttling: a step happens only when the counter equals the limit, and the
                // counter then restarts at 0. Staying in the band gives one 50-unit step every
                // limit + 1 drag events. The counter resets even when no scrollbar is shown.
                if (nDragScrollWaitCounter == GlobalDefines.DRAG_WAIT_COUNTER_LIMIT)
                {
                    nDragScrollWaitCounter = 0;
                    if (scrollviewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
                        scrollviewer.ScrollToHorizontalOffset(scrollviewer.HorizontalOffset + 50);
                }
                else
                    nDragScrollWaitCounter++;
            }
            else
            {
                // The left band mirrors the right one. The offset is clamped at 0 so it never goes
                // negative. Positions in neither band leave the counter unchanged.
                if (p.X < GlobalDefines.DRAG_SCROLL_OFFSET && p.X >= 0 && p.Y >= 0 && p.Y <= scrollviewer.ActualHeight)
                {
                    if (nDragScrollWaitCounter == GlobalDefines.DRAG_WAIT_COUNTER_LIMIT)
                    {
                        nDragScrollWaitCounter = 0;
                        if (scrollviewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
                            scrollviewer.ScrollToHorizontalOffset(Math.Max(0, scrollviewer.HorizontalOffset - 50));
                    }
                    else
                        nDragScrollWaitCounter++;
                }
            }
        }

        /// <summary>
        /// creates a sorted timestamp list from all ITimelineItems in the given aTimelineItemList
        /// </summary>
        /// <param name="aTimelineItemList">IList with ITimelineItems</param>
        /// <returns>sorted double-list with all relevant timestamps</returns>
        public static List<double> CreateSortedTimestampListFromTimelineItems(
            IList aTimelineItemList, bool addStartTimes, bool addEndTimes, bool removeTransitions)
        {
            List<double> mytimestamps = new List<double>();

            if (aTimelineItemList == null || aTimelineItemList.Count <= 0)
                return mytimestamps;

            // Reference items are left out, so overlays never become snap or skip targets.
            // Duplicate timestamps are dropped by exact double equality, so values that differ
            // only slightly are both kept.
            for (int i = 0; i < aTimelineItemList.Count; i++)
            {
                ItemData template = TimelineUtils.GetItemDataFromListObject(aTimelineItemList[i]);
                //Reference Items must not be attached to magnetize
                if (template == null || utils.IsReferenceItem(template))
                    continue;
                //remove transitions from result if param set
                if (removeTransitions && utils.IsTransitionItem(template))
                    continue;

                // add startTime if we like
                if (addStartTimes && !mytimestamps.Contains(template.StartTime))
                    mytimestamps.Add(template.StartTime);

                // add endtime if we like
                if (addEndTimes && !mytimestamps.Contains(template.EndTime))
                    mytimestamps.Add(template.EndTime);
            }

            // now sort the timestamps list!
            mytimestamps.Sort();
            return mytimestamps; // finally return the list!
        }

        /// <summary>
        /// findet die Timestamp für eine Skipposition (<c>skipPos</c>) in einer Timeline
        /// </summary>
        /// <param name="skipPos">die gewünschte Skipposition</param>
        /// <param name="fCursorPosition">die Timestamp der Cursorposition in der Timeline</param>
        /// <param name="fDefaultTimeStamp">eine Timestamp, die geliefert wird, falls keine passende im Kontext der Skipposition gefunden wird</param>
        /// <param name="aTimelineItemList">die Items der Timeline</param>
        /// <returns>die gefundene Timestamp, falls Skipposition nicht unterstützt wird, fDefaultTimeStamp</returns>
        public static double FindTimestampForSkipPosition(SkipPositions skipPos, double fCursorPosition, double fDefaultTimeStamp, IList aTimelineItemList)
        {
            // Other skip positions return fDefaultTimeStamp unchanged without scanning the items.
            switch (skipPos)
            {
                case SkipPositions.Skip2Start:
                case SkipPositions.Skip2VideoItem_Next:
                case SkipPositions.Skip2VideoItem_Prev:
                    break;
                default:
                    return fDefaultTimeStamp;
            }
                
            double returnedTimeStamp = fDefaultTimeStamp;

            // Skip2Start uses start times only. Next and previous jumps also stop on end times.
            List<double> mytimestamps =
                CreateSortedTimestampListFromTimelineItems(aTimelineItemList, true, skipPos != SkipPositions.Skip2Start, false);

            if (skipPos == SkipPositions.Skip2Start)
            {
                if (mytimestamps.Count > 0)
                    returnedTimeStamp = mytimestamps[0];
            }
            else if (skipPos == SkipPositions.Skip2VideoItem_Next)
            {
                foreach (double ts in mytimestamps)
                {
                    // The match is strictly greater, so the cursor never stays where it is.
                    // Example: timestamps {0, 5, 12} with the cursor at 5 give 12 for next and 0
                    // for previous.
                    if (ts > fCursorPosition)
                    {
                        returnedTimeStamp = ts;
                        break;
                    }
                }
            }
            else if (skipPos == SkipPositions.Skip2VideoItem_Prev)
            {
                foreach (double ts in mytimestamps)
                {
                    // The list is ascending, so the last timestamp below the cursor is the closest
                    // earlier one. Without one, fDefaultTimeStamp is returned.
                    if (ts < fCursorPosition)
                        returnedTimeStamp = ts;

                    if (ts >= fCursorPosition)
                        break;
                }
            }
            return returnedTimeStamp;
        }

        /// <summary>
        /// An object already of type T is returned as is. Otherwise its ITimelineItem Data is
        /// converted, keeping EnableActionControls.
        /// </summary>
        public static T ConvertTimelineItemToType<T>(object item) where T : class
        {
            if (item == null)
                return null;

            // type is correct
            if (item is T)
                return item as T;

            // need the interface
            ITimelineItem itemInterface = item as ITimelineItem;
            if (itemInterface == null)
                return null; // not ok

            // if we are here we need a type conversion from *ItemData or TimelineBaseItem into a TimelineBaseItem or StoryboardBaseItem
            return ConvertTimelineItemToType<T>(itemInterface.Data, itemInterface.EnableActionControls);
        }

        /// <summary>
        /// Only the exact types ItemData, TimelineBaseItem and StoryboardBaseItem are handled; any
        /// other type, including derived data classes, gives null. The two view types are newly
        /// created by their factories on every call.
        /// </summary>
        public static T ConvertTimelineItemToType<T>(ItemData data, bool bEnableActionControls) where T : class
        {
            // wished type was *ItemData
            if (typeof(T) == typeof(ItemData))
                return data as T;

            // wished type was TimelineBaseItem
            if (typeof(T) == typeof(TimelineBaseItem))
                return TimelineItemFactory.CreateItemFromItemData(data, bEnableActionControls) as T;

            // wished type was StoryboardBaseItem
            if (typeof(T) == typeof(StoryboardBaseItem))
                return StoryboardItemFactory.CreateItemFromItemData(data, bEnableActionControls) as T; 

            // don't know that type
            return null;
        }

        /// <summary>
        /// gibt die Position eines FrameworkElements zurück, relativ zum angegebenen Parent
        /// </summary>
        /// <param name="child">Child, von dem die Koordinieten gewünscht sind</param>
        /// <param name="parent">Referenzparent, relativ zu dem die Kordinieten angegeben werden sollen</param>
        /// <returns>die posiiton des Childs</returns>
        public static Rect BoundsRelativeTo(FrameworkElement child, Visual parent)
        {
            // parent must be a visual ancestor of child, or TransformToAncestor throws.
            return child.TransformToAncestor(parent)
                        .TransformBounds(new Rect(0.0, 0.0, child.ActualWidth, child.ActualHeight));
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
            // With no video, picture or theme background items, 0.1 is returned instead of -1.
            if (filteredItems.Count < 1)
                return 0.1;

            // Sorted by start, then end, so gaps are found in time order. If the first visual item
            // starts later than 0.2, its StartTime is returned as the end of the leading gap.
            filteredItems.Sort(AscItemDataTimeComparer);

            //all right, first check the special case: gap between timeline-start and first item?
            if (filteredItems[0].StartTime > 0.2)
                return filteredItems[0].StartTime;

            for (int i = 0; i < filteredItems.Count - 1; i ++)
            {
                // Only gaps strictly wider than 0.2 count. Worked example: [0,4] then [4.5,9]
                // leaves a 0.5 gap, and 4 + 0.1 = 4.1 is returned, a point just inside the gap.
                if (filteredItems[i + 1].StartTime - filteredItems[i].EndTime > 0.2)
                    return filteredItems[i].EndTime + 0.1;
            }

            //no 200ms gap found at all, return -1 == invalid
            return -1;
        }
    }
}
