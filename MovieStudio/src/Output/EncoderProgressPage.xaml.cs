using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Common;
using Common.Wizard.Interfaces;
using MovieStudio.Controls;
using System.Windows.Media.Imaging;
using MovieStudio.Output.Classes;
using Ash_Lang2.Interop;
using MovieStudio.Dialogs;
using MovieStudio.Classes;
using MovieStudio.Interfaces;
using System.Windows.Shell;
using Common.Logging.Classes;
using Common.Logging.Interfaces;

namespace MovieStudio.Output
{
    /// <summary>
    /// Interaktionslogik für EncoderProgressPage.xaml
    /// </summary>
    public partial class EncoderProgressPage : BaseWizardPage
    {
        // logging interface
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        private OutputPageData m_data = null;
        private MovieStudio.Adav.classes.BurningData m_burningData = null;

        private EncoderPageDataContext encoderPageDataContext = null;

        private string m_sHelpTopic;

        public EncoderProgressPage(OutputPageData data, MovieStudio.Adav.classes.BurningData burningData, IWizard wizard, IWizardPage onAbortedPage, string sHelpTopic)
            : base(null)
        {
            this.InitializeComponent();

            m_sHelpTopic = sHelpTopic;

            this.encoderPageDataContext = new EncoderPageDataContext();

            this.m_data = data;
            this.m_burningData = burningData;
            // Wizard and return page are held weakly so this page does not keep them alive; the
            // Wizard and OnAbortedPage getters can return null once they are collected.
            this.m_wizard = new WeakReference(wizard);
            this.m_onAbortedPage = new WeakReference(onAbortedPage);
            m_bAborted = false;

            this.DataContext = encoderPageDataContext;
            // Syncs the application's exit action with the checkbox's initial state.
            updateApplicationOnExitAction();
        }

        /// <summary>
        /// Cleans any navigation or event registration up to prevent memory leaks.
        /// </summary>
        /// <returns>Always null</returns>
        public override BaseWizardPage CleanUp()
        {
            // Clearing data references lets queued dispatcher callbacks detect cleanup and return
            // early.
            this.DataContext = null;
            encoderPageDataContext = null;
            m_data = null;
            m_burningData = null;

            return base.CleanUp();
        }

        /// <summary>
        /// Sets if the aborting process is taken place or if the encoding process
        /// has ended.
        /// </summary>
        private bool m_bAborted = false;

        /// <summary>
        /// Is this wizard page able to be left?
        /// Override to prevent your wizard page from being left.
        /// </summary>
        /// <param name="nextPage">True, if user clicked on next button, false if the previous button</param>
        /// <returns>True if this page can be leaved, false otherwise</returns>
        public override bool CanLeavePage(bool nextPage)
        {
            return true;
        }

        /// <summary>
        /// Returns the help topic for this specific wizard page.
        /// </summary>
        public override string HelpTopic
        {
            get
            {
                return m_sHelpTopic;
            }
        }

        #region Member variables

        private IProjectEncoder m_encoder = null;

        private WeakReference m_wizard;
        private WeakReference m_onAbortedPage;

        /// <summary>
        /// Gets the previous wizard page. Used for the "Cancel button" to allow changing
        /// the settings of the output page.
        /// </summary>
        private IWizardPage OnAbortedPage
        {
            get
            {
                return (IWizardPage)m_onAbortedPage.Target;
            }
        }

        /// <summary>
        /// Gets the current wizard object where this page is part of
        /// </summary>
        private IWizard Wizard
        {
            get
            {
                return (IWizard)m_wizard.Target;
            }
        }

        #endregion

        public override void OnEnter(bool nextPage)
        {
            base.OnEnter(nextPage);

            if (nextPage)
            {
                // hide the wizard navigation control, only show the FINISH button
                Wizard.HideNavigationControl(true);
                Wizard.HideTitle(true);
            }
        }

        private long m_nEncodingStartTime = 0;

