/*
 * Produces a DVD from the timeline items. A worker thread encodes into a unique temporary folder,
 * then copies the result into VIDEO_TS under a target path or burns it to the selected drive. The
 * DVD-specific inputs are the 16:9 flag and a media size chosen from the disc capacity. The
 * callbacks rescale progress into a single 0 to 1 range, and the result is reported through
 * FinishedEncodingCallback from the worker thread.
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
    class ProjectEncoderDVD : IProjectEncoder
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

		private Thread m_encoderThread;
        /// <summary>
        /// Written by StartEncoder and AbortEncoder on the caller's thread and polled by work and
        /// both callbacks on the worker, hence volatile.
        /// </summary>
        private volatile bool m_bAbortEncoding;
		private bool m_bIsPal;
		private bool m_bIs169;
		/// <summary>
		/// Set true in the constructor and nowhere else, so encoding progress always uses the 0.7
		/// scale.
		/// </summary>
		private bool m_bShouldBurn;
		private string m_sTitle;
		private List<ItemData> m_aItemData;
        private Drive m_selectedDrive;
		private VideoEncoder.DVDMediaSize m_mediaSize;
		private Peru.Uri m_TempTargetFolderURI;

        private ProjectEncoder.EncoderPhase m_Phase;

        private double m_fWriteSpeed;

        private long m_nLastUpdateMillis;
		public event ProjectEncoder.FinishedEncodingCallbackEvent FinishedEncodingCallback;
		public event ProjectEncoder.EncodingProgress VideoEncoderCallback;

        private string m_sTargetFolderNative;
        private bool m_bCopyToFolder;

		public ProjectEncoderDVD(OutputPageData data, BurningData burningData)
		{
            m_bCopyToFolder = burningData.IsSaveToTargetChecked;
            m_sTargetFolderNative = burningData.SaveToTargetNativePath;


			m_aItemData = data.ItemDatas;

			if (burningData.SelectedDrive != null)
			{
				m_selectedDrive = burningData.SelectedDrive.BaseDrive;
				if (m_selectedDrive.Disc != null)
				{
					long nDiscCap = m_selectedDrive.Disc.CapacityBytes;

                    // Above 5 GiB maps to DVD_8, above 2 GiB to DVD_4, and anything else to MiniDVD. A
                    // 4.7e9-byte disc, about 4.38 GiB, gets DVD_4. With no drive or disc the
                    // enum default stays.
                    if (nDiscCap > 5L * 1024 * 1024 * 1024) // nDiscCap > 5GB
						m_mediaSize = VideoEncoder.DVDMediaSize.DVD_8;
                    else if (nDiscCap > 2L * 1024 * 1024 * 1024) // nDiscCap > 2GB
						m_mediaSize = VideoEncoder.DVDMediaSize.DVD_4;
					else
						m_mediaSize = VideoEncoder.DVDMediaSize.MiniDVD;
				}
			}

            m_fWriteSpeed = burningData.SelectedWriteSpeed;
			m_sTitle = burningData.DiscTitle;
            m_bShouldBurn = true; //image must be burn!
			// PAL only for the exact rate pair 1 and 25; every other pair is encoded as non-PAL.
			m_bIsPal = (data.FrameRateNum == 1 && data.FrameRateDen == 25);
			m_bIs169 = data.Is169;

			Peru.Uri uri_temp = MovieStudio.Interop.Moviestudio.Instance.TempBaseURI;
			// This unique folder under the temp base is where EncodeDVD writes and what CopyFolder
			// or BurnDVD reads.
			m_TempTargetFolderURI = Peru.System.CreateFolderWithUniqueName(uri_temp, "ash_", "_dvd");
 
            // Phase already reports Encoding before StartEncoder is called.
            m_Phase = ProjectEncoder.EncoderPhase.Encoding;
		}


		#region IProjectEncoder Members

		public void Dispose()
		{
		}

        public ProjectEncoder.EncoderPhase Phase
        {
            get { return m_Phase; }
        }

		/// <summary>
		/// Joins the worker, so the caller blocks until encoding or burning returns. Calling it
		/// from the worker thread would make that thread join itself.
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
            // Ignored while a worker exists. Resetting the flag lets a new run follow an earlier
            // abort.
            if (m_encoderThread != null) return;

            m_bAbortEncoding = false;
            m_encoderThread = new Thread(this.work);
            m_encoderThread.Priority = ThreadPriority.Normal;
            m_encoderThread.Start();
		}

        #endregion

		private void work()
		{
            // A run aborted between StartEncoder and this point ends without calling
            // FinishedEncodingCallback.
            if (m_bAbortEncoding) return;

            m_Phase = ProjectEncoder.EncoderPhase.Encoding;

			VideoEncoder encoder = new VideoEncoder();
			encoder.VideoEncoderCallback += new VideoEncoder.VideoEncoderCallbackEvent(this.encoder_VideoEncoderCallback);
			encoder.VideoEncoderBurnCallback += new VideoEncoder.VideoEncoderBurnCallbackEvent(this.encoder_VideoEncoderBurnCallback);




			List<VideoEncoderInput> aVideoEncoderInput = new List<VideoEncoderInput>();
			VideoEncoderInput encoderInput = new VideoEncoderInput();
			foreach (ItemData itemData in m_aItemData)
			{
				encoderInput.addItemData(itemData);
			}
			aVideoEncoderInput.Add(encoderInput);

            log.Info("ProjectEncoderDVD: Start encoding");
			bool succeeded_encoding = encoder.EncodeDVD(aVideoEncoderInput,
				MovieStudio.Interop.Moviestudio.Instance.ProfileBaseURI,
				m_TempTargetFolderURI,
				null,
				null,
				m_bIsPal,
                m_bIs169,
				m_mediaSize);
            log.Info("ProjectEncoderDVD: End encoding: " + succeeded_encoding.ToString());

            // An abort during encoding discards even a successful encode, so nothing is copied or
            // burned.
            if (m_bAbortEncoding)
                succeeded_encoding = false;

            if (succeeded_encoding)
            {
                try
                {
                    m_Phase = ProjectEncoder.EncoderPhase.Burning;
                    m_nLastUpdateMillis = Peru.TimeManager.TimeMillis;
                    if (m_bCopyToFolder)
                    {
                        log.Info("ProjectEncoderDVD: copy to target folder @ " + m_sTargetFolderNative);
                        // The encoded files go into a VIDEO_TS subfolder and an empty AUDIO_TS
                        // folder is created next to it. The overall result comes from the copy
                        // alone.
                        succeeded_encoding = encoder.CopyFolder(m_TempTargetFolderURI, Peru.Pathes.NativePathToUri(m_sTargetFolderNative + "\\VIDEO_TS\\"));
                        Peru.System.CreateFolder(Peru.Pathes.NativePathToUri(m_sTargetFolderNative + "\\AUDIO_TS\\"), false);
                    }
                    else
                    {
                        bool bIsClosed;
                        // Passes true as the second argument. The out flag decides whether a
                        // closed disc is erased before burning.
                        AdavHandler.checkIsWritableDisc(m_selectedDrive, true, out bIsClosed);
                        if (bIsClosed)
                        {
                            log.Info("ProjectEncoderDVD: start erasing disc @ " + m_selectedDrive.ToString());
                            encoder.EraseDisc(ADAV.ADAVObject, m_selectedDrive.ADAVDriveObject);
                        }
                        log.Info("ProjectEncoderDVD: start burning disc @ " + m_selectedDrive.ToString() + " / Speed: " + m_fWriteSpeed.ToString("N2"));
                        succeeded_encoding = encoder.BurnDVD(ADAV.ADAVObject, m_selectedDrive.ADAVDriveObject, m_TempTargetFolderURI, m_sTitle, m_fWriteSpeed);
                    }
                }
                catch (Exception e)
                {
                    // Only copy, erase and burn failures are caught here, and they become a false
                    // result.
                    log.Exception(e);
                    succeeded_encoding=false;
                }
            }

            // Invoked on the worker thread with the final outcome.
            if (FinishedEncodingCallback != null)
                FinishedEncodingCallback(succeeded_encoding);

		}

		/// <summary>
		/// Burn progress maps into 0.7 to 1.0, so 0.4 reports 0.82. m_nLastUpdateMillis is reset
		/// when burning starts, so the first forward comes more than a second later. Between
		/// forwards the method returns true.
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
		/// Gives the listener a bitmap of the current frame and progress scaled into 0 to 0.7, so
		/// 0.8 becomes 0.56. The native picture is disposed as soon as the bitmap exists.
		/// </summary>
		private bool encoder_VideoEncoderCallback(VideoEncoder encoder, VideoEncoderProgress progress)
		{
			if (m_bAbortEncoding) return false;
			if (this.VideoEncoderCallback != null)
			{
				VideoPicture videoPicture = progress.Picture;
				BitmapSource image = videoPicture.CreateBitmapSource();
				videoPicture.Dispose();
               
                double dProgress = 0;
                if (m_bShouldBurn)
                    dProgress = progress.Progress * 0.7;
                else
                    dProgress = progress.Progress * 0.9;
                
				return this.VideoEncoderCallback(this, image, dProgress);
			}
			return true;
		}
    }
}
