/*
 * Subtitle theme item that creates a "CThemeItemDataSubtitle" native object or adopts a handle,
 * allows its maximum duration to be overwritten, and suggests the same fixed maximum of 40000 as
 * TextItemData.
 */
using System;

namespace MovieStudio.Interop.ItemData
{
    public class ThemeItemDataSubtitle: ThemeItemData
    {
        public ThemeItemDataSubtitle(IntPtr _instance)
            : base(_instance)
        {}

        public ThemeItemDataSubtitle()
            : base(IntPtr.Zero)
        {
            instance = createNativeClass("CThemeItemDataSubtitle");
        }

        public override bool MaxDurationCanBeOverwritten()
        {
            return true;
        }

        public override double GetSuggestedMaximumAllowedDuration()
        {
            return 40000;
        }
    }
}