        /// <summary>
        /// The media encoding process has started.
        /// </summary>
        /// <param name="nextPage">True if the next button was pressed</param>
        public override void OnEntered(bool nextPage)
        {
            // Keeps the system and display awake while encoding; OnLeave drops back to
            // ContinousRequired only.
            Peru.System.SetThreadExecutionState(Peru.ThreadExecutionState.ContinousRequired | Peru.ThreadExecutionState.DisplayRequired | Peru.ThreadExecutionState.SystemRequired);

            // A page instance runs one encoder at a time; entering while one is still alive is an
            // error.
            if (m_encoder != null)
            {
                throw new Exception("encoder object already generated");
            }

            if (nextPage)
            {
                if (MainWindow.Instance.TaskbarItemInfo != null)
                {
                    MainWindow.Instance.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
                    MainWindow.Instance.TaskbarItemInfo.ProgressValue = 0;
                }
                if (MainWindow.Instance.WindowMainMenu != null)
                {
                    MainWindow.Instance.WindowMainMenu.IsEnabled = false;
                }

                // generate correct encoder depending on selected format type
                this.m_encoder = EncoderProgressFactory.CreateEncoder(m_data, m_burningData);
                // Handlers are attached before StartEncoder so no early progress or finish
                // callback is missed.
                m_encoder.VideoEncoderCallback += new ProjectEncoder.EncodingProgress(m_encoder_VideoEncoderCallback);
                m_encoder.FinishedEncodingCallback += new ProjectEncoder.FinishedEncodingCallbackEvent(m_encoder_FinishedEncodingCallback);

                // start encoding
                m_encoder.StartEncoder();

                // Taken after StartEncoder returns, so elapsed time excludes encoder startup done
                // inside that call.
                m_nEncodingStartTime = Peru.TimeManager.TimeMillis;
            }
        }

        void m_encoder_FinishedEncodingCallback(bool bSuccess)
        {
            // Runs on the encoder's thread; the encoder is dropped before UI work so Abort stops
            // asking for confirmation and OnEntered may create a new one.
            if (m_encoder != null)
            {
                m_encoder.Dispose();
            }
            m_encoder = null;

            // All page and window state is touched only on the UI thread; the success flag is
            // passed as an argument rather than captured.
            this.Dispatcher.BeginInvoke(new Action<bool>((bool bSuccess2) =>
                {
                    if (MainWindow.Instance.WindowMainMenu != null)
                    {
                        MainWindow.Instance.WindowMainMenu.IsEnabled = true;
                    }
                    if (MainWindow.Instance.TaskbarItemInfo != null)
                    {
                        MainWindow.Instance.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
                    }

                // CleanUp may have run before this queued delegate executes; then there is nothing
                // to update or navigate.
                if (encoderPageDataContext == null || m_data == null)
                    return;

                    // was encoding aborted or was it successful?
                    if (m_bAborted == true)
                    {
                        // reset aborted to false
                        m_bAborted = false;

                        // reset encoding progress display items
                        // reset the encoding progress for the next use
                        encoderPageDataContext.EncoderProgress = 0;
                        // remove the old encoding preview image
                        encoderPageDataContext.PreviewImage = null;
                        encoderPageDataContext.CurrentTimeSeconds = 0;
                        encoderPageDataContext.RemainingTimeSeconds = 0;

                        // show information message that process was aborted
                        string sTitle = Lang._("MovieStudio.Output.EncoderProgressPage.AbortedByUser.Title", "Process aborted");
                        string sMessage = Lang._("MovieStudio.Output.EncoderProgressPage.AbortedByUser.Message", "The process was aborted successfully.");
                        MessageDialog.Show(sMessage, sTitle, MessageBoxButton.OK, MessageBoxImage.Information);


                        // return to previous page (the output configuration page)
                        IWizardPage nextTmp = Next;
                        Next = OnAbortedPage;
                        Wizard.NextPage();
                        Next = nextTmp;
                    }
                    else
                    {
                        // process was successfully, close wizard
                        if (bSuccess2)
                        {
                            encoderPageDataContext.EncoderProgress = 1.0d;
                            m_data.ErrorDuringEncode = false;
                        }
                        else
                        {
                            m_data.ErrorDuringEncode = true;
                        }

                        // encoding process was successful, go to next page
                        bool bPowerOff = shutDownCheckbox.IsChecked.GetValueOrDefault() && shutDownCheckbox.IsChecked.HasValue;
                        if (bPowerOff == true)
                        {
                            if (m_data.ErrorDuringEncode == true)
                            {
                                log.Info("encoding failed");
                            }
                            else
                            {
                                log.Info("encoding was successful");
                            }
                            // call OnLeave with parameter true because there was no other OnLeave call 
                            // because it is wrapped in this method because of UI thread handling
                            OnLeave(true);

                            MainWindow.Instance.CloseApp("encoding done - shutdown activated");
                        }
                        else
                        {
                            Wizard.NextPage();
                        }
                    }
                }), bSuccess);
        }

        /// <summary>
        /// Delegate for receiving callbacks made by the encoding process containing
        /// progress and a preview picture.
        /// </summary>
        private delegate void OnProgressDelegate(
            BitmapSource picture,
            double fProgress, 
            double fTimeElapsed, 
            double fTimeRemaining,
            ProjectEncoder.EncoderPhase phase);

