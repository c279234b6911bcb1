/*
 * Base wrapper for a native media source: open and close it, check whether it is open or at the
 * end, read its duration and skip to a time. The internal constructor starts with a zero handle,
 * so a subclass such as AudioSource must store a native pointer before any member is used. Both
 * flags pass through Converter, so any nonzero native value reads as true.
 */
using System;
using System.Runtime.InteropServices;


namespace MovieStudio.Interop.Video
{
    public class Source : Peru.BaseObject
    {
        internal Source() : base( IntPtr.Zero)
        {
        }

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern Constants.MovieStudioBool moviestudio_ISource_isOpened(IntPtr pInstance);
        public bool IsOpened
        {
            get {
                unsafe
                {
                    return Constants.Converter.Convert(moviestudio_ISource_isOpened(Instance));
                }
            }
        }

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern Constants.MovieStudioBool moviestudio_ISource_isEOF(IntPtr pInstance);
        public bool IsEOF
        {
            get {
                unsafe
                {
                    return Constants.Converter.Convert(moviestudio_ISource_isEOF(Instance));
                }
            }
        }

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern void moviestudio_ISource_open(IntPtr pInstance);
        /// <summary>
        /// Open and Close return nothing. Check IsOpened afterwards to learn whether opening took
        /// effect.
        /// </summary>
        public void Open()
        {
            unsafe
            {
                moviestudio_ISource_open(Instance);
            }
        }

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern void moviestudio_ISource_close(IntPtr pInstance);
        public void Close()
        {
            unsafe
            {
                moviestudio_ISource_close(Instance);
            }
        }


        // duration in seconds
        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern double moviestudio_ISource_getDuration(IntPtr pInstance);
        public double Duration
        {
            get {
                unsafe
                {
                    return moviestudio_ISource_getDuration(Instance);
                }
            }
        }

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern void moviestudio_ISource_skipToTime(IntPtr pInstance, double fTimestamp);
        /// <summary>
        /// The timestamp is passed straight to native code, with no range check against Duration on
        /// the managed side.
        /// </summary>
        public void SkipToTime(double timestamp)
        {
            unsafe
            {
                moviestudio_ISource_skipToTime(Instance, timestamp);
            }
        }
    }
}
