/*
 * Couples the timeline panel to the video preview player, its play/pause control and the volume
 * and zoom sliders. The constructor subscribes to events on all of them, and ReleaseEvents
 * detaches them. While playing, a DispatcherTimer polls the player's time and moves the timeline
 * cursor. A cursor move in turn stops playback and shows the frame and items at the new position,
 * skipping the refresh when the same items are already shown at that time. For effect and subtitle
 * editors, playback can instead loop a window around the cursor, with m_fPlayOffset mapping player
 * time back to timeline time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MovieStudio.Controls;
using MovieStudio.Classes.ItemProcessor;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interfaces;
using System.Windows.Threading;
using System.Windows.Controls;
using Peru;
using Ash_Lang2.Interop;

namespace MovieStudio.Classes.TimelineBridges
{
    internal class TimelinePreviewEditorBridge
    {
        private VideoPreviewEx m_Preview;
        private ITimelinePanel m_Timeline;
        private DispatcherTimer m_Timer;
        /// <summary>
        /// Set while the timeline reports an update in progress; preview refreshes are skipped
        /// until the update ends.
        /// </summary>
        private bool m_bAddItemInProgress;
        private bool m_bItemEditorActive;
        /// <summary>
        /// Timeline zoom scale; the timer interval is 500 ms divided by it.
        /// </summary>
        private double m_fScale;
        private PlaySkipControl m_playSkipCtrl;
        private Slider m_volumeSlider;
        private Slider m_zoomSlider;
        /// <summary>
        /// Timestamp last shown by UpdateItemsAtTimeStamp, or -1 when none. Together with
        /// m_LastItems, it lets a repeated refresh at the same time be skipped, and a rejected
        /// cursor move is put back to it.
        /// </summary>
        private double m_fLastTimeStamp;
        /// <summary>
        /// Added to the player's time to get timeline time; it is 0 except during looping playback.
        /// </summary>
        private double m_fPlayOffset;
        /// <summary>
        /// Item whose copy gets the empty effects during looping playback; SetEditorMode sets it
        /// just before starting the loop.
        /// </summary>
        private ItemData m_SelectedItemForLooping;
        /// <summary>
        /// Unique ids of the items last shown; only the keys are used, as a set.
        /// </summary>
        private Dictionary<long, bool> m_LastItems;

        public delegate void PlayTimeChanged(double fTime);
        public delegate void SkippingAllowedChanged(bool bAllowed);
        public event PlayTimeChanged OnPlayTimeChanged;
        public event SkippingAllowedChanged OnSkippingAllowedChanged;

        public TimelinePreviewEditorBridge(ITimelinePanel timelinePanel, VideoPreviewEx preview, PlaySkipControl playSkipCtrl, Slider volumeSlider, Slider zoomSlider)
        {
            m_fPlayOffset = 0;
            m_Timer = new DispatcherTimer();
            m_LastItems = new Dictionary<long, bool>();
            m_bItemEditorActive = false;

            m_Preview = preview;
            m_Timeline = timelinePanel;
            m_playSkipCtrl = playSkipCtrl;
            m_volumeSlider = volumeSlider;
            m_zoomSlider = zoomSlider;
            m_fScale = 1.0;
            m_SelectedItemForLooping = null;

            m_Timeline.OnCursorPositionChanged += new EventHandler<MovieStudio.TimelinePanel.Events.PositionChangedEventArgs>(m_Timeline_OnCursorPositionChanged);
            m_Timeline.OnUpdateChanged += new EventHandler<MovieStudio.TimelinePanel.Events.OnUpdateEventArgs>(m_Timeline_OnUpdateChanged);
            m_Timeline.OnItemsChanged += new EventHandler(m_Timeline_OnItemsChanged);

            IZoomableTimelinePanel zoomPanel = m_Timeline as IZoomableTimelinePanel;
            if (zoomPanel != null)
                zoomPanel.OnZoomChanged += new EventHandler<MovieStudio.TimelinePanel.Events.ZoomChangedEventArgs>(m_Timeline_OnZoomChanged);

            m_volumeSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(m_volumeSlider_ValueChanged);
            m_zoomSlider.DataContext = timelinePanel;
            m_volumeSlider.Maximum = 1.0d;
            m_volumeSlider.SmallChange = 0.05;
            m_volumeSlider.LargeChange = 0.1;
            // Assigned after the ValueChanged handler is attached, so a stored volume that differs
            // from the slider's current value is pushed into the player and stored again.
            m_volumeSlider.Value = MainWindow.Instance.LoadDefaultPreviewAudioVolume();
            m_zoomSlider.Maximum = 1.0d;
            m_zoomSlider.SmallChange = 0.01;
            m_zoomSlider.LargeChange = 0.1;
            
            m_Preview.OnItemChanged += new VideoPreviewEx.ItemChangedHandler(m_Preview_OnItemChanged);
            m_Preview.OnItemEditorActivated += new VideoPreviewEx.ItemEditorActivated(m_Preview_OnItemEditorActivated);
            m_Preview.OnPlayerStopped += new VideoPreviewEx.PlayerStopped(m_Preview_OnPlayerStopped);
            m_Preview.OnItemItemEditorClosed += new VideoPreviewEx.ItemEditorClosed(m_Preview_OnItemItemEditorClosed);
            m_playSkipCtrl.OnClicked += new PlaySkipControl.ClickedEventHandler(m_playSkipCtrl_OnClicked);

            UpdateButtonStates();
            // No timestamp has been shown yet, so the first refresh is never skipped.
            m_fLastTimeStamp = -1;

            // Sets only the interval; the timer starts with playback.
            RecalcTimerValue(false);
            m_Timer.Tick += new EventHandler(timer_Tick);

        }

        ~TimelinePreviewEditorBridge()
        {
            if (m_Timer != null)
            {
                m_Timer.Stop();
            }
            m_Timer = null;
            m_zoomSlider = null;
            if (m_volumeSlider != null)
            {
                m_volumeSlider.ValueChanged -= new System.Windows.RoutedPropertyChangedEventHandler<double>(m_volumeSlider_ValueChanged);
            }
            m_volumeSlider = null;
            m_playSkipCtrl = null;
            m_Timeline = null;
            m_Preview = null;
            m_LastItems = null;
            m_SelectedItemForLooping = null;
        }

        public void ReleaseEvents()
        {
            // Unsubscribing with new delegate instances works because delegates compare equal by
            // target and method. m_Timeline and m_Preview stay assigned after this call.
            if (m_Timer != null)
            {
                m_Timer.Stop();
                m_Timer = null;
            }
            if (m_volumeSlider != null)
            {
                m_volumeSlider.ValueChanged -= new System.Windows.RoutedPropertyChangedEventHandler<double>(m_volumeSlider_ValueChanged);
                m_volumeSlider = null;
            }
            if (m_playSkipCtrl != null)
            {
                m_playSkipCtrl.OnClicked -= new PlaySkipControl.ClickedEventHandler(m_playSkipCtrl_OnClicked);
                m_playSkipCtrl = null;
            }
            if (m_Timeline != null)
            {
                m_Timeline.OnCursorPositionChanged -= new EventHandler<MovieStudio.TimelinePanel.Events.PositionChangedEventArgs>(m_Timeline_OnCursorPositionChanged);
                m_Timeline.OnUpdateChanged -= new EventHandler<MovieStudio.TimelinePanel.Events.OnUpdateEventArgs>(m_Timeline_OnUpdateChanged);
                m_Timeline.OnItemsChanged -= new EventHandler(m_Timeline_OnItemsChanged);
                IZoomableTimelinePanel zoomPanel = m_Timeline as IZoomableTimelinePanel;
                if (zoomPanel != null)
                    zoomPanel.OnZoomChanged -= new EventHandler<MovieStudio.TimelinePanel.Events.ZoomChangedEventArgs>(m_Timeline_OnZoomChanged);
            }
            if (m_Preview != null)
            {
                m_Preview.OnItemChanged -= new VideoPreviewEx.ItemChangedHandler(m_Preview_OnItemChanged);
                m_Preview.OnItemEditorActivated -= new VideoPreviewEx.ItemEditorActivated(m_Preview_OnItemEditorActivated);
                m_Preview.OnPlayerStopped -= new VideoPreviewEx.PlayerStopped(m_Preview_OnPlayerStopped);
                m_Preview.OnItemItemEditorClosed -= new VideoPreviewEx.ItemEditorClosed(m_Preview_OnItemItemEditorClosed);
            }
        }

        void m_Preview_OnPlayerStopped()
        {
            UpdateButtonStates();
        }

        void m_volumeSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
			// Each change is applied to the player and also written to the stored last-volume
			// setting.
			if (m_Preview != null)
			{
				m_Preview.Volume = e.NewValue;
				MainWindow.Instance.StoreDouble(GlobalDefines.REG_LAST_VOlUME_VALUE, e.NewValue);
			}
			// Focus goes back to the timeline after the slider is used; the play button handler
			// does the same.
			if (m_Timeline != null && m_Timeline is System.Windows.UIElement)
			{
                ((System.Windows.UIElement)m_Timeline).Focus();			
            }
        }

        private void m_Preview_OnItemItemEditorClosed(VideoPreviewEx.VideoPlayMode mode)
        {
            // Resumes normal playback from the cursor when the editor was closed from playing
            // mode.
            if (mode == VideoPreviewEx.VideoPlayMode.vpm_Play)
            {
                Play(m_Timeline.GetCursorPosition());
            }
        }

        void m_Preview_OnItemEditorActivated(bool bActivated)
        {
            // Closing an editor ends any looping playback; while an editor is open, timeline
            // dragging is disabled.
            m_bItemEditorActive = bActivated;
            if (!m_bItemEditorActive)
            {
                m_SelectedItemForLooping = null;
                Stop();
            }
            if (m_Timeline != null)
            {
                m_Timeline.SetDraggingAllowed(!bActivated);
                UpdateButtonStates();
            }
        }

        void m_Preview_OnItemChanged(ItemData item, bool bForceReload)
        {
            // A forced reload restarts playback from the cursor so the player picks up the changed
            // item; otherwise the edited data is only written back to the timeline.
            if (bForceReload)
            {
                if (LoopingModeEnabled())
                {
                    PlayLoopAutoDelta(m_Timeline.GetCursorPosition());
                }
                else
                {
                    Play(m_Timeline.GetCursorPosition());
                }
            }
            else
            {
                if (m_Timeline != null)
                {
                    m_Timeline.UpdateItemData(item);
                }
            }
        }

        void m_playSkipCtrl_OnClicked(object sender, PlaySkipControl.OnClickedEventArgs e)
        {
            // Only the play/pause action is handled; it toggles between stopping and starting, and
            // starts a loop when an effect editor allows it.
            if (e.ClickAction != PlaySkipControl.ClickActions.PlayPause)
            {
                return;
            }
            if (m_Preview == null)
            {
                return;
            }
            if (m_Preview.IsPlaying)
            {
                Stop();
            }
            else
            {
                if (LoopingModeEnabled())
                {
                    PlayLoopAutoDelta(m_Timeline.GetCursorPosition());
                }
                else
                {
                    Play(m_Timeline.GetCursorPosition());
                }
            }
			if (m_Timeline != null && m_Timeline is System.Windows.UIElement)
			{
                ((System.Windows.UIElement)m_Timeline).Focus();			
            }
        }

        private double GetPlayTime()
        {
            // Example: looping around a cursor at 40 s with a 10 s window sets the offset to 30,
            // so player time 5 maps to timeline time 35.
            return m_Preview.GetPlayTime() + m_fPlayOffset;
        }

        public void Stop()
        {
            if (m_Preview == null)
            {
                return;
            }
            if (!m_Preview.IsPlaying)
            {
                return;
            }
            // The timer is stopped first so no tick moves the cursor after the final position is
            // read. The time is read before the player stops, and the cursor handler is then
            // called directly to show the frame at that position.
            m_Timer.Stop();
            double fCurrentTime = GetPlayTime();
            m_Timeline.SetCursorPosition(fCurrentTime, false);
            m_Timeline_OnCursorPositionChanged(null, new MovieStudio.TimelinePanel.Events.PositionChangedEventArgs(fCurrentTime, true));
            m_Preview.Stop();
            UpdateButtonStates();
        }

        void m_Timeline_OnZoomChanged(object sender, MovieStudio.TimelinePanel.Events.ZoomChangedEventArgs e)
        {
            m_fScale = e.Scale;
            // The timer restarts with the new interval only if it was running.
            RecalcTimerValue(true);
        }

        void m_Timeline_OnUpdateChanged(object sender, MovieStudio.TimelinePanel.Events.OnUpdateEventArgs e)
        {
            m_bAddItemInProgress = e.IsUpdateStart;
            ReinitPreviewItems();
        }

        void m_Timeline_OnItemsChanged(object sender, EventArgs e)
        {
            // Restarts playback so the player receives fresh copies of the changed items.
            if (m_Preview.IsPlaying)
            {
                Stop();
                Play(m_Timeline.GetCursorPosition());
            }
        }

        private void UpdateButtonStates()
        {
            if (m_Preview == null)
                return;
            bool bIsStopped = false;
            if (m_Preview.IsPlaying)
            {
                m_playSkipCtrl.PlayButtonText = Ash_Lang2.Interop.Lang._("MovieStudio.Classes.TimelineBridges.TimelinePreviewEditorBridge.Pause", "Pause");
                m_playSkipCtrl.IsPlaying = true;
            }
            else
            {
                m_playSkipCtrl.PlayButtonText = Ash_Lang2.Interop.Lang._("MovieStudio.Classes.TimelineBridges.TimelinePreviewEditorBridge.Play", "Play");
                m_playSkipCtrl.IsPlaying = false;
                bIsStopped = true;
            }
            // Skipping is reported as allowed only while stopped.
            if (OnSkippingAllowedChanged != null)
                OnSkippingAllowedChanged(bIsStopped);
        }

        private void RecalcTimerValue(bool bRestartTimer)
        {
            bool wasEnabled = m_Timer.IsEnabled;
            m_Timer.Stop();
            // Worked values: scale 1 gives 500 ms and scale 4 gives 125 ms. Scale 0.03 gives 16666
            // ms, split into 16 s capped to 10 s plus 666 ms, so 10.666 s. The cap applies only to
            // the seconds part.
            int msPlaying = (int)(500 / m_fScale);
            int sPlaying = Math.Min(msPlaying / 1000, 10);
            msPlaying %= 1000;
            this.m_Timer.Interval = new TimeSpan(0, 0, 0, sPlaying, msPlaying);
            // Restarted only when asked, when it was running before and the timeline has items.
            if (bRestartTimer && wasEnabled && m_Timeline.GetItemCount() > 0)
                m_Timer.Start();            
        }

        private void Play(double fTimeStamp)
        {
            // Clearing the last timestamp makes the next refresh happen even at an unchanged
            // cursor.
            m_fLastTimeStamp = -1;
            m_fPlayOffset = 0;
            if (m_Timeline != null && m_Timeline.GetItemCount() > 0)
            {
                List<ItemData> items = m_Timeline.GetAllItems();
                List<ItemData> itemsToPlay = new List<ItemData>();
                foreach (ItemData item in items)
                {
                    // The player receives clones rather than the timeline's own items.
                    itemsToPlay.Add(item.Clone(false));
                }
                // Plays the whole timeline once from fTimeStamp; with an empty timeline, nothing
                // starts and only the buttons are updated.
                m_Preview.LoopContent = false;
                m_Preview.SetDisplayAspect(MainWindow.Instance.Settings.Is169);
                m_Preview.PlayItemDatas(itemsToPlay, fTimeStamp);
                m_Timer.Start();
                // Syncing the slider fires its handler when the value differs, which stores the
                // player's volume.
                m_volumeSlider.Value = m_Preview.Volume;
            }
            UpdateButtonStates();
        }

        /// <summary>
        /// Plays, in a loop, the items around fTimeStamp trimmed to the window [fTimeStamp - limit,
        /// fTimeStamp + limit]. Each copy starts at its offset in the window, and m_fPlayOffset maps
        /// player time back to the timeline.
        /// </summary>
        private void PlayLoopAutoDelta(double fTimeStamp)
        {
            // Window half-width in seconds, from the stored setting (default 10) clamped to 5..30.
            double fSecondsPlayingLimit = Math.Max(5, Math.Min(MainWindow.Instance.LoadInt(GlobalDefines.REG_AUTOSAVE_EFFECTLOOPING_SECONDS, 10), 30));
            m_fPlayOffset = 0;
            List<ItemData> items = m_Timeline.GetTimeLineItemsAtTimeRange(fTimeStamp, fSecondsPlayingLimit);
            List<ItemData> itemsToPlay = new List<ItemData>();
            foreach (ItemData item in items)
            {
                ItemData currentItem = item.Clone(false);
                if (item.UniqueId == this.m_SelectedItemForLooping.UniqueId)
                {
                    // Only the copy of the item being edited gets the empty effects.
                    m_Preview.AddAllEmptyEffectsToItem(currentItem);
                }
                VideoItemData videoItem = currentItem as VideoItemData;
                if (videoItem != null)
                {
                    // Video items are trimmed in source time: the source position at the cursor,
                    // minus or plus the window, bounded by the item's own source span. Example:
                    // cursor 40, window 10, and an item at 20 with source start 2 and duration 30
                    // give source 12 to 32, duration 20, placed at 0 in the loop.
                    double fStartTime = Math.Max(videoItem.VideoStartTime, fTimeStamp - currentItem.StartTime + videoItem.VideoStartTime - fSecondsPlayingLimit);
                    double fEndTime = Math.Min(videoItem.VideoStartTime + videoItem.Duration, fTimeStamp - currentItem.StartTime + videoItem.VideoStartTime + fSecondsPlayingLimit);
                    videoItem.VideoStartTime = fStartTime;
                    videoItem.Duration = fEndTime - fStartTime;
                    videoItem.StartTime = Math.Max(currentItem.StartTime, fTimeStamp - fSecondsPlayingLimit) - Math.Max(0, fTimeStamp - fSecondsPlayingLimit);
                }
                else
                {
                    // Other items are trimmed in timeline time. Example: cursor 40, window 10, and
                    // an item at 35 lasting 20 become 35 to 50, placed at 5 with duration 15.
                    double fStartTime = Math.Max(currentItem.StartTime, fTimeStamp - fSecondsPlayingLimit);
                    double fEndTime = Math.Min(currentItem.StartTime + currentItem.Duration, fTimeStamp + fSecondsPlayingLimit);
                    currentItem.StartTime = fStartTime - Math.Max(0, fTimeStamp - fSecondsPlayingLimit);
                    currentItem.Duration = fEndTime - fStartTime;
                }
                itemsToPlay.Add(currentItem);
            }
            // The loop begins at the window start, or at 0 when the cursor is less than one window
            // from the beginning, so player time plus this offset gives timeline time.
            m_fPlayOffset = Math.Max(0, fTimeStamp - fSecondsPlayingLimit);
            m_Preview.LoopContent = true;
            m_Preview.SetDisplayAspect(MainWindow.Instance.Settings.Is169);
            m_Preview.PlayItemDatas(itemsToPlay, 0);
            m_Timer.Start();
            m_volumeSlider.Value = m_Preview.Volume;
            UpdateButtonStates();
        }

        private void ReinitPreviewItems()
        {
            // Refreshes the preview at the cursor once a timeline update has finished; nothing is
            // redrawn during the update.
            if (m_bAddItemInProgress || m_Timeline == null)
                return;            
            double fCurrentTimeStamp = m_Timeline.GetCursorPosition();
            List<ItemData> items = m_Timeline.GetItemsAtTimestamp(fCurrentTimeStamp);
            UpdateItemsAtTimeStamp(fCurrentTimeStamp, items, false);
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            if (m_Preview == null)
            {
                return;
            }
            double fCurrentTime = GetPlayTime();
            // A time of about zero is ignored, leaving the cursor where it is.
            if (Math.Abs(fCurrentTime) < 0.00001)
            {
                return;
            }
            m_Timeline.SetCursorPosition(fCurrentTime, false);
            if (OnPlayTimeChanged != null)
                OnPlayTimeChanged(fCurrentTime);
        }

        private void UpdateItemsAtTimeStamp(double fTimeStamp, List<ItemData> items, bool bForceItemReselection)
        {
            if (m_LastItems == null || m_Preview == null)
                return;
            // The same state means the same timestamp and the same set of item ids: equal counts,
            // with every id found in the previous set. Example: two calls at 12.5 with items {7,
            // 9} and then {9, 7} skip the second refresh.
            bool bSameState = (m_fLastTimeStamp == fTimeStamp) && (items.Count == m_LastItems.Count);
            if (bSameState)
            {
                foreach (ItemData item in items)
                {
                    if (!m_LastItems.ContainsKey(item.UniqueId))
                    {
                        bSameState = false;
                        break;
                    }
                }
            }
            if (bSameState)
                return;
            m_LastItems.Clear();
            foreach (ItemData item in items)
            {
                m_LastItems[item.UniqueId] = true;
            }
            // Showing a frame stops the play timer and updates the buttons.
            m_Timer.Stop();
            UpdateButtonStates();
            if (bForceItemReselection)
            {
                m_Preview.PrepareItemReselection();
            }
            m_fLastTimeStamp = fTimeStamp;
            // Measured before ShowImageAtTime: when the player time has not passed fTimeStamp, the
            // player is left paused on the shown frame; otherwise it is stopped.
            bool bIsPaused = (GetPlayTime() - fTimeStamp) < 0.00001;
            m_Preview.ShowImageAtTime(fTimeStamp, items, bForceItemReselection);
            if (OnPlayTimeChanged != null)
                OnPlayTimeChanged(fTimeStamp);
            if (bIsPaused)
            {
                m_Preview.Pause();
            }
            else
            {
                m_Preview.Stop();
            }
        }

        void m_Timeline_OnCursorPositionChanged(object sender, MovieStudio.TimelinePanel.Events.PositionChangedEventArgs e)
        {
            if (m_Preview == null)
            {
                return;
            }
            m_Preview.Stop();
            UpdateButtonStates();
            long selItemId = m_Preview.GetSelectedItemId();
            List<ItemData> aItems = m_Timeline.GetItemsAtTimestamp(e.Position);
            // With no item selected in the preview, any position is accepted.
            if (selItemId == 0)
            {
                UpdateItemsAtTimeStamp(e.Position, aItems, false);
                e.IsPositionOk = true;
                return;
            }
            // The selected item is not under the new position; the move is allowed only if its
            // edits are saved, in which case the editor returns to normal mode.
            if (utils.FindItemInList(selItemId, aItems) < 0)
            {
                if (m_Preview.CheckItemSaved())
                {
                    m_Preview.SetEditorMode(VideoPreviewEx.VideoEditorMode.vem_Normal, null, VideoPreviewEx.VideoPlayMode.vpm_DontCare);
                    UpdateItemsAtTimeStamp(e.Position, aItems, false);
                    e.IsPositionOk = true;
                    return;
                }
                // Not saved yet
                m_Timeline.SetCursorPosition(m_fLastTimeStamp, false);
                e.IsPositionOk = false;
                return;
            }
            // The selected item is still under the cursor, so true is passed and
            // PrepareItemReselection runs before the frame is shown.
            UpdateItemsAtTimeStamp(e.Position, aItems, true);
            e.IsPositionOk = true;
        }

        private bool LoopingModeEnabled()
        {
            if (m_Preview == null)
                return false;
            // Looping needs the stored setting switched on (default 1, enabled) and one of the
            // four effect or subtitle editor modes.
            return 
                (MainWindow.Instance.LoadInt(GlobalDefines.REG_EFFECTLOOPING_ENABLED, 1) != 0) &&
                (m_Preview.GetEditorMode() == VideoPreviewEx.VideoEditorMode.vem_AllVideoEffects ||
                m_Preview.GetEditorMode() == VideoPreviewEx.VideoEditorMode.vem_Subtitles ||
                m_Preview.GetEditorMode() == VideoPreviewEx.VideoEditorMode.vem_VideoColor ||
                m_Preview.GetEditorMode() == VideoPreviewEx.VideoEditorMode.vem_VideoSharpen);
        }

        public bool CheckForItemActionAllowedAndPreparePlayMode(VideoPreviewEx.VideoEditorMode Mode, ItemData SelectedItem, double fTimeOnItem, ref VideoPreviewEx.VideoPlayMode OldPlayMode)
        {
            // OldPlayMode is always overwritten; it stays DontCare when there is no preview or the
            // preview is already in the requested mode for this item.
            OldPlayMode = VideoPreviewEx.VideoPlayMode.vpm_DontCare;
            if (m_Preview == null)
                return false;
            if (m_Preview.IsSameEditorMode(Mode, SelectedItem))
                return true;
            if (m_Preview.IsPlaying)
            {
                OldPlayMode = VideoPreviewEx.VideoPlayMode.vpm_Play;
                m_Preview.Stop();
                UpdateButtonStates();
            }
            else
            {
                OldPlayMode = VideoPreviewEx.VideoPlayMode.vpm_Pause;
            }
            // Looping is turned off before the switch; the earlier play state is reported through
            // OldPlayMode.
            m_Preview.LoopContent = false;
            if (m_Preview.CheckItemSaved())
            {
                if (SelectedItem != null)
                {
                    // A time outside the item jumps to 5 s into it, or to its end if that comes
                    // first. Example: an item at 12 lasting 3 gives min(17, EndTime).
                    if (fTimeOnItem < 0 || fTimeOnItem > SelectedItem.Duration)
                    {
                        double newTime = Math.Min(SelectedItem.StartTime + 5, SelectedItem.EndTime);
                        m_Timeline.SetCursorPosition(newTime, false);
                        UpdateItemsAtTimeStamp(newTime, m_Timeline.GetItemsAtTimestamp(newTime), false);
                    }
                    else
                    {
                        double newTime = SelectedItem.StartTime + fTimeOnItem;
                        if (utils.IsDoubleNotEqual(m_Timeline.GetCursorPosition(), newTime))
                        {
                            m_Timeline.SetCursorPosition(newTime, false);
                        }
                        UpdateItemsAtTimeStamp(newTime, m_Timeline.GetItemsAtTimestamp(newTime), false);
                    }
                }
                return true;
            }
            // Unsaved changes block the action; playback stays stopped and the cursor does not
            // move.
            return false;
        }

        public bool SetEditorMode(VideoPreviewEx.VideoEditorMode Mode, ItemData SelectedItem, VideoPreviewEx.VideoPlayMode modeAfterEdit)
        {
            // Cleared first, so a loop item is kept only for the modes below.
            m_SelectedItemForLooping = null;
            if (m_Preview == null)
                return true;
            bool bResult = m_Preview.SetEditorMode(Mode, SelectedItem, modeAfterEdit);
            if (Mode == VideoPreviewEx.VideoEditorMode.vem_AllVideoEffects ||
                Mode == VideoPreviewEx.VideoEditorMode.vem_VideoColor ||
                Mode == VideoPreviewEx.VideoEditorMode.vem_VideoSharpen ||
                Mode == VideoPreviewEx.VideoEditorMode.vem_Subtitles)
            {
                // The item is stored before PlayLoopAutoDelta, which reads its id; looping starts
                // at the current cursor.
                if (MainWindow.Instance.LoadInt(GlobalDefines.REG_EFFECTLOOPING_ENABLED, 1) != 0)
                {
                    m_SelectedItemForLooping = SelectedItem;
                    double fCurrentTime = m_Timeline.GetCursorPosition();
                    PlayLoopAutoDelta(fCurrentTime);
                }
            }
            // The preview's own result is returned whether or not looping started; with no
            // preview, the result is true.
            return bResult;
        }
    }
}
