/*
 * Represents a time span on the timeline that can absorb further spans when their creation modes
 * match.
 */
using MovieStudio.Interop.ItemData;
using System;
using System.Linq;

namespace MovieStudio.Classes
{
    public class TimeGap
    {
        public static TimeGap CreateFromItem(ItemData item, GapCreationMode nGapMode)
        {
            if (item == null) return null;

            return new TimeGap(item.StartTime, item.Duration, nGapMode);
        }

        public TimeGap(double fStartTime, double fDuration, GapCreationMode nGapMode)
        {
            // Only the start is clamped, so start -1 with duration 3 becomes 0 to 3 rather than 0
            // to 2.
            StartTime = Math.Max(0, fStartTime);
            Duration = fDuration;
            GapMode = nGapMode;
        }

        public double StartTime { get; protected set; }
        public double Duration { get; protected set; }
        public double EndTime { get { return StartTime + Duration; } }

        public GapCreationMode GapMode { get; protected set; }

        /// <summary>
        /// NaN input or a different mode leaves the gap unchanged and returns false.
        /// </summary>
        public bool TryEnlargeGap(double fStartTime, double fDuration, GapCreationMode nGapMode)
        {
            if (double.IsNaN(fStartTime) || double.IsNaN(fDuration) || nGapMode != GapMode) return false;

            double fGap1End = StartTime + Duration;
            double fGap2End = fStartTime + fDuration;

            // In MoveItems mode any two spans merge, even far apart; other modes need them to
            // touch or overlap within 0.00001. Gap 2 to 5 plus 5 to 8 becomes 2 to 8. Adding 6 to
            // 7 instead fails outside MoveItems, since 6 minus 5 is 1.
            bool bSmallEnough = nGapMode == GapCreationMode.GapCreationMode_MoveItems;

            if (!bSmallEnough)
            {
                if (fStartTime - fGap1End > 0.00001) return false;
                if (StartTime - fGap2End > 0.00001) return false;
            }
            

            StartTime = Math.Max(0, Math.Min(StartTime, fStartTime));
            Duration = Math.Max(fGap1End, fGap2End) - StartTime;

            return true;
        }

        public bool TryEnlargeGap(TimeGap gap)
        {
            if (gap == null) return false;
            return TryEnlargeGap(gap.StartTime, gap.Duration, gap.GapMode);
        }
    }
}
