/*
 * Shows a clip for cutting in two stacked views: a still image decoded by a VideoImageExtractor,
 * and a live preview in a VideoPreviewHwndhost, with EnableViews making one visible and the other
 * hidden. Init stores the URIs, rebuilds the host and extractor, and shows the first frame. Loaded
 * re-runs Init with the stored URIs and Unloaded runs Deinit, so the control rebuilds itself when
 * it is added again. Stepping and seeking methods switch to the still view, the Play methods
 * switch to the live view, and playback goes through Preview, which is null when no host is
 * present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using MovieStudio.Classes;
using Common.Logging.Interfaces;
using System.Windows.Media.Imaging;
using MovieStudio.Controls;
using Peru;
using MovieStudio.Interop.VideoPreview;


namespace MovieStudio
{
    public partial class VideoPreviewCutting : UserControl
    {
        /// <summary>
        /// Null before a clip is set, after Deinit, and after Init has failed.
        /// </summary>
        VideoImageExtractor m_ImageExtractor = null;

        /// <summary>
        /// These URIs survive Deinit, so the Loaded handler can restore the same clip.
        /// </summary>
        private Peru.Uri m_VideoUri;
        private Peru.Uri m_SkinPathUri;
        private Peru.Uri m_EffectPrimaryUri;
        private Peru.Uri m_EffectSecondaryUri;

        private static ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();
        public VideoPreviewCutting()
        {
            InitializeComponent();
            m_ImageExtractor = null;
            this.Loaded += VideoPreviewCutting_Loaded;
            this.Unloaded += VideoPreviewCutting_Unloaded;
        }

        

        void VideoPreviewCutting_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Both the video and skin URIs are required; the effect URIs may be null.
            if( m_VideoUri != null && m_SkinPathUri != null )
            {
                this.Init(m_VideoUri, m_SkinPathUri, m_EffectPrimaryUri, m_EffectSecondaryUri);
            }
        }

        void VideoPreviewCutting_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Deinit();
        }


        public void Init(
            Peru.Uri VideoUri, Peru.Uri SkinPathUri, Peru.Uri EffectPrimaryUri, Peru.Uri EffectSecondaryUri)
        {
            // Deinit clears VideoContainer.Content, so the host check below finds no host and a
            // new one is built on every call.
            Deinit();

            try
            {
                m_VideoUri = VideoUri;
                m_SkinPathUri = SkinPathUri;
                m_EffectPrimaryUri = EffectPrimaryUri;
                m_EffectSecondaryUri = EffectSecondaryUri;
                
                // Null inputs leave the control empty but are still stored, so a later Loaded also
                // does nothing.
                if (m_VideoUri == null || m_SkinPathUri == null)
                {
                    return;
                }

                if (VideoContainer.Content == null ||
                    !(VideoContainer.Content is VideoPreviewHwndhost))
                {
                    VideoContainer.Content = new VideoPreviewHwndhost(
                        MainWindow.Instance.LoadDefaultPreviewAudioVolume(),
                        true, m_SkinPathUri, m_EffectPrimaryUri, m_EffectSecondaryUri);
                }
                // Starts in the still view; SkipToTime(0) then stops the new host and shows the
                // first frame.
                VideoContainer.Visibility = System.Windows.Visibility.Hidden;
                ImageContainerGrid.Visibility = System.Windows.Visibility.Visible;
                m_ImageExtractor = new VideoImageExtractor(m_VideoUri);
                SkipToTime(0);

                var factor = m_ImageExtractor.PixelAspectWidthFactor;
                // Only deviations above 0.1 stretch the image horizontally. A factor of 1.333
                // scales the width by 1.333, while 1.05 keeps the identity transform.
                if (Math.Abs(factor - 1.0) > 0.1)
                {
                    
                    this.ImageContainer.RenderTransform = new System.Windows.Media.ScaleTransform(factor, 1.0f);
                }
                else
                {
                    this.ImageContainer.RenderTransform = System.Windows.Media.Transform.Identity;
                }


            }
            catch (Exception exc)
            {
                // Any failure is logged and the extractor dropped, while a host created before the
                // failure stays in the container.
                log.Exception(exc);
                m_ImageExtractor = null;
            }
        }

        /// <summary>
        /// Detaches the host from its container before disposing it, then closes and disposes the
        /// extractor. Calling this again does nothing further, because both references are null
        /// afterwards.
        /// </summary>
        public void Deinit() 
        {
            // only remove the (immanent) wpf part in the XAML, stopping the video should be the job of the MainWindow!
            if( this.VideoContainer != null )
            {
                var pHost = VideoContainer.Content as VideoPreviewHwndhost;
                VideoContainer.Content = null;
                if( pHost != null )
                {
                    pHost.DisposeInstance();
                }
            }

            if (m_ImageExtractor != null)
            {
                m_ImageExtractor.Close();
                m_ImageExtractor.Dispose();
            }
            m_ImageExtractor = null;
        }


        /// <summary>
        /// Null whenever the container holds no host, which every playback member checks, except
        /// SkipToTimeLive.
        /// </summary>
        private Interop.VideoPreview.VideoPreview Preview
        {
            get 
            {
                VideoPreviewHwndhost host = VideoContainer.Content as VideoPreviewHwndhost;
                if (host == null)
                {
                    return null;
                }
                return host.Preview;
            }
        }

        /// <summary>
        /// Reads 0 and ignores writes while there is no host.
        /// </summary>
        public double Volume
        {
            get
            {
                if (Preview != null)
                {
                    return Preview.Volume;
                }
                return 0;
            }
            set
            {
                if (Preview != null)
                {
                    Preview.Volume = value;
                }
            }
        }

        private void EnableViews(bool bShowVideo)
        {
            VideoContainer.Visibility = (bShowVideo) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            ImageContainerGrid.Visibility = (bShowVideo) ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Switches to the still view even when no frame can be decoded. Returns the time reached,
        /// the last frame's time when no further frame is decoded, or 0 when there is no extractor.
        /// </summary>
        public double SkipXFrames(int nFrameCount)
        {
            EnableViews(false);

            if (m_ImageExtractor == null)
            {
                return 0;
            }
            // The extractor is opened on first use.
            if (m_ImageExtractor.IsOpened() == false)
            {
                m_ImageExtractor.Open();
            }

            GC.Collect(); 
            GC.WaitForPendingFinalizers();

            double rSetTime = 0;
            // A null bitmap leaves the previous image shown, and the reached time is still
            // returned.
            BitmapSource bmpSource = m_ImageExtractor.SkipXFrames(nFrameCount, true, out rSetTime);

            if (bmpSource != null)
            {
                this.ImageContainer.Source = bmpSource;
            }
            return rSetTime;
        }

        public double GetPlayTime()
        {
            if (Preview != null)
            {
                return Preview.QueryDoubleAttribute(Interop.VideoPreview.VideoPreview.Attribute.pa_PlayTime);
            }
            return 0;
        }

        /// <summary>
        /// Seeks the live preview without changing views, and requires a host to be present.
        /// </summary>
        public void SkipToTimeLive(double fTime)
        {
            this.Preview.SkipToTime(fTime);
        }
        /// <summary>
        /// Stops live playback and shows the still frame at fTime. Times at or past Duration blank
        /// the image; with Duration 10, a request for 10 clears it. The decoded picture is disposed
        /// once its bitmap has been created.
        /// </summary>
        public void SkipToTime(double fTime)
        {
            Stop();

            EnableViews(false);

            if (m_ImageExtractor == null)
            {
                return;
            }
            if (m_ImageExtractor.IsOpened() == false)
            {
                m_ImageExtractor.Open();
            }
            if (fTime < m_ImageExtractor.Duration)
            {
                m_ImageExtractor.SkipToTime(fTime);
                using (Interop.Video.VideoPicture picture = m_ImageExtractor.getNextPicture(false))
                {
                    if (picture != null)
                    {
                        this.ImageContainer.Source = picture.CreateBitmapSource();
                    }
                }
            }
            else
            {
                this.ImageContainer.Source = null;
            }
        }

        #region MediaControl methods and properties

        public void Stop()
        {
            if (Preview != null)
            {
                Preview.Stop();
            }
        }

        public void Pause()
        {
            if (Preview != null)
            {
                Preview.Pause();
            }
        }

        /// <summary>
        /// All three state queries read false when there is no host.
        /// </summary>
        public bool IsStopped
        {
            get
            {
                if (Preview == null)
                {
                    return false;
                }
                return Preview.QueryBoolAttribute(Interop.VideoPreview.VideoPreview.Attribute.pa_isStopped);
            }
        }

        public bool IsPaused
        {
            get
            {
                if (Preview == null)
                {
                    return false;
                }
                return Preview.QueryBoolAttribute(Interop.VideoPreview.VideoPreview.Attribute.pa_isPaused);
            }
        }

        public bool IsPlaying
        {
            get
            {
                if (Preview == null)
                {
                    return false;
                }
                return Preview.QueryBoolAttribute(Interop.VideoPreview.VideoPreview.Attribute.pa_isPlaying);
            }
        }

        public void Play()
        {
            EnableViews(true);
            if (Preview != null)
            {
                Preview.Play();
            }
        }

        /// <summary>
        /// The list is copied to an array and played, and the seek runs only for a timestamp above
        /// 0, so 0 starts at the beginning.
        /// </summary>
        public void PlayVideoItemDatas(
            List<Interop.ItemData.VideoItemData> items, double fTimeStamp)
        {
            EnableViews(true);
            if (Preview != null)
            {
                Preview.PlayItemDatas(items.ToArray(), 0, true);
                if (fTimeStamp > 0)
                {
                    Preview.SkipToTime(fTimeStamp);
                }
            }
        }
        #endregion
    }
}
