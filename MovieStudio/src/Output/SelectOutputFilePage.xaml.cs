/*
 * Wizard page where the user picks an output folder and file name, or only a folder, for the
 * produced video. A folder tree and a file list, created on the first Loaded event, report
 * selections to doSelectTargetFolderUri and onFileItemSelected. These write TargetDirectoryURI and
 * Filename into the shared OutputPageData that is also the page's DataContext. CanLeavePage
 * validates the choice before moving forward, and OnLeave stores the folder for the next visit.
 * Two flags keep the tree and the list from re-triggering each other during updates, and CleanUp
 * disposes the controls and releases the data.
 */
using Ash_Lang2.Interop;

using Common.FilesystemTreeview;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using MovieStudio.Classes;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Controls;
using MovieStudio.Dialogs;
using MovieStudio.Output.Classes;

namespace MovieStudio.Output
{
  /// <summary>
  /// Interaction logic for SelectOutputFilePage.xaml
  /// </summary>
  public partial class SelectOutputFilePage : BaseWizardPage, ITreeviewEventListener
  {
    
    /// <summary>
    /// Class-level logger; used for exceptions while selecting the default folder, failed folder
    /// creation and the chosen output location.
    /// </summary>
    private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

    /// <summary>
    /// Output settings shared with the rest of the wizard; the page reads the selected format
    /// profile from it and writes the chosen folder and filename back.
    /// </summary>
    OutputPageData m_data;

    FolderTreeControl m_FolderTreeControl;
    FileListBox m_FileListBoxVideo;
    FileExtensionDirParser m_directoryParser;

    /// <summary>
    /// Set while onFileItemSelected changes the target folder, so doSelectTargetFolderUri does not
    /// reload the list box the user is clicking in.
    /// </summary>
    bool m_bBlockFileListBoxUpdate;
    /// <summary>
    /// Cleared around the tree refresh in CreateFolderButton_Click so selection events raised by
    /// the refresh do not overwrite the target folder.
    /// </summary>
    bool m_bDoUpdateProjectFolderOnSelect;
    /// <summary>
    /// True once Loaded has built the parser, list and tree; guards against building them twice and
    /// tells CleanUp and OnEnter whether those objects exist.
    /// </summary>
    bool m_bHandlersRegistered;
    /// <summary>
    /// Folder-only mode: file clicks are ignored, the list box is hidden and CanLeavePage checks
    /// only the folder.
    /// </summary>
    bool m_bOnlyOutputFolder;

    string m_sHelpTopic;

    public SelectOutputFilePage(OutputPageData data, Controls.WizardTitle.WizardTitleData wizardTitleData, string sHelpTopic)
      : base(wizardTitleData)
    {
      // InitializeComponent must run first because CreateFolderButton below is a XAML-generated
      // field.
      InitializeComponent();
      m_sHelpTopic = sHelpTopic;
			this.m_data = data;

      m_bHandlersRegistered = false;

      m_bOnlyOutputFolder = false;
      m_bBlockFileListBoxUpdate = false;

      m_bDoUpdateProjectFolderOnSelect = true;
      
			this.DataContext = data;
      // The create-folder button needs a parent folder, so it starts enabled only if the data
      // already carries a target directory.
      CreateFolderButton.IsEnabled = (m_data.TargetDirectoryURI != null);

			// Controls that need the visual tree are built in Loaded; WPF can raise Loaded more
			// than once, which is why that handler checks m_bHandlersRegistered.
			this.Loaded += new RoutedEventHandler(SelectOutputFilePage_Loaded);
		}

		void SelectOutputFilePage_Loaded(object sender, RoutedEventArgs e)
		{
      //  Listen to file-system-view events
      //
      if (!m_bHandlersRegistered)
      {
        // The list shows only files with the selected profile's extension; OnEnter updates this
        // when the format changes on an earlier page.
        m_directoryParser = new FileExtensionDirParser(m_data.SelectedMediaFormatProfile.Profile.Extension, false);
        m_FileListBoxVideo = new FileListBox(VideofilesListbox, m_directoryParser,
                                  new Interop.Filetypes[] { MovieStudio.Interop.Filetypes.ftMovie },
                                  GlobalDefines.PREVIEWITEMTYPE_VIDEO,
                                  GlobalDefines.REG_LASTFOLDER_OUTPUTTREEVIEW, false);
         
        //  Setup the folder tree
        //
        m_FolderTreeControl = new FolderTreeControl(this.FileSystemTreeview, this,
                                                                  Peru.System.UserFilesFolderTypes.UserFolderTypeVideo);
        // Clicks in the list are routed to onFileItemSelected.
        m_FileListBoxVideo.OnFileSelected += new FileListBox.OnFileSelectedHandler(onFileItemSelected);
      }
      m_bHandlersRegistered = true;
    }

