/*
 * Video-layer marker type; it adds no members.
 */
using System;
using Peru;

namespace MovieStudio.Interop.ThemeXml
{
    public class ThemeVideoLayer : ThemeLayer
    {
        internal ThemeVideoLayer(IntPtr _instance)
            : base(_instance)
        {

        }
    }
}
