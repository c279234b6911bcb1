/*
 * Wraps a native media source: opening, closing, querying its state, duration and seeking. Every
 * member forwards straight to the native instance on each call, and nothing is cached on the
 * managed side.
 */
using System;
using System.Runtime.InteropServices;
using Peru;

namespace MovieStudio.Interop.Video
{
    /// <summary>
    /// The constructor is internal and passes a zero handle to the base, so instances can only be
    /// created inside this assembly.
    /// </summary>
    public class Source : BaseObject
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool
        moviestudio_ISource_isOpened(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool
        moviestudio_ISource_isEOF(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void
        moviestudio_ISource_open(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void
        moviestudio_ISource_close(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void
        moviestudio_ISource_skipToTime(IntPtr pInstance, double fTimestamp);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double
        moviestudio_ISource_getDuration(IntPtr pInstance);

        internal
        Source()
        :   base(System.IntPtr.Zero)
        {
        }

        /// <summary>
        /// Native booleans are turned into bool through Constants.Converter, and IsEOF follows the
        /// same pattern.
        /// </summary>
        public bool
        IsOpened
            => Constants.Converter.Convert(moviestudio_ISource_isOpened(Instance));

        public bool
        IsEOF
            => Constants.Converter.Convert(moviestudio_ISource_isEOF(Instance));

        public void
        Open()
        {
            moviestudio_ISource_open(Instance);
        }

        public void
        Close()
        {
            moviestudio_ISource_close(Instance);
        }

        /// <summary>
        /// Queried from the native source on every read, not stored.
        /// </summary>
        public double
        Duration
            => moviestudio_ISource_getDuration(Instance);

        /// <summary>
        /// The timestamp is handed to the native source as is, with no range check here.
        /// </summary>
        public void
        SkipToTime(double timestamp)
        {
            moviestudio_ISource_skipToTime(Instance, timestamp);
        }
    }
}
