/*
 * Renders one still frame from a set of item data objects at a given timestamp and size. The frame
 * comes back as a VideoPicture, or as null when the native side returns a zero pointer.
 */
#region Imports
using System;
using System.Linq;

using System.Runtime.InteropServices;
#endregion

namespace MovieStudio.Interop.StillPreview
{

    /// <summary>
    /// .Net implementation of the StillPreview class
    /// </summary>
    public class StillPreview
    {

        #region DLL import
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern System.IntPtr moviestudio_stillpreview_createpicture([MarshalAs(UnmanagedType.LPArray)]System.IntPtr[] itemDatas, int nItemDataCount, double fTimeStamp, double fWidth, double fHeight);
        #endregion
        public static Video.VideoPicture CreatePicture(ItemData.ItemData[] itemDatas, double fTimeStamp, double fWidth, double fHeight, Boolean bSortItems)
        {
            // Sorting runs before the pointers are gathered, so any reordering done by
            // Utils.correctSortOrder decides the order in which the items reach native code.
            if (bSortItems)
            {
                Utils.correctSortOrder(itemDatas);
            }
            var ptrList = new System.Collections.Generic.List<System.IntPtr>();
            // Collects each item's native pointer in array order. An empty array sends an empty
            // pointer array with a count of 0.
            for (int i = 0; i < itemDatas.Count(); i++)
            {
                ptrList.Add(itemDatas[i].Instance);
            }
            var ptr = moviestudio_stillpreview_createpicture(ptrList.ToArray(), itemDatas.Count(), fTimeStamp, fWidth, fHeight);
            if (ptr == System.IntPtr.Zero)
                return null;
            return new Video.VideoPicture(ptr);
        }
    }
}
