/*
 * Background theme item that adds nothing to ThemeItemData beyond creating a
 * "CThemeItemDataBackground" native object or adopting an existing handle.
 */
using System;

namespace MovieStudio.Interop.ItemData
{
    public class ThemeItemDataBackground: ThemeItemData
    {
        public ThemeItemDataBackground()
            : base(IntPtr.Zero)
        {
            instance = createNativeClass("CThemeItemDataBackground");
        }

        public ThemeItemDataBackground(IntPtr _instance): base(_instance)
        {
        }
    }
}
