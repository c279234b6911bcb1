/*
 * Shows a video item in a modal dialog where the user picks the time at which to split it.
 * HandleShowModal loads the item's URI into the preview, links the timeline panel, preview and
 * controls through a TimelinePreviewCuttingBridge, gives the panel a clone of the item in
 * splitting mode, and then blocks in ShowDialog. Arrow-key shortcuts, the play/skip buttons and
 * the goto button move the panel by frames or to a typed time, while events from the panel and the
 * bridge keep the timestamp box in step. OK stores the panel's VideoStartTime as the result; any
 * other way of closing leaves it at -1.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using MovieStudio.Interop.ItemData;
using MovieStudio.Classes.TimelineBridges;
using MovieStudio.TimelinePanel.Events;
using Ash_Lang2.Interop;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for ItemSplittingDialog.xaml
    /// </summary>
    public partial class ItemSplittingDialog : MovieStudio.Dialogs.BaseWindow
    {
        // m_TimelineBridge.ReleaseEvents in
        // HandleShowModal must be called _after_ CuttingTimelinePanel.SetItem, because otherwise will a crash happen within
        // RefreshTimelineControls (but the crash is an exception that happens using the multi-threaded decoding...)
        // this isn't a perfect solution: all components should keep a strong reference to the bridge but then the releasing
        // would keep the same, so we let things here exactly as they were, only ensure that the events are kept as long as
        // we need them
        private TimelinePreviewCuttingBridge m_TimelineBridge;

        public ItemSplittingDialog ()
        {
            InitializeComponent();

            // when all measures were done
            Loaded += new RoutedEventHandler(ItemSplittingDialog_Loaded);
        }

        void ItemSplittingDialog_Loaded (object sender, RoutedEventArgs e)
        {
            // init title
            title.Data.Title = Lang._("MovieStudio.ItemSplittingDialog.header.Title", "Split movie");
            title.Data.Description =
                Lang._( "MovieStudio.ItemSplittingDialog.header.Description",
                        "Select the timestamp on which you want to split your movie into two pieces");

            // try to show the whole movie
            CuttingTimelinePanel.ZoomToFit(1);

            // init timestamp textboxes
            TimestampStackPanel.Label = Lang._("MovieStudio.AdvCuttigUserControl.PositionLabel", "Position:");
            TimestampStackPanel.GotoButtonToolTip = Lang._("MovieStudio.ItemSplittingDialog.SkipToTime", "Skip to timestamp");
        }

        /// <summary>
        /// Records the exception when the preview fails to load the video.
        /// </summary>
        static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// -1 means no split was chosen; it is reset at the start of each call so the result of an
        /// earlier OK cannot carry over.
        /// </summary>
        private double m_fResult = -1;

        /// <summary>
        /// Returns -1 if the item is not a VideoItemData, if preview initialisation throws, or if
        /// the dialog closes without OK; otherwise it returns the chosen split time.
        /// </summary>
        public double HandleShowModal (ItemData itemData, double fTimeOnItem)
        {
            m_fResult = -1;

            VideoItemData MovieItemData = itemData as VideoItemData;
            if (MovieItemData == null)
            {
                return -1;
            }

            try
            {
                VideoPreview.Init(MovieItemData.URI, MainWindow.Instance.GetPreviewSkinPathUri(), MainWindow.Instance.GetEffectsPrimaryFolder(), MainWindow.Instance.GetEffectsSecondaryFolder());
            }
            catch (Exception exc)
            {
                log.Exception(exc);
                return -1;
            }

            m_TimelineBridge = new TimelinePreviewCuttingBridge ( MovieItemData, CuttingTimelinePanel,
                                                                    VideoPreview, playSkipCtrl, volumeSlider, zoomSlider);
            // Play-time changes from the bridge update the timestamp box while the video plays.
            m_TimelineBridge.OnPlayTimeChanged += m_TimelineBridge_OnPlayTimeChanged;

            CuttingTimelinePanel.SetMode( MovieStudio.TimelinePanel.AdvCuttingTimelinePanel.CuttingMode.md_Splitting);

            var item = MovieStudio.TimelinePanel.TimelineItemFactory.CreateItemFromItemData(itemData.Clone(false), false);
            double fTime = 0;
            // The start time is used only if it lies in (0, Duration]: with Duration 10, a value
            // of 10 is kept, while 0 or 12 fall back to 0.
            if ((fTimeOnItem > 0) && (fTimeOnItem <= itemData.Duration))
            {
                fTime = fTimeOnItem;
            }
            CuttingTimelinePanel.SetItem(item, fTime);
            CuttingTimelinePanel.OnSkipToTime += CuttingTimelinePanel_OnSkipToTime;
            CuttingTimelinePanel.OnSelectedControlChanged += CuttingTimelinePanel_OnSelectedControlChanged;

            // The shortcuts are registered on each call, just before the dialog is shown.
            InitShortCuts();

            CuttingTimelinePanel.GotoTime(fTime);

            // ShowDialog blocks until OK, Cancel or the window's close sets m_fResult or leaves it
            // at -1; the preview is stopped afterwards.
            ShowDialog();

            VideoPreview.Stop();

            m_TimelineBridge.ReleaseEvents();

            return m_fResult;
        }

        /// <summary>
        /// Selecting a cut control reuses the skip-to-time handler, so the timestamp box shows that
        /// control's time.
        /// </summary>
        private void CuttingTimelinePanel_OnSelectedControlChanged(object sender, SelectedCutControlChangedEventArgs e)
        {
            CuttingTimelinePanel_OnSkipToTime(this, new SkipToTimeEventArgs(e.Time));
        }

        private void InitShortCuts ()
        {
            // The command strings must match the case labels in doExecuteShortCut, which turn them
            // into one-frame steps.
            AddShortCut(new KeyGesture(Key.Right), "Right");
            AddShortCut(new KeyGesture(Key.Left), "Left");
        }

        protected override bool doExecuteShortCut(string sCommand)
        {
            // !!! NEVER use AddDelayedShortCut to do a step, it is for reacting on changed somewhere
            //     it would mess up the frame to timestamp conversions
            switch (sCommand)
            {
                case "Right":
                    CuttingTimelinePanel.SkipXFrames(1, true);
                    return true;
                case "Left":
                    CuttingTimelinePanel.SkipXFrames(-1, true);
                    return true;
            }

            // Commands other than "Right" and "Left" fall through to the base window's shortcut
            // handling.
            return base.doExecuteShortCut(sCommand);
        }

        private void playSkipCtrl_Clicked(object sender, MovieStudio.Controls.PlaySkipControl.OnClickedEventArgs e)
        {
            // The buttons step one frame or fifteen frames in either direction; any other click
            // action is ignored.
            switch (e.ClickAction)
            {
                case MovieStudio.Controls.PlaySkipControl.ClickActions.Skip1_Backward:
                    CuttingTimelinePanel.SkipXFrames(-1, true);
                    break;
                case MovieStudio.Controls.PlaySkipControl.ClickActions.Skip1_Forward:
                    CuttingTimelinePanel.SkipXFrames(1, true);
                    break;
                case MovieStudio.Controls.PlaySkipControl.ClickActions.Skip15_Backward:
                    CuttingTimelinePanel.SkipXFrames(-15, true);
                    break;
                case MovieStudio.Controls.PlaySkipControl.ClickActions.Skip15_Forward:
                    CuttingTimelinePanel.SkipXFrames(15, true);
                    break;
            }
        }

        /// <summary>
        /// Moves the panel to the time typed in the timestamp box.
        /// </summary>
        private void Goto_Click(object sender, EventArgs e)
        {
            double fTime = TimestampStackPanel.Timestamp;
            CuttingTimelinePanel.GotoTime(fTime);
        }

        /// <summary>
        /// Updates the box with HandleUpdateTimes, the same call that the bridge's play-time
        /// handler below uses.
        /// </summary>
        private void CuttingTimelinePanel_OnSkipToTime(object sender, SkipToTimeEventArgs e)
        {
            TimestampStackPanel.HandleUpdateTimes(e.Time, false);
        }

        private void m_TimelineBridge_OnPlayTimeChanged(double fTime)
        {
            TimestampStackPanel.HandleUpdateTimes(fTime, false);
        }

        /// <summary>
        /// Both key handlers forward to the shared time-edit check and differ only in their last
        /// argument, 2 or 3.
        /// </summary>
        private void Textbox_PreviewKeyDown2(object sender, KeyEventArgs e)
        {
            MovieStudio.Classes.utils.CheckKeyDownTimeEdit(e, sender as TextBox, 2);
        }

        private void Textbox_PreviewKeyDown3(object sender, KeyEventArgs e)
        {
            MovieStudio.Classes.utils.CheckKeyDownTimeEdit(e, sender as TextBox, 3);
        }

        private void Button_HelpClick(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance.ShowHelp(IntPtr.Zero, MovieStudio.Classes.GlobalDefines.HelpIDItemSplittingDialog);
        }

        private void Button_OKClick(object sender, RoutedEventArgs e)
        {
            // The split point is the panel's VideoStartTime at the moment OK is pressed; Close
            // then lets HandleShowModal return it.
            m_fResult = CuttingTimelinePanel.VideoStartTime;

            this.Close();
        }

        private void Button_CancelClick(object sender, RoutedEventArgs e)
        {
            // Cancel leaves m_fResult unchanged, so HandleShowModal returns -1.
            this.Close();
        }
    }
}
