/*
 * Reads duration, codec and channel count for one AudioPreviewItem and hands them back on the UI
 * dispatcher. doWork opens an AudioSource for the duration, then asks MediaInfo for the first
 * audio stream's channel count and codec. It then posts a call that updates the item and runs
 * finishedWorker. When nothing was posted, because of an exception or an abort, a fallback post
 * still calls finishedWorker with the captured exception text, so the item can leave its loading
 * state. doWork runs either from the resolver queue or inline from
 * EnsureItemInitializedNoProgress.
 */
using System;
using System.Collections.Generic;
using MovieStudio.Interop;
using System.Windows;
using Common.Logging.Interfaces;
using Common.Logging.Classes;

using Amf2_Mediainfo.Interop;
using static Amf2_Mediainfo.Interop.Stream;
using MovieStudio.Interop.Video;

namespace MovieStudio.Classes.AccordionItems
{
    class AudioPreviewItemWorker
        : ItemPreviewResolverWorker
    {
        /// <summary>
        /// Snapshot passed to the dispatcher callback. Aborted is copied when the snapshot is
        /// built, so an abort after that point is not seen by the callback.
        /// </summary>
        private class DispatcherData
        {
            public AudioPreviewItem Data { get; set; }
            public Double Duration { get; set; }
            public Boolean Aborted { get; set; }
            public CodecIDs AudioCodecID { get; set; }
            public int AudioChannelCount { get; set; }

        }

        static readonly ILog Log = LogfileManager.Instance.GetCurrentClassLogger();

        private AudioPreviewItem m_data;
        private List<string> m_aMultichannelExtensionList = new List<string>();
        public AudioPreviewItemWorker(AudioPreviewItem data)
        {
            this.m_data = data;
            this.Aborted = false;

            this.m_aMultichannelExtensionList.Add(".ac3");
            this.m_aMultichannelExtensionList.Add(".wav");
            this.m_aMultichannelExtensionList.Add(".wvx");
        }

        public void doWork()
        {
            Boolean bHasItemBeenProcessed = false;
            String sLastException = "";

            try
            {
                // Without an application there is no dispatcher to report to. m_data is cleared,
                // which also skips the fallback post further down.
                if ((Application.Current == null) || (this.m_data == null))
                {
                    m_data = null;
                    return;
                }

                using (MovieStudio.Interop.Audio.AudioSource source = new MovieStudio.Interop.Audio.AudioSource(this.m_data.Uri))
                {
                    if (!source.IsOpened)
                    {
                        source.Open();
                    }

                    // Abort is checked only after the source has been opened; an abort set later
                    // does not stop the post.
                    if (!this.Aborted)
                    {
                        //readout duration
                        DispatcherData data = new DispatcherData()
                        {
                            Data = this.m_data,
                            Duration = source.Duration,
                            Aborted = this.Aborted,
                            AudioChannelCount = 0,
                            AudioCodecID = CodecIDs.Unknown
                        };

                        // MediaInfo failures are swallowed here, leaving a channel count of 0 and
                        // an Unknown codec while the duration is still reported.
                        try
                        {
                            using (MediaFile file = MediaInfoManager.GetMediaFileInfo(this.m_data.Uri))
                            {
                                // Only the first audio stream is inspected.
                                if ((file != null) && (file.AudioStreamCount > 0))
                                {
                                    using (AudioStream stream = file.GetAudioStream(0))
                                    {
                                        data.AudioChannelCount = stream.ChannelCount;
                                        data.AudioCodecID = stream.CodecID;
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // silently ignored, if there is no info attached it continues working
                        }

                        if (Application.Current != null)
                        {

                            AudioPreviewItemWorker.DispatcherData tmpDispatcherData = data;
                            // Set before posting so the fallback below is skipped. The posted call
                            // then decides success from the duration alone.
                            bHasItemBeenProcessed = true;

                            Application.Current.Dispatcher.BeginInvoke((Action<DispatcherData>)((dispatcherData) =>
                            {
                                if (!dispatcherData.Aborted)
                                {
                                    dispatcherData.Data.updateDurationCodecAndChannelCount(dispatcherData.Duration, dispatcherData.AudioCodecID, dispatcherData.AudioChannelCount);
                                    dispatcherData.Data.finishedWorker("");
                                }
                            }),
                            new object[] { tmpDispatcherData });
                        }
                    }

                    if (source.IsOpened)
                    {
                        source.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                sLastException = Common.ExceptionLogger.getExceptionStringForLogging(ex);
            }

            // Covers every case where no result was posted, including an aborted worker, so
            // finishedWorker still clears the item's m_worker.
            if ((!bHasItemBeenProcessed) && (this.m_data != null) && (Application.Current != null))
            {
            
                AudioPreviewItem tmpData = this.m_data;

                Application.Current.Dispatcher.BeginInvoke
                    (
                        (Action<AudioPreviewItem, String>)((dispatcherData, errorMessage) =>
                        {
                            dispatcherData.finishedWorker(errorMessage);
                        }),
                        new object[] { tmpData, sLastException }
                    );
            }
            // Drops the reference to the item once its result or fallback has been scheduled.
            this.m_data = null;
        }

        /// <summary>
        /// Set by AudioPreviewItem.CancelPendingThreads and checked once in doWork after the source
        /// is opened.
        /// </summary>
        public bool Aborted { get; set; }
    }
}
