/*
 * Gives the interop layer a few static helpers: native text measurement, reuse of an already
 * running copy of the process, and recalculation of item sort indexes before playback. The sort
 * correction works in three passes over one array. The first pass numbers the base items. The
 * second pass spreads every non-effect item into a band of 100000 per helper index. The last pass
 * places each video effect just after the item it references. HelperSortIndex keeps the
 * pre-scaling index on each item, so a repeated call yields the same results instead of
 * multiplying again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using MovieStudio.Interop.ItemData;

namespace MovieStudio.Interop
{
    public class Utils
    {
        /// <summary>
        /// The native side fills rect through the ref argument and reports success or failure
        /// through the returned call result.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MoviestudioCallResult        moviestudio_getTextBoundingBox(int nScreenWidth,
                                                                                                    int nScreenHeight,
                                                                                                    IntPtr pTextItemData,
                                                                                                    ref ItemData.MovieStudioRect rect);
        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, WindowShowStyle nCmdShow);

        /// <summary>
        /// These are Win32 show-window codes passed to ShowWindow unchanged. ShowMaximized and
        /// Maximize share the value 3.
        /// </summary>
        internal enum WindowShowStyle : uint
        {
            Hide = 0,
            ShowNormal = 1,
            ShowMinimized = 2,
            ShowMaximized = 3,
            Maximize = 3,
            ShowNormalNoActivate = 4,
            Show = 5,
            Minimize = 6,
            ShowMinNoActivate = 7,
            ShowNoActivate = 8,
            Restore = 9,
            ShowDefault = 10,
            ForceMinimized = 11
        }
        /// <summary>
        /// Returns true when another process with the same process name exists, after bringing the
        /// window of the first such process found to the front and restoring it; otherwise returns
        /// false and changes nothing.
        /// </summary>
        public static bool
        ReopenOtherInstance()
        {
            bool   bReopen = false;
            var    current = System.Diagnostics.Process.GetCurrentProcess();
            foreach(var process in System.Diagnostics.Process.GetProcessesByName(current.ProcessName))
            {
                // The process list includes the current process, so it is skipped by Id.
                if(process.Id != current.Id)
                {
                    bReopen = true;
                    SetForegroundWindow(process.MainWindowHandle);
                    ShowWindow(process.MainWindowHandle, WindowShowStyle.Restore);
                    // Only the first other instance is activated, even if several are running.
                    break;
                }
            }
            return
            bReopen;
        }
        // overridden to avoid that anyone can instantiate this class.
        private Utils()
        {}

        /// <summary>
        ///     Adds special sorting to the sort index of the items:
        ///     video effects are sorted per main video and not globally
        /// </summary>
        /// <param name="item"> itemdata that gets assigned a new calculated sort index </param>
        private static void
        correctReferenceItemSortIndex(ItemData.ItemData item, Dictionary<long, ItemData.ItemData> aRef2Items)
        {
            // Only video effects are handled here; every other item type was already placed by
            // correctNormalItemSortIndex.
            if(item is VideoEffectItemData)
            {
                var nSortIndex       = item.SortIndex;
                var nHelperSortIndex = item.HelperSortIndex;
                // A negative helper index means the item has no stored base index yet, so the
                // current SortIndex is saved as that base.
                if(nHelperSortIndex < 0)
                {
                    item.HelperSortIndex = nSortIndex;
                    nHelperSortIndex     = item.HelperSortIndex;
                }
                // This is the fallback when the referenced item is not in the map. For example,
                // helper index 2 gives 200000.
                int nMagicNumber = nHelperSortIndex * 100000;
                var nSubTrack    = item.SubTrack;

                var irItem = item as ItemData.IReferenceItemData;
                if(irItem != null && aRef2Items.ContainsKey(irItem.ReferenceId))
                {
                    // Example: a referenced item with final SortIndex 200000 and an effect on
                    // SubTrack 1 gives 200000 + 10 + 1 = 200011. The effect then sorts just after
                    // its main item, and its subtracks stay in steps of 10.
                    nMagicNumber = aRef2Items[irItem.ReferenceId].SortIndex + (10 * nSubTrack) + 1;
                }

                item.SortIndex = nMagicNumber;
            }
        }

        private static void
        correctNormalItemSortIndex(ItemData.ItemData item, Dictionary<long, ItemData.ItemData> aRef2Items)
        {
            if(item is VideoEffectItemData)
            {
                return;
            }
            // Video effects return early above and are positioned later relative to the item they
            // reference.
            var nSortIndex       = item.SortIndex;
            var nHelperSortIndex = item.HelperSortIndex;
            if(nHelperSortIndex < 0)
            {
                item.HelperSortIndex = nSortIndex;
                nHelperSortIndex     = item.HelperSortIndex;
            }
            // Each base index owns a band of 100000 values, and the type offsets below order items
            // inside that band.
            int magicNumber    = nHelperSortIndex * 100000;
            var nSubTrack      = item.SubTrack;

            // Example: a TextItemData that matches no other listed type, with helper index 3 and
            // SubTrack 2, gets 300000 + 4000 + 20 = 304020. The offset tests are independent ifs,
            // so an item matching several types gets each matching offset added.
            if (item is TransitionItemData)                      { magicNumber = magicNumber + (2000) + (10 * nSubTrack); }
            if (item is ThemeItemDataSubtitle)                   { magicNumber = magicNumber + (3000) + (10 * nSubTrack); }
            if (item is TextItemData)                            { magicNumber = magicNumber + (4000) + (10 * nSubTrack); }
            if (item is ThemeItemDataSubtitleWithText)           { magicNumber = magicNumber + (4000) + (10 * nSubTrack); }
            if (item is ThemeItemDataMusic)                      { magicNumber = magicNumber + (5000) + (10 * nSubTrack); }
            if (item is AudioItemData)                           { magicNumber = magicNumber + (5000) + (10 * nSubTrack); }

            item.SortIndex = magicNumber;
        }

        /// <summary>
        ///     Adds special sorting to the sort index of the items:
        ///     main video and picture and some normal items are sorted by their database order,
        ///     all other items are handled specially.
        /// </summary>
        /// <param name="itemDatas"> itemdatas that get assigned a new calculated sort index </param>
        public static void
        correctSortOrder(ItemData.ItemData[] itemDatas)
        {
            // Maps UniqueId to item so effects can find the item they reference. Dictionary.Add
            // throws if two items share a UniqueId.
            var aRef2Items = new Dictionary<long, ItemData.ItemData>();
            var nArrangeIndex = 0;
            for(var n = 0; n < itemDatas.Count(); ++n)
            {
                var item = itemDatas[n];
                aRef2Items.Add(item.UniqueId, item);
                // Video, picture and background items are numbered 0, 1, 2 … in array order. This
                // number only counts when the item has no stored helper index yet.
                if (itemDatas[n] is VideoItemData ||
                    itemDatas[n] is PictureItemData ||
                    itemDatas[n] is ThemeItemDataBackground)
                {
                    itemDatas[n].SortIndex = nArrangeIndex;
                    ++nArrangeIndex;
                }
            }

            for(var n = 0; n < itemDatas.Count(); ++n)
            {
                correctNormalItemSortIndex(itemDatas[n], aRef2Items);
            }

            // Effects run in a separate final pass because they read the final SortIndex of the
            // items they reference.
            for(var n = 0; n < itemDatas.Count(); ++n)
            {
                correctReferenceItemSortIndex(itemDatas[n], aRef2Items);
            }
        }
        /// <summary>
        /// Measures the text of the given item for the given screen size by passing its native
        /// instance to the native call. Any result other than MS_OK throws, with the result code in
        /// the message.
        /// </summary>
        public static ItemData.MovieStudioRect
        GetTextBoundingBox(int nScreenWidth,
                           int nScreenHeight,
                           ItemData.ReferenceItemData ReferenceItemData)
        {
            var    result = new ItemData.MovieStudioRect();
            var    eCallResult = moviestudio_getTextBoundingBox(nScreenWidth, nScreenHeight, ReferenceItemData.Instance, ref result);
            if(eCallResult != Constants.MoviestudioCallResult.MS_OK)
            {
                throw(new Exception("call to moviestudio_getTextBoundingBox failed Error: " + eCallResult.ToString()));
            }
            return result;
        }
    }
}
