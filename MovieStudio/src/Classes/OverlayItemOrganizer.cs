/*
 * Rearranges a project's timeline after items are inserted or moved. It cuts gaps for inserted
 * main-track items, closes up and shifts main items, clamps transitions and pulls overlay items
 * back inside the item they reference. Organize delegates to OrganizeInternal and then trims
 * VideoEffect items to their referenced item. OrganizeInternal records each item's old start time
 * and calls HandleAddedOrMovedItems, whose MakeGapsInItemListByCutting trims, splits or deletes
 * items around the gaps; it then lays out main items in list order and relinks reference items.
 * ItemData objects and the list are changed in place, while ItemOrganizerResult collects old
 * positions, resizes, deletions, insertions and the total duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Peru;

using MovieStudio.Interop.ItemData;

namespace MovieStudio.Classes
{
    public class OverlayItemOrganizer
    {
        public OverlayItemOrganizer()
        {
        }

        /// <summary>
        /// Uses Dictionary.Add, so a second item with the same UniqueId throws ArgumentException.
        /// The dictionary is the lookup that resolves ReferenceId values to items.
        /// </summary>
        public static void AddItemToDictionary(Dictionary<long, ItemData> dictionary, ItemData item)
        {
            dictionary.Add(item.UniqueId, item);
        }

        /// <summary>
        /// Fits the specified list of overlay items to the video track items.
        /// An overlay item is any Item that does not have to do with the main video track.
        /// This method resizes items that can't fit anymore (for example overlays/graphics/logos) and
        /// gives information which items were deleted. VideoEffect items are trimmed to the bounds
        /// of the Item they reference.
        /// </summary>
        /// <param name="data">Items on all video tracks</param>
        /// <param name="aInsertedItemsInfo">Information about inserted or moved items, used to cut gaps into the other items. ATTENTION: Items from the VideoTrack will be changed as well!</param>
        /// <returns>ItemOrganizerResult object containing total track duration and list of deleted items</returns>
        public static ItemOrganizerResult Organize(List<ItemData> data, Dictionary<long, InsertedItemInfo> aInsertedItemsInfo, CheckGetMaxDurationCallback getMaxDurationCallback, bool bStripAllGaps)
        {
            // Null or empty data returns an empty result without calling OrganizeInternal.
            ItemOrganizerResult result = new ItemOrganizerResult();

            if (data == null || data.Count < 1)
            {
                return result;
            }

            // The list may have grown, because gap cutting inserts split-off clones into data, so
            // the lookup below is rebuilt from the current list rather than reused.
            result =  OrganizeInternal(data, aInsertedItemsInfo, getMaxDurationCallback, bStripAllGaps);

            /*Update reference items dates if they were caught by a gap and were cut.*/

            Dictionary<long, ItemData> reference_items = new Dictionary<long, ItemData>();

            // Deleted items stay in the list and in this lookup; they are only marked in the
            // result.
            for (int i = 0; i < data.Count; i++)
            {
                ItemData item = data[i];
                reference_items.Add(item.UniqueId, item);
            }

            for (int i = 0; i < data.Count; i++)
            {
                ItemData item = data[i];

                // Only surviving VideoEffect items whose ReferenceId is still present in the list
                // are clamped; every other item keeps its times.
                if (!result.IsItemDeleted(item.UniqueId))
                {
                    VideoEffectItemData effetModifier = item as VideoEffectItemData;

                    if (effetModifier != null && reference_items.ContainsKey(effetModifier.ReferenceId))
                    {
                        ItemData referenced_item = reference_items[effetModifier.ReferenceId];

                        // Duration is computed from EndTime before StartTime is moved, so the end
                        // stays put. Take an effect spanning 2 to 10 and a reference spanning 4 to
                        // 8: duration becomes 10 - 4 = 6 and start becomes 4. The second check
                        // then sees end 10 > 8 and sets duration to 8 - 4 = 4, giving 4 to 8.
                        if (effetModifier.StartTime < referenced_item.StartTime)
                        {
                            effetModifier.Duration = effetModifier.EndTime - referenced_item.StartTime;
                            effetModifier.StartTime = referenced_item.StartTime;
                        }

                        if (effetModifier.EndTime > referenced_item.EndTime)
                        {
                            effetModifier.Duration = referenced_item.EndTime - effetModifier.StartTime;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Runs in three stages. It records each item's old start and cuts gaps for inserted items.
        /// It then walks main items in list order, building a running end in TotalDuration. Finally
        /// it relinks each overlay to a live main item and clamps it to the total. The helpers
        /// change items in place, so later stages see the trimmed and shifted values.
        /// </summary>
        protected static ItemOrganizerResult OrganizeInternal(List<ItemData> data, Dictionary<long, InsertedItemInfo> aInsertedItemsInfo, CheckGetMaxDurationCallback getMaxDurationCallback, bool bStripAllGaps)
        {
            ItemOrganizerResult result = new ItemOrganizerResult();

            try
            {
                // Holds the shift the last transition applied to its following item: the
                // transition's start minus that item's old start, negative when the item is pulled
                // earlier. Later items separated from the running end by exactly this shift get
                // the same shift, so they close up in step.
                double fGap = 0;

                Dictionary<long, ItemData> reference_items = new Dictionary<long, ItemData>();

                for (int i = 0; i < data.Count; i++)
                {
                    ItemData item = data[i];
                    AddItemToDictionary(reference_items, item);
                    // Old starts are captured before any change; the relinking pass uses them to
                    // keep an overlay's offset from its reference item's previous start.
                    result.SetOldPosition(item.UniqueId, item.StartTime);
                }

                if (aInsertedItemsInfo != null && aInsertedItemsInfo.Count > 0)
                {
                    // Gap cutting runs before layout and may shorten, delete or split items,
                    // inserting clones into data.
                    HandleAddedOrMovedItems(data, aInsertedItemsInfo, reference_items, ref result);
                }

                // From here on TotalDuration serves as the running end of the main items laid out
                // so far.
                result.TotalDuration = 0;

                for (int i = 0; i < data.Count; i++)
                {
                    ItemData item = data[i];

                    // Reference items are left for the later pass, and items already marked
                    // deleted are skipped.
                    if (!utils.IsReferenceItem(item) && !result.IsItemDeleted(item.UniqueId))
                    {
                        if (utils.IsTransitionItem(item))
                        {
                            // A transition at index 0 is left as it is, since nothing precedes it.
                            if (i > 0)
                            {
                                int nextIndex = utils.GetNextChainedItemIndex(data, i, false);
                                int prevIndex = utils.GetPrevChainedItemIndex(data, i, false);

                                // A transition needs a chained item on both sides; otherwise it is
                                // zeroed and marked deleted.
                                if (nextIndex > i && prevIndex >= 0)
                                {
                                    ItemData prev_item = data[prevIndex];
                                    ItemData next_item = data[nextIndex];

                                    //Transition shouldn't be longer than half of the neighbouring items.
                                    item.Duration = Math.Max(0.0d, Math.Min(Math.Min(item.Duration, prev_item.Duration / 2), next_item.Duration / 2));

                                    result.ResizeItem(item);

                                    // The transition overlaps the tail of the previous item. With
                                    // running end 10 and a duration of 2, the transition and the
                                    // next item both start at 8. If the next item used to start at
                                    // 12, fGap becomes 8 - 12 = -4.
                                    result.TotalDuration -= item.Duration;
                                    item.StartTime = result.TotalDuration;

                                    fGap = item.StartTime - next_item.StartTime;
                                    next_item.StartTime = result.TotalDuration;

                                    // Records the transition's duration as the overlay offset of
                                    // the following item.
                                    result.SetOverlayOffset(next_item.UniqueId, item.Duration);
                                }
                                else
                                {
                                    item.Duration = 0;
                                    result.MarkItemDeleted(item);
                                }
                            }
                        }
                        else
                        {
                            // With bStripAllGaps each main item starts exactly at the running end,
                            // removing every gap and overlap.
                            if (bStripAllGaps)
                            {
                                item.StartTime = result.TotalDuration;
                            }
                            else
                            {
                                // A positive offset means the item starts before the running end
                                // and is pushed back to it. A negative offset is a gap, which is
                                // kept unless it matches fGap.
                                double offset = result.TotalDuration - item.StartTime;
                                // The gap is closed only if it equals the pending transition
                                // shift. With fGap = -4, running end 14 and an item starting at
                                // 18, offset is -4, so the start moves to 14 and offset becomes 0.
                                // Any other gap resets fGap, which ends the shifting for later
                                // items.
                                if (offset < -1e-10 && utils.IsDoubleNotEqual(fGap, 0, 1e-05))
                                {
                                    if (utils.IsDoubleEqual(offset - fGap, 0, 1e-05))
                                    {
                                        item.StartTime += fGap;
                                        offset = result.TotalDuration - item.StartTime;
                                    }
                                    else
                                    {
                                        fGap = 0;
                                    }
                                }

                                if (offset > 0)
                                {
                                    item.StartTime += offset;
                                }
                            }

                            // The maximum keeps an item that ends earlier than a previous one from
                            // shrinking the running end.
                            result.TotalDuration = Math.Max(result.TotalDuration, item.EndTime);
                        }
                    }
                }

                // The callback receives a null sender and the computed length, and the returned
                // value becomes the total that overlays are clamped to below.
                if (getMaxDurationCallback != null)
                {
                    result.TotalDuration = getMaxDurationCallback(null, result.TotalDuration);
                }

                // Second pass for items implementing IReferenceItemData that are not video,
                // picture or theme background items, that is, overlays linked to a main item.
                for (int i = 0; i < data.Count; i++)
                {
                    ItemData item = data[i];

                    IReferenceItemData ref_item = item as IReferenceItemData;

                    if (ref_item != null && !utils.IsVideoPictureOrThemeBackgroundItem(item) && !result.IsItemDeleted(item.UniqueId))
                    {
                        ItemData referenced_item = null;

                        /*Check if item is still within overlayed reference item*/

                        if (reference_items.ContainsKey(ref_item.ReferenceId))
                        {
                            ItemData item_to_compare = reference_items[ref_item.ReferenceId];

                            // The first check uses the reference item's current span: the start is
                            // inclusive, the end exclusive.
                            if (utils.CompareABiggerEqualB(item.StartTime, item_to_compare.StartTime) &&
                                utils.CompareASmallerB(item.StartTime, item_to_compare.EndTime))
                            {
                                // An overlay whose reference item was deleted is deleted as well.
                                if (result.IsItemDeleted(item_to_compare.UniqueId))
                                {
                                    item.Duration = 0;
                                    result.MarkItemDeleted(item);
                                    continue;
                                }

                                referenced_item = item_to_compare;
                            }
                            /*Check if item is still within referenced item after a reposition of referenced item
                            is performed (e.g. due to a gap to create)*/
                            else
                            {
                                // The reference may have moved, so its span is shifted back by
                                // (old start - new start) before comparing. For a reference moved
                                // from 20 to 15 with length 5, the correction is 5 and the window
                                // becomes 20 to 25, so an overlay at 22 stays linked.
                                double fOldPosCorrection = 0;

                                if (result.ItemsOldPositions.ContainsKey(ref_item.ReferenceId))
                                {
                                    fOldPosCorrection = result.ItemsOldPositions[ref_item.ReferenceId] - item_to_compare.StartTime;
                                }

                                if (utils.CompareABiggerEqualB(item.StartTime, item_to_compare.StartTime + fOldPosCorrection) &&
                                    utils.CompareASmallerB(item.StartTime, item_to_compare.EndTime + fOldPosCorrection))
                                {
                                    if (result.IsItemDeleted(item_to_compare.UniqueId))
                                    {
                                        item.Duration = 0;
                                        result.MarkItemDeleted(item);
                                        continue;
                                    }

                                    referenced_item = item_to_compare;
                                }
                                else
                                {
                                    // -1 marks the overlay as unlinked, which triggers the search
                                    // for another reference below; 0 is treated the same way.
                                    ref_item.ReferenceId = -1;
                                }
                            }
                        }

                        /*Try to find an alternative reference item to link to, normally the first item of the referenced item list*/

                        if (ref_item.ReferenceId == -1 || ref_item.ReferenceId == 0)
                        {
                            // Takes the first live video, picture or theme background item, in
                            // dictionary enumeration order, whose span contains the overlay's
                            // start. ToList iterates over a snapshot of the values.
                            foreach (ItemData reference_item in reference_items.Values.ToList())
                            {
                                if (utils.IsVideoPictureOrThemeBackgroundItem(reference_item) &&
                                    !result.IsItemDeleted(reference_item.UniqueId) &&
                                    utils.CompareABiggerEqualB(item.StartTime, reference_item.StartTime) &&
                                    utils.CompareASmallerB(item.StartTime, reference_item.EndTime))
                                {
                                    ref_item.ReferenceId = reference_item.UniqueId;
                                    referenced_item = reference_item;
                                    break;
                                }
                            }
                        }

                        // An overlay that found no containing main item is zeroed and marked
                        // deleted.
                        if (ref_item.ReferenceId == -1 || ref_item.ReferenceId == 0)
                        {
                            item.Duration = 0;
                            result.MarkItemDeleted(item);
                        }
                        else
                        {
                            // Keeps the overlay's offset from the reference's old start: an
                            // overlay at 22 whose reference moved from 20 to 15 ends up at 15 + 2
                            // = 17. For a newly found reference, that reference's own old start is
                            // used.
                            if (result.ItemsOldPositions.ContainsKey(ref_item.ReferenceId))
                            {
                                double fRelativeItemPosition = item.StartTime - result.ItemsOldPositions[ref_item.ReferenceId];
                                item.StartTime = referenced_item.StartTime + fRelativeItemPosition;
                            }

                            // An overlay running past the total is shortened to end at it, with
                            // its duration kept at 0 or more.
                            if (item.EndTime > result.TotalDuration)
                            {
                                result.ResizeItem(item);
                                item.Duration = Math.Max(0, result.TotalDuration - item.StartTime);
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                throw err;
            }

            return result;
        }

        /// <summary>
        /// Builds the list of gaps from the inserted or moved main items and hands it to the
        /// cutting step, together with the set of inserted ids that must not be cut.
        /// </summary>
        private static void HandleAddedOrMovedItems(
            List<ItemData> data,
            Dictionary<long, InsertedItemInfo> aInsertedItemsInfo,
            Dictionary<long, ItemData> aRef2Items,
            ref ItemOrganizerResult aChangedItems)
        {
            if (aInsertedItemsInfo == null || aInsertedItemsInfo.Count < 1 || data == null || data.Count < 1)
            {
                return;
            }

            List<TimeGap> Gaps2Create = new List<TimeGap>();

            for (int i = 0; i < data.Count; i++)
            {
                ItemData item = data[i];

                if (utils.IsVideoPictureOrThemeBackgroundItem(item))
                {
                    /*1. See if an item inside the project is still in effective GapMode which needs video tracks to be cut*/
                    if (aInsertedItemsInfo.ContainsKey(item.UniqueId))
                    {
                        // Uses the item's GapToCreate. If that is missing or set to MakeNoGap, a
                        // CutItems gap covering the item's current span is built, provided the
                        // info's own GapMode is CutItems.
                        TimeGap gap = aInsertedItemsInfo[item.UniqueId].GapToCreate;

                        if (gap == null || gap.GapMode == GapCreationMode.GapCreationMode_MakeNoGap)
                        {
                            GapCreationMode gapmode = aInsertedItemsInfo[item.UniqueId].GapMode;
                            if (gapmode == GapCreationMode.GapCreationMode_CutItems)
                            {
                                gap = new TimeGap(item.StartTime, item.Duration, gapmode);
                            }
                        }

                        // Gaps of any mode are collected here; TimeGapItemAnalyzer keeps only the
                        // CutItems ones.
                        if (gap != null)
                        {
                            Gaps2Create.Add(gap);
                        }
                    }
                }
            }

            // Every key of aInsertedItemsInfo is exempt from cutting, including items that are not
            // main items.
            List<long> inserted_unique_ids = aInsertedItemsInfo.Keys.ToList();

            /*Cut gaps into other items*/
            MakeGapsInItemListByCutting(data, Gaps2Create, inserted_unique_ids, aRef2Items, aChangedItems);

            inserted_unique_ids.Clear();
            inserted_unique_ids = null;

            Gaps2Create.Clear();
            Gaps2Create = null;
        }

        /// <summary>
        /// Runs three passes against the merged CutItems gaps. It first deletes transitions
        /// touching a gap, trimming their neighbours, and then trims, splits or deletes main items,
        /// inserting the split-off parts afterwards. Finally it relinks overlays that now sit in a
        /// gap. aChangedItems and aRef2Items are updated for OrganizeInternal's later passes.
        /// </summary>
        private static void MakeGapsInItemListByCutting(List<ItemData> data, List<TimeGap> aGapsToCreate, List<long> aInsertedUniqueId, Dictionary<long, ItemData> aRef2Items, ItemOrganizerResult aChangedItems)
        {
            TimeGapItemAnalyzer gapAnalyzer = new TimeGapItemAnalyzer(aGapsToCreate, GapCreationMode.GapCreationMode_CutItems);
            // Without any CutItems gap, nothing is changed.
            if (!gapAnalyzer.HasGaps) return;

            /*Cut transition items*/
            for (int i = 0; i < data.Count; i++)
            {
                ItemData item = data[i];

                if (utils.IsTransitionItem(item))
                {
                    if (!aInsertedUniqueId.Contains(item.UniqueId) && !aChangedItems.IsItemDeleted(item.UniqueId))
                    {
                        //interval of transition item and further items should not overlap existing gaps
                        gapAnalyzer.Analyze(item);
                        // Every transition touching a gap ends up deleted. If it straddles a gap
                        // edge, its neighbours are trimmed to the gap first.
                        if (gapAnalyzer.IsItemInSideGap)
                        {
                            TimeGap gap = gapAnalyzer.MatchedGap;

                            if (gapAnalyzer.IsItemOverEndOfGap || gapAnalyzer.IsItemOverStartOfGap)
                            {
                                /*For transitions we try to fix gaps by changing the length of the previous and following element*/
                                int prevItemIndex = utils.GetPrevChainedItemIndex(data, i, false);

                                if (prevItemIndex >= 0)
                                {
                                    ItemData prev_item = data[prevItemIndex];
                                    // The previous item is trimmed to end at the gap start if it
                                    // spans that point, and deleted if that leaves less than
                                    // MinItemLength.
                                    if (!aInsertedUniqueId.Contains(prev_item.UniqueId) && !aChangedItems.IsItemDeleted(prev_item.UniqueId) &&
                                        prev_item.StartTime <= gap.StartTime && prev_item.EndTime > gap.StartTime)
                                    {
                                        prev_item.Duration = gap.StartTime - prev_item.StartTime;
                                        if (prev_item.Duration < GlobalDefines.MinItemLength)
                                        {
                                            prev_item.Duration = 0;
                                            aChangedItems.MarkItemDeleted(prev_item);
                                        }
                                        else
                                        {
                                            aChangedItems.ResizeItem(prev_item);
                                        }
                                    }
                                }

                                int nextItemIndex = utils.GetNextChainedItemIndex(data, i, false);

                                if (nextItemIndex >= 0)
                                {
                                    ItemData next_item = data[nextItemIndex];
                                    // The next item loses its head up to the gap end. For an item
                                    // at 10 to 20 and a gap ending at 13, 3 is cut, so it becomes
                                    // 13 to 20, and a video's VideoStartTime moves forward by 3 so
                                    // the same source frames stay at the same times.
                                    if (!aInsertedUniqueId.Contains(next_item.UniqueId) && !aChangedItems.IsItemDeleted(next_item.UniqueId) &&
                                        next_item.StartTime <= gap.EndTime && item.EndTime <= next_item.EndTime)
                                    {
                                        double duration = gap.EndTime - next_item.StartTime;
                                        next_item.StartTime = gap.EndTime;
                                        next_item.Duration -= duration;
                                        if (next_item.Duration < GlobalDefines.MinItemLength)
                                        {
                                            next_item.Duration = 0;
                                            aChangedItems.MarkItemDeleted(next_item);
                                        }
                                        else
                                        {
                                            aChangedItems.ResizeItem(next_item);
                                            VideoItemData videoItem = next_item as VideoItemData;
                                            if (videoItem != null)
                                            {
                                                videoItem.VideoStartTime += duration;
                                            }
                                        }
                                    }
                                }
                            }

                            /*Finally we delete the transition-item*/
                            item.Duration = 0;
                            aChangedItems.MarkItemDeleted(item);
                        }
                    }
                }
            }

            List<ItemData> NewItems = new List<ItemData>();

            /*Cut Video/Text/Image/StillImage items*/
            // Clones appended to NewItems are checked against the later gaps as well.
            for (int i = 0; i < data.Count + NewItems.Count; i++)
            {
                // Indexes past data read from NewItems, so split-off clones are checked against
                // later gaps in the same loop.
                ItemData item = i < data.Count ? data[i] : NewItems[i - data.Count];
                if (utils.IsVideoPictureOrThemeBackgroundItem(item))
                {
                    if (!aInsertedUniqueId.Contains(item.UniqueId) && !aChangedItems.IsItemDeleted(item.UniqueId))
                    {
                        gapAnalyzer.Analyze(item);

                        if (gapAnalyzer.IsItemInSideGap)
                        {
                            TimeGap gap = gapAnalyzer.MatchedGap;

                            // A gap strictly inside the item splits it. With an item at 0 to 20
                            // and a gap at 5 to 8, the item becomes 0 to 5 and the clone 8 to 20
                            // (duration 12). A video clone's VideoStartTime is the original's plus
                            // 5 plus 3, which skips the source frames under the gap.
                            if (gapAnalyzer.IsGapCompletelyInsideItem)
                            {
                                /*Insert an item at gap position*/
                                ItemData item2insert = item.Clone(true);

                                item2insert.StartTime = gap.EndTime;
                                item2insert.Duration = item.EndTime - gap.EndTime;

                                item.Duration = gap.StartTime - item.StartTime;
                                aChangedItems.ResizeItem(item);

                                // The original is trimmed in every case, but the clone is kept
                                // only if it reaches MinItemLength; a too-short original is
                                // deleted by the check below.
                                if (item2insert.Duration >= GlobalDefines.MinItemLength)
                                {
                                    VideoItemData videoitem = item as VideoItemData;
                                    VideoItemData videoitem2insert = item2insert as VideoItemData;

                                    if (videoitem != null)
                                    {
                                        videoitem2insert.VideoStartTime = videoitem.VideoStartTime + videoitem.Duration + gap.Duration;
                                    }

                                    // The clone's old position equals its new start, so overlays
                                    // linked to it later get no extra shift.
                                    aChangedItems.SetOldPosition(item2insert.UniqueId, item2insert.StartTime);

                                    aChangedItems.ResizeItem(item2insert);
                                    NewItems.Add(item2insert);
                                }
                            }
                            else if (gapAnalyzer.IsItemCompletelyInsideGap)
                            {
                                /*Delete because of laying in gap (gap is at least as big as item)*/
                                item.Duration = -1; //Causes deletion below
                            }
                            else if (gapAnalyzer.IsItemOverStartOfGap)
                            {
                                // An item crossing only the gap start loses its tail from the gap
                                // start on.
                                item.Duration = gap.StartTime - item.StartTime;
                                aChangedItems.ResizeItem(item);
                            }
                            else if (gapAnalyzer.IsItemOverEndOfGap)
                            {
                                // An item crossing only the gap end loses its head, in the same
                                // way as the next item of a transition above.
                                double duration = gap.EndTime - item.StartTime;
                                item.StartTime = gap.EndTime;
                                item.Duration -= duration;

                                if (item.Duration < GlobalDefines.MinItemLength)
                                {
                                    item.Duration = -1; //Causes deletion below
                                }
                                else
                                {
                                    aChangedItems.ResizeItem(item);
                                    VideoItemData videoItem = item as VideoItemData;
                                    if (videoItem != null)
                                    {
                                        videoItem.VideoStartTime += duration;
                                    }
                                    // The rest may reach a later gap, so the item is analyzed again.
                                    i--;
                                }
                            }

                            // Catches items marked with -1 as well as trimmed items and originals
                            // shorter than MinItemLength.
                            if (item.Duration < GlobalDefines.MinItemLength)
                            {
                                item.Duration = 0;
                                aChangedItems.MarkItemDeleted(item);
                            }
                        }
                    }
                }
            }

            /*Insert new items after cutting operations were finished*/
            foreach (ItemData item_to_insert in NewItems)
            {
                // The position comes from utils using the clone's start time; a negative index
                // drops the clone.
                int insert_pos = utils.FindBestFittingIndexToAddItemAtTimestamp(data, item_to_insert.UniqueId, item_to_insert.StartTime, MovieStudio.Interop.ThemeXml.ThemeItem.ThemePositionEnum.tp_none).bestFitIndex;
                if (insert_pos >= 0)
                {
                    // The clone is recorded as inserted and added to aRef2Items, the lookup
                    // OrganizeInternal uses later, so overlays can link to it.
                    aChangedItems.AddInsertedItem(item_to_insert);
                    data.Insert(insert_pos, item_to_insert);

                    /*Try to link inserted items to existing ref items*/
                    AddItemToDictionary(aRef2Items, item_to_insert);
                }
            }

            NewItems = null;

            /*
            Try to connect items to reference items (MovieStudio.Interop.ItemData.VideoItemData) if ref. item was deleted due to gap cutting.
            This might happen if a gap lays inside a big image and a lot of small items, all over the image.
            This step is unecessary, when GapCreationMode is InsertItems at the moment.
            */
            for (int i = 0; i < data.Count; i++)
            {
                ItemData item = data[i];

                IReferenceItemData ref_item = item as IReferenceItemData;

                // Only overlays that are not inserted, not deleted and that touch a gap are
                // relinked.
                if (ref_item != null && !utils.IsVideoPictureOrThemeBackgroundItem(item) && !aInsertedUniqueId.Contains(item.UniqueId) && !aChangedItems.IsItemDeleted(item.UniqueId))
                {
                    gapAnalyzer.Analyze(item);

                    if (gapAnalyzer.IsItemInSideGap)
                    {
                        if (aRef2Items.ContainsKey(ref_item.ReferenceId))
                        {
                            ItemData ref_item_new = aRef2Items[ref_item.ReferenceId];

                            // The end is inclusive here. If the current reference still contains
                            // the overlay's start, the link is kept while that reference is alive;
                            // if the reference was deleted, the overlay is deleted.
                            if (utils.IsVideoPictureOrThemeBackgroundItem(ref_item_new) &&
                                item.StartTime >= ref_item_new.StartTime &&
                                item.StartTime <= ref_item_new.EndTime)
                            {
                                if (!aChangedItems.IsItemDeleted(ref_item_new.UniqueId))
                                {
                                    continue;
                                }
                                else
                                {
                                    item.Duration = 0;
                                    aChangedItems.MarkItemDeleted(item);
                                    continue;
                                }
                            }
                        }

                        /*Try to find an alterantive reference item to link to, normally the first item of the referenced item list*/
                        ref_item.ReferenceId = -1;

                        // Otherwise the first live main item whose span contains the overlay's
                        // start becomes its reference; if none matches, the overlay is deleted.
                        foreach (ItemData ref_item_new in aRef2Items.Values.ToList())
                        {
                            if (utils.IsVideoPictureOrThemeBackgroundItem(ref_item_new) &&
                                !aChangedItems.IsItemDeleted(ref_item_new.UniqueId) &&
                                item.StartTime >= ref_item_new.StartTime &&
                                item.StartTime <= ref_item_new.EndTime)
                            {
                                ref_item.ReferenceId = ref_item_new.UniqueId;
                                break;
                            }
                        }

                        if (ref_item.ReferenceId == -1 || ref_item.ReferenceId == 0)
                        {
                            item.Duration = 0;
                            aChangedItems.MarkItemDeleted(item);
                        }
                    }
                }
            }

            /*Clear gaps list*/
            gapAnalyzer.ClearGaps();
        }

        /// <summary>
        /// Holds a set of gaps and, after each Analyze call, describes how one item overlaps the
        /// first gap it touches. Analyze resets that state, so the properties describe only the
        /// last analyzed item.
        /// </summary>
        protected class TimeGapItemAnalyzer
        {
            private List<TimeGap> m_aGaps;
            private TimeGap m_matchingGap;

            public TimeGapItemAnalyzer(List<TimeGap> aGaps, GapCreationMode nTypeOfGapsToTake)
            {
                m_aGaps = new List<TimeGap>();
                initOutsideGap();
                if (aGaps == null || aGaps.Count < 1) return;

                foreach (TimeGap gap in aGaps)
                {
                    // Only gaps of the requested mode are taken. Each one is first offered to the
                    // kept gaps through TryEnlargeGap and is added only if none accepts it.
                    if (gap.GapMode == nTypeOfGapsToTake)
                    {
                        bool bAdd = true;
                        foreach (TimeGap added_gap in m_aGaps)
                        {
                            if (added_gap.TryEnlargeGap(gap))
                            {
                                bAdd = false;
                                break;
                            }
                        }
                        if (bAdd)
                        {
                            m_aGaps.Add(gap);
                        }
                    }
                }

                // Kept in start order, so Analyze matches the earliest intersecting gap.
                m_aGaps.Sort((a, b) => a.StartTime.CompareTo(b.StartTime));
            }

            /// <summary>
            /// This constructor takes the gap without filtering it by mode.
            /// </summary>
            public TimeGapItemAnalyzer(TimeGap gap)
            {
                m_aGaps = new List<TimeGap>();
                initOutsideGap();
                if (gap != null)
                {
                    m_aGaps.Add(gap);
                }
            }

            ~TimeGapItemAnalyzer()
            {
                if (m_aGaps != null)
                {
                    m_aGaps.Clear();
                }
                m_aGaps = null;
                m_matchingGap = null;
            }

            public void ClearGaps()
            {
                initOutsideGap();
                m_aGaps.Clear();
            }

            /// <summary>
            /// Stops at the first overlapping gap in list order, which is start order when the gaps
            /// come from the list constructor.
            /// </summary>
            public void Analyze(ItemData item)
            {
                initOutsideGap();

                if (item == null) return;

                foreach (TimeGap gap in m_aGaps)
                {
                    if (analyzeGap(gap, item))
                    {
                        return;
                    }
                }
            }

            private bool analyzeGap(TimeGap gap, ItemData item)
            {

                // Gaps of 1e-05 or shorter are ignored, and an item that only touches a gap at an
                // end point does not overlap it.
                if (gap == null || gap.Duration <= 1e-05)
                    return false;

                /*Completely outside gap*/
                if (item.EndTime <= gap.StartTime || item.StartTime >= gap.EndTime)
                    return false;

                m_matchingGap = gap;

                // Example with a gap at 5 to 8: an item at 3 to 6 sets only the start flag, 6 to
                // 10 only the end flag, 3 to 10 both, and 5 to 8 or 6 to 7 neither, which means
                // the item lies inside the gap.
                if (item.StartTime < gap.StartTime && item.EndTime > gap.StartTime)
                {
                    IsItemOverStartOfGap = true;
                }

                if (item.StartTime < gap.EndTime && item.EndTime > gap.EndTime)
                {
                    IsItemOverEndOfGap = true;
                }
                return true;
            }

            public bool HasGaps
            {
                get
                {
                    return (m_aGaps != null && m_aGaps.Count > 0);
                }
            }

            public TimeGap MatchedGap
            {
                get
                {
                    return m_matchingGap;
                }
            }
            public bool IsItemOverStartOfGap { get; protected set; }
            public bool IsItemOverEndOfGap { get; protected set; }
            public bool IsItemInSideGap
            {
                get
                {
                    return m_matchingGap != null;
                }
            }
            public bool IsGapCompletelyInsideItem
            {
                get
                {
                    return (m_matchingGap != null && IsItemOverStartOfGap && IsItemOverEndOfGap);
                }
            }
            public bool IsItemCompletelyInsideGap
            {
                get
                {
                    return (m_matchingGap != null && !IsItemOverStartOfGap && !IsItemOverEndOfGap);
                }
            }
            /// <summary>
            /// True when the item does not cross the gap start, that is, when it begins at or after
            /// the gap start.
            /// </summary>
            public bool IsItemStartingInGap
            {
                get
                {
                    return (m_matchingGap != null && !IsItemOverStartOfGap);
                }
            }
            private void initOutsideGap()
            {
                m_matchingGap = null;
                IsItemOverStartOfGap = false;
                IsItemOverEndOfGap = false;
            }
        }

        /// <summary>
        /// Receives the sender and the computed total duration and returns the total to use
        /// instead.
        /// </summary>
        public delegate double CheckGetMaxDurationCallback(object sender, double fNewDuration);
    }

}
