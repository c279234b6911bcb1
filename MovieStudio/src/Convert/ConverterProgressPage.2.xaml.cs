/*
 * Runs a batch conversion as a wizard page and shows its progress. Entering the page sums the
 * durations of the queued files and starts a background worker. The worker adds a progress item
 * for each file on the UI thread, then encodes the files, up to four at a time when the boxed
 * encoder is available and one by one otherwise. Encoder callbacks update each item, and a
 * one-second timer combines finished durations and partial item progress into the overall progress
 * and time estimates. When the worker completes, the page follows the abort path, closes the
 * application, or moves to the next wizard page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Expression.Interactivity.Layout;
using MovieStudio.Convert.Classes;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.Video;
using System.Windows.Interactivity;
using System.Threading;
using MovieStudio.Interop.Profile;
using MovieStudio.Classes;
using MovieStudio.Classes.AccordionItems;
using Common;
using System.Linq;
using MovieStudio.Dialogs;
using Common.Wizard.Interfaces;
using Peru;
using FreeImageAPI;
using System.Runtime.InteropServices;
using System.Text;
using Ash_Inet2.Interop;
using Ash_Lang2.Interop;
using System.Diagnostics;
using MovieStudio.Interop;
using System.Threading.Tasks;
using Common.Logging.Classes;
using Common.Logging.Interfaces;

namespace MovieStudio.Convert
{
    /// <summary>
    /// Interaction logic for ConverterProgressPage.xaml
    /// </summary>
    public partial class ConverterProgressPage : Controls.BaseWizardPage, INotifyPropertyChanged
    {
        /// <summary>
        /// current logger
        /// </summary>
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        #region attributes

        /// <summary>
        /// Animates the movement of list children. It is added in OnEntered and removed again
        /// before a new one is created, so the page never holds two.
        /// </summary>
        private Microsoft.Expression.Interactivity.Layout.FluidMoveBehavior m_fluidBehavior;

        /// <summary>
        /// Source of the files to convert. CleanUp sets it to null, so the page cannot start
        /// another run after cleanup.
        /// </summary>
        private ConverterPageData m_converterPageData;
        /// <summary>
        /// Supplies the bitrate calculation, selected profile and target directory, and receives
        /// the ErrorDuringEncode flag that the finish path reads.
        /// </summary>
        private Output.Classes.OutputPageData m_outputPageData;

        /// <summary>
        /// Non-null while a conversion runs. CanLeavePage and Abort both depend on this, and
        /// RunWorkerCompleted resets it to null.
        /// </summary>
        private AshBackgroundWorker m_worker;

        /// <summary>
        /// Abort request flag, read from worker and encoder threads. It is checked before each item
        /// starts, and the encoder callback returns its negation.
        /// </summary>
        private bool m_bAbort;

        /// <summary>
        /// Items still being encoded. Both the UI thread and worker threads lock this collection,
        /// and the UI thread changes it through the Dispatcher.
        /// </summary>
        private ObservableCollection<ConverterProgressItem> m_processedItems;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Overall progress in percent, from 0 to 100.
        /// </summary>
        private double m_fProgress;

        /// <summary>
        /// how long is it been running
        /// </summary>
        private double m_fCurrentTimeSeconds;

        /// <summary>
        /// Estimated seconds left. It stays 0 until the run has lasted more than a minute and some
        /// progress exists.
        /// </summary>
        private double m_fRemainingTimeSeconds;

        /// <summary>
        /// TimeManager.TimeMillis value taken when the page is entered going forward. Elapsed time
        /// is measured from it.
        /// </summary>
        private long m_nEncodingStartTime;

        /// <summary>
        /// Sum of all input file durations, used as the denominator for overall progress.
        /// </summary>
        private double m_fOverallDuration;

        /// <summary>
        /// Sum of durations of items whose encode has returned, whether or not it succeeded. It is
        /// only updated on the UI thread.
        /// </summary>
        private double m_fProcessedItemDuration;

        /// <summary>
        /// One-second UI timer that recomputes Progress. It is recreated on each forward entry and
        /// stopped in OnLeave and CleanUp.
        /// </summary>
        private DispatcherTimer m_timer;

        /// <summary>
        /// Both wizard references are weak, so this page does not keep the wizard or the abort
        /// target page alive.
        /// </summary>
        private WeakReference m_wizard;
        private WeakReference m_onAbortedPage;

        private string m_sVideoPluginName;
        private string m_sAudioPluginName;

        /// <summary>
        /// Target file names already chosen in this run, shared by parallel encodes.
        /// </summary>
        private readonly HashSet<string> m_reservedTargets = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        #endregion

        #region ctors

        /// <summary>
        /// Only stores references and zeroes the counters. Timing, the worker and the behavior are
        /// set up later in OnEnter and OnEntered.
        /// </summary>
        public ConverterProgressPage(ConverterPageData converterPageData,
            Output.Classes.OutputPageData outputPageData, IWizard wizard, IWizardPage onAbortedPage) : base(null)
        {
            InitializeComponent();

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

            // Binds the XAML to this page's own properties, such as Progress, ProcessedItems and
            // AbortButtonEnabled.
            this.DataContext = this;
        }

        #endregion

        #region AbstractWizardPage

        /// <summary>
        /// Stops the timer, detaches the behavior, then empties and drops the item list on the UI
        /// thread. It also detaches the list box before handing off to the base cleanup.
        /// </summary>
        public override Controls.BaseWizardPage CleanUp()
        {
            if (m_timer != null)
            {
                m_timer.Stop();
            }
            m_timer = null;

            removeFluidBehavior();

            if (m_processedItems != null)
            {
                this.Dispatcher.Invoke(new Action(() => 
                { 
                    m_processedItems.Clear();
                }));
                m_processedItems = null;
            }

            m_outputPageData = null;
            m_converterPageData = null;

            // task manager is highly unstable, i got "index out of range exceptions"
            this.Dispatcher.Invoke(new Action(() =>
            {
                processListBox.ItemsSource = null;
                // Resets the list box panel to the ItemsPanel dependency property's default value,
                // which replaces the panel template set in XAML.
                processListBox.ItemsPanel = ItemsControl.ItemsPanelProperty.GetMetadata(this).DefaultValue as System.Windows.Controls.ItemsPanelTemplate;
            }));

            return base.CleanUp();
        }

        /// <summary>
        /// get the items that have been processed
        /// </summary>
        public ObservableCollection<ConverterProgressItem> ProcessedItems
        {
            get
            {
                return m_processedItems;
            }
        }

        /// <summary>
        /// Setting this raises PropertyChanged for bindings. The Progress setter updates it on each
        /// change.
        /// </summary>
        public double CurrentTimeSeconds
        {
            get
            {
                return m_fCurrentTimeSeconds;
            }
            set
            {
                m_fCurrentTimeSeconds = value;
                firePropertyChanged("CurrentTimeSeconds");
            }
        }

        public double RemainingTimeSeconds
        {
            get
            {
                return m_fRemainingTimeSeconds;
            }
            set
            {
                m_fRemainingTimeSeconds = value;
                firePropertyChanged("RemainingTimeSeconds");
            }
        }

        /// <summary>
        /// Setting progress also derives the elapsed and remaining times and pushes the value to
        /// the taskbar, so callers set only this property.
        /// </summary>
        public double Progress
        {
            get
            {
                return m_fProgress;
            }
            set
            {
                m_fProgress = value;
                long fCurrentMillis = TimeManager.TimeMillis;
                double fTimeSoFarSeconds = ((double)(fCurrentMillis - m_nEncodingStartTime)) / 1000;
                double fRemainingSeconds = 0;
                // Gives no estimate during the first 60 seconds or at zero progress, which also
                // avoids dividing by zero.
                if (fTimeSoFarSeconds > 60 && m_fProgress > 0)
                {
                    // Linear extrapolation. After 120 s at 40 %, the total is 120 / 40 * 100 = 300
                    // s, which leaves 300 - 120 = 180 s.
                    fRemainingSeconds = fTimeSoFarSeconds / m_fProgress * 100 - fTimeSoFarSeconds;
                }
                // The taskbar expects a value from 0 to 1, so 40 % becomes 0.4. The value is
                // passed as an argument so the queued action uses the progress from this call.
                this.Dispatcher.BeginInvoke(new Action<double>((double fProgress2) =>
                    {
                        // update the taskbar progress, if any
                        if (MainWindow.Instance.TaskbarItemInfo != null)
                        {
                            MainWindow.Instance.TaskbarItemInfo.ProgressValue = fProgress2 / 100;
                        }
                    }), m_fProgress);
                this.CurrentTimeSeconds = fTimeSoFarSeconds;
                this.RemainingTimeSeconds = fRemainingSeconds;
                firePropertyChanged("Progress");
            }
        }

        /// <summary>
        /// Does nothing when no listener is attached.
        /// </summary>
        private void firePropertyChanged(String sName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(sName));
            }
        }

        /// <summary>
        /// can not leave the page while converting
        /// </summary>
        public override bool CanLeavePage(bool nextPage)
        {
            // The worker is only set to null in RunWorkerCompleted and before a new one is
            // created, so navigation stays blocked until the run has fully finished.
            return this.m_worker == null;
        }

        public override string HelpTopic
        {
            get
            {
                return MovieStudio.Classes.GlobalDefines.HelpIDConverterProgressPage;
            }
        }

        /// <summary>
        /// onEnter is being called
        /// </summary>
        public override void OnEnter(bool nextPage)
        {
            base.OnEnter(nextPage);

            // Timing is reset only when arriving from the previous page, not when returning to
            // this page from a later one.
            if (nextPage == true)
            {
                // the time when the encoding has started
                m_nEncodingStartTime = TimeManager.TimeMillis;
                m_fCurrentTimeSeconds = 0;
                m_fRemainingTimeSeconds = 0;

                m_fOverallDuration = 0;
                m_fProcessedItemDuration = 0;

                // Goes through the property setter so elapsed, remaining and taskbar values are
                // reset together with the progress.
                this.Progress = 0;

                // do not allow navigation while converting
                this.Wizard.HideNavigationControl(true);

                this.Wizard.HideTitle(true);

                if (m_timer != null)
                {
                    m_timer.Stop();
                }
                // A previous timer is stopped first so that two timers never tick at once. The
                // interval sets how often the display updates.
                m_timer = new DispatcherTimer();
                m_timer.Interval = TimeSpan.FromSeconds(1);
                m_timer.Tick += new EventHandler(m_timer_Tick);
                m_timer.Start();
            }
        }

        /// <summary>
        /// Runs on the UI thread, where m_fProcessedItemDuration is also updated, so reading it
        /// here needs no lock.
        /// </summary>
        void m_timer_Tick(object sender, EventArgs e)
        {
            double fProgress = m_fProcessedItemDuration;

            lock (m_processedItems)
            {
                foreach (ConverterProgressItem progressItem in m_processedItems)
                {
                    // Each running item adds its weighted share. With 300 s in total, 100 s
                    // finished and a 100 s file at 50 %, the sum is 150 s, which gives 50 %.
                    fProgress += (progressItem.Progress / 100) * progressItem.Item.Duration;
                }
            }

            // Skips the update when the queued files have no duration, which avoids a division by
            // zero.
            if (m_fOverallDuration > 0)
            {
                this.Progress = (fProgress / m_fOverallDuration) * 100;
            }
        }

        /// <summary>
        /// Runs on a worker thread and may run concurrently for several items. Each call picks a
        /// unique target name, encodes one file, and then moves its duration from running to
        /// finished.
        /// </summary>
        private void encodeItem(ConverterProgressItem progressItem)
        {
            if (this.m_bAbort == true)
            {
                return;
            }

            // encode it
            VideoPreviewItem videoItem = progressItem.Item;

            // Display settings and bitrate are computed for this file alone, so each file gets its
            // own aspect, frame-rate and audio-channel based bitrate.
            DisplaySettings displaySettings = utils.GetOptimalSettings(new VideoPreviewItem[] { videoItem }, null);

            BitrateCalculatorResult bitrateCalculatorResult = m_outputPageData.GetBitrateCalculatorResult(displaySettings.Is169,
                videoItem.FrameRateNum, videoItem.FrameRateDen, videoItem.Duration,
                m_outputPageData.SelectedQuality, displaySettings.AudioChannelCount);

            string sFileName = videoItem.Uri.Filename;

            // Removes the last FileExtension.Length characters, leaving the base name that the new
            // extension is appended to.
            string sFileName2 = sFileName.Substring(0, sFileName.Length - videoItem.Uri.FileExtension.Length);

            Peru.Uri uri;
            string sTargetName;
            int nExistCount = 0;
            // Tries "name.ext", then "name (1).ext", "name (2).ext" and so on. A name is accepted
            // only if no file exists there and no other encode in this run has reserved it.
            // Because of the short-circuit, a name is reserved only after the file check passes.
            do
            {
                StringBuilder targetFilenameBuilder = new StringBuilder();
                // append part of old filename
                targetFilenameBuilder.Append(sFileName2);
                // if newly created files with the same name already exist
                // append a counter, so file can be saved 
                if (nExistCount > 0)
                {
                    targetFilenameBuilder.Append(" (").Append(nExistCount).Append(")");
                }
                // append the file extension
                targetFilenameBuilder.Append(".").Append(m_outputPageData.SelectedMediaFormatProfile.Profile.Extension);
                // concat uris
                sTargetName = targetFilenameBuilder.ToString();
                uri = new Peru.Uri(m_outputPageData.TargetDirectoryURI, Pathes.NativePathToUri(sTargetName));
                // count up
                nExistCount++;
            } while (Peru.System.FileExists(uri) || !reserveTarget(sTargetName));

            VideoItemData videoItemData = new VideoItemData();
            videoItemData.Init(videoItem.Uri, videoItem.Duration);

            List<ItemData> items = new List<ItemData>();
            items.Add(videoItemData);

            int nFrameRateNumerator, nFrameRateDenominator;
            // The input rate is passed as a fraction, and GetOptimalFramerate returns the
            // numerator and denominator that the encoder uses.
            double fFrameRate = ((double)videoItem.FrameRateNum) / ((double)videoItem.FrameRateDen);
            utils.GetOptimalFramerate(fFrameRate, -1, out nFrameRateNumerator, out nFrameRateDenominator);

            // The encoder carries its progress item, so the shared callback can cast it back and
            // update the right row.
            ConverterVideoEncoder videoEncoder = new ConverterVideoEncoder(progressItem);
            videoEncoder.VideoEncoderCallback += encoder_VideoEncoderCallback;

            bool bResult = false;

            // The profile's video and audio objects are disposed right after the encode returns.
            using (Interop.Profile.Video vProfile = m_outputPageData.SelectedMediaFormatProfile.Profile.Video)
            {
                using (Interop.Profile.Audio aProfile = m_outputPageData.SelectedMediaFormatProfile.Profile.Audio)
                {
                    bResult = videoEncoder.Encode(items, uri, vProfile, aProfile,
                        bitrateCalculatorResult, nFrameRateNumerator, nFrameRateDenominator);
                }
            }

            // dispose also releases the interop handles !
            bitrateCalculatorResult.Dispose();
            bitrateCalculatorResult = null;

            // remove the converter item
            this.Dispatcher.BeginInvoke(new Action<ConverterProgressItem>((ConverterProgressItem _progressItem) =>
            {
                // The duration is added and the item removed in the same UI-thread action. The
                // timer then counts this file once, as finished, instead of through its partial
                // progress.
                m_fProcessedItemDuration += _progressItem.Item.Duration;
                lock (m_processedItems)
                {
                    m_processedItems.Remove(_progressItem);
                }
            }), progressItem);

            // A failed file does not stop the batch. It only sets ErrorDuringEncode, which the
            // finish path reports.
            if (bResult == false)
            {
                log.Error("could not encode file " + videoItem.Uri);
                m_outputPageData.ErrorDuringEncode = true;
            }

        }

        /// <summary>
        /// Returns false when another encode already took this name. The comparison ignores case,
        /// so "Clip.mp4" and "clip.mp4" collide.
        /// </summary>
        private bool reserveTarget(string sTargetName)
        {
            lock (m_reservedTargets)
            {
                return m_reservedTargets.Add(sTargetName);
            }
        }

        /// <summary>
        /// Called from encoder threads. The return value is true while no abort is requested, and
        /// the same value is returned for plugin notices.
        /// </summary>
        private bool encoder_VideoEncoderCallback(VideoEncoder encoder, VideoEncoderProgress progress)
        {
            ConverterVideoEncoder ourVideoEncoder = (ConverterVideoEncoder)encoder;

            // is it about the plugin?
            if (progress.ProgressType.Equals(VideoEncoderProgress.ProgressTypeEnum.UsingVideoPlugin))
            {
                // A plugin notice carries no progress or picture, so the method returns before
                // touching the item.
                this.m_sVideoPluginName = progress.VideoPluginName;
                this.m_sAudioPluginName = progress.AudioPluginName;
                return (m_bAbort == false);
            }

            // The encoder reports a fraction, and this converts it to the percent scale used by
            // the items and the timer.
            double fProgress2 = progress.Progress * 100;
            // Only raises the item's progress, so a lower report never moves its bar backwards.
            if (ourVideoEncoder.Item.Progress < fProgress2)
            {
                ourVideoEncoder.Item.Progress = fProgress2;
            }
            // The picture is disposed after the bitmap is created. Freezing makes the bitmap
            // usable from the UI thread even though it was created here.
            using (VideoPicture picture = progress.Picture)
            {
                if (picture != null)
                {
                    ourVideoEncoder.Item.ProgressImage = picture.CreateBitmapSource();
                    if (ourVideoEncoder.Item.ProgressImage.CanFreeze)
                    {
                        ourVideoEncoder.Item.ProgressImage.Freeze();
                    }
                }
            }

            GC.Collect();
            GC.WaitForPendingFinalizers();

            return (m_bAbort == false);
        }

        /// <summary>
        /// remove the fluid behavior, to ensure that we do not have two of them
        /// </summary>
        private void removeFluidBehavior()
        {
            // Does nothing when no behavior was added. Otherwise it removes the behavior from the
            // page's behavior collection before dropping the reference.
            if (m_fluidBehavior != null)
            {
                BehaviorCollection behaviors = Interaction.GetBehaviors(this);
                if (behaviors != null)
                {
                    behaviors.Remove(m_fluidBehavior);
                }
                m_fluidBehavior = null;
            }
        }

        /// <summary>
        /// onEnter is being called
        /// </summary>
        public override void OnEntered(bool nextPage)
        {
            // Runs on every entry, so any earlier behavior is removed before the new one is
            // attached.
            removeFluidBehavior();

            m_fluidBehavior = new FluidMoveBehavior();
            m_fluidBehavior.AppliesTo = FluidMoveScope.Children;
            QuinticEase ease = new QuinticEase();
            ease.EasingMode = EasingMode.EaseInOut;
            m_fluidBehavior.EaseX = ease;
            m_fluidBehavior.EaseY = ease;

            BehaviorCollection behaviors = Interaction.GetBehaviors(this);
            behaviors.Add(m_fluidBehavior);

            Peru.System.SetThreadExecutionState(14);

            // Clears any earlier abort request and refreshes the abort button binding before a new
            // run starts.
            m_bAbort = false;
            firePropertyChanged("AbortButtonEnabled");

            // A worker left over from an earlier entry is cancelled and replaced, so at most one
            // run is tracked.
            if (this.m_worker != null)
            {
                this.m_worker.CancelAsync();
            }
            this.m_worker = null;

            // Recomputed on each entry from the current file list, because the timer divides by
            // this value.
            m_fOverallDuration = 0;
            foreach (VideoPreviewItem item in m_converterPageData.Files)
            {
                m_fOverallDuration += item.Duration;
            }

            if (MainWindow.Instance.WindowMainMenu != null)
            {
                MainWindow.Instance.WindowMainMenu.IsEnabled = false;
            }

            // Name reservations last for one run. Clearing them here lets a new run reuse names
            // when the files no longer exist.
            m_reservedTargets.Clear();
            // Cancellation is enabled, but stopping a run depends on the m_bAbort checks rather
            // than on CancellationPending.
            this.m_worker = new AshBackgroundWorker();
            this.m_worker.WorkerSupportsCancellation = true;
            this.m_worker.DoWork += new DoWorkEventHandler(m_worker_DoWork);
            this.m_worker.RunWorkerAsync();
            this.m_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_worker_RunWorkerCompleted);

            if (MainWindow.Instance.TaskbarItemInfo != null)
            {
                MainWindow.Instance.TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
                MainWindow.Instance.TaskbarItemInfo.ProgressValue = 0;
            }
        }

        /// <summary>
        /// Both properties return null once the referenced object has been collected.
        /// </summary>
        private IWizard Wizard
        {
            get
            {
                return (IWizard)m_wizard.Target;
            }
        }

        private IWizardPage OnAbortedPage
        {
            get
            {
                return (IWizardPage)m_onAbortedPage.Target;
            }
        }

        /// <summary>
        /// Runs after all encodes return. It first restores the main menu and taskbar and clears
        /// m_worker, which allows the page to be left again.
        /// </summary>
        void m_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (MainWindow.Instance.WindowMainMenu != null)
            {
                MainWindow.Instance.WindowMainMenu.IsEnabled = true;
            }

            if (MainWindow.Instance.TaskbarItemInfo != null)
            {
                MainWindow.Instance.TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
                MainWindow.Instance.TaskbarItemInfo.ProgressValue = 0;
            }

            m_worker = null;

            // The abort path runs whenever an abort was requested, even if an encode failed
            // because of it.
            if (m_bAbort == true)
            {
                // got aborted
                m_bAbort = false;

                firePropertyChanged("AbortButtonEnabled");
                Progress = 0;
                // Clears any items left when encoding stopped early, so the list is empty if the
                // page is shown again.
                m_processedItems.Clear();
                CurrentTimeSeconds = 0;
                RemainingTimeSeconds = 0;

                string sTitle = Lang._("MovieStudio.Convert.ConverterProgresPage.AbortedByUser.Title",
                                     "Process aborted");
                string sMessage = Lang._("MovieStudio.Convert.ConverterProgressPage.AbortedByUser.Message",
                    "The process was aborted successfully.");
                Dialogs.MessageDialog.Show(sMessage, sTitle, MessageBoxButton.OK, MessageBoxImage.Information);

                // allow navigation
                this.Wizard.ShowNavigationControl(true);

                this.Wizard.ShowTitle(true);

                // auto-navigate to the page where you have go back to from the progress page
                IWizardPage wizardPage = Next;
                // Temporarily makes the abort target the next page so that NextPage navigates
                // there. It then restores the normal successor for later runs.
                Next = OnAbortedPage;
                Wizard.NextPage();
                Next = wizardPage;
            }
            else
            {
                // With the box checked, the outcome is logged, OnLeave restores the execution
                // state and stops the timer, and then the application closes instead of going to
                // the next page.
                if (shutDownCheckbox.IsChecked == true)
                {
                    if (this.m_outputPageData.ErrorDuringEncode == true)
                    {
                        log.Info("encoding failed");
                    }
                    else
                    {
                        log.Info("encoding was successful");
                    }

                    OnLeave(true);

                    MainWindow.Instance.CloseApp();
                }
                else
                {
                    Wizard.NextPage();
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread. All items are listed first, and then encoding starts.
        /// </summary>
        void m_worker_DoWork(object sender, DoWorkEventArgs e)
        {
            int nItemCount = 0;
            foreach (VideoPreviewItem item in m_converterPageData.Files)
            {
                ConverterProgressItem progressItem = new ConverterProgressItem();
                progressItem.Item = item;
                // show a small version of the video, or the video preview item image
                progressItem.ProgressImage = item.PreviewImage;
                progressItem.Progress = 0;
                // Invoke waits until the UI thread has added the item, so every item is in the
                // collection before the snapshot below.
                this.Dispatcher.Invoke(new Action<ConverterProgressItem>((ConverterProgressItem _progressItem) =>
                    {
                        lock (m_processedItems)
                        {
                            m_processedItems.Add(_progressItem);
                        }
                    }), progressItem);

                // Pauses after each of the first five items so the list box can show them as they
                // arrive. Later items are added without delay.
                if (nItemCount < 5)
                {
                    // the list box must be updated
                    Thread.Sleep(200);
                }
                nItemCount++;
            }

            // Encoding removes items from the collection, so the loops iterate over this snapshot
            // instead of the live list.
            ConverterProgressItem[] items = null;
            lock (m_processedItems)
            {
                // need to cache the items, otherwise we may get "collection was modified exceptions"
                items = m_processedItems.ToArray();
            }

            bool bIsBoxedEncoderAvailableAndLicensed = Moviestudio.Instance.IsBoxedEncoder;
            if (bIsBoxedEncoderAvailableAndLicensed == true)
            {
                ParallelOptions po = new ParallelOptions();
                // At most four files encode at the same time. Each task checks the abort flag
                // before it starts an item.
                po.MaxDegreeOfParallelism = 4;
                Parallel.ForEach(items, po, (ConverterProgressItem _progressItem) =>
                {
                    if (this.m_bAbort == true)
                    {
                        return;
                    }

                    encodeItem(_progressItem);
                });
            }
            else
            {
                // Sequential path. It stops after the current file once an abort is requested, and
                // encodeItem also returns early when the flag is already set.
                foreach (ConverterProgressItem progressItem in items)
                {
                    encodeItem(progressItem);

                    if (this.m_bAbort == true)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Stops the progress timer. The execution-state call here is the counterpart of the one
        /// made in OnEntered.
        /// </summary>
        public override void OnLeave(bool nextPage)
        {
            base.OnLeave(nextPage);

            Peru.System.SetThreadExecutionState(2);

            if (m_timer != null)
            {
                m_timer.Stop();
            }
            m_timer = null;

        }

        /// <summary>
        /// abort conversion
        /// </summary>
        /// <returns>false, if user pressed no, or cancel</returns>
        public bool Abort()
        {
            // While a run is active, the user must confirm. Answering No leaves the flag unset and
            // returns false.
            if (this.m_worker != null)
            {
                string sCaption = Lang._("MovieStudio.ConvertWizard.Abort.Title", "Abort the process?");
                string sMessage = Lang._("MovieStudio.ConverterProgressPage.Abort.Message",
                    "Abort the process and go back? Any unsaved data will be lost.");
                MessageBoxResult result = MessageDialog.Show(sMessage,
                    sCaption, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    m_bAbort = true;
                    firePropertyChanged("AbortButtonEnabled");
                    return true;
                }
                return false;
            }

            // With no worker running, the flag is set without asking, and the method reports that
            // the abort was accepted.
            m_bAbort = true;
            firePropertyChanged("AbortButtonEnabled");
            return true;
        }

        /// <summary>
        /// The click result is ignored. The flag and the button's enabled state carry the outcome.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Abort();
        }

        #endregion

        #region properties

        public override string WizardTitle
        {
            get
            {
                return Lang._("MovieStudio.ConverterProgressPage.produceProject", "Produce project");
            }
        }

        public override string WizardDescription
        {
            get
            {
                return String.Empty;
            }
        }

        #endregion

        /// <summary>
        /// Keeps the application's exit action in line with the shutdown checkbox whenever it is
        /// checked or unchecked.
        /// </summary>
        private void ShutDownCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            updateApplicationOnExitAction();
        }

        /// <summary>
        /// A checked box maps to Exit, and unchecked or indeterminate maps to DoNothing. The result
        /// is stored in utils.ApplicationOnExitAction.
        /// </summary>
        private void updateApplicationOnExitAction()
        {
            AshApplication.ExitOptions action;
            if (this.shutDownCheckbox.IsChecked == true)
            {
                action = AshApplication.ExitOptions.Exit;
            }
            else
            {
                action = AshApplication.ExitOptions.DoNothing;
            }

            utils.ApplicationOnExitAction = action;
        }

        /// <summary>
        /// property needed for the databinding
        /// </summary>
        public bool AbortButtonEnabled
        {
            // The button is disabled from the moment an abort is requested until the next run
            // resets the flag, which prevents repeated requests.
            get
            {
                return (m_bAbort == false);
            }
        }
    }
}
