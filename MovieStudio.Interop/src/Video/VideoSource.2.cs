/*
 * Wraps a native video source handle from moviestudio_shared.dll. The constructor opens a URI
 * through one of two native factory functions and stores the returned pointer in the inherited
 * instance field. Every property and getNextPicture then pass Instance back to a native function.
 * The constructor throws when the handle is zero, so an object always exists with a non-zero
 * handle.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Peru;

namespace MovieStudio.Interop.Video
{
    public class VideoSource : Source
    {
        /// <summary>
        /// All imports use StdCall, and every function after the two create functions takes the
        /// handle one of them returned.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_IVideoSource_create([MarshalAs(UnmanagedType.LPWStr)] string sUri);
		
		[DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern IntPtr moviestudio_IVideoSource_createForTesting([MarshalAs(UnmanagedType.LPWStr)] string sUri);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_IVideoSource_getWidth(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_IVideoSource_getHeight(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_IVideoSource_getFrameDuration(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_IVideoSource_getFrameRateNum(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_IVideoSource_getFrameRateDen(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_IVideoSource_getPixelAspectNum(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_IVideoSource_getPixelAspectDen(IntPtr pInstance);

        /// <summary>
        /// forPreview uses the library's own boolean type, so getNextPicture converts the managed
        /// bool through Constants.Converter first.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_IVideoSource_getNextPicture(IntPtr pInstance, Constants.MovieStudioBool forPreview);

        /// <summary>
        /// bCreateForTesting chooses the native factory; both get the URI as a UTF-16 string from
        /// uri.ToString().
        /// </summary>
        public VideoSource(Peru.Uri uri, bool bCreateForTesting = false)
        {
            IntPtr intPtr = IntPtr.Zero;

			if(bCreateForTesting)
			{
				intPtr = moviestudio_IVideoSource_createForTesting(uri.ToString());
			}else{
				intPtr = moviestudio_IVideoSource_create(uri.ToString());
			}
			
            // A zero handle means the native side could not open the URI, so construction fails
            // with the URI attached.
            if (intPtr == IntPtr.Zero)
                throw new FileCouldNotBeOpenedException("could not open videofile", uri);

            instance = intPtr;
        }

        /// <summary>
        /// Each getter calls the native side on every read; nothing is cached in this class.
        /// </summary>
        public int Height
        {
            get
            {
                return moviestudio_IVideoSource_getHeight(Instance);
            }
        }

        public int Width
        {
            get
            {
                return moviestudio_IVideoSource_getWidth(Instance);
            }
        }

        public double FrameDuration
        {
            get
            {
                return moviestudio_IVideoSource_getFrameDuration(Instance);
            }
        }

        public int PixelAspectNum
        {
            get
            {
                return moviestudio_IVideoSource_getPixelAspectNum(Instance);
            }
        }

        public int PixelAspectDen
        {
            get
            {
                return moviestudio_IVideoSource_getPixelAspectDen(Instance);
            }
        }

        /// <summary>
        /// FrameRateNum and FrameRateDen are read as a ratio, for example 30000 and 1001 give about
        /// 29.97.
        /// </summary>
        public int FrameRateNum
        {
            get
            {
                return moviestudio_IVideoSource_getFrameRateNum(Instance);
            }
        }

        public int FrameRateDen
        {
            get
            {
                return moviestudio_IVideoSource_getFrameRateDen(Instance);
            }
        }

        /// <summary>
        /// Returns null both when the native call yields a zero pointer and when it or the
        /// VideoPicture constructor throws, so callers cannot tell these cases apart.
        /// </summary>
        public VideoPicture getNextPicture(bool preview)
        {
            try
            {
                IntPtr intPtr = moviestudio_IVideoSource_getNextPicture(Instance,Constants.Converter.Convert(preview));

                // A zero pointer is checked first so that VideoPicture is never built around an
                // empty handle.
                if (intPtr == IntPtr.Zero) return null;

                return new VideoPicture(intPtr);
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
