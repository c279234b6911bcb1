/*
 * Shifts an item's start by a fixed offset and gives it a fixed new duration through the
 * IItemProcessor process call. GetResizedArea measures that change against the item's current
 * start and end, and returns the strip of timeline it uncovers or covers as a TimeGap, or null
 * when nothing changes.
 */
using MovieStudio.Interop.ItemData;
using System;
using System.Linq;

namespace MovieStudio.Classes.ItemProcessor
{
    public class ItemResizer : IItemProcessor
    {
        private double m_fDuration;
        private double m_fStartOffset;

        public ItemResizer(double fStartOffset, double fNewDuration)
        {
            m_fStartOffset = fStartOffset;
            // Negative durations are clamped to 0.
            m_fDuration = Math.Max(0.0d, fNewDuration);
        }

        #region IItemProcessor Members

        public void process(MovieStudio.Interop.ItemData.ItemData item)
        {
            VideoItemData videoItem = item as VideoItemData;
            if (videoItem != null)
            {
                // Video items also move their source position by the same offset, so each
                // remaining frame keeps its timeline moment and only the front edge moves.
                videoItem.VideoStartTime += m_fStartOffset;
            }
            item.StartTime += m_fStartOffset;
            item.Duration = m_fDuration;
        }

        public TimeGap GetResizedArea(ItemData item, GapCreationMode nGapMode)
        {
            // A start change takes priority: when the offset is nonzero, the new duration is not
            // considered. Example: start 10 and offset -2 give a gap from 8 of length 2; offset +3
            // gives a gap from 10 of length 3.
            if (Math.Abs(m_fStartOffset) >= 0.00001)
            {
                if (m_fStartOffset <= -0.00001)
                {
                    return new TimeGap(item.StartTime + m_fStartOffset, Math.Abs(m_fStartOffset), nGapMode);
                }
                if (m_fStartOffset >= 0.00001)
                {
                    return new TimeGap(item.StartTime, m_fStartOffset, nGapMode);
                }
            }
            else
            {
                // With the start fixed, the change acts at the item's end. Example: duration 6
                // resized to 4 gives delta -2 and a gap of length 2 ending at EndTime; resized to
                // 9, it gives a gap of length 3 starting at EndTime.
                double fDeltaDuration = m_fDuration - item.Duration;
                if (fDeltaDuration <= -0.00001)
                {
                    return new TimeGap(item.EndTime + fDeltaDuration, Math.Abs(fDeltaDuration), nGapMode);
                }
                if (fDeltaDuration >= 0.00001)
                {
                    return new TimeGap(item.EndTime, fDeltaDuration, nGapMode);
                }
            }
            return null;
        }

        #endregion
    }
}
