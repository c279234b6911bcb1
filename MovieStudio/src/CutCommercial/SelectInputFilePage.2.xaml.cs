/*
 * Lets the user pick the video that the commercial-cutting wizard will work on, either from a
 * folder tree with a file list or by dragging a file from outside onto the page. Selections from
 * the list, items sent from the list, and dropped files all go into m_SourceFileName. CanLeavePage
 * copies that value into the shared CutCommercialsPageData, then opens the video in checkVideo and
 * only lets the wizard advance once the video is valid. The wizard calls OnEnter, OnEntered,
 * CanLeavePage and OnLeave, and they share the flags that the Loaded handler and the drag handlers
 * also use. OnLeave saves the last folder and derives a default output name.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


using Common.Wizard.Interfaces;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.CutCommercial.Classes;
using MovieStudio.Classes;
using MovieStudio.Controls;
using Peru;
using MovieStudio.Interop;
using System.Threading;
using MovieStudio.Classes.TransferItems;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Dialogs;
using MovieStudio.Output.Classes;
using MovieStudio.Classes.AccordionListbox;
using Common.FilesystemTreeview;
using Ash_Lang2.Interop;
using Uri = Peru.Uri;

namespace MovieStudio.CutCommercial
{
    /// <summary>
    /// Interaction logic for SelectInputFilePage.xaml
    /// </summary>
    public partial class SelectInputFilePage : BaseWizardPage
    {
        /// <summary>
        /// One logger for the whole class; it records exceptions raised while selecting folders and
        /// opening videos.
        /// </summary>
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        private CutCommercialsPageData m_data;
        private FolderTreeControl m_FolderTreeControl;
        private Treeview_FileList_EventBridge m_VideoItemsbridge;
        private DragDropFileListbox m_FileListBox;
        /// <summary>
        /// Set only by checkVideo and reset by OnEnter. While it is true, CanLeavePage skips
        /// opening the video again.
        /// </summary>
        private bool m_bVideoValid;
        /// <summary>
        /// Guards CanLeavePage against being entered again while it is still running; a nested call
        /// returns false.
        /// </summary>
        private bool m_bInCanLeavePage;
        /// <summary>
        /// The wizard is held weakly so the page does not keep it alive; the Wizard property
        /// returns null once it has been collected.
        /// </summary>
        private WeakReference m_wizard;
        private OutputPageData m_outputPageData;
        /// <summary>
        /// True from a drag-enter whose first file looks like a video until ResetState. It decides
        /// whether drags show Move or None.
        /// </summary>
        private bool m_bIsExternalDragging;
        /// <summary>
        /// Cleared when an item is sent from the file list, so checkVideo skips the Dolby trial
        /// message for that advance; OnEnter sets it again.
        /// </summary>
        private bool m_bDisplayDolbyWarning;
        /// <summary>
        /// Makes the Loaded handler build the controls and hook the events only once. CleanUp
        /// clears it so the next load builds them again.
        /// </summary>
        private bool m_bHandlersRegistered;
        /// <summary>
        /// The file currently chosen on the page, or null; CanLeavePage publishes it into m_data.
        /// </summary>
        private Uri m_SourceFileName;

        public SelectInputFilePage(IWizard wizard, CutCommercialsPageData data, OutputPageData outputPageData, Controls.WizardTitle.WizardTitleData wizardTitleData) : base(wizardTitleData)
        {
            InitializeComponent();
            m_data = data;
            // The page's bindings resolve against the shared page data.
            DataContext = data;
            m_outputPageData = outputPageData;
            m_wizard = new WeakReference(wizard);
            m_bVideoValid = false;

            AllowDrop = true;
            m_bIsExternalDragging = false;
            m_bInCanLeavePage = false;
            m_bDisplayDolbyWarning = true;
            m_SourceFileName = null;

            Loaded += new RoutedEventHandler(SelectInputFilePage_Loaded);
        }

        private IWizard Wizard
        {
            get
            {
                if (null == m_wizard)
                    return null;
                else
                    return (IWizard)m_wizard.Target;
            }
        }

        /// <summary>
        /// Loaded can fire more than once. The first time it builds the file list, the event bridge
        /// and the folder tree; later times it only resets the tree to its first folder. Both paths
        /// then restore the folder saved by OnLeave.
        /// </summary>
        private void SelectInputFilePage_Loaded(object sender, RoutedEventArgs e)
        {
            String sLastFolder;

            if (false == m_bHandlersRegistered)
            {
                // The list accepts video files only and reads its last folder from the same key
                // that OnLeave writes.
                m_FileListBox = new DragDropFileListbox(filelistbox, new SimpleDirParser(),
                    new Filetypes[] { Filetypes.FILETYPE_VIDEO },
                    GlobalDefines.PREVIEWITEMTYPE_VIDEO, GlobalDefines.REG_LASTFOLDER_VIDEOITEMTREEVIEW_CUTCOMMERCIALS);
                m_VideoItemsbridge = new Treeview_FileList_EventBridge(m_FileListBox);
                m_FolderTreeControl = new FolderTreeControl(treeview, m_VideoItemsbridge, Peru.System.UserFilesFolderTypes.VIDEO);

                m_FileListBox.OnSendingItem += new ItemTransferHandler(m_FileListBox_OnSendingItem);
                filelistbox.SelectionChanged += new SelectionChangedEventHandler(filelistbox_SelectionChanged);

            }
            else
            {
                m_FolderTreeControl.SelectFirstFolder();
            }
            sLastFolder = MainWindow.Instance.LoadString(GlobalDefines.REG_LASTFOLDER_VIDEOITEMTREEVIEW_CUTCOMMERCIALS, "");
            selectFolderInTreeview(sLastFolder);

            // The page-level mouse and drag handlers are hooked in the same first load only, so
            // they are never attached twice.
            if (false == m_bHandlersRegistered)
            {
                MouseLeave += new MouseEventHandler(Page_MouseLeave);
                PreviewDrop += new DragEventHandler(Page_PreviewDrop);
                PreviewQueryContinueDrag += new QueryContinueDragEventHandler(Page_PreviewQueryContinueDrag);
                PreviewDragEnter += new DragEventHandler(Page_PreviewDragEnter);
                PreviewDragOver += new DragEventHandler(Page_PreviewDragOver);
                PreviewDragLeave += new DragEventHandler(Page_PreviewDragLeave);
            }
            m_bHandlersRegistered = true;
        }

        /// <summary>
        /// Unhooks and disposes what the Loaded handler created and drops the page data. After
        /// this, a new Loaded would rebuild the controls.
        /// </summary>
        public override BaseWizardPage CleanUp()
        {
            if (m_bHandlersRegistered)
            {
                if (null != filelistbox)
                    filelistbox.SelectionChanged -= new SelectionChangedEventHandler(filelistbox_SelectionChanged);

                if (null != m_FolderTreeControl)
                    m_FolderTreeControl.Dispose();
                m_FolderTreeControl = null;

                m_VideoItemsbridge = null;

                if (null != m_FileListBox)
                {
                    m_FileListBox.OnSendingItem -= new ItemTransferHandler(m_FileListBox_OnSendingItem);
                    m_FileListBox.Dispose();
                }
                m_FileListBox = null;


                m_bHandlersRegistered = false;
            }

            m_outputPageData = null;

            DataContext = null;

            m_data = null;

            return base.CleanUp();
        }


        #region dragdrop page

        /// <summary>
        /// The first drag-enter of a drag checks the payload once. Later enter, over and leave
        /// events reuse the result until ResetState clears it.
        /// </summary>
        private void Page_PreviewDragEnter(object sender, DragEventArgs e)
        {
            if (!m_bIsExternalDragging)
            {
                m_bIsExternalDragging = StartExternalDragging(e);
            }

            e.Effects = m_bIsExternalDragging ? DragDropEffects.Move : DragDropEffects.None;

            e.Handled = true;
        }

        private void Page_PreviewDragLeave(object sender, DragEventArgs e)
        {
            e.Effects = m_bIsExternalDragging ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void Page_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Effects = m_bIsExternalDragging ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Sending a video item from the list chooses it and moves straight to the next page, which
        /// runs CanLeavePage with the Dolby warning turned off.
        /// </summary>
        private void m_FileListBox_OnSendingItem(MovieStudio.Classes.TransferItems.TransferObject ddo)
        {
            if (ddo is MovieStudio.Classes.TransferItems.VideoItemTransferObject)
            {
                Uri src = ((VideoItemTransferObject)ddo).videoUri;
                m_SourceFileName = src;

                m_bDisplayDolbyWarning = false;
                Wizard.NextPage();

            }
        }

        /// <summary>
        /// Pressing Escape during the drag cancels it and clears the drag state.
        /// </summary>
        private void Page_PreviewQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            if (e.EscapePressed)
            {
                e.Action = DragAction.Cancel;
                ResetState();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Drops that were refused during the drag are swallowed. For an accepted external drag
        /// only the first file is used: it is turned into a Uri and the wizard advances. Every
        /// accepted drop ends with ResetState.
        /// </summary>
        private void Page_PreviewDrop(object sender, DragEventArgs e)
        {
            if (DragDropEffects.None == e.Effects)
            {
                e.Handled = true;
                return;
            }

            if (m_bIsExternalDragging)
            {
                /* check for dropped file */
                if ((e.Data is DataObject))
                {
                    if ((e.Data as DataObject).ContainsFileDropList())
                    {
                        /* dropped file */
                        StringCollection sc = (e.Data as DataObject).GetFileDropList();
                        if (sc.Count > 0)
                        {
                            Uri sourceURI = Peru.Pathes.NativePathToUri(sc[0]);

                            m_SourceFileName = sourceURI;

                            Wizard.NextPage();
                        }
                    }
                }
                ResetState();
            }

            e.Handled = true;
        }

        /// <summary>
        /// The drag state is kept while the mouse leaves with the left button held, and cleared
        /// once it leaves with the button released.
        /// </summary>
        private void Page_MouseLeave(object sender, MouseEventArgs e)
        {
            if (MouseButtonState.Released == e.LeftButton)
            {
                ResetState();
            }
        }

        private void ResetState()
        {
            Mouse.Capture(null);
            m_bIsExternalDragging = false;
        }

        /// <summary>
        /// Accepts the drag only if the first path in the file drop list is one MainWindow guesses
        /// it can open as video. Empty lists and non-file data return false.
        /// </summary>
        private bool StartExternalDragging(DragEventArgs e)
        {
            /* check for dropped file */
            if ((e.Data is DataObject))
            {
                if ((e.Data as DataObject).ContainsFileDropList())
                {
                    /* dropped file */
                    StringCollection sc = (e.Data as DataObject).GetFileDropList();
                    if (sc.Count > 0)
                    {
                        Uri mediafileURI = Pathes.NativePathToUri(sc[0]);

                        MainWindow wnd = MainWindow.Instance;
                        if (true == wnd.GuessCanHandleFile(mediafileURI, new Filetypes[] { Filetypes.FILETYPE_VIDEO }))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }



        #endregion



        /// <summary>
        /// Turns the saved folder string into a folder Uri, with the user's video folder as the
        /// starting point, and selects it in the tree. Any failure is only logged, so a missing
        /// folder does not stop the page from loading.
        /// </summary>
        private void selectFolderInTreeview(String sLastFolder)
        {
            try
            {

                Uri folderuri = Peru.System.GetUserFilesFolder(Peru.System.UserFilesFolderTypes.VIDEO);

                folderuri = utils.ConvertStringToFolderUri(sLastFolder, folderuri, true, true, true);

                m_FolderTreeControl.SelectFolder(folderuri);


            }
            catch (Exception e)
            {
                log.Exception(e);
            }
        }

        /// <summary>
        /// Only the first newly selected item counts. A selection change that adds nothing clears
        /// the chosen file.
        /// </summary>
        void filelistbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                IUriBasedPreviewItem mediaItem = (IUriBasedPreviewItem)e.AddedItems[0];
                m_SourceFileName = mediaItem.Uri;
            }
            else
            {
                m_SourceFileName = null;
            }
        }

        /// <summary>
        /// Publishes the chosen file even when going back. Going forward needs a chosen file and a
        /// video that opens. Each failure shows a warning, clears the guard and returns false.
        /// </summary>
        public override bool CanLeavePage(bool nextPage)
        {
            if (m_bInCanLeavePage)
                return false;
            m_bInCanLeavePage = true;

            m_data.SourceFilename = m_SourceFileName;


            if (nextPage)
            {
                if (null == m_data.SourceFilename)
                {
                    String sCaption = Lang._("MovieStudio.CutCommercials.SelectInputFilePage.NoFileSelected.Caption", "No valid input file selected");
                    String sMessage = Lang._("MovieStudio.CutCommercials.SelectInputFilePage.NoFileSelected.Message", "Please select a valid input file.");
                    MessageDialog.Show(sMessage, sCaption, MessageBoxButton.OK, MessageBoxImage.Warning);
                    m_bInCanLeavePage = false;
                    return false;
                }
            }



            // The result of checkVideo is read from m_bVideoValid straight after this call, so the
            // check below relies on checkVideo having set it by then.
            if (nextPage == true && m_bVideoValid == false)
            {
                MainWindow.Instance.RunLongOperationWithEndlessProgress(new Action<ManualResetEvent>(checkVideo), false);
            }



            if (nextPage == true && m_bVideoValid == false)
            {
                String sCaption = Lang._("MovieStudio.CutCommercials.SelectInputFilePage.VideoNotValid.Caption", "Video file could not be opened");
                String sMessage = Lang._("MovieStudio.CutCommercials.SelectInputFilePage.VideoNotValid.Message", "The selected video file could not be opened. Please select another file.");
                MessageDialog.Show(sMessage, sCaption, MessageBoxButton.OK, MessageBoxImage.Warning);
                m_bInCanLeavePage = false;
                return false;
            }

            m_bInCanLeavePage = false;
            if (nextPage && false == m_bVideoValid)
                return false;

            return true;
        }

        /// <summary>
        /// Opens the file as a preview item to test it. A failure to open, or any exception, leaves
        /// m_bVideoValid false. On success it stores the duration and replaces the global settings
        /// with ones suited to this single video.
        /// </summary>
        private void checkVideo(System.Threading.ManualResetEvent abortSignal)
        {

            try
            {
                VideoPreviewItem pr = new VideoPreviewItem(m_data.SourceFilename);
                pr.EnsureItemInitializedNoProgress();
                // When the Dolby trial check fails, the decoder message is shown unless it was
                // turned off, and the validity test below still runs.
                if(false == utils.checkForDolbyInTrial(pr.AudioCodecID))
                {
                    if (m_bDisplayDolbyWarning)
                        MainWindow.Instance.ShowDolbyTrialErrorDecoder();
                }

                m_bVideoValid = (false == pr.Error);
                if (m_bVideoValid)
                {
                    m_data.SourceDuration = pr.Duration;
                    MainWindow.Instance.Settings = utils.GetOptimalSettings(
                        new VideoPreviewItem[] { pr }, null);
                }
            }
            catch (System.Exception ex)
            {
                log.Exception(ex);
                m_bVideoValid = false;
            }
        }

        public override string HelpTopic
        {
            get
            {
                return GlobalDefines.HelpIDCutCommercialsSelectInputfile;
            }
        }

        public override string WizardTitle
        {
            get
            {
                return Lang._("MovieStudio.CutCommercial.SelectInputFilePage.Wizard.Title", "Select input file");
            }
        }

        public override string WizardDescription
        {
            get
            {
                return Lang._("MovieStudio.CutCommercial.SelectInputFilePage.Wizard.Description", "Please select the input file on which you want to cut the commercials.");
            }
        }


        /// <summary>
        /// Each new entry to the page forces the video to be checked again and turns the Dolby
        /// message back on.
        /// </summary>
        public override void OnEnter(bool nextPage)
        {
            base.OnEnter(nextPage);

            m_bVideoValid = false;
            m_bDisplayDolbyWarning = true;
        }

        /// <summary>
        /// A file kept from an earlier visit moves back into m_SourceFileName and is cleared from
        /// m_data until CanLeavePage sets it again. The tree then shows its parent folder.
        /// </summary>
        public override void OnEntered(bool nextPage)
        {
            ItemPreviewResolver.Instance.EnableWorker();

            if (null != m_data.SourceFilename)
            {
                m_SourceFileName = m_data.SourceFilename;
                m_data.SourceFilename = null;

                selectFolderInTreeview(m_SourceFileName.ParentFolderURI.ToString());
            }
        }

        /// <summary>
        /// Saves the selected folder for the next load, clears the list, and derives a default
        /// output name from the chosen file.
        /// </summary>
        public override void OnLeave(bool nextPage)
        {
            base.OnLeave(nextPage);

            ItemPreviewResolver.Instance.DisableWorker();

            if (null != m_FolderTreeControl)
            {
                Uri uri = m_FolderTreeControl.GetSelectedFolder();
                String sFolder = uri.ToString();
                MainWindow.Instance.StoreString(GlobalDefines.REG_LASTFOLDER_VIDEOITEMTREEVIEW_CUTCOMMERCIALS, sFolder);
            }

            // The chosen file is taken before the list is cleared and written back afterwards, so
            // m_data keeps it whatever the clear does.
            Uri outputFile = m_data.SourceFilename;


            if (null != m_FileListBox)
            {
                m_FileListBox.ClearFileList();
            }

            m_data.SourceFilename = outputFile;

            if (null != m_data.SourceFilename)
            {
                String sBaseName = m_data.SourceFilename.Filename;
                // The extension is cut off by length. With Filename "clip.mpg" and FileExtension
                // ".mpg", 8 - 4 leaves "clip", which becomes "clip_cut".
                String sTempFilename = sBaseName.Substring(0, sBaseName.Length - m_data.SourceFilename.FileExtension.Length);
                sTempFilename += "_cut";

                m_outputPageData.Filename = sTempFilename;
            }
        }
    }
}
