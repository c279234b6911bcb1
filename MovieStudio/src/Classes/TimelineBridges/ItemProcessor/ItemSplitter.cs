/*
 * Splits an item in two at a time measured from the item's start, in two steps: process stores the
 * item, then getResults clones it twice and divides the duration. Example: duration 8 split at 3
 * gives parts of 3 and 5, the second starting 3 later and, for video, reading its source 3 later.
 */
using System;
using System.Linq;
using MovieStudio.Interop.ItemData;

namespace MovieStudio.Classes.TimelineBridges.ItemProcessor
{
    public class ItemSplitter : MovieStudio.Classes.ItemProcessor.IItemProcessor
    {
        private double m_fSplittingTime;
        private ItemData baseItem;

        public ItemSplitter(double fTime)
        {
            m_fSplittingTime = fTime;
        }
        
        #region IItemProcessor Members

        public void process(ItemData item)
        {
            baseItem = item;
        }

        public void getResults(out ItemData item1, out ItemData item2)
        {
            item1 = baseItem.Clone(true);
            item2 = baseItem.Clone(true);
            // A split time beyond the duration makes the first part the whole item and the second
            // part zero length.
            item1.Duration = Math.Min(m_fSplittingTime, item1.Duration);
            item2.StartTime += item1.Duration;
            item2.Duration -= item1.Duration;
            VideoItemData videoItem = item2 as VideoItemData;
            if (videoItem != null)
                videoItem.VideoStartTime += item1.Duration;
        }

        #endregion
    }
}
