/*
 * Runs a single encode of the project's items into one target file on a background thread and
 * relays frame previews and progress to subscribers. The constructor copies the item list, target
 * URI, audio and video profiles, bitrate result and frame rate out of OutputPageData. StartEncoder
 * then spawns work(), which passes all of these to VideoEncoder.Encode and raises
 * FinishedEncodingCallback with the result on that worker thread. The volatile abort flag is
 * shared between AbortEncoder on the calling thread and the worker's callback. Dispose releases
 * the profile objects.
 */
using System;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.Profile;
using MovieStudio.Interop.Video;
using MovieStudio.Output.Classes;

namespace MovieStudio.Classes
{
    public class ProjectEncoder : IProjectEncoder, IDisposable
    {
        public event FinishedEncodingCallbackEvent FinishedEncodingCallback;
        public event EncodingProgress VideoEncoderCallback;
        public enum EncoderPhase { Encoding = 0x0, Burning = 0x1, Copying = 0x2 };

        private System.Threading.Thread m_encoderThread = null;
        /// <summary>
        /// Set only by AbortEncoder and read on the worker side, hence volatile. Nothing in this
        /// class clears it again, so once it is set, work() and every later callback see true.
        /// </summary>
        private volatile bool m_bAbortEncoding;

        private List<ItemData> m_aItemData;
        private Peru.Uri m_targetUri;

        private MovieStudio.Interop.Profile.Video m_VideoFormat;
        private MovieStudio.Interop.Profile.Audio m_AudioFormat;
        private MovieStudio.Interop.Profile.BitrateCalculatorResult m_BitrateCalculatorResult;
        private int m_nFrameRateNum;
        private int m_nFrameRateDen;
        private string m_sVideoFormatName = "";
        private string m_sAudioFormatName = "";
        
        public delegate void FinishedEncodingCallbackEvent(bool bSuccess);
        public delegate bool EncodingProgress(IProjectEncoder encoder, BitmapSource picture, double fProgress);

        public ProjectEncoder(OutputPageData data)
        {
            m_bAbortEncoding = false;

            m_aItemData = data.ItemDatas;

            m_targetUri = data.GetTargetFileURI();

            m_VideoFormat = data.SelectedMediaFormatProfile.Profile.Video;
            m_AudioFormat = data.SelectedMediaFormatProfile.Profile.Audio;
            m_BitrateCalculatorResult = data.GetBitrateCalculatorResult();
            m_nFrameRateDen = data.FrameRateDen;
            m_nFrameRateNum = data.FrameRateNum;
        }

        ~ProjectEncoder()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Each field is nulled after disposal, so repeated calls skip objects that are already
            // released.
            if (m_VideoFormat != null)
                m_VideoFormat.Dispose();
            m_VideoFormat = null;

            if (m_AudioFormat != null)
                m_AudioFormat.Dispose();
            m_AudioFormat = null;

            if (m_BitrateCalculatorResult != null)
                m_BitrateCalculatorResult.Dispose();
            m_BitrateCalculatorResult = null;

            GC.SuppressFinalize(this);
        }

        public void StartEncoder()
        {
            // A second call while a thread exists is ignored, and only AbortEncoder clears the
            // field.
            if (m_encoderThread != null) return; // don't restart

            m_encoderThread = new System.Threading.Thread(this.work);
            m_encoderThread.Priority = System.Threading.ThreadPriority.Normal;
            m_encoderThread.Start(); //start work() method in background thread
        }

        private void work()
        {
            // If an abort lands between Start and the thread actually running, the encode is
            // skipped and no FinishedEncodingCallback is raised.
            if (m_bAbortEncoding) return;

            VideoEncoder videoEncoder = new VideoEncoder();
            videoEncoder.VideoEncoderCallback += encoder_VideoEncoderCallback;
            // This blocks the worker thread until the encoder returns. Progress arrives meanwhile
            // through encoder_VideoEncoderCallback.
            bool bSuccess = videoEncoder.Encode(m_aItemData, m_targetUri, m_VideoFormat, m_AudioFormat, m_BitrateCalculatorResult, m_nFrameRateNum, m_nFrameRateDen);

            if (FinishedEncodingCallback != null)
            {
                FinishedEncodingCallback(bSuccess);
            }
        }

        private bool encoder_VideoEncoderCallback(VideoEncoder encoder, VideoEncoderProgress progress)
        {
            // Returning false is how an abort request reaches the encoder through its callback.
            if (m_bAbortEncoding) return false;
            // With no subscriber, plugin-name reports are dropped too, so the two name fields stay
            // empty.
            if (VideoEncoderCallback == null) return true;
            if (progress.ProgressType.Equals(VideoEncoderProgress.ProgressTypeEnum.PluginNames))
            {
                m_sVideoFormatName = progress.VideoPluginName;
                m_sAudioFormatName = progress.AudioPluginName;
                return true;
            }
            else
            {
                VideoPicture picture = progress.Picture;

                // The native picture becomes a BitmapSource and is released at once. A full
                // collection that waits for finalizers then runs for every frame. The subscriber's
                // return value goes back to the encoder unchanged.
                BitmapSource bms = picture.CreateBitmapSource();
                picture.Dispose();

                GC.Collect();
                GC.WaitForPendingFinalizers();

                return VideoEncoderCallback(this, bms, progress.Progress);
            }
        }

        public void AbortEncoder()
        {
            if (m_encoderThread == null) return;

            // Join blocks the caller until work() has returned. Clearing the field afterwards lets
            // StartEncoder create a new thread.
            m_bAbortEncoding = true;
            m_encoderThread.Join();
            m_encoderThread = null;
        }

        public void onFinishedEncodingMainThread()
        {
        }

        public ProjectEncoder.EncoderPhase Phase
        {
            get
            {
                // The value is fixed because this encoder has no burning or copying stage.
                return EncoderPhase.Encoding;
            }
        }
    }
}
