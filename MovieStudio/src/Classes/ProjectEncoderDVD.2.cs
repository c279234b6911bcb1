/*
 * Builds a DVD-Video folder from the project's items in a new temporary folder on a background
 * thread. It then either copies the folder into VIDEO_TS under the chosen target path or burns it
 * to the selected drive, erasing the disc first when the writability check says so. The
 * constructor sets everything up from BurningData and OutputPageData, including the media size
 * picked from disc capacity and the unique temp folder. work() runs EncodeDVD, moves Phase to
 * Burning, and raises FinishedEncodingCallback with the overall result on the worker thread.
 * Encoding progress is reported on 0 to 0.7 and burn progress on 0.7 to 1.0, the latter about once
 * a second at most.
 */
using MovieStudio.Interop.Video;
using MovieStudio.Output.Classes;
using System;
using System.Collections.Generic;
namespace MovieStudio.Classes
{
    class ProjectEncoderDVD : IProjectEncoder, IDisposable
    {
        public event ProjectEncoder.FinishedEncodingCallbackEvent FinishedEncodingCallback;
        public event ProjectEncoder.EncodingProgress VideoEncoderCallback;

        private System.Threading.Thread m_encoderThread  = null;
        /// <summary>
        /// Set by AbortEncoder from the calling thread and read by work() and both encoder
        /// callbacks, hence volatile.
        /// </summary>
        private volatile bool m_bAbortEncoding;

        private bool m_bIsPal;
        private bool m_bIs169;
        private bool m_bShouldBurn;
        private string m_sTitle;
        private List<MovieStudio.Interop.ItemData.ItemData> m_aItemData;
        private Adav2.Interop.Drive m_selectedDrive = null;
        private VideoEncoder.DVDMediaSize m_mediaSize;
        private Peru.Uri m_TempTargetFolderURI;
        private ProjectEncoder.EncoderPhase m_Phase;
        private double m_fWriteSpeed;
        /// <summary>
        /// Start of the one-second throttle window for burn progress. It is reset when the burning
        /// phase starts.
        /// </summary>
        private long m_nLastUpdateMillis = 0;
        private string m_sTargetFolderNative;
        private bool m_bCopyToFolder;

        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        public ProjectEncoderDVD(OutputPageData data, MovieStudio.Adav.classes.BurningData burningData)
        {
            m_bCopyToFolder = burningData.IsSaveToTargetChecked;
            m_sTargetFolderNative = burningData.SaveToTargetNativePath;

            m_aItemData = data.ItemDatas;
            if (burningData.SelectedDrive != null)
            {
                m_selectedDrive = burningData.SelectedDrive.BaseDrive;
                if (m_selectedDrive.Disc != null)
                {
                    long byteCap = m_selectedDrive.Disc.CapacityBytes;
                    // Capacity sorts discs into three size classes. A disc reporting 4,700,000,000
                    // bytes is above 2,147,483,648 but not above 5,368,709,120, so it gets SL_5GB.
                    // Only discs over 5 GiB get DL.
                    if (byteCap > 0x140000000L) // 5 GiB
                    {
                        m_mediaSize = VideoEncoder.DVDMediaSize.DL;
                    }
                    else if (byteCap > 0x80000000L) // 2 GiB
                    {
                        m_mediaSize = VideoEncoder.DVDMediaSize.SL_5GB;
                    }
                    else
                    {
                        m_mediaSize = VideoEncoder.DVDMediaSize.SL;
                    }
                }
            }
            m_fWriteSpeed = burningData.SelectedWriteSpeed;
            m_sTitle = burningData.DiscTitle;
            m_bShouldBurn = true;
            // PAL is chosen only for numerator 1 with denominator 25.
            m_bIsPal = data.FrameRateNum == 1 && data.FrameRateDen == 25;
            m_bIs169 = data.Is169;

            Peru.Uri tempBaseURI = MovieStudio.Interop.Moviestudio.Instance.TempBaseURI;
            // The folder exists from construction on, one per instance, and receives the encoder
            // output before any copy or burn.
            m_TempTargetFolderURI = Peru.System.CreateFolderWithUniqueName(tempBaseURI, "ash_", "_dvd");
            m_Phase = ProjectEncoder.EncoderPhase.Encoding;
        }

        public void Dispose()
        {
        }

        public void AbortEncoder()
        {
            if (m_encoderThread == null) return;

            m_bAbortEncoding = true;
            // This blocks until work() has returned, including any copy or burn. It then frees the
            // slot so StartEncoder can run again.
            m_encoderThread.Join();
            m_encoderThread = null;
        }

        public void StartEncoder()
        {
            if (m_encoderThread != null) return; // don't restart

            // Resetting the flag allows a restart after an abort.
            m_bAbortEncoding = false;
            m_encoderThread = new System.Threading.Thread(this.work); ;
            m_encoderThread.Priority = System.Threading.ThreadPriority.Normal;
            m_encoderThread.Start(); //start work() method in background thread
        }

