using System;
using System.Collections.Generic;
using System.Linq;

using MovieStudio.Interop.ItemData;

namespace MovieStudio.Classes
{
    /// <summary>
    /// Collects the outcome of one timeline rearrangement: items to delete and insert, ids of items
    /// resized in place, old start times of moved items, and overlay offsets per video item.
    /// </summary>
    public class ItemOrganizerResult
    {
        public ItemOrganizerResult()
        {
            ItemsToDelete = new List<ItemData>();
            ItemsToInsert = new List<ItemData>();
            ResizedItems = new List<long>();
            ItemsOldPositions = new Dictionary<long,double>();
            ItemsOverlayOffsets = new Dictionary<long, double>();
            TotalDuration = 0.0;
        }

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

        // the total duration of all items
        public double TotalDuration { get; set; }

        /****
         * Deleted Items 
         */ 
        public List<ItemData> ItemsToDelete
        {
            get;
            protected set;
        }


        /**
         * Marks an item as deleted
         */
        public void MarkItemDeleted(ItemData item)
        {
            // A null item is ignored, and an item already in the list is not added twice.
            if (item == null)
                return;
            if (!ItemsToDelete.Contains(item))
                ItemsToDelete.Add(item);
        }

        /**
         * Checks wether an item is deleted
         */
        public bool IsItemDeleted(long nUniqueId)
        {
            // Id 0 never counts as deleted. Matching is by UniqueId, so any instance with a listed
            // id counts as deleted. This is a linear scan over ItemsToDelete.
            if (nUniqueId == 0)
                return false;
            foreach (ItemData item in ItemsToDelete)
            {
                if (nUniqueId == item.UniqueId)
                    return true;
            }
            return false;
        }


        /****
         * Newly inserted items
         */
        public List<ItemData> ItemsToInsert
        {
            get;
            protected set;
        }

        /**
         * Marks an ite as being inserted by the algorithm. 
         * 
         */
        public void AddInsertedItem(ItemData item)
        {
            if (item == null)
                return;
            if (!ItemsToInsert.Contains(item))
                ItemsToInsert.Add(item);
        }

        /****
         * Resizedid items
         */ 
        public List<long> ResizedItems
        {
            get;
            protected set;
        }

        /**
         * Marks an ite as being resized without deleting or creating a new instance.
         */
        public void ResizeItem(ItemData item)
        {
            // Only the id is kept, and each id is listed once.
            if (item == null)
                return;
            if (!ResizedItems.Contains(item.UniqueId))
                ResizedItems.Add(item.UniqueId);
        }

        /****
         *  Old Positions of existing items that have been repositoned 
         */
        public Dictionary<long, double> ItemsOldPositions
        {
            get;
            protected set;
        }

        /**
         * Store the old position of a timelineitem in a dictionary 
         */
        public void SetOldPosition(long nItemId, double fOldStartTime)
        {
            // A later call for the same id replaces the earlier value.
            ItemsOldPositions[nItemId] = fOldStartTime;
        }



        /****
         *  recaulated overlay offsets for the given overlay items
         *  the uniqueId refers to the video item, to which the overlay overlay_offset shall be applied
         */
        public Dictionary<long, double> ItemsOverlayOffsets
        {
            get;
            protected set;
        }

        /**
         * Store the overlay offset for a video item in a dictionary 
         */
        public void SetOverlayOffset(long nItemId, double fOffset)
        {
            // Keyed by the video item's id, not the overlay's. A later call for the same id
            // replaces the value.
            ItemsOverlayOffsets[nItemId] = fOffset;
        }

    }
}
