/*
 * Resolver job that fills a video item's data context with preview thumbnails at snapped times. It
 * first walks from the start offset in steps of the view interval, taking images from the
 * short-term preview cache where it can and collecting the missing times. It then opens the video
 * once, seeks to each missing time, decodes a frame, caches it and stores it in the data context.
 * Aborted is checked between steps so a cancelled job stops early; exceptions are logged.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using MovieStudio.Classes;
using MovieStudio.Interop.Video;
using MovieStudio.TimelineControls;
using Common.Logging.Interfaces;
using Common.Logging.Classes;

namespace MovieStudio.TimelineControls.Classes
{
    class VideoItemDataWorker : ItemPreviewResolverWorker
    {
        private VideoItemDataDataContext m_data;
        /// <summary>
        /// Grid that image times are snapped to, in the same units as VideoSourceDuration.
        /// </summary>
        private int m_nSmallestImageIntervall;
        /// <summary>
        /// Step between consecutive requested images.
        /// </summary>
        private double m_fViewImageIntervall;
        private double m_fStartOffset;

        public VideoItemDataWorker(VideoItemDataDataContext data, double videoStartOffset, int smallestImageIntervall, double viewIntervall)
        {
            m_data = data;
            m_fStartOffset = videoStartOffset;
            m_nSmallestImageIntervall = smallestImageIntervall;
            m_fViewImageIntervall = viewIntervall;
            Aborted = false;
        }

        #region IItemDataWorker Members

        public void doWork()
        {
            if (Aborted)
                return;

			log.Debug("Fetching video preview images for " + m_data.VideoItemData.URI.ToString());

			// determine which images have to be retrieved
			try
			{
				List<int> requestedView = new List<int>();

				// videos with a length lower than the smallest image interval rate have to be taken into
				// view separately, because the requestion algorithm doesn't work for small videos
				if (m_data.VideoItemData.VideoSourceDuration > m_nSmallestImageIntervall)
				{
					// Snapping start times to the smallest-interval grid keeps cache lookups and
					// stored timestamps on the same positions.
					int start = utils.getSnappedTime(m_fStartOffset, m_nSmallestImageIntervall);
					while (start < m_data.VideoItemData.VideoSourceDuration)
					{
						var image = VideoPreviewItemCache.Instance.GetShortTermCachedItemIntervall(m_data.VideoItemData.URI, start, start + m_fViewImageIntervall, m_nSmallestImageIntervall);
						if (image == null)
							requestedView.Add(start);
						else
							m_data.PutTimestampedImage(start, image);
						// The next position is the previous one plus the view interval, snapped
						// again; the loop ends at the source duration.
						start = utils.getSnappedTime(start + m_fViewImageIntervall, m_nSmallestImageIntervall);
						if (Aborted)
							break;
					}
				}
				else
				{
					// Sources no longer than the smallest interval get one image from the middle;
					// for example, duration 3 gives time 1, because 1.5 is truncated to an int.
					int time = (int)(m_data.VideoItemData.VideoSourceDuration / 2.0);
					System.Windows.Media.Imaging.BitmapSource image = VideoPreviewItemCache.Instance.GetShortTermCachedItemIntervall(m_data.VideoItemData.URI, time, time, m_nSmallestImageIntervall);
					if (image == null)
						requestedView.Add(time);
					else
						m_data.PutTimestampedImage(time, image);
				}

				if (!Aborted && requestedView.Count > 0)
				{
					// start retrieving out of view images

					using (VideoSource s = new VideoSource(m_data.VideoItemData.URI, false))
					{
						if (!s.IsOpened)
							s.Open();

						double fSourceDuration = s.Duration;

						foreach (int time in requestedView)
						{
							// Times at or beyond the duration reported by the opened source are
							// skipped.
							if (time >= fSourceDuration)
								continue;

							s.SkipToTime(time);
							if (Aborted)
								break;

							// The decoded picture is disposed after use; only the bitmap created
							// from it is kept.
							using (VideoPicture picture = s.getNextPicture(true))
							{
								if (picture != null)
								{
									var bmp = picture.CreateBitmapSource();
									if (!Aborted)
									{
										// Caching the frame before storing it lets later workers
										// for the same URI find it in the short-term cache.
										VideoPreviewItemCache.Instance.CacheShortTermItem(m_data.VideoItemData.URI, bmp, time, m_nSmallestImageIntervall);
										m_data.PutTimestampedImage(time, bmp);
									}
								}
							}
						}

						s.Close();
					}
				}
			}
			catch (Exception ex)
			{
				log.Exception(ex);
			}
        }

        public bool Aborted
        {
            get;
            set;
        }
        #endregion

        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
    }
}