    /// <summary>
    /// This method is called when the wizard destroys the pages.
    /// Place all cleanup code here.
    /// </summary>
    public override BaseWizardPage CleanUp()
    {
      // Only objects created in Loaded are disposed; if the page was never loaded, only the
      // DataContext and data are released.
      if (m_bHandlersRegistered)
      {
        if (m_FolderTreeControl != null) m_FolderTreeControl.Dispose();
        m_FolderTreeControl = null;

        if (m_FileListBoxVideo != null)
        {
          // Removing a new delegate instance works because delegates compare equal when they have
          // the same target and method.
          m_FileListBoxVideo.OnFileSelected -= new FileListBox.OnFileSelectedHandler(onFileItemSelected);
          m_FileListBoxVideo.Dispose();
        }
        m_FileListBoxVideo = null;
        m_directoryParser = null;

        m_bHandlersRegistered = false;
      }

      // Clearing the DataContext detaches the bindings before the data reference is dropped.
      this.DataContext = null;

      this.m_data = null;

      return base.CleanUp();
    }

    /// <summary>
    /// Runs on every page entry. It takes the user's Videos folder and passes it, together with the
    /// last folder stored by OnLeave, to utils.ConvertStringToFolderUri; the tree then selects the
    /// resulting folder.
    /// </summary>
    void loadDefaultFolder()
    {
      Peru.Uri uriUserVideosFolder = Peru.System.GetUserFilesFolder(Peru.System.UserFilesFolderTypes.UserFolderTypeVideo);
      uriUserVideosFolder = utils.ConvertStringToFolderUri(
                                                          MainWindow.Instance.LoadString(GlobalDefines.REG_LASTFOLDER_OUTPUTTREEVIEW,""),
                                                          uriUserVideosFolder,
                                                          true, true, true);      
      try
      {
        // On success the tree's selection event sets the target folder through
        // onTreeViewItemSelected; on failure only the button state is refreshed.
        if (!m_FolderTreeControl.SelectFolder(uriUserVideosFolder))
        {
          //  If the TreeView could not select an node for the default/user folder,
          //  enable button as if the user would have selected the default/user folder.
          CreateFolderButton.IsEnabled = (m_data.TargetDirectoryURI != null);
        }
      }
      catch (Exception ex)
      {
        // Exceptions are logged and swallowed so entering the page does not fail.
        log.Exception(ex);
      }
    }

    /// <summary>
    /// A folder clicked in the list becomes the target folder. A file click takes its name,
    /// adjusted with the profile extension by utils.GetFilename, as the output filename and moves
    /// the target to the file's folder.
    /// </summary>
    void onFileItemSelected(Peru.Uri selectedFile)
    {
      if ((selectedFile == null) || m_bOnlyOutputFolder)
      {
        return;
      }

      if (selectedFile.IsFolder)
      {
        // The list itself is the source of this click, so it must not be reloaded while the target
        // changes.
        m_bBlockFileListBoxUpdate = true;
        doSelectTargetFolderUri(selectedFile);
        m_bBlockFileListBoxUpdate = false;
      }
      else
      {
        if (!selectedFile.HasFilename)
        {
          return;
        }

        // Non-file URIs are converted first; if no file URI can be derived the click is ignored.
        if (!selectedFile.Scheme.Equals("file"))
        {
          //  In the shortcut view mode all Uris are relative.
          //  Try to convert the relative URI to a valid file-URI.
          //
          using (Peru.FileSystems.FileSystemWin32 fsm = new Peru.FileSystems.FileSystemWin32())
          {
            selectedFile = fsm.ToFileUri(selectedFile);
          }
          if (selectedFile == null)
          {
            return;
          }
        }

        string sFilename = utils.GetFilename(selectedFile.Filename,
                                             m_data.SelectedMediaFormatProfile.Profile.Extension, 0);
        // A null or empty result leaves the previous filename unchanged.
        if ((sFilename != null) && (sFilename.Length > 0))
        {
          m_data.Filename = sFilename;
        }

        Peru.Uri selectedFileFolder = selectedFile.FolderURI;
        // The folder is reselected only when it differs from the current target, which avoids
        // needless tree and list updates.
        if (m_data.TargetDirectoryURI != selectedFileFolder)
        {
          m_bBlockFileListBoxUpdate = true;
          doSelectTargetFolderUri(selectedFileFolder);
          m_bBlockFileListBoxUpdate = false;
        }
      }
    }


