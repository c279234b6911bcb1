/*
 * A WPF user control that shows a video in one of two ways: as still frames pulled by a
 * VideoImageExtractor into ImageContainer, or as live playback through a VideoPreviewHwndhost
 * placed in VideoContainer. Init first runs Deinit to release the previous host and extractor,
 * then stores the URIs, builds a new host and extractor, shows the frame at time zero, and sets
 * horizontal pixel-aspect scaling. Loaded reruns Init with the stored URIs, and Unloaded calls
 * Deinit, so resources exist only while the control is loaded. The stepping methods switch to the
 * still view and Play methods switch to the live view. Transport and state members pass through to
 * the host's Preview and fall back to defaults when no host exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using MovieStudio.Controls;
using MovieStudio.Classes;
using Common.Logging.Interfaces;
using Common.Logging.Classes;

namespace MovieStudio
{
    /// <summary>
    /// Interaktionslogik für VideoPreviewCutting.xaml
    /// </summary>
    public partial class VideoPreviewCutting : UserControl
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        #region Constructors
        /////////////////////////////////////////////////////////////////////////////////////////////////
        // ____________               _                            _                       _     _
        //|  ____| |              | |                          | |                     | |   (_)
        //| |__  | |_    ___    __| |  _ __     ___     ___    __| |    ___   _ __   ___ | |_   _    ___    ___
        //|  __| | __|  / __|  / _` | | '__|   / _ \   / __|  / _` |   / _ \ | '__| / __|| __| | |  / _ \  / __|
        //| |____| |_  | (__  | (_| | | |     | (_) | | (__  | (_| |  | (_) || |    \__ \| |_  | | | (_) | \__ \
        //|______|\__|  \___|  \__,_| |_|      \___/   \___|  \__,_|   \___/ |_|    |___/ \__| |_|  \___/  |___/
        //
        /////////////////////////////////////////////////////////////////////////////////////////////////
        #region Member variables
        private VideoImageExtractor m_ImageExtractor = null;
        /// <summary>
        /// Deinit never clears the three URIs, so a later Loaded event can rebuild the control from
        /// them.
        /// </summary>
        private Peru.Uri m_VideoUri = null;
        private Peru.Uri m_SkinPathUri = null;
        /// <summary>
        /// Init does not null-check this one; it is passed to the host as it is.
        /// </summary>
        private Peru.Uri m_EffectBaseUri = null;
        #endregion
        
        #region VideoPreviewCutting()
        public VideoPreviewCutting()
        {
            InitializeComponent();

            m_ImageExtractor = null;

            // Loaded and Unloaded together tie the control's resources to its presence in the
            // visual tree.
            Loaded += new RoutedEventHandler(VideoPreviewCutting_Loaded);
            Unloaded += new RoutedEventHandler(VideoPreviewCutting_Unloaded);
        }
        #endregion

        #region VideoPreviewCutting_Loaded
        private void VideoPreviewCutting_Loaded(object sender, RoutedEventArgs e)
        {
            // Only the video and skin URIs are required. Until Init has stored both, loading the
            // control creates nothing.
            if (m_VideoUri != null && m_SkinPathUri != null)
                Init(m_VideoUri, m_SkinPathUri, m_EffectBaseUri);
        }
        #endregion

        #region VideoPreviewCutting_Unloaded
        private void VideoPreviewCutting_Unloaded(object sender, RoutedEventArgs e)
        {
            Deinit();
        }
        #endregion

        #region Init
        /// <summary>
        /// Can be called repeatedly, because each call starts with Deinit. Passing a null video or
        /// skin URI leaves the control empty, and it also stores the nulls, so later Loaded events
        /// will not rebuild it.
        /// </summary>
        public void Init(Peru.Uri VideoUri, Peru.Uri SkinPathUri, Peru.Uri EffectBaseUri)
        {
            Deinit();

            try
            {

                m_VideoUri = VideoUri;
                m_SkinPathUri = SkinPathUri;
                m_EffectBaseUri = EffectBaseUri;

                if (m_VideoUri == null || m_SkinPathUri == null)
                    return;

                // Deinit has just set VideoContainer.Content to null, so this creates a fresh host
                // with the current skin and effect URIs on each Init.
                if (VideoContainer.Content == null || !(VideoContainer.Content is VideoPreviewHwndhost))
                    VideoContainer.Content = new VideoPreviewHwndhost(m_SkinPathUri, m_EffectBaseUri);

                // --- Enable preview views ---
                VideoContainer.Visibility = System.Windows.Visibility.Hidden;
                // Starts in the still-image view, which is the same state EnableViews(false)
                // produces.
                ImageContainerGrid.Visibility = System.Windows.Visibility.Visible;

                // --- Load video ---
                m_ImageExtractor = new VideoImageExtractor(m_VideoUri);

                // Shows the first frame. It also calls Stop on the new host's preview, and it
                // clears the image if the video's duration is zero.
                SkipToTime(0.0);

                double pixelAspectWidthFactor = m_ImageExtractor.PixelAspectWidthFactor;
                // Factors within 0.1 of 1.0 count as square pixels. For example, 1.333 gives
                // |0.333| > 0.1, so the image is stretched 1.333 times horizontally; 1.05 gives
                // the identity transform.
                if (Math.Abs(pixelAspectWidthFactor - 1.0) > 0.1)
                {
                    ImageContainer.RenderTransform = new ScaleTransform(pixelAspectWidthFactor, 1.0);
                }
                else
                    ImageContainer.RenderTransform = System.Windows.Media.Transform.Identity;
            }
            catch (Exception ex)
            {
                
                // The error is logged and not rethrown. The host created above stays in
                // VideoContainer. Clearing the extractor field makes the stepping methods take
                // their early-out.
                log.Exception(ex);
            
                // clean up
                m_ImageExtractor = null;
            }
        }
        #endregion

        #region Deinit
        /// <summary>
        /// Each step checks for null first, so this can run any number of times, including before
        /// any Init.
        /// </summary>
        public void Deinit()
        {
            if (VideoContainer != null)
            {
                VideoPreviewHwndhost previewHwndHost = VideoContainer.Content as VideoPreviewHwndhost;
                // The content is detached before DisposeInstance, so the visual tree no longer
                // holds the host while it is disposed.
                VideoContainer.Content = null;
                if (previewHwndHost != null)
                    previewHwndHost.DisposeInstance();
            }

            if (m_ImageExtractor != null)
            {
                // The extractor is closed, then disposed, and then dropped below, so IsOpened/Open
                // are never reached on a disposed instance through this field.
                m_ImageExtractor.Close();
                m_ImageExtractor.Dispose();
            }
            m_ImageExtractor = null;
        }
        #endregion
        #endregion


        #region Properties
        /////////////////////////////////////////////////////////////////////////////////////////////////
        // ____                                       _                         _
        //|  _ \                                     | |                       | |
        //| |_) |  _ __    ___    _ __     ___   _ __| |_   _   _            __| |  ___   ___
        //|  ___/ | '__|  / _ \  | '_ \   / _ \ | '__| __| | | | |          / _` | / _ \ / __|
        //| |     | |    | (_) | | |_) | |  __/ | |  | |_  | |_| |         | (_| ||  __/| (__
        //|_|     |_|     \___/  | .__/   \___| |_|   \__|  \__, |          \__,_| \___| \___|
        //                       | |                        __/ |
        //                       |_|                       |___/
        /////////////////////////////////////////////////////////////////////////////////////////////////
        #region Properties

        #region Preview()
        private MovieStudio.Interop.VideoPreview.VideoPreview Preview
        {
            // Resolved from VideoContainer's current content on every access. It is null before
            // Init, after Deinit, or whenever the content is not a VideoPreviewHwndhost.
            get
            {
                VideoPreviewHwndhost previewHwndHost = VideoContainer.Content as VideoPreviewHwndhost;
                if (previewHwndHost == null)
                    return null;
                return previewHwndHost.Preview;
            }
        }
        #endregion

        #region Volume
        /// <summary>
        /// Reads 0.0 and ignores writes while there is no host, so a volume set before Init is not
        /// kept.
        /// </summary>
        public double Volume
        {
            get
            {
                if (Preview != null)
                    return Preview.Volume;
                return 0.0;
            }
            set
            {
                if (Preview != null)
                    Preview.Volume = value;
            }
        }
        #endregion
        #endregion
        #endregion


        #region Methods
        /////////////////////////////////////////////////////////////////////////////////////////////////
        // __  __          _    _                 _
        //|  \/  |        | |  | |               | |
        //| \  / |   ___  | |_ | |__    ___    __| |  ___
        //| |\/| |  / _ \ | __|| '_ \  / _ \  / _` | / __|
        //| |  | | |  __/ | |_ | | | || (_) || (_| | \__ \
        //|_|  |_|  \___|  \__||_| |_| \___/  \__,_| |___/
        //
        /////////////////////////////////////////////////////////////////////////////////////////////////
        #region Methods

        #region EnableViews
        private void EnableViews(bool bShowVideo)
        {
            // The two containers are always set opposite, so exactly one is visible. Hidden,
            // unlike Collapsed, keeps the layout space.
            VideoContainer.Visibility = bShowVideo ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            ImageContainerGrid.Visibility = bShowVideo ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
        }
        #endregion

        #region SkipXFrames
        /// <summary>
        /// Returns the elapsed time reported by the extractor in seconds (the last frame's when no
        /// frame came back), or 0.0 when there is no extractor. The still view is shown in every case.
        /// </summary>
        public double SkipXFrames(int nFrameCount)    // skip specified number of frames and returns passed time in seconds
        {
            // show images
            EnableViews(false);

            // early out
            if (m_ImageExtractor == null)
                return 0.0;

            // reopen file if needed
            if (!m_ImageExtractor.IsOpened())
                m_ImageExtractor.Open();

            // do garbage collection since prev frame is not longer used
            GC.Collect();
            // Waiting for pending finalizers lets objects collected just above finish finalizing
            // before the extractor decodes another frame. Unlike SkipToTime, this method does not
            // call Stop first.
            GC.WaitForPendingFinalizers();


            double fTimeDeltaInS = 0.0;
            // The elapsed seconds come back through the out parameter. A null bitmap leaves the
            // previous image on screen.
            BitmapSource bitmapSource = m_ImageExtractor.SkipXFrames(nFrameCount, true, out fTimeDeltaInS);
            if (bitmapSource != null)
            {
                ImageContainer.Source = bitmapSource;
            }

            return fTimeDeltaInS;
        }
        #endregion

        #region GetPlayTime
        /// <summary>
        /// Reports the live preview's playback position, not the position the still-frame extractor
        /// has been stepped to. It returns 0.0 without a host.
        /// </summary>
        public double GetPlayTime()
        {

            if (Preview != null)
                return Preview.QueryDoubleAttribute((MovieStudio.Interop.VideoPreview.VideoPreview.Attribute) MovieStudio.Interop.VideoPreview.VideoPreview.Attribute.ATTR_PLAY_TIME);
            
            return 0.0;
        }
        #endregion

        #region SkipToTime
        /// <summary>
        /// Steps run in this order: stop live playback, show the still view, reopen the extractor
        /// if it was closed, then check bounds. With Duration 10.0, a time of 9.5 seeks and shows a
        /// frame, while 12.0 clears the image. Negative times pass the check and go to the
        /// extractor.
        /// </summary>
        public void SkipToTime(double fTime)
        {
            // stop
            Stop();

            // show images
            EnableViews(false);

            // early out
            if (m_ImageExtractor == null)
                return;

            // reopen file if needed
            if (!m_ImageExtractor.IsOpened())
                m_ImageExtractor.Open();

            // skip to time
            if (fTime < m_ImageExtractor.Duration)
            {
                m_ImageExtractor.SkipToTime(fTime);

                // peak next picture
                using (MovieStudio.Interop.Video.VideoPicture vp = m_ImageExtractor.getNextPicture(false))
                {
                    // The picture is disposed when the using block ends, which happens after
                    // CreateBitmapSource has been called on it. Only the resulting bitmap is kept
                    // for display.
                    if (vp != null)
                    {
                        // convert to bitmapsource
                        BitmapSource bmp = vp.CreateBitmapSource();

                        // display
                        ImageContainer.Source = bmp;
                    }
                }
            }
            else
            {
                // Times at or past the end leave an empty image rather than the last frame.
                ImageContainer.Source = null;
            }
        }
        #endregion

        #region Stop
        /// <summary>
        /// Does nothing without a host and does not change which view is visible.
        /// </summary>
        public void Stop()
        {
            if (Preview != null)
                Preview.Stop();
        }
        #endregion

        #region Pause
        /// <summary>
        /// Like Stop, this only forwards to the live preview and leaves the views as they are.
        /// </summary>
        public void Pause()
        {
            if (Preview != null)
                Preview.Pause();
        }
        #endregion

        #region IsStopped
        /// <summary>
        /// All three state flags return false while there is no host, so none of them being true
        /// does not mean playback is in some other state.
        /// </summary>
        public bool IsStopped
        {
            get
            {
                if (Preview == null)
                    return false;

                return Preview.QueryBoolAttribute((MovieStudio.Interop.VideoPreview.VideoPreview.Attribute)MovieStudio.Interop.VideoPreview.VideoPreview.Attribute.ATTR_IS_STOPPED);
            }
        }
        #endregion

        #region IsPaused
        public bool IsPaused
        {
            get
            {
                if (Preview == null)
                    return false;

                return Preview.QueryBoolAttribute((MovieStudio.Interop.VideoPreview.VideoPreview.Attribute)MovieStudio.Interop.VideoPreview.VideoPreview.Attribute.ATTR_IS_PAUSED);
            }
        }
        #endregion

        #region IsPlaying
        public bool IsPlaying
        {
            get
            {
                if (Preview == null)
                    return false;

                return Preview.QueryBoolAttribute((MovieStudio.Interop.VideoPreview.VideoPreview.Attribute)MovieStudio.Interop.VideoPreview.VideoPreview.Attribute.ATTR_IS_PLAYING);
            }
        }
        #endregion

        #region Play
        /// <summary>
        /// The live view is switched on even when no host exists, so the video area can show an
        /// empty container.
        /// </summary>
        public void Play()
        {
           EnableViews(true);

            if (Preview != null)
                Preview.Play();
        }
        #endregion

        #region PlayVideoList
        /// <summary>
        /// The list is only used when a host exists. Playback always starts at 0.0 and then seeks
        /// when the timestamp is positive; for example, 3.5 plays from the start and then skips to
        /// 3.5 s. Zero or negative values play from the beginning.
        /// </summary>
        public void PlayVideoItemDatas(List<MovieStudio.Interop.ItemData.VideoItemData> items, double fTimeStamp)
        {
            EnableViews(true);

            if (Preview != null)
            {
                Preview.PlayItemDatas(items.ToArray(), 0.0);

                if (fTimeStamp > 0.0)
                    Preview.SkipToTime(fTimeStamp);
            }
        }
        #endregion

        #endregion
        #endregion
    }
}
