/*
 * A modal WPF dialog for trimming the start and end of a video item on a cutting timeline, with a
 * live preview. HandleShowModal sets up the preview, a bridge to the playback controls, the
 * timeline item and its event handlers, then blocks while the dialog is shown. On OK it writes the
 * new source start and duration back into the item, and in every case it tears the setup down
 * afterwards. Timeline events update the timestamp panel and the play button. Changes to whether
 * each cursor is enabled are exposed through two bindable properties that raise PropertyChanged.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.ComponentModel;

using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Ash_Lang2.Interop;

using MovieStudio.Interop.ItemData;
using MovieStudio.TimelinePanel;
using MovieStudio.Dialogs;
using MovieStudio.Classes.TimelineBridges;
using MovieStudio.TimelinePanel.Events;
using MovieStudio.Controls;
namespace MovieStudio
{
	public partial class ItemCuttingStartEndDialog : BaseWindow, INotifyPropertyChanged
	{
		private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

		/// <summary>
		/// Initializes a new instance of the ItemCuttingStartEndDialog class.
		/// </summary>
		public ItemCuttingStartEndDialog(string sHelpTopic)
		{
			this.InitializeComponent();
			HelpTopic = sHelpTopic;
			TopMovableArea = 50;
			Resizable = true;
			ResizeBorderSize = 8;

			// Texts and the zoom are set once the window has loaded, not in the constructor.
			Loaded += new RoutedEventHandler(ItemCuttingStartEndDialog_Loaded);
		}

		private void ItemCuttingStartEndDialog_Loaded(object sender, RoutedEventArgs e)
		{
			title.Data.Title = Lang._("MovieStudio.ItemCuttingStartEndDialog.Header.Title", "Cut start / end of movie");
			title.Data.Description = Lang._("MovieStudio.ItemCuttingStartEndDialog.Header.Description", "Please drag the markers to adjust the start / end of your movie");
			
			CuttingTimelinePanel.ZoomToFit(1);

			TimestampStackPanel.Label = "";
			TimestampStackPanel.GotoButtonToolTip = Lang._("MovieStudio.ItemSplittingDialog.SkipToTime", "Skip to timestamp");
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// Either template part may be missing, so each button is relabelled only when it
			// exists.
			if (m_okButton != null)
			{
				m_okButton.Content = Lang._("MovieStudio.ExtractVideoClips.Header.Title", "Extract video clips");
			}

			if (m_cancelButton != null)
			{
				m_cancelButton.Content = Lang._("MovieStudio.ItemCutingStartEndDialog.Abort", "Abort");
			}
		}

		/// <summary>
		/// Returns true only when the dialog closes with DialogResult true. An item that is not a
		/// VideoItemData returns false without the dialog being shown.
		/// </summary>
		public bool HandleShowModal(ItemData itemData, double fTimeOnItem)
		{
			title.Data.CloseButtonVisibility = Visibility.Visible;
			title.OnCloseClicked += new WizardTitle.OnCloseClickedHandler(HandleOnCloseClicked);

			VideoItemData videoItemData = itemData as VideoItemData;

			if (videoItemData == null)
			{
				return false;
			}

			VideoPreview.Init(videoItemData.URI, MainWindow.Instance.GetPreviewSkinPathUri(), MainWindow.Instance.GetEffectsPrimaryFolder(),
				MainWindow.Instance.GetEffectsSecondaryFolder());

			TimelinePreviewCuttingBridge bridge = new TimelinePreviewCuttingBridge(videoItemData, CuttingTimelinePanel, VideoPreview, playSkipCtrl, volumeSlider, zoomSlider);

			CuttingTimelinePanel.SetMode(AdvCuttingTimelinePanel.CuttingMode.md_StartEnd);
			// The item's original StartTime is kept here and written back on commit, so accepting
			// the cut changes only VideoStartTime and Duration.
			m_OldStartTime = itemData.StartTime;
			// fTimeOnItem counts from the item's visible start, so VideoStartTime is added to turn
			// it into source time. For example, an item already trimmed to start at 10 s with
			// fTimeOnItem of 2 s puts the cursor at 12 s in the source.
			CuttingTimelinePanel.SetItem(TimelineItemFactory.CreateItemFromItemData(itemData, false), (fTimeOnItem + videoItemData.VideoStartTime));
			CuttingTimelinePanel.OnSkipToTime += new EventHandler<SkipToTimeEventArgs>(cuttingTimelinePanel_OnSkipToTime);
			CuttingTimelinePanel.OnCursorPositionChanged += new EventHandler<CuttingPositionChangedEventArgs>(cuttingTimelinePanel_OnCursorPositionChanged);
			CuttingTimelinePanel.OnSelectedControlChanged += new EventHandler<SelectedCutControlChangedEventArgs>(CuttingTimelinePanel_OnSelectedControlChanged);
			CuttingTimelinePanel.OnCuttingControlEnabledChanged += new EventHandler<CuttingEnabledChangedEventArgs>(CuttingTimelinePanel_OnCuttingEnabledChanged);

			InitShortCuts();
			// ShowModalFitToParent returns only after the dialog closes. Playback is stopped
			// before the results are read.
			ShowModalFitToParent(MainWindow.Instance, new Size(800, 600));
			VideoPreview.Stop();

			if (DialogResult == true)
			{
				videoItemData.VideoStartTime = CuttingTimelinePanel.VideoStartTime;
				// The duration is the gap between the two cut markers. For example, a start of 5 s
				// and an end of 20 s give 15 s.
				videoItemData.Duration = (CuttingTimelinePanel.VideoEndTime - CuttingTimelinePanel.VideoStartTime);
				itemData.StartTime = m_OldStartTime;

				log.Info("CutsPage movie: " + videoItemData.URI);
				log.Info("CutsPage movie Source duration: " + videoItemData.VideoSourceDuration);
				log.Info("CutsPage VideoStartTime: " + videoItemData.VideoStartTime);
				log.Info("CutsPage VideoDuration: " + videoItemData.Duration);
			}

			// The close handler, the preview and the bridge are released after each showing,
			// whatever the result, because HandleShowModal subscribes them again on every call.
			title.OnCloseClicked -= HandleOnCloseClicked;

			VideoPreview.Deinit();
			bridge.ReleaseEvents();

			return (DialogResult == true);
		}

		private void CuttingTimelinePanel_OnSelectedControlChanged(object sender, SelectedCutControlChangedEventArgs e)
		{
			TimestampStackPanel.HandleUpdateTimes(e.Time, false);
		}

		private void InitShortCuts()
		{
			AddShortCut(new KeyGesture(Key.Right), "Right", "");
			AddShortCut(new KeyGesture(Key.Left), "Left", "");
			AddShortCut(new KeyGesture(Key.Space), "Space", "");
			AddShortCut(new KeyGesture(Key.Up), "Up", "");
			AddShortCut(new KeyGesture(Key.Down), "Down", "");
			AddShortCut(new KeyGesture(Key.Tab), "Tab", "");
		}

		/// <summary>
		/// Each handled command returns true. Any other command is passed on to the base window.
		/// </summary>
		protected override bool doExecuteShortCut(string sCommand)
		{
			switch (sCommand)
			{
				case "Right":
					// Right and Left step one frame, and Up and Down step 15 frames. This matches
					// the skip buttons in playSkipCtrl_Clicked.
					CuttingTimelinePanel.SkipXFrames(1, true);
					break;

				case "Left":
					CuttingTimelinePanel.SkipXFrames(-1, true);
					break;

				case "Tab":
					CuttingTimelinePanel.SelectNextCursor();
					break;

				case "Space":
					playSkipCtrl.EmulateClick(PlaySkipControl.ClickActions.PlayPause);
					break;

				case "Up":
					CuttingTimelinePanel.SkipXFrames(15, true);
					break;

				case "Down":
					CuttingTimelinePanel.SkipXFrames(-15, true);
					break;

				default:
					return base.doExecuteShortCut(sCommand);
			}

			return true;
		}

		private void playSkipCtrl_Clicked(object sender, PlaySkipControl.OnClickedEventArgs e)
		{
			switch (e.ClickAction)
			{
				// PlayPause is not acted on in this handler.
				case PlaySkipControl.ClickActions.PlayPause:
					break;
				
				case PlaySkipControl.ClickActions.Skip1_Backward:
					CuttingTimelinePanel.SkipXFrames(-1, true);
					break;

				case PlaySkipControl.ClickActions.Skip1_Forward:
					CuttingTimelinePanel.SkipXFrames(1, true);
					break;

				case PlaySkipControl.ClickActions.Skip15_Backward:
					CuttingTimelinePanel.SkipXFrames(-15, true);
					break;

				case PlaySkipControl.ClickActions.Skip15_Forward:
					CuttingTimelinePanel.SkipXFrames(15, true);
					break;
			}
		}

		private void Goto_Click(object sender, System.EventArgs e)
		{
			CuttingTimelinePanel.GotoTime(TimestampStackPanel.Timestamp);
		}

		private void cuttingTimelinePanel_OnSkipToTime(object sender, SkipToTimeEventArgs e)
		{
			TimestampStackPanel.HandleUpdateTimes(e.Time, false);
		}

		private void cuttingTimelinePanel_OnCursorPositionChanged(object sender, CuttingPositionChangedEventArgs e)
		{
			TimestampStackPanel.HandleUpdateTimes(e.Position, false);
			playSkipCtrl.SetPlayPauseEnabled(e.CanPlay);
		}

		private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Below a width of 780 the play controls are shifted left by the shortfall. For
			// example, a width of 700 gives an offset of -80, and from 780 upward the offset is 0.
			if (e.NewSize.Width < 780)
			{
				playSkipCtrl.RenderTransform = new System.Windows.Media.TranslateTransform(e.NewSize.Width - 780, 0);
			}
			else
			{
				playSkipCtrl.RenderTransform = new System.Windows.Media.TranslateTransform(0, 0);
			}

			// The timestamp label appears only at widths of 820 or more.
			TimestampStackPanel.DisplayLabel = (e.NewSize.Width >= 820);
		}

		private void MoveToStart_Click(object sender, RoutedEventArgs e)
		{
			// MoveToStart passes true and MoveToEnd passes false to choose which cut jumps to the
			// cursor.
			CuttingTimelinePanel.MoveCutToCursor(true);
		}

		private void MoveToEnd_Click(object sender, RoutedEventArgs e)
		{
			CuttingTimelinePanel.MoveCutToCursor(false);
		}

		/// <summary>
		/// These bindable flags change only in CuttingTimelinePanel_OnCuttingEnabledChanged, which
		/// raises PropertyChanged for both.
		/// </summary>
		public bool StartMoveCuttingEnabled {
			get{
				return m_bStartCutMoveIsPossible;
			}
		}

		public bool EndMoveCuttingEnabled
		{
			get
			{
				return m_bEndCutMoveIsPossible;
			}
		}

		private void CuttingTimelinePanel_OnCuttingEnabledChanged(object sender, CuttingEnabledChangedEventArgs e)
		{
			// The timeline reports both cursor states together, so both fields are updated and
			// both notifications are raised.
			m_bStartCutMoveIsPossible = e.StartCursorEnabled;
			m_bEndCutMoveIsPossible = e.EndCursorEnabled;

			firePropertyChanged("StartMoveCuttingEnabled");
			firePropertyChanged("EndMoveCuttingEnabled");
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void firePropertyChanged(string name)
		{
			// With no subscribers PropertyChanged is null, and nothing is raised.
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

		/// <summary>
		/// Set in HandleShowModal before the item is loaded into the timeline, and read back only
		/// when the dialog is accepted.
		/// </summary>
		private double m_OldStartTime;
		/// <summary>
		/// Both flags start false, so the move-cut bindings read false until the timeline first
		/// reports a change.
		/// </summary>
		private bool m_bStartCutMoveIsPossible = false;
		private bool m_bEndCutMoveIsPossible = false;
	}
}
