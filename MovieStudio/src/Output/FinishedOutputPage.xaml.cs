using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Ash_Lang2.Interop;
using Common;
using Common.Wizard.Interfaces;
using MovieStudio.Controls;
using MovieStudio.Dialogs;
using System.Diagnostics;
using MovieStudio.Output.Classes;
using MovieStudio.Classes;
using MovieStudio.Interop.Profile;
using MovieStudio.Adav.classes;
using Common.Logging.Interfaces;
using Common.Logging.Classes;

namespace MovieStudio.Output
{
    /// <summary>
    /// Interaktionslogik für FinishedOutputPage.xaml
    /// </summary>
    public partial class FinishedOutputPage : BaseWizardPage
    {
        // logging interface
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        // useful helper object
        private MovieStudio.Output.Classes.OutputPageData m_data = null;
        private MovieStudio.Adav.classes.BurningData m_burningData = null;

        private string m_sHelpTopic;

        public FinishedOutputPage(OutputPageData data, MovieStudio.Adav.classes.BurningData burningData, IWizard wizard, IWizardPage onErrorReturnPage, string featureModuleId, string sHelpTopic)
            : base(null)
        {
            InitializeComponent();

            m_sHelpTopic = sHelpTopic;

            this.featureModuleId = featureModuleId;

            this.m_wizard = new WeakReference(wizard);
            this.m_onErrorReturnPage = new WeakReference(onErrorReturnPage);

            this.m_data = data;
            this.m_burningData = burningData;
            // Bindings on this page read the shared output data directly.
            this.DataContext = data;

            // Button text and visibility need the loaded controls, so they are set on Loaded
            // instead of in the constructor.
            this.Loaded += new RoutedEventHandler(FinishedOutputPage_Loaded);
        }

