/*
 * Converts every file listed in the converter page data into the selected output profile and shows
 * a progress entry for each file while it runs. OnEntered adds up the total duration and starts a
 * background worker. DoWork adds one progress item per file to the bound collection through the
 * dispatcher, then encodes up to four items at once through encodeItem. Encoder callbacks raise
 * each item's progress and preview image, and a one-second timer turns finished and partial
 * durations into overall Progress, elapsed and remaining time, and taskbar progress. An abort flag
 * checked by the loop and the callbacks ends the run early, and RunWorkerCompleted then leaves the
 * page or closes the application.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.ComponentModel;
using System.Text;
using Peru;
using Microsoft.Expression.Interactivity.Layout;
using System.Windows.Shell;
using Common;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Ash_Lang2.Interop;
using MovieStudio.Classes;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Convert.Classes;
using MovieStudio.Controls;
using MovieStudio.Dialogs;
using MovieStudio.Interop;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.Profile;
using MovieStudio.Interop.Video;
using MovieStudio.Output.Classes;
using Common.Wizard.Interfaces;
using System.Threading.Tasks;

namespace MovieStudio.Convert {
	/// <summary>
	/// Interaction logic for ConverterProgressPage.xaml
	/// </summary>
	public partial class ConverterProgressPage : BaseWizardPage, INotifyPropertyChanged {

		private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

		private FluidMoveBehavior m_fluidBehavior;
		private ConverterPageData m_converterPageData = null;
		private OutputPageData m_outputPageData = null;

		/// <summary>
		/// Non-null only while a run is active; CanLeavePage and Abort read this to tell whether
		/// encoding is still going on.
		/// </summary>
		private AshBackgroundWorker m_worker = null;
		/// <summary>
		/// Written on the UI thread but read from worker threads in DoWork, encodeItem and the
		/// encoder callback, where it stops pending items and makes running encodes stop by
		/// returning false.
		/// </summary>
		private bool m_bAbort = false;

		/// <summary>
		/// Holds only the items still waiting or encoding, because each one is removed when its
		/// encode ends; the collection itself is the lock object for every add, remove and
		/// enumeration.
		/// </summary>
		private ObservableCollection<ConverterProgressItem> m_processedItems;
		private double m_fProgress;
		private double m_fCurrentTimeSeconds;
		private double m_fRemainingTimeSeconds;
		private long m_nEncodingStartTime;

		/// <summary>
		/// Sum of all file durations, the denominator for overall progress; it stays 0 until
		/// OnEntered sets it, so the timer skips its update until then.
		/// </summary>
		private double m_fOverallDuration;
		/// <summary>
		/// Total duration of finished items, changed only on the UI thread so the timer never sees
		/// it half-updated.
		/// </summary>
		private double m_fProcessedItemDuration;

		private System.Windows.Threading.DispatcherTimer m_timer;

		/// <summary>
		/// Weak references keep this page from holding the wizard or the fallback page alive;
		/// Wizard and OnAbortedPage return null once the target has been collected.
		/// </summary>
		private WeakReference m_wizard;
		private WeakReference m_onAbortedPage;

		string m_sVideoPluginName;
		string m_sAudioPluginName;

		/// <summary>
		/// Target file names already chosen in this run, shared by the parallel encodes.
		/// </summary>
		private readonly HashSet<string> m_reservedTargets = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

		private string m_sHelpTopic;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// DataContext is the page itself, so the XAML binds straight to ProcessedItems, Progress,
		/// the time values and AbortButtonEnabled.
		/// </summary>
		public ConverterProgressPage(ConverterPageData converterPageData, OutputPageData outputPageData, IWizard wizard,
			IWizardPage onAbortedPage, string sHelpTopic)
			: base(null) {
			InitializeComponent();
			m_sHelpTopic = sHelpTopic;
			m_fluidBehavior = null;
			m_processedItems = new ObservableCollection<ConverterProgressItem>();
			m_wizard = new WeakReference(wizard);
			m_onAbortedPage = new WeakReference(onAbortedPage);
			m_outputPageData = outputPageData;
			m_converterPageData = converterPageData;
			m_fProgress = 0;
			m_fCurrentTimeSeconds = 0;
			m_fRemainingTimeSeconds = 0;
			m_fOverallDuration = 0;
			m_fProcessedItemDuration = 0;
			this.DataContext = this;
		}
		
		/// <summary>
		/// Stops the timer, detaches the animation and clears the item list on the UI thread
		/// through a synchronous Invoke, so cleanup may be called from another thread.
		/// </summary>
		public override BaseWizardPage CleanUp() {
			if (m_timer != null) {
				m_timer.Stop();
			}
			m_timer = null;
			removeFluidBehavior();
			if (m_processedItems != null) {
				Dispatcher.Invoke((Action)(() => { m_processedItems.Clear(); }), null);
				m_processedItems = null;
			}
			m_outputPageData =  null;
			m_converterPageData = null;
			Dispatcher.Invoke((Action)(() => {
				processListBox.ItemsSource = null;
				// Puts back the default panel template from the dependency property metadata,
				// which drops any panel the page put in place during the run.
				processListBox.ItemsPanel =
						ItemsControl.ItemsPanelProperty.
						GetMetadata(this).DefaultValue as ItemsPanelTemplate;
			}), null);
			return base.CleanUp();
		}

		public ObservableCollection<ConverterProgressItem> ProcessedItems {
			get { return m_processedItems; }
		}

		public double CurrentTimeSeconds {
			get { return m_fCurrentTimeSeconds; }
			set {
				m_fCurrentTimeSeconds = value;
				firePropertyChanged("CurrentTimeSeconds");
			}
		}

		public double RemainingTimeSeconds {
			get { return m_fRemainingTimeSeconds; }
			set {
				m_fRemainingTimeSeconds = value;
				firePropertyChanged("RemainingTimeSeconds");
			}
		}

		public double Progress {
			get { return m_fProgress; }
			set {
				m_fProgress = value;
				// Elapsed time is measured from the start time set in OnEnter; remaining time is
				// estimated only after 60 seconds and stays 0 before that. Example: 120 s elapsed
				// at 40 % gives 120 / 40 * 100 - 120 = 180 s remaining.
				double fCurrentTimeSeconds = ((double)(TimeManager.TimeMillis - m_nEncodingStartTime)) / 1000d;
				double fRemainingTimeSeconds = 0;
				if (fCurrentTimeSeconds > 60) {
					fRemainingTimeSeconds = fCurrentTimeSeconds / m_fProgress * 100 - fCurrentTimeSeconds;
				}
				// The taskbar expects a fraction from 0 to 1, so the percentage is divided by 100;
				// the value is passed as an argument, so the posted action uses the value that
				// applied when it was queued.
				Dispatcher.BeginInvoke(new Action<double>((fProgress2) => {
				   if (MainWindow.Instance.TaskbarItemInfo != null) {
						MainWindow.Instance.TaskbarItemInfo.ProgressValue = fProgress2 / 100.0;
					}
				}), m_fProgress);
				CurrentTimeSeconds = fCurrentTimeSeconds;
				RemainingTimeSeconds = fRemainingTimeSeconds;
				firePropertyChanged("Progress");
			}
		}

		private void firePropertyChanged(string sName) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(sName));
		}		

		/// <summary>
		/// Leaving the page is blocked while the worker exists, which is from OnEntered until
		/// RunWorkerCompleted.
		/// </summary>
		public override bool CanLeavePage(bool nextPage) {
			return m_worker == null;
		}

        public override string HelpTopic
        {
            get { return m_sHelpTopic; }
        }

        /// <summary>
        /// Only forward entry resets the timing state and hides the wizard chrome; any old timer is
        /// stopped before a new one is made, so two timers never tick at once.
        /// </summary>
        public override void OnEnter(bool nextPage) {
			base.OnEnter(nextPage);

			if (nextPage) {
				m_nEncodingStartTime = TimeManager.TimeMillis;
				m_fCurrentTimeSeconds = 0;
				m_fRemainingTimeSeconds = 0;
				m_fOverallDuration = 0;
				m_fProcessedItemDuration = 0;
				Progress = 0;
				Wizard.HideNavigationControl(true);
				Wizard.HideTitle(true);
				if (m_timer != null) {
					m_timer.Stop();
				}
				m_timer = new System.Windows.Threading.DispatcherTimer();
				m_timer.Interval = TimeSpan.FromSeconds(1);
				m_timer.Tick += m_timer_Tick;
				m_timer.Start();
			}
		}

		/// <summary>
		/// Adds the partial work of the listed items to the finished total. Example: overall 300 s,
		/// 100 s finished and one 50 s item at 40 % gives 100 + 20 = 120, so Progress = 40.
		/// </summary>
		private void m_timer_Tick(object sender, EventArgs e) {
			double fProcessedDuration = m_fProcessedItemDuration;
			lock (m_processedItems) {
				foreach (ConverterProgressItem item in m_processedItems) {
					// Item progress runs from 0 to 100, so it is turned into a fraction of that
					// item's duration.
					fProcessedDuration += (item.Progress / 100) * item.Item.Duration;
				}
			}
			if (m_fOverallDuration > 0) {
				Progress = (fProcessedDuration / m_fOverallDuration) * 100;
			}
		}

		/// <summary>
		/// Encodes a single item from the provided progress items.
		/// </summary>
		private void encodeItem(ConverterProgressItem progressItem) {
			// Skips the whole encode when an abort came in while this item was still queued.
			if (m_bAbort) {
				return;
			}
			
			VideoPreviewItem item = progressItem.Item;
			DisplaySettings settings = utils.GetOptimalSettings(new VideoPreviewItem[] { item }, null);

			
			BitrateCalculatorResult bitrateCalculatorResult = m_outputPageData.GetBitrateCalculatorResult(settings.Is169,
				item.FrameRateNum, item.FrameRateDen, item.Duration, m_outputPageData.SelectedQuality, settings.AudioChannelCount);

			// Cuts FileExtension.Length characters off the end of the source name; the profile's
			// extension is added after a dot inside the loop.
			string sTargetFilenameWithoutExtension = item.Uri.Filename;
			sTargetFilenameWithoutExtension = sTargetFilenameWithoutExtension.Substring(0, sTargetFilenameWithoutExtension.Length - item.Uri.FileExtension.Length);
			Peru.Uri targetUri;
			string sTargetFilename;
			// The first try uses the bare name, and later tries add " (1)", " (2)" and so on.
			// Example: if clip.mp4 exists and another encode reserved clip (1).mp4, this item ends
			// up with clip (2).mp4.
			int index = 0; // Make sure not to overwrite another file.
			do {
				StringBuilder targetFilenameBuilder = new StringBuilder();
				targetFilenameBuilder.Append(sTargetFilenameWithoutExtension);
				if (index > 0) {
					targetFilenameBuilder.Append(" (").Append(index).Append(")");
				}
				targetFilenameBuilder.Append(".").Append(m_outputPageData.SelectedMediaFormatProfile.Profile.Extension);
				sTargetFilename = targetFilenameBuilder.ToString();
				targetUri = new Peru.Uri(m_outputPageData.TargetDirectoryURI, Pathes.NativePathToUri(sTargetFilename));
				index++;
			} while (Peru.System.FileExists(targetUri) || !reserveTarget(sTargetFilename));
			VideoItemData videoItemData = new VideoItemData();
			videoItemData.Init(item.Uri, item.VideoSourceDuration, item.VideoStartTime, item.Duration);
			List<ItemData> tmpList = new List<ItemData>();
			tmpList.Add(videoItemData);

			int nFpsNum;
			int nFpsDen;
			utils.GetOptimalFramerate(((double)item.FrameRateNum) / ((double)item.FrameRateDen), -1, out nFpsNum, out nFpsDen);
			
			// The encoder carries its progress item, so the shared callback finds the right list
			// entry through videoEncoder.Item.
			ConverterVideoEncoder encoder = new ConverterVideoEncoder(progressItem);
			encoder.VideoEncoderCallback += encoder_VideoEncoderCallback;
			bool bEncodeSuccessful = false;
			// The profile's video and audio objects are disposed as soon as Encode returns.
			using (MovieStudio.Interop.Profile.Video video = m_outputPageData.SelectedMediaFormatProfile.Profile.Video) {
				using (MovieStudio.Interop.Profile.Audio audio = m_outputPageData.SelectedMediaFormatProfile.Profile.Audio) {
					bEncodeSuccessful = encoder.Encode(tmpList, targetUri, video, audio, bitrateCalculatorResult, nFpsNum, nFpsDen);
				}
			}

			bitrateCalculatorResult.Dispose();
			bitrateCalculatorResult = null;		

			// Adding the full duration and removing the item happen in one UI-thread action. The
			// timer, which also runs on the UI thread, therefore never counts a finished item both
			// as finished and as partial progress.
			Dispatcher.BeginInvoke((Action<ConverterProgressItem>)((_progressItem) => {
				m_fProcessedItemDuration += _progressItem.Item.Duration;
				lock (m_processedItems) {
					m_processedItems.Remove(_progressItem);
				}
			}), progressItem);

			// A failed item does not stop the other items; it only sets the shared error flag that
			// the completion handler logs.
			if (!bEncodeSuccessful) {
				log.Error("could not encode file " + item.Uri.ToString());
				m_outputPageData.ErrorDuringEncode = true;
			}
		}

		/// <summary>
		/// HashSet.Add returns false when the name is already taken (case-insensitive). The lock is
		/// needed because up to four encodes pick names at once.
		/// </summary>
		private bool reserveTarget(string sTargetFilename) {
			lock (m_reservedTargets) {
				return m_reservedTargets.Add(sTargetFilename);
			}
		}

		/// <summary>
		/// The return value tells the encoder whether to continue, so every path returns false once
		/// an abort is requested; the plugin-name report returns before any progress handling.
		/// </summary>
		private bool encoder_VideoEncoderCallback(VideoEncoder encoder, VideoEncoderProgress progress) {
			ConverterVideoEncoder videoEncoder = (ConverterVideoEncoder)encoder;
			if (progress.ProgressType.Equals(VideoEncoderProgress.ProgressTypeEnum.SetPluginNames))
			{
				m_sVideoPluginName = progress.VideoPluginName;
				m_sAudioPluginName = progress.AudioPluginName;
				return !m_bAbort;
			}

			double fProgress = progress.Progress * 100;
			// Progress only ever goes up, so a lower report arriving late cannot move the bar
			// back.
			if (videoEncoder.Item.Progress < fProgress) {
				videoEncoder.Item.Progress = fProgress;
			}
			// The picture is disposed once copied into a bitmap, and the bitmap is frozen when
			// possible so the UI thread can use an image created on an encoder thread.
			using (VideoPicture picture = progress.Picture) {
				if (picture != null) {
					videoEncoder.Item.ProgressImage = picture.CreateBitmapSource();
					if (videoEncoder.Item.ProgressImage.CanFreeze) {
						videoEncoder.Item.ProgressImage.Freeze();
					}
				}
			}
			GC.Collect();
			GC.WaitForPendingFinalizers();
			return !m_bAbort;
		}

		private void removeFluidBehavior() {
			if (m_fluidBehavior != null) {
				System.Windows.Interactivity.BehaviorCollection behaviors = System.Windows.Interactivity.Interaction.GetBehaviors(this);
				if (behaviors != null) {
					behaviors.Remove(m_fluidBehavior);
				}
				m_fluidBehavior = null;
			}
		}

		/// <summary>
		/// Children of the page get eased move animations, so the remaining entries slide into
		/// place as finished items are removed.
		/// </summary>
		public override void OnEntered(bool nextPage) {
			removeFluidBehavior();
			m_fluidBehavior = new FluidMoveBehavior { AppliesTo = FluidMoveScope.Children };
			System.Windows.Media.Animation.QuinticEase quinticEase = new System.Windows.Media.Animation.QuinticEase();
			quinticEase.EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut;
			m_fluidBehavior.EaseX = quinticEase;
			m_fluidBehavior.EaseY = quinticEase;
			System.Windows.Interactivity.Interaction.GetBehaviors(this).Add(m_fluidBehavior);

			// Keeps the system and the display awake for the whole run; OnLeave clears this again.
			Peru.System.SetThreadExecutionState(SystemExecutionState.ES_CONTINUOUS | SystemExecutionState.ES_SYSTEM_REQUIRED | SystemExecutionState.ES_DISPLAY_REQUIRED);
			m_bAbort = false;
			firePropertyChanged("AbortButtonEnabled");
			if (m_worker != null) {
				m_worker.CancelAsync();
			}
			m_worker = null;

			m_fOverallDuration = 0;
			foreach (VideoPreviewItem file in m_converterPageData.Files) {
				m_fOverallDuration += file.Duration;
			}
			if (MainWindow.Instance.WindowMainMenu != null) {
				MainWindow.Instance.WindowMainMenu.IsEnabled = false;
			}
			// Clears the names reserved by an earlier run; files that already exist are still
			// skipped by the existence check.
			m_reservedTargets.Clear();
			m_worker = new AshBackgroundWorker();
			m_worker.WorkerSupportsCancellation = true;
			m_worker.DoWork += m_worker_DoWork;
			m_worker.RunWorkerAsync();
			m_worker.RunWorkerCompleted += m_worker_RunWorkerCompleted;
			if (MainWindow.Instance.TaskbarItemInfo != null) {
				MainWindow.Instance.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
				MainWindow.Instance.TaskbarItemInfo.ProgressValue = 0;
			}
		}

		private IWizard Wizard {
			get { return (IWizard)m_wizard.Target; }
		}

		private IWizardPage OnAbortedPage {
			get { return (IWizardPage)m_onAbortedPage.Target; }
		}

		/// <summary>
		/// Runs when DoWork has finished, whether it ran to the end or stopped early because of an
		/// abort. It gives the main menu and taskbar back and clears m_worker, so the page can be
		/// left again.
		/// </summary>
		private void m_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
			if (MainWindow.Instance.WindowMainMenu != null) {
				MainWindow.Instance.WindowMainMenu.IsEnabled = true;
			}
			if (MainWindow.Instance.TaskbarItemInfo != null) {
				MainWindow.Instance.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
				MainWindow.Instance.TaskbarItemInfo.ProgressValue = 0;
			}
			m_worker = null;

			if (m_bAbort) {
				m_bAbort = false;
				firePropertyChanged("AbortButtonEnabled");
				Progress = 0;
				m_processedItems.Clear();
				CurrentTimeSeconds = 0;
				RemainingTimeSeconds = 0;
				string sTitle = Lang._("MovieStudio.Convert.ConverterProgresPage.AbortedByUser.Title", "Process aborted");
				MessageDialog.Show(Lang._("MovieStudio.Convert.ConverterProgressPage.AbortedByUser.Message",
						"The process was aborted successfully."),
						sTitle,
						MessageBoxButton.OK, MessageBoxImage.Information);
				Wizard.ShowNavigationControl(true);
				Wizard.ShowTitle(true);
				// Next is swapped for a moment so that NextPage goes to the abort page, then put
				// back so normal navigation is not changed.
				IWizardPage nextTmp = Next;
				Next = OnAbortedPage;
				Wizard.NextPage();
				Next = nextTmp;
			} else {
				if (shutDownCheckbox.IsChecked == true) {
					if (m_outputPageData.ErrorDuringEncode) {
						log.Info("encoding failed");
					} else {
						log.Info("encoding was successful");
					}
					// OnLeave runs first so the keep-awake request and the timer end before the
					// application closes.
					OnLeave(true);
					MainWindow.Instance.CloseApp("converter done - shutdown activated");
				} else {
					Wizard.NextPage();
				}
			}
		}

		/// <summary>
		/// Items are added one at a time through a synchronous Invoke, and the first five are
		/// spaced 200 ms apart.
		/// </summary>
		private void m_worker_DoWork(object sender, DoWorkEventArgs e) {
			int nTmpIndex = 0;
			foreach (VideoPreviewItem item in m_converterPageData.Files) {
				ConverterProgressItem progressItem = new ConverterProgressItem();
				progressItem.Item = item;
				progressItem.ProgressImage = item.Icon;
				progressItem.Progress = 0;
				Dispatcher.Invoke((Action<ConverterProgressItem>)(
					(_progressItem) => {
						lock (m_processedItems) {
							m_processedItems.Add(_progressItem);
						}
					}
				), progressItem);

				// Craziness below - wait some time just to allow the UI to react to changed values.
				if (nTmpIndex < 5) {
					System.Threading.Thread.Sleep(200);
				}
				nTmpIndex++;
				
			}

			// The snapshot is needed because finished encodes remove items from the live
			// collection while the parallel loop is still enumerating.
			ConverterProgressItem[] array = null;
			lock (m_processedItems) {
				// ToArray to avoid synchronization issues
				array = m_processedItems.ToArray();
			}
			var po = new ParallelOptions();
			// No more than four files are encoded at the same time.
			po.MaxDegreeOfParallelism = 4;
			Parallel.ForEach(array, po, (_progressItem) => {
				if (m_bAbort) {
					return;
				}
				encodeItem(_progressItem);
			});
		}

		public override void OnLeave(bool nextPage) {
			base.OnLeave(nextPage);
			Peru.System.SetThreadExecutionState(SystemExecutionState.ES_CONTINUOUS);
			if (m_timer != null) {
				m_timer.Stop();
			}
			m_timer = null;
		}

		/// <summary>
		/// While a run is active, the user must confirm before the flag is set, and a refusal
		/// returns false. With no run active, the flag is set at once without asking. The flag is
		/// cleared again in RunWorkerCompleted or OnEntered.
		/// </summary>
		public bool Abort() {
			if (m_worker != null) {
				string sTitle = Lang._("MovieStudio.ConvertWizard.Abort.Title", 
					"Abort the process?");
				if (MessageDialog.Show(Lang._("MovieStudio.ConverterProgressPage.Abort.Message",
						"Abort the process and go back? Any unsaved data will be lost."),
						sTitle,
						MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
					m_bAbort = true;
					firePropertyChanged("AbortButtonEnabled");
					return true;
				}
				return false;
			}
			m_bAbort = true;
			firePropertyChanged("AbortButtonEnabled");
			return true;
		}

		private void Button_Click(object sender, RoutedEventArgs e) {
			Abort();
		}

        public override string WizardTitle
        {
            get
            {
                return Lang._("MovieStudio.ConverterProgressPage.produceProject", 
					"Produce project");
            }
        }

        public override string WizardDescription
        {
            get { return string.Empty; }
        }

		private void ShutDownCheckBox_CheckedChanged(object sender, RoutedEventArgs e) {
			updateApplicationOnExitAction();
		}

		/// <summary>
		/// The exit action follows the checkbox: Shutdown when it is ticked, JustExit when it is
		/// not.
		/// </summary>
		private void updateApplicationOnExitAction() {
			utils.ApplicationOnExitAction = (shutDownCheckbox.IsChecked == true) ?
				AshApplication.ExitOptions.Shutdown :
				AshApplication.ExitOptions.JustExit;
		}

		/// <summary>
		/// Goes false as soon as an abort is requested, so the bound button is disabled until the
		/// flag is cleared. Each change of m_bAbort raises its own change notice.
		/// </summary>
		public bool AbortButtonEnabled {
			get {
				return !m_bAbort;
			}
		}
	}
}
