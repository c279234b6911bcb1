/*
 * Exposes a native split-video item with a list of video effects addressed by index, plus an
 * original text and a converted text, each with its own color. Every member forwards straight to
 * the native library through Instance, so the managed side holds no state and each access reads
 * the values again. Colors are copied by value through ref structs. None of the setters here raise
 * property-change notifications.
 */
using Peru;
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData
{
    public class SplitVideoItemData : ItemData
    {

        #region dll imports
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int moviestudio_CSplitVideoItemData_getEffectCount(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr moviestudio_CSplitVideoItemData_getEffect(IntPtr pInstance, int nIndex);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void moviestudio_CSplitVideoitemData_addEffect(IntPtr pInstance, IntPtr pEffectInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int moviestudio_CSplitVideoItemData_removeEffect(IntPtr pInstance, int nIndex);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr moviestudio_CSplitVideoItemData_getOriginalText(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void moviestudio_CSplitVideoItemData_setOriginalText(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string sText);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr moviestudio_CSplitVideoItemData_getConvertedText(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void moviestudio_CSplitVideoItemData_setConvertedText(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string sText);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void moviestudio_CSplitVideoItemData_setOriginalTextColor(IntPtr pInstance, ref MovieStudioColor color);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void moviestudio_CSplitVideoItemData_setConvertedTextColor(IntPtr pInstance, ref MovieStudioColor color);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void moviestudio_CSplitVideoItemData_getOriginalTextColor(IntPtr pInstance, ref MovieStudioColor color);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void moviestudio_CSplitVideoItemData_getConvertedTextColor(IntPtr pInstance, ref MovieStudioColor color);
        #endregion

        public SplitVideoItemData()
            : base(IntPtr.Zero)
        {
            // Creates a new native object by class name and keeps its handle; the IntPtr
            // constructor below adopts a handle that already exists.
            instance = createNativeClass("CSplitVideoItemData");
        }

        public SplitVideoItemData(IntPtr _instance)
            : base(_instance)
        {
        }

        public int EffectCount {
            // Read from the native object on each access; the managed side keeps no count.
            get { return moviestudio_CSplitVideoItemData_getEffectCount(Instance); }
        }

        public VideoEffect GetEffect(int nIndex)
        {
            IntPtr ptr = moviestudio_CSplitVideoItemData_getEffect(Instance, nIndex);
            // A zero pointer from the native call yields null rather than a wrapper around an
            // empty handle, so callers must check for null.
            if (ptr != IntPtr.Zero)
            {
                // Each call builds a new plain VideoEffect wrapper, so two calls for the same
                // index give distinct managed objects, and no subclass such as SimpleShaderEffect
                // is chosen.
                return new VideoEffect(ptr);
            }
            return null;
        }

        public void AddEffect(VideoEffect effect)
        {
            // Only the effect's native handle is passed, so effect must not be null.
            moviestudio_CSplitVideoitemData_addEffect(Instance, effect.Instance);
        }

        public void RemoveEffect(int nIndex)
        {
            // The int returned by the native call is discarded, so this method gives no sign of
            // whether anything was removed.
            moviestudio_CSplitVideoItemData_removeEffect(Instance, nIndex);
        }

        public string OriginalText
        {
            get { return Peru.String.getString(moviestudio_CSplitVideoItemData_getOriginalText(Instance)); }
            // value is marshalled as a null-terminated UTF-16 string for the length of the call.
            set { moviestudio_CSplitVideoItemData_setOriginalText(Instance, value); }
        }

        public string ConvertedText
        {
            get { return Peru.String.getString(moviestudio_CSplitVideoItemData_getConvertedText(Instance)); }
            set { moviestudio_CSplitVideoItemData_setConvertedText(Instance, value); }
        }

        public MovieStudioColor OriginalTextColor
        {
            get
            {
                // A default color is created and the native call fills it through the ref
                // argument; the returned copy is detached from the native object.
                MovieStudioColor color = new MovieStudioColor();
                moviestudio_CSplitVideoItemData_getOriginalTextColor(Instance, ref color);
                return color;
            }
            // Passed by ref to match the native signature; value is the setter's own copy, so the
            // caller's struct is not touched.
            set { moviestudio_CSplitVideoItemData_setOriginalTextColor(Instance, ref value); }
        }

        public MovieStudioColor ConvertedTextColor {
            get
            {
                MovieStudioColor color = new MovieStudioColor();
                moviestudio_CSplitVideoItemData_getConvertedTextColor(Instance, ref color);
                return color;
            }
            set { moviestudio_CSplitVideoItemData_setConvertedTextColor(Instance, ref value); }
        }
    }
}
