/*
 * Resolver job that measures a video item's audio against the global normalize target and then
 * installs an AudioNormalizeEffect with the resulting volume factor. The Normalizer reports
 * progress through onProgress during analysis. Progress values and the final effect are posted to
 * the application dispatcher, so the data context is updated on the UI thread. Once Aborted is
 * set, each progress call returns false and the effect is not installed.
 */
using System;
using MovieStudio.Classes;
using System.Windows;
using MovieStudio.Interop;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.Audio;
using MovieStudio.TimelineControls;
using MovieStudio.Interop.Video;
using System.Collections.Concurrent;

namespace MovieStudio.TimelineControls.Classes
{
    class VideoItemDataNormalizeWorker : ItemPreviewResolverWorker
    {
        private VideoItemDataDataContext m_data;

        public VideoItemDataNormalizeWorker(VideoItemDataDataContext data)
        {
            m_data = data;
            Aborted = false;

        }

        #region IItemDataWorker Members

        public bool Aborted
        {
            get;
            set;
        }

        /// <summary>
        /// The return value, !Aborted, is passed back to the normalizer on each progress report.
        /// With no running application the progress value is dropped, but the abort state is still
        /// returned.
        /// </summary>
        public bool onProgress(double fProgress)
        {
            if (Application.Current == null) { return !Aborted; }
            Application.Current.Dispatcher.BeginInvoke(
               (Action<double, VideoItemDataDataContext>)delegate(double fProgress2, VideoItemDataDataContext _ctx)
               {
                   if (_ctx != null)
                       _ctx.NormalizeAnalyzerProgress = fProgress2;
               },
            fProgress, m_data);
            return !Aborted;
        }

        public void doWork()
        {
            log.Debug("starting normalizing of item");
            if (m_data == null || m_data.VideoItemData == null)
                return;

            // Runs the analysis on the worker thread and blocks until it finishes; the returned
            // factor becomes the effect's volume multiplier.
            double fResultVolumeFactor = Normalizer.Analyze(m_data.VideoItemData, GlobalDefines.NormalizeTargetDBValue, new Normalizer.ProgressDelegate(onProgress));

            if (!Aborted)
            {
                if (Application.Current != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(
                            (Action<double, VideoItemDataDataContext>)delegate(double fResultVolumeFactor2, VideoItemDataDataContext _ctx)
                            {
                                if (_ctx != null)
                                {
                                    // Progress is reset to 0 once the result has arrived.
                                    _ctx.NormalizeAnalyzerProgress = 0;

                                    AudioNormalizeEffect effect = new AudioNormalizeEffect();
                                    if (effect != null)
                                    {
                                        effect.VolumeFactor = fResultVolumeFactor2;

                                        // Removes at most one existing normalize effect, the first
                                        // one found, before the new one is added, so running
                                        // normalization again replaces a single earlier effect
                                        // instead of adding a second.
                                        for (int i = 0; i < _ctx.VideoItemData.AudioEffectCount; ++i)
                                        {
                                            if (_ctx.VideoItemData.GetAudioEffect(i) as AudioNormalizeEffect != null)
                                            {
                                                _ctx.VideoItemData.RemoveAudioEffect(i);
                                                break;
                                            }
                                        }

                                        _ctx.VideoItemData.AddAudioEffect(effect);
                                    }
                                }
                            }, fResultVolumeFactor, m_data);
                }
            }
        }

        #endregion

        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
    }
}
