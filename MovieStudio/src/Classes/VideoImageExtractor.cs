/*
 * Wraps a VideoSource to hand out frames as WPF bitmaps, decoding forward or seeking to reach a
 * frame a given number of frames away. m_fTime holds the time of the last frame delivered and is
 * the base for every relative skip. Each accessor tolerates a released source by returning zero,
 * one, null or false. Disposal closes and frees the source once.
 */
using System;
using System.Linq;
using MovieStudio.Interop.Video;
using System.Windows.Media.Imaging;

using System.Runtime.CompilerServices;

namespace MovieStudio.Classes
{
    class VideoImageExtractor : IDisposable
    {
        private VideoSource m_VideoSource = null;
        /// <summary>
        /// Updated only when a frame is read; SkipToTime compares against it but never changes it.
        /// </summary>
        private double m_fTime;

        private bool m_bDisposed = false;


        public VideoImageExtractor( Peru.Uri uri )
        {
            m_VideoSource = new VideoSource(uri, false);
            m_fTime = 0;
        }
        
        ~VideoImageExtractor() { Dispose(); }

        public double Duration { get { return m_VideoSource == null ? 0 : m_VideoSource.Duration; } }
        public void Close() { if ( m_VideoSource == null ) return; m_VideoSource.Close(); }
        public void SkipToTime( double fTime )
        {
            if ( fTime < 0 || m_VideoSource == null ) return;
            // A seek to within 0.00001 of the last delivered frame time is skipped.
            if ( utils.IsDoubleEqual( m_fTime, fTime, 0.00001d ) == true ) return;
            m_VideoSource.SkipToTime( fTime );
        }

        /// <summary>
        /// Computes (PixelAspectNum times Height) over (PixelAspectDen times Width); square pixels
        /// at 1920 by 1080 give 1080/1920 = 0.5625.
        /// </summary>
        public double PixelAspectWidthFactor { get { return m_VideoSource == null ? 1d : ( (double)( m_VideoSource.PixelAspectNum * m_VideoSource.Height ) ) / ( (double)( m_VideoSource.PixelAspectDen * m_VideoSource.Width ) ); } }

        public BitmapSource SkipXFrames( int nFrameCount, bool preview, out double fFrameTime )
        {
            if ( m_VideoSource == null )
            {
                fFrameTime = 0;
                return null;
            }
            // Num over Den is treated as seconds per frame, so 1 and 25 give 0.04 s. Skipping 10
            // frames then moves 0.4 s with a 0.02 s tolerance.
            double fFrameInterval = (double)m_VideoSource.FrameRateNum / (double)m_VideoSource.FrameRateDen;
            double fHalfFrameTolerance = fFrameInterval/2;
			double fSkipTime = ((double)nFrameCount) * fFrameInterval;
            double fStartTime = m_fTime + fSkipTime;

			// Forward skips under 30 s are decoded frame by frame from the current position; zero,
			// backward or longer skips take the seek path below.
			if (fSkipTime > 0 && fSkipTime < 30)
			{
                VideoPicture Picture = m_VideoSource.getNextPicture(preview);
                // Frames more than half an interval before the target are dropped; the first frame
                // within tolerance, or past the target, is returned.
                while (Picture != null && fStartTime - Picture.FrameTime > fHalfFrameTolerance)
                {
                    Picture.Dispose();
                    Picture = m_VideoSource.getNextPicture(preview);
                }

                BitmapSource imgSrc_buffer = null;
				if (Picture != null)
				{
					m_fTime = Picture.FrameTime;
					imgSrc_buffer = Picture.CreateBitmapSource();
					Picture.Dispose();
				}
				// If the stream ends first, null is returned and fFrameTime reports the unchanged
				// previous time.
				fFrameTime = m_fTime;
				return imgSrc_buffer;
			}


            // Seeks to one second before the target, never below zero, then decodes forward to the
            // frame nearest the target.
            SkipToTime(Math.Max(0, fStartTime - 1));

            VideoPicture Picture2 = m_VideoSource.getNextPicture(preview);

            while (Picture2 != null && fStartTime - Picture2.FrameTime > fHalfFrameTolerance)
            {
                Picture2.Dispose();
                Picture2 = m_VideoSource.getNextPicture(preview);
            }

            BitmapSource imgSrc_buffer2 = null;
            if (Picture2 != null)
            {
                m_fTime = Picture2.FrameTime;
                imgSrc_buffer2 = Picture2.CreateBitmapSource();
                Picture2.Dispose();
            }
            fFrameTime = m_fTime;
            return imgSrc_buffer2;
        }

        public bool IsOpened() { if ( m_VideoSource == null ) return false; return m_VideoSource.IsOpened; }
        public void Open() { if ( m_VideoSource != null ) m_VideoSource.Open(); }

        public int Height { get { return m_VideoSource == null ? 0 : m_VideoSource.Height; } }
        public int Width { get { return m_VideoSource == null ? 0 : m_VideoSource.Width; } }

        /// <summary>
        /// The caller owns the returned picture and must dispose it; its time becomes the new base
        /// for SkipXFrames.
        /// </summary>
        public VideoPicture getNextPicture( bool preview )
        {
            if ( m_VideoSource == null ) return null;
            VideoPicture Picture = m_VideoSource.getNextPicture(preview);
            if (Picture == null) return null;
            m_fTime = Picture.FrameTime;
            return Picture;
        }

        #region IDisposable Members

        public virtual void Dispose()
        {
            DisposeInstance();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Synchronized locks on the instance, so Dispose from user code and from the finalizer
        /// cannot release the source at the same time; m_bDisposed turns later calls into no-ops.
        /// </summary>
        [MethodImpl( MethodImplOptions.Synchronized )]
        protected void DisposeInstance()
        {
            if ( m_bDisposed == false )
            {
                if ( m_VideoSource != null )
                {
                    if ( m_VideoSource.IsOpened == true ) m_VideoSource.Close();
                    m_VideoSource.Dispose();
                }
                m_VideoSource = null;
            }
            m_bDisposed = true;
        }

        #endregion
    }
}
