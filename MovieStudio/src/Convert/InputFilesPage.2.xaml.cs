/*
 * Wizard page where the user builds the converter data's Files list. Video files can be added, and
 * pictures too when the constructor allows them, either through an open-file dialog or by dropping
 * files from outside the page. Both routes go through HandleAddFiles and AddURI inside the main
 * window's long operation, and each new item is appended on the page's dispatcher. Changes to the
 * list switch the drag-drop hint storyboards, and a one-second timer started in OnEnter drives the
 * loading progress bar. CanLeavePage checks and prunes the list before moving forward, OnLeave
 * then derives output settings from what remains, and CleanUp detaches the page from its data.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Expression.Interactivity.Layout;
using MovieStudio.Classes;
using MovieStudio.Controls;
using System.Windows.Threading;
using MovieStudio.Convert.Classes;
using MovieStudio.Output.Classes;
using System.Threading;
using MovieStudio.Classes.AccordionItems;
using System.Windows.Interactivity;
using Common.Logging;
using Common.Logging.Classes;
using Common.Logging.Controls;
using Common.Logging.Interfaces;
using MovieStudio.Interop;
using System.Runtime.Remoting.Contexts;
using MovieStudio.Dialogs;
using Forms = System.Windows.Forms;
using Peru;

namespace MovieStudio.Convert
{
    /// <summary>
    /// Interaction logic for InputFilesPage.xaml
    /// </summary>
    public partial class InputFilesPage : BaseWizardPage
    {
        #region Enums

        #endregion

        #region Events

        /// <summary>
        /// Raised at the end of OnLeave in both directions; when going forward it fires only after
        /// the main window settings and quality images have been updated.
        /// </summary>
        public event EventHandler<LeavePageEventArgs> OnEndLeavePage;   //!< Event that is raised after the page was left.
        #endregion

        #region Data Members

        /// <summary>
        /// Holds the behavior added in OnEntered so that removeFluidBehavior can take out exactly
        /// that instance again; null while none is attached.
        /// </summary>
        private FluidMoveBehavior m_fluidBehavior;
        private ConverterPageData m_data;

        private OutputPageData m_outputPageData;
        /// <summary>
        /// True from a drag enter whose first file passed StartExternalDragging until ResetState;
        /// it decides the effect reported on enter, over and leave, and whether a drop adds files.
        /// </summary>
        private bool m_bIsExternalDragging;
        /// <summary>
        /// Guards InputFilesPage_Loaded, because Loaded can fire again when the page is put back
        /// into the visual tree, and the drag handlers must be registered only once.
        /// </summary>
        private bool m_bHandlersRegistered;
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        private string m_sHelpId;
        private string m_sDefaultfolderId;
        private bool m_bPicturesAllowed;
        private bool m_bMultipleFileAddingAllowed;
        /// <summary>
        /// Recreated in each OnEnter and set back to null in OnLeave and CleanUp, so it is non-null
        /// only while the page is shown.
        /// </summary>
        private DispatcherTimer m_updateProgressTimer = null;
        #endregion

        #region Construction and Initialization

        /// <summary>
        /// The picture flag selects which file types the dialog, AddURI and StartExternalDragging
        /// accept. The multiple-adding flag turns off the duplicate check in AddURI when it is
        /// true.
        /// </summary>
        public InputFilesPage(ConverterPageData data, OutputPageData outputPageData, WizardTitle.WizardTitleData titleData, 
            string sHelpId, string sDefaultFolderId, 
            bool bPicturesAllowed, bool bMultipleFileAddingAllowed)
            : base(titleData)
        {
            InitializeComponent();
            m_fluidBehavior = null;
            m_sHelpId = sHelpId;
            m_sDefaultfolderId = sDefaultFolderId;
            m_bPicturesAllowed = bPicturesAllowed;
            m_bMultipleFileAddingAllowed = bMultipleFileAddingAllowed;
            m_data = data;
            m_outputPageData = outputPageData;
            DataContext = data;

            AllowDrop = true;
            m_bIsExternalDragging = false;
            m_bHandlersRegistered = false;

            // Subscribed here and removed in CleanUp; the handler keeps the drag-drop hint in step
            // with the number of files.
            m_data.Files.CollectionChanged += new NotifyCollectionChangedEventHandler(Files_CollectionChanged);

            Loaded += new RoutedEventHandler(InputFilesPage_Loaded);
        }

        void InputFilesPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The drag and mouse handlers are hooked on the first Loaded rather than in the
            // constructor.
            if (!m_bHandlersRegistered)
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
        /// Stops the timer, removes the behavior, clears the data context and unhooks the
        /// collection handler before the data references are dropped.
        /// </summary>
        public override BaseWizardPage CleanUp()
        {
            if (null != m_updateProgressTimer)
            {
                m_updateProgressTimer.Stop();
            }
            m_updateProgressTimer = null;
            removeFluidBehavior();

            // remove reference to tell gc that it is ok to delete this page and everything else that was connected to this page
            DataContext = null;
            m_outputPageData = null;

            if (null != m_data && null != m_data.Files)
            {
                // Removing a new delegate instance still works, because delegates built from the
                // same method and target compare equal.
                m_data.Files.CollectionChanged -= new NotifyCollectionChangedEventHandler(Files_CollectionChanged);
            }
            m_data = null;
            // Queued on the list's dispatcher, so the items source and panel are reset after this
            // method returns. The panel goes back to the default value from the ItemsPanel
            // property metadata.
            filesListBox.Dispatcher.BeginInvoke(new Action<ListBox>(
                (ListBox _list) =>
                {
                    filesListBox.ItemsSource = null;
                    filesListBox.ItemsPanel = ItemsControl.ItemsPanelProperty.GetMetadata(this).DefaultValue as ItemsPanelTemplate;
                }), filesListBox);
            return base.CleanUp();
        }


        #endregion

        #region Events

        /// <summary>
        /// The count is read when the event fires and passed into the queued action, so the hint
        /// decision uses that snapshot: an empty list plays showDragDrop, any other count plays
        /// hideDragDrop.
        /// </summary>
        void Files_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            int fileCount = m_data.Files.Count;
            Dispatcher.BeginInvoke(new Action<int>(
                (int _nFileCount) =>
                {
                    if (_nFileCount == 0)
                    {
                        BeginStoryboard((Storyboard)Resources["showDragDrop"]);
                    }
                    else
                    {
                        BeginStoryboard((Storyboard)Resources["hideDragDrop"]);
                    }
                }), fileCount);
        }
        /// <summary>
        /// Called on each timer tick. The bar shows the share of items that have finished loading;
        /// for example, 4 files with 1 still loading gives (4 - 1) / 4 * 100 = 75.
        /// </summary>
        private void updateProgressbar()
        {
            int count = m_data.Files.Count;
            int loading = 0;
            foreach (VideoPreviewItem item in m_data.Files)
            {
                if (item.IsLoading)
                {
                    ++loading;
                }
            }
            // With no files the value is left as it was, which avoids dividing by zero.
            if (count > 0)
            {
                progressBar.Value = ((double)(count - loading)) / ((double)count) * 100;
            }
            // The opacity thresholds start a fade only when the bar is almost fully hidden or
            // almost fully shown, so a fade is not restarted on every tick.
            if (loading > 0 && progressBar.Opacity < 0.01)
            {
                progressBar.BeginStoryboard(MainWindow.Instance.DefaultFadeInStoryboard);
            }
            if (loading == 0 || count == 0)
            {
                if (progressBar.Opacity > 0.9)
                {
                    progressBar.BeginStoryboard(MainWindow.Instance.DefaultFadeOutStoryboard);
                }
            }
        }
        #endregion

        #region Overrides

        /// <summary>
        /// Going forward needs at least one file, runs an initialization pass over all items, and
        /// then rejects or prunes items whose Error flag is set. Going back is refused only when
        /// Application.Current is null.
        /// </summary>
        public override bool CanLeavePage(bool nextPage)
        {
            if (nextPage && m_data.Files.Count == 0)
            {
                string caption = Ash_Lang2.Interop.Lang._("MovieStudio.Convert.InputFilesPage.NoFileAdded.Caption", "No files added");
                string msg = Ash_Lang2.Interop.Lang._("MovieStudio.Convert.InputFilesPage.NoFileAdded.Message", "Please add at least one supported file.");
                MessageDialog.Show(msg, caption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;

            }

            if(nextPage)
            {
                MainWindow.Instance.RunLongOperationWithEndlessProgress(new Action<ManualResetEvent>(
                    (abortSignal) =>
                    {
                        // An exception from one item is logged and the loop goes on with the next
                        // item; the loop stops once Application.Current is null.
                        for (int i=0; i<m_data.Files.Count; ++i)
                        {
                            try
                            {
                                if (null == Application.Current)
                                {
                                    break;
                                }
                                m_data.Files[i].EnsureItemInitializedNoProgress();
                            }
                            catch (Exception e)
                            {
                                log.Exception(e);
                            }
                        }
                    }), false);
            }
            if (null == Application.Current)
            {
                return false;
            }
            if (nextPage)
            {
                int nCorruptItemCount = 0;
                for (int i = 0; i < m_data.Files.Count; ++i)
                {
                    if (m_data.Files[i].Error)
                    {
                        ++nCorruptItemCount;
                    }
                }
                // Reached only with at least one file, so this branch means every item has its
                // Error flag set, for example 2 errors out of 2 files.
                if (nCorruptItemCount >= m_data.Files.Count)
                {
                    string caption = Ash_Lang2.Interop.Lang._("MovieStudio.Convert.InputFilesPage.NoValidFileAdded.Caption", "No valid files added");
                    string msg = Ash_Lang2.Interop.Lang._("MovieStudio.Convert.InputFilesPage.NoValidFileAdded.Message", "None of the selected files is supported. Please add at least one supported file");
                    MessageDialog.Show(msg, caption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return false;
                }
                else if(nCorruptItemCount > 0)
                {
                    string caption = Ash_Lang2.Interop.Lang._("MovieStudio.Convert.InputFilesPage.InvalidFileAdded.Caption", "Some invalid files");
                    string msg = Ash_Lang2.Interop.Lang._("MovieStudio.Convert.InputFilesPage.InvalidFileAdded.Message", "Some of the selected files are not supported. Continue with the supported files?");
                    var answer=MessageDialog.Show(msg, caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (answer == MessageBoxResult.No)
                    {
                        return false;
                    }
                    // Walks backward so that removing an item does not shift the indexes of items
                    // still to be visited.
                    for (int i = m_data.Files.Count - 1; i >= 0; --i)
                    {
                        if (m_data.Files[i].Error)
                        {
                            m_data.Files.Remove(m_data.Files[i]);
                        }
                    }
                    return true;
                }
            }

            return true;
        }

        public override string HelpTopic
        {
            get
            {
                return m_sHelpId;
            }
        }

        /// <summary>
        /// Any previous timer is stopped before a new one-second timer replaces it, so at most one
        /// timer keeps ticking.
        /// </summary>
        public override void OnEnter(bool nextPage)
        {
            base.OnEnter(nextPage);
            if(null!=m_updateProgressTimer)
            {
                m_updateProgressTimer.Stop();
            }
            m_updateProgressTimer = new DispatcherTimer();
            m_updateProgressTimer.Interval = TimeSpan.FromSeconds(1d);
            m_updateProgressTimer.Tick += new EventHandler(m_updateProgressTimer_Tick);
            m_updateProgressTimer.Start();
        }

        void m_updateProgressTimer_Tick(object sender, EventArgs e)
        {
            updateProgressbar();
        }

        /// <summary>
        /// Looks up the page's attached behaviors and removes the stored instance, then clears the
        /// field; it does nothing when no behavior is stored.
        /// </summary>
        void removeFluidBehavior()
        {
            // remove the fluid behavior
            if (null != m_fluidBehavior)
            {
                BehaviorCollection behaviors = Interaction.GetBehaviors(this);
                if (null != behaviors)
                {
                    behaviors.Remove(m_fluidBehavior);
                }
                m_fluidBehavior = null;
            }
        }

        /// <summary>
        /// Enables the preview resolver's worker, which OnLeave disables again. Any earlier
        /// behavior is removed first, so only one behavior is attached at a time.
        /// </summary>
        public override void OnEntered(bool nextPage)
        {
            MovieStudio.Classes.ItemPreviewResolver.Instance.EnableWorker();

            removeFluidBehavior();
            // Add Smooth sorting behavior
            m_fluidBehavior = new FluidMoveBehavior();
            // Children of the page are animated to their new positions over 300 ms with a quintic
            // ease-out on both axes, which smooths reordering by move up and move down.
            m_fluidBehavior.Duration = TimeSpan.FromMilliseconds(300);
            m_fluidBehavior.AppliesTo = FluidMoveScope.Children;

            QuinticEase ease = new QuinticEase();
            ease.EasingMode = EasingMode.EaseOut;
            m_fluidBehavior.EaseX = ease;
            m_fluidBehavior.EaseY = ease;

            BehaviorCollection behaviors = Interaction.GetBehaviors(this);
            behaviors.Add(m_fluidBehavior);
        }

        /// <summary>
        /// Disables the preview worker, stops the timer and removes the behavior in both directions
        /// before the direction-specific work.
        /// </summary>
        public override void OnLeave(bool nextPage)
        {
            base.OnLeave(nextPage);

            MovieStudio.Classes.ItemPreviewResolver.Instance.DisableWorker();

            if (null != m_updateProgressTimer)
            {
                m_updateProgressTimer.Stop();
            }
            m_updateProgressTimer = null;
            removeFluidBehavior();

            // Going back only stops the timer and the behavior and raises OnEndLeavePage; output
            // settings are derived only when going forward.
            if (!nextPage)
            {
                if (null != OnEndLeavePage)
                {
                    OnEndLeavePage(this, new LeavePageEventArgs(nextPage));
                }
                return;
            }
            List<Peru.Uri> uris = new List<Peru.Uri>();
            foreach (VideoPreviewItem item in m_data.Files)
            {
                uris.Add(item.Uri);
            }
            // Settings are taken from the remaining files; CanLeavePage has already removed items
            // with errors when the user chose to continue.
            MainWindow.Instance.Settings = utils.GetOptimalSettings(m_data.Files.ToArray());
            m_outputPageData.LoadQualityImageSourceImagesFromFiles(uris.ToArray());
            if (null != OnEndLeavePage)
            {
                OnEndLeavePage(this, new LeavePageEventArgs(nextPage));
            }
        }

        #endregion

        #region Private Handlers

        /// <summary>
        /// Called if the user wants to enter a movie file.
        /// It will create an OpenFileDialog.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void addMovieFile_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens in the last folder stored under the video key, falling back to the
            // user's videos folder. The path of the first chosen file is then stored under that
            // key.
            Forms.OpenFileDialog dlg = new Forms.OpenFileDialog();
            dlg.Multiselect = true;
            dlg.CheckFileExists = true;
            dlg.InitialDirectory = MainWindow.Instance.LoadLastFolder(GlobalDefines.REG_LAST_FOLDER_OPENVIDEO, System.Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));

            Interop.Filetypes[] normal = { 
                                             Interop.Filetypes.VIDEO_FILE
                                         };
            Interop.Filetypes[] withpics = { 
                                             Interop.Filetypes.VIDEO_FILE,
                                             Interop.Filetypes.PICTURE_FILE
            };
            Interop.Filetypes[] filetypes = normal;
            if(m_bPicturesAllowed)
            {
                filetypes = withpics;
            }

            dlg.Filter = MovieStudio.Classes.utils.GetFilterStringForFileTypes(filetypes);
            dlg.FilterIndex = 0;
            if(dlg.ShowDialog()==Forms.DialogResult.OK)
            {
                if (dlg.FileNames.Count() > 0)
                {
                    MainWindow.Instance.StoreLastFolder(GlobalDefines.REG_LAST_FOLDER_OPENVIDEO, dlg.FileNames[0]);
                }
                // The chosen names are copied into a StringCollection so that the same
                // HandleAddFiles path serves both the dialog and a file drop.
                StringCollection sc = new StringCollection();
                sc.AddRange(dlg.FileNames);
                MainWindow.Instance.RunLongOperationWithEndlessProgress(new Action<ManualResetEvent>(
                    (abortSignal) =>
                    {
                        HandleAddFiles(sc, abortSignal);
                    }), true);
            }
        }

        /// <summary>
        /// Adds files in order until abortSignal is set; WaitOne(0) only polls it, and files added
        /// before the signal stay in the list. Each kind of problem produces at most one message
        /// after the loop, no matter how many files hit it.
        /// </summary>
        public void HandleAddFiles(StringCollection files, ManualResetEvent abortSignal)
        {
            bool duplicated = false;
            bool invalid = false;
            bool tryTrialDolbyFile = false;

            for (int i = 0; i < files.Count; i++)
            {
                if (null != abortSignal && abortSignal.WaitOne(0))
                {
                    break;
                }
                Peru.Uri uri = Peru.Pathes.NativePathToUri(files[i]);

                // Once one uri fails the trial check the flag stays true and the check is skipped
                // for the rest, so the trial decoder error is shown at most once.
                if (!tryTrialDolbyFile)
                {
                    tryTrialDolbyFile = !utils.checkUriForDolbyInTrial(uri);
                }

                int rtnCode = AddURI(uri);
                if (rtnCode == -2)
                {
                    invalid = true;
                }
                if (rtnCode == -1)
                {
                    duplicated = true;
                }
                 
            }
            if (tryTrialDolbyFile)
            {
                MainWindow.Instance.ShowDolbyTrialErrorDecoder();
            }
            if (invalid)
            {
                Dispatcher.BeginInvoke(new Action(()=>
                {
                    string caption = Ash_Lang2.Interop.Lang._("MovieStudio.Panelmessage.InvalidItems.Caption", "Item not supported");
                    string msg = Ash_Lang2.Interop.Lang._("MovieStudio.Panelmessage.InvalidItems.Message", "One of the selected items is not supported.");
                    MessageDialog.Show(msg, caption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }));
            }
            if (duplicated)
            {
                Dispatcher.BeginInvoke(new Action(()=>
                {
                    string caption = Ash_Lang2.Interop.Lang._("MovieStudio.Panelmessage.DuplicatedItems.Caption", "Item already added");
                    string msg = Ash_Lang2.Interop.Lang._("MovieStudio.Panelmessage.DuplicatedItems.Message", "One of the selected items was already added to your collection.");
                    MessageDialog.Show(msg, caption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }));
            }
        }
        /// <summary>
        /// Returns -2 when the main window does not expect to handle the uri as one of the allowed
        /// types, -1 for a duplicate, and 0 once the item has been added.
        /// </summary>
        public int AddURI(Peru.Uri uri)
        {
            Interop.Filetypes[] normal = { 
                                            Interop.Filetypes.VIDEO_FILE
                                         };
            Interop.Filetypes[] withpics = { 
                                            Interop.Filetypes.VIDEO_FILE,
                                            Interop.Filetypes.PICTURE_FILE,
            };
            Interop.Filetypes[] filetypes = normal;
            if(m_bPicturesAllowed)
            {
                filetypes = withpics;
            }
            if (MainWindow.Instance.GuessCanHandleFile(uri, filetypes))
            {
                // Duplicates are checked only when multiple adding is off. Uris are compared as
                // strings, where "" + value turns a null into an empty string.
                if(!m_bMultipleFileAddingAllowed)
                {
                    for (int i = 0; i < m_data.Files.Count; ++i)
                    {
                        if(0==(""+m_data.Files[i].Uri).CompareTo(""+uri))
                        {
                            return -1;
                        }
                    }
                }
                // An item from the preview cache is reused when one exists; otherwise a new item
                // is built for the uri.
                VideoPreviewItem item = MovieStudio.Classes.VideoPreviewItemCache.Instance.GetCachedItem(uri);
                if (null == item)
                {
                    item = new VideoPreviewItem(uri);
                }
                // Invoke runs the add on the page's dispatcher and waits for it to finish, so the
                // collection and its change handler are updated on the UI thread, as the list
                // binding needs.
                Dispatcher.Invoke(new Action<VideoPreviewItem>(
                    (_item) =>
                    {
                        m_data.Files.Add(_item);
                    }), item);
            }
            else
            {
                return -2;
            }

            // valid url added...
            return 0;
        }

        void MoveUpItem_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int nIndex = m_data.Files.IndexOf((VideoPreviewItem)e.Parameter);
            // IndexOf returns -1 for an item not in the list, and the first item cannot move up,
            // so both cases leave the list unchanged.
            if (nIndex > 0 && nIndex <= m_data.Files.Count - 1)
            {
                m_data.Files.Move(nIndex, nIndex - 1);
            }
        }

        void MoveDownItem_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int nIndex = m_data.Files.IndexOf((VideoPreviewItem)e.Parameter);
            // The last item cannot move down, and an item not found (-1) is ignored.
            if (nIndex >= 0 && nIndex < m_data.Files.Count - 1)
            {
                m_data.Files.Move(nIndex, nIndex + 1);
            }
        }

        void DeleteItem_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            m_data.Files.Remove((VideoPreviewItem)e.Parameter);
        }

        #endregion

        public override string WizardTitle
        {
            get
            {
                return Ash_Lang2.Interop.Lang._("MovieStudio.InputFilesPage.Title", "Select input files");
            }
        }

        public override string WizardDescription
        {
            get
            {
                return Ash_Lang2.Interop.Lang._("MovieStudio.InputFilesPage.Description", "Please select your input files.");
            }
        }

        #region drag drop

        /// <summary>
        /// Passes null event arguments; addMovieFile_Click does not read them.
        /// </summary>
        private void DragDropItemsInHere_MouseDown(object sender, MouseButtonEventArgs e)
        {
            addMovieFile_Click(sender, null);
        }

        void Page_PreviewDragEnter(object sender, DragEventArgs e)
        {
            if (!m_bIsExternalDragging)
            {
                // Only the first drag enter of a drag runs the check; the result then holds until
                // ResetState.
                m_bIsExternalDragging = StartExternalDragging(e);
            }
            e.Effects = m_bIsExternalDragging ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        void Page_PreviewDragLeave(object sender, DragEventArgs e)
        {
            e.Effects = m_bIsExternalDragging ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        void Page_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Effects = m_bIsExternalDragging ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Escape cancels the drag and clears the dragging state.
        /// </summary>
        void Page_PreviewQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            if (e.EscapePressed)
            {
                e.Action = DragAction.Cancel;
                ResetState();
                e.Handled = true;
            }
        }

        void Page_PreviewDrop(object sender, DragEventArgs e)
        {
            // A drop that was refused during enter or over is marked handled and ignored.
            if (e.Effects == DragDropEffects.None)
            {
                e.Handled = true;
                return;
            }

            if (m_bIsExternalDragging)
            {
                StringCollection filesToAdd = null;
                if (e.Data is DataObject && ((DataObject)e.Data).ContainsFileDropList())
                {
                    // The dropped files are added through the long operation just like the
                    // dialog's selection, and the state is reset whether or not the data held a
                    // file list.
                    filesToAdd = ((DataObject)e.Data).GetFileDropList();
                    MainWindow.Instance.RunLongOperationWithEndlessProgress(new Action<ManualResetEvent>(
                        (abortSignal) =>
                        {
                            HandleAddFiles(filesToAdd, abortSignal);
                        }), true);
                }
                ResetState();
            }
            e.Handled = true;
        }

        /// <summary>
        /// Leaving the page with the left button released ends any drag state; while the button is
        /// pressed the state is kept.
        /// </summary>
        private void Page_MouseLeave(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                ResetState();
            }
        }

        /// <summary>
        /// Releases any mouse capture and clears the dragging flag; called on escape, on drop and
        /// on mouse leave.
        /// </summary>
        private void ResetState()
        {
            Mouse.Capture(null);
            m_bIsExternalDragging = false;
        }

        /// <summary>
        /// Only the first file in the drop list is checked against the allowed types. A mixed list
        /// is therefore accepted, and AddURI later filters each file on its own.
        /// </summary>
        private bool StartExternalDragging(DragEventArgs e)
        {
            if (e.Data is DataObject && ((DataObject)e.Data).ContainsFileDropList())
            {
                StringCollection files = ((DataObject)e.Data).GetFileDropList();
                if (files.Count > 0)
                {
                    Peru.Uri file = Peru.Pathes.NativePathToUri(files[0]);
                    Interop.Filetypes[] normal = { 
                                                     Interop.Filetypes.VIDEO_FILE
                                                 };
                    Interop.Filetypes[] withpics = { 
                                                     Interop.Filetypes.VIDEO_FILE,
                                                     Interop.Filetypes.PICTURE_FILE
                    };
                    Interop.Filetypes[] filetypes = normal;
                    if(m_bPicturesAllowed)
                    {
                        filetypes = withpics;
                    }
                    
                    if (MainWindow.Instance.GuessCanHandleFile(file, filetypes))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Carries the direction of the page change to OnEndLeavePage listeners.
        /// </summary>
        public class LeavePageEventArgs : EventArgs
        {
            public LeavePageEventArgs(bool bNextPage)
            {
                NextPage = bNextPage;
            }

            public bool NextPage
            {
                get;
                // The setter is protected, so in this code the value is set only by the
                // constructor.
                protected set;
            }
        }

        #endregion
    }
}
