/*
 * Lets the user choose an output media format and profile from lists held in the shared
 * OutputPageData. OnEnter subscribes to the data's PropertyChanged and restores the last format
 * and profile by matching stored TextIds. Every later change of SelectedMediaFormat refreshes the
 * wizard navigation, the Next button text and the Dolby and CUDA logos. The logos depend on
 * whether any profile in the format has ac3 audio or 264 video. In builds that are not the full
 * version, a format with ac3 audio is rejected both when it is selected and when the user tries to
 * go forward. Next routes DVD and Blu-ray burn formats through the drive selection page. OnLeave
 * unsubscribes and stores the current choices, and logs them plus sends analytics only when moving
 * forward.
 */
using System;

using System.Windows;
using System.Windows.Controls;


using MovieStudio.Output.Classes;
using MovieStudio.Controls;

using MovieStudio.Classes;


using Common.Logging.Interfaces;
using Ash_Lang2.Interop;
using MovieStudio.Interop.Profile;
using MovieStudio.Dialogs;
using Ash_Inet;
using MovieStudio.Adav;

namespace MovieStudio.Output
{
    public partial class SelectMediaFormatPage : BaseWizardPage
    {

        private static readonly ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        private OutputPageData m_data;
        /// <summary>
        /// Built once in the constructor so that the same delegate instance is added in OnEnter and
        /// removed in OnLeave.
        /// </summary>
        private System.ComponentModel.PropertyChangedEventHandler m_propertyChangedHandler;
        private WizardNavigationControl m_wizardNavigationControl;

        /// <summary>
        /// May be null, in which case Next never routes through it.
        /// </summary>
        private DriveSelectionPage m_DriveSelectionPage;

        private string m_sHelpTopic;
    
        public SelectMediaFormatPage(OutputPageData data,
                                     MovieStudio.Controls.WizardTitle.WizardTitleData wizardTitleData, WizardNavigationControl wizardNavigationControl,
                                     DriveSelectionPage driveSelectionPage, string sHelpTopic)
            : base(wizardTitleData)
        {

            InitializeComponent();
         
            m_sHelpTopic = sHelpTopic;
            this.DataContext = data;
            m_data = data;
            m_DriveSelectionPage = driveSelectionPage;
            m_wizardNavigationControl = wizardNavigationControl;

            m_propertyChangedHandler = new System.ComponentModel.PropertyChangedEventHandler(m_data_PropertyChanged);
        }

        public override BaseWizardPage CleanUp()
        {
            // Read before the base cleanup runs so the following page can still be returned. It
            // uses base.Next, not the override, so the drive selection page is not what gets
            // returned.
            BaseWizardPage tmpPage = base.Next as BaseWizardPage;
            if (m_DriveSelectionPage != null)
            {
                m_DriveSelectionPage.CleanUp();
            }

            m_DriveSelectionPage = null;
            this.DataContext = null;
            if (m_data != null)
            {
                // Clears the selection on the shared data before this page lets go of it.
                m_data.SelectedMediaFormat = null;
            }
            m_data = null;


            m_wizardNavigationControl = null;

            
            base.CleanUp();

            return tmpPage;
        }

        private void m_data_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a format change matters here. Next depends on the format's subtype, so the
            // navigation and the Next button text are refreshed to match the page the format now
            // leads to.
            if (e.PropertyName.Equals("SelectedMediaFormat"))
            {
                m_wizardNavigationControl.UpdateWizardNavigation(this);
                m_wizardNavigationControl.NextButtonText = ((BaseWizardPage)Next).WizardTitle;

                if (this.hasSelectedFormatADolbyStream())
                {
                    MainWindow.Instance.ShowDolbyLogo();
                }
                else
                {
                    MainWindow.Instance.HideDolbyLogo();
                }

                if (this.hasSelectedFormatH264Video())
                {
                    MainWindow.Instance.ShowCudaLogo();
                }
                else
                {
                    MainWindow.Instance.HideCudaLogo();
                }

            }
        }

