/*
 * Encodes the project into a Blu-ray folder in a fresh temporary folder on one background thread.
 * It then either copies that folder to a chosen target path or burns the selected disc, erasing it
 * first when the check allows. The constructor reads drive, disc capacity, speed, title and target
 * choices from BurningData, reads frame rate and profile type from OutputPageData, and creates the
 * temp folder right away. work() runs EncodeBluray, switches Phase to Burning, and finishes with
 * FinishedEncodingCallback on the worker thread. Encoding progress fills 0 to 0.7 and burn
 * progress fills 0.7 to 1.0, with burn updates throttled to one per second.
 */
using MovieStudio.Interop.Video;
using MovieStudio.Output.Classes;
using System;
using System.Collections.Generic;

namespace MovieStudio.Classes
{
    class ProjectEncoderBluray : IProjectEncoder, IDisposable
    {
        public event ProjectEncoder.FinishedEncodingCallbackEvent FinishedEncodingCallback;
        public event ProjectEncoder.EncodingProgress VideoEncoderCallback;

        private VideoEncoder.BlurayMediaSize m_mediaSize;
        private List<MovieStudio.Interop.ItemData.ItemData> m_aItemData;
        private Adav2.Interop.Drive m_selectedDrive = null;
        private bool m_bIsPal;
        private bool m_bIs1080;
        private Peru.Uri m_TempTargetFolderURI;

        private volatile bool m_bAbortEncoding = false;
        private System.Threading.Thread m_encoderThread = null;
        private ProjectEncoder.EncoderPhase m_Phase = ProjectEncoder.EncoderPhase.Encoding;
        private bool m_bShouldBurn;
        private string m_sTitle;
        private double m_fWriteSpeed;
        private bool m_bCopyToFolder;
        private string m_sTargetFolderNative;
        /// <summary>
        /// Time of the last forwarded burn update. It is also set when the burning phase begins, so
        /// the first burn report is held back by at least a second.
        /// </summary>
        private long m_nLastUpdateMillis;

        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        public ProjectEncoderBluray(OutputPageData data, MovieStudio.Adav.classes.BurningData burningData)
        {
            m_bCopyToFolder = burningData.IsSaveToTargetChecked;
            m_sTargetFolderNative = burningData.SaveToTargetNativePath;

            m_aItemData = data.ItemDatas;
            // Without a selected drive, or with a drive that reports no disc, m_mediaSize keeps
            // the enum's default value and m_selectedDrive may stay null.
            if (burningData.SelectedDrive != null)
            {
                m_selectedDrive = burningData.SelectedDrive.BaseDrive;
                if (m_selectedDrive.Disc != null)
                {
                    long byteCap = m_selectedDrive.Disc.CapacityBytes;
                    // Discs above this capacity count as dual layer. For example, a disc reporting
                    // 25,000,000,000 bytes is below 37,580,963,840 and is treated as single layer.
                    if (byteCap > 0x8C0000000L) // 35 GiB
                    {
                        m_mediaSize = VideoEncoder.BlurayMediaSize.DL;
                    }
                    else
                    {
                        m_mediaSize = VideoEncoder.BlurayMediaSize.SL;
                    }
                }
            }
            m_bShouldBurn = true;
            m_fWriteSpeed = burningData.SelectedWriteSpeed;
            m_sTitle = burningData.DiscTitle;
            // PAL is chosen only for the exact pair numerator 1, denominator 25. Any other
            // frame-rate pair takes the non-PAL path.
            m_bIsPal = data.FrameRateNum == 1 && data.FrameRateDen == 25;
            m_bIs1080 = (data.SelectedMediaFormatProfile.Profile.ProfileType == MovieStudio.Interop.Profile.Profile.ProfileTypeEnum.BD1080);

            Peru.Uri tempBaseURI = MovieStudio.Interop.Moviestudio.Instance.TempBaseURI;
            // Each instance creates its own uniquely named folder under the temp base at
            // construction, whether or not encoding is ever started.
            m_TempTargetFolderURI = Peru.System.CreateFolderWithUniqueName(tempBaseURI, "ash_", "_bluray");
        }

        public void Dispose()
        {
        }

        public void AbortEncoder()
        {
            if (m_encoderThread == null) return;

            m_bAbortEncoding = true;
            m_encoderThread.Join();
            m_encoderThread = null;
        }

        public void StartEncoder()
        {
            if (m_encoderThread != null) return; // don't restart

            // Clearing the flag here lets a run that was stopped via AbortEncoder be started
            // again.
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
            // All items go into one input with an empty title, in the order of the item list.
            videoEncoderInput.Title = "";
            foreach (MovieStudio.Interop.ItemData.ItemData itemData in this.m_aItemData)
            {
                videoEncoderInput.addItemData(itemData);
            }

            input.Add(videoEncoderInput);

            log.Info("ProjectEncoderBluray: Start encoding");
            // The null arguments and the flags are passed straight through. A false result skips
            // the copy and burn stage and is reported as failure.
            bool bSuccess = videoEncoder.EncodeBluray(input, MovieStudio.Interop.Moviestudio.Instance.ProfileBaseURI, m_TempTargetFolderURI, null, null, m_bIsPal, m_bIs1080, m_mediaSize);

            log.Info("ProjectEncoderBluray: End encoding: " + bSuccess.ToString());
            if (bSuccess == true)
            {
                // Only the copy, erase and burn stage sits inside this try. Any exception there is
                // logged and turns the run into a failure instead of escaping the worker thread.
                try
                {
                    // Phase becomes Burning for both the copy-to-folder branch and the burn
                    // branch, and Copying is never set here.
                    m_Phase = ProjectEncoder.EncoderPhase.Burning;
                    m_nLastUpdateMillis = Peru.TimeManager.TimeMillis;

                    if (m_bCopyToFolder)
                    {
                        log.Info("ProjectEncoderBluray: copy to target folder @ " + m_sTargetFolderNative);
                        // When saving to a folder the drive is not touched, and the copy result
                        // becomes the final result.
                        bSuccess = videoEncoder.CopyFolder(m_TempTargetFolderURI, Peru.Pathes.NativePathToUri(m_sTargetFolderNative));
                    }
                    else
                    {
                        bool bIsWritable = false;
                        MovieStudio.Adav.AdavHandler.checkIsWritableDisc(m_selectedDrive, false, out bIsWritable);

                        // When the check reports true through its out parameter, the disc is
                        // erased before burning. The erase call's result is not checked.
                        if (bIsWritable)
                        {
                            log.Info("ProjectEncoderBluray: start erasing disc @ " + m_selectedDrive.ToString());
                            videoEncoder.EraseDisc(Adav2.Interop.ADAV.ADAVObject, m_selectedDrive.ADAVDriveObject);
                        }

                        log.Info("ProjectEncoderBluray: start burning disc @ " + m_selectedDrive.ToString() + " / Speed: " + m_fWriteSpeed.ToString("N2"));
                        bSuccess = videoEncoder.BurnBluray(Adav2.Interop.ADAV.ADAVObject, m_selectedDrive.ADAVDriveObject, m_TempTargetFolderURI, m_sTitle, m_fWriteSpeed);
                    }
                } 
                catch(Exception e)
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
            // Updates less than 1000 ms apart are dropped but still return true so burning carries
            // on. A forwarded fProgress of 0.5 maps to 0.7 + 0.15 = 0.85 and is sent without a
            // picture.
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
                picture.Dispose();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                double progressV = 0.0;

                // m_bShouldBurn is set true in the constructor, so encoding progress of 0.5
                // reports as 0.35, leaving 0.7 to 1.0 for the burn stage.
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
