/*
 * Shows the files of a folder as preview items in an accordion list box and keeps that list in
 * step with a directory parser that reports created, renamed and deleted files. The constructor
 * binds an observable collection as the list's ItemsSource, registers itself as the parser's
 * listener along with selection, unselection and double-click handlers, then starts the parser's
 * initial pass. Items arrive through the Add… methods and the file-created callback, which build
 * previews and insert them in sorted order, mostly through the list's dispatcher. Selection is
 * mirrored both ways between list items and each preview's Selected property, and a double click
 * or the list's transfer event turns an entry into a transfer object raised through OnSendingItem.
 * Emptiness changes are debounced by a 100 ms timer that toggles the list's empty message and
 * raises OnFileListEmptyChanged, and DisposeInstance undoes the wiring.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;

using Common.Logging.Interfaces;
using Common.Logging.Classes;
using MovieStudio.Interop;
using Peru;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Classes.TransferItems;
using MovieStudio.Classes.AccordionListbox;
using Uri = Peru.Uri;
using StringComparer = Peru.StringComparer;

namespace MovieStudio.Classes.AccordionItems
{
    public class FileListBox : IFileListBox, IDisposable, IMainDirParserListener, IDirParserListener
    {
        #region fields & properties
        private static readonly ILog Log = LogfileManager.Instance.GetCurrentClassLogger();
        public delegate void OnFileListEmptyChangedHandler(bool bListIsEmpty);
        public delegate void OnFileSelectedHandler(Uri selectedFile);
        /// <summary>
        /// Static, so every new instance replaces the comparers that all instances sort with; both
        /// are null if creation failed, and sorting then treats all labels as equal.
        /// </summary>
        private static StringComparer m_AlphanumericStringComparer;
        private static StringComparer m_NumericBasedStringComparer;
        protected AccordionListbox.AccordionListbox m_ListBox;
        private Filetypes[] m_AllowedFiletypes;
        private Type m_PreviewItemType;
        private int m_lastListBoxItemsCount;
        /// <summary>
        /// Bound as the list's ItemsSource; its CollectionChanged event feeds the empty-list
        /// notification.
        /// </summary>
        private ObservableCollection<IPreviewItem> m_listBoxItems = new ObservableCollection<IPreviewItem>();
        private IDirParser m_DirectoryParser;
        
        public event ItemTransferHandler OnSendingItem;

        public event OnFileSelectedHandler OnFileSelected;

        public event OnFileListEmptyChangedHandler OnFileListEmptyChanged;

        /// <summary>
        /// Emptiness value the timer reports when it fires; only the last value set before the 100
        /// ms pass is used.
        /// </summary>
        private bool m_bNextFileListEmptyChangedValue;
        private readonly DispatcherTimer m_fireFileListEmptyChangedTimer;
        #endregion

        #region private
        /// <summary>
        /// Settings key under which HandleStoreCurrentFolder saves the current folder URI.
        /// </summary>
        private string m_sLastFolderKey;
        /// <summary>
        /// When set, the first item added to an empty list is selected, and a created file is
        /// selected when nothing else is.
        /// </summary>
        private bool m_bDoAutoSelectFirstFile;
        /// <summary>
        /// Handler instances kept in the order selected, unselected, double-click; DisposeInstance
        /// removes them by these indexes.
        /// </summary>
        private List<System.Windows.RoutedEventHandler> m_aListDelegates = new List<System.Windows.RoutedEventHandler>();
        #endregion

        #region constructors&destructors
        public FileListBox(AccordionListbox.AccordionListbox listBox,
            IDirParser parser, Filetypes[] allowedFiletypes, Type previewItemtype, 
            string sLastFolderKey, bool bDoAutoSelectFirstFile = true)
        {            
            m_bDoAutoSelectFirstFile = bDoAutoSelectFirstFile;            
            m_sLastFolderKey = sLastFolderKey;
            m_DirectoryParser = parser;
            // The parser calls back into this instance through the listener interfaces for
            // created, renamed and deleted files.
            if (m_DirectoryParser != null)
                m_DirectoryParser.SetListener(this);
            //StringComparer will be used to sort listbox data
            try
            {
                // Comparer creation can throw; both comparers are then nulled together and sorted
                // inserts fall back to appending in arrival order.
                m_AlphanumericStringComparer = StringComparer.CreateStringComparer(StringComparer.ESortMethods.eTEXTBASED);
                m_AlphanumericStringComparer.IgnoreDefaultDestructorWarnings = true;
                m_NumericBasedStringComparer = StringComparer.CreateStringComparer(StringComparer.ESortMethods.eNUMERICBASED);
                m_NumericBasedStringComparer.IgnoreDefaultDestructorWarnings = true;
            }
            catch (Exception exc)
            {
                m_AlphanumericStringComparer = null;
                m_NumericBasedStringComparer = null;
                Log.Exception(exc);
            }
            m_PreviewItemType = previewItemtype;
            m_AllowedFiletypes = allowedFiletypes;
            m_ListBox = listBox;
            // Created disabled; triggerFileFileListEmptyChangedTimer starts it.
            m_fireFileListEmptyChangedTimer = new DispatcherTimer()
            {
                Interval = TimeSpan.FromMilliseconds(100),
                IsEnabled = false
            };
            m_fireFileListEmptyChangedTimer.Tick += this.m_fireFileListEmptyChangedTimer_Tick;
            m_listBoxItems.CollectionChanged += this.listBoxItems_CollectionChanged;
            m_ListBox.ItemsSource = m_listBoxItems;
            
            m_aListDelegates.Add(new RoutedEventHandler(ListBoxItemSelected));
            m_aListDelegates.Add(new RoutedEventHandler(ListBoxItemUnSelected));
            m_aListDelegates.Add(new RoutedEventHandler(ListBoxItemDoubleClicked));

            // The true argument delivers these events even after an inner element marked them
            // handled, so selections and double clicks on templated items still arrive here.
            m_ListBox.AddHandler(System.Windows.Controls.ListBoxItem.SelectedEvent, m_aListDelegates[0], true);
            m_ListBox.AddHandler(System.Windows.Controls.ListBoxItem.UnselectedEvent, m_aListDelegates[1], true);
            m_ListBox.AddHandler(System.Windows.Controls.Control.MouseDoubleClickEvent, m_aListDelegates[2], true);
            m_ListBox.OnItemTransfer += new AccordionListbox.AccordionListbox.ItemTransferHandler(m_ListBox_OnItemTransfer);
            
            // Runs once the collection and handlers above are in place, so callbacks from the
            // parser's first pass find them ready.
            ListBoxInitInitial();
        }

        /// <summary>
        /// Falls back to Dispose if the owner never called it; Dispose suppresses this finalizer
        /// otherwise.
        /// </summary>
        ~FileListBox()
        {
            Dispose();
        }
        #endregion

        #region event »handler«
        /// <summary>
        /// Stopping on the first tick makes the timer one-shot, so each start yields exactly one
        /// notification.
        /// </summary>
        private void m_fireFileListEmptyChangedTimer_Tick(object sender, EventArgs e)
        {
            m_fireFileListEmptyChangedTimer.Stop();
            fireFileListEmptyChanged();
        }

        private void fireFileListEmptyChanged()
        {
            // The empty-list message follows the reported value: visible when true, collapsed when
            // false.
            m_ListBox.EmptyListMessageVisibility = m_bNextFileListEmptyChangedValue == true ? Visibility.Visible : Visibility.Collapsed;
            if (OnFileListEmptyChanged != null)
                OnFileListEmptyChanged(m_bNextFileListEmptyChangedValue);
        }

        private void triggerFileFileListEmptyChangedTimer(bool bIsFileListEmpty)
        {
            // Restarting on every call pushes the tick out by a full 100 ms, so a burst of changes
            // reports only the last value.
            m_fireFileListEmptyChangedTimer.Stop();
            m_bNextFileListEmptyChangedValue = bIsFileListEmpty;
            m_fireFileListEmptyChangedTimer.Start();
        }

        private void listBoxItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Adding, moving or replacing never leaves the list empty, so only the count is noted.
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Move ||
                e.Action == NotifyCollectionChangedAction.Replace)
            {
                m_lastListBoxItemsCount = m_listBoxItems.Count;
                return;
            }
            bool bIsEmpty = m_listBoxItems.Count <= 0;
            // A removal reports only when it leaves the list empty; a Reset, such as the one from
            // ClearFileList, reports the current emptiness, which is true after a Clear.
            if ((e.Action == NotifyCollectionChangedAction.Remove && e.OldItems.Count > 0 && bIsEmpty == true)
                || e.Action == NotifyCollectionChangedAction.Reset)
            {
                triggerFileFileListEmptyChangedTimer(bIsEmpty);
            }
        }

        private void ListBoxItemDoubleClicked(object sender, RoutedEventArgs e)
        {
            object eOriginalSource = e.OriginalSource;
            // A double click outside any item yields null, which the transfer handler ignores
            // through its ListBoxItem check.
            m_ListBox_OnItemTransfer(utils.FindParentItem<System.Windows.Controls.ListBoxItem>(eOriginalSource, m_ListBox));
        }

        protected void HandleStoreCurrentFolder()
        {
            // Without a parser there is no current folder to remember.
            if (m_DirectoryParser == null)
                return;
            Peru.Uri folderUri = m_DirectoryParser.GetCurrentFolderUri();
            if (folderUri != null)
            {
                string sURI = folderUri.ToString();
                MainWindow.Instance.StoreString(m_sLastFolderKey, sURI);
            }
        }

        //method will be called when item has been selected and user starts dragging list item or doubleclick on item
        void m_ListBox_OnItemTransfer(object sender)
        {
            // Nothing is built when no one subscribes to OnSendingItem.
            if (OnSendingItem != null)
            {
                System.Windows.Controls.ListBoxItem item = sender as System.Windows.Controls.ListBoxItem;
                if (item is System.Windows.Controls.ListBoxItem)
                {
                    IPreviewItem pItem = (item as System.Windows.Controls.ListBoxItem).Content as IPreviewItem;
                    if (pItem != null)
                    {
                        // The trial message is shown but does not stop the transfer.
                        if (!TransferObjectFactory.checkPreviewItemForDolbyInTrial(pItem))
                        {
                            MainWindow.Instance.ShowDolbyTrialErrorDecoder();
                        }
                        TransferObject newItem = TransferObjectFactory.createFromPreviewItem(this, pItem);
                        if (newItem != null)
                        {
                            OnSendingItem(newItem);
                            HandleStoreCurrentFolder();
                        }
                        else
                        {
                            // A null transfer object is reported as a codec error; nothing is sent
                            // and the folder is not stored.
                            MainWindow.Instance.ShowCodecError();
                        }
                        
                    }
                }               
            }
        }

        protected void ListBoxInitInitial()
        {
            // Starts the parser's initial pass; what it finds comes back through the listener
            // callbacks.
            if (m_DirectoryParser != null)
                m_DirectoryParser.ParserInitInitial();
        }

        private void previewItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Selected is mirrored; other property changes from preview items are ignored.
            if (e.PropertyName.Equals("Selected"))
            {
                IPreviewItem selectedItem = sender as IPreviewItem;
                if (selectedItem == null)
                    return;
                // With multiple selection the item is added to or removed from SelectedItems; in
                // single mode, as DragDropFileListbox sets, SelectedItem is replaced.
                if (m_ListBox.SelectionMode != SelectionMode.Single)
                {
                    if (selectedItem.Selected)
                        m_ListBox.SelectedItems.Add(selectedItem);
                    else
                        m_ListBox.SelectedItems.Remove(selectedItem);
                }
                else
                {
                    m_ListBox.SelectedItem = selectedItem;
                }
            }
        }

        private void ListBoxItemSelected(object sender, RoutedEventArgs e)
        {
            // Selected bubbles up from descendants; only events raised by a ListBoxItem itself are
            // handled.
            if (!(e.OriginalSource is System.Windows.Controls.ListBoxItem))
                return;
            System.Windows.Controls.ListBoxItem item = e.OriginalSource as System.Windows.Controls.ListBoxItem;

            IPreviewItem selectedItem = item.Content as IPreviewItem;
            if (selectedItem != null)
            {
                // Setting Selected raises PropertyChanged, which previewItem_PropertyChanged turns
                // back into list selection of the same item.
                selectedItem.Selected = true;
                if (OnFileSelected != null)
                {
                    // Only URI-based previews are reported through OnFileSelected; other previews
                    // are selected without notice.
                    IUriBasedPreviewItem uriItem = selectedItem as IUriBasedPreviewItem;
                    if (uriItem != null)
                        OnFileSelected(uriItem.Uri);
                }
            }
        }

        private void ListBoxItemUnSelected(object sender, RoutedEventArgs e)
        {
            // Unselection only clears the preview's flag; no event is raised.
            if (e.OriginalSource is System.Windows.Controls.ListBoxItem)
            {
                System.Windows.Controls.ListBoxItem item = e.OriginalSource as System.Windows.Controls.ListBoxItem;
                IPreviewItem selectedItem = item.Content as IPreviewItem;
                if (selectedItem != null)
                    selectedItem.Selected = false;
            }
        }
        #endregion

        #region interfaces »IFileListbox«
        public bool SetCurrentFolderUri(Uri folder)
        {
            if (folder != null)
                Log.Info("switching fileListBox to folder: " + folder.ToString());
            // Without a parser the switch fails and false is returned; a null folder is passed on
            // without logging.
            return m_DirectoryParser != null && m_DirectoryParser.SetCurrentFolderUri(folder);
        }
        #endregion

        #region interfaces »IDirParserListener«
        public void OnFileDeleted(Uri uri)
        {
            // The search and the removal both run on the UI thread, which owns the collection, and
            // break leaves the loop right away, so it is never enumerated again after it changed.
            m_ListBox.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                foreach (IPreviewItem item in m_listBoxItems)
                {
                    IUriBasedPreviewItem videoItem = item as IUriBasedPreviewItem;
                    // Only the first item with an equal Uri is removed.
                    if (videoItem != null && videoItem.Uri.Equals(uri))
                    {
                        m_listBoxItems.Remove(videoItem);
                        break;
                    }
                }
            }));
        }

        private IEffectXmlBasedPreviewItem createEffectXmlBasedPreviewItem(MovieStudio.Interop.EffectXml.EffectXml xml)
        {
            object o = null;
            try
            {
                // Requires a public constructor on m_PreviewItemType taking the EffectXml; any
                // failure is logged and yields null, as does a type not implementing
                // IEffectXmlBasedPreviewItem.
                o = Activator.CreateInstance(m_PreviewItemType, new object[] { xml });
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
                o = null;
            }
            return o as IEffectXmlBasedPreviewItem;
        }

        private IUriBasedPreviewItem createUriBasedPreviewItem(Uri uri)
        {
            object o = null;
            try
            {
                IUriBasedPreviewItem item = null;
                // Video and audio types reuse a cached preview from VideoPreviewItemCache before a
                // new one is constructed from the Uri.
                if (m_PreviewItemType == GlobalDefines.PREVIEWITEMTYPE_VIDEO)
                {
                    item = VideoPreviewItemCache.Instance.GetCachedItem(uri);
                }
                else if (m_PreviewItemType == GlobalDefines.PREVIEWITEMTYPE_AUDIO)
                {
                    item = VideoPreviewItemCache.Instance.GetCachedAudioItem(uri);
                }
                if (item != null)
                {
                    return item;
                }
                o = Activator.CreateInstance(m_PreviewItemType, new object[] {uri});
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
                o = null;
            }
            return o as IUriBasedPreviewItem;
        }

        private OverlayPreviewItem createOverlayPreviewItem(OverlayPreviewItem.OverlayType type)
        {
            object o = null;
            try
            {
                // Same pattern as the other factories: a constructor taking the overlay type, with
                // failures logged and turned into null.
                o = Activator.CreateInstance(m_PreviewItemType, new object[] { type });
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
                o = null;
            }
            return o as OverlayPreviewItem;
        }

        private void handleBeforeAddItem()
        {
            if (m_listBoxItems != null)
            {
                // Only the change from empty to non-empty is reported, and it is raised at once
                // rather than through the timer.
                if (m_listBoxItems.Count == 0)
                {
                    m_bNextFileListEmptyChangedValue = false;
                    fireFileListEmptyChanged();
                }
            }
        }

        private void handleOnFileCreated(Uri newUri)
        {
            // Files whose type the main window does not guess as handled are ignored.
            if (MainWindow.Instance.GuessCanHandleFile(newUri, m_AllowedFiletypes))
            {
                try
                {
                    // A file outside the folder currently shown is ignored.
                    if (m_DirectoryParser != null && m_DirectoryParser.GetCurrentFolderUri().Equals(Pathes.GetParentFolderUri(newUri)))
                    {
                        IUriBasedPreviewItem newItem = createUriBasedPreviewItem(newUri);
                        newItem.PropertyChanged += this.previewItem_PropertyChanged;
                        // Invoke waits for the dispatcher, so the insert and any selection finish
                        // before this callback returns.
                        m_ListBox.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
                        {
                            int nSelIndex = m_listBoxItems.Count;
                            bool bWasAdded = false;
                            //...and insert items in right ordor
                            for(int i = 0; i < m_listBoxItems.Count; i++)
                            {
                                IPreviewItem item_ = m_listBoxItems[i];
                                // Ordered with the culture-sensitive string.Compare, not the
                                // configured comparers; with labels a, c and new b, a sorts before
                                // b and c after it, so b is inserted at index 1.
                                if (string.Compare(item_.Label, newItem.Label) > 0)
                                {
                                    bWasAdded = true;
                                    handleBeforeAddItem();
                                    m_listBoxItems.Insert(i, newItem);
                                    nSelIndex = i;
                                    break;
                                }
                            }
                            // No label sorts after the new one, so it is appended and nSelIndex
                            // keeps the old count, which is its index.
                            if (!bWasAdded)
                            {
                                //alles kleiner, also ganz hinten dran
                                handleBeforeAddItem();
                                m_listBoxItems.Add(newItem);
                            }

                            //select file if current file has been deleted
                            if (m_bDoAutoSelectFirstFile)
                            {
                                // The new item is selected only when nothing else is, so an
                                // existing selection is kept.
                                bool bSomethingSelected = false;
                                foreach (IPreviewItem item_ in m_listBoxItems)
                                    if (item_.Selected == true)
                                    {
                                        bSomethingSelected = true;
                                        break;
                                    }
                                if (!bSomethingSelected)
                                    SelectItem(nSelIndex, true);

                            }
                        }));
                    }
                }
                catch (Exception exc)
                {
                    Log.Exception(exc);
                }
            }
        }

        public void OnFileCreated(Uri newUri)
        {
            handleOnFileCreated(newUri);
        }

        public void OnFileRenamed(Uri oldUri, Uri newUri)
        {
            bool bFound = false;
            foreach (IPreviewItem item in m_listBoxItems)
            {
                IUriBasedPreviewItem uriItem = item as IUriBasedPreviewItem;
                if (uriItem != null && uriItem.Uri.Equals(oldUri))
                {
                    // The Uri is rewritten on the dispatcher thread; Invoke is synchronous, so
                    // bFound is already set when checked below.
                    m_ListBox.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Action(() =>
                        {
                            uriItem.Uri = newUri;
                            bFound = true;
                        }
                    ));
                    break;
                }
            }
            // A rename with no matching entry is handled as a new file, subject to the same type
            // and folder checks.
            if (!bFound)
            {
                handleOnFileCreated(newUri);
            }
        }
        #endregion

        #region permanent public methods
        /// <summary>
        /// Synchronized locks on the instance for the whole call. Re-selecting the current index
        /// first clears it to -1 so the selection events fire again; -1 itself is passed straight
        /// through.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void SelectItem(int nIndex, bool bEnsureItemVisible)
        {
            if (m_ListBox.SelectedIndex == nIndex && nIndex >= 0)
                m_ListBox.SelectedIndex = -1;
            m_ListBox.SelectedIndex = nIndex;
            // Scrolls only when the index matched an item.
            if (m_ListBox.SelectedItem != null)
                m_ListBox.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    m_ListBox.ScrollIntoView(m_ListBox.SelectedItem);
                }));
        }

        public void AddEffectXmlbasedItem(MovieStudio.Interop.EffectXml.EffectXml xml, System.ComponentModel.BackgroundWorker worker)
        {
            try
            {
                IEffectXmlBasedPreviewItem item = createEffectXmlBasedPreviewItem(xml);
                // A worker cancelled while the preview was being built stops the item from being
                // queued.
                if (item == null || worker.CancellationPending)
                    return;

                // Queued at Background priority, behind input and rendering; the checks inside
                // repeat because the instance may be disposed or the worker cancelled by the time
                // it runs.
                m_ListBox.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(() =>
                {
                    if (m_bDisposed || m_listBoxItems == null || m_ListBox == null || worker.CancellationPending)
                        return;

                    item.PropertyChanged += this.previewItem_PropertyChanged;
                    handleBeforeAddItem();
                    m_listBoxItems.Add(item);

                    // Selecting index 0 only when it is now the sole item means just the first
                    // item added to an empty list is auto-selected.
                    if (m_bDoAutoSelectFirstFile)
                        if (m_ListBox.Items.Count == 1)
                            SelectItem(0, true);
                }
                ));
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
            }
        }

        public void AddOverlaybasedItem(OverlayPreviewItem.OverlayType type)
        {
            try
            {
                // Runs entirely on the calling thread with no dispatcher hop, unlike the other add
                // methods.
                OverlayPreviewItem item = createOverlayPreviewItem(type);

                item.PropertyChanged += this.previewItem_PropertyChanged;
                handleBeforeAddItem();
                m_listBoxItems.Add(item);

                if (m_bDoAutoSelectFirstFile)
                    if (m_ListBox.Items.Count == 1)
                        SelectItem(0, true);
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
            }
        }

        public void AddUribasedItem(Uri newUri, System.ComponentModel.BackgroundWorker worker)
        {
            try
            {
                // && binds before ||, so a null worker skips only the cancellation test, never the
                // null-Uri test.
                if (newUri == null || worker != null && worker.CancellationPending)
                    return;

                IUriBasedPreviewItem item = createUriBasedPreviewItem(newUri);
                if (worker != null && worker.CancellationPending || m_ListBox == null)
                    return;

                // The item is passed to the delegate as its argument rather than captured.
                m_ListBox.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action<IUriBasedPreviewItem>((uriItem2) =>
                    {
                        if (m_bDisposed || m_DirectoryParser == null || m_listBoxItems == null || m_ListBox == null || worker != null && worker.CancellationPending)
                            return;
                        if (uriItem2 == null || uriItem2.Uri == null || uriItem2.Uri.IsEmpty)
                            return;

                        // we are in the wpf dispatcher thread context, so we need not to invoke:
                        Uri currentUri = m_DirectoryParser.GetCurrentFolderUri();
                        // Drops items queued for a folder the list has since left.
                        if (uriItem2.Uri.ParentFolderURI.Equals(currentUri))
                        {
                            uriItem2.PropertyChanged += this.previewItem_PropertyChanged;

                            // Sort method from settings, default 2 for numeric-based; 1 is
                            // text-based, and any other value leaves iComp at 0 so items are
                            // appended in arrival order.
                            int sortMethod = MainWindow.Instance.LoadInt(GlobalDefines.REG_FILELIST_SORTMETHOD, 2);
                            handleBeforeAddItem();
                            int nInsertAt = m_listBoxItems.Count;
                            // Inserts before the first label that compares greater; with a, c and
                            // new b, index 1 is the first positive comparison, so b lands between
                            // them.
                            for (int i = 0; i < m_listBoxItems.Count; i++)
                            {
                                int iComp = 0;
                                switch (sortMethod)
                                {
                                    case 1:
                                        iComp = AlphanumericStringComparer(m_listBoxItems[i].Label, uriItem2.Label);
                                        break;
                                    case 2:
                                        iComp = NumericBasedStringComparer(m_listBoxItems[i].Label, uriItem2.Label);
                                        break;
                                }
                                if (iComp > 0)
                                {
                                    nInsertAt = i;
                                    break;
                                }
                            }

                            m_listBoxItems.Insert(nInsertAt, uriItem2);
                            
                            if (m_bDoAutoSelectFirstFile)
                                if (m_ListBox.Items.Count == 1)
                                    SelectItem(0, true);
                        }
                    }), item
                );
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
            }
        }
        #endregion

        #region static methods for sortation
        private static int NumericBasedStringComparer(string s1, string s2)
        {
            // Null labels or a missing comparer count as equal, which makes callers append.
            if (s1 == null || s2 == null || m_NumericBasedStringComparer == null)
                return 0;
            return m_NumericBasedStringComparer.CompareStrings(s1, s2);
        }

        private static int AlphanumericStringComparer(string s1, string s2)
        {
            if (s1 == null || s2 == null || m_AlphanumericStringComparer == null)
                return 0;
            return m_AlphanumericStringComparer.CompareStrings(s1, s2);
        }
        #endregion

        #region permanent private methods
        /// <summary>
        /// Each item is unhooked and its pending threads cancelled before removal; Clear then
        /// raises Reset, which reports an empty list through the timer.
        /// </summary>
        public void ClearFileList()
        {
            foreach (IPreviewItem item in m_listBoxItems)
            {
                INotifyPropertyChanged npc = item as INotifyPropertyChanged;
                if (npc != null)
                    npc.PropertyChanged -= this.previewItem_PropertyChanged;
                item.CancelPendingThreads();
            }
            m_listBoxItems.Clear();
        }

        public bool GuessCanHandleFile(Uri uri)
        {
            return MainWindow.Instance.GuessCanHandleFile(uri, m_AllowedFiletypes);
        }
        #endregion

        #region IDisposable Members

        public virtual void Dispose()
        {
            DisposeInstance();
            // Suppresses the finalizer so cleanup is not repeated from the finalizer thread.
            GC.SuppressFinalize(this);
        }
        private bool m_bDisposed = false;
        /// <summary>
        /// Synchronized and guarded by m_bDisposed, so a second call does nothing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected void DisposeInstance()
        {
            if (!m_bDisposed)
            {
                if (m_fireFileListEmptyChangedTimer != null)
                    m_fireFileListEmptyChangedTimer.Stop();
                if (m_DirectoryParser != null)
                {
                    // The listener is cleared before the parser is disposed, so no further
                    // callbacks reach this instance.
                    m_DirectoryParser.SetListener(null);
                    m_DirectoryParser.Dispose();
                }
                m_DirectoryParser = null;

                if (m_ListBox != null)
                {
                    m_ListBox.RemoveHandler(System.Windows.Controls.ListBoxItem.SelectedEvent, m_aListDelegates[0]);
                    m_ListBox.RemoveHandler(System.Windows.Controls.ListBoxItem.UnselectedEvent, m_aListDelegates[1]);
                    m_ListBox.RemoveHandler(System.Windows.Controls.Control.MouseDoubleClickEvent, m_aListDelegates[2]);
                    m_ListBox.OnItemTransfer -= new AccordionListbox.AccordionListbox.ItemTransferHandler(m_ListBox_OnItemTransfer);
                    m_ListBox.CheckAccess();
                    // ItemsSource is cleared on the list's own thread; the list is passed as an
                    // argument because m_ListBox is set to null right after.
                    m_ListBox.Dispatcher.BeginInvoke(new Action<System.Windows.Controls.ListBox>((System.Windows.Controls.ListBox _list) =>
                    {
                        _list.ItemsSource = null;
                    }), m_ListBox);
                }
                m_ListBox = null;
                if (m_aListDelegates != null)
                    m_aListDelegates.Clear();
                m_aListDelegates = null;
                
                if (m_listBoxItems != null)
                {
                    // Stops empty-state notifications; each item is then unhooked and its pending
                    // threads cancelled, while the items stay in the collection.
                    m_listBoxItems.CollectionChanged -= this.listBoxItems_CollectionChanged;
                    foreach (IPreviewItem item in m_listBoxItems)
                    {
                        INotifyPropertyChanged npc = item as INotifyPropertyChanged;
                        if (npc != null)
                            npc.PropertyChanged -= this.previewItem_PropertyChanged;
                        item.CancelPendingThreads();
                    }
                }
                m_listBoxItems = null;

                m_PreviewItemType = null;
                m_AllowedFiletypes = null;
            }
            m_bDisposed = true;
        }

        #endregion
    }
}
