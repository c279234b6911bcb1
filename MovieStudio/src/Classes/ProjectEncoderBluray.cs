/*
 * Encodes the timeline items into a Blu-ray folder inside a new temporary directory, then either
 * copies that folder to a chosen native path or burns it to the selected drive. Before burning,
 * the disc is erased if it reports as closed. The constructor captures every setting. StartEncoder
 * runs work on a worker thread, and AbortEncoder sets a volatile flag and joins that thread. The
 * encoder and burner callbacks rescale their progress into one 0 to 1 range and forward it through
 * VideoEncoderCallback. The final result goes out through FinishedEncodingCallback on the worker
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Logging.Classes;
using Common.Logging.Interfaces;

using System.Windows.Media.Imaging;
using System.Threading;

using MovieStudio.Interop.Video;
using MovieStudio.Interop.ItemData;

using Adav2.Interop;

using MovieStudio.Output.Classes;

using MovieStudio.Adav;
using MovieStudio.Adav.classes;

namespace MovieStudio.Classes
{
    class ProjectEncoderBluray : IProjectEncoder
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

		/// <summary>
		/// Keeps the enum default when no drive or no disc was selected.
		/// </summary>
		private VideoEncoder.BlurayMediaSize m_mediaSize;
        private List<ItemData> m_aItemData;
		private Drive m_selectedDrive;
        private bool m_bIsPal;
		private bool m_bIs1080;
        private Peru.Uri m_TempTargetFolderURI;

        /// <summary>
        /// Volatile because StartEncoder and AbortEncoder write it on the caller's thread, while
        /// work and both callbacks read it on the worker thread.
        /// </summary>
        private volatile bool m_bAbortEncoding;
        private Thread m_encoderThread;

		public event ProjectEncoder.FinishedEncodingCallbackEvent FinishedEncodingCallback;
		public event ProjectEncoder.EncodingProgress VideoEncoderCallback;

        private ProjectEncoder.EncoderPhase m_Phase;


        private bool m_bShouldBurn;
        private string m_sTitle;
        private double m_fWriteSpeed;

        /// <summary>
        /// Time of the last forwarded burn update. It is reset when burning starts, so the first
        /// burn update goes out only after more than another second.
        /// </summary>
        private long m_nLastUpdateMillis;

        bool m_bCopyToFolder;
        string m_sTargetFolderNative;


        public ProjectEncoderBluray(OutputPageData data, BurningData burningData)
        {
            m_bCopyToFolder = burningData.IsSaveToTargetChecked;
            m_sTargetFolderNative = burningData.SaveToTargetNativePath;

            m_aItemData = data.ItemDatas;

			if (burningData.SelectedDrive != null)
			{
				m_selectedDrive = burningData.SelectedDrive.BaseDrive;
				if (m_selectedDrive.Disc != null)
				{
                    // 35 GiB is 37,580,963,840 bytes. A 25e9-byte disc (about 23.3 GiB) gets
                    // ms_25gb, and a 50e9-byte disc (about 46.6 GiB) gets ms_50gb.
                    if (m_selectedDrive.Disc.CapacityBytes > 35L * 1073741824)
                        m_mediaSize = VideoEncoder.BlurayMediaSize.ms_50gb;
                    else
						m_mediaSize = VideoEncoder.BlurayMediaSize.ms_25gb;
				}
			}

            m_bShouldBurn = true; //image must be burn!
            m_fWriteSpeed = burningData.SelectedWriteSpeed;
            m_sTitle = burningData.DiscTitle;
            m_bIsPal = (data.FrameRateNum == 1 && data.FrameRateDen == 25);
            m_bIs1080 = data.SelectedMediaFormatProfile.Profile.ProfileType == MovieStudio.Interop.Profile.Profile.ProfileTypeEnum.pt_hd1080;

			Peru.Uri uri_temp = MovieStudio.Interop.Moviestudio.Instance.TempBaseURI;
			// Each encoder gets its own uniquely named folder under the temp base, which is both
			// the encode target and the copy or burn source.
			m_TempTargetFolderURI = Peru.System.CreateFolderWithUniqueName(uri_temp, "ash_", "_bluray");
		}

        /// <summary>
        /// The finalizer calls Dispose, which does not suppress finalization, so Dispose can run
        /// twice; clearing m_selectedDrive makes the second run a no-op.
        /// </summary>
        ~ProjectEncoderBluray()
        {
            Dispose();
        }

		#region IProjectEncoder Members

		public void Dispose()
		{
			if (m_selectedDrive != null) m_selectedDrive.Dispose();
			m_selectedDrive = null;
		}

		/// <summary>
		/// Blocks until the worker returns, so it must not be called from the worker thread itself,
		/// for example from a FinishedEncodingCallback handler. Clearing the thread lets
		/// StartEncoder run again.
		/// </summary>
		public void AbortEncoder()
		{
			if (m_encoderThread == null) return;

            m_bAbortEncoding = true;
			m_encoderThread.Join();
            m_encoderThread = null;
		}

		public void StartEncoder()
		{
            // Does nothing while a worker exists. Clearing the flag here keeps an earlier abort
            // from stopping the new run.
            if (m_encoderThread != null) return;

            m_bAbortEncoding = false;
            m_encoderThread = new Thread(this.work);
            m_encoderThread.Priority = ThreadPriority.Normal;
            m_encoderThread.Start();
		}

		#endregion

		private void work()
		{
            // The abort flag is read here before encoding begins, and again in the callbacks and before burning.
            if (m_bAbortEncoding) return;

            m_Phase = ProjectEncoder.EncoderPhase.Encoding;

            VideoEncoder encoder = new VideoEncoder();
			encoder.VideoEncoderCallback += new VideoEncoder.VideoEncoderCallbackEvent(this.encoder_VideoEncoderCallback);
			encoder.VideoEncoderBurnCallback += new VideoEncoder.VideoEncoderBurnCallbackEvent(this.encoder_VideoEncoderBurnCallback);

			List<VideoEncoderInput> aVideoEncoderInput = new List<VideoEncoderInput>();
            VideoEncoderInput encoderInput = new VideoEncoderInput();

			encoderInput.Title = "";
            foreach (ItemData itemData in m_aItemData)
            {
                encoderInput.addItemData(itemData);
            }
            aVideoEncoderInput.Add(encoderInput);

            log.Info("ProjectEncoderBluray: Start encoding");
			// A true result is still overridden to false below if an abort was requested
			// meanwhile, so copying or burning never starts after an abort.
			bool succeeded_encoding = encoder.EncodeBluray(aVideoEncoderInput,
				MovieStudio.Interop.Moviestudio.Instance.ProfileBaseURI,
				m_TempTargetFolderURI,
				null,
				null,
				m_bIsPal,
			    m_bIs1080,
				m_mediaSize);
            log.Info("ProjectEncoderBluray: End encoding: " + succeeded_encoding.ToString());
            if (m_bAbortEncoding) succeeded_encoding = false;

            if (succeeded_encoding)
            {
                try
                {
                    m_Phase = ProjectEncoder.EncoderPhase.Burning;
                    m_nLastUpdateMillis = Peru.TimeManager.TimeMillis;

                    // Copying to a folder replaces burning, and the copy result becomes the
                    // overall result.
                    if (m_bCopyToFolder)
                    {
                        log.Info("ProjectEncoderBluray: copy to target folder @ " + m_sTargetFolderNative);
                        succeeded_encoding = encoder.CopyFolder(m_TempTargetFolderURI, Peru.Pathes.NativePathToUri(m_sTargetFolderNative));
                    }
                    else
                    {
                        bool bIsClosed;
                        // Only the out flag is used here; it decides whether the disc is erased
                        // before burning.
                        AdavHandler.checkIsWritableDisc(m_selectedDrive, false, out bIsClosed);
                        if (bIsClosed)
                        {
                            log.Info("ProjectEncoderBluray: start erasing disc @ " + m_selectedDrive.ToString());
                            encoder.EraseDisc(ADAV.ADAVObject, m_selectedDrive.ADAVDriveObject);
                        }
                        log.Info("ProjectEncoderBluray: start burning disc @ " + m_selectedDrive.ToString() + " / Speed: " + m_fWriteSpeed.ToString("N2"));
                        succeeded_encoding = encoder.BurnBluray(ADAV.ADAVObject, m_selectedDrive.ADAVDriveObject, m_TempTargetFolderURI, m_sTitle, m_fWriteSpeed);
                    }
                }
                catch (Exception e)
                {
                    // Only the copy, erase and burn steps sit inside this handler; an exception
                    // there is logged and reported as a failed run.
                    log.Exception(e);
                    succeeded_encoding = false;
                }
            }

            // Raised on the worker thread, not on the thread that called StartEncoder. A run
            // aborted before work began never reaches this call.
            if (FinishedEncodingCallback != null)
                FinishedEncodingCallback(succeeded_encoding);
		}

		/// <summary>
		/// Burn progress fills the range 0.7 to 1.0, so fProgress 0.5 reports 0.85. Updates are
		/// throttled to at most one per second, and skipped updates return true unless an abort was requested.
		/// </summary>
		private bool encoder_VideoEncoderBurnCallback(VideoEncoder encoder, double fProgress)
		{
			if (m_bAbortEncoding) return false;
			if (this.VideoEncoderCallback != null)
			{
				if (Peru.TimeManager.TimeMillis - m_nLastUpdateMillis > 1000)
				{
					m_nLastUpdateMillis = Peru.TimeManager.TimeMillis;
					return this.VideoEncoderCallback(this, null, 0.7 + fProgress * 0.3);
				}
			}
			return true;
		}

		/// <summary>
		/// Encoding progress is scaled into 0 to 0.7, leaving 0.7 to 1.0 for burning, because
		/// m_bShouldBurn is set true in the constructor; a progress of 0.5 reports 0.35. The method
		/// returns false after an abort request, otherwise the listener's own return value, and
		/// either goes back to VideoEncoder.
		/// </summary>
		private bool encoder_VideoEncoderCallback(VideoEncoder encoder, VideoEncoderProgress progress)
		{
			if (m_bAbortEncoding) return false;
			if (this.VideoEncoderCallback != null)
			{
				VideoPicture videoPicture = progress.Picture;
				// The frame becomes a bitmap for the listener and the native picture is disposed
				// at once. The forced collection and finalizer wait then block this callback on
				// every frame.
				BitmapSource image = videoPicture.CreateBitmapSource();
				videoPicture.Dispose();
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();

                double dProgress = 0;
                if (m_bShouldBurn)
                    dProgress = progress.Progress * 0.7;
                else
                    dProgress = progress.Progress * 0.9;

				return this.VideoEncoderCallback(this, image, dProgress);
			}
			return true;
		}

        public ProjectEncoder.EncoderPhase Phase
        {
            get { return m_Phase; }
        }
    }
}
