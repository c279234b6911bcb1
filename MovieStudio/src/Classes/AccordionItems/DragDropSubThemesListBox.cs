/*
 * Two parts of the effect and theme library lists. EffectsDirParser scans a folder for effects on
 * a background worker and hands each filter or transition to a listener. DragDropSubThemesListBox
 * fills a list box with preview items built from a theme and turns double-clicks, drags and the
 * list's transfer event into TransferObjects. A new folder clears the listener's list and cancels
 * any running scan before a fresh worker starts. The list side keeps a small mouse state that a
 * press sets, a move turns into a drag, and button up, Escape or the end of a drag resets.
 */
namespace MovieStudio.Classes.AccordionItems
{
    using Ash_Lang2;
    using Common.Logging;
    using Common.Logging.Classes;
    using Common.Logging.Interfaces;
    using MovieStudio.Classes;
    using MovieStudio.Classes.AccordionListbox;
    using MovieStudio.Classes.TransferItems;
    using MovieStudio.Interop.EffectXml;
    using MovieStudio.Interop.ThemeXml;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using Peru;
    using Uri = Peru.Uri;

    /// <summary>
    /// Scans a folder for effect descriptions on a BackgroundWorker and reports each one to a
    /// listener. m_FilterType decides whether filters, transitions or both are reported.
    /// </summary>
    public class EffectsDirParser : IDirParser, IDisposable
    {
        /// <summary>
        /// Holds the listener only if it also implements IMainDirParserListener. For any other
        /// listener SetListener stores null, and then nothing is reported or cleared.
        /// </summary>
        private IMainDirParserListener m_ParserListener = null;
        private BackgroundWorker m_ListFillWorker = null;
        private Uri m_ActualUri = null;
        /// <summary>
        /// A bit mask of EffectType values. For example et_Filter | et_Transition (3) reports all
        /// filters first and then all transitions.
        /// </summary>
        private EffectType m_FilterType;

        public EffectsDirParser(EffectType type)
        {
            this.m_FilterType = type;
        }

        ~EffectsDirParser()
        {
            this.Dispose();
        }

        /// <summary>
        /// Forgets the current folder, so the next SetCurrentFolderUri call with any folder starts
        /// a scan instead of being skipped as unchanged.
        /// </summary>
        public void ParserInitInitial()
        {
            this.m_ActualUri = null;
        }

        public void SetListener(IDirParserListener listener)
        {
            this.m_ParserListener = listener as IMainDirParserListener;
        }

        public Uri GetCurrentFolderUri()
        {
            return this.m_ActualUri;
        }

        /// <summary>
        /// Reads the folder and listener from the startParams copy made when the worker started, so
        /// a later folder change or Dispose, which nulls the fields, does not change what this run
        /// uses.
        /// </summary>
        private void FillFileListThread(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker) sender;
            startParams @params = (startParams) e.Argument;
            Uri folder = @params.folder;
            IMainDirParserListener parserListener = @params.parserListener;

            // The manager is disposed when the scan ends, whether it finishes, is cancelled or
            // throws. A null manager or a failed ScanPath reports nothing.
            using (EffectManager manager = EffectManager.CreateInstance())
            {
                if (manager != null && manager.ScanPath(folder))
                {
                    // Each kind is tested on its own bit. With a mask of 2 this block is skipped
                    // and only transitions are reported.
                    if ((this.m_FilterType & EffectType.et_Filter) == EffectType.et_Filter)
                    {
                        for (int i = 0; i < manager.GetFilterCount(); i++)
                        {
                            // Cancellation is checked before each item, so a replaced scan stops
                            // at the next item and marks its result cancelled. The transition loop
                            // checks again and also stops at once.
                            if ((worker != null) && worker.CancellationPending)
                            {
                                e.Cancel = true;
                                break;
                            }
                            EffectXml xml = manager.GetFilter(i);
                            if (parserListener != null)
                            {
                                // The listener is called inside DoWork and gets the worker along
                                // with each item.
                                parserListener.AddEffectXmlbasedItem(xml, worker);
                            }
                        }
                    }
                    if ((this.m_FilterType & EffectType.et_Transition) == EffectType.et_Transition)
                    {
                        for (int i = 0; i < manager.GetTransitionCount(); i++)
                        {
                            if ((worker != null) && worker.CancellationPending)
                            {
                                e.Cancel = true;
                                break;
                            }
                            EffectXml xml = manager.GetTransition(i);
                            if (parserListener != null)
                            {
                                parserListener.AddEffectXmlbasedItem(xml, worker);
                            }
                        }
                    }
                }
            }
        }

