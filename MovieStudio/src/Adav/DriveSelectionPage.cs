/*
 * Presents a wizard step where the user either picks a burner drive, a disc and a write speed, or
 * picks a folder to save the disc output to, and keeps the choice in the shared BurningData. The
 * constructor wraps the XAML drive list in a DriveListView helper and makes BurningData the page's
 * binding source. OnEnter reloads the drive list for DVD or non-DVD output and turns on
 * drive-change callbacks plus autoplay cancelling, and OnLeave turns both off again. CanLeavePage
 * checks the choice only on forward navigation, and the first failing check shows a message and
 * keeps the user on the page. The folder dialog writes the chosen path into BurningData and
 * remembers it for the next time the dialog opens.
 */
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Adav.classes;
using MovieStudio.Classes;
using MovieStudio.Controls;
using MovieStudio.Controls.WizardTitle;
using MovieStudio.Dialogs;
using MovieStudio.Interop;
using MovieStudio.Main;
using MovieStudio.Output.Classes;
using Peru;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MovieStudio.Adav
{
    /// <summary>
    /// Interaction logic for DriveSelectionPage.xaml
    /// </summary>
    //---------------------------------------------------------------------
    // class DriveSelectionPage
    //---------------------------------------------------------------------
    public partial class DriveSelectionPage : BaseWizardPage
    {
        /// <summary>
        /// Helper built around DrivesListView and the burning data; it loads the drive list,
        /// switches drive-change callbacks on and off, and supplies checkDrive and IsDvdProject for
        /// validation. CleanUp sets it to null, so OnEnter, OnLeave and forward validation must not
        /// run after cleanup.
        /// </summary>
        private MovieStudio.Adav.controls.DriveListView m_DriveListView;

        public DriveSelectionPage(OutputPageData outputPageData, BurningData data, MovieStudio.Controls.WizardTitle.WizardTitleData wizardTitleData)
            : base(wizardTitleData)
        {
            // Must come first so that DrivesListView exists before it is handed to the helper
            // below.
            InitializeComponent();

            m_data = data;
            m_outputPageData = outputPageData;

            m_DriveListView = new MovieStudio.Adav.controls.DriveListView(DrivesListView, data);

            // Bindings on the page then read and write this same BurningData instance, which
            // CanLeavePage and the folder dialog also use.
            DataContext = data;
        }

        //---------------------------------------------------------------------
        // CleanUp
        //---------------------------------------------------------------------
        public override BaseWizardPage CleanUp()
        {
            // Bindings are detached before the data they point at is released; afterwards every
            // page method that uses m_data or m_DriveListView would dereference null.
            this.DataContext = null;
            m_DriveListView = null;
            m_outputPageData = null;
            m_data = null;
            return base.CleanUp();
        }

        //---------------------------------------------------------------------
        // CanLeavePage
        //---------------------------------------------------------------------
        public override bool CanLeavePage(bool nextPage)
        {
            // Only forward navigation is validated; moving back skips every check and falls
            // through to return true.
            if (nextPage)
            {
                // In save-to-folder mode only the path is checked, and all drive, disc and speed
                // checks below are skipped.
                if (m_data.IsSaveToTargetChecked)
                {
                    string text1, caption1;

                    string path = m_data.SaveToTargetNativePath;
                    // A null or empty path means no folder has been picked yet.
                    if (string.IsNullOrEmpty(path))
                    {
                        caption1 = Ash_Lang2.Interop.Lang.@_("MovieStudio.DriveSelectionPage.NoFolderSelected.Caption", "Please select a folder");
                        text1 = Ash_Lang2.Interop.Lang.@_("MovieStudio.DriveSelectionPage.NoFolderSelected.Message", "Please select a target folder for your disc.");
                        MessageDialog.Show(text1, caption1, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return false;
                    }

                    // The folder counts as writable when a temporary file can be created in it
                    // (removed on close). Unauthorized-access and IO errors, including a missing
                    // folder, map to not writable. Any other exception type propagates to the caller.
                    bool isWritable = false;
                    try
                    {
                        // A random file name avoids touching any existing file, and the probe file
                        // needs no explicit delete because the using block disposes the stream.
                        using (FileStream fs = File.Create(Path.Combine(path, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                        {
                        }
                        isWritable = true;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        isWritable = false;
                    }
                    catch (IOException)
                    {
                        isWritable = false;
                    }

                    if (!isWritable)
                    {
                        string text2, caption2;

                        caption2 = Ash_Lang2.Interop.Lang.@_("MovieStudio.DriveSelectionPage.NoWritableFolderSelected.Caption", "Please select a writable folder");
                        text2 = Ash_Lang2.Interop.Lang.@_("MovieStudio.DriveSelectionPage.NoWritableFolderSelected.Message", "The selected folder is not writable. Please select a folder with proper access rights.");
                        MessageDialog.Show(text2, caption2, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return false;
                    }

                    // Reached only when the folder exists and a file could be created in it.
                    log.Info("DriveSelectionPage CanLeave @ IsSaveToTargetChecked: " + path);
                    return true;
                }

                // Drive mode checks run in a fixed order: a drive is chosen, it is not loading, it
                // holds a disc, a speed above zero is set, and then checkDrive's result is
                // examined; each failure stops at its own message.
                MovieStudio.Adav.classes.CustomDrive actDrive = m_data.SelectedDrive;
                if (actDrive == null)
                {
                    MessageDialog.Show(Ash_Lang2.Interop.Lang.@_("MovieStudio.DriveSelectionPage.NoSelectedDrive.Message", "No drive selected. Please select a drive."), null, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }

                if (actDrive.IsLoading)
                {
                    MessageDialog.Show(Ash_Lang2.Interop.Lang.@_("MovieStudio.DriveSelectionPage.DriveIsLoading.Message", "The selected drive is currently loading. Please wait until this process is completed."), null, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }

                if (!actDrive.HasDisc)
                {
                    MessageDialog.Show(Ash_Lang2.Interop.Lang.@_("MovieStudio.DriveSelectionPage.DriveIsEmpty.Message", "The selected drive is empty. Please insert a disc."), null, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }

                // Zero or a negative value counts as no speed chosen.
                if (m_data.SelectedWriteSpeed <= 0)
                {
                    MessageDialog.Show(Ash_Lang2.Interop.Lang.@_("MovieStudio.DriveSelectionPage.NoDriveSpeedSelected.Message", "No drive speed selected. Please select a drive speed."), null, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }

                bool eraseFound = false;
                // checkDrive returns an error code and reports through eraseFound whether the disc
                // holds data that would need erasing. Codes other than the ones tested below do
                // not block leaving the page.
                MovieStudio.Adav.AdavHandler.DriveCheckErrors en = m_DriveListView.checkDrive(actDrive, out eraseFound);

                // Handled again even though HasDisc was checked above, with the same empty-drive
                // message.
                if (en == MovieStudio.Adav.AdavHandler.DriveCheckErrors.NoDisc)
                {
                    MessageDialog.Show(Ash_Lang2.Interop.Lang.@_("MovieStudio.DriveSelectionPage.DriveIsEmpty.Message", "The selected drive is empty. Please insert a disc."), null, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }

                // Both codes are shown to the user with one message about an unwritable disc.
                if ((en == MovieStudio.Adav.AdavHandler.DriveCheckErrors.NotWritable) ||
                    (en == MovieStudio.Adav.AdavHandler.DriveCheckErrors.NotErasable))
                {
                    MessageDialog.Show(Ash_Lang2.Interop.Lang.@_("MovieStudio.DriveSelectionPage.DiscNotWritable.Message", "The disc is not writable. Please insert a writable disc."), null, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }

                if (en == MovieStudio.Adav.AdavHandler.DriveCheckErrors.WrongMediaType)
                {
                    string text = "";
                    // The wording depends on the helper's project type, DVD or Blu-ray.
                    if (m_DriveListView.IsDvdProject)
                    {
                        text = Ash_Lang2.Interop.Lang.@_("MovieStudio.DriveSelectionPage.NoDvdInside.Message", "The disc is not a DVD. Please insert a writable DVD.");
                    }
                    else
                    {
                        text = Ash_Lang2.Interop.Lang.@_("MovieStudio.DriveSelectionPage.NoBdInside.Message", "The disc is not a Blu-ray. Please insert a writable Blu-ray.");
                    }
                    MessageDialog.Show(text, null, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }

                // Data on the disc needs the user's consent; answering No keeps them on the page,
                // and any other answer lets the page be left.
                if (eraseFound)
                {
                    string typeOfMedium = Adav2.Interop.Utils.MediumTypeToString(actDrive.Disc.MediumType);
                    string text = Ash_Lang2.Interop.Lang.@_("MovieStudio.DriveSelectionPage.EraseMedium.Message", "There is data available on the %MEDIUMTYPE%. Would you like to erase it?");
                    // Whatever MediumTypeToString returns for the disc replaces the placeholder; a
                    // translation that lacks the placeholder is shown unchanged.
                    text = text.Replace("%MEDIUMTYPE%", typeOfMedium);
                    if (MessageDialog.Show(text, null, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        return false;
                    }
                }

                log.Info("DriveSelectionPage CanLeave @ Burn to " + (m_DriveListView.IsDvdProject ? "DVD" : "BluRay") + " in " + actDrive.ToString());
                if (actDrive != null)
                {
                    log.Info("DriveSelectionPage CanLeave @     Drive: " + actDrive.ToString());
                    if (actDrive.Disc != null)
                        log.Info("DriveSelectionPage CanLeave @     Disc: " + Adav2.Interop.Utils.MediumTypeToString(actDrive.Disc.MediumType));
                }

            }

            // Reached on backward navigation or after every drive check has passed.
            return true;
        }

        //---------------------------------------------------------------------
        // HelpTopic
        //---------------------------------------------------------------------
        public override string HelpTopic
        {
            get
            {
                return GlobalDefines.HelpIDSelectDrivePage;
            }
        }

        //---------------------------------------------------------------------
        // OnEnter
        //---------------------------------------------------------------------
        public override void OnEnter(bool nextPage)
        {
            // Paired with StopCancelAutoplay in OnLeave, so the cancelling is active only while
            // this page is shown.
            Moviestudio.Instance.StartCancelAutoplay();

            // Only the Dvd subtype counts as a DVD project; every other media format loads the
            // list as non-DVD.
            bool isDvdProject = (m_outputPageData.SelectedMediaFormat.MediaFormatSubType == MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.Dvd);
            m_DriveListView.UpdateDrives(isDvdProject);

            // Callbacks are switched on only after the list has been refreshed, and OnLeave
            // switches them off again.
            m_DriveListView.SetDriveChangedCallbackActive(true);
        }

        //---------------------------------------------------------------------
        // OnEntered
        //---------------------------------------------------------------------
        public override void OnEntered(bool nextPage)
        {
        }

        //---------------------------------------------------------------------
        // onSelectTargetFolderClick
        //---------------------------------------------------------------------
        private void onSelectTargetFolderClick(object sender, System.Windows.RoutedEventArgs e)
        {
            doSelectTargetFolder();
        }

        private void doSelectTargetFolder()
        {
            // A Windows Forms folder dialog, opened from this WPF page.
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();

            dlg.Description = Ash_Lang2.Interop.Lang.@_("MovieStudio.Adav.DriveSelectionPage.SelectTargetFolder", "Select target folder");
            // The last folder is stored as a URI string and converted back to a native path for
            // the dialog. The empty default means nothing was stored, and the dialog then opens at
            // its own start location.
            string LastPath = MovieStudio.Main.MainWindow.Instance.LoadString(GlobalDefines.REG_LASTFOLDER_SELECTDISCOUTPUTFOLDER, "");
            if (!string.IsNullOrEmpty(LastPath))
            {
                dlg.SelectedPath = Peru.Pathes.UriToNativePath(new Peru.Uri(LastPath));
            }


            // Show the dialog and process the result.
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Only OK changes anything; cancelling leaves the previous path and the stored
                // last folder as they were.
                string path = dlg.SelectedPath;
                m_data.SaveToTargetNativePath = path;

                // Stored in URI form, matching the conversion back to a native path when the
                // dialog is next opened.
                MainWindow.Instance.StoreString(GlobalDefines.REG_LASTFOLDER_SELECTDISCOUTPUTFOLDER, (Peru.Pathes.NativePathToUri(path)).ToString());
            }
        }

        //---------------------------------------------------------------------
        // OnLeave
        //---------------------------------------------------------------------
        public override void OnLeave(bool nextPage)
        {
            // Undoes OnEnter's setup: drive-change callbacks are disabled and autoplay cancelling
            // is stopped.
            base.OnLeave(nextPage);

            m_DriveListView.SetDriveChangedCallbackActive(false);


            Moviestudio.Instance.StopCancelAutoplay();
        }

        public override string WizardTitle
        {
            get
            {
                return Ash_Lang2.Interop.Lang.@_("MovieStudio.DriveSelectionPage.Title", "Select disc drive");
            }
        }

        public override string WizardDescription
        {
            get
            {
                return Ash_Lang2.Interop.Lang.@_("MovieStudio.DriveSelectionPage.Description", "Please select your disc writer and the writing speed for the project.");
            }
        }

        private void FolderTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled keeps the text box from handling the click itself, so
            // clicking the box opens the folder dialog instead of editing the path.
            e.Handled = true;
            doSelectTargetFolder();
        }

        private void FolderTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // After the path changes, the caret moves to the end of the text, or to 0 for null
            // text, so a long path shows its tail.
            FolderTextBox.Focus();
            FolderTextBox.CaretIndex = FolderTextBox.Text != null ? FolderTextBox.Text.Length : 0;
        }

        /// <summary>
        /// The shared burning state: save-to-folder flag and path, selected drive and write speed.
        /// </summary>
        private BurningData m_data;
        /// <summary>
        /// Read in OnEnter to tell a DVD project from other formats.
        /// </summary>
        private MovieStudio.Output.Classes.OutputPageData m_outputPageData;
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
    }
}