    #region ITreeViewEventListener Members

    public void onTreeViewItemClicked(TreeViewItemEx treeviewItemEx)
    {
      //  (Ignore it)
    }

    /// <summary>
    /// Tree selections set the target folder unless CreateFolderButton_Click has suspended them
    /// during a refresh.
    /// </summary>
    public void onTreeViewItemSelected(TreeViewItemEx treeviewItemEx)
    {
      if (!m_bDoUpdateProjectFolderOnSelect)
      {
        return;
      }

      Peru.Uri uri = treeviewItemEx.uri;
      if (uri != null)
      {
        doSelectTargetFolderUri(uri);
      }
    }

    /// <summary>
    /// Sets TargetDirectoryURI from a tree or list URI. Non-file URIs such as shell links are
    /// converted with FileSystemWin32.ToFileUri, then the create-folder button and, where allowed,
    /// the file list follow the new folder.
    /// </summary>
    void doSelectTargetFolderUri(Peru.Uri uri)
    {
      if (uri != null)
      {
        bool bFileUriValid = false;

        if (!uri.Scheme.Equals("file"))
        {
          //  Problem: uri is not a valid file URI and is a
          //  relative shell link path.
          //
          //  Try to get full file uri now.
          //
          using (Peru.FileSystems.FileSystemWin32 fsm = new Peru.FileSystems.FileSystemWin32())
          {
            m_data.TargetDirectoryURI = fsm.ToFileUri(uri);
            bFileUriValid = true;
          }
        }
        else
        {
          //  TreeviewEx item uri is a full file uri.
          //
          m_data.TargetDirectoryURI = uri;
          bFileUriValid = true;
        }
        
        if (bFileUriValid)
        {
          // The button state follows the stored result, so a conversion that yields null disables
          // it.
          CreateFolderButton.IsEnabled = (m_data.TargetDirectoryURI != null);
          if (!m_bBlockFileListBoxUpdate && !m_bOnlyOutputFolder)
          {
            // The list is not reloaded while it is the source of the selection, or in folder-only
            // mode where it is hidden.
            m_FileListBoxVideo.SetCurrentFolderUri(m_data.TargetDirectoryURI);
          }
        }
      }
    }

    #endregion

    /// <summary>
    /// A name is accepted only if it is not blank and FixInvalidCharsInFilename returns it
    /// unchanged, so any character that routine would replace makes the name invalid.
    /// </summary>
    bool isFilenameValid(string sFilename)
    {
      if (String.IsNullOrWhiteSpace(sFilename))
      {
        return false;
      }

      return (Peru.System.FixInvalidCharsInFilename(sFilename) == sFilename);
    }