        void FinishedOutputPage_Loaded(object sender, RoutedEventArgs e)
        {
            this.BuyNowButton.Content = Ash_Inet.AshInetManager.MenuItemsGetText(Ash_Inet.Ash_Inet2.AinetMenuID.BuyNow);

            if (Ash_Inet.AshInetManager.RegistrationManagerIsFullVersion() == true)
            {
                this.BuyNowButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Cleans any navigation or event registration up to prevent memory leaks.
        /// </summary>
        /// <returns>Always null</returns>
        public override BaseWizardPage CleanUp()
        {
            this.DataContext = null;
            m_data = null;
            m_burningData = null;

            return base.CleanUp();
        }

        public void ShowOpenProjectButton(bool bShow)
        {
            this.openTargetFileButton.Visibility = bShow ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ShowOpenFolderButton(bool bShow)
        {
            this.openTargetFolderButton.Visibility = bShow ? Visibility.Visible : Visibility.Collapsed;
        }

        private WeakReference m_wizard;
        private WeakReference m_onErrorReturnPage;

        /// <summary>
        /// Gets the previous wizard page. Used for the "Cancel button" to allow changing
        /// the settings of the output page.
        /// </summary>
        private IWizardPage OnErrorReturnPage
        {
            get
            {
                return (IWizardPage)m_onErrorReturnPage.Target;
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

        string featureModuleId;

        public override bool CanLeavePage(bool nextPage)
        {
            // Ends the analytics feature each time a leave is checked; a null id skips it.
            if (featureModuleId != null)
            {   
                Ash_Inet.AshInetManager.AnalyticsManagerEndFeature(featureModuleId);
            }
            return true;
        }

        /// <summary>
        /// Returns the current help topic. Every wizard page can have different help topic
        /// </summary>
        public override string HelpTopic
        {
            get
            {
                return m_sHelpTopic;
            }
        }

        public override void OnEnter(bool nextPage)
        {
            base.OnEnter(nextPage);

            // hide the wizard navigation control, because only the close button must be shown
            Wizard.HideNavigationControl(true);

            // For these disc formats no single file is produced, so only the folder button can
            // apply, and only when saving to a target was chosen.
            if (m_data.SelectedMediaFormat.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.msf_burnDVD ||
                m_data.SelectedMediaFormat.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.msf_burnBluray)
            {
                ShowOpenProjectButton(false);
                ShowOpenFolderButton(m_burningData.IsSaveToTargetChecked);
            }
            
            MovieStudio.Interop.Moviestudio.Instance.StopCancelAutoplay();

            // encoding was successful, show appropriate message
            if (m_data.ErrorDuringEncode == false)
            {
                log.Info("encoding was successful");
            }
            else
            {
                log.Info("encoding failed");
            }
        }

        /// <summary>
        /// This event handler gets called when the wizard page has finished loading. Now the show animation of
        /// the success/error page can be played.
        /// </summary>
        /// <param name="nextPage">True if the next button was pressed, false if the previous button was pressed</param>
        public override void OnEntered(bool nextPage)
        {
            // start animation of success page. clone it because we need a new instance for the error page
            this.successImage.BeginStoryboard(((Storyboard)this.Resources["FadeInIcon"]).Clone());
            // Each image gets its own clone because one storyboard instance cannot drive two
            // targets independently.
            this.errorImage.BeginStoryboard(((Storyboard)this.Resources["FadeInIcon"]).Clone());
        }

        // open target file in windows explorer
        private void OpenTargetFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Peru.Uri targetFileUri = m_data.GetTargetFileURI();
                // A missing target file does nothing, with no message shown.
                if (Peru.System.FileExists(targetFileUri))
                {

                    Peru.FileType ft = Peru.FileTypesManager.GetFileTypeFromUri(targetFileUri);
                    // Without a registered file type the shell would have nothing to launch, so
                    // the user is told instead.
                    if (ft != null)
                    {
                        Process.Start(Peru.Pathes.UriToNativePath(m_data.GetTargetFileURI()));
                    }
                    else
                    {
                        // show information message that no associated application was found
                        string sTitle = Lang._("MovieStudio.Message.NoAssociatedApplicationForFileTypeFound.Caption", "Could not open file");
                        string sMessage = Lang._("MovieStudio.Message.NoAssociatedApplicationForFileTypeFound.Message", "No associated application for the file type was found.");
                        MessageDialog.Show(sMessage, sTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                Peru.Uri targetFileUri = m_data.GetTargetFileURI();
                log.Warning("could not play videofile after encoding: " + (targetFileUri!=null? targetFileUri.ToString() : "uri=null"));
                log.Exception(ex);
            }
        }

        // open target folder in windows explorer
        private void OpenTargetFolder_Click(object sender, RoutedEventArgs e)
        {
            if (m_data.SelectedMediaFormat.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.msf_burnDVD ||
                m_data.SelectedMediaFormat.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.msf_burnBluray)
            {
                // Disc formats store a native path, so it is converted to a URI for the existence
                // check but launched natively.
                if (Peru.System.FolderExists(Peru.Pathes.NativePathToUri(m_burningData.SaveToTargetNativePath)))
                {
                    Process.Start(m_burningData.SaveToTargetNativePath);
                }
            }
            else
            {

                if (Peru.System.FolderExists(m_data.TargetDirectoryURI))
                {
                    Process.Start(Peru.Pathes.UriToNativePath(m_data.TargetDirectoryURI));
                }

            }
        }

        /// <summary>
        /// Exits the wizard and returns to the main menu of the application
        /// </summary>
        private void ReturnToMainMenu_Click(object sender, RoutedEventArgs e)
        {
            // we do not want to provide a previous page to disallow the error page return to the output
            // page 
            Next = null;

            // simply navigate to the next page, this the main menu button
            Wizard.NextPage();
        }

        private void SendErrorReport_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance.SendReport(false, "Error during encode", "Crash Report %APPNAME%", true);
        }

        public override string WizardTitle
        {
            get
            {
                return String.Empty;
            }
        }

        public override string WizardDescription
        {
            get
            {
                return String.Empty;
            }
        }

        private void ContinueEditingWindow_Click(object sender, RoutedEventArgs e)
        {
            Wizard.ShowNavigationControl(true);
            Wizard.ShowTitle(true);
            
            // Temporarily points Prev at the return page for one backward step, then restores it.
            IWizardPage prevTmp = Prev;
            Prev = OnErrorReturnPage;
            Wizard.PreviousPage();
            Prev = prevTmp;
        }

        private void BuyNowButton_Click(object sender, RoutedEventArgs e)
        {
            Ash_Inet.AshInetManager.OpenWebTargetInBrowser2("buynow", "x-pos=outputpage");
        }
    }
}
