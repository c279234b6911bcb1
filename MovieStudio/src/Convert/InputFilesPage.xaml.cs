/*
 * Wizard page where the user collects the files to convert, stored in the Files collection of the
 * shared ConverterPageData. Files arrive from an open-file dialog, from the folder tree and source
 * list box, and from drags out of Explorer or another list. Each source funnels into
 * HandleAddFiles and AddURI, which filter by file type, reject duplicates and add items on the UI
 * thread. While the page is shown, a one-second timer drives a load progress bar, and collection
 * changes show or hide the drop hint. CanLeavePage checks the files before moving forward; OnLeave
 * then passes their URIs to the output page data and the main window settings, and raises
 * OnEndLeavePage.
 */
#region using

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using System.Collections.Specialized;

using System.Threading;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using System.Windows.Threading;
using System.ComponentModel;

using Microsoft.Win32;
using Xceed.Wpf.Toolkit;

using Peru;
using Uri = Peru.Uri;

using Ash_Lang2.Interop;

using Common;
using Common.FilesystemTreeview;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using MovieStudio.Classes;
using MovieStudio.Classes.TransferItems;
using MovieStudio.Controls;
using static MovieStudio.Controls.WizardTitle;
using MovieStudio.Interop;

using MovieStudio.Convert.Classes;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Classes.AccordionListbox;
using MovieStudio.Output;
using MovieStudio.Output.Classes;
using MovieStudio.Dialogs;

#endregion

namespace MovieStudio.Convert {
	/// <summary>
	/// Interaction logic for InputFilesPage.xaml
	/// </summary>
	public partial class InputFilesPage : BaseWizardPage {
        // define Log
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        #region controls

        /// <summary>
        /// Folder tree controller, file list wrapper and the bridge between them; all three are
        /// created on the first Loaded event and disposed or dropped in CleanUp.
        /// </summary>
        private FolderTreeControl m_FolderTreeControl;
        private Treeview_FileList_EventBridge m_VideoItemsbridge;
        private DragDropFileListbox m_FileListBox;

        #endregion // controls
        #region fluid behavior
        /// <summary>
        /// Smooth reordering behavior attached in OnEntered and detached by removeFluidBehavior
        /// when the page is left or cleaned up; null while none is attached.
        /// </summary>
        Microsoft.Expression.Interactivity.Layout.FluidMoveBehavior m_fluidBehavior = null;

        #endregion
        #region data

        /// <summary>
        /// Shared page data; its Files collection is the list of chosen input items that every add,
        /// move, delete and validation step works on.
        /// </summary>
        private ConverterPageData m_data;
        /// <summary>
        /// Output page data that receives the chosen file URIs when the page is left forward; set
        /// to null by CleanUp.
        /// </summary>
        private OutputPageData m_outputPageData;

        #endregion

        #region event args

        /// <summary>
        /// Raised at the end of OnLeave in both directions, after the forward path has handed the
        /// files on.
        /// </summary>
        public event EventHandler<LeavePageEventArgs> OnEndLeavePage;

        /// <summary>
        /// Carries the direction of the page change to OnEndLeavePage handlers.
        /// </summary>
        public class LeavePageEventArgs : EventArgs {
            public LeavePageEventArgs(bool bNextPage) {
                NextPage = bNextPage;
            }

            /// <summary>
            /// True when the wizard is moving forward, false when going back.
            /// </summary>
            public bool NextPage { get; protected set; }
        } ;

        #endregion

        /// <summary>
        /// Help topic id returned by HelpTopic.
        /// </summary>
        private string m_sHelpId;
        /// <summary>
        /// Stored from the constructor; nothing in this class reads it.
        /// </summary>
        private string m_sDefaultfolderId;
        /// <summary>
        /// When true, pictures are accepted alongside movies in the open dialog filter, in AddURI
        /// and in the Explorer drag check.
        /// </summary>
        private bool m_bPicturesAllowed;
        /// <summary>
        /// When false, AddURI refuses a URI whose string form already appears in Files.
        /// </summary>
        private bool m_bMultipleFileAddingAllowed;

        /// <summary>
        /// c'tor to embed the wheel page into the wizard page
        /// </summary>
        public InputFilesPage(ConverterPageData data, OutputPageData outputPageData, WizardTitleData titleData, 
            string sHelpId, string sDefaultFolderId, bool bPicturesAllowed, bool bMultipleFileAddingAllowed) :base(titleData) {
                
			// Builds the XAML controls, which the field setup and handler wiring below depend on.
			this.InitializeComponent();

            m_fluidBehavior = null;

            m_sHelpId = sHelpId;
            m_sDefaultfolderId = sDefaultFolderId;
            m_bPicturesAllowed = bPicturesAllowed;
            m_bMultipleFileAddingAllowed = bMultipleFileAddingAllowed;

            m_data = data;
            m_outputPageData = outputPageData;

            // setup destfileslistbox Drop 
            this.destfilesListBox.AllowDrop = true;
            // No drag is in progress until CheckStartDragging classifies one on drag enter.
            m_Draggingtype = DragType.Nothing;

            // track file addings
            m_data.Files.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Files_CollectionChanged);