    /// <summary>
    /// Going back is always allowed. Going forward runs the checks in order and stops at the first
    /// failure, showing a message and keeping the user on the page: folder and name, write access,
    /// free space, then an overwrite prompt. Folder-only mode skips the name and overwrite checks.
    /// </summary>
    public override bool CanLeavePage(bool nextPage)
    {
      if (nextPage == false)
      {
        return true;
      }

      if (!OnlyOutputFolder)
      {
        //  Sanity-check selected output folder and filename.
        //
        if ((m_data.TargetDirectoryURI == null) || !isFilenameValid(m_data.Filename))
        {
          String caption = Lang._("MovieStudio.Output.SelectOutputFilePage.filenameinvalid.caption",
                                  "Invalid output filename");
          MessageDialog.Show(Lang._("MovieStudio.Output.SelectOutputFilePage.filenameinvalid.message",
                                    "Please select a directory and enter a valid export filename for your project."), caption, MessageBoxButton.OK, MessageBoxImage.Hand);
          return false;
        }

        // The full output path is the target folder plus the filename with the profile extension,
        // the same form onFileItemSelected produces.
        Peru.Uri outputFile = new Peru.Uri(m_data.TargetDirectoryURI,
            new Peru.Uri(utils.GetFilename(m_data.Filename, m_data.SelectedMediaFormatProfile.Profile.Extension, 0)));

        if (!Interop.Moviestudio.Instance.WriteInDirectoryAllowed(outputFile))
        {
          String caption = Lang._("MovieStudio.Output.SelectOutputFilePage.ReadOnlyMedium.caption",
                                  "Read-only medium selected");
          MessageDialog.Show(Lang._("MovieStudio.Output.SelectOutputFilePage.ReadOnlyMedium.message",
                                    "The selected folder is on a read-only medium. Please select a different folder for your project."), caption, MessageBoxButton.OK, MessageBoxImage.Hand);
          return false;
        }

        // Free bytes become megabytes as a double: 5368709120 bytes / 1024 / 1024 = 5120.0, so an
        // estimate of 5200 MB fails this check.
        double fAvailableSpaceMB = Peru.FileSystemManager.GetAvailableSpaceInFolder(m_data.TargetDirectoryURI)*1.0/1024.0/1024.0;
        if (m_data.EstimatedFileSizeMB > fAvailableSpaceMB)
        {
          String caption = Lang._("MovieStudio.Output.SelectOutputFilePage.NotEnoughSpace.caption",
                                  "Not enough space");
          MessageDialog.Show(Lang._("MovieStudio.Output.SelectOutputFilePage.NotEnoughSpace.message",
                                    "There is not enough space available in the selected location."), caption, MessageBoxButton.OK, MessageBoxImage.Hand);
          return false;
        }

        if (Peru.System.FileExists(outputFile))
        {
          //  Ask for overwrite
          //
          String caption = Lang._("MovieStudio.Output.SelectOutputFilePage.filenameexists.caption",
                                  "Output file exists");
          MessageBoxResult result = MessageDialog.Show(
              Lang._("MovieStudio.Output.SelectOutputFilePage.filenameexists.message",
              "%OUTPUTFILE% already exists. Overwrite it?").Replace("%OUTPUTFILE%", Peru.Pathes.UriToNativePath(outputFile)),
              caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
          // Any answer other than Yes keeps the user on the page so a different name can be
          // chosen.
          if (result != MessageBoxResult.Yes)
          {
            return false;
          }
        }
      }
      else
      { //  only output folder
        //  Sanity-check selected output folder.
        //
        if (m_data.TargetDirectoryURI == null)
        {
          String caption = Lang._("MovieStudio.Output.SelectOutputFilePage.filenameinvalid.caption",
                                  "Invalid output filename");
          MessageDialog.Show(Lang._("MovieStudio.Output.SelectOutputFilePage.filenameinvalid.message",
                                    "Please select a directory and enter a valid export filename for your project."), caption, MessageBoxButton.OK, MessageBoxImage.Hand);
          return false;
        }

        if (!Interop.Moviestudio.Instance.WriteInDirectoryAllowed(m_data.TargetDirectoryURI))
        {
          String caption = Lang._("MovieStudio.Output.SelectOutputFilePage.ReadOnlyMedium.caption",
                                  "Read-only medium selected");
          MessageDialog.Show(Lang._("MovieStudio.Output.SelectOutputFilePage.ReadOnlyMedium.message",
                                    "The selected folder is on a read-only medium. Please select a different folder for your project."), caption, MessageBoxButton.OK, MessageBoxImage.Hand);
          return false;
        }

        double fAvailableSpaceMB = Peru.FileSystemManager.GetAvailableSpaceInFolder(m_data.TargetDirectoryURI)*1.0/1024.0/1024.0;
        // Folder-only mode compares against SelectedQualityEstimatedFileSizeMB instead of
        // EstimatedFileSizeMB.
        if (m_data.SelectedQualityEstimatedFileSizeMB > fAvailableSpaceMB)
        {
          String caption = Lang._("MovieStudio.Output.SelectOutputFilePage.NotEnoughSpace.caption",
                                  "Not enough space");
          MessageDialog.Show(Lang._("MovieStudio.Output.SelectOutputFilePage.NotEnoughSpace.message",
                                    "There is not enough space available in the selected location."), caption, MessageBoxButton.OK, MessageBoxImage.Hand);
          return false;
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

    /// <summary>
    /// The format may have changed on an earlier page, so the list's extension filter is refreshed
    /// on every entry once the parser exists. Before the first Loaded event, Loaded builds the
    /// parser with the current extension anyway.
    /// </summary>
    public override void OnEnter(bool nextPage)
    {
      base.OnEnter(nextPage);

      if (m_bHandlersRegistered)
      {
        //  Update extension parser with the extension of the selected format
        //
        m_directoryParser.AllowedExtension = m_data.SelectedMediaFormatProfile.Profile.Extension;
      }
    }

    /// <summary>
    /// Reselects the default or last-used folder each time the page has been entered.
    /// </summary>
    public override void OnEntered(bool nextPage)
    {
      loadDefaultFolder();
    }

    /// <summary>
    /// Only forward navigation saves anything: the folder string read back by loadDefaultFolder,
    /// hiding of both logos, and a log of the chosen folder and file.
    /// </summary>
    public override void OnLeave(bool nextPage)
    {
      base.OnLeave(nextPage);

      if (nextPage)
      {
        //  Store the selected folder in the settings
        Peru.Uri settingUri = m_data.TargetDirectoryURI;
        MainWindow.Instance.StoreString(GlobalDefines.REG_LASTFOLDER_OUTPUTTREEVIEW, settingUri.ToString());

        //  Hide the dolby logo, when the wizard leaves the basic settings.
        MainWindow.Instance.HideDolbyLogo();

        //  Hide the cuda logo, when the wizard leaves the basic settings.
        MainWindow.Instance.HideCudaLogo();

        //  Log url and filename for debugging
        if (nextPage)
        {
          log.Info("SelectOutputFilePage - folder: " + m_data.TargetDirectoryURI.ToString());
          log.Info("SelectOutputFilePage - file: " + m_data.Filename);
        }
      }
    }

    #region Page Properties

    /// <summary>
    /// The attribute makes the wizard show this text on the Next button instead of its default
    /// caption.
    /// </summary>
    [Common.Wizard.PageButtonCaptionOverride(Common.Wizard.PageButtonCaptionOverride.PageButtonTypeEnum.ButtonNext)]
    public string NextButtonOverrideText
    {
      get
      {
        return Lang._("MovieStudio.SelectOutputFilePage.encodeButtonCaption", "Produce project");
      }
    }

    /// <summary>
    /// Switches the layout between folder-only and folder-plus-file mode. Folder-only hides the
    /// filename, size and list controls, shows the folder grid and shrinks the list column to Auto
    /// with no minimum. The other mode restores a 0.5-star column with a 100-pixel minimum.
    /// </summary>
    public bool OnlyOutputFolder
    {
      get
      {
        return m_bOnlyOutputFolder;
      }
      set
      {
        m_bOnlyOutputFolder = value;
        if (m_bOnlyOutputFolder)
        {
          this.outputFilenameGrid.Visibility = System.Windows.Visibility.Collapsed;
          this.filesizeGrid.Visibility = System.Windows.Visibility.Collapsed;
          this.outputFolderGrid.Visibility = System.Windows.Visibility.Visible;
          VideofilesListbox.Visibility = System.Windows.Visibility.Collapsed;
          this.FileListBoxGridSplitter.Visibility = System.Windows.Visibility.Collapsed;
          this.FileSystemTreeviewGrid.ColumnDefinitions[1].MinWidth = 0;
          this.FileSystemTreeviewGrid.ColumnDefinitions[1].Width = GridLength.Auto;
        }
        else
        {
          this.outputFilenameGrid.Visibility = System.Windows.Visibility.Visible;
          this.filesizeGrid.Visibility = System.Windows.Visibility.Visible;
          this.outputFolderGrid.Visibility = System.Windows.Visibility.Collapsed;
          VideofilesListbox.Visibility = System.Windows.Visibility.Visible;
          this.FileListBoxGridSplitter.Visibility = System.Windows.Visibility.Visible;
          this.FileSystemTreeviewGrid.ColumnDefinitions[1].Width = new GridLength(0.5, GridUnitType.Star);
          this.FileSystemTreeviewGrid.ColumnDefinitions[1].MinWidth = 100;
        }
      }
    }

    /// <summary>
    /// Provide the title of the wizard page.
    /// </summary>
    public override string WizardTitle
    {
      get
      {
        return Lang._("MovieStudio.Output.SelectOutputFilePage.Wizard.Title", "Select target");
      }
    }

    /// <summary>
    /// Provide a description of the wizard page.
    /// </summary>
    public override string WizardDescription
    {
      get
      {
        // The description matches the mode, so it depends on OnlyOutputFolder having been set
        // before it is read.
        if (OnlyOutputFolder)
        {
          return Lang._("MovieStudio.Output.SelectOutputFilePage.Wizard.DescriptionOnlyOutput", "Please select an output folder for your video file(s).");
        }
        return Lang._("MovieStudio.Output.SelectOutputFilePage.Wizard.Description", "Please select an output folder and filename for your video file.");
      }
    }

    #endregion

    /// <summary>
    /// Creates a subfolder under the current target. The name comes from a dialog validated by
    /// inputFolderNameDlg_OnValidateInputText. The folder is created and verified, the tree is
    /// refreshed, and the new folder is selected, which sets it as the target through
    /// onTreeViewItemSelected.
    /// </summary>
    private void CreateFolderButton_Click(object sender, RoutedEventArgs e)
    {
       
      //  Check if we got the output folder - we need it to construct the full folder URI from the user input.
      //
      Peru.Uri outputFolderUri = m_data.TargetDirectoryURI;
      // A parent folder is needed to resolve the relative name the user types.
      if (outputFolderUri == null || outputFolderUri.IsEmpty)
      {
        //  Simply inform the user to select a folder first.
        //
        MessageDialog.Show(Lang._("MovieStudio.Output.SelectOutputFilePage.Message.SelectFolderFirst", "Please select a folder first."), null, MessageBoxButton.OK, MessageBoxImage.Information);
        return;
      }

      //  Let the user input the folder-name.
      //
      EnterTextDialog dlg = new EnterTextDialog(Lang._("MovieStudio.Output.SelectOutputFilePage.InputFolderNameDialog.Title", "Enter a folder name"),
        Lang._("MovieStudio.Output.SelectOutputFilePage.InputFolderNameDialog.InputBoxLabel", "Please enter the name of the new folder:"),
        "");
      dlg.Owner = MainWindow.Instance;
      // The validation handler rejects empty, invalid or already existing names before the dialog
      // can be confirmed.
      dlg.OnValidateInputText += new EnterTextDialog.ValidateInputTextHandler(this.inputFolderNameDlg_OnValidateInputText);
   
      if (dlg.HandleShowModal())
      {
        string sInput = dlg.InputText;

        // The input is converted again here because the validation handler disposed its own URIs.
        Peru.Uri relativeInputUri = utils.getRelativePeruUriFromString(sInput, true);
        if (relativeInputUri != null)
        {
          //  Construct full folder Uri ...
          bool bTargetUriIsValid = false;
          Peru.Uri folderUri = null;
          try
          {
            folderUri = new Peru.Uri(outputFolderUri, relativeInputUri);
            if (folderUri != null)
            {
              //  ... create the new folder ...
              Peru.System.CreateFolder(folderUri);
              // Success is judged by whether the folder exists afterwards, not by the create call
              // itself.
              bTargetUriIsValid = Peru.System.FolderExists(folderUri);
            
              //  ... and refresh the current TreeView.
              if (((folderUri != null) && bTargetUriIsValid) && (m_FolderTreeControl != null))
              {
                // Selection events during the refresh are suppressed so the target stays on the
                // parent until the new folder is selected explicitly.
                m_bDoUpdateProjectFolderOnSelect = false;
                m_FolderTreeControl.Refresh();
                m_bDoUpdateProjectFolderOnSelect = true;

                //  Now, select the new folder, and this also updates the file list.
                m_FolderTreeControl.SelectFolder(folderUri);
              }
            }
          }
          catch (Exception ex)
          {
            // The failure is only logged; bTargetUriIsValid stays false, so the user gets the
            // message below.
            log.Info("SelectOutputFilePage: Create folder \"" + sInput + "\" in " + outputFolderUri.ToString() + " failed.\n-> Exception-Type: " + ex.GetType().ToString() + "\n-> Message: " + ex.Message);
          }
          finally
          {
            // Both Peru URIs are disposable and are released whether creation succeeded or threw.
            if (folderUri != null)
            {
              folderUri.Dispose();
              folderUri = null;
            }
            if (relativeInputUri != null)
            {
              relativeInputUri.Dispose();
              relativeInputUri = null;
            }
          }

          if (!bTargetUriIsValid)
          {
            //  Something goes wrong: Inform the user
            //
            MessageDialog.Show(Lang._("MovieStudio.Output.SelectOutputFilePage.Message.FolderNotCreated", "Could not create the folder '%FOLDER%'. Do you have write access to the selected location?").Replace("%FOLDER%", sInput), null, MessageBoxButton.OK, MessageBoxImage.Hand);   
          }
        }
      }
    }

    /// <summary>
    /// Validates a proposed folder name and returns true only for a name that resolves to a new,
    /// not yet existing folder under the current target. Each rejection shows its reason first:
    /// missing name, invalid characters, invalid path, or existing folder.
    /// </summary>
    private bool inputFolderNameDlg_OnValidateInputText(object sender, String inputText)
    {
      string sInput = inputText;
      //
      //  Try to convert the user input to a valid (relative) Uri ...
      Peru.Uri relativeInputUri = utils.getRelativePeruUriFromString(sInput, true);
      if (relativeInputUri == null)
      {
        MessageDialog.Show(Lang._("MovieStudio.Output.SelectOutputFilePage.Message.MissingFolderName.text", "Please enter a folder name."), null, MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
      }

      //  ... and resolve the full folder Uri for the selected parent folder.
      //
      Peru.Uri folderUri = null;
      Peru.Uri outputFolderUri = m_data.TargetDirectoryURI;

      //
      //  For file system folders reject names with invalid characters
      //
      String sTestValid = outputFolderUri.Scheme;
      String sValidInput = sInput;
      // Only file, shellid or empty schemes get the character check; other schemes accept the name
      // as typed.
      if ((sTestValid == null) || (sTestValid.Length < 1) ||
        (sTestValid == "file") || (sTestValid == "shellid"))
      {
        // FixInvalidCharsInPath replaces invalid characters with "_"; any difference from the
        // input means it contained one, and the name is rejected rather than silently fixed.
        sValidInput = Peru.System.FixInvalidCharsInPath(sInput, "_", false);
      }
      if (sValidInput != sInput)
      {
        MessageDialog.Show(Lang._("MovieStudio.Output.SelectOutputFilePage.Message.FolderWithInvalidCharacters.text", "The folder name can not contain any of the following characters:\n < > : \" | ? *"), null, MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
      }

      bool bTargetExists = false;
      bool bTargetIsValid = false;
      try
      {
        // A combined URI that is empty or not a folder is treated as an invalid path; a
        // constructor exception is logged and counts the same way.
        folderUri = new Peru.Uri(outputFolderUri, relativeInputUri);
        if (folderUri == null)
        {
          //  No valid target folder
          bTargetIsValid = false;
        }
        else if (folderUri.IsEmpty || !folderUri.IsFolder)
        {
          //  No valid target folder
          bTargetIsValid = false;
        }
        else
        { //  new folder has a valid path, check if it exists
          bTargetIsValid = true;
          // Existence is only checked for a valid path, so an invalid path reports the path error
          // rather than the exists error.
          bTargetExists = Peru.System.FolderExists(folderUri);
        }
      }
      catch (Exception eConvert)
      {
        log.Info("inputFolderNameDlg_OnValidateInputText WARNING: " + eConvert.Message);
        bTargetIsValid = false;
      }
      finally
      {
        if (folderUri != null)
        {
          folderUri.Dispose();
          folderUri = null;
        }
        if (relativeInputUri != null)
        {
          relativeInputUri.Dispose();
          relativeInputUri = null;
        }
      }

      if (!bTargetIsValid)
      {
        //  Invalid path
        MessageDialog.Show(Lang._("MovieStudio.Output.SelectOutputFilePage.Message.InvalidPath.text", "Your input '%FOLDER_NAME%' results in an invalid folder path. Please enter another folder name.").Replace("%FOLDER_NAME%", inputText), null, MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
      }

      if (bTargetExists)
      {
        MessageDialog.Show(Lang._("MovieStudio.Output.SelectOutputFilePage.Message.FolderAlreadyExist.text", "The folder '%FOLDER_NAME%' already exists.").Replace("%FOLDER_NAME%", inputText), null, MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
      }

      //  Folder path does not exists yet.
      return true;
    }
  }
}