        public override bool CanLeavePage(bool nextPage)
        {
            // Moving forward requires a selected format; moving back is always allowed.
            if (nextPage && m_data.SelectedMediaFormat == null)
            {
                string sCaption = Lang._("MovieStudio.Output.SelectMediaFormatPage.noprofileselected.caption", "Select output profile");
                MessageDialog.Show(Lang._("MovieStudio.Output.SelectMediaFormatPage.noprofileselected.message", "Please select an output profile for your video file."), sCaption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }

            // Builds that are not the full version cannot move forward with a format whose
            // profiles include ac3 audio.
            if (!AshInetManager.RegistrationManagerIsFullVersion() && nextPage && hasSelectedFormatADolbyStream())
            {
                MainWindow.Instance.ShowDolbyTrialErrorEncoder();
                return false;
            }


            return true;
        }

        /// <summary>
        /// Returns true as soon as one profile's video extension equals "264", compared
        /// case-sensitively, and returns false when there is no data or no selected format. The
        /// using blocks dispose each profile and its video object at the end of every iteration,
        /// including the one that breaks out.
        /// </summary>
        private bool hasSelectedFormatH264Video()
        {
            bool hasH264Video = false;
            if (m_data != null && m_data.SelectedMediaFormat != null)
            {
                foreach (MovieStudio.Interop.Profile.Profile profile in m_data.SelectedMediaFormat)
                {
                    using (profile)
                    using (MovieStudio.Interop.Profile.Video profileVideo = profile.Video)
                    { 
                        if (profileVideo != null && profileVideo.Extension != null && profileVideo.Extension.Equals("264"))
                        {
                            hasH264Video = true;
                            break;
                        }
                    }
                }
            }

            return hasH264Video;

        }

        /// <summary>
        /// Uses the same scan-and-dispose pattern as hasSelectedFormatH264Video, but checks for an
        /// audio extension equal to "ac3".
        /// </summary>
        private bool hasSelectedFormatADolbyStream()
        {
            bool hasDolbyAudioStream = false;
            if (m_data != null && m_data.SelectedMediaFormat != null)
            {
                foreach (MovieStudio.Interop.Profile.Profile profile in m_data.SelectedMediaFormat)
                {
                    using (profile)
                    using (MovieStudio.Interop.Profile.Audio profileAudio = profile.Audio)
                    { 
                        if (profileAudio != null && profileAudio.Extension != null && profileAudio.Extension.Equals("ac3"))
                        {
                            hasDolbyAudioStream = true;
                            break;
                        }
                    }
                }
            }

            return hasDolbyAudioStream;

        }
    
        public override string HelpTopic
        {
            get { return m_sHelpTopic; }
        }
        

        public override Common.IWizardPage Next
        {
            get
            {
                // Only DVD and Blu-ray formats route through the drive selection page. Every other
                // subtype goes to base.Next.
                if (m_DriveSelectionPage != null && m_data.SelectedMediaFormat != null)
                {
                    switch (m_data.SelectedMediaFormat.MediaFormatSubType)
                    {
                        case MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.msf_burnDVD:
                        case MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.msf_burnBluray:
                            return m_DriveSelectionPage;
                        default:
                            break;

                    }
                }
                return base.Next;
            }
            set
            {
                base.Next = value;
            }
        }

        public override void OnEnter(bool nextPage)
        {
            base.OnEnter(nextPage);

            // The handler is attached only while the page is shown. Because it is attached before
            // the restore below, restoring a format already updates the navigation and the logos.
            m_data.PropertyChanged += m_propertyChangedHandler;
            bool isSuccess = false;
            // An empty string means nothing has been stored, and then no restoration is attempted.
            string oldMediaFormat = MainWindow.Instance.LoadString(GlobalDefines.REG_LAST_OUTPUT_MEDIAFORMAT, "");
            if (oldMediaFormat.Length > 0 && m_data.MediaFormatList != null)
            {
                isSuccess = false;
                foreach (MediaFormat mediaFormat in m_data.MediaFormatList)
                {
                    if (mediaFormat.TextId.Equals(oldMediaFormat))
                    {
                        isSuccess = true;
                        m_data.SelectedMediaFormat = mediaFormat;
                        break;
                    }
                }
                // The profile lookup runs only after a matching format was found and set, and it
                // matches the stored profile TextId against MediaFormatProfileList.
                if (isSuccess)
                {
                    isSuccess = false;
                    string oldMediaFormatProfile = MainWindow.Instance.LoadString(GlobalDefines.REG_LAST_OUTPUT_MEDIAFORMAT_PROFILE, "");
                    if (oldMediaFormatProfile.Length > 0 && m_data.MediaFormatProfileList != null)
                    {
                        foreach (GroupedProfileWrapper profileWrapper in m_data.MediaFormatProfileList)
                        {
                            if (profileWrapper.Profile.TextId.Equals(oldMediaFormatProfile))
                            {
                                isSuccess = true;
                                m_data.SelectedMediaFormatProfile = profileWrapper;
                                break;
                            }
                        }
                    }

                }
            }
            if (isSuccess && m_data.SelectedMediaFormat == null)
            {
                m_data.SelectedMediaFormat = m_data.MediaFormatList[0];
            }

        }

        public override void OnEntered(bool nextPage)
        {
            // Brings the restored selection into view once the page is displayed.
            if (this.MediaFormatListBox.SelectedItem != null)
            {
                this.MediaFormatListBox.ScrollIntoView(this.MediaFormatListBox.SelectedItem);
            }
        }

        public override void OnLeave(bool nextPage)
        {
            base.OnLeave(nextPage);
            // Detached after base.OnLeave, so later changes to the data no longer touch this
            // page's navigation or logos.
            m_data.PropertyChanged -= m_propertyChangedHandler;
          
            if (m_data.SelectedMediaFormat != null)
            {
                if (nextPage) {
                   log.Info("SelectMediaFormatPage - mediaFormat "+m_data.SelectedMediaFormat.TextId);
                   MainWindow.Instance.DoAnalytics(GlobalDefines.AnalyticsItemMediaFormat + m_data.SelectedMediaFormat.TextId);
                }

                // The TextIds are stored on both forward and back navigation, and they are the
                // keys OnEnter matches against.
                MainWindow.Instance.StoreString(GlobalDefines.REG_LAST_OUTPUT_MEDIAFORMAT, m_data.SelectedMediaFormat.TextId);

                if (m_data.SelectedMediaFormatProfile != null)
                {
                    if (nextPage) {
                       log.Info("SelectMediaFormatPage - profileFormat " + m_data.SelectedMediaFormatProfile.Profile.TextId);
                       MainWindow.Instance.DoAnalytics(GlobalDefines.AnalyticsItemMediaProfile + m_data.SelectedMediaFormatProfile.Profile.TextId);
                    }
                    MainWindow.Instance.StoreString(GlobalDefines.REG_LAST_OUTPUT_MEDIAFORMAT_PROFILE, m_data.SelectedMediaFormatProfile.Profile.TextId);
                }
            }

            // The logos are hidden only when going back; moving forward leaves them as they are.
            if (!nextPage)
            {
                MainWindow.Instance.HideDolbyLogo();
                MainWindow.Instance.HideCudaLogo();
            }
        }

        public override string WizardTitle
        {
            get { return Lang._("MovieStudio.Output.SelectMediaFormatPage.Wizard.Title", "Select format"); }
        }

        public override string WizardDescription
        {
            get { return Lang._("MovieStudio.Output.SelectMediaFormatPage.Wizard.Description", "Please select an output format for your video file."); }
        }

        private void mediaFormatListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Full versions may pick any format; the rest of this handler only restricts other
            // builds.
            if(AshInetManager.RegistrationManagerIsFullVersion())
                return;

            // The check runs against the format currently held in m_data, not against e.AddedItems
            // directly.
            if (e.AddedItems.Count > 0 && hasSelectedFormatADolbyStream())
            {
                MainWindow.Instance.ShowDolbyTrialErrorEncoder();
                MovieStudio.Interop.Profile.MediaFormat mediaFormatToSelect;
                // If an item was deselected, the selection reverts to that previous format.
                if (e.RemovedItems.Count > 0)
                {
                    mediaFormatToSelect = (MovieStudio.Interop.Profile.MediaFormat)e.RemovedItems[0];
                    m_data.SelectedMediaFormat = mediaFormatToSelect;
                }
                else
                {
                    // With no previous selection, this searches for the first format with the same
                    // IconName as the added one whose profiles have no ac3 audio. For example,
                    // with [A (ac3), B (same icon, no ac3)], indexToSelect becomes 1 and B is
                    // selected. A match at index 0 and no match at all both end at
                    // MediaFormatList[0].
                    MovieStudio.Interop.Profile.MediaFormat addedMediaFormat = (MovieStudio.Interop.Profile.MediaFormat)e.AddedItems[0];
                    int indexToSelect = -1;
                    for (int i=0; i<m_data.MediaFormatList.Count; i++)
                    {
                        if (m_data.MediaFormatList[i].IconName == addedMediaFormat.IconName) {
                           bool containsDolby = false;
                           // Each scanned profile and its audio object are disposed by the using
                           // blocks, the same way as in hasSelectedFormatADolbyStream.
                           foreach (MovieStudio.Interop.Profile.Profile profile in m_data.MediaFormatList[i])
                           {
                               using (profile)
                               using (MovieStudio.Interop.Profile.Audio profileAudio = profile.Audio)
                               {
                                   if (profileAudio != null && profileAudio.Extension != null && profileAudio.Extension.Equals("ac3"))
                                   {
                                       containsDolby = true;
                                       break;
                                   }
                               }
                           }
                           if (!containsDolby)
                           {
                               indexToSelect = i;
                               break;
                           }
                        }
                    }
                    if (indexToSelect > 0)
                    {
                        m_data.SelectedMediaFormat = m_data.MediaFormatList[indexToSelect];
                    }
                    else
                    {
                        m_data.SelectedMediaFormat = m_data.MediaFormatList[0];
                    }
                }
            }
        }

        private void mediaProfileListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox listbox = sender as ListBox;
            // Keeps the newly selected profile visible in whichever list box raised the event.
            if (listbox != null && listbox.SelectedItem != null)
            {
                listbox.ScrollIntoView(listbox.SelectedItem);
            }
        }



     }
}
