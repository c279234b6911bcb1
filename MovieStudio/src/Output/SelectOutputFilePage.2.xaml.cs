/*
 * A wizard page where the user picks where a video export is written: a folder plus a filename, or
 * only a folder when OnlyOutputFolder is set. Folder-tree selections and file-list clicks all
 * funnel into doSelectTargetFolderUri, which writes TargetDirectoryURI into the shared
 * OutputPageData, syncs the create-folder button and reloads the file list unless a flag blocks
 * it. The tree and list controls are built on the first Loaded event and released in CleanUp.
 * OnEntered restores the last stored folder, and OnLeave stores the folder again on forward
 * navigation. CanLeavePage checks the target before the wizard moves on, and a dialog with a
 * validation callback creates new subfolders.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MovieStudio.Output.Classes;
using MovieStudio.Controls;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using Common.FilesystemTreeview;
using Ash_Lang2.Interop;
using Common.Wizard;
using MovieStudio.Interop;
using Peru;
using Peru.FileSystems;
using MovieStudio.Classes;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Dialogs;
using Uri = Peru.Uri;

namespace MovieStudio.Output
{
	public partial class SelectOutputFilePage : BaseWizardPage, ITreeviewEventListener
	{

		#region -- member --

		/// <summary>
		/// Shared wizard state: the page writes TargetDirectoryURI and Filename here and reads the
		/// selected profile's extension and the size estimates from it.
		/// </summary>
		private OutputPageData m_data;
		private FolderTreeControl m_FolderTreeControl;
		private FileListBox m_FileListBoxVideo;
		private FileExtensionDirParser m_directoryParser;

		/// <summary>
		/// Set only while doSelectTargetFolderUri runs for a click that came from the file list, so
		/// that the list is not told to reload its own folder.
		/// </summary>
		private bool m_bBlockFileListBoxUpdate;
		/// <summary>
		/// Cleared while the folder tree is refreshed after creating a folder, so that selection
		/// callbacks fired by the refresh do not move the target folder.
		/// </summary>
		private bool m_bDoUpdateProjectFolderOnSelect;
		private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
		/// <summary>
		/// Becomes true once the child controls exist. It stops a repeated Loaded event from
		/// building them twice and gates the work in CleanUp and OnEnter.
		/// </summary>
		private bool m_bHandlersRegistered;
		private bool m_bOnlyOutputFolder;


		#endregion -- member --

		#region -- constructor --

		public SelectOutputFilePage(OutputPageData data, Controls.WizardTitle.WizardTitleData wizardTitleData) : base(wizardTitleData)
		{
			InitializeComponent();

			m_data = data;
			m_bHandlersRegistered = false;

			m_bOnlyOutputFolder = false;
			m_bBlockFileListBoxUpdate = false;
			m_bDoUpdateProjectFolderOnSelect = true;

			DataContext = data;
			// The button is enabled only when a target folder is already set in the shared data.
			CreateFolderButton.IsEnabled = m_data.TargetDirectoryURI != null;

			// The tree, list and parser are built later, on Loaded, so they stay null until the
			// page has loaded at least once.
			Loaded += SelectOutputFilePage_Loaded;
		}

		#endregion -- constructor --

		#region -- eventhandler --

		private void SelectOutputFilePage_Loaded(object sender, RoutedEventArgs e)
		{
			if (!m_bHandlersRegistered)
			{
				// The parser limits the file list to the current profile's extension. OnEnter
				// replaces AllowedExtension on later entries, so this value holds only until then.
				m_directoryParser = new FileExtensionDirParser(m_data.SelectedMediaFormatProfile.Profile.Extension, false);
				m_FileListBoxVideo = new FileListBox(VideofilesListbox, m_directoryParser, new Filetypes[] { Filetypes.FILETYPES_VIDEO }, GlobalDefines.PREVIEWITEMTYPE_VIDEO, GlobalDefines.REG_LASTFOLDER_OUTPUTTREEVIEW, false);
				m_FolderTreeControl = new FolderTreeControl(this.FileSystemTreeview, this, Peru.System.UserFilesFolderTypes.MovieOutput);
				m_FileListBoxVideo.OnFileSelected += onFileItemSelected;
			}
			m_bHandlersRegistered = true;
		}

		public override BaseWizardPage CleanUp()
		{
			if (m_bHandlersRegistered)
			{
				// Each control is disposed only if it exists, and each field is nulled so that a
				// second CleanUp does nothing with the old objects.
				if (m_FolderTreeControl != null) { m_FolderTreeControl.Dispose(); }
				m_FolderTreeControl = null;

				if (m_FileListBoxVideo != null)
				{
					// The handler is unsubscribed before disposal, so the list holds no reference
					// back to this page.
					m_FileListBoxVideo.OnFileSelected -= onFileItemSelected;
					m_FileListBoxVideo.Dispose();
				}
				m_FileListBoxVideo = null;
				m_directoryParser = null;

				m_bHandlersRegistered = false;
			}

			// After this, m_data is null, so any handler that still reads m_data would fail with a
			// null reference.
			this.DataContext = null;
			m_data = null;

			return base.CleanUp();
		}



		#endregion -- eventhandler --

		#region -- implementation --

		/// <summary>
		/// load the last used folder from registry. This saves the selected item "IsSelected" to the treeView control.
		/// </summary>
		private void loadDefaultFolder()
		{
			// The user's default movie-output folder is the fallback when no stored folder string
			// is available.
			Uri uri = Peru.System.GetUserFilesFolder(Peru.System.UserFilesFolderTypes.MovieOutput);

			string str = MainWindow.Instance.LoadString(GlobalDefines.REG_LASTFOLDER_OUTPUTTREEVIEW, GlobalDefines.EMPTY_STRING);

			uri = utils.ConvertStringToFolderUri(str, uri, true, true, true);

			try
			{
				// When SelectFolder reports failure, the button is re-synced with whatever
				// TargetDirectoryURI already holds.
				if (!m_FolderTreeControl.SelectFolder(uri))
				{
					CreateFolderButton.IsEnabled = m_data.TargetDirectoryURI != null;
				}
			}
			catch (Exception e)
			{
				// Failures are only logged; the page stays usable with its current target.
				log.Exception(e);
			}
		}

		/// <summary>
		/// Handles clicks in the file list. In folder-only mode the list is hidden, and its
		/// selections are ignored.
		/// </summary>
		private void onFileItemSelected(Uri selectedFile)
		{
			if (selectedFile == null || m_bOnlyOutputFolder)
			{
				return;
			}

			// A clicked folder becomes the new target. The list is not reloaded here because the
			// click came from the list itself.
			if (selectedFile.IsFolder)
			{
				// folder item selected:

				m_bBlockFileListBoxUpdate = true;
				doSelectTargetFolderUri(selectedFile);
				m_bBlockFileListBoxUpdate = false;

				return;
			}
			else
			{
				// file item selected:

				if (!selectedFile.HasFilename)
				{
					return;
				}

				// URIs with a scheme other than file, such as shell identifiers, are converted to
				// file URIs. If conversion yields null, the click is ignored.
				if (!selectedFile.Scheme.Equals("file"))
				{
					// resolve shell-ids etc:

					using (FileSystemWin32 fs = new FileSystemWin32())
					{
						selectedFile = fs.ToFileUri(selectedFile);
					}

					if (selectedFile == null)
					{
						return;
					}
				}

				// select the filename in the input box
				string sFnBefore = utils.GetFilename(selectedFile.Filename, m_data.SelectedMediaFormatProfile.Profile.Extension, 0);
				// sFnBefore is the clicked file's name passed through utils.GetFilename with the
				// profile extension. Only a non-empty result replaces the Filename field.
				if (sFnBefore != null && sFnBefore.Length > 0)
				{
					m_data.Filename = sFnBefore;
				}

				// also select the folder in the treeview and the filelistbox:

				Uri folderUri = selectedFile.FolderURI;
				// The target moves only when the file's folder differs from the current target, as
				// judged by Uri's != operator. This keeps the list from being re-pointed at the
				// folder it already shows.
				if (m_data.TargetDirectoryURI != folderUri)
				{
					m_bBlockFileListBoxUpdate = true;
					doSelectTargetFolderUri(folderUri);
					m_bBlockFileListBoxUpdate = false;
				}
			}
		}

		#region ITreeviewEventListener

		public void onTreeViewItemClicked(TreeViewItemEx treeviewItemEx)
		{
		}

		/// <summary>
		/// A folder picked in the tree becomes the target, unless a refresh from
		/// CreateFolderButton_Click has cleared the flag.
		/// </summary>
		public void onTreeViewItemSelected(TreeViewItemEx treeviewItemEx)
		{
			if (!m_bDoUpdateProjectFolderOnSelect)
			{
				return;
			}

			Uri uri = treeviewItemEx.uri;
			if (uri != null)
			{
				doSelectTargetFolderUri(uri);
			}

		}

		#endregion

		/// <summary>
		/// update all relevant controls with the given new target folder URI:
		/// </summary>
		/// <param name="uri"></param>
		private void doSelectTargetFolderUri(Uri uri)
		{
			// A null URI leaves the target and all controls unchanged.
			if (uri != null)
			{
				bool bAssignedUri = false;

				// Non-file URIs are converted before being stored. The converted value is assigned
				// as is, and the button state below follows whatever value results, null included.
				if (!uri.Scheme.Equals("file"))
				{
					// resolve shell-ids etc:

					using (FileSystemWin32 fs = new FileSystemWin32())
					{
						m_data.TargetDirectoryURI = fs.ToFileUri(uri);
						bAssignedUri = true;
					}
				}
				else
				{
					m_data.TargetDirectoryURI = uri;
					bAssignedUri = true;
				}

				if (bAssignedUri)
				{
					CreateFolderButton.IsEnabled = m_data.TargetDirectoryURI != null;

					// The file list follows the new target only when the change did not come from
					// the list itself and the list is in use (not folder-only mode).
					if (!m_bBlockFileListBoxUpdate && !m_bOnlyOutputFolder)
					{
						m_FileListBoxVideo.SetCurrentFolderUri(m_data.TargetDirectoryURI);
					}
				}
			}
		}

		/// <returns>false: invalid filename. true: valid filename.</returns>
		private bool isFilenameValid(string sFilename)
		{
			// The name is rejected when it is null, empty or only whitespace.
			if (sFilename == null || sFilename.Length < 1)
			{
				// we don't accept empty filenames
				return false;
			}

			if (string.IsNullOrWhiteSpace(sFilename))
			{
				return false;
			}

			// The name is accepted only if removing invalid characters leaves it unchanged. Any
			// character that FixInvalidCharsInFilename would drop makes the name invalid.
			string sClean = Peru.System.FixInvalidCharsInFilename(sFilename, "");
			if (!sClean.Equals(sFilename))
			{
				return false;
			}

			return true;
		}

		#endregion -- implementation --

		#region -- base overrides --

		/// <summary>
		/// Only forward navigation is checked; going back always returns true.
		/// </summary>
		public override bool CanLeavePage(bool nextPage)
		{
			// do not leave this page if we can't produce a valid output file:
			if (nextPage)
			{
				// In full mode the checks run in this order: folder and filename, write access,
				// free space, then overwrite confirmation. The first failure shows a message and
				// keeps the user on the page.
				if (!OnlyOutputFolder)
				{
					string sTitle;
					string sMsg;

					if (m_data.TargetDirectoryURI == null || !isFilenameValid(m_data.Filename))
					{
						sTitle = Lang._("MovieStudio.Output.SelectOutputFilePage.filenameinvalid.caption", "Invalid output filename");
						sMsg = Lang._("MovieStudio.Output.SelectOutputFilePage.filenameinvalid.message", "Please select a directory and enter a valid export filename for your project.");

						MessageDialog.Show(sMsg, sTitle, MessageBoxButton.OK, MessageBoxImage.Error);
						return false;
					}

					// Create final output file Uri:
					Uri targetOutputUri = new Uri(m_data.TargetDirectoryURI, new Uri(utils.GetFilename(m_data.Filename, m_data.SelectedMediaFormatProfile.Profile.Extension, 0)));



					// Write permission is checked on the full output file URI, built from the
					// target folder plus the filename with the profile extension.
					if (!Moviestudio.Instance.WriteInDirectoryAllowed(targetOutputUri))
					{
						sTitle = Lang._("MovieStudio.Output.SelectOutputFilePage.ReadOnlyMedium.caption", "Read-only medium selected");
						sMsg = Lang._("MovieStudio.Output.SelectOutputFilePage.ReadOnlyMedium.message", "The selected folder is on a read-only medium. Please select another folder for your project.");

						MessageDialog.Show(sMsg, sTitle, MessageBoxButton.OK, MessageBoxImage.Error);
						return false;
					}

					// Free bytes are converted to MB by dividing by 1024 twice. For example,
					// 5,368,709,120 bytes gives 5120 MB, which is compared with
					// EstimatedFileSizeMB.
					long space = FileSystemManager.GetAvailableSpaceInFolder(m_data.TargetDirectoryURI);
					double MB = ((double)space) * 1.0 / 1024 / 1024;
					if (m_data.EstimatedFileSizeMB > MB)
					{
						sTitle = Lang._("MovieStudio.Output.SelectOutputFilePage.NotEnoughSpace.caption", "Not enough space");
						sMsg = Lang._("MovieStudio.Output.SelectOutputFilePage.NotEnoughSpace.message", "There is not enough space available on the selected location.");

						MessageDialog.Show(sMsg, sTitle, MessageBoxButton.OK, MessageBoxImage.Error);
						return false;
					}



					// An existing file is overwritten only if the user answers Yes; any other
					// answer keeps the page open.
					if (Peru.System.FileExists(targetOutputUri))
					{
						sTitle = Lang._("MovieStudio.Output.SelectOutputFilePage.filenameexists.caption", "Output file exists");
						sMsg = Lang._("MovieStudio.Output.SelectOutputFilePage.filenameexists.message", "The output file %OUTPUTFILE% exists. Should the file be overwritten?")
							.Replace("%OUTPUTFILE%", Pathes.UriToNativePath(targetOutputUri));

						if (MessageDialog.Show(sMsg, sTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
						{
							return false;
						}
					}
				}
				else
				{
					string sTitle;
					string sMsg;

					// Folder-only mode skips the filename and overwrite checks. Write access is
					// tested on the folder itself, and free space is compared with
					// SelectedQualityEstimatedFileSizeMB instead.
					if (m_data.TargetDirectoryURI == null)
					{
						sTitle = Lang._("MovieStudio.Output.SelectOutputFilePage.filenameinvalid.caption", "Invalid output filename");
						sMsg = Lang._("MovieStudio.Output.SelectOutputFilePage.filenameinvalid.message", "Please select a directory and enter a valid export filename for your project.");

						MessageDialog.Show(sMsg, sTitle, MessageBoxButton.OK, MessageBoxImage.Error);
						return false;
					}

					// Check if we can produce an output file at the given directory
					if (!Moviestudio.Instance.WriteInDirectoryAllowed(m_data.TargetDirectoryURI))
					{
						sTitle = Lang._("MovieStudio.Output.SelectOutputFilePage.ReadOnlyMedium.caption", "Read-only medium selected");
						sMsg = Lang._("MovieStudio.Output.SelectOutputFilePage.ReadOnlyMedium.message", "The selected folder is on a read-only medium. Please select another folder for your project.");

						MessageDialog.Show(sMsg, sTitle, MessageBoxButton.OK, MessageBoxImage.Error);
						return false;
					}

					// Check if there is sufficient disk space:
					long space = FileSystemManager.GetAvailableSpaceInFolder(m_data.TargetDirectoryURI);
					double MB = ((double)space) * 1.0 / 1024 / 1024;
					if (m_data.SelectedQualityEstimatedFileSizeMB > MB)
					{
						sTitle = Lang._("MovieStudio.Output.SelectOutputFilePage.NotEnoughSpace.caption", "Not enough space");
						sMsg = Lang._("MovieStudio.Output.SelectOutputFilePage.NotEnoughSpace.message", "There is not enough space available on the selected location.");

						MessageDialog.Show(sMsg, sTitle, MessageBoxButton.OK, MessageBoxImage.Error);
						return false;
					}
				}
			}

			// Reached on backward navigation, or when every forward check passed.
			return true;
		}

		public override string HelpTopic
		{
			get
			{
				return GlobalDefines.HelpIDOutputWizardSelectFilePage;
			}
		}

		/// <summary>
		/// The parser is updated only after Loaded has created it. On an entry before the first
		/// Loaded, the constructor-time extension from Loaded applies instead.
		/// </summary>
		public override void OnEnter(bool nextPage)
		{
			base.OnEnter(nextPage);
			if (m_bHandlersRegistered == true)
			{
				m_directoryParser.AllowedExtension = m_data.SelectedMediaFormatProfile.Profile.Extension;
			}
		}

		/// <summary>
		/// On every entry, the stored last folder is selected again, replacing any earlier
		/// selection.
		/// </summary>
		public override void OnEntered(bool nextPage)
		{
			loadDefaultFolder();
		}

		public override void OnLeave(bool nextPage)
		{
			base.OnLeave(nextPage);

			if (nextPage)
			{
				Uri targetUri = m_data.TargetDirectoryURI;
				// The target is stored only on forward navigation, under the same key that
				// loadDefaultFolder reads.
				MainWindow.Instance.StoreString(GlobalDefines.REG_LASTFOLDER_OUTPUTTREEVIEW, targetUri.ToString());

				MainWindow.Instance.HideDolbyLogo();
				MainWindow.Instance.HideCudaLogo();
			}
		}

		/// <summary>
		/// The attribute makes the wizard use this text as the caption of the Next button.
		/// </summary>
		[PageButtonCaptionOverride(PageButtonCaptionOverride.PageButtonTypeEnum.NextButton)]
		public string NextButtonOverrideText
		{
			get
			{
				return Lang._("MovieStudio.SelectOutputFilePage.encodeButtonCaption", "Produce project");
			}
		}

		#endregion -- base overrides --

		#region -- more --

		/// <summary>
		/// The setter only switches the layout between folder-only and folder-plus-filename; it
		/// does not revalidate or change the current target.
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
					// fixes 0000013: Minimum size of FilesystemTree is too big
					outputFilenameGrid.Visibility = Visibility.Collapsed;
					filesizeGrid.Visibility = Visibility.Collapsed;
					outputFolderGrid.Visibility = Visibility.Visible;
					VideofilesListbox.Visibility = Visibility.Collapsed;
					FileListBoxGridSplitter.Visibility = Visibility.Collapsed;
					// In folder-only mode, column 1 of the tree grid loses its minimum width and
					// sizes to its content. Full mode restores it to half a star share with a
					// minimum of 100.
					FileSystemTreeviewGrid.ColumnDefinitions[1].MinWidth = 0;
					FileSystemTreeviewGrid.ColumnDefinitions[1].Width = GridLength.Auto;
				}
				else
				{
					// fixes 0000013: Minimum size of FilesystemTree is too big
					outputFilenameGrid.Visibility = Visibility.Visible;
					filesizeGrid.Visibility = Visibility.Visible;
					outputFolderGrid.Visibility = Visibility.Collapsed;
					VideofilesListbox.Visibility = Visibility.Visible;
					FileListBoxGridSplitter.Visibility = Visibility.Visible;
					FileSystemTreeviewGrid.ColumnDefinitions[1].Width = new GridLength(0.5, GridUnitType.Star);
					FileSystemTreeviewGrid.ColumnDefinitions[1].MinWidth = 100;
				}
			}
		}

		public override string WizardTitle
		{
			get
			{
				return Lang._("MovieStudio.Output.SelectOutputFilePage.Wizard.Title", "Select target");
			}
		}

		public override string WizardDescription
		{
			get
			{
				// The description text follows the current mode, so it changes when
				// OnlyOutputFolder changes.
				if (OnlyOutputFolder)
				{
					return Lang._("MovieStudio.Output.SelectOutputFilePage.Wizard.DescriptionOnlyOutput", "Please select the output folder for your video file(s).");
				}
				else
				{
					return Lang._("MovieStudio.Output.SelectOutputFilePage.Wizard.Description", "Please select the output folder and filename for your video file.");
				}
			}
		}

		#endregion -- more --

		#region -- create new folder button handling --

		/// <summary>
		/// Handles the click on the "Create new folder" button and creates a user-entered folder within the currently-selected folder.
		/// If no folder is selected, it will do nothing and display a message box.
		/// </summary>
		private void CreateFolderButton_Click(object sender, RoutedEventArgs e)
		{

			// A new folder is created inside the current target folder, so a target is required
			// first.
			Uri parentFolderUri = m_data.TargetDirectoryURI;
			if (parentFolderUri == null || parentFolderUri.IsEmpty)
			{
				MessageDialog.Show(
					MainWindow.Instance,
					Lang._("MovieStudio.Output.SelectOutputFilePage.Message.SelectFolderFirst", "Please select a folder first."),
					null, MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}


			EnterTextDialog inputFolderNameDlg = new EnterTextDialog(
				Lang._("MovieStudio.Output.SelectOutputFilePage.InputFolderNameDialog.Title", "Enter the folder name"),
				Lang._("MovieStudio.Output.SelectOutputFilePage.InputFolderNameDialog.InputBoxLabel", "Please enter the name of the new folder:"));

			inputFolderNameDlg.Owner = MainWindow.Instance;
			// The dialog calls this validator before accepting input, so bad names are rejected
			// while the dialog is still open.
			inputFolderNameDlg.OnValidateInputText += inputFolderNameDlg_OnValidateInputText;

			// A true result means the dialog closed with input that passed validation.
			if (inputFolderNameDlg.HandleShowModal())
			{
				string inputFolderName = inputFolderNameDlg.InputText;

				Uri relativeFolderUri = utils.getRelativePeruUriFromString(inputFolderName, true);

				if (relativeFolderUri != null)
				{
					bool createSuccessful = false;
					Uri uri = null;

					try
					{
						uri = new Uri(parentFolderUri, relativeFolderUri);
						if (uri != null)
						{
							Peru.System.CreateFolder(uri, false);
							// Success is judged by checking that the folder exists after the
							// create call, not by any result from the call itself.
							createSuccessful = Peru.System.FolderExists(uri);
							if (createSuccessful)
							{
								if (m_FolderTreeControl != null)
								{
									// refresh the treeview so it will show our newly-created folder in the Treeview
									// do not call m_FolderTreeControl.Refresh() here because it will do a dangerous call to doSelectTargetFolderUri(), which doesn't do what we want here!
									// instead, prevent doSelectTargetFolderUri() from doing anything in onTreeViewItemSelected() upon m_FolderTreeControl.Refresh()

									m_bDoUpdateProjectFolderOnSelect = false;
									m_FolderTreeControl.Refresh();
									m_bDoUpdateProjectFolderOnSelect = true;

									// now select our newly-created folder in the treeview, too
									m_FolderTreeControl.SelectFolder(uri);
								}
							}
						}
					}
					catch (Exception ex)
					{
						// A failure is only logged here; createSuccessful stays false, so the
						// error dialog below still appears.
						log.Info("SelectOutputFilePage: Create folder \"" + inputFolderName + "\" in " + parentFolderUri.ToString() + " failed.\n-> Exception-Type: " + ex.GetType().ToString() + "\n-> Message: " + ex.Message);
					}
					finally
					{
						// Both URIs are disposed whether or not an exception occurred, so neither
						// can be used after this block.
						if (uri != null)
						{
							uri.Dispose(); uri = null;
						}
						if (relativeFolderUri != null)
						{
							relativeFolderUri.Dispose(); relativeFolderUri = null;
						}
					}
					if (createSuccessful == false)
					{
						string message = Lang._("MovieStudio.Output.SelectOutputFilePage.Message.FolderNotCreated", "Could not create the folder '%FOLDER%'. Do you have the permission to create folders at the selected location?");
						message = message.Replace("%FOLDER%", inputFolderName);

						MessageDialog.Show(
							MainWindow.Instance,
							message,
							null, MessageBoxButton.OK, MessageBoxImage.Error);
					}
				}
			}
		}

		/// <summary>
		/// Validate the folder name input before the EnterTextDialog will accept it
		/// </summary>
		bool inputFolderNameDlg_OnValidateInputText(object sender, string inputText)
		{
			// Checks run in this order: a folder name is present, it has no invalid characters, it
			// forms a valid folder path, and that folder does not exist yet. The first failure
			// shows a message and returns false.
			string newFolderName = inputText;
			Uri relativeFolderUri = utils.getRelativePeruUriFromString(newFolderName, true);

			if (relativeFolderUri == null)
			{
				MessageDialog.Show(
					MainWindow.Instance,
					Lang._("MovieStudio.Output.SelectOutputFilePage.Message.MissingFolderName.text", "Please enter a folder name."),
					null, MessageBoxButton.OK, MessageBoxImage.Information);
				return false;
			}

			Uri parentFolderUri = m_data.TargetDirectoryURI;
			// The character check applies only to file-system-like parents: an empty scheme, file
			// or shellid. Names under any other scheme skip it.
			bool isFileSystemPath = parentFolderUri.Scheme == null || parentFolderUri.Scheme.Length < 1 || parentFolderUri.Scheme == "file" || parentFolderUri.Scheme == "shellid";
			string fixedFolderName = isFileSystemPath ? Peru.System.FixInvalidCharsInPath(newFolderName, "_", false) : newFolderName;
			// Any change made by FixInvalidCharsInPath, such as a character replaced by an
			// underscore, rejects the name rather than silently fixing it.
			if (fixedFolderName != newFolderName)
			{
				MessageDialog.Show(
					MainWindow.Instance,
					Lang._("MovieStudio.Output.SelectOutputFilePage.Message.FolderWithInvalidCharacters.text", "The folder name can not contain any of the following characters:\n < > : \" | ? *"),
					null, MessageBoxButton.OK, MessageBoxImage.Information);
				return false;
			}

			// These flags carry the result out of the try block, so that the disposal in finally
			// runs before any message is shown.
			bool isInvalidPath = false;
			bool alreadyExists = false;

			Uri uri = null;
			try
			{
				uri = new Uri(parentFolderUri, relativeFolderUri);
				if (uri == null)
				{
					isInvalidPath = true;
				}
				else
				{
					// A combined URI that is empty or not a folder counts as an invalid path. Only
					// a valid folder path is checked for existence.
					if (uri.IsEmpty || !uri.IsFolder)
					{
						isInvalidPath = true;
					}
					else
					{
						isInvalidPath = false;
						alreadyExists = Peru.System.FolderExists(uri);
					}
				}
			}
			catch (Exception ex)
			{
				log.Info("inputFolderNameDlg_OnValidateInputText WARNING: " + ex.Message);
				// Any exception while building or checking the path counts as an invalid path.
				isInvalidPath = true;
			}
			finally
			{
				if (uri != null)
				{
					uri.Dispose(); uri = null;
				}
				if (relativeFolderUri != null)
				{
					relativeFolderUri.Dispose(); relativeFolderUri = null;
				}
			}

			if (isInvalidPath == true)
			{
				string message = Lang._("MovieStudio.Output.SelectOutputFilePage.Message.InvalidPath.text", "Your input '%FOLDER_NAME%' results in an invalid folder path. Please enter another folder name.");
				message = message.Replace("%FOLDER_NAME%", inputText);

				MessageDialog.Show(
					MainWindow.Instance,
					message,
					null, MessageBoxButton.OK, MessageBoxImage.Information);
				return false;
			}

			// An existing folder is rejected, so the create step only ever targets a new name.
			if (alreadyExists == true)
			{
				string message = Lang._("MovieStudio.Output.SelectOutputFilePage.Message.FolderAlreadyExist.text", "The folder '%FOLDER_NAME%' already exists.");
				message = message.Replace("%FOLDER_NAME%", inputText);

				MessageDialog.Show(
					MainWindow.Instance,
					message,
					null, MessageBoxButton.OK, MessageBoxImage.Information);
				return false;
			}

			return true;
		}


		#endregion -- create new folder button handling --

	}
}