        private void m_ListFillWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A cancelled worker has already been replaced by SetCurrentFolderUri, so only a run
            // that was not cancelled, and is still the current one, clears the field; otherwise
            // the replacement would be lost.
            if (e.Cancelled)
            {
            }
            else if (sender == this.m_ListFillWorker)
            {
                this.m_ListFillWorker = null;
            }
        }

        /// <summary>
        /// Returns true only when a new scan was started. A null folder clears the list and forgets
        /// the folder, and the current folder again is ignored so the list is not refilled. Any
        /// other folder clears the list, cancels the running worker and starts a new one.
        /// </summary>
        public bool SetCurrentFolderUri(Uri folder)
        {
            if (folder == null)
            {
                if (this.m_ParserListener != null)
                {
                    this.m_ParserListener.ClearFileList();
                }
                this.m_ActualUri = folder;
                return false;
            }
            if ((this.m_ActualUri != null) && this.m_ActualUri.Equals(folder))
            {
                return false;
            }
            if (this.m_ParserListener != null)
            {
                this.m_ParserListener.ClearFileList();
            }
            this.m_ActualUri = folder;
            // The old worker is only asked to cancel and is not waited for. Its completion handler
            // then finds that it is no longer the current worker and leaves the field alone.
            if (this.m_ListFillWorker != null)
            {
                this.m_ListFillWorker.CancelAsync();
            }
            this.m_ListFillWorker = new Common.AshBackgroundWorker();
            this.m_ListFillWorker.DoWork += new DoWorkEventHandler(this.FillFileListThread);
            this.m_ListFillWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.m_ListFillWorker_RunWorkerCompleted);
            // Cancellation support must be on before CancelAsync is ever called on this worker,
            // because BackgroundWorker otherwise throws InvalidOperationException.
            this.m_ListFillWorker.WorkerSupportsCancellation = true;

            // The folder and listener are copied into the argument here, so the worker reads these
            // copies rather than the fields.
            startParams arg = new startParams();
            arg.folder = this.m_ActualUri;
            arg.parserListener = this.m_ParserListener;
            this.m_ListFillWorker.RunWorkerAsync(arg);
            return true;
        }

        /// <summary>
        /// Synchronized locks on this instance, so calls from the finalizer and from code cannot
        /// interleave, and the flag makes the cleanup body run once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void DisposeInstance()
        {
            if (!this.m_bDisposed)
            {
                if (this.m_ListFillWorker != null)
                {
                    // A running scan is only asked to stop. It keeps its own copies of the folder
                    // and listener, so clearing the fields below does not stop an item it is
                    // already reporting.
                    this.m_ListFillWorker.CancelAsync();
                }
                this.m_ListFillWorker = null;
                this.m_ActualUri = null;
                this.m_ParserListener = null;
            }
            this.m_bDisposed = true;
        }

        public virtual void Dispose()
        {
            this.DisposeInstance();
            // The finalizer is suppressed because the cleanup has already run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Values combined into the filter mask; 1 and 2 occupy separate bits, so both can be set
        /// at once.
        /// </summary>
        public enum EffectType
        {
            et_Filter = 1,
            et_Transition = 2
        }

        private bool m_bDisposed;

        /// <summary>
        /// Argument for the worker. Being a struct, it is copied when boxed into RunWorkerAsync's
        /// argument.
        /// </summary>
        private struct startParams
        {
            public Uri folder;
            public IMainDirParserListener parserListener;
        }
    }

    /// <summary>
    /// Drives an AccordionListbox whose items are preview items made from theme items.
    /// Double-clicks and the list's transfer event raise OnSendingItem with a TransferObject, while
    /// a drag carries one through DragDrop.
    /// </summary>
    public class DragDropSubThemesListBox : ISubItemListBox, IDisposable
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        public event ItemTransferHandler OnSendingItem;
        protected AccordionListbox m_ListBox = null;
        /// <summary>
        /// Bound as the list's ItemsSource, so adding or clearing items here updates the list. It
        /// is changed on the dispatcher, which is why Clear can queue the call.
        /// </summary>
        private ObservableCollection<IPreviewItem> listBoxItems;
        private bool m_bIsMouseDown;
        private IPreviewItem m_DraggedObject;
        private bool m_bIsDragging;
        /// <summary>
        /// Taken in list coordinates, matching the positions the move handler compares against it.
        /// </summary>
        private Point m_ptEventStartPosition;
        /// <summary>
        /// The concrete preview item type. It needs a public constructor taking a single ThemeItem,
        /// because instances are made by reflection in createThemeBasedPreviewItem.
        /// </summary>
        private Type m_PreviewItemType;
        /// <summary>
        /// The three routed handlers are kept so that RemoveHandler in DisposeInstance receives the
        /// same delegates. Index 0 handles selected, 1 unselected and 2 double-click.
        /// </summary>
        private List<RoutedEventHandler> m_aListDelegates;

        public DragDropSubThemesListBox(AccordionListbox listBox, Type previewItemtype)
        {
            this.m_aListDelegates = new List<RoutedEventHandler>();
            this.listBoxItems = new ObservableCollection<IPreviewItem>();
            this.m_PreviewItemType = previewItemtype;
            this.m_bIsDragging = false;
            this.m_ListBox = listBox;
            this.m_ListBox.ItemsSource = this.listBoxItems;
            this.m_ListBox.PreviewMouseMove += new MouseEventHandler(this.m_ListBox_PreviewMouseMove);
            this.m_ListBox.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(this.m_ListBox_PreviewMouseLeftButtonDown);
            this.m_ListBox.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(this.m_ListBox_PreviewMouseLeftButtonUp);
            this.m_ListBox.PreviewQueryContinueDrag += new QueryContinueDragEventHandler(this.m_ListBox_PreviewQueryContinueDrag);
            this.m_ListBox.PreviewDragEnter += new DragEventHandler(this.m_ListBox_PreviewDragEnter);
            this.m_ListBox.PreviewDragLeave += new DragEventHandler(this.m_ListBox_PreviewDragLeave);

            this.m_aListDelegates.Add(new RoutedEventHandler(this.ListBoxItemSelected));
            this.m_aListDelegates.Add(new RoutedEventHandler(this.ListBoxItemUnSelected));
            this.m_aListDelegates.Add(new RoutedEventHandler(this.ListBoxItemDoubleClicked));
            // The third argument, true, makes these handlers run even for events already marked
            // handled, so selection and double-clicks from any item still reach this class.
            this.m_ListBox.AddHandler(ListBoxItem.SelectedEvent, this.m_aListDelegates[0], true);
            this.m_ListBox.AddHandler(ListBoxItem.UnselectedEvent, this.m_aListDelegates[1], true);
            this.m_ListBox.AddHandler(ListBoxItem.MouseDoubleClickEvent, this.m_aListDelegates[2], true);

            this.m_ListBox.OnItemTransfer += new MovieStudio.Classes.AccordionListbox.AccordionListbox.ItemTransferHandler(this.m_ListBox_OnItemTransfer);
        }

        ~DragDropSubThemesListBox()
        {
            this.Dispose();
        }

        /// <summary>
        /// Turns a clicked ListBoxItem into a TransferObject and raises OnSendingItem. Nothing
        /// happens when there are no subscribers, when the sender is not a ListBoxItem, or when its
        /// content is not a preview item.
        /// </summary>
        private void m_ListBox_OnItemTransfer(object sender)
        {
            log.Info("Themeslistbox - prepare item trasfer");
            if (this.OnSendingItem != null)
            {
                ListBoxItem clickedItem = sender as ListBoxItem;
                if (clickedItem != null)
                {
                    IPreviewItem clickedObject = clickedItem.Content as IPreviewItem;
                    if (clickedObject != null)
                    {
                        if (!TransferObjectFactory.checkPreviewItemForDolbyInTrial(clickedObject))
                        {
                            MainWindow.Instance.ShowDolbyTrialErrorDecoder();
                        }
                        // A null result from the factory means the item is not sent.
                        TransferObject actObject = TransferObjectFactory.createFromPreviewItem(this, clickedObject);
                        if (actObject != null)
                        {
                            this.OnSendingItem(actObject);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the drag state to idle. It is called on button up, on Escape and after a drag
        /// ends.
        /// </summary>
        private void ResetState()
        {
            this.m_bIsMouseDown = false;
            this.m_DraggedObject = null;
            this.m_bIsDragging = false;
        }

        private void DeinitializeAdorners()
        {
        }

        /// <summary>
        /// Marking the preview event handled stops the ordinary DragLeave from reaching the list
        /// and its items.
        /// </summary>
        private void m_ListBox_PreviewDragLeave(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Marking the preview event handled stops the ordinary DragEnter from reaching the list
        /// and its items, so they do not react to drags passing over them.
        /// </summary>
        private void m_ListBox_PreviewDragEnter(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Escape cancels the drag operation and resets the state, so further mouse moves from the
        /// same press start no new drag.
        /// </summary>
        private void m_ListBox_PreviewQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            if (e.EscapePressed)
            {
                e.Action = DragAction.Cancel;
                this.ResetState();
                this.DeinitializeAdorners();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Releasing the button ends a press that never became a drag.
        /// </summary>
        private void m_ListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.ResetState();
        }

        /// <summary>
        /// Records which preview item is under the pointer and where the press happened. A press
        /// outside any item leaves m_DraggedObject null, so the following moves start no drag.
        /// </summary>
        private void m_ListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((sender is ListBox) && (this.m_ListBox != null))
            {
                this.m_DraggedObject = null;
                Point mousePos = e.GetPosition(sender as ListBox);
                HitTestResult result = VisualTreeHelper.HitTest(this.m_ListBox as Visual, mousePos);
                if (result != null)
                {
                    // The hit element is usually a part inside the item's template rather than the
                    // ListBoxItem itself, hence the search for a ListBoxItem parent.
                    ListBoxItem listBoxItem = utils.FindParentItem<ListBoxItem>(result.VisualHit, m_ListBox);
                    if (listBoxItem != null)
                    {
                        IPreviewItem draggedObject = (IPreviewItem)listBoxItem.Content;
                        if (draggedObject != null)
                        {
                            this.m_bIsMouseDown = true;
                            this.m_DraggedObject = draggedObject;
                            this.m_ptEventStartPosition = mousePos;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A drag starts only after the pointer moves further than the system drag threshold from
        /// the press point on either axis. For example, if the threshold were 4, a move from
        /// (10,10) to (13,15) would start one, because 5 &gt; 4 vertically.
        /// </summary>
        private void m_ListBox_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (((sender is ListBox) && this.m_bIsMouseDown) && (this.m_DraggedObject != null))
            {
                Point mousePosition = e.GetPosition(sender as ListBox);
                // m_bIsDragging keeps a second drag from starting while one is in progress.
                if (!this.m_bIsDragging)
                {
                    double horizontalChange = Math.Abs(mousePosition.X - this.m_ptEventStartPosition.X);
                    double verticalChange = Math.Abs(mousePosition.Y - this.m_ptEventStartPosition.Y);
                    if ((horizontalChange > SystemParameters.MinimumHorizontalDragDistance) || (verticalChange > SystemParameters.MinimumVerticalDragDistance))
                    {
                        this.DragStarted();
                    }
                }
            }
        }

        /// <summary>
        /// DoDragDrop returns only once the drop or cancel has finished, so the ResetState after it
        /// ends the gesture, and errors are logged with the state still reset. If the factory
        /// returns null, no drag starts and the press state stays set until the button is released.
        /// </summary>
        private void DragStarted()
        {
            log.Info("Themeslistbox - prepare dragging");
            TransferObject actObject = TransferObjectFactory.createFromPreviewItem(this, this.m_DraggedObject);
            if (actObject != null)
            {
                this.m_bIsDragging = true;
                // The transfer object is stored under the format name TransferObject.DraggingId,
                // and only a copy effect is offered.
                DataObject Data = new DataObject(TransferObject.DraggingId, actObject);
                try
                {
                    log.Info("Themeslistbox - start dragging");
                    DragDrop.DoDragDrop(this.m_ListBox, Data, DragDropEffects.Copy);
                    log.Info("Themeslistbox - end dragging");
                }
                catch (Exception e)
                {
                    log.Exception(e);
                }

                this.ResetState();
            }
        }

        /// <summary>
        /// Mirrors a preview item's Selected change into the list. In multiple or extended mode the
        /// item is added to or removed from SelectedItems, and in single mode it is made the
        /// SelectedItem.
        /// </summary>
        private void previewItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Selected") && (this.m_ListBox != null))
            {
                IPreviewItem clickedObject = sender as IPreviewItem;

                if (this.m_ListBox.SelectionMode != SelectionMode.Single)
                {
                    if (clickedObject.Selected)
                    {
                        this.m_ListBox.SelectedItems.Add(clickedObject);
                    }
                    else
                    {
                        this.m_ListBox.SelectedItems.Remove(clickedObject);
                    }
                }
                else
                {
                    this.m_ListBox.SelectedItem = clickedObject;
                }
            }
        }

        /// <summary>
        /// Copies list selection into the preview item. Together with previewItem_PropertyChanged,
        /// this keeps both sides in step whichever one changes first.
        /// </summary>
        private void ListBoxItemSelected(object sender, RoutedEventArgs e)
        {
            ListBoxItem item = e.OriginalSource as ListBoxItem;
            if (item != null)
            {
                IPreviewItem clickedObject = item.Content as IPreviewItem;
                if (clickedObject != null)
                {
                    clickedObject.Selected = true;
                }
            }
        }

        private void ListBoxItemUnSelected(object sender, RoutedEventArgs e)
        {
            ListBoxItem item = e.OriginalSource as ListBoxItem;
            if (item != null)
            {
                IPreviewItem clickedObject = item.Content as IPreviewItem;
                if (clickedObject != null)
                {
                    clickedObject.Selected = false;
                }
            }
        }

        /// <summary>
        /// The double-click source may be an element inside the item, so the owning ListBoxItem is
        /// found first. If none is found, m_ListBox_OnItemTransfer gets null and does nothing.
        /// </summary>
        private void ListBoxItemDoubleClicked(object sender, RoutedEventArgs e)
        {
            ListBoxItem item = utils.FindParentItem<ListBoxItem>(e.OriginalSource, m_ListBox);
            m_ListBox_OnItemTransfer(item);
        }

        /// <summary>
        /// With bDoAsync the clear is queued on the application dispatcher. The collection is
        /// passed as an argument, so the queued clear still has it if Dispose nulls the field
        /// first.
        /// </summary>
        public void Clear(bool bDoAsync)
        {
            if (this.listBoxItems != null)
            {
                if (bDoAsync)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action<ObservableCollection<IPreviewItem>>((_itemList) =>
                    {
                        _itemList.Clear();
                    }), listBoxItems);
                }
                else
                {
                    this.listBoxItems.Clear();
                }
            }
        }

        /// <summary>
        /// Adds one preview item per theme item, in index order. xml must not be null.
        /// </summary>
        public void AddItemsFromTheme(ThemeXml xml)
        {
            for (int i = 0; i < xml.ThemeItemCount; i++)
            {
                ThemeItem item = xml.GetThemeItem(i);
                this.AddThemeItem(item);
            }
        }

        /// <summary>
        /// Creates an m_PreviewItemType instance with the theme item as its only constructor
        /// argument. A failed construction is logged and yields null, and so does a type that does
        /// not implement IThemeItemBasedPreviewItem.
        /// </summary>
        private IThemeItemBasedPreviewItem createThemeBasedPreviewItem(ThemeItem themeItem)
        {
            object pvi = null;
            try
            {
                object[] anArgs = { themeItem };
                pvi = Activator.CreateInstance(this.m_PreviewItemType, anArgs);
            }
            catch (Exception e)
            {
                log.Exception(e);
                pvi = null;
            }
            return pvi as IThemeItemBasedPreviewItem;
        }

        private void AddThemeItem(ThemeItem item)
        {
            try
            {
                IThemeItemBasedPreviewItem previewItem = this.createThemeBasedPreviewItem(item);
                // A null preview item throws here, and the catch logs it, so that item is skipped.
                previewItem.PropertyChanged += new PropertyChangedEventHandler(this.previewItem_PropertyChanged);
                this.listBoxItems.Add(previewItem);
                // The first item added is selected and scrolled into view, while later additions
                // leave the selection alone.
                if (this.m_ListBox.Items.Count == 1)
                {
                    this.SelectItem(0, true);
                }
            }
            catch (Exception e)
            {
                log.Exception(e);
            }
        }

        /// <summary>
        /// Setting SelectedIndex to its current value raises no change, so the index is first
        /// cleared to -1 to make the selection events fire again. For example, with index 0 already
        /// selected it goes 0 to -1 to 0.
        /// </summary>
        private void SelectItem(int nIndex, bool bEnsureItemVisible)
        {
            if ((this.m_ListBox.SelectedIndex == nIndex) && (nIndex >= 0))
            {
              this.m_ListBox.SelectedIndex = -1;
            };
            this.m_ListBox.SelectedIndex = nIndex;
            if (this.m_ListBox.SelectedItem != null)
            {
                // The scroll runs on the list's dispatcher, and this call waits for it to finish.
                this.m_ListBox.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    this.m_ListBox.ScrollIntoView(this.m_ListBox.SelectedItem);
                }));
            }
        }

        /// <summary>
        /// Unhooks every handler the constructor attached. The plain events are removed with
        /// delegates equal to the originals (same method and target) and the routed events with the
        /// stored delegates, and then ItemsSource is detached on the list's dispatcher.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void DisposeInstance()
        {
            if (!m_bDisposed)
            {
                if (this.m_ListBox != null)
                {
                    this.m_ListBox.PreviewMouseMove -= new MouseEventHandler(this.m_ListBox_PreviewMouseMove);
                    this.m_ListBox.PreviewMouseLeftButtonDown -= new MouseButtonEventHandler(this.m_ListBox_PreviewMouseLeftButtonDown);
                    this.m_ListBox.PreviewMouseLeftButtonUp -= new MouseButtonEventHandler(this.m_ListBox_PreviewMouseLeftButtonUp);
                    this.m_ListBox.PreviewQueryContinueDrag -= new QueryContinueDragEventHandler(this.m_ListBox_PreviewQueryContinueDrag);
                    this.m_ListBox.PreviewDragEnter -= new DragEventHandler(this.m_ListBox_PreviewDragEnter);
                    this.m_ListBox.PreviewDragLeave -= new DragEventHandler(this.m_ListBox_PreviewDragLeave);
                    this.m_ListBox.RemoveHandler(ListBoxItem.SelectedEvent, this.m_aListDelegates[0]);
                    this.m_ListBox.RemoveHandler(ListBoxItem.UnselectedEvent, this.m_aListDelegates[1]);
                    this.m_ListBox.RemoveHandler(ListBoxItem.MouseDoubleClickEvent, this.m_aListDelegates[2]);
                    this.m_ListBox.OnItemTransfer -= new MovieStudio.Classes.AccordionListbox.AccordionListbox.ItemTransferHandler(this.m_ListBox_OnItemTransfer);
                    // The list is passed as an argument because m_ListBox is set to null right
                    // after and the queued action runs later.
                    this.m_ListBox.Dispatcher.BeginInvoke(new Action<ListBox>((_list) =>
                    {
                        _list.ItemsSource = null;
                    }), this.m_ListBox);
                }
                this.m_ListBox = null;
                if (this.m_aListDelegates != null)
                {
                    this.m_aListDelegates.Clear();
                }
                this.m_aListDelegates = null;
                this.listBoxItems = null;
            }

            m_bDisposed = true;
        }

        public virtual void Dispose()
        {
            this.DisposeInstance();
            GC.SuppressFinalize(this);
        }

        private bool m_bDisposed;
    }
}
