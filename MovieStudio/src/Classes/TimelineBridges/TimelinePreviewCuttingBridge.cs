/*
 * Couples a cutting preview player to a cutting timeline panel. Timeline events seek or frame-step
 * the preview, and the play/pause control starts or stops playback. While playing, a
 * DispatcherTimer polls the preview's play time and moves the timeline cursor. Play rebuilds the
 * list of kept segments and turns the timeline position into a position in the cut video; each
 * tick turns the play time back into an uncut-source position. The tick interval follows the
 * timeline zoom. ReleaseEvents detaches the handlers the constructor attaches and drops the timer,
 * after which Play and Stop return early.
 */
using Ash_Lang2.Interop;
using MovieStudio.Controls;
using MovieStudio.Interop.ItemData;
using MovieStudio.TimelinePanel;
using MovieStudio.TimelinePanel.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MovieStudio.Classes.TimelineBridges
{
	class TimelinePreviewCuttingBridge
	{
		public delegate void PlayTimeChanged(double fTime);

		readonly VideoItemData m_Item;
		VideoPreviewCutting m_Preview;
		AdvCuttingTimelinePanel m_Timeline;
		/// <summary>
		/// Kept segments of the source, rebuilt by Play from the item and the timeline; null until
		/// the first Play.
		/// </summary>
		List<VideoItemData> m_ActualPlayingItemDatas;
		/// <summary>
		/// Uncut-source position from the last timer tick; Stop seeks the preview back to it.
		/// </summary>
		double m_fCurrentTimestamp;

		Slider m_volumeSlider;
        Slider m_zoomSlider;
		DispatcherTimer m_Timer;

		/// <summary>
		/// Timeline zoom factor from the last zoom event, starting at 1; it sets the timer
		/// interval.
		/// </summary>
		double m_fScale;

		PlaySkipControl m_playSkipCtrl;

		public event PlayTimeChanged OnPlayTimeChanged;

		/// <summary>
		/// Bridge between the VideoItemPreview and the Timeline. Connects the cursor from the video with the timeline.
		/// </summary>
		/// <param name="timelinePanel"></param>
		/// <param name="preview"></param>
		public TimelinePreviewCuttingBridge(VideoItemData item, AdvCuttingTimelinePanel timelinePanel, VideoPreviewCutting preview, PlaySkipControl playSkipCtrl, Slider volumeSlider, Slider zoomSlider)
		{
			m_Timer = new DispatcherTimer();

			m_Item = item;
			m_Preview = preview;
			m_Timeline = timelinePanel;
			m_playSkipCtrl = playSkipCtrl;
			m_volumeSlider = volumeSlider;
			m_zoomSlider = zoomSlider;

			m_fScale = 1;
			m_fCurrentTimestamp = 0;

			m_Timeline.OnSkipToTime += new EventHandler<SkipToTimeEventArgs>(m_Timeline_OnSkipToTime);
			m_Timeline.OnSkipXFrames += new EventHandler<SkipXFramesEventArgs>(m_Timeline_OnSkipXFrames);
			m_Timeline.OnZoomChanged += m_Timeline_OnZoomChanged;

			m_volumeSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(m_volumeSlider_ValueChanged);
			// The zoom slider gets no handler here; it only receives the timeline panel as its
			// data context.
			m_zoomSlider.DataContext = timelinePanel;

            // Volume runs from the slider's default minimum of 0 up to 1, the same value written
            // to the preview's Volume.
            m_volumeSlider.Maximum = 1;
            m_volumeSlider.SmallChange = 0.05;
            m_volumeSlider.LargeChange = 0.1;
            m_zoomSlider.Maximum = 1;
            m_zoomSlider.SmallChange = 0.01;
            m_zoomSlider.LargeChange = 0.1;
			m_playSkipCtrl.OnClicked += m_playSkipCtrl_OnClicked;
			UpdateButtonStates();
			// Passing false sets the 500 ms interval for scale 1 without starting the timer; only
			// Play starts it.
			RecalcTimerValue(false);

			m_Timer.Tick += new EventHandler(timer_Tick);
		}

		~TimelinePreviewCuttingBridge()
		{
			if (m_Timer != null)
				m_Timer.Stop();
			m_Timer = null;
			m_zoomSlider = null;
			m_volumeSlider = null;

			m_playSkipCtrl = null;
			m_Timeline = null;
			m_Preview = null;
			m_ActualPlayingItemDatas = null;
		}

		/// <summary>
		/// Removing a newly created delegate works because delegates compare equal by target and
		/// method. The preview reference is kept, but Play and Stop return early once the timer is
		/// null.
		/// </summary>
		public void ReleaseEvents()
		{
            if (m_Timer != null)
            {
                m_Timer.Stop();
                m_Timer = null;
            }

            if (m_Timeline != null)
            {
                m_Timeline.OnSkipToTime -= new EventHandler<SkipToTimeEventArgs>(m_Timeline_OnSkipToTime);
                m_Timeline.OnSkipXFrames -= new EventHandler<SkipXFramesEventArgs>(m_Timeline_OnSkipXFrames);
                m_Timeline.OnZoomChanged -= m_Timeline_OnZoomChanged;
                m_Timeline = null;
            }

            if (m_volumeSlider != null)
            {
                m_volumeSlider.ValueChanged -= new System.Windows.RoutedPropertyChangedEventHandler<double>(m_volumeSlider_ValueChanged);
                m_volumeSlider = null;
            }

            if (m_playSkipCtrl != null)
            {
                m_playSkipCtrl.OnClicked -= m_playSkipCtrl_OnClicked;
                m_playSkipCtrl = null;
            }
		}

		void m_volumeSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
		{
			if (m_Preview != null)
			{
				m_Preview.Volume = e.NewValue;
				// Persists the new volume under the last-volume key.
				MainWindow.Instance.StoreDouble(GlobalDefines.REG_LAST_VOlUME_VALUE, e.NewValue);
			}

			if (m_Timeline != null)
				m_Timeline.Focus();
		}

		void m_playSkipCtrl_OnClicked(object sender, PlaySkipControl.OnClickedEventArgs e)
		{
			switch (e.ClickAction)
			{
				case PlaySkipControl.ClickActions.PlayPause:
					if (m_Preview != null)
					{
						if (m_Preview.IsPlaying)
						{
							Stop();
						}
						else
						{
							// Playback resumes from the timeline cursor, an uncut-source position
							// that Play converts.
							Play(m_Timeline.GetCursorPosition());
						}

						if (m_Timeline != null)
							m_Timeline.Focus();
					}
					break;
			}
		}

		void m_Timeline_OnSkipXFrames(object sender, SkipXFramesEventArgs e)
		{
			if (m_Preview != null)
			{
				// The preview performs the step and hands the resulting timestamp back through the
				// event args to the event's raiser.
				e.NewTimeStamp = m_Preview.SkipXFrames(e.FrameCount);
			}
		}

		void m_Timeline_OnZoomChanged(object sender, ZoomChangedEventArgs e)
		{
			m_fScale = e.Scale;

			// Passing true restarts the timer with the new interval, but only if it was already
			// running.
			RecalcTimerValue(true);
		}

		private void UpdateButtonStates()
		{
			if (m_Preview.IsPlaying)
			{
				m_playSkipCtrl.PlayButtonText = Lang.@_("MovieStudio.Classes.TimelineBridges.TimelinePreviewCuttingBridge.Pause", "Pause");
				m_playSkipCtrl.IsPlaying = true;
			}
			else
			{
				m_playSkipCtrl.PlayButtonText = Lang.@_("MovieStudio.Classes.TimelineBridges.TimelinePreviewCuttingBridge.Play", "Play");
				m_playSkipCtrl.IsPlaying = false;
			}
		}

		void RecalcTimerValue(bool bRestartTimer)
		{
			if (m_Timer == null)
				return;

			bool bTimerWasRunning = m_Timer.IsEnabled;

			m_Timer.Stop();

			// The interval is 500 ms divided by the zoom, with whole seconds capped at 10. Scale 4
			// gives 125 ms. Scale 0.04 gives 12500 ms, which becomes 10 s plus 500 ms.
			int deltaMSecs = (int)(500 / m_fScale);
			int deltaSecs = Math.Min(deltaMSecs / 1000, 10);
			deltaMSecs = deltaMSecs % 1000;

			m_Timer.Interval = new TimeSpan(0, 0, 0, deltaSecs, deltaMSecs);

			if (bRestartTimer && bTimerWasRunning)
				m_Timer.Start();
		}

		/// <summary>
		/// Walks the kept segments, subtracting each duration until the position falls inside one.
		/// With segments 10–20 and 30–45, cut position 12 skips the first (12 becomes 2) and
		/// returns 30 + 2 = 32. Past the end it returns the last segment's end, and with no
		/// segments it returns 0.
		/// </summary>
		private double CuttedPositionToUncuttedPosition(double fValue)
		{
			double fCurrentTime = 0;

			for (int i = 0; i < m_ActualPlayingItemDatas.Count; i++)
			{
				if (fValue < m_ActualPlayingItemDatas[i].Duration)
				{
					return m_ActualPlayingItemDatas[i].VideoStartTime + fValue;
				}

				fCurrentTime = m_ActualPlayingItemDatas[i].VideoEndTime;
				fValue -= m_ActualPlayingItemDatas[i].Duration;
			}

			return fCurrentTime;
		}

		/// <summary>
		/// Adds up the kept durations before the position. Uncut 32 gives 10 + (32 − 30) = 12. A
		/// position in a gap, such as 25, stops at the next segment and gives 10. The early break
		/// means segments are expected in ascending start order.
		/// </summary>
		private double UncuttedPositionToCuttedPosition(double fValue)
		{
			double fCurrentTime = 0;

			for (int i = 0; i < m_ActualPlayingItemDatas.Count; i++)
			{
				if (m_ActualPlayingItemDatas[i].VideoStartTime > fValue)
				{
					break;
				}
				if (m_ActualPlayingItemDatas[i].VideoEndTime > fValue)
				{
					fCurrentTime += fValue - m_ActualPlayingItemDatas[i].VideoStartTime;
					break;
				}
				fCurrentTime += m_ActualPlayingItemDatas[i].Duration;
			}

			return fCurrentTime;
		}

		public void Stop()
		{
			if (m_Preview == null || m_Timer == null)
				return;

			m_Timer.Stop();
			m_Preview.Stop();
			// Re-seeks to the last ticked position so the paused frame matches the timeline
			// cursor.
			m_Preview.SkipToTime(m_fCurrentTimestamp);

			UpdateButtonStates();

			if (m_Timeline != null)
				m_Timeline.OnAfterStoped(m_fCurrentTimestamp, false);
		}

		public void Play(double fTimeStamp)
		{
			if (m_Preview == null || m_Item == null || m_Timer == null)
				return;

			// The segment list must be rebuilt before the conversion, since the conversion reads
			// it.
			m_ActualPlayingItemDatas = utils.CreateSplittedItemDatas(m_Item.URI, m_Item.VideoSourceDuration, m_Timeline);
			fTimeStamp = UncuttedPositionToCuttedPosition(fTimeStamp);
			m_Preview.PlayVideoItemDatas(m_ActualPlayingItemDatas, fTimeStamp);

			m_Timer.Start();

			if (m_volumeSlider != null)
				m_volumeSlider.Value = m_Preview.Volume;

			UpdateButtonStates();
		}

		void timer_Tick(object sender, EventArgs e)
		{
			if (m_Preview != null && m_Preview.IsPlaying)
			{
				double fTimeStamp = m_Preview.GetPlayTime();
				// A play time of practically zero is skipped, leaving the cursor and the stored
				// timestamp unchanged.
				if (Math.Abs(fTimeStamp) < 0.00001)
					return;

				fTimeStamp = CuttedPositionToUncuttedPosition(fTimeStamp);

				m_Timeline.SetCursorPosition(fTimeStamp, false);
				m_fCurrentTimestamp = fTimeStamp;

				if (OnPlayTimeChanged != null)
					OnPlayTimeChanged(fTimeStamp);
			}
			else
			{
				// Once the preview is no longer playing, the timer stops itself.
				m_Timer.Stop();
			}
		}

		public void SkipXFrames(int nFrameCount)
		{
			if (m_Preview == null)
				return;

			// Frame stepping is ignored during playback; while paused, the timeline performs the
			// step.
			if (m_Preview.IsPlaying)
			{
				return;
			}
			else
			{
				m_Timeline.SkipXFrames(nFrameCount, true);
			}
		}

		public void SkipXSeconds(int nDelta)
		{
			if (m_Preview == null)
				return;

			if (m_Preview.IsPlaying)
			{
				// While playing, the jump is made on the preview's own play time, a position in
				// the cut video.
				double fCurrentTime = m_Preview.GetPlayTime();
				m_Preview.SkipToTimeLive(fCurrentTime + nDelta);
			}
			else
			{
				m_Timeline.SkipXSeconds(nDelta, true);
			}
		}

		void m_Timeline_OnSkipToTime(object sender, SkipToTimeEventArgs e)
		{
			// The timer stops first so no later tick moves the cursor away from the requested
			// time; nothing here restarts it.
			m_Timer.Stop();

			if (m_Preview == null)
				return;

			m_Preview.SkipToTime(e.Time);

			UpdateButtonStates();
		}
	}
}
