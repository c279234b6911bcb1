/*
 * Reads still frames from a video opened through a Peru.Uri by wrapping a VideoSource and keeping
 * the timestamp of the last frame read in m_fTime. SkipXFrames either reads forward frame by frame
 * or seeks to shortly before a target time and reads forward from there, returning the frame as a
 * BitmapSource. Dispose closes and releases the source, and the finalizer calls it too. Afterwards
 * the source is null and each member returns a neutral value: 0, 1.0, false or null, or does
 * nothing.
 */
using System;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.Video;
using Peru;

namespace MovieStudio.Classes
{
    class VideoImageExtractor : IDisposable
    {
        public VideoImageExtractor(Peru.Uri uri)
        {
            m_VideoSource = new VideoSource(uri, false);

            // The position starts at zero, so offsets in SkipXFrames are measured from the
            // beginning until a frame has been read.
            m_fTime = 0.0;
        }

        ~VideoImageExtractor()
        {
            Dispose();
        }

        /// <summary>
        /// interval is seconds
        /// </summary>
        public double Duration
        {
            get
            {
                if (m_VideoSource == null)
                    return 0.0;

                return m_VideoSource.Duration;
            }
        }

        public void Close()
        {
            if (m_VideoSource == null)
                return;

            m_VideoSource.Close();
        }

        /// <summary>
        /// Ignores negative times, a disposed source, and times within 1e-05 of m_fTime. m_fTime
        /// changes only when a frame is read, so the seek itself does not update it.
        /// </summary>
        public void SkipToTime(double fTime)
        {
            if (fTime < 0.0)
                return;

            if (m_VideoSource == null)
                return;

            if (utils.IsDoubleEqual(m_fTime, fTime, 1e-05))
                return;

            m_VideoSource.SkipToTime(fTime);
        }

        public double PixelAspectWidthFactor
        {
            get
            {
                if (m_VideoSource == null)
                    return 1.0;

                // Returns PixelAspectNum times Height over PixelAspectDen times Width; a
                // square-pixel 1920x1080 source gives 1080/1920 = 0.5625.
                return ((double)m_VideoSource.PixelAspectNum * (double)m_VideoSource.Height) / 
                    ((double)m_VideoSource.PixelAspectDen * (double)m_VideoSource.Width);
            }
        }

        /// <summary>
        /// Returns the frame nearest to nFrameCount steps after m_fTime and reports its timestamp
        /// in fFrameTime. When no frame is found, the bitmap is null and fFrameTime repeats the
        /// previous position.
        /// </summary>
        public BitmapSource SkipXFrames(int nFrameCount, bool preview, out double fFrameTime)
        {
            if (m_VideoSource == null)
            {
                fFrameTime = 0.0;
                return null;
            }

            // fFrameInterval is FrameRateNum divided by FrameRateDen. Half of it is the tolerance
            // for accepting a frame as having reached the target.
            double fFrameInterval = (double)m_VideoSource.FrameRateNum / (double)m_VideoSource.FrameRateDen;
            double fHalfFrameInterval = fFrameInterval / 2.0;

            // skip next image
            double fFrameCount = nFrameCount * fFrameInterval;
            double fTargetTimeStamp = m_fTime + fFrameCount;
            
            // skip next few images if the skipped frame offset
            // is no greater than 30, otherwise we jump to the skipped
            // time and get next image from that position, which may
            // take more time but would be much faster than continuous
            // skipping.
            if (fFrameCount > 0.0 && fFrameCount < 30.0)
            {
                VideoPicture videoPicture = m_VideoSource.getNextPicture(preview);

                // Frames more than half a step before the target are disposed and skipped. The
                // first frame near or past the target stops the loop.
                while (videoPicture != null &&
                    fTargetTimeStamp - videoPicture.FrameTime > fHalfFrameInterval)
                {
                    videoPicture.Dispose();
                    videoPicture = m_VideoSource.getNextPicture(preview);
                }

                BitmapSource bitmap = null;
                if (videoPicture != null)
                {
                    m_fTime = videoPicture.FrameTime;

                    bitmap = videoPicture.CreateBitmapSource();

                    videoPicture.Dispose();
                }

                fFrameTime = m_fTime;
                return bitmap;
            }

            // Seeks one second before the target, clamped at zero, then reads forward to land on
            // the target frame. A negative nFrameCount also takes this path and moves backwards.
            SkipToTime(Math.Max(0.0, fTargetTimeStamp - 1.0));
            VideoPicture picture = m_VideoSource.getNextPicture(preview);

            while (picture != null &&
                    fTargetTimeStamp - picture.FrameTime > fHalfFrameInterval)
            {
                picture.Dispose();
                picture = m_VideoSource.getNextPicture(preview);
            }

            System.Windows.Media.Imaging.BitmapSource bfilmstripimage = null;
            if (picture != null)
            {
                m_fTime = picture.FrameTime;
                
                bfilmstripimage = picture.CreateBitmapSource();

                picture.Dispose();
            }

            fFrameTime = m_fTime;
            return bfilmstripimage;
        }

        public bool IsOpened()
        {
            if (m_VideoSource == null)
                return false;

            return m_VideoSource.IsOpened;
        }

        public void Open()
        {
            if (m_VideoSource != null)
                m_VideoSource.Open();
        }

        public int Height
        {
            get
            {
                if (m_VideoSource == null)
                    return 0;

                return m_VideoSource.Height;
            }
        }

        public int Width
        {
            get
            {
                if (m_VideoSource == null)
                    return 0;

                return m_VideoSource.Width;
            }
        }

        /// <summary>
        /// Unlike SkipXFrames, this hands the VideoPicture back without disposing it, so the caller
        /// owns it; m_fTime moves to its FrameTime.
        /// </summary>
        public VideoPicture getNextPicture(bool preview)
        {
            if (m_VideoSource == null)
                return null;

            VideoPicture picture = m_VideoSource.getNextPicture(preview);
            if (picture == null)
                return null;

            m_fTime = picture.FrameTime;

            return picture;
        }

        #region IDisposable methods
        public virtual void Dispose()
        {
            DisposeInstance();
            // After cleanup the finalizer has nothing left to do, so it is suppressed.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Synchronized locks on the instance, so an explicit Dispose and the finalizer never run
        /// this body at the same time. m_bDisposed makes every later call a no-op.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void DisposeInstance()
        {
            if (!m_bDisposed)
            {
                if (m_VideoSource != null)
                {
                    if (m_VideoSource.IsOpened)
                    {
                        m_VideoSource.Close();
                    }

                    m_VideoSource.Dispose();
                }
                m_VideoSource = null;
            }

            m_bDisposed = true;
        }
        #endregion

        #region instance variables

        VideoSource m_VideoSource;
        double m_fTime;
        bool m_bDisposed = false;
        #endregion
    }
}
