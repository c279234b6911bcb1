/*
 * Works out a loudness correction for an audio item and stores it as the item's single normalize
 * effect. The worker is built with a data context, and doWork runs Normalizer.Analyze with
 * onProgress as its callback. Progress values and the final result are posted to the application
 * dispatcher rather than written directly, and Aborted is checked both inside the callback and
 * before the result is applied.
 */
using System;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Classes;
using MovieStudio.Interop.Audio;
using System.Windows;
using MovieStudio.Interop.ItemData;

namespace MovieStudio.TimelineControls.Classes
{
	class AudioItemDataNormalizeWorker : ItemPreviewResolverWorker
	{
		private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

		private AudioItemDataDataContext m_data = null;

		public AudioItemDataNormalizeWorker(AudioItemDataDataContext data)
		{
			m_data = data;
			Aborted = false;
		}

		/// <summary>
		/// Callback for Normalizer.Analyze: posts the progress value to the data context through
		/// the dispatcher and returns false once Aborted is set. With no running Application the
		/// progress is dropped but the abort state is still reported.
		/// </summary>
		public bool onProgress(double fProgress)
		{
			if (Application.Current == null) { return !Aborted; }
			Application.Current.Dispatcher.BeginInvoke(new Action<double, AudioItemDataDataContext>((fProgress2, _ctx) =>
			{
				if (_ctx != null)
				{
					_ctx.NormalizeAnalyzerProgress = fProgress2;
				}
			}), fProgress, m_data);
			return !Aborted;
		}

		public bool Aborted { get; set; }
		public void doWork()
		{
			log.Debug("starting normalizing of item");
			if (m_data == null || m_data.AudioItemData == null) { return; }
			// Blocks until analysis finishes; the returned factor is only applied below when the
			// worker was not aborted.
			double fResultVolumeFactor = Normalizer.Analyze(m_data.AudioItemData, GlobalDefines.NormalizeTargetDBValue, onProgress);
			if (!Aborted && Application.Current != null)
			{
				Application.Current.Dispatcher.BeginInvoke(new Action<double, AudioItemDataDataContext>((fResultVolumeFactor2, _ctx) =>
				{
					if (_ctx != null)
					{
						// Runs on the dispatcher. Progress is reset to 0, then at most the first
						// existing AudioNormalizeEffect is removed before the new one is added, so
						// repeated runs replace the correction instead of stacking a second one.
						_ctx.NormalizeAnalyzerProgress = 0;
						
						AudioNormalizeEffect normalizeEffect = new AudioNormalizeEffect();
						if (normalizeEffect != null)
						{
							normalizeEffect.VolumeFactor = fResultVolumeFactor2;

							for (int i = 0; i < _ctx.AudioItemData.EffectCount; i++)
							{
								if (_ctx.AudioItemData.GetEffect(i) is AudioNormalizeEffect)
								{
									_ctx.AudioItemData.RemoveEffect(i);
									break;
								}
							}

							_ctx.AudioItemData.AddEffect(normalizeEffect);
						}
					}
				}), fResultVolumeFactor, m_data);
			}
		}
	}
}
