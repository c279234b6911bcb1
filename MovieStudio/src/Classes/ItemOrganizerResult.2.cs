using System;
using System.Collections.Generic;
using System.Linq;
using MovieStudio.Interop.ItemData;

namespace MovieStudio.Classes
{
    /// <summary>
    /// Collects what a reorder of timeline items produced: items to delete and insert, ids of
    /// resized items, old start times and overlay offsets keyed by unique id, and the total gapless
    /// duration.
    /// </summary>
    public class ItemOrganizerResult
    {
        public ItemOrganizerResult()
        {
            ItemsToDelete = new List<ItemData>();
            ItemsToInsert = new List<ItemData>();
            ResizedItems = new List<long>();
            ItemsOldPositions = new Dictionary<long, double>();
            ItemsOverlayOffsets = new Dictionary<long, double>();
            TotalDuration = 0;
        }

        /// <summary>
        /// Only empties and drops this instance's own collections.
        /// </summary>
        ~ItemOrganizerResult()
        {
            if (ItemsToDelete != null)
                ItemsToDelete.Clear();
            ItemsToDelete = null;
            if (ItemsToInsert != null)
                ItemsToInsert.Clear();
            ItemsToInsert = null;
            if (ResizedItems != null)
                ResizedItems.Clear();
            ResizedItems = null;
            if (ItemsOldPositions != null)
                ItemsOldPositions.Clear();
            ItemsOldPositions = null;
            if (ItemsOverlayOffsets != null)
                ItemsOverlayOffsets.Clear();
            ItemsOverlayOffsets = null;
        }

        /// <summary>
        /// Duration of all items, sorted gapless into one
        /// line after each other.
        /// </summary>
        public double TotalDuration { get; set; }

        /// <summary>
        /// collection of all items, that have been marked as deleted
        /// </summary>
        public List<ItemData> ItemsToDelete { get; protected set; }

        /// <summary>
        /// add this item to the list of deleted items
        /// </summary>
        /// <param name="item">item to release</param>
        public void MarkItemDeleted(ItemData item)
        {
            // Null is ignored, and an item already in the list is not added again, so marking the
            // same item twice is harmless.
            if (item == null) return;
            if (!ItemsToDelete.Contains(item)) ItemsToDelete.Add(item);
        }

        /// <summary>
        /// Checks if the item with the specified id is marked as deleted.
        /// </summary>
        /// <param name="nUniqueId">items unique id</param>
        /// <returns>True if item is deleted, false otherwise.</returns>
        public bool IsItemDeleted(long nUniqueId)
        {
            // Id 0 is never reported as deleted, even if a deleted item carries it. Otherwise this
            // scans the whole deleted list.
            if (nUniqueId == 0) return false;
            foreach (ItemData item in ItemsToDelete)
            {
                if (nUniqueId == item.UniqueId) return true;
            }
            return false;
        }

        /// <summary>
        /// items of all chapters, that have been added for this chapters,
        /// but are not yet added to the editor.
        /// </summary>
        public List<ItemData> ItemsToInsert { get; protected set; }
        public void AddInsertedItem(ItemData item)
        {
            // Same rule as for deletion: null is ignored and no duplicates are kept.
            if (item == null) return;
            if (!ItemsToInsert.Contains(item))
                ItemsToInsert.Add(item);
        }

        /// <summary>
        /// Collection of all items, where not only the start time changed
        /// but also the duration of this item.
        /// </summary>
        public List<long> ResizedItems { get; protected set; }
        public void ResizeItem(ItemData item)
        {
            // Only the unique id is stored, once per item.
            if (item == null) return;
            if (!ResizedItems.Contains(item.UniqueId))
                ResizedItems.Add(item.UniqueId);
        }

        /// <summary>
        /// Collection of old positions for items, where we have time-changes
        /// </summary>
        public Dictionary<long, double> ItemsOldPositions { get; protected set; }
        public void SetOldPosition(long nItemId, double fOldStartTime)
        {
            // A later call for the same id overwrites the stored start time, so the last value
            // wins.
            ItemsOldPositions[nItemId] = fOldStartTime;
        }

        /// <summary>
        /// Collection of items that have an overlay offset attached.
        /// </summary>
        public Dictionary<long, double> ItemsOverlayOffsets { get; protected set; }
        public void SetOverlayOffset(long nItemId, double fOffset)
        {
            // The last offset set for an id wins.
            ItemsOverlayOffsets[nItemId] = fOffset;
        }
    }
}
