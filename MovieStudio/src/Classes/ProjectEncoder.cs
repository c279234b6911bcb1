/*
 * Runs a project encode on a background thread and passes progress pictures and the final success
 * flag on to subscribers. The constructor copies the item list, target URI, video and audio
 * formats, bitrate result and frame rate out of the output page data. StartEncoder starts one
 * thread running work, which builds a VideoEncoder, hooks its progress callback and raises
 * FinishedEncodingCallback with the result of Encode. AbortEncoder sets a volatile flag that the
 * progress callback checks, then waits for the thread to end.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Threading;

using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.Video;
using MovieStudio.Interop.Profile;
using MovieStudio.Output.Classes;

using Peru;

namespace MovieStudio.Classes
{
    public class ProjectEncoder : IProjectEncoder, IDisposable
    {
        /// <summary>
        /// Delegate for FinishedEncodingCallback event
        /// </summary>
        /// <param name="bSuccess"></param>
        public delegate void FinishedEncodingCallbackEvent(bool bSuccess);

        /// <summary>
        /// Delegate for VideoEncoderCallback event
        /// </summary>
        public delegate bool EncodingProgress(IProjectEncoder encoder, BitmapSource picture, double fProgress);

        /// <summary>
        /// called when encoding stops (whether success or error)
        /// </summary>
        public event FinishedEncodingCallbackEvent FinishedEncodingCallback;

        /// <summary>
        /// called for new progress information
        /// </summary>
        public event EncodingProgress VideoEncoderCallback;

        /// <summary>
        /// Encoder Phase
        /// </summary>
        public enum EncoderPhase
        {
            /// <summary>
            /// Main encoding phase
            /// </summary>
            Encoding,
            /// <summary>
            /// Currently not used
            /// </summary>
            Burning,
            /// <summary>
            /// Currently not used
            /// </summary>
            Copying
        }

        private Thread m_encoderThread;
        /// <summary>
        /// Volatile because it is written by the thread calling AbortEncoder and read on the
        /// encoder thread.
        /// </summary>
        private volatile bool m_bAbortEncoding;

        private List<ItemData> m_aItemData;
        private Peru.Uri m_targetUri;
        private Video m_VideoFormat;
        private Audio m_AudioFormat;
        private BitrateCalculatorResult m_BitrateCalculatorResult;

        private int m_nFrameRateNum;
        private int m_nFrameRateDen;
        
        private string m_sVideoFormatName;
        private string m_sAudioFormatName;

        public ProjectEncoder(MovieStudio.Output.Classes.OutputPageData data)
        {
            m_bAbortEncoding = false;
            m_aItemData = data.ItemDatas;
            m_targetUri = data.GetTargetFileURI();
            m_VideoFormat = data.SelectedMediaFormatProfile.Profile.Video;
            m_AudioFormat = data.SelectedMediaFormatProfile.Profile.Audio;
            m_BitrateCalculatorResult = data.GetBitrateCalculatorResult();

            // frame rate
            m_nFrameRateDen = data.FrameRateDen;
            m_nFrameRateNum = data.FrameRateNum;
        }

        ~ProjectEncoder()
        {
            Dispose();
        }

        /// <summary>
        /// Each field is nulled after disposal, so a repeated call skips it, and SuppressFinalize
        /// keeps the finalizer from running Dispose again.
        /// </summary>
        public void Dispose()
        {
            if (m_VideoFormat != null) m_VideoFormat.Dispose();
            m_VideoFormat = null;
            if (m_AudioFormat != null) m_AudioFormat.Dispose();
            m_AudioFormat = null;
            if (m_BitrateCalculatorResult != null) m_BitrateCalculatorResult.Dispose();
            m_BitrateCalculatorResult = null;
            GC.SuppressFinalize(this);
        }

        public void StartEncoder()
        {
            // A second call is ignored while a thread is recorded; AbortEncoder clears the
            // reference.
            if (m_encoderThread != null) return;
            m_encoderThread = new Thread(new ThreadStart(work));
            m_encoderThread.Priority = ThreadPriority.Normal;
            m_encoderThread.Start();
        }

        private void work()
        {
            // The abort flag is read here, before the encoder is created, and in every progress callback.
            if (m_bAbortEncoding) return;
            VideoEncoder encoder = new VideoEncoder();
            encoder .VideoEncoderCallback += new VideoEncoder.VideoEncoderCallbackEvent(encoder_VideoEncoderCallback);
            bool bFinishedSuccessfully = encoder.Encode(m_aItemData, m_targetUri, m_VideoFormat, m_AudioFormat, m_BitrateCalculatorResult, m_nFrameRateNum, m_nFrameRateDen);
            
            // Raised on the encoder thread, with the value returned by Encode.
            if (FinishedEncodingCallback != null)
            {
                FinishedEncodingCallback(bFinishedSuccessfully);
            }
        }

        bool encoder_VideoEncoderCallback(VideoEncoder encoder, VideoEncoderProgress progress)
        {
            // Once an abort is requested, false is returned to VideoEncoder.
            if (m_bAbortEncoding) return false;

            if (VideoEncoderCallback == null) return true;

            // Plugin-name messages carry no picture; the names are stored and true is returned.
            if (progress.ProgressType == VideoEncoderProgress.ProgressTypeEnum.SetPluginNames)
            {
                m_sVideoFormatName = progress.VideoPluginName;
                m_sAudioFormatName = progress.AudioPluginName;
                return true;
            }
           
            VideoPicture picture = progress.Picture;

            // The native picture is converted to a BitmapSource and disposed straight away,
            // followed by a forced garbage collection and a wait for pending finalizers on every
            // progress frame.
            BitmapSource pic = picture.CreateBitmapSource();
           
            picture.Dispose();
           
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // The subscriber's return value is passed back to the encoder as the callback result.
            return VideoEncoderCallback(this, pic, progress.Progress);
        }


        /// <summary>
        /// Does nothing if no thread was started; otherwise blocks the caller until work has
        /// returned.
        /// </summary>
        public void AbortEncoder()
        {
            if (m_encoderThread == null) return;
            m_bAbortEncoding = true;
            m_encoderThread.Join();
            m_encoderThread = null;
        }

        /// <summary>
        /// Always reports Encoding.
        /// </summary>
        public EncoderPhase Phase
        {
            get { return EncoderPhase.Encoding; }
        }

        public void onFinishedEncodingMainThread()
        {

        }
    }
}
