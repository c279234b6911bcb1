/*
 * Wraps a native video source. The constructor opens the URI through one of two native creation
 * functions and throws if nothing is returned. The properties read dimensions and timing from the
 * native object on each access, and getNextPicture pulls pictures one at a time as VideoPicture
 * wrappers.
 */
using System;
using System.Text;

using System.Runtime.InteropServices;

namespace MovieStudio.Interop.Video
{
    /// <summary>
    /// Because the constructor either throws or assigns a non-zero pointer, a constructed
    /// VideoSource always holds a native instance.
    /// </summary>
    public class VideoSource : Source
    {        
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.SysInt)]
        static extern IntPtr moviestudio_IVideoSource_create([MarshalAs(UnmanagedType.LPWStr)] string sUri);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.SysInt)]
        static extern IntPtr moviestudio_IVideoSource_createForTesting([MarshalAs(UnmanagedType.LPWStr)] string sUri);
        
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int moviestudio_IVideoSource_getWidth([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int moviestudio_IVideoSource_getHeight([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.R8)]
        static extern double moviestudio_IVideoSource_getFrameDuration([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int moviestudio_IVideoSource_getFrameRateNum([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int moviestudio_IVideoSource_getFrameRateDen([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int moviestudio_IVideoSource_getPixelAspectNum([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int moviestudio_IVideoSource_getPixelAspectDen([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.SysInt)]
        static extern IntPtr moviestudio_IVideoSource_getNextPicture([MarshalAs(UnmanagedType.SysInt)] IntPtr pInstance, Constants.MovieStudioBool forPreview);

        /// <summary>
        /// bCreateForTesting selects the alternate native creation function; both receive
        /// uri.ToString(), so a null uri throws NullReferenceException. A zero result raises
        /// FileCouldNotBeOpenedException carrying the uri.
        /// </summary>
        public VideoSource(Peru.Uri uri, bool bCreateForTesting = false)
        {
            IntPtr tmpPointer = IntPtr.Zero;
            if (bCreateForTesting)
                tmpPointer = moviestudio_IVideoSource_createForTesting(uri.ToString());
            else
                tmpPointer = moviestudio_IVideoSource_create(uri.ToString());

            if (tmpPointer == IntPtr.Zero)
                throw new Video.FileCouldNotBeOpenedException("could not open videofile", uri);

            instance = tmpPointer;
        }

        public int Height { get { return moviestudio_IVideoSource_getHeight(Instance); } }
        public int Width { get { return moviestudio_IVideoSource_getWidth(Instance); } }

        public double FrameDuration { get { return moviestudio_IVideoSource_getFrameDuration(Instance); } }

        /// <summary>
        /// Pixel aspect is the ratio PixelAspectNum / PixelAspectDen. Each part is a separate
        /// native call, so read both together.
        /// </summary>
        public int PixelAspectNum { get { return moviestudio_IVideoSource_getPixelAspectNum(Instance); } }
        public int PixelAspectDen { get { return moviestudio_IVideoSource_getPixelAspectDen(Instance); } }

        /// <summary>
        /// The time per frame is the fraction FrameRateNum / FrameRateDen seconds. For example, 1
        /// and 25 give 25 frames per second.
        /// </summary>
        public int FrameRateNum { get { return moviestudio_IVideoSource_getFrameRateNum(Instance); } }
        public int FrameRateDen { get { return moviestudio_IVideoSource_getFrameRateDen(Instance); } }

        /// <summary>
        /// preview is converted to MovieStudioBool before the call. Null is returned both when the
        /// native call gives a zero pointer and when any exception occurs while calling or
        /// wrapping, so a null result alone does not tell which of these happened.
        /// </summary>
        public VideoPicture getNextPicture(bool preview)
        {
            try
            {
                IntPtr retVal = moviestudio_IVideoSource_getNextPicture(Instance, Constants.Converter.Convert(preview));

                if (retVal == IntPtr.Zero)
                    return null;

                return new VideoPicture(retVal);
            }
            catch (Exception)
            { }

            return null;
        }
    }
}
