/*
 * Re-times a timeline held as one flat list of items: main video, picture and theme-background
 * items laid end to end, transitions that overlap their chained neighbours, and reference
 * (overlay) items tied to a main item through ReferenceId. Organize can first open gaps for
 * inserted or moved items, either by cutting the items under each gap or by splitting them at the
 * gap start. It then lays out the main chain again and shrinks transitions to fit. Last, it
 * re-anchors each overlay to its referenced item, keeping its offset from that item's old start.
 * All steps record into one shared ItemOrganizerResult (old positions, resizes, deletions,
 * inserted clones), and later steps read the deletions and old positions written by earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using gMS = MovieStudio.Interop.ItemData;
namespace MovieStudio.Classes
{
    /// <summary>
    /// Stateless entry point; the gap passes use the nested TimeGapItemAnalyzer to classify each
    /// item against the gaps.
    /// </summary>
    public class OverlayItemOrganizer
    {
        /// <summary>
        /// Called with a null sender and the computed total duration; its return value becomes the
        /// result's TotalDuration and so also the limit that overlays are clipped to.
        /// </summary>
        public delegate double CheckGetMaxDurationCallback(object sender, double fNewDuration);

        /// <summary>
        /// Edits the items in data in place and may insert split clones into it; the returned
        /// result holds the bookkeeping of what moved, resized or was deleted.
        /// </summary>
        public static ItemOrganizerResult Organize(List<gMS.ItemData> data,
                                                   Dictionary<long, InsertedItemInfo> aInsertedItemsInfo,
                                                   CheckGetMaxDurationCallback getMaxDurationCallback,
                                                   bool bStripAllGaps)
        {
            ItemOrganizerResult organizerResult = new ItemOrganizerResult();

            // With a null or empty list the empty result is returned and no callback is made.
            if (data == null || data.Count < 1)
            {
                return organizerResult;
            }

            try
            {
                // Maps UniqueId to item; Add throws on a duplicate UniqueId, which the catch below
                // logs and rethrows.
                Dictionary<long, gMS.ItemData> ref2Items = new Dictionary<long, gMS.ItemData>();
                for (int i = 0; i < data.Count; i++)
                {
                    gMS.ItemData itemI = data[i];
                    ref2Items.Add(itemI.UniqueId, itemI);
                    // Old starts are captured before any change, so the overlay pass can later
                    // work out how far each referenced item moved.
                    organizerResult.SetOldPosition(itemI.UniqueId, itemI.StartTime);
                }

                // Gap creation runs before layout so that the layout pass sees the trimmed, split
                // and deleted items.
                if (aInsertedItemsInfo != null && aInsertedItemsInfo.Count > 0)
                {
                    HandleAddedOrMovedItems(data, aInsertedItemsInfo, ref2Items, ref organizerResult);
                }

                // TotalDuration acts as a running end of the main chain while the layout loop
                // runs, and holds the final length afterwards.
                organizerResult.TotalDuration = 0.0;
                // Holds how far the item after the last shrunk transition was shifted (new start
                // minus old start), so that later items that directly followed it shift by the
                // same amount.
                double offsetFromDeletedVideo = 0.0;
                for (int i = 0; i < data.Count; i++)
                {
                    gMS.ItemData itemI = data[i];
                    // Overlays are left out of the chain layout; they are placed in the pass
                    // below.
                    if (utils.IsReferenceItem(itemI))
                    {
                        continue;
                    }
                    if (organizerResult.IsItemDeleted(itemI.UniqueId))
                    {
                        continue;
                    }
                    // A transition at index 0 is skipped unchanged; one that lacks a chained item
                    // on either side is deleted.
                    if (utils.IsTransitionItem(itemI)) // Transition Item
                    {
                        if (i > 0)
                        {
                            int iNextChainedItemIndex = utils.GetNextChainedItemIndex(data, i, false);
                            int iPrevChainedItemIndex = utils.GetPrevChainedItemIndex(data, i, false);
                            if (iNextChainedItemIndex > i &&
                                iPrevChainedItemIndex >= 0)
                            {
                                gMS.ItemData prevItem = data[iPrevChainedItemIndex];
                                gMS.ItemData nextItem = data[iNextChainedItemIndex];

                                // The transition may take at most half of each neighbour. Example:
                                // previous 4 s, next 6 s, transition 3 s gives min(3, 2, 3) = 2 s.
                                itemI.Duration = Math.Max(0, Math.Min(itemI.Duration, Math.Min(prevItem.Duration / 2, nextItem.Duration / 2)));
                                organizerResult.ResizeItem(itemI);

                                // Pulling the running end back by the transition's length makes it
                                // overlap the previous item's tail, and the next item then starts
                                // at the same time as the transition.
                                organizerResult.TotalDuration -= itemI.Duration;

                                itemI.StartTime = organizerResult.TotalDuration;
                                // Example: previous item ends at 5, transition is 1 s, next item
                                // was at 5; the transition and next item start at 4, so the offset
                                // is -1.
                                offsetFromDeletedVideo = itemI.StartTime - nextItem.StartTime;
                                nextItem.StartTime = organizerResult.TotalDuration;
                                // The transition's `continue` leaves TotalDuration unchanged; the
                                // next item advances it when it is laid out.
                                organizerResult.SetOverlayOffset(nextItem.UniqueId, itemI.Duration);
                            }
                            else
                            {
                                itemI.Duration = 0.0;
                                organizerResult.MarkItemDeleted(itemI);
                            }
                        }
                        continue;
                    }

                    // When gaps are stripped, each main item starts exactly where the chain
                    // currently ends, closing every gap.
                    if (bStripAllGaps)
                    {
                        itemI.StartTime = organizerResult.TotalDuration;
                    }
                    else
                    {
                        // Positive means the item starts before the chain's end and would overlap
                        // it; negative means there is a gap before it.
                        double dGapToPrevChainedItem = organizerResult.TotalDuration - itemI.StartTime;

                        if (dGapToPrevChainedItem < -1e-10 &&
                            utils.IsDoubleNotEqual(offsetFromDeletedVideo, 0.0, 1e-10))
                        {
                            // The gap equals the carried offset only when this item directly
                            // followed the shifted one. Example: next item moved from 5 to 4 and
                            // now ends at 8; an item that was at 9 has gap -1, equal to the
                            // offset, so it moves to 8.
                            if (utils.IsDoubleEqual(dGapToPrevChainedItem - offsetFromDeletedVideo, 0.0, 1e-10))
                            {
                                itemI.StartTime += offsetFromDeletedVideo;
                                dGapToPrevChainedItem = organizerResult.TotalDuration - itemI.StartTime;
                            }
                            else
                            {
                                // A gap of a different size is a real gap, so it is kept and the
                                // carried shift stops here.
                                offsetFromDeletedVideo = 0.0;
                            }
                        }

                        // Overlaps are removed by pushing the item to the chain's end; gaps are
                        // never closed in this branch.
                        if (dGapToPrevChainedItem > 0.0)
                        {
                            itemI.StartTime += dGapToPrevChainedItem;
                        }
                    }

                    // Max keeps the running end from moving backwards when an item ends before it.
                    organizerResult.TotalDuration = Math.Max(organizerResult.TotalDuration, itemI.EndTime);
                }

                if (getMaxDurationCallback != null)
                {
                    // The callback runs after layout and before the overlay pass, so overlays are
                    // clipped to the value it returns.
                    organizerResult.TotalDuration = getMaxDurationCallback(null, organizerResult.TotalDuration);
                }

                // Now fill Overlay items
                for (int i = 0; i < data.Count; i++)
                {
                    gMS.ItemData itemI = data[i];
                    // Only items that implement IReferenceItemData are placed here; main items
                    // also implement it and are skipped just below.
                    gMS.IReferenceItemData refItemI = itemI as gMS.IReferenceItemData;
                    if (refItemI == null)
                    {
                        continue;
                    }

                    if (utils.IsVideoPictureOrThemeBackgroundItem(itemI))
                    {
                        continue;
                    }

                    if (organizerResult.IsItemDeleted(itemI.UniqueId))
                    {
                        continue;
                    }

                    gMS.ItemData itemMatching = null;
                    // A ReferenceId that is not a key in the map and is not 0 or -1 skips both
                    // matching branches and goes straight to placement.
                    if (ref2Items.ContainsKey(refItemI.ReferenceId))
                    {
                        gMS.ItemData itemMatch = ref2Items[refItemI.ReferenceId];
                        // First the overlay's start is tested against the referenced item's
                        // current span; touching either end counts as inside.
                        if (itemI.StartTime >= itemMatch.StartTime &&
                            itemI.StartTime <= itemMatch.EndTime)
                        {
                            if (organizerResult.IsItemDeleted(itemMatch.UniqueId))
                            {
                                itemI.Duration = 0.0;
                                organizerResult.MarkItemDeleted(itemI);
                                continue;
                            }
                            itemMatching = itemMatch;
                        }
                        else
                        {
                            double dOffsetFromDeletedVideo = 0.0;
                            if (organizerResult.ItemsOldPositions.ContainsKey(refItemI.ReferenceId))
                            {
                                // Start plus this offset gives the referenced item's old start, so
                                // the test below checks whether the overlay lay inside the item's
                                // old span. Example: item moved from 10 to 7; the offset is 3, so
                                // the span 7..12 becomes 10..15.
                                dOffsetFromDeletedVideo = organizerResult.ItemsOldPositions[refItemI.ReferenceId] - itemMatch.StartTime;
                            }
                            if (itemI.StartTime >= itemMatch.StartTime + dOffsetFromDeletedVideo &&
                                itemI.StartTime <= itemMatch.EndTime + dOffsetFromDeletedVideo)
                            {
                                if (organizerResult.IsItemDeleted(itemMatch.UniqueId))
                                {
                                    itemI.Duration = 0.0;
                                    organizerResult.MarkItemDeleted(itemI);
                                    continue;
                                }
                                itemMatching = itemMatch;
                            }
                            else
                            {
                                // -1 marks the link as broken so the search below picks a new main
                                // item by time.
                                refItemI.ReferenceId = -1;
                            }
                        }
                    }

                    // 0 is treated the same as -1, as having no reference.
                    if (refItemI.ReferenceId == -1 ||
                        refItemI.ReferenceId == 0)
                    {
                        // The first non-deleted main item, in dictionary order, whose span holds
                        // the overlay's start becomes the new reference.
                        List<gMS.ItemData> aRef2ItemValues = ref2Items.Values.ToList();
                        foreach (gMS.ItemData itemToTake in aRef2ItemValues)
                        {
                            if (utils.IsVideoPictureOrThemeBackgroundItem(itemToTake) &&
                                !organizerResult.IsItemDeleted(itemToTake.UniqueId) &&
                                itemI.StartTime >= itemToTake.StartTime &&
                                itemI.StartTime <= itemToTake.EndTime)
                            {
                                refItemI.ReferenceId = itemToTake.UniqueId;
                                itemMatching = itemToTake;
                                break;
                            }
                        }
                    }

                    // An overlay that no main item covers is deleted.
                    if (refItemI.ReferenceId == -1 ||
                        refItemI.ReferenceId == 0)
                    {
                        itemI.Duration = 0.0;
                        organizerResult.MarkItemDeleted(itemI);
                    }
                    else
                    {
                        if (organizerResult.ItemsOldPositions.ContainsKey(refItemI.ReferenceId))
                        {
                            // The overlay keeps its offset from its reference's old start.
                            // Example: reference moved from 10 to 7, overlay at 12, relative 2,
                            // new start 9.
                            double reletiveStart = itemI.StartTime - organizerResult.ItemsOldPositions[refItemI.ReferenceId];
                            itemI.StartTime = itemMatching.StartTime + reletiveStart;
                        }
                        // Overlays running past the end of the timeline are cut at TotalDuration,
                        // down to zero length if they start after it.
                        if (itemI.EndTime > organizerResult.TotalDuration)
                        {
                            organizerResult.ResizeItem(itemI);
                            itemI.Duration = Math.Max(0.0, organizerResult.TotalDuration - itemI.StartTime);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The item sequence is logged before the exception is rethrown to the caller.
                utils.logItemdataSequence(data);
                throw e;
            }

            return organizerResult;
        }

        /// <summary>
        /// Holds the gaps of one creation mode and, after each Analyze call, describes how the last
        /// analysed item lies against the first gap it overlaps.
        /// </summary>
        protected class TimeGapItemAnalyzer
        {
            /// <summary>
            /// Gaps of the wanted mode, with overlapping ones merged by TryEnlargeGap and sorted by
            /// start.
            /// </summary>
            private List<TimeGap> m_aGaps;

            /// <summary>
            /// The gap found by the last Analyze call, or null when the item overlaps none.
            /// </summary>
            private TimeGap m_matchingGap;

            /// <summary>
            /// Gaps of any other mode are dropped; a null or empty list leaves the analyzer with no
            /// gaps, so HasGaps is false.
            /// </summary>
            public TimeGapItemAnalyzer(List<TimeGap> aGaps, GapCreationMode nTypeOfGapsToTake)
            {

                m_aGaps = new List<TimeGap>();
                initOutsideGap();

                if (aGaps == null ||
                    aGaps.Count < 1)
                {
                    return;
                }

                foreach (TimeGap gap in aGaps)
                {
                    if (gap.GapMode != nTypeOfGapsToTake)
                    {
                        continue;
                    }
                    bool bAdd = true;

                    // When an existing gap accepts this one through TryEnlargeGap, it is absorbed
                    // and not added as a separate entry.
                    foreach (TimeGap aGap in m_aGaps)
                    {
                        if (aGap.TryEnlargeGap(gap))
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

                // Kept in start order, so Analyze matches the earliest intersecting gap.
                m_aGaps.Sort((a, b) => a.StartTime.CompareTo(b.StartTime));
            }

            /// <summary>
            /// Single-gap form; a null gap leaves the analyzer empty, and no mode filter applies.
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

            /// <summary>
            /// Clears the match state and the gap list, so HasGaps is false until new gaps are
            /// given.
            /// </summary>
            public void ClearGaps()
            {
                initOutsideGap();
                m_aGaps.Clear();
            }

            /// <summary>
            /// Resets the flags first, so a null item or an item outside every gap reads as
            /// outside.
            /// </summary>
            public void Analyze(gMS.ItemData item)
            {
                initOutsideGap();
                if (item == null)
                {
                    return;
                }

                // Stops at the first gap the item overlaps; with the list sorted, that is the
                // earliest one.
                foreach (TimeGap gap in m_aGaps)
                {
                    if (analyzeGap(gap, item))
                    {
                        return;
                    }
                }
            }

            /// <summary>
            /// Returns true and sets the match state only if the item overlaps the gap.
            /// </summary>
            private bool analyzeGap(TimeGap gap, gMS.ItemData item)
            {
                // Gaps of length 0.00001 or less never match.
                if (gap == null || gap.Duration <= 0.00001)
                {
                    return false;
                }

                // Only touching an edge is not an overlap: an item ending exactly at the gap start
                // is outside.
                if (item.EndTime <= gap.StartTime ||
                    item.StartTime >= gap.EndTime)
                {
                    return false;
                }

                m_matchingGap = gap;

                // Set when the item starts before the gap and runs into it.
                if (item.StartTime < gap.StartTime && item.EndTime > gap.StartTime)
                {
                    IsItemOverStartOfGap = true;
                }

                // Set when the item starts inside or before the gap and ends after it. An item
                // spanning the whole gap sets both flags.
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
                    return m_aGaps != null && m_aGaps.Count > 0;
                }
            }

            public TimeGap MatchedGap
            {
                get
                {
                    return m_matchingGap;
                }
            }

            public bool IsItemOverStartOfGap
            {
                get;
                protected set;
            }

            public bool IsItemOverEndOfGap
            {
                get;
                protected set;
            }

            /// <summary>
            /// True whenever the item overlaps a gap, not only when it is contained in it.
            /// </summary>
            public bool IsItemInSideGap
            {
                get
                {
                    return (m_matchingGap != null);
                }
            }

            /// <summary>
            /// Both flags set: the gap lies strictly inside the item, so the item must be split.
            /// </summary>
            public bool IsGapCompletelyInsideItem
            {
                get
                {
                    return (m_matchingGap != null) && IsItemOverStartOfGap && IsItemOverEndOfGap;
                }
            }

            /// <summary>
            /// Neither flag set: the item lies between the gap's start and end (ends may coincide).
            /// </summary>
            public bool IsItemCompletelyInsideGap
            {
                get
                {
                    return (m_matchingGap != null) && (!IsItemOverStartOfGap) && (!IsItemOverEndOfGap);
                }
            }

            /// <summary>
            /// The item does not begin before the gap, whether or not it runs past its end.
            /// </summary>
            public bool IsItemStartingInGap
            {
                get
                {
                    return (m_matchingGap != null) && (!IsItemOverStartOfGap);
                }
            }

            /// <summary>
            /// Leaves the analyzer in the no-match state; called at the start of each analysis.
            /// </summary>
            private void initOutsideGap()
            {
                m_matchingGap = null;
                IsItemOverStartOfGap = false;
                IsItemOverEndOfGap = false;
            }
        }

        /// <summary>
        /// Collects a gap for each inserted main item and opens them, first by cutting and then by
        /// moving. The inserted ids are skipped by both passes, so an inserted item is never cut by
        /// its own gap.
        /// </summary>
        private static void HandleAddedOrMovedItems(List<gMS.ItemData> data, 
                                                      Dictionary<long, InsertedItemInfo> aInsertedItemsInfo,
                                                      Dictionary<long, gMS.ItemData> aRef2Items,
                                                      ref ItemOrganizerResult aChangedItems)
        {

            // setup gaps
            if (aInsertedItemsInfo == null ||
                aInsertedItemsInfo.Count < 1 ||
                data == null ||
                data.Count < 1)
            {
                return;
            }

            List<TimeGap> aGapsToCreate = new List<TimeGap>();
            for (int i = 0; i < data.Count; i++)
            {
                gMS.ItemData itemI = data[i];
                // Only main items listed in the insertion info give gaps; inserted overlays and
                // transitions give none.
                if (utils.IsVideoPictureOrThemeBackgroundItem(itemI) &&
                    aInsertedItemsInfo.ContainsKey(itemI.UniqueId))
                {
                    InsertedItemInfo itemInfo = aInsertedItemsInfo[itemI.UniqueId];
                    TimeGap gap = itemInfo.GapToCreate;
                    // An explicit GapToCreate takes priority; when it is missing or has mode None,
                    // a gap is built over the item's own span using the info's GapMode.
                    if (gap == null || gap.GapMode == GapCreationMode.GapCreationMode_None)
                    {
                        GapCreationMode gapMode = aInsertedItemsInfo[itemI.UniqueId].GapMode;
                        if (gapMode != GapCreationMode.GapCreationMode_None)
                        {
                            gap = new TimeGap(itemI.StartTime,
                                              itemI.Duration,
                                              gapMode);
                        }
                    }
                    // A mode of None yields no gap at all.
                    if (gap != null)
                    {
                        aGapsToCreate.Add(gap);
                    }
                }
            }

            // Note: 'data' can be changed inside MakeGapsInItemListByCutting and MakeGapInItemListByMoving

            List<long> aInsertedUniqueId = aInsertedItemsInfo.Keys.ToList<long>();

            // Each pass keeps only the gaps of its own mode. The cutting pass runs first, and
            // clones it adds to data are already present when the moving pass scans the list.
            MakeGapsInItemListByCutting(data, aGapsToCreate, aInsertedUniqueId, aRef2Items, aChangedItems);
            MakeGapInItemListByMoving(data, aGapsToCreate, aInsertedUniqueId, aRef2Items, aChangedItems);

            aInsertedUniqueId.Clear();
            aInsertedUniqueId = null;
            aGapsToCreate.Clear();
            aGapsToCreate = null;
        }

        /// <summary>
        /// Removes the content under each cut gap: transitions touching a gap are deleted, main
        /// items are trimmed, split or deleted, and overlays in a gap are re-pointed or deleted.
        /// </summary>
        private static void MakeGapsInItemListByCutting(List<gMS.ItemData> data,
                                                      List<TimeGap> aGapsToCreate,
                                                      List<long> aInsertedUniqueId,
                                                      Dictionary<long, gMS.ItemData> aRef2Items,
                                                      ItemOrganizerResult aChangedItems)
        {
            // Only CutItems gaps are taken here; when there are none, nothing is changed.
            TimeGapItemAnalyzer gapAnalyzer = new TimeGapItemAnalyzer(aGapsToCreate, GapCreationMode.GapCreationMode_CutItems);

            if (!gapAnalyzer.HasGaps)
            {
                return;
            }
            // First the Transition items
            for (int i = 0; i < data.Count; i++)
            {
                gMS.ItemData itemI = data[i];
                // Transitions go first so that their chained neighbours are trimmed to the gap
                // edges before the main-item loop classifies those neighbours.
                if (!utils.IsTransitionItem(itemI) ||
                    aInsertedUniqueId.Contains(itemI.UniqueId))
                {
                    continue;
                }

                if (aChangedItems.IsItemDeleted(itemI.UniqueId))
                {
                    continue;
                }

                gapAnalyzer.Analyze(itemI);
                if (gapAnalyzer.IsItemInSideGap)
                {
                    TimeGap gap = gapAnalyzer.MatchedGap;
                    // A transition that crosses a gap edge has its neighbours cut back to the gap
                    // edges; one fully inside a gap is only deleted.
                    if (gapAnalyzer.IsItemOverEndOfGap ||
                        gapAnalyzer.IsItemOverStartOfGap)
                    {
                        int iNextChainedItem;
                        int iPrevChainedItem;
                        // update chained items around
                        iPrevChainedItem = utils.GetPrevChainedItemIndex(data, i, false);
                        if (iPrevChainedItem >= 0)
                        {
                            gMS.ItemData itemJ = data[iPrevChainedItem];
                            // The previous item is trimmed only if it is still alive and runs
                            // across the gap start.
                            if (!aInsertedUniqueId.Contains(itemJ.UniqueId) &&
                                !aChangedItems.IsItemDeleted(itemJ.UniqueId) &&
                                itemJ.StartTime <= gap.StartTime &&
                                itemJ.EndTime > gap.StartTime)
                            {
                                // The previous item now ends at the gap start; a remainder shorter
                                // than MinItemLength is deleted instead.
                                itemJ.Duration = gap.StartTime - itemJ.StartTime;
                                if (itemJ.Duration < GlobalDefines.MinItemLength)
                                {
                                    itemJ.Duration = 0.0;
                                    aChangedItems.MarkItemDeleted(itemJ);
                                }
                                else
                                {
                                    aChangedItems.ResizeItem(itemJ);
                                }
                            }
                        }

                        iNextChainedItem = utils.GetNextChainedItemIndex(data, i, false);
                        if (iNextChainedItem >= 0)
                        {
                            gMS.ItemData itemJ = data[iNextChainedItem];
                            // The next item is trimmed only if it starts by the gap end and does
                            // not end before the transition does.
                            if (!aInsertedUniqueId.Contains(itemJ.UniqueId) &&
                                !aChangedItems.IsItemDeleted(itemJ.UniqueId) &&
                                itemJ.StartTime <= gap.EndTime &&
                                itemI.EndTime <= itemJ.EndTime)
                            {
                                // Example: next item 8..14, gap ends at 10, so delta 2: it becomes
                                // 10..14 and its media start advances 2 s, keeping the same frames
                                // on screen.
                                double delta = gap.EndTime - itemJ.StartTime;
                                itemJ.StartTime = gap.EndTime;
                                itemJ.Duration -= delta;
                                if (itemJ.Duration < GlobalDefines.MinItemLength)
                                {
                                    itemJ.Duration = 0.0;
                                    aChangedItems.MarkItemDeleted(itemJ);
                                }
                                else
                                {
                                    aChangedItems.ResizeItem(itemJ);
                                    MovieStudio.Interop.ItemData.VideoItemData aVideoChecker = itemJ as MovieStudio.Interop.ItemData.VideoItemData;
                                    if (aVideoChecker != null)
                                    {
                                        aVideoChecker.VideoStartTime += delta;
                                    }
                                }
                            }
                        }
                    }

                    // Finally delete the item:
                    itemI.Duration = 0.0;
                    // The transition is deleted whatever happened to its neighbours.
                    aChangedItems.MarkItemDeleted(itemI);
                }
            }

            // Now the Video and Picture items
            List<gMS.ItemData> itemDatasToAdd = new List<gMS.ItemData>();
            // Clones in itemDatasToAdd are checked against the later gaps as well.
            for (int i = 0; i < data.Count + itemDatasToAdd.Count; i++)
            {
                // Index past data.Count reads the clones made in this loop, since the loop bound
                // grows as clones are added.
                gMS.ItemData itemI = i < data.Count ? data[i] : itemDatasToAdd[i - data.Count];
                if (!utils.IsVideoPictureOrThemeBackgroundItem(itemI))
                {
                    continue;
                }

                if (aInsertedUniqueId.Contains(itemI.UniqueId))
                {
                    continue;
                }

                if (aChangedItems.IsItemDeleted(itemI.UniqueId))
                {
                    continue;
                }

                gapAnalyzer.Analyze(itemI);
                if (gapAnalyzer.IsItemInSideGap)
                {
                    TimeGap gap = gapAnalyzer.MatchedGap;
                    // Example: item 0..10, gap 4..6 gives a head 0..4 and a clone 6..10.
                    if (gapAnalyzer.IsGapCompletelyInsideItem)
                    {
                        gMS.ItemData clone = itemI.Clone(true);
                        clone.StartTime = gap.EndTime;
                        // The clone's length must be taken before the next line shortens the item,
                        // because EndTime follows from Duration.
                        clone.Duration = itemI.EndTime - gap.EndTime;
                        itemI.Duration = gap.StartTime - itemI.StartTime;
                        aChangedItems.ResizeItem(itemI);
                        if (clone.Duration >= GlobalDefines.MinItemLength)
                        {
                            MovieStudio.Interop.ItemData.VideoItemData aVideoChecker0 = itemI as MovieStudio.Interop.ItemData.VideoItemData;
                            MovieStudio.Interop.ItemData.VideoItemData aVideoChecker1 = clone as MovieStudio.Interop.ItemData.VideoItemData;
                            if (aVideoChecker0 != null)
                            {
                                // The clone's media starts after the head and the part under the
                                // gap. Example: head VideoStartTime 1, head 4 s, gap 2 s gives 7.
                                aVideoChecker1.VideoStartTime = aVideoChecker0.VideoStartTime + ((gMS.ItemData)aVideoChecker0).Duration + gap.Duration;
                            }

                            // Recording the clone's current start as its old position means the
                            // overlay pass sees it as not moved.
                            aChangedItems.SetOldPosition(clone.UniqueId, clone.StartTime);
                            aChangedItems.ResizeItem(clone);
                            itemDatasToAdd.Add(clone);
                        }
                    }
                    else if (gapAnalyzer.IsItemCompletelyInsideGap)
                    {
                        // -1 falls below MinItemLength, so the check at the end of this branch
                        // deletes the item.
                        itemI.Duration = -1;
                    }
                    else if (gapAnalyzer.IsItemOverStartOfGap)
                    {
                        // The item now ends at the gap start; if the remainder is too short, the
                        // final check deletes it.
                        itemI.Duration = gap.StartTime - itemI.StartTime;
                        aChangedItems.ResizeItem(itemI);
                    }
                    else if (gapAnalyzer.IsItemOverEndOfGap)
                    {
                        // The item now starts at the gap end; delta is the amount cut from its
                        // front.
                        double delta = gap.EndTime - itemI.StartTime;
                        itemI.StartTime = gap.EndTime;
                        itemI.Duration -= delta;
                        if (itemI.Duration < GlobalDefines.MinItemLength)
                        {
                            itemI.Duration = -1;
                        }
                        else
                        {
                            aChangedItems.ResizeItem(itemI);
                            MovieStudio.Interop.ItemData.VideoItemData aVideoChecker = itemI as MovieStudio.Interop.ItemData.VideoItemData;
                            if (aVideoChecker != null)
                            {
                                aVideoChecker.VideoStartTime += delta;
                            }
                            // The rest may reach a later gap, so the item is analyzed again.
                            i--;
                        }
                    }

                    // Finally delete the item?:
                    if (itemI.Duration < GlobalDefines.MinItemLength)
                    {
                        // Deleted items keep Duration 0 and are left in data; only the result
                        // marks them as deleted.
                        itemI.Duration = 0.0;
                        aChangedItems.MarkItemDeleted(itemI);
                    }
                }
            }

            foreach (gMS.ItemData itemToAdd in itemDatasToAdd)
            {
                // Clones for which no index is found are dropped and never registered.
                int iPos = utils.FindIndexToAddItemAtTimestamp(data, itemToAdd.StartTime, utils.IsTransitionItem(itemToAdd));
                if (iPos >= 0)
                {
                    // Each clone is registered in the result, placed in data, and added to the id
                    // map so that overlays and Organize can refer to it.
                    aChangedItems.AddInsertedItem(itemToAdd);
                    data.Insert(iPos, itemToAdd);
                    aRef2Items.Add(itemToAdd.UniqueId, itemToAdd);
                }
            }

            itemDatasToAdd = null;

            for (int i = 0; i < data.Count; i++)
            {
                gMS.ItemData itemI = data[i];
                // Overlays are handled after the main items are cut, so the checks below see the
                // trimmed spans and the new clones.
                gMS.IReferenceItemData refItemI = itemI as gMS.IReferenceItemData;
                if (refItemI == null)
                {
                    continue;
                }

                if (utils.IsVideoPictureOrThemeBackgroundItem(itemI))
                {
                    continue;
                }

                if (aInsertedUniqueId.Contains(itemI.UniqueId))
                {
                    continue;
                }

                if (aChangedItems.IsItemDeleted(itemI.UniqueId))
                {
                    continue;
                }


                gapAnalyzer.Analyze(itemI);
                if (gapAnalyzer.IsItemInSideGap)
                {
                    // An overlay whose referenced main item still covers its start keeps the link,
                    // unless that item was deleted, in which case the overlay is deleted too.
                    if (aRef2Items.ContainsKey(refItemI.ReferenceId))
                    {
                        gMS.ItemData itemJ = aRef2Items[refItemI.ReferenceId];
                        if (utils.IsVideoPictureOrThemeBackgroundItem(itemJ) &&
                            itemI.StartTime >= itemJ.StartTime &&
                            itemI.StartTime <= itemJ.EndTime)
                        {
                            if (aChangedItems.IsItemDeleted(itemJ.UniqueId))
                            {
                                itemI.Duration = 0.0;
                                aChangedItems.MarkItemDeleted(itemI);
                            }
                            continue;
                        }
                    }
                    // Otherwise the overlay moves to the first non-deleted main item, in
                    // dictionary order, that covers its start.
                    refItemI.ReferenceId = -1;
                    List<gMS.ItemData> aRef2ItemValues = aRef2Items.Values.ToList();
                    foreach (gMS.ItemData itemJ in aRef2ItemValues)
                    {
                        if (utils.IsVideoPictureOrThemeBackgroundItem(itemJ) &&
                            !aChangedItems.IsItemDeleted(itemJ.UniqueId) &&
                            itemI.StartTime >= itemJ.StartTime &&
                             itemI.StartTime <= itemJ.EndTime)
                        {
                            refItemI.ReferenceId = itemJ.UniqueId;
                            break;
                        }
                    }
                    aRef2ItemValues = null;
                    // An overlay left inside a gap with no main item under it is deleted.
                    if (refItemI.ReferenceId == -1 ||
                        refItemI.ReferenceId == 0)
                    {
                        itemI.Duration = 0.0;
                        aChangedItems.MarkItemDeleted(itemI);
                    }
                }
            }
            // The analyzer is local, so clearing only drops its gap list and match state.
            gapAnalyzer.ClearGaps();
        }

        /// <summary>
        /// Opens each move gap at its start: transitions over a gap start are removed, and main
        /// items crossing it are split so that the part after the gap start is a separate item.
        /// </summary>
        private static void MakeGapInItemListByMoving(List<gMS.ItemData> data,
                                                      List<TimeGap> aGapsToCreate,
                                                      List<long> aInsertedUniqueId,
                                                      Dictionary<long, gMS.ItemData> aRef2Items,
                                                      ItemOrganizerResult aChangedItems)
        {
            // Only MoveItems gaps are taken here.
            TimeGapItemAnalyzer gapAnalyzer = new TimeGapItemAnalyzer(aGapsToCreate, GapCreationMode.GapCreationMode_MoveItems);

            if (!gapAnalyzer.HasGaps)
            {
                return;
            }
            // First the Transition items
            for (int i = 0; i < data.Count; i++)
            {
                gMS.ItemData itemI = data[i];
                if (!utils.IsTransitionItem(itemI) ||
                    aInsertedUniqueId.Contains(itemI.UniqueId))
                {
                    continue;
                }

                if (aChangedItems.IsItemDeleted(itemI.UniqueId))
                {
                    continue;
                }

                gapAnalyzer.Analyze(itemI);
                if (gapAnalyzer.IsItemInSideGap)
                {
                    TimeGap gap = gapAnalyzer.MatchedGap;
                    // Only a transition crossing the gap start changes its neighbours; any other
                    // transition that overlaps a gap is just deleted.
                    if (gapAnalyzer.IsItemOverStartOfGap)
                    {
                        int iNextChainedItem;
                        int iPrevChainedItem;
                        // update chained items around
                        iPrevChainedItem = utils.GetPrevChainedItemIndex(data, i, false);
                        if (iPrevChainedItem >= 0)
                        {
                            gMS.ItemData itemJ = data[iPrevChainedItem];
                            if (!aInsertedUniqueId.Contains(itemJ.UniqueId) &&
                                !aChangedItems.IsItemDeleted(itemJ.UniqueId) &&
                                itemJ.StartTime <= gap.StartTime &&
                                itemJ.EndTime > gap.StartTime)
                            {
                                // The previous item ends at the gap start; it is deleted if less
                                // than MinItemLength remains.
                                itemJ.Duration = gap.StartTime - itemJ.StartTime;
                                if (itemJ.Duration < GlobalDefines.MinItemLength)
                                {
                                    itemJ.Duration = 0;
                                    aChangedItems.MarkItemDeleted(itemJ);
                                }
                                else
                                {
                                    aChangedItems.ResizeItem(itemJ);
                                }
                            }
                        }

                        iNextChainedItem = utils.GetNextChainedItemIndex(data, i, false);
                        if (iNextChainedItem >= 0)
                        {
                            gMS.ItemData itemJ = data[iNextChainedItem];
                            if (!aInsertedUniqueId.Contains(itemJ.UniqueId) &&
                                !aChangedItems.IsItemDeleted(itemJ.UniqueId) &&
                                itemJ.StartTime <= gap.EndTime &&
                                itemI.EndTime <= itemJ.EndTime)
                            {
                                // The next item is pulled to begin at the gap start. delta is gap
                                // start minus its old start, so a next item at 6 with the gap at 7
                                // gives delta 1: it starts at 7, is 1 s shorter, and its media
                                // start advances 1 s.
                                double delta = gap.StartTime - itemJ.StartTime;
                                itemJ.StartTime = gap.StartTime;
                                itemJ.Duration -= delta;
                                if (itemJ.Duration < GlobalDefines.MinItemLength)
                                {
                                    itemJ.Duration = 0.0;
                                    aChangedItems.MarkItemDeleted(itemJ);
                                }
                                else
                                {
                                    aChangedItems.ResizeItem(itemJ);
                                    MovieStudio.Interop.ItemData.VideoItemData aVideoChecker = itemJ as MovieStudio.Interop.ItemData.VideoItemData;
                                    if (aVideoChecker != null)
                                    {
                                        aVideoChecker.VideoStartTime += delta;
                                    }
                                }
                            }
                        }
                    }

                    // Finally delete the item:
                    itemI.Duration = 0.0;
                    aChangedItems.MarkItemDeleted(itemI);
                }
            }

            // Now the Video and Picture items
            List<gMS.ItemData> itemDatasToAdd = new List<gMS.ItemData>();
            for (int i = 0; i < data.Count; i++)
            {
                gMS.ItemData itemI = data[i];
                if (!utils.IsVideoPictureOrThemeBackgroundItem(itemI))
                {
                    continue;
                }

                if (aInsertedUniqueId.Contains(itemI.UniqueId))
                {
                    continue;
                }

                if (aChangedItems.IsItemDeleted(itemI.UniqueId))
                {
                    continue;
                }

                gapAnalyzer.Analyze(itemI);
                if (gapAnalyzer.IsItemInSideGap)
                {
                    TimeGap gap = gapAnalyzer.MatchedGap;
                    // Only main items that start before the gap start and run into the gap are
                    // split; an item that starts inside the gap is left in place here.
                    if (gapAnalyzer.IsItemOverStartOfGap)
                    {
                        // The clone is built as the part from the gap start to the item's old end.
                        gMS.ItemData clone = itemI.Clone(true);
                        clone.StartTime = gap.StartTime;
                        clone.Duration = itemI.EndTime - gap.StartTime;

                        // Length of the part that would stay before the gap start.
                        double dStartNew = gap.StartTime - itemI.StartTime;
                        if (dStartNew < GlobalDefines.MinItemLength)
                        {
                            // When the head is too short, no split happens: the item is deleted if
                            // the tail is also too short, or else the item itself becomes the
                            // tail.
                            if (clone.Duration < GlobalDefines.MinItemLength)
                            {
                                itemI.Duration = 0;
                                aChangedItems.MarkItemDeleted(itemI);
                            }
                            else
                            {
                                // The item takes the tail's span, and its media start advances by
                                // the dropped head. `continue` skips the delete check below.
                                itemI.StartTime = clone.StartTime;
                                itemI.Duration = clone.Duration;
                                aChangedItems.ResizeItem(itemI);
                                MovieStudio.Interop.ItemData.VideoItemData aVideoChecker0 = itemI as MovieStudio.Interop.ItemData.VideoItemData;
                                if ( aVideoChecker0 != null)
                                {
                                    aVideoChecker0.VideoStartTime += dStartNew;
                                }
                                continue;
                            }
                        }
                        else
                        {
                            // The original keeps the head up to the gap start.
                            itemI.Duration = dStartNew;
                            aChangedItems.ResizeItem(itemI);
                            if (clone.Duration >= GlobalDefines.MinItemLength)
                            {
                                MovieStudio.Interop.ItemData.VideoItemData aVideoChecker1 = clone as MovieStudio.Interop.ItemData.VideoItemData;
                                if (aVideoChecker1 != null)
                                {
                                    // The clone's media start advances by the head length, so its
                                    // frames follow on from the head's.
                                    aVideoChecker1.VideoStartTime += dStartNew;
                                }
                                // The clone's current start is recorded as its old position,
                                // matching what the cutting pass does.
                                aChangedItems.SetOldPosition(clone.UniqueId, clone.StartTime);
                                aChangedItems.ResizeItem(clone);
                                itemDatasToAdd.Add(clone);
                            }
                        }
                    }

                    // Finally delete the item?:
                    if (itemI.Duration < GlobalDefines.MinItemLength)
                    {
                        // This check also deletes any item in a gap that is shorter than
                        // MinItemLength.
                        itemI.Duration = 0.0;
                        aChangedItems.MarkItemDeleted(itemI);
                    }
                }
            }

            foreach (gMS.ItemData itemToAdd in itemDatasToAdd)
            {
                // Clones collected in this pass are placed only after the scan, because the loop
                // bound is data.Count, so they are not analysed against gaps here.
                int iPos = utils.FindIndexToAddItemAtTimestamp(data, itemToAdd.StartTime, utils.IsTransitionItem(itemToAdd));
                if (iPos >= 0)
                {
                    aChangedItems.AddInsertedItem(itemToAdd);
                    aRef2Items.Add(itemToAdd.UniqueId, itemToAdd);
                    data.Insert(iPos, itemToAdd);
                }

            }

            itemDatasToAdd = null;
            // Releases the analyzer's gaps; data, the id map and the result keep every change.
            gapAnalyzer.ClearGaps();
        }
    }
}