            // intercept loaded event
            this.Loaded += new RoutedEventHandler(InputFilesPage_Loaded);
        }

        /// <summary>
        /// Guards against wiring handlers and creating controls twice, since Loaded fires each time
        /// the page is shown again; reset by CleanUp.
        /// </summary>
        bool m_bHandlersRegistered = false;

        /// <summary>
        /// First load wires the drag handlers and builds the tree and list controls; a later load
        /// only reselects the first folder. Both paths then set the localized drop hint text and
        /// select the folder remembered under the theme tree key.
        /// </summary>
        void InputFilesPage_Loaded(object sender, RoutedEventArgs e) {
            if (!m_bHandlersRegistered) {
                // register destfileslistbox events
                this.destfilesListBox.MouseLeave += new MouseEventHandler(Page_MouseLeave);
                // Preview (tunnelling) drag events are used so the page sees drags before the list
                // box's own handling.
                this.destfilesListBox.PreviewDrop += new DragEventHandler(Page_PreviewDrop);
                this.destfilesListBox.PreviewQueryContinueDrag += new QueryContinueDragEventHandler(Page_PreviewQueryContinueDrag);
                this.destfilesListBox.PreviewDragEnter += new DragEventHandler(Page_PreviewDragEnter);
                this.destfilesListBox.PreviewDragOver += new DragEventHandler(Page_PreviewDragOver);
                this.destfilesListBox.PreviewDragLeave += new DragEventHandler(Page_PreviewDragLeave);

                // The destination list binds to the page data, so items added to Files appear in
                // it.
                this.destfilesListBox.DataContext = m_data;

                // create file treeview
                m_FileListBox = new DragDropFileListbox(this.sourcefileslistbox, new SimpleDirParser(), new Filetypes[] { Filetypes.ftMovie }, 
                    GlobalDefines.PREVIEWITEMTYPE_VIDEO, GlobalDefines.REG_LASTFOLDER_VIDEOITEMTREEVIEW_THEMES);

                // create event bridge
                m_VideoItemsbridge = new Treeview_FileList_EventBridge(m_FileListBox);

                // create controller
                m_FolderTreeControl = new FolderTreeControl(treeview, m_VideoItemsbridge, Peru.System.UserFilesFolderTypes.eVideo);

                // Items sent from the source list are added through the same path as dialog and
                // drop input.
                m_FileListBox.OnSendingItem += new ItemTransferHandler(m_FileListBox_OnSendingItem);

                ListBoxViewSwitch.OnViewStyleChanged += this.OnViewChanged;

                // The source list starts in the detailed view until the view switch reports
                // another style.
                updateFileListboxStyle(this.sourcefileslistbox, ViewSelectorControl.ViewStyle.vs_detailed);
            } else {
                // On a repeated load the controls already exist; this resets the tree before the
                // persisted folder is selected below.
                m_FolderTreeControl.SelectFirstFolder();
            }

            // Lang._ takes a lookup key and an English fallback text.
            dragDropItemsInHere.DragAndDropItemsInHereText = Lang._("MovieStudio.Convert.InputFilesPage.AddMovieFiles", "Add movie file");

			// select persisted folder
			string sLastFolder = MainWindow.Instance.LoadString(GlobalDefines.REG_LASTFOLDER_VIDEOITEMTREEVIEW_THEMES, "");
			// An empty string falls back to the user's video folder inside selectFolderInTreeview.
			selectFolderInTreeview(sLastFolder);

            // Set after all the work above, so a failure during the first load leaves the flag
            // false.
            m_bHandlersRegistered = true;
		}

        /// <summary>
        /// Handler for the shared ListBoxViewSwitch event; applies the new view style to the source
        /// list.
        /// </summary>
        private void OnViewChanged(ViewSelectorControl.ViewStyle viewStyle) {
            updateFileListboxStyle(this.sourcefileslistbox, viewStyle);
        }