        private void work()
        {
            if (m_bAbortEncoding) return;

            m_Phase = ProjectEncoder.EncoderPhase.Encoding;

            VideoEncoder videoEncoder = new VideoEncoder();
            videoEncoder.VideoEncoderCallback += encoder_VideoEncoderCallback;
            videoEncoder.VideoEncoderBurnCallback += encoder_VideoEncoderBurnCallback;

            List<VideoEncoderInput> input = new List<VideoEncoderInput>();

            VideoEncoderInput videoEncoderInput = new VideoEncoderInput();
            foreach (MovieStudio.Interop.ItemData.ItemData itemData in this.m_aItemData)
            {
                videoEncoderInput.addItemData(itemData);
            }

            input.Add(videoEncoderInput);

            log.Info("ProjectEncoderDVD: Start encoding");
            // Output lands in the temp folder. If this returns false, the copy and burn stage is
            // skipped entirely.
            bool bSuccess = videoEncoder.EncodeDVD(input, MovieStudio.Interop.Moviestudio.Instance.ProfileBaseURI, m_TempTargetFolderURI, null, null, m_bIsPal, m_bIs169, m_mediaSize);

            log.Info("ProjectEncoderDVD: End encoding: " + bSuccess.ToString());

            if (bSuccess == true)
            {
                // Exceptions from the copy, folder creation, erase or burn are logged and reported
                // as failure. The encode call above is outside this try.
                try
                {
                    m_Phase = ProjectEncoder.EncoderPhase.Burning;
                    m_nLastUpdateMillis = Peru.TimeManager.TimeMillis;

                    if (m_bCopyToFolder)
                    {
                        log.Info("ProjectEncoderDVD: copy to target folder @ " + m_sTargetFolderNative);
                        // The temp folder is copied into target\VIDEO_TS\ and an empty AUDIO_TS
                        // folder is created beside it. The copy result is the final result, and
                        // the folder creation's outcome is not checked.
                        bSuccess = videoEncoder.CopyFolder(m_TempTargetFolderURI, Peru.Pathes.NativePathToUri(m_sTargetFolderNative + "\\VIDEO_TS\\"));
                        Peru.System.CreateFolder(Peru.Pathes.NativePathToUri(m_sTargetFolderNative + "\\AUDIO_TS\\"), false);
                    }
                    else
                    {
                        bool bIsWritable = false;
                        // When the out value comes back true, the disc is erased first. The erase
                        // result is ignored, and the burn result alone decides success.
                        MovieStudio.Adav.AdavHandler.checkIsWritableDisc(m_selectedDrive, true, out bIsWritable);

                        if (bIsWritable)
                        {
                            log.Info("ProjectEncoderDVD: start erasing disc @ " + m_selectedDrive.ToString());
                            videoEncoder.EraseDisc(Adav2.Interop.ADAV.ADAVObject, m_selectedDrive.ADAVDriveObject);
                        }

                        log.Info("ProjectEncoderDVD: start burning disc @ " + m_selectedDrive.ToString() + " / Speed: " + m_fWriteSpeed.ToString("N2"));
                        bSuccess = videoEncoder.BurnDVD(Adav2.Interop.ADAV.ADAVObject, m_selectedDrive.ADAVDriveObject, m_TempTargetFolderURI, m_sTitle, m_fWriteSpeed);
                    }
                } catch(Exception e)
                {
                    log.Exception(e);
                    bSuccess = false;
                }
            }

            if (FinishedEncodingCallback != null)
            {
                FinishedEncodingCallback(bSuccess);
            }
        }

        private bool encoder_VideoEncoderBurnCallback(VideoEncoder encoder, double fProgress)
        {
            if (m_bAbortEncoding) return false;
            // Updates within 1000 ms of the last one are skipped with true so the burn continues.
            // A forwarded fProgress of 1.0 maps to 0.7 + 0.3 = 1.0 and carries no picture.
            if (VideoEncoderCallback != null && Peru.TimeManager.TimeMillis - m_nLastUpdateMillis > 1000)
            {
                m_nLastUpdateMillis = Peru.TimeManager.TimeMillis;
                return VideoEncoderCallback(this, null, 0.7 + (fProgress * 0.3));
            }
            return true;
        }

        private bool encoder_VideoEncoderCallback(VideoEncoder encoder, VideoEncoderProgress progress)
        {
            if (m_bAbortEncoding) return false;
            if (VideoEncoderCallback != null)
            {
                VideoPicture picture = progress.Picture;
                System.Windows.Media.Imaging.BitmapSource bms = picture.CreateBitmapSource();
                // The native picture is released as soon as its BitmapSource exists. The
                // subscriber's answer is returned to the encoder unchanged.
                picture.Dispose();
                double progressV = 0.0;

                // m_bShouldBurn is set true in the constructor, so encoding progress of 0.5
                // reports as 0.35, keeping 0.7 to 1.0 for the burn stage.
                if (this.m_bShouldBurn)
                    progressV = progress.Progress * 0.7;
                else
                    progressV = progress.Progress * 0.9;

                return VideoEncoderCallback(this, bms, progressV);
            }
            return true;
        }

        public ProjectEncoder.EncoderPhase Phase
        {
            get { return m_Phase; }
        }


    }
}
