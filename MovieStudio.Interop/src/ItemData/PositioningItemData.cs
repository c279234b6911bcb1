using System;

namespace MovieStudio.Interop.ItemData
{
    /// <summary>
    /// Base of the items placed in the picture (videos and pictures).
    /// </summary>
    public class PositioningItemData : ItemData
    {
        protected PositioningItemData(IntPtr _instance) : base(_instance)
        {
        }
    }
}