        private bool m_encoder_VideoEncoderCallback(IProjectEncoder encoder, BitmapSource picture, double fProgress)
        {
            // update progress of video encoder
            double fTimeRemaining = 0;
            // Elapsed seconds since StartEncoder returned; e.g. a tick 90000 ms after
            // m_nEncodingStartTime gives 90.0.
            double fTimeElapsed = (double)(Peru.TimeManager.TimeMillis - m_nEncodingStartTime) / 1000d;
            // No remaining-time estimate during the first minute, so early progress values do not
            // produce wild estimates; the view shows 0 remaining until then.
            if (fTimeElapsed > 60)
            {
                // Linear extrapolation: at 120 s elapsed and progress 0.25, total is 480 s, so 360
                // s remain. Progress of 0 gives an infinite value here.
                fTimeRemaining = fTimeElapsed / fProgress - fTimeElapsed;
            }

            // The callback arrives off the UI thread, so values are captured now and applied on
            // the dispatcher; the page may be cleaned up before the delegate runs.
            this.Dispatcher.BeginInvoke(new OnProgressDelegate(
                delegate(BitmapSource picture2, double fProgress2, double fTimeElapsed2, double fTimeRemaining2, ProjectEncoder.EncoderPhase phase2) {

                    if (encoderPageDataContext == null)
                        return;

                    encoderPageDataContext.CurrentTimeSeconds = fTimeElapsed2;
                    encoderPageDataContext.RemainingTimeSeconds = fTimeRemaining2;
                    // The view model holds progress as a percentage (0..100) while the taskbar
                    // below takes the raw fraction (0..1).
                    encoderPageDataContext.EncoderProgress = fProgress2 * 100;

                    // A null picture keeps the last preview instead of blanking it.
                    if (picture2 != null)
                    {
                        encoderPageDataContext.PreviewImage = picture2;
                    }

                    if (MainWindow.Instance.TaskbarItemInfo != null)
                    {
                        MainWindow.Instance.TaskbarItemInfo.ProgressValue = fProgress2;
                    }
                    encoderPageDataContext.Phase = phase2;
                }),
                picture,
                fProgress,
                fTimeElapsed,
                fTimeRemaining,
                encoder.Phase);

            // return true if encoding process should be continued, return false
            // to abort it
            return (m_bAborted == false);
        }

        /// <summary>
        /// Called both by wizard navigation and directly before shutdown after encoding.
        /// </summary>
        public override void OnLeave(bool nextPage)
        {
            base.OnLeave(nextPage);
            // Releases the display and system requirements set in OnEntered.
            Peru.System.SetThreadExecutionState(Peru.ThreadExecutionState.ContinousRequired);

            // reset the encoding progress for the next use
            encoderPageDataContext.EncoderProgress = 0;
            // remove the old encoding preview image
            encoderPageDataContext.PreviewImage = null;
            encoderPageDataContext.CurrentTimeSeconds = 0;
            encoderPageDataContext.RemainingTimeSeconds = 0;
        }

        private void AbortButton_Click(object sender, RoutedEventArgs e)
        {
            Abort();
            // cancel the shut down checkbox too because the user wants to stay
            // and he does not want to shut down the application
            this.shutDownCheckbox.IsChecked = false;
            // Setting IsChecked already raises Unchecked when it changes; this call also covers
            // the case where it was already unchecked.
            updateApplicationOnExitAction();
        }


        /// <summary>
        /// User clicked on the abort button or clicked on the close button
        /// in the upper right while the process is currently in progress.
        /// It will print a question if the user really wants to abort the process.
        /// </summary>
        public bool Abort()
        {
            // Only a running encoder needs confirmation; the flag is read by the next progress
            // callback, whose false return stops encoding.
            if (m_encoder != null)
            {
                string sTitle =
                    Lang._("MovieStudio.ConvertWizard.Abort.Title", "Abort the process?");
                // ask user if he really wants to abort
                string sMessage =
                    Lang._("MovieStudio.EncoderProgressPage.Abort.Message", "Abort the process and go back to the video editing page?");

                bool bAbort = (MessageDialog.Show(sMessage, sTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
                if (bAbort == true)
                {
                    // set aborted to true
                    m_bAborted = true;
                    // Encoding stops asynchronously; the finished callback performs the reset and
                    // navigation.
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // encoding process not yet started, can abort silently
                m_bAborted = true;
                return true;
            }
        }

        public override string WizardTitle
        {
            get
            {
                return Lang._("MovieStudio.EncoderProgressPage.Title", "Produce project");
            }

        }

        public override string WizardDescription
        {
            get
            {
                return String.Empty;
            }
        }

        private void ShutDownCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            updateApplicationOnExitAction();
        }

        private void updateApplicationOnExitAction()
        {
            // The app-wide exit action follows the checkbox: checked means exit and power off,
            // anything else (unchecked or indeterminate) exit only.
            MovieStudio.Classes.utils.ApplicationOnExitAction =
                (this.shutDownCheckbox.IsChecked == true) ?
                Common.AshApplication.ExitOptions.PowerOff :
                Common.AshApplication.ExitOptions.JustExit;
        }
    }
}