        /// <summary>
        /// Maps the view style to a template resource name and a panel resource name and swaps both
        /// on the list; FindResource throws if either resource is missing from this page's resource
        /// lookup.
        /// </summary>
        private void updateFileListboxStyle(System.Windows.Controls.ListBox listBox, ViewSelectorControl.ViewStyle viewStyle) {
            
            string styleName = ViewSelectorControl.ViewStyleToStyleName(viewStyle);
            string styleNamePanel = ViewSelectorControl.ViewStyleToPanelStyleName(viewStyle);

            listBox.ItemTemplate = (DataTemplate)this.FindResource(styleName);
            listBox.ItemsPanel = (ItemsPanelTemplate)this.FindResource(styleNamePanel);

            // Forces an immediate layout pass so the new template and panel take effect at once.
            listBox.UpdateLayout();
        }


        #region BaseWizardPage methods

        /// <summary>
        /// Releases everything the page holds in an order that stops timers and behaviors before
        /// the data goes away, then detaches the list, controllers and handlers. Must be the last
        /// call on the page, since later calls that read m_data would fail.
        /// </summary>
        public override BaseWizardPage CleanUp() {
            // clean up resources
            if (m_updateProgressTimer != null) {
                m_updateProgressTimer.Stop();
            }

            // Dropping the timer matches OnEnter, which creates a fresh one on each visit.
            m_updateProgressTimer = null;

            removeFluidBehavior();

            this.DataContext = null;
            m_outputPageData = null;

            if ((m_data != null) && (m_data.Files  != null)) {
                // A newly built delegate with the same target and method compares equal, so this
                // removes the handler added in the constructor.
                m_data.Files.CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Files_CollectionChanged);
            }

            m_data = null;

            // Queued on the list's dispatcher: clears the binding and restores the default
            // ItemsPanel, undoing the template swap done for the list views.
            destfilesListBox.Dispatcher.BeginInvoke((Action<ListBox>)delegate(ListBox _list) {
                _list.ItemsSource = null;
                _list.ItemsPanel = ItemsControl.ItemsPanelProperty.GetMetadata(this).DefaultValue as ItemsPanelTemplate;
           }, destfilesListBox);

