/*
 * Exposes the data the native encoder passes to the progress callback. VideoEncoderProgress wraps
 * the callback's pointer and, on every access, reads its type, overall and per-item progress, id,
 * plugin names and current picture through native getters. VideoPicture wraps a native frame and
 * can copy it into a frozen WPF bitmap. Nothing is cached, so each property read is a fresh native
 * call.
 */
using System;
using System.Runtime.InteropServices;
using Peru;
using System.Windows.Media.Imaging;

namespace MovieStudio.Interop.Video
{
    public class VideoEncoderProgress : BaseObject
    {
        /// <summary>
        /// Matched to native values by declaration order: Undefined is 0, Picture is 1, and so on
        /// up to OverallProgress at 8.
        /// </summary>
        public enum ProgressTypeEnum
        {
            Undefined,            Picture,            StartEncoding,            EndEncoding,            IndividualProgress,            StartMuxing,            EndMuxing,            SetPluginNames,
            OverallProgress
        }

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_videoencoder_progress_getPicture(IntPtr a_pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_amf2_videoencoder_progress_getProgress(IntPtr a_pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_amf2_videoencoder_progress_getIndividualProgress(IntPtr a_pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_amf2_videoencoder_progress_getId(IntPtr a_pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern ProgressTypeEnum moviestudio_amf2_videoencoder_progress_getProgressType(IntPtr a_pInstance);


        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_videoencoder_progress_getVideoPluginName(IntPtr a_pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_videoencoder_progress_getAudioPluginName(IntPtr a_pInstance);

        /// <summary>
        /// Built by VideoEncoder.callbackFunction from the pointer that arrives as a native
        /// callback argument. OwnsInstance is turned off for that pointer.
        /// </summary>
        internal VideoEncoderProgress(IntPtr _instance)
            : base(_instance)
        {
            OwnsInstance = false;
        }

        /// <summary>
        /// Returns a new VideoPicture wrapper on each read. Unlike the progress object, it leaves
        /// the ownership setting at the base class default.
        /// </summary>
        public VideoPicture Picture
        {
            get
            {
                return new VideoPicture(moviestudio_amf2_videoencoder_progress_getPicture(Instance));
            }
        }

        /// <summary>
        /// Overall progress as reported by native. IndividualProgress below holds the separate
        /// per-item value.
        /// </summary>
        public double Progress
        {
            get
            {
                return (moviestudio_amf2_videoencoder_progress_getProgress(Instance));
            }
        }

        public double IndividualProgress
        {
            get
            {
                return (moviestudio_amf2_videoencoder_progress_getIndividualProgress(Instance));
            }
        }

        public int Id
        {
            get
            {
                return (moviestudio_amf2_videoencoder_progress_getId(Instance));
            }
        }

        /// <summary>
        /// Tells which of the other properties are meaningful for this report, using the enum's
        /// native numbering.
        /// </summary>
        public ProgressTypeEnum ProgressType
        {
            get
            {
                return (moviestudio_amf2_videoencoder_progress_getProgressType(Instance));
            }
        }

        public string VideoPluginName
        {
            get
            {
                return Peru.String.getString(moviestudio_amf2_videoencoder_progress_getVideoPluginName(Instance));
            }
        }

        public string AudioPluginName
        {
            get
            {
                return Peru.String.getString(moviestudio_amf2_videoencoder_progress_getAudioPluginName(Instance));
            }
        }
    }

    /// <summary>
    /// Wraps a native picture pointer. FrameTime, Width and Height are read from native on every
    /// access.
    /// </summary>
    public class VideoPicture : BaseObject
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_Picture_getFrameTime(IntPtr a_pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_Picture_getWidth(IntPtr a_pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_Picture_getHeight(IntPtr a_pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MoviestudioCallResult moviestudio_Picture_putRGBImageInBuffer(IntPtr a_pInstance, IntPtr a_pTargetBuffer, int a_nPitch, int a_nX, int a_nY, int a_nWidth, int a_nHeight);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_Picture_getRGBImage(IntPtr a_pInstance, int a_nX, int a_nY, int a_nWidth, int a_nHeight);

        internal VideoPicture(IntPtr pPicture) :base(pPicture)
        {
        }

        public double FrameTime
        {
            get
            {
                return (moviestudio_Picture_getFrameTime(Instance));
            }
        }

        public int Width
        {
            get
            {
                return (moviestudio_Picture_getWidth(Instance));
            }
        }

        public int Height
        {
            get
            {
                return (moviestudio_Picture_getHeight(Instance));
            }
        }

        /// <summary>
        /// Returns null when either dimension is zero or negative, or when the native copy does not
        /// return MCR_SUCCESS.
        /// </summary>
        public BitmapSource CreateBitmapSource()
        {
            // Width and Height are each read once, so the bitmap and the native copy use the same
            // size.
            int nWidth = Width;
            int nHeight = Height;
            if (nWidth > 0 && nHeight > 0)
            {
                // Bgra32 uses 4 bytes per pixel, so a frame 1920 pixels wide needs rows of at
                // least 7680 bytes. BackBufferStride is passed as the pitch so the native copy
                // follows the bitmap's actual row length.
                WriteableBitmap bi = new WriteableBitmap(nWidth, nHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
                // The copied region starts at 0,0 and covers the whole frame.
                if (moviestudio_Picture_putRGBImageInBuffer(Instance, bi.BackBuffer, bi.BackBufferStride, 0, 0, nWidth, nHeight) != Constants.MoviestudioCallResult.MCR_SUCCESS)
                {
                    bi = null;
                }
                // Freezing makes the bitmap read-only and lets it be used from threads other than
                // the one that created it.
                if (bi != null && bi.CanFreeze)
                    bi.Freeze();
                return bi;
            }
            return null;
        }

    }
}
