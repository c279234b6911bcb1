/*
 * Wraps a native subtitle item that holds a URI and a start offset in seconds, forwarding each
 * property to the native library. It derives from XmlSerializable, and its setters raise no change
 * notifications.
 */
using System;
using Peru;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData
{
    public class SubtitleItem : XmlSerializable
    {
        #region dll imports
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr moviestudio_amf2_CSubtitleItem_getURI(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void moviestudio_amf2_CSubtitleItem_setURI(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string pURI);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern double moviestudio_amf2_CSubtitleItem_getStartOffsetSeconds(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void moviestudio_amf2_CSubtitleItem_setStartOffsetSeconds(IntPtr pInstance, double fValue);
        #endregion

        public SubtitleItem()
            : base(IntPtr.Zero)
        {
            instance = createNativeClass("CSubtitleItem");
        }

        public SubtitleItem(IntPtr _instance)
            : base(_instance)
        {
        }

        public Peru.Uri URI
        {
            get
            {
                IntPtr p = moviestudio_amf2_CSubtitleItem_getURI(Instance);
                // A zero native pointer yields null, so callers must handle a missing URI rather
                // than receive a Uri built from nothing.
                if (p == IntPtr.Zero)
                {
                    return null;
                }
                return new Peru.Uri(Peru.String.getString(p));
            }

            // Requires a non-null value; the URI is handed to the native object as its ToString
            // text.
            set { moviestudio_amf2_CSubtitleItem_setURI(Instance, value.ToString()); }
        }

        public double StartOffsetSeconds {
            // Passed through as a double with no range check on the managed side, so zero or
            // negative offsets reach the native object unchanged.
            get { return moviestudio_amf2_CSubtitleItem_getStartOffsetSeconds(Instance); }
            set { moviestudio_amf2_CSubtitleItem_setStartOffsetSeconds(Instance, value); }
        }
    }
}
