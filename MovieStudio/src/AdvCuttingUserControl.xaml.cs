/*
 * Hosts a video cutting editor made of a timeline panel of cuts, a preview player, play/skip
 * buttons and four time read-outs. Init builds a TimelinePreviewCuttingBridge between the panel
 * and the player, subscribes to the panel's events and puts the item on the timeline. DeInit
 * detaches those handlers and releases the bridge and player. Cursor moves, selection changes,
 * skips and play-time ticks from the bridge all funnel into HandleUpdateTimes, which refreshes the
 * timestamp field and the labels. Cut changes and undo/redo clicks are re-raised as this control's
 * own events, and cursor-move availability is published through two properties with
 * PropertyChanged.
 */
using MovieStudio.Classes;
using MovieStudio.Classes.TimelineBridges;
using MovieStudio.Controls;
using MovieStudio.Interop.ItemData;
using MovieStudio.TimelinePanel;
using MovieStudio.TimelinePanel.Events;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace MovieStudio
{
    public partial class AdvCuttingUserControl : BaseUserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Created by Init and set back to null by DeInit; DeInit and Stop use its null state to
        /// tell whether the player side is live, and the numpad shortcuts call it directly, so they
        /// need Init to have run.
        /// </summary>
        private TimelinePreviewCuttingBridge m_TimelineBridge;
        /// <summary>
        /// Re-raised from the panel's own cuttings-changed event, passing the panel's event args
        /// through but with this control as the sender.
        /// </summary>
        public event EventHandler OnCuttingsChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Cached from the panel's cutting-enabled event and read back through
        /// StartMoveCuttingEnabled and EndMoveCuttingEnabled.
        /// </summary>
        private bool m_bStartCutMoveIsPossible;
        private bool m_bEndCutMoveIsPossible;

        /// <summary>
        /// Loaded and MouseLeave are hooked here rather than in Init, so they take effect even if
        /// Init is never called.
        /// </summary>
        public AdvCuttingUserControl()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(AdvCuttingUserControl_Loaded);
            this.MouseLeave += new MouseEventHandler(AdvCuttingUserControl_MouseLeave);
        }

        private void AdvCuttingUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The timestamp panel gets an empty label and a localized tooltip for its goto button
            // once the control has loaded.
            TimestampStackPanel.Label = "";
            TimestampStackPanel.GotoButtonToolTip = Ash_Lang2.Interop.Lang.@_("MovieStudio.AdvCuttigUserControl.SkipToTime", "Skip to timestamp");
        }

        private void AdvCuttingUserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            // Setting the application-wide override to null returns the pointer to normal cursors
            // once it leaves this control.
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Prepares the editor for one video item; the preview is loaded with skin and effects
        /// folders supplied by the main window before the bridge is built over it.
        /// </summary>
        public void Init(VideoItemData itemData, bool bEnableUndoRedo)
        {
            VideoPreview.Init(itemData.URI, MainWindow.Instance.GetPreviewSkinPathUri(), MainWindow.Instance.GetEffectsPrimaryFolder(), MainWindow.Instance.GetEffectsSecondaryFolder());

            //hook into timeline panel and player
            m_TimelineBridge = new TimelinePreviewCuttingBridge(itemData, cuttingTimelinePanel, VideoPreview, playSkipCtrl, volumeSlider, zoomSlider);
            // Play-time ticks from the bridge keep the time read-outs current during playback.
            m_TimelineBridge.OnPlayTimeChanged += new TimelinePreviewCuttingBridge.PlayTimeChanged(m_TimelineBridge_OnPlayTimeChanged);


            // Collapsed rather than hidden, so disabled undo/redo buttons take no layout space.
            UndoButton.Visibility = bEnableUndoRedo ? Visibility.Visible : Visibility.Collapsed;
            RedoButton.Visibility = bEnableUndoRedo ? Visibility.Visible : Visibility.Collapsed;


            // Each handler is a method on this control, so every panel event ends in
            // HandleUpdateTimes, a forwarded event or a property change.
            cuttingTimelinePanel.OnSkipToTime += new EventHandler<SkipToTimeEventArgs>(cuttingTimelinePanel_OnSkipToTime);
            cuttingTimelinePanel.OnCursorPositionChanged += new EventHandler<CuttingPositionChangedEventArgs>(cuttingTimelinePanel_OnCursorPositionChanged);
            cuttingTimelinePanel.OnSelectedControlChanged += new EventHandler<SelectedCutControlChangedEventArgs>(cuttingTimelinePanel_OnSelectedControlChanged);
            cuttingTimelinePanel.OnCuttingsChanged += new EventHandler(cuttingTimelinePanel_OnCuttingsChanged);
            cuttingTimelinePanel.OnCuttingControlEnabledChanged += new EventHandler<CuttingEnabledChangedEventArgs>(CuttingTimelinePanel_OnCuttingEnabledChanged);

            //create cutting item
            cuttingTimelinePanel.SetItem(TimelineItemFactory.CreateItemFromItemData(itemData, false), 0);

            // New Cut starts disabled; the cursor-position handler enables it only when the panel
            // reports it as allowed.
            btnNewCut.IsEnabled = false;
        }

        /// <summary>
        /// Returns at once if Init never ran or DeInit already ran, so a repeated call does
        /// nothing.
        /// </summary>
        public void DeInit()
        {
            if (m_TimelineBridge == null)
                return;

            cuttingTimelinePanel.OnSkipToTime -= new EventHandler<SkipToTimeEventArgs>(cuttingTimelinePanel_OnSkipToTime);
            cuttingTimelinePanel.OnCursorPositionChanged -= new EventHandler<CuttingPositionChangedEventArgs>(cuttingTimelinePanel_OnCursorPositionChanged);
            cuttingTimelinePanel.OnSelectedControlChanged -= new EventHandler<SelectedCutControlChangedEventArgs>(cuttingTimelinePanel_OnSelectedControlChanged);
            cuttingTimelinePanel.OnCuttingsChanged -= new EventHandler(cuttingTimelinePanel_OnCuttingsChanged);

            // The bridge is stopped before its events are released, and then the player is stopped
            // and deinitialised.
            m_TimelineBridge.Stop();
            m_TimelineBridge.ReleaseEvents();

            VideoPreview.Stop();
            VideoPreview.Deinit();

            // Clearing the reference is what marks the control as torn down for Stop and for any
            // later DeInit.
            m_TimelineBridge = null;
        }

        /// <summary>
        /// Does nothing before Init or after DeInit, because the bridge is null then.
        /// </summary>
        public void Stop()
        {
            if (m_TimelineBridge != null)
                m_TimelineBridge.Stop();
        }

        private void cuttingTimelinePanel_OnCuttingsChanged(object sender, EventArgs e)
        {
            if (OnCuttingsChanged != null)
                OnCuttingsChanged(this, e);
        }

        private void cuttingTimelinePanel_OnSelectedControlChanged(object sender, SelectedCutControlChangedEventArgs e)
        {
            // A newly selected cut control reports a time, which is used to refresh the read-outs.
            HandleUpdateTimes(e.Time);
        }

        void cuttingTimelinePanel_OnCursorPositionChanged(object sender, CuttingPositionChangedEventArgs e)
        {
            // Both flags must be true. For example, a visible cut where the panel says no new cut
            // is possible leaves the button disabled.
            btnNewCut.IsEnabled = e.IsCutVisible && e.NewCutIsPossible;
            playSkipCtrl.SetPlayPauseEnabled(e.CanPlay);

            HandleUpdateTimes(e.Position);
        }
        /// <summary>
        /// Command names registered here must match the case labels in doExecuteShortCut exactly,
        /// because that switch is how each key is dispatched.
        /// </summary>
        protected override void doInitShortCuts()
        {
            AddShortCut(new KeyGesture(Key.Space), "Space");

            AddShortCut(new KeyGesture(Key.Right), "Right");
            AddShortCut(new KeyGesture(Key.Left), "Left");
            AddShortCut(new KeyGesture(Key.Up), "Up");
            AddShortCut(new KeyGesture(Key.Down), "Down");
            AddShortCut(new KeyGesture(Key.NumPad1), "NumPad1");
            AddShortCut(new KeyGesture(Key.NumPad3), "NumPad3");
            AddShortCut(new KeyGesture(Key.NumPad4), "NumPad4");
            AddShortCut(new KeyGesture(Key.NumPad6), "NumPad6");
            AddShortCut(new KeyGesture(Key.NumPad7), "NumPad7");
            AddShortCut(new KeyGesture(Key.NumPad9), "NumPad9");
            AddShortCut(new KeyGesture(Key.Tab), "Tab");
        }

        /// <summary>
        /// A command is refused when this control did not register it or when keyboard focus is
        /// outside the timeline panel, so these keys act on the cutting timeline only while it has
        /// focus.
        /// </summary>
        private bool IsCommandCurrentlyDenied(string sCommand)
        {
            return (!isRegisteredShortCutCommand(sCommand)
                || !cuttingTimelinePanel.IsKeyboardFocusWithin);
        }

        /// <summary>
        /// Returns true for the frame and second skips. Tab and Space perform their action but
        /// return false, and unknown names fall to the base class.
        /// </summary>
        protected override bool doExecuteShortCut(string sCommand)
        {
            if (IsCommandCurrentlyDenied(sCommand))
                return false;

            bool bValid = false;
            switch (sCommand)
            {
                // Arrow keys step the panel by frames: Right and Left move one frame, Up and Down
                // move fifteen.
                case "Right":
                    cuttingTimelinePanel.SkipXFrames(1, true);
                    bValid = true;
                    break;
                case "Left":
                    cuttingTimelinePanel.SkipXFrames(-1, true);
                    bValid = true;
                    break;
                case "Tab":
                    cuttingTimelinePanel.SelectNextCursor();
                    break;
                case "Up":
                    cuttingTimelinePanel.SkipXFrames(15, true);
                    bValid = true;
                    break;
                case "Down":
                    cuttingTimelinePanel.SkipXFrames(-15, true);
                    bValid = true;
                    break;
                case "Space":
                    playSkipCtrl.EmulateClick(PlaySkipControl.ClickActions.PlayPause);
                    break;
                // Numpad keys skip by seconds through the bridge rather than the panel: 1/3 move
                // one second, 4/6 move 15 and 7/9 move 60, with the left-hand key of each pair
                // going backward.
                case "NumPad1":
                    m_TimelineBridge.SkipXSeconds(-1);
                    bValid = true;
                    break;
                case "NumPad3":
                    m_TimelineBridge.SkipXSeconds(1);
                    bValid = true;
                    break;
                case "NumPad4":
                    m_TimelineBridge.SkipXSeconds(-15);
                    bValid = true;
                    break;
                case "NumPad6":
                    m_TimelineBridge.SkipXSeconds(15);
                    bValid = true;
                    break;
                case "NumPad7":
                    m_TimelineBridge.SkipXSeconds(-60);
                    bValid = true;
                    break;
                case "NumPad9":
                    m_TimelineBridge.SkipXSeconds(60);
                    bValid = true;
                    break;
                default:
                    return base.doExecuteShortCut(sCommand);
            }

            return bValid;
        }

        /// <summary>
        /// PlayPause is ignored here, while the four skip buttons use the same frame steps as the
        /// arrow keys (±1, ±15).
        /// </summary>
        private void playSkipCtrl_Clicked(object sender, PlaySkipControl.OnClickedEventArgs e)
        {
            switch (e.ClickAction)
            {
                case PlaySkipControl.ClickActions.PlayPause:
                    return;
                case PlaySkipControl.ClickActions.Skip1_Backward:
                    cuttingTimelinePanel.SkipXFrames(-1, true);
                    break;
                case PlaySkipControl.ClickActions.Skip1_Forward:
                    cuttingTimelinePanel.SkipXFrames(1, true);
                    break;
                case PlaySkipControl.ClickActions.Skip15_Backward:
                    cuttingTimelinePanel.SkipXFrames(-15, true);
                    break;
                case PlaySkipControl.ClickActions.Skip15_Forward:
                    cuttingTimelinePanel.SkipXFrames(15, true);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The start-time and end-time buttons move the selection to the previous or next cursor;
        /// they do not set a time themselves.
        /// </summary>
        private void StartTime_Click(object sender, RoutedEventArgs e)
        {
            cuttingTimelinePanel.SelectPrevCursor();
        }

        private void NewCut_Click(object sender, RoutedEventArgs e)
        {
            cuttingTimelinePanel.AutoInsertNewCut();
        }

        private void Endtime_Click(object sender, RoutedEventArgs e)
        {
            cuttingTimelinePanel.SelectNextCursor();
        }

        /// <summary>
        /// Redo and undo are not performed here; the click is only forwarded to subscribers of the
        /// matching event.
        /// </summary>
        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            if (this.OnRedoButtonClicked != null)
                this.OnRedoButtonClicked(this, new EventArgs());
        }

        public event EventHandler OnRedoButtonClicked;

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            if (this.OnUndoButtonClicked != null)
                this.OnUndoButtonClicked(this, new EventArgs());
        }

        public event EventHandler OnUndoButtonClicked;

        /// <summary>
        /// Jumps the panel to the timestamp currently entered in the timestamp panel.
        /// </summary>
        private void Goto_Click(object sender, EventArgs e)
        {
            cuttingTimelinePanel.GotoTime(this.TimestampStackPanel.Timestamp);
        }

        /// <summary>
        /// Only the timestamp panel receives fTime; the four labels are always recomputed from the
        /// panel's current totals, whatever time was passed in.
        /// </summary>
        private void HandleUpdateTimes(double fTime)
        {
            TimestampStackPanel.HandleUpdateTimes(fTime, false);

            // tb1 to tb4 show, in order, the struct fields as named: original movie time, selected
            // cut time, total cutting time and remaining movie time.
            AdvCuttingTimelinePanel.TimesStruct timesStruct = cuttingTimelinePanel.GetTimesStruct();
            tb1.Text = utils.FormatTimeString(timesStruct.fOriginalMovieTime);
            tb2.Text = utils.FormatTimeString(timesStruct.fSelectedCutTime);
            tb3.Text = utils.FormatTimeString(timesStruct.fTotalCuttingTime);
            tb4.Text = utils.FormatTimeString(timesStruct.fRemainingMovieTime);
        }

        private void cuttingTimelinePanel_OnSkipToTime(object sender, SkipToTimeEventArgs e)
        {
            HandleUpdateTimes(e.Time);
        }

        private void m_TimelineBridge_OnPlayTimeChanged(double fTime)
        {
            HandleUpdateTimes(fTime);
        }
        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            cuttingTimelinePanel.RemoveSelectedCut();
        }

        private void MoveToStart_Click(object sender, RoutedEventArgs e)
        {
            cuttingTimelinePanel.MoveCutToCursor(true);
        }

        private void MoveToEnd_Click(object sender, RoutedEventArgs e)
        {
            cuttingTimelinePanel.MoveCutToCursor(false);
        }

        /// <summary>
        /// Read-only, and changed only by the panel's cutting-enabled event, which raises
        /// PropertyChanged for this property.
        /// </summary>
        public bool StartMoveCuttingEnabled
        {
            get { return m_bStartCutMoveIsPossible; }
        }
        public bool EndMoveCuttingEnabled
        {
            get { return m_bEndCutMoveIsPossible; }
        }

        private void CuttingTimelinePanel_OnCuttingEnabledChanged(object sender, CuttingEnabledChangedEventArgs e)
        {
            // Both notifications are raised on every event, even when a value did not change.
            m_bStartCutMoveIsPossible = e.StartCursorEnabled;
            m_bEndCutMoveIsPossible = e.EndCursorEnabled;
            firePropertyChanged("StartMoveCuttingEnabled");
            firePropertyChanged("EndMoveCuttingEnabled");
        }

        private void firePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
