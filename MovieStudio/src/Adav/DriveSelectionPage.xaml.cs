/*
 * Wizard page where the user picks the burn destination: either a disc writer with a write speed
 * or, with save-to-target checked, a folder on disk. The shared BurningData object is both the
 * page's DataContext and the state that a DriveListView writes the selection into, and the page
 * reads it back when the user tries to move on. Entering the page fills the drive list for DVD or
 * Blu-ray, depending on the chosen media format, and turns on drive-change notifications and
 * autoplay suppression. Leaving the page turns both off again. CanLeavePage is the gate that
 * refuses to advance, with a message, for each problem it finds.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.IO;

using System.ComponentModel;

using Common;
using Common.Logging.Interfaces;
using Common.Logging.Classes;

using Adav2.Interop;

using Ash_Lang2.Interop;

using MovieStudio.Adav.controls;
using MovieStudio.Adav.classes;
using MovieStudio.Interop;
using MovieStudio.Classes;

using MovieStudio.Output.Classes;
using System.Windows.Threading;
using MovieStudio.Dialogs;
using MovieStudio.Adav.controls;
using MovieStudio.Controls;
using static MovieStudio.Controls.WizardTitle;

using Peru;

namespace MovieStudio.Adav
{
    /// <summary>
    /// Interaction logic for DriveSelectionPage.xaml
    /// </summary>
    public partial class DriveSelectionPage : BaseWizardPage, IWizardPage
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        private DriveListView m_DriveListView = null;
        
        private classes.BurningData m_data = null;
        private OutputPageData m_outputPageData = null;

        private string m_sHelpTopic = null;

        public DriveSelectionPage(OutputPageData outputPageData, classes.BurningData data, WizardTitleData wizardTitleData, string sHelpTopic)
            : base(wizardTitleData)
        {
            InitializeComponent();

            m_sHelpTopic = sHelpTopic;

            m_data = data;
            m_outputPageData = outputPageData;
            // The DriveListView binds the XAML list to its own drive collection and stores the
            // user's choice in data.SelectedDrive.
            m_DriveListView = new DriveListView(DrivesListView, data);

            this.DataContext = data;
        }

        public override BaseWizardPage CleanUp()
        {
            // Drops the references to the shared data and the helper. After this, any method that
            // reads m_data or m_DriveListView finds null.
            this.DataContext = null;
            m_DriveListView = null;
            m_outputPageData = null;
            m_data = null;

            return base.CleanUp();
        }

        public override bool CanLeavePage(bool nextPage)
        {
            // Going back is always allowed; only moving forward is validated.
            if (nextPage)
            {
                if (!this.m_data.IsSaveToTargetChecked)
                {
                    // Checks run in a fixed order and stop at the first failure, so the user sees
                    // one message at a time: selection, busy drive, empty drive, write speed, then
                    // the disc itself.
                    classes.CustomDrive drive = m_data.SelectedDrive;
                    if (drive == null)
                    {
                        MessageDialog.Show(Lang._("MovieStudio.DriveSelectionPage.NoSelectedDrive.Message", "No drive selected. Please select a drive."), null, MessageBoxButton.OK, MessageBoxImage.Hand);
                        return false;
                    }

                    if (drive.IsLoading)
                    {
                        MessageDialog.Show(Lang._("MovieStudio.DriveSelectionPage.DriveIsLoading.Message", "The selected drive is currently busy. Please wait."), null, MessageBoxButton.OK, MessageBoxImage.Hand);
                        return false;
                    }

                    if (!drive.HasDisc)
                    {
                        MessageDialog.Show(Lang._("MovieStudio.DriveSelectionPage.DriveIsEmpty.Message", "The selected drive is empty. Please insert a disc."), null, MessageBoxButton.OK, MessageBoxImage.Hand);
                        return false;
                    }

                    // A speed of zero or below means no speed has been chosen.
                    if (m_data.SelectedWriteSpeed <= 0)
                    {
                        MessageDialog.Show(Lang._("MovieStudio.DriveSelectionPage.NoDriveSpeedSelected.Message", "No drive speed selected. Please select a drive speed."), null, MessageBoxButton.OK, MessageBoxImage.Hand);
                        return false;
                    }

                    bool bHasToEraseDisc = false;
                    // checkDrive repeats the empty-drive test and then applies the DVD or Blu-ray
                    // medium rules for the project type set in OnEnter.
                    AdavHandler.DriveCheckErrors error = m_DriveListView.checkDrive(drive, out bHasToEraseDisc);
                    if (error == AdavHandler.DriveCheckErrors.NoDisc)
                    {
                        MessageDialog.Show(Lang._("MovieStudio.DriveSelectionPage.DriveIsEmpty.Message", "The selected drive is empty. Please insert a disc."), null, MessageBoxButton.OK, MessageBoxImage.Hand);
                        return false;
                    }
                    else if (error == AdavHandler.DriveCheckErrors.NotWritable || error == AdavHandler.DriveCheckErrors.NotErasable)
                    {
                        // Both results mean the disc cannot be used as it is, so they share one
                        // message.
                        MessageDialog.Show(Lang._("MovieStudio.DriveSelectionPage.DiscNotWritable.Message", "The disc is not writable. Please insert a writable disc."), null, MessageBoxButton.OK, MessageBoxImage.Hand);
                        return false;
                    }
                    else if (error == AdavHandler.DriveCheckErrors.WrongMediaType)
                    {
                        String sTypeStringName = "";

                        if (m_DriveListView.IsDvdProject)
                        {
                            sTypeStringName = Lang._("MovieStudio.DriveSelectionPage.NoDvdInside.Message", "The disc inserted is not a DVD. Please insert a writable DVD.");
                        }
                        else
                        {
                            sTypeStringName = Lang._("MovieStudio.DriveSelectionPage.NoBdInside.Message", "The disc inserted is not a Blu-ray. Please insert a writable Blu-ray.");
                        }

                        MessageDialog.Show(sTypeStringName, null, MessageBoxButton.OK, MessageBoxImage.Hand);
                        return false;
                    }
                    else if (bHasToEraseDisc)
                    {
                        // Reached only when the check returned None but the disc holds erasable
                        // data; the readable medium type name comes from the ADAV utility.
                        string sErasableMedia = Adav2.Interop.Utils.MediumTypeToString(drive.Disc.MediumType);
                        // The name replaces the %MEDIUMTYPE% placeholder. Answering No keeps the
                        // user on this page, and Yes lets the wizard continue.
                        if (MessageDialog.Show(Lang._("MovieStudio.DriveSelectionPage.EraseMedium.Message", "%MEDIUMTYPE% already contains data. Would you like to erase it?").Replace("%MEDIUMTYPE%", sErasableMedia), null, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        {
                            return false;
                        }
                    }

                    log.Info("DriveSelectionPage CanLeave @ Burn to " + (m_DriveListView.IsDvdProject ? "DVD" : "BluRay") + " in " + drive.ToString());

                    if (drive != null)
                    {
                        log.Info("DriveSelectionPage CanLeave @     Drive: " + drive.ToString());
                        if (drive.Disc != null)
                        {
                            log.Info("DriveSelectionPage CanLeave @     Disc: " + Adav2.Interop.Utils.MediumTypeToString(drive.Disc.MediumType));
                        }
                    }
                }
                else
                {
                    // In folder mode no drive is checked; the folder only has to be set and
                    // writable.
                    string sPath = m_data.SaveToTargetNativePath;

                    if (string.IsNullOrEmpty(sPath))
                    {
                        string sTitle = Lang._("MovieStudio.DriveSelectionPage.NoFolderSelected.Caption", "Please select a folder");
                        MessageDialog.Show(Lang._("MovieStudio.DriveSelectionPage.NoFolderSelected.Message", "Please select a target folder for your disc."), sTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return false;
                    }
                    else
                    {
                        bool bIsWritable = false;
                        // A temporary file is created in the folder and removed on close. A missing
                        // folder raises DirectoryNotFoundException, an
                        // IOException, so it is rejected as well.
                        try
                        {
                            using (System.IO.FileStream fs = System.IO.File.Create(System.IO.Path.Combine(sPath, System.IO.Path.GetRandomFileName()), 1, System.IO.FileOptions.DeleteOnClose))
                            {
                            }
                            // Reached only if the file could be created, which means the folder
                            // accepted a write.
                            bIsWritable = true;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            bIsWritable = false;

                        }
                        catch (System.IO.IOException)
                        {
                            bIsWritable = false;
                        }

                        if (!bIsWritable)
                        {
                            string sTitle = Lang._("MovieStudio.DriveSelectionPage.NoWritableFolderSelected.Caption", "Please select a writable folder");
                            MessageDialog.Show(Lang._("MovieStudio.DriveSelectionPage.NoWritableFolderSelected.Message", "The selected folder is not writable. Please select a folder with proper access rights."), sTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            return false;
                        }

                        log.Info("DriveSelectionPage CanLeave @ IsSaveToTargetChecked: " + sPath);
                    }
                }
            }

            return true;
        }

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
            // Paired with StopCancelAutoplay in OnLeave.
            Moviestudio.Instance.StartCancelAutoplay();

            // Only the msf_burnDVD subtype selects the DVD medium list; any other format is
            // treated as Blu-ray.
            bool bDvdProject = (m_outputPageData.SelectedMediaFormat.MediaFormatSubType == Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.msf_burnDVD);
            // The list is filled before the callback is enabled, because change notifications are
            // matched to listed drives by path and are ignored for paths not yet listed.
            this.m_DriveListView.UpdateDrives(bDvdProject);
            this.m_DriveListView.SetDriveChangedCallbackActive(true);
        }

        public override void OnEntered(bool nextPage)
        {
        }

        private void onSelectTargetFolderClick(object sender, RoutedEventArgs e)
        {
            // folder dialog
            doSelectTargetFolder();
        }

        private void doSelectTargetFolder()
        {
            System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog();

            folderDialog.Description = Lang._("MovieStudio.Adav.DriveSelectionPage.SelectTargetFolder", "Select target folder");

            // The last folder is stored as a URI string and converted to a native path for the
            // dialog; an empty value leaves the dialog at its default folder.
            string sLastPath = MainWindow.Instance.LoadString(GlobalDefines.REG_LASTFOLDER_SELECTDISCOUTPUTFOLDER, "");

            if (!string.IsNullOrEmpty(sLastPath))
            {
                folderDialog.SelectedPath = Pathes.UriToNativePath(new Peru.Uri(sLastPath));
            }

            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string sSelectedFolder = folderDialog.SelectedPath;
                // This path is what CanLeavePage later checks for writability.
                this.m_data.SaveToTargetNativePath = sSelectedFolder;

                // Stored back in URI form so the next dialog opens in this folder.
                MainWindow.Instance.StoreString(GlobalDefines.REG_LASTFOLDER_SELECTDISCOUTPUTFOLDER, Pathes.NativePathToUri(sSelectedFolder).ToString());
            }
        }

        public override void OnLeave(bool nextPage)
        {
            base.OnLeave(nextPage);
            // Notifications are switched off on leaving, so later drive changes no longer update
            // this page's list.
            m_DriveListView.SetDriveChangedCallbackActive(false);

            Moviestudio.Instance.StopCancelAutoplay();
        }

        public override string WizardTitle
        {
            get
            {
                return Lang._("MovieStudio.DriveSelectionPage.Title", "Select disc drive");
            }
        }

        public override string WizardDescription
        {
            get
            {
                return Lang._("MovieStudio.DriveSelectionPage.Description", "Please select a disc writer and writing speed to continue.");
            }
        }

        private void FolderTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled keeps the text box from taking the click, so clicking it
            // opens the folder dialog instead of placing a caret for typing.
            e.Handled = true;
            doSelectTargetFolder();
        }

        private void FolderTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Moves the caret to the end so the tail of a long path stays visible after a new
            // folder is set; a null text gives position 0.
            FolderTextBox.Focus();
            FolderTextBox.CaretIndex = FolderTextBox.Text != null ? FolderTextBox.Text.Length : 0;
        }
    }
}
