/*
 * Fills a video item's data context with preview images, first from the short-term preview cache
 * and then by decoding frames for whatever the cache lacked. doWork builds a list of timestamps.
 * For sources longer than the smallest image interval it walks from the start offset in
 * view-interval steps; otherwise it uses one timestamp at the middle of the source. Cache hits go
 * to PutTimestampedImage at once, and misses are decoded in a single pass over one VideoSource,
 * then cached and published. The Aborted flag is polled between steps so the work can stop early,
 * and exceptions are logged instead of thrown.
 */
using Amf2_Mediainfo.Interop;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Classes;
using MovieStudio.Interop.Video;
using Peru;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace MovieStudio.TimelineControls.Classes
{
    internal class VideoItemDataWorker : ItemPreviewResolverWorker
    {
        private VideoItemDataDataContext m_data;
        /// <summary>
        /// Starting position of the walk; it is passed through utils.getSnappedTime with the
        /// smallest interval and truncated to int before use, so the first timestamp may differ
        /// from it.
        /// </summary>
        private double m_fStartOffset;
        private int m_nSmallestImageIntervall;
        /// <summary>
        /// Step between consecutive preview timestamps, and also the width of the range given to
        /// the cache lookup for each one.
        /// </summary>
        private double m_fViewImageIntervall;
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        public VideoItemDataWorker(VideoItemDataDataContext data, 
                                double videoStartOffset, 
                                int    smallestImageIntervall, 
                                double viewIntervall)
        {
            m_data = data;
            m_fStartOffset = videoStartOffset;
            m_nSmallestImageIntervall = smallestImageIntervall;
            m_fViewImageIntervall = viewIntervall;
            Aborted = false;
        }

        public void doWork()
        {
            if (Aborted)
                return;

            log.Debug("Fetching video preview images for " + m_data.VideoItemData.URI.ToString());
           
            try
            {
                List<int> missingTimestamps = new List<int>();

                // Sources no longer than the smallest interval get only one preview; e.g. duration
                // 30 with interval 40 takes the else branch and uses timestamp 15.
                if (m_data.VideoItemData.VideoSourceDuration > m_nSmallestImageIntervall)
                {
                    int timestamp = (int)utils.getSnappedTime(m_fStartOffset,m_nSmallestImageIntervall);
                    while (timestamp < m_data.VideoItemData.VideoSourceDuration)
                    {
                        // The lookup spans timestamp up to timestamp plus the view interval; a
                        // null result marks the slot for decoding in the second phase.
                        BitmapSource image = VideoPreviewItemCache.Instance.GetShortTermCachedItemIntervall(m_data.VideoItemData.URI, 
                                                                                                        timestamp, 
                                                                                                        timestamp + m_fViewImageIntervall, 
                                                                                                        m_nSmallestImageIntervall);
                        if (image == null)
                        {
                            missingTimestamps.Add(timestamp);
                        }
                        else 
                        { 
                            m_data.PutTimestampedImage(timestamp, image); 
                        }
                        
                        // Each next timestamp is the previous one plus the view interval, snapped
                        // again and truncated to int, and the loop ends once it reaches
                        // VideoSourceDuration.
                        timestamp = (int)utils.getSnappedTime(timestamp + m_fViewImageIntervall, m_nSmallestImageIntervall);
                       
                        if (Aborted)
                            break;
                    }
                }
                else
                {
                    // Midpoint of the source, truncated to int (30 / 2.0 gives 15); the range
                    // passed to the cache has zero width here.
                    int timestamp = (int)(m_data.VideoItemData.VideoSourceDuration / 2.0);
                    BitmapSource image = VideoPreviewItemCache.Instance.GetShortTermCachedItemIntervall(m_data.VideoItemData.URI, 
                                                                                                timestamp, 
                                                                                                timestamp, 
                                                                                                m_nSmallestImageIntervall);

                    if (image == null)
                    {
                        missingTimestamps.Add(timestamp);
                    }
                    else
                    {
                        m_data.PutTimestampedImage(timestamp, image);                       
                    }
                }

                // The decoder is opened only when at least one slot missed the cache and no abort
                // has been requested.
                if (!Aborted && (missingTimestamps.Count>0))
                {                    
                    using (VideoSource videoSource = new VideoSource( m_data.VideoItemData.URI, false))
                    {
                        if (!videoSource.IsOpened)
                            videoSource.Open();

                        // Missing timestamps are checked against the opened source's own duration
                        // rather than the VideoSourceDuration used to build the list, so slots the
                        // decoder cannot reach are dropped.
                        double dVideoSrcDuration = videoSource.Duration;

                        foreach (int timestamp in missingTimestamps)
                        {
                            if (timestamp >= dVideoSrcDuration)
                                continue;

                            // Seek first, then decode the next picture from that position; the
                            // abort check sits between the two so the decode is skipped after an
                            // abort.
                            videoSource.SkipToTime(timestamp);

                            if (Aborted)
                                break;

                            using (VideoPicture picture = videoSource.getNextPicture(true))
                            {                               
                                if (picture != null)
                                {
                                    BitmapSource bitmap = picture.CreateBitmapSource();

                                    // A frame decoded after an abort is neither cached nor
                                    // published.
                                    if (!Aborted)
                                    {
                                        // Stored with URI, timestamp and smallest interval so a
                                        // later worker's cache lookup can return it instead of
                                        // decoding again.
                                        VideoPreviewItemCache.Instance.CacheShortTermItem(m_data.VideoItemData.URI, 
                                                                                    bitmap, 
                                                                                    timestamp, 
                                                                                    m_nSmallestImageIntervall); 

                                        m_data.PutTimestampedImage(timestamp, bitmap);
                                    }
                                }
                            }                           
                        }
                        videoSource.Close();
                    }
                }
                   
            }
            catch (Exception e)
            {
                // A failure in the cache, decoder or data context ends the run; images already put
                // into the data context stay there.
                log.Exception(e);
            }

        }


        /// <summary>
        /// Setting this does not interrupt a call in progress; doWork only stops at its next check
        /// of the flag.
        /// </summary>
        public bool Aborted
        {
            get;
            set;
        }



    }
}
