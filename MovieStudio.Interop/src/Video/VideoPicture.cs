/*
 * Wraps a native picture (a frame from the encoder's progress) and exposes its frame time and
 * size. CreateBitmapSource copies the image into a new WPF WriteableBitmap by letting native code
 * write straight into the bitmap's back buffer. It returns null when the picture has no area or
 * the native copy does not report MS_OK.
 */
using System;
using System.Runtime.InteropServices;
using Peru;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace MovieStudio.Interop.Video
{
    public class VideoPicture : BaseObject
    {
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_Picture_getFrameTime", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_Picture_getFrameTime(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_Picture_getWidth", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_Picture_getWidth(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_Picture_getHeight", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_Picture_getHeight(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_Picture_putRGBImageInBuffer", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MoviestudioCallResult moviestudio_Picture_putRGBImageInBuffer(IntPtr pInstance, IntPtr pTargetBuffer, int nPitch, int nX, int nY, int nWidth, int nHeight);
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_Picture_getRGBImage", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_Picture_getRGBImage(IntPtr pInstance, int nX, int nY, int nWidth, int nHeight);

        /// <summary>
        /// Built by VideoEncoderProgress.Picture from the pointer the native progress object
        /// returns.
        /// </summary>
        internal VideoPicture(IntPtr pPicture)
            : base(pPicture)
        { }

        public double FrameTime
        {
            get
            {
                return moviestudio_Picture_getFrameTime(Instance);
            }
        }

        public int Width
        {
            get
            {
                return moviestudio_Picture_getWidth(Instance);
            }
        }
        public int Height
        {
            get
            {
                return moviestudio_Picture_getHeight(Instance);
            }
        }

        /// <summary>
        /// Reads Width and Height once and uses those values for both the bitmap size and the
        /// native copy region, so both stay the same.
        /// </summary>
        public BitmapSource CreateBitmapSource()
        {
            int w = Width;
            int h = Height;
            // A zero or negative dimension returns null without creating a bitmap.
            if (w > 0 && h > 0)
            {
                // 96 DPI with Bgra32 gives four bytes per pixel; e.g. width 640 needs at least
                // 2560 bytes per row.
                WriteableBitmap bmp = new WriteableBitmap(
                   w, h, 96, 96, PixelFormats.Bgra32, null);

                // Native code writes the region starting at (0, 0) and the full size into the back
                // buffer, stepping rows by BackBufferStride.
                if (moviestudio_Picture_putRGBImageInBuffer(Instance, bmp.BackBuffer, bmp.BackBufferStride, 0, 0, w, h) != Constants.MoviestudioCallResult.MS_OK)
                {
                    return null;
                }
                if (bmp.CanFreeze)
                {
                    // Freezing makes the bitmap read-only and usable from other threads, which
                    // matters because this may run inside an encoder callback.
                    bmp.Freeze();
                }
                return bmp;
            }
            else
            {
                return null;
            }
        }
    };
}
