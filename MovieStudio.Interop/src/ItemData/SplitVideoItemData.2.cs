/*
 * Item type whose native object holds a list of video effects and two texts, original and
 * converted, each with its own color. The public constructor creates the native
 * CSplitVideoItemData by class name, and every member then forwards to a native call on that
 * handle. Effects are read and removed by index, and they are added by passing another object's
 * native handle. Colors travel by reference as MovieStudioColor values that native code fills or
 * reads. Unlike the ItemData setters, the text and color setters here raise no PropertyChanged, so
 * bound views are not told about changes made through them.
 */
using System;
using System.Runtime.InteropServices;


namespace MovieStudio.Interop.ItemData
{
    public class SplitVideoItemData : ItemData
    {
        /// <summary>
        /// A zero handle goes to the base first, and instance is set once the native object has
        /// been created by class name. createNativeClass throws rather than leaving the handle
        /// zero, so a constructed object always has a native instance.
        /// </summary>
        public SplitVideoItemData() : base(IntPtr.Zero)
        {
            instance = createNativeClass("CSplitVideoItemData");
        }

        #region native functions
        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern Int32 moviestudio_CSplitVideoItemData_getEffectCount(IntPtr pInstance);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern IntPtr moviestudio_CSplitVideoItemData_getEffect(
                IntPtr pInstance,
                Int32 nIndex
        );

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern void moviestudio_CSplitVideoitemData_addEffect(
                IntPtr pInstance,
                IntPtr pEffectInstance
        );

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern Int32 moviestudio_CSplitVideoItemData_removeEffect(
                IntPtr pInstance,
                Int32 nIndex
        );

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern IntPtr moviestudio_CSplitVideoItemData_getOriginalText(IntPtr pInstance);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern void moviestudio_CSplitVideoItemData_setOriginalText(
                IntPtr pInstance,
                [MarshalAs(UnmanagedType.LPWStr)] string sText
        );

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern IntPtr moviestudio_CSplitVideoItemData_getConvertedText(IntPtr pInstance);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern void moviestudio_CSplitVideoItemData_setConvertedText(
                IntPtr pInstance,
                [MarshalAs(UnmanagedType.LPWStr)] string sText
        );

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern void moviestudio_CSplitVideoItemData_setOriginalTextColor(
                IntPtr pInstance,
                ref MovieStudioColor color
        );

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern void moviestudio_CSplitVideoItemData_setConvertedTextColor(
                IntPtr pInstance,
                ref MovieStudioColor color
        );

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern void moviestudio_CSplitVideoItemData_getOriginalTextColor(
                IntPtr pInstance,
                ref MovieStudioColor color
        );

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern void moviestudio_CSplitVideoItemData_getConvertedTextColor(
                IntPtr pInstance,
                ref MovieStudioColor color
        );
        #endregion

        public Int32 EffectCount
        {
            get {
                unsafe
                {
                    return moviestudio_CSplitVideoItemData_getEffectCount(Instance);
                }
            }
        }

        /// <summary>
        /// nIndex is not checked here; bound it with EffectCount. A zero pointer yields null, and
        /// any other pointer a new VideoEffect wrapping that native effect.
        /// </summary>
        public VideoEffect GetEffect(Int32 nIndex)
        {
            unsafe
            {
                IntPtr pInstance = moviestudio_CSplitVideoItemData_getEffect(
                    Instance,
                    nIndex
                );

                if (pInstance != IntPtr.Zero)
                {
                    return new VideoEffect(pInstance);
                }
                return null;
            }
        }

        /// <summary>
        /// Only the effect's native handle crosses over. A null effect throws a
        /// NullReferenceException when effect.Instance is read, before any native call happens.
        /// </summary>
        public void AddEffect(VideoEffect effect)
        {
            unsafe
            {
                moviestudio_CSplitVideoitemData_addEffect(
                    Instance,
                    effect.Instance
                );
            }
        }

        /// <summary>
        /// Removal is by position in the native list, bounded by EffectCount. The Int32 the native
        /// function returns is not passed on to the caller.
        /// </summary>
        public void RemoveEffect(Int32 nIndex)
        {
            unsafe
            {
                moviestudio_CSplitVideoItemData_removeEffect(
                        Instance,
                        nIndex
                );
            }
        }

        public string OriginalText
        {
            get {
                unsafe
                {
                    // The native side returns a string pointer, and Peru.String.getString converts
                    // it to a managed string.
                    return Peru.String.getString(moviestudio_CSplitVideoItemData_getOriginalText(Instance));
                }
            }
            set
            {
                unsafe
                {
                    // The value is marshalled as a null-terminated UTF-16 string for the length of
                    // the call only.
                    moviestudio_CSplitVideoItemData_setOriginalText(
                        Instance,
                        value
                    );
                }
            }
        }

        public string ConvertedText
        {
            get {
                unsafe
                {
                    return Peru.String.getString(moviestudio_CSplitVideoItemData_getConvertedText(Instance));
                }
            }
            set
            {
                unsafe
                {
                    moviestudio_CSplitVideoItemData_setConvertedText(
                        Instance,
                        value
                    );
                }
            }
        }

        public MovieStudioColor OriginalTextColor
        {
            get {
                // A fresh MovieStudioColor is passed by reference for the native getter to fill,
                // and is then returned to the caller.
                var color = new MovieStudioColor();
                unsafe
                {
                    moviestudio_CSplitVideoItemData_getOriginalTextColor(
                        Instance,
                        ref color
                    );
                }
                return color;
            }
            set
            {
                unsafe
                {
                    // The setter's value goes by reference because the native setter takes the
                    // color that way.
                    moviestudio_CSplitVideoItemData_setOriginalTextColor(
                        Instance,
                        ref value
                    );
                }
            }
        }

        public MovieStudioColor ConvertedTextColor
        {
            get {
                // Same fill pattern as OriginalTextColor, for the converted text.
                var color = new MovieStudioColor();
                unsafe
                {
                    moviestudio_CSplitVideoItemData_getConvertedTextColor(
                        Instance,
                        ref color
                    );
                }
                return color;
            }
            set
            {
                unsafe
                {
                    moviestudio_CSplitVideoItemData_setConvertedTextColor(
                        Instance,
                        ref value
                    );
                }
            }
        }
    }
}