            // unregister events
            if (m_bHandlersRegistered) {
                this.Dispatcher.Invoke((Action)delegate() {
                }, null); // no actions

                if (m_FolderTreeControl != null) {
                    // Disposing the controller and list wrapper releases the tree and file list
                    // resources built in the Loaded handler.
                    m_FolderTreeControl.Dispose();
                }

                m_FolderTreeControl = null;
                m_VideoItemsbridge = null;

                if (m_FileListBox != null) {
                    // The handler is removed before disposal so the list wrapper holds no
                    // reference back to this page.
                    m_FileListBox.OnSendingItem -= m_FileListBox_OnSendingItem;
                    m_FileListBox.Dispose();
                }
                m_FileListBox = null;

                // A later Loaded on this instance would rebuild the controls from scratch.
                m_bHandlersRegistered = false;
            }
            return base.CleanUp();
        }

        /// <summary>
        /// Reads the count on the calling thread and passes it into a queued UI update, which
        /// enables the drop hint and plays showDragDrop when the list is empty, or disables it and
        /// plays hideDragDrop otherwise.
        /// </summary>
        void Files_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e){
            int fileCount = m_data.Files.Count;
            this.Dispatcher.BeginInvoke((Action<int>)delegate(int _nFileCount) {
                dragDropItemsInHere.IsHitTestVisible = (_nFileCount == 0);
                if (_nFileCount == 0) {
                    this.BeginStoryboard((Storyboard)this.Resources["showDragDrop"]);
                } else {
                    this.BeginStoryboard((Storyboard)this.Resources["hideDragDrop"]);
                }
            }, fileCount);
       }

        /// <summary>
        /// Called once a second by the timer; counts items still loading and sets the bar to the
        /// share already done, e.g. 4 files with 1 loading gives (4 - 1) / 4 * 100 = 75. With no
        /// files the value is left as it was.
        /// </summary>
        private void updateProgressbar() {
            int numberOfItems = m_data.Files.Count;
            int numberOfItemsLoading = 0;
            foreach (VideoPreviewItem item in m_data.Files) {
                if (item.IsLoading) {
                    numberOfItemsLoading++;
                }
            }

            if (numberOfItems > 0) {
                progressBar.Value = (double)(numberOfItems - numberOfItemsLoading) / (double)numberOfItems * 100.0;
            }

            if (numberOfItemsLoading > 0) {
                // The opacity checks start each fade only from the opposite end state, so a
                // one-second tick does not restart a running fade.
                if (progressBar.Opacity < 0.01) {
                    progressBar.BeginStoryboard(MainWindow.Instance.DefaultFadeInStoryboard);
                }
            } 

            // Fades out when loading is finished or the list is empty.
            if ((numberOfItemsLoading == 0) || (numberOfItems == 0)) {
                if (progressBar.Opacity > 0.9) {
                    progressBar.BeginStoryboard(MainWindow.Instance.DefaultFadeOutStoryboard);
                }
            } 
 
        }

        /// <summary>
        /// Gates leaving the page. Going back always passes unless the application is shutting
        /// down. Going forward requires at least one file, loads every item, then refuses if all
        /// failed, asks the user when only some failed, and removes the failed ones on consent.
        /// </summary>
        public override bool CanLeavePage(bool nextPage) {
            // check if we have at least one item in the collection
            if (nextPage && m_data.Files.Count == 0){
                // display an error message
                string sCaption = Lang._("MovieStudio.Convert.InputFilesPage.NoFileAdded.Caption", "No files added");
                MessageDialog.Show(Lang._("MovieStudio.Convert.InputFilesPage.NoFileAdded.Message", "Please add at least one supported file."), sCaption, MessageBoxButton.OK, MessageBoxImage.Asterisk);

                return false;
            }

            // check for valid items here
            if (nextPage) {
                // Each item is initialized under an endless progress display; an exception on one
                // item is logged and the loop moves to the next, so one bad file does not stop the
                // others from being checked.
                MainWindow.Instance.RunLongOperationWithEndlessProgress((ManualResetEvent abortSignal) => {
                    for (int i = 0; i < m_data.Files.Count; i++) { 
                        try {
                            // Stops early when the application is shutting down.
                            if (Application.Current == null) {
                                break;
                            }
                            m_data.Files[i].EnsureItemInitializedNoProgress();
                        } catch (Exception ex) {
                            log.Exception(ex);
                        }
                    }
                }, false);
            }

            // can be null, if we exit the app during initialization
            if (Application.Current == null) {
                // The wizard must not move on while the application is closing.
                return false;
            }

            if (nextPage) {
                // Counts items whose Error flag is set, e.g. 3 files with 1 error leads to the
                // question dialog, while 2 errors of 2 files leads to the refusal below.
                int nErrorCount = 0;

                for (int i = 0; i < m_data.Files.Count; i++) {
                    if (m_data.Files[i].Error) {
                        nErrorCount++;
                    }
                }

                // Count is at least one here because of the empty check at the top, so this means
                // every file failed.
                if (nErrorCount >= m_data.Files.Count) {
                    // all files are invalid
                    string sCaption = Lang._("MovieStudio.Convert.InputFilesPage.NoValidFileAdded.Caption", "No valid files added");
                    MessageDialog.Show(Lang._("MovieStudio.Convert.InputFilesPage.NoValidFileAdded.Message", "None of the selected files is supported. Please add at least one supported file"), sCaption, MessageBoxButton.OK, MessageBoxImage.Asterisk);

                    return false;
                }

                if (nErrorCount > 0) {
                    // some files are not valid
                    string sCaption = Lang._("MovieStudio.Convert.InputFilesPage.InvalidFileAdded.Caption", "Some invalid files");
                    if (MessageDialog.Show(Lang._("MovieStudio.Convert.InputFilesPage.InvalidFileAdded.Message", "Some of the selected files are unsupported. Continue with the supported files only?"),
                        sCaption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No ) {
                            // Answering No keeps the user on the page with the failed files still
                            // listed.
                            return false;
                    }

                    // invalid files should be removed
                    for (int i = m_data.Files.Count - 1; i >= 0; i--) {
                        if (m_data.Files[i].Error) {
                            m_data.Files.Remove(m_data.Files[i]);
                        }
                    }

                    return true;
                }
            }

            return true;
        }

        public override string HelpTopic {
            get {
                return m_sHelpId;
            }
        }

        #endregion


        private DispatcherTimer m_updateProgressTimer;

        /// <summary>
        /// Starts a new one-second progress timer on every visit, stopping any timer left from an
        /// earlier one.
        /// </summary>
        public override void OnEnter(bool nextPage) {
            base.OnEnter(nextPage);

            if (m_updateProgressTimer != null) {
                m_updateProgressTimer.Stop();
            }
            m_updateProgressTimer = new DispatcherTimer();
            m_updateProgressTimer.Interval = TimeSpan.FromSeconds(1);
            m_updateProgressTimer.Tick += new EventHandler(m_updateProgressTimer_Tick);
            m_updateProgressTimer.Start();
        }

        void m_updateProgressTimer_Tick(object sender, EventArgs e) {
            updateProgressbar();
        }


        /// <summary>
        /// Detaches the fluid behavior from this page's behavior collection if one is attached and
        /// clears the field; safe to call repeatedly.
        /// </summary>
        private void removeFluidBehavior(){
            // remove behavior
            if (m_fluidBehavior != null) {

                var behaviors = System.Windows.Interactivity.Interaction.GetBehaviors(this);
                if (behaviors != null) {
                    behaviors.Remove(m_fluidBehavior);
                }
                m_fluidBehavior = null;
            }
        }

        /// <summary>
        /// Replaces any earlier behavior with a fresh one, so that reordering the child items
        /// animates for 300 ms with a quintic ease-out on both axes.
        /// </summary>
        public override void OnEntered(bool nextPage) {
            removeFluidBehavior();

            // enable a smooth sorting behavior
            m_fluidBehavior = new Microsoft.Expression.Interactivity.Layout.FluidMoveBehavior();

            m_fluidBehavior.Duration = TimeSpan.FromMilliseconds(300);
            m_fluidBehavior.AppliesTo = Microsoft.Expression.Interactivity.Layout.FluidMoveScope.Children;

            QuinticEase transition = new QuinticEase();
            transition.EasingMode = EasingMode.EaseOut;

            m_fluidBehavior.EaseX = transition;
            m_fluidBehavior.EaseY = transition;

            var behaviors = System.Windows.Interactivity.Interaction.GetBehaviors(this);
            behaviors.Add(m_fluidBehavior);

        }
        
        /// <summary>
        /// Stops the timer and behavior in both directions. Going forward, it also sets the main
        /// window settings from the current files and loads the output quality images from their
        /// URIs before raising OnEndLeavePage.
        /// </summary>
        public override void OnLeave(bool nextPage) {
            base.OnLeave(nextPage);

            if (m_updateProgressTimer != null) {
                m_updateProgressTimer.Stop();
            }
            m_updateProgressTimer = null;

            removeFluidBehavior();

            // Going back hands no files on; only moving forward hands the files to the output
            // settings.
            if (!nextPage) {
                if (OnEndLeavePage != null) {
                    OnEndLeavePage(this, new LeavePageEventArgs(nextPage));
                }
                // Returning here keeps the page data and output settings untouched when going
                // back.
                return;
            }

            List<Uri> uriList = new List<Uri>();

            // store input values
            foreach (VideoPreviewItem item in m_data.Files) {
                // The URI order follows the list order the user arranged.
                uriList.Add(item.Uri);
            }

            if (nextPage) {
                foreach (Uri uri in uriList) {
                    log.Info("InputFilesPage - added uri: " + uri.ToString());
                }
            }

            // Settings come from the whole item array and replace the main window settings on
            // every forward leave.
            MainWindow.Instance.Settings = utils.GetOptimalSettings(m_data.Files.ToArray(), null);
            m_outputPageData.LoadQualityImageSourceImagesFromFiles(uriList.ToArray());

            if (OnEndLeavePage != null) {
                OnEndLeavePage(this, new LeavePageEventArgs(nextPage));
            }
        }


        #region event handlers

        

        //
        // general operation on filelist
        //

        private void addMovieFile_Click(object sender, RoutedEventArgs e) {
            // Multi-select dialog for existing files; on confirmation the chosen paths are added
            // through HandleAddFiles under an endless progress display.
            OpenFileDialog dlgOpenFile = new OpenFileDialog();
            dlgOpenFile.Multiselect = true;
            dlgOpenFile.CheckFileExists = true;

            // set "won't spread"-folder (documents or similar)
            string sFolder = MainWindow.Instance.LoadLastFolder(GlobalDefines.REG_LAST_FOLDER_OPENVIDEO, Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));

            // The initial directory is set only when the stored path exists; otherwise the dialog
            // picks its own start folder.
            if (Peru.System.FileExists(Pathes.NativePathToUri(sFolder))) {
                dlgOpenFile.InitialDirectory = sFolder;
            }

            // use video filter here, depending on pictures allowed
            Filetypes[] filterTypes = new Filetypes[] { Filetypes.ftMovie };

            if (m_bPicturesAllowed) {
                filterTypes = new Filetypes[] { Filetypes.ftMovie, Filetypes.ftPicture };
            }
            // The filter is built from the same type list that AddURI checks against.
            dlgOpenFile.Filter = utils.GetFilterStringForFileTypes(filterTypes);
            dlgOpenFile.FilterIndex = 0;

            if (dlgOpenFile.ShowDialog() == true) {
                // store path
                if (dlgOpenFile.FileNames.Count() > 0) {
                    // The first chosen file is stored under the open-video key, so the next dialog
                    // opens near it.
                    MainWindow.Instance.StoreLastFolder(GlobalDefines.REG_LAST_FOLDER_OPENVIDEO, dlgOpenFile.FileNames[0]);
                }

                StringCollection files = new StringCollection();
                files.AddRange(dlgOpenFile.FileNames);

                // The final true is passed here and by every other add path, while CanLeavePage
                // passes false.
                MainWindow.Instance.RunLongOperationWithEndlessProgress((ManualResetEvent abortSignal) => {
                    HandleAddFiles(files, abortSignal);
                }, true);
            }
        }

		/// <summary>
		/// set image or folder selection in treeview
		/// </summary>
		/// <param name="sLastFolder"></param>
		private void selectFolderInTreeview(string sLastFolder) {
			// Resolves the stored string to a folder URI, with the user's video folder as
			// fallback, and selects it in the tree. Any exception is logged and the tree keeps its
			// current selection.
			try {
                Peru.Uri folderUri = Peru.System.GetUserFilesFolder(Peru.System.UserFilesFolderTypes.eVideo);
                folderUri = utils.ConvertStringToFolderUri(sLastFolder, folderUri, true, true, true);
				m_FolderTreeControl.SelectFolder(folderUri);
			} catch (Exception ex) {
				log.Exception(ex);
			}
		}


        /// <summary>
        /// Helper used for add operation of uris of raw files
        /// </summary>
        /// <param name="files"></param>
        /// <param name="abortSignal"></param>
        public void HandleAddFiles(StringCollection files, ManualResetEvent abortSignal) {
            // Adds each path in order through AddURI, then reports problems once per batch: one
            // invalid notice and one duplicate notice at most, however many files were affected.
            // Dialogs are queued on the dispatcher, so this method does not wait for them.
            bool bDuplicated = false;
            bool bInvalid = false;
            bool isThereAnyDolbyFileNotInTrial = false;
            for (int idx = 0; idx < files.Count; ++idx) {
                // Polls the abort signal without blocking; a null signal means the loop cannot be
                // aborted. Files after the abort point are not added.
                if ((abortSignal != null) && (abortSignal.WaitOne(0))) {
                    break;
                }

                Uri uri = Pathes.NativePathToUri(files[idx]);

                // Once one file fails the utils trial check, the check is no longer run for later
                // files; the error is shown once after the loop.
                if (!isThereAnyDolbyFileNotInTrial) {
                    isThereAnyDolbyFileNotInTrial = !utils.checkUriForDolbyInTrial(uri);
                }

                // AddURI returns 0 on success, -1 for a duplicate and -2 for an unsupported type;
                // other values cannot occur.
                int result = AddURI(uri);

                if (result == -2) {
                    bInvalid = true;
                }
                if (result == -1) {
                    bDuplicated = true;
                }
            }

            if (isThereAnyDolbyFileNotInTrial) {
                // Shown even when the loop ended early through the abort signal.
                MainWindow.Instance.ShowDolbyTrialErrorDecoder();
            }

            if (bInvalid) {
                this.Dispatcher.BeginInvoke((Action)delegate() {
                    string sCaption = Lang._("MovieStudio.Panelmessage.InvalidItems.Caption", "Item not supported");
                    MessageDialog.Show(Lang._("MovieStudio.Panelmessage.InvalidItems.Message",
                    "One of the selected items is not supported."), sCaption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                });
            }
            if (bDuplicated) {
                this.Dispatcher.BeginInvoke((Action)delegate() {
                    string sCaption = Lang._("MovieStudio.Panelmessage.DuplicatedItems.Caption", "Item already added");
                    MessageDialog.Show(Lang._("MovieStudio.Panelmessage.DuplicatedItems.Message",
                    "One of the selected items was already added to your collection."), sCaption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                });
            }
        }

        /// <summary>
        /// Adds an uri to the source listbox
        /// </summary>
        /// <param name="uri"></param>
        /// <returns>
        /// 0: success
        /// -1: duplicated item
        /// -2: invalid item
        /// </returns>
        public int AddURI(Uri uri) {
            // use video filter here, depending on pictures allowed
            Filetypes[] filterTypes = new Filetypes[] { Filetypes.ftMovie };

            // Same type list as the open dialog filter, so a picture is refused here unless
            // pictures are allowed.
            if (m_bPicturesAllowed) {
                filterTypes = new Filetypes[] { Filetypes.ftMovie, Filetypes.ftPicture };
            }

            // Type check first, so an unsupported file is reported as invalid even if it is also
            // already listed.
            if (MainWindow.Instance.GuessCanHandleFile(uri, filterTypes)) {
                // check for duplicated items
                if (!m_bMultipleFileAddingAllowed) {
                    for (int i = 0; i < m_data.Files.Count; i++) {
                        // Duplicates are found by comparing the URI string forms, so two spellings
                        // of the same file count as different items.
                        if (m_data.Files[i].Uri.ToString().CompareTo(uri.ToString()) == 0) {
                            // item duplicated
                            return -1;
                        }
                    }
                }

                // get preview (e.g. frame number 10) or correct length
                VideoPreviewItem item = MovieStudio.Classes.VideoPreviewItemCache.Instance.GetCachedItem(uri, -1, -1);
                // A cached preview item is reused when one exists; otherwise a new item is created
                // for the URI.
                if (item == null) {
                    item = new VideoPreviewItem(uri);
                }

                // Invoke (not BeginInvoke) adds the item on the page's UI thread and waits for it,
                // so the collection that the list is bound to changes only on that thread and the
                // method returns after the item is in.
                this.Dispatcher.Invoke((Action<VideoPreviewItem>)delegate(VideoPreviewItem _item) {
                    m_data.Files.Add(_item);
                }, item);
            } else {
                // invalid item
                return -2;
            }
            
            // success
            return 0;
        }

        #region commands

        /// <summary>
        /// Moves the item one place up; index 0 and a missing item (IndexOf gives -1) are both left
        /// alone.
        /// </summary>
        private void MoveUpItem_Executed(object sender, ExecutedRoutedEventArgs e) {
            int index = m_data.Files.IndexOf((VideoPreviewItem) e.Parameter);
            if ((index > 0) && (index <= m_data.Files.Count - 1)) {
                m_data.Files.Move(index, index - 1);
            }
        }

        /// <summary>
        /// Moves the item one place down; the last item and a missing item are left alone, e.g.
        /// with 3 items only indexes 0 and 1 move.
        /// </summary>
        private void MoveDownItem_Executed(object sender, ExecutedRoutedEventArgs e) {
            int index = m_data.Files.IndexOf((VideoPreviewItem) e.Parameter);
            if ((index >= 0) && (index < m_data.Files.Count - 1)) {
                m_data.Files.Move(index, index + 1);
            }
        }

        /// <summary>
        /// Removing an item not in the list does nothing.
        /// </summary>
        private void DeleteItem_Executed(object sender, ExecutedRoutedEventArgs e) {
            m_data.Files.Remove((VideoPreviewItem)e.Parameter);
        }

        #endregion

        public override string WizardTitle {
            get {
                return Lang._("MovieStudio.InputFilesPage.Title", "Select input files");
            }
        }

        public override string WizardDescription {
            get {
                return Lang._("MovieStudio.InputFilesPage.Description", "Please select your input files.");
            }
        }

        /// <summary>
        /// A click on the empty-list hint opens the same file dialog as the add button.
        /// </summary>
        private void DragDropItemsInHere_MouseDown(object sender, MouseButtonEventArgs e) {
            addMovieFile_Click(sender, null);
        }


        #endregion

        #region drag drop operations

        /// <summary>
        /// Where the current drag comes from; set once per drag by CheckStartDragging and reset to
        /// Nothing by ResetState.
        /// </summary>
        private enum DragType {
            Nothing,
            FromOtherListbox,
            FromExplorer,
        } ;

        /// <summary>
        /// Shared by all drag handlers; Nothing until a drag enter accepts the data.
        /// </summary>
        private DragType m_Draggingtype;

        /// <summary>
        /// Both accepted sources map to Copy, since dropped items are added and their source keeps
        /// them; Nothing maps to None.
        /// </summary>
        private DragDropEffects DragTypeToDropEffects(DragType draggingType) {
            switch (draggingType) {
                case DragType.Nothing:
                    return DragDropEffects.None;
                case DragType.FromOtherListbox:
                    return DragDropEffects.Copy;
                case DragType.FromExplorer:
                    return DragDropEffects.Copy;
                default:
                    return DragDropEffects.None;
            }
        }


        /// <summary>
        /// Classifies the drag once on entry; over and leave events only report the effect that
        /// follows from that class.
        /// </summary>
        private void Page_PreviewDragEnter(object sender, DragEventArgs e) {
            CheckStartDragging(e);
            e.Effects = DragTypeToDropEffects(m_Draggingtype);
            e.Handled = true;
        }

        private void Page_PreviewDragLeave(object sender, DragEventArgs e) {
            e.Effects = DragTypeToDropEffects(m_Draggingtype);
            e.Handled = true;
        }

        private void Page_PreviewDragOver(object sender, DragEventArgs e) {
            e.Effects = DragTypeToDropEffects(m_Draggingtype);
            e.Handled = true;
        }

        /// <summary>
        /// Escape cancels the drag and clears the drag state so the next drag is classified again.
        /// </summary>
        private void Page_PreviewQueryContinueDrag(object sender, QueryContinueDragEventArgs e) {
            if (e.EscapePressed) {
                e.Action = DragAction.Cancel;
                ResetState();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Drops while the effect is None are swallowed. Otherwise the dropped data is turned into
        /// native paths and passed to HandleAddFiles under an endless progress display, and the
        /// drag state is reset afterwards.
        /// </summary>
        private void Page_PreviewDrop(object sender, DragEventArgs e) {
            if (e.Effects == DragDropEffects.None) {
                e.Handled = true;
                return;
            }
            if (m_Draggingtype == DragType.FromOtherListbox) {
                // from accordion
                if (e.Data.GetDataPresent(TransferObject.DraggingId) == true) {
                    // Get the data from the DataObject (make sure its the right type - we don't want this to throw an unhandled exception)
                    VideoItemTransferObject ddo = e.Data.GetData(TransferObject.DraggingId) as VideoItemTransferObject;
                    if (ddo != null) {
                        StringCollection files = new StringCollection();
                        // A single video URI from another list is converted back to a native path
                        // so it takes the same route as dialog input.
                        files.Add(Pathes.UriToNativePath(ddo.videoUri));

                        MainWindow.Instance.RunLongOperationWithEndlessProgress((ManualResetEvent abortSignal) => {
                            HandleAddFiles(files, abortSignal);
                        }, true);
                    }
                }
                ResetState();
            } else if (m_Draggingtype == DragType.FromExplorer) {
                if ((e.Data is DataObject) && ((DataObject)e.Data).ContainsFileDropList()) {
					// Explorer drops are passed on unfiltered; HandleAddFiles and AddURI sort out
					// unsupported and duplicate files.
					StringCollection files = ((DataObject)e.Data).GetFileDropList();

                    MainWindow.Instance.RunLongOperationWithEndlessProgress((ManualResetEvent abortSignal) => {
                        HandleAddFiles(files, abortSignal);
                    }, true);
                }
                ResetState();
            }
            e.Handled = true;
        }

        /// <summary>
        /// Leaving the list with the button up means no drag is running, so stale drag state is
        /// cleared.
        /// </summary>
        private void Page_MouseLeave(object sender, MouseEventArgs e) {
            if (e.LeftButton == MouseButtonState.Released) {
                ResetState();
            }
        }

        /// <summary>
        /// Releases any mouse capture and returns to the no-drag state.
        /// </summary>
        private void ResetState() {
            Mouse.Capture(null);

            m_Draggingtype = DragType.Nothing;
        }

        /// <summary>
        /// Sets the drag type only if none is set: transfer objects from another list are accepted
        /// as they are, while Explorer file lists are accepted only when the first file passes the
        /// type check. Anything else leaves Nothing, so the drop is refused.
        /// </summary>
        private void CheckStartDragging(DragEventArgs e) {
            if (m_Draggingtype != DragType.Nothing) {
                return;
            }

            // from Accordion Item
            TransferObject draggedData = e.Data.GetData(TransferObject.DraggingId) as TransferObject;
            if (draggedData != null) {
                m_Draggingtype = DragType.FromOtherListbox;
                return;
            }

            // from Explorer
            if ((e.Data is DataObject) && ((DataObject)e.Data).ContainsFileDropList()) {
                StringCollection files = ((DataObject)e.Data).GetFileDropList();
                // Only the first file is checked; a mixed list whose first file is supported is
                // accepted, and the other files are filtered one by one when added.
                if (files.Count > 0) {
                    // assuming that all files within a list are from the same type, picketing some file from the list
                    Uri uri = Pathes.NativePathToUri(files[0]);

                    Filetypes[] filterTypes = new Filetypes[] { Filetypes.ftMovie };

                    if (m_bPicturesAllowed) {
                        filterTypes = new Filetypes[] { Filetypes.ftMovie, Filetypes.ftPicture };
                    }
                    
                    if (MainWindow.Instance.GuessCanHandleFile(uri, filterTypes)) {
                        m_Draggingtype = DragType.FromExplorer;
                        return;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Adds a video sent from the source list the same way as a dropped one; transfer objects
        /// of other types are ignored.
        /// </summary>
        private void m_FileListBox_OnSendingItem(TransferObject ddo) {
            if (ddo is VideoItemTransferObject) {
                Uri videoUri = ((VideoItemTransferObject)ddo).videoUri;
                
                StringCollection files = new StringCollection();
                files.Add(Pathes.UriToNativePath(videoUri));

                MainWindow.Instance.RunLongOperationWithEndlessProgress((ManualResetEvent abortSignal) => {
                    HandleAddFiles(files, abortSignal);
                }, true);
            }
        }


    }
}
