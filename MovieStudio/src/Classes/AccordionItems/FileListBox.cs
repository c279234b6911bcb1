/*
 * Connects an AccordionListbox to a directory parser and keeps the list's contents in step with
 * it. The parser reports files through the listener callbacks and the Add*Item methods, which
 * build preview items and insert them into an observable collection bound as the list box's
 * ItemsSource. Most parser-driven changes are marshalled to the list box dispatcher, ordered by
 * label, and may auto-select the first entry. Selection changes are mirrored into each item's
 * Selected flag and reported through OnFileSelected, while double-clicks and transfer requests
 * become TransferObjects for OnSendingItem. Emptiness is reported at once when an item is added to
 * an empty list and through a 100 ms debounce timer on removals and resets; Dispose detaches the
 * parser and every handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Classes.AccordionListbox;
using MovieStudio.Classes.TransferItems;
using MovieStudio.Interop;
using Peru;

namespace MovieStudio.Classes.AccordionItems
{
    /// <summary>
    /// Raised with the TransferObject built from a preview item when the user sends that item
    /// onward.
    /// </summary>
    public delegate void ItemTransferHandler(TransferObject ddo);

    /// <summary>
    /// Contract for callers that only point the list at folders and listen for selection and
    /// transfer.
    /// </summary>
    public interface IFileListBox : IDisposable{
        bool SetCurrentFolderUri(Peru.Uri uri);
        void addUriPair(Peru.Uri primaryUri, Peru.Uri secondaryUri, ThemesEffectsOverlayParser.ParserType type);
        IDirParser DirParser { get; }
        event ItemTransferHandler OnSendingItem;
        event FileListBox.OnFileSelectedHandler OnFileSelected;
    }



    public class FileListBox : IFileListBox, IMainDirParserListener
    {
        private static readonly ILog LOG = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Static comparers shared by all instances and recreated by each constructor; if creation
        /// fails both become null, the compare helpers return 0, and sorted inserts then append in
        /// arrival order.
        /// </summary>
        private static Peru.StringComparer _sAlphanumericStringComparer;

        private static Peru.StringComparer _sNumericBasedStringComparer;

        protected AccordionListbox.AccordionListbox m_ListBox;

        [NonSerialized]
        private Filetypes[] m_AllowedFiletypes;

        [NonSerialized]
        private Type m_PrimaryPreviewItemType;

        /// <summary>
        /// Count recorded after each add, move or replace on the bound collection.
        /// </summary>
        private int m_LastListBoxItemsCount;

        /// <summary>
        /// Collection bound as the list box's ItemsSource; WPF requires changes to a bound
        /// collection to happen on the thread that owns the view, which is why the parser callbacks
        /// marshal to m_ListBox.Dispatcher.
        /// </summary>
        [NonSerialized]
        private ObservableCollection<IPreviewItem> m_ListBoxItems;

        [NonSerialized]
        private IDirParser m_DirParser;

        /// <summary>
        /// Value the debounce timer reports on its next tick; handleBeforeAddItem writes the same
        /// field, so an add before the tick turns a pending "empty" report into "not empty".
        /// </summary>
        private bool m_bNextFileListEmptyChangedValue;
        /// <summary>
        /// One-shot 100 ms timer: each trigger restarts it and the tick stops it, so a burst of
        /// removals or resets yields a single report.
        /// </summary>
        private readonly DispatcherTimer m_FireFileListEmptyChangedTimer;

        /// <summary>
        /// Settings key under which HandleStoreCurrentFolder saves the folder of the last
        /// transferred item.
        /// </summary>
        [NonSerialized]
        private string m_sLastFolderKey;

        /// <summary>
        /// When true, the first item added to an empty list, or a created file while nothing is
        /// selected, gets selected and scrolled into view.
        /// </summary>
        private bool m_bDoAutoSelectFirstFile;

        /// <summary>
        /// Keeps the exact delegate instances given to AddHandler so DisposeInstance can pass the
        /// same ones to RemoveHandler; index 0 is selected, 1 unselected, 2 double-click.
        /// </summary>
        private List<RoutedEventHandler> m_aListDelegates;

        /// <summary>
        /// Set by DisposeInstance; actions already queued on the dispatcher check it and add
        /// nothing once disposal has happened.
        /// </summary>
        private bool m_bDisposed;

        public event ItemTransferHandler OnSendingItem;

        public event OnFileSelectedHandler OnFileSelected;

        public event OnFileListEmptyChangedHandler OnFileListEmptyChanged;

        public event OnFileListFilledHandler OnFileListFilled;

        public delegate void OnFileSelectedHandler(Peru.Uri selectedFile);

        public delegate void OnFileListEmptyChangedHandler(bool bListIsEmpty);

        public delegate void OnFileListFilledHandler();

        public IDirParser DirParser
        {
            get { return m_DirParser; }
        }

        public FileListBox(AccordionListbox.AccordionListbox listBox, IDirParser parser,
            Filetypes[] allowedFiletypes, Type previewItemtype, string sLastFolderKey, bool bDoAutoSelectFirstFile = true)
        {
            m_aListDelegates = new List<RoutedEventHandler>();
            m_ListBoxItems = new ObservableCollection<IPreviewItem>();
            m_bDoAutoSelectFirstFile = bDoAutoSelectFirstFile;
            m_sLastFolderKey = sLastFolderKey;

            // The parser gets this instance as listener before anything else, but
            // ListBoxInitInitial runs last, after the collection is bound and observed, so items
            // reported from the initial run reach the list box.
            m_DirParser = parser;
            if (m_DirParser != null)
            {
                m_DirParser.SetListener(this);
            }
            try
            {
                // Any exception while creating either comparer is logged and leaves both null
                // rather than failing the constructor.
                _sAlphanumericStringComparer = Peru.StringComparer.CreateStringComparer(Peru.StringComparer.Mode.ALPHANUMERIC);
                _sAlphanumericStringComparer.IgnoreDefaultDestructorWarnings = true;
                _sNumericBasedStringComparer =
                    Peru.StringComparer.CreateStringComparer(Peru.StringComparer.Mode.ALPHANUMERIC_NUMBER_BASED);
                _sNumericBasedStringComparer.IgnoreDefaultDestructorWarnings = true;
            }
            catch (Exception e)
            {
                _sAlphanumericStringComparer = null;
                _sNumericBasedStringComparer = null;
                LOG.Exception(e);
            }
            m_PrimaryPreviewItemType = previewItemtype;
            m_AllowedFiletypes = allowedFiletypes;

            m_ListBox = listBox;

            // Created disabled; only triggerFileFileListEmptyChangedTimer starts it.
            m_FireFileListEmptyChangedTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100),
                IsEnabled = false
            };
            m_FireFileListEmptyChangedTimer.Tick += m_FireFileListEmptyChangedTimer_Tick;

            m_ListBoxItems.CollectionChanged += listBoxItems_CollectionChanged;

            m_ListBox.ItemsSource = m_ListBoxItems;
            m_aListDelegates.Add(ListBoxItemSelected);
            m_aListDelegates.Add(ListBoxItemUnSelected);
            m_aListDelegates.Add(ListBoxItemDoubleClicked);
            // Passing true as handledEventsToo makes these handlers run even when the list box or
            // its items have already marked the routed event handled.
            m_ListBox.AddHandler(ListBoxItem.SelectedEvent, m_aListDelegates[0], true);
            m_ListBox.AddHandler(ListBoxItem.UnselectedEvent, m_aListDelegates[1], true);
            m_ListBox.AddHandler(Control.MouseDoubleClickEvent, m_aListDelegates[2], true);
            m_ListBox.OnItemTransfer += m_ListBox_OnItemTransfer;
            // Asks the parser for its initial run; with no parser nothing is loaded here.
            ListBoxInitInitial();
        }

        /// <summary>
        /// Finalizer falls back to Dispose; the disposed flag in DisposeInstance stops the cleanup
        /// from running twice.
        /// </summary>
        ~FileListBox()
        {
            Dispose();
        }

        private void m_FireFileListEmptyChangedTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each start produce exactly one tick.
            m_FireFileListEmptyChangedTimer.Stop();
            fireFileListEmptyChanged();
        }

        private void fireFileListEmptyChanged()
        {
            // Shows the list's empty message when the stored value is true, hides it otherwise,
            // then passes the same value to listeners.
            m_ListBox.EmptyListMessageVisibility = m_bNextFileListEmptyChangedValue
                ? Visibility.Visible
                : Visibility.Collapsed;
            OnFileListEmptyChanged?.Invoke(m_bNextFileListEmptyChangedValue);
        }

        /// <summary>
        /// Restarting the timer means only the last value within 100 ms is reported; for example,
        /// three removals 30 ms apart that end empty give one report 100 ms after the third.
        /// </summary>
        private void triggerFileFileListEmptyChangedTimer(bool bIsFileListEmpty)
        {
            m_FireFileListEmptyChangedTimer.Stop();
            m_bNextFileListEmptyChangedValue = bIsFileListEmpty;
            m_FireFileListEmptyChangedTimer.Start();
        }

        /// <summary>
        /// Add, Move and Replace only refresh the stored count. A Remove triggers the debounced
        /// report only when it left the list empty, while a Reset such as ClearFileList always
        /// triggers it with the current emptiness.
        /// </summary>
        private void listBoxItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if ((e.Action == NotifyCollectionChangedAction.Add) ||
                (e.Action == NotifyCollectionChangedAction.Move) ||
                (e.Action == NotifyCollectionChangedAction.Replace))
            {
                m_LastListBoxItemsCount = m_ListBoxItems.Count;
                return;
            }
            if ((e.Action == NotifyCollectionChangedAction.Remove) ||
                (e.Action == NotifyCollectionChangedAction.Reset))
            {
                var bIsFileListEmpty = (m_ListBoxItems.Count <= 0);
                if (((e.Action == NotifyCollectionChangedAction.Remove) && (e.OldItems.Count > 0)
                     && bIsFileListEmpty) ||
                    (e.Action == NotifyCollectionChangedAction.Reset))
                {
                    triggerFileFileListEmptyChangedTimer(bIsFileListEmpty);
                }
            }
        }

        private void ListBoxItemDoubleClicked(object sender, RoutedEventArgs e)
        {
            // A double-click is handled like a transfer request for the ListBoxItem that contains
            // the clicked element, as found by utils.FindParentItem.
            m_ListBox_OnItemTransfer(utils.FindParentItem<ListBoxItem>(e.OriginalSource, m_ListBox));
        }

        /// <summary>
        /// Saves the single-folder parser's current folder as a string under m_sLastFolderKey; a
        /// missing parser, a parser of another kind, or a null folder stores nothing.
        /// </summary>
        protected void HandleStoreCurrentFolder()
        {
            if (m_DirParser == null)
            {
                return;
            }
            ISingleFolderDirParser dirParser = m_DirParser as ISingleFolderDirParser;
            if (dirParser != null)
            {
                Peru.Uri folderUri = dirParser.GetCurrentFolderUri();
                if (folderUri != null)
                {
                    string sFolderUri = folderUri.ToString();
                    MainWindow.Instance.StoreString(m_sLastFolderKey, sFolderUri);
                }
            }
        }

        /// <summary>
        /// Builds a TransferObject from the sent ListBoxItem's preview item. With no subscribers,
        /// or a sender that is not a ListBoxItem holding an IPreviewItem, nothing happens.
        /// </summary>
        private void m_ListBox_OnItemTransfer(object sender)
        {
            if (OnSendingItem != null)
            {
                ListBoxItem item = sender as ListBoxItem;
                if (item != null)
                {
                    IPreviewItem label = item.Content as IPreviewItem;
                    if (label != null)
                    {
                        // A failed trial check only shows an error message; the transfer still
                        // goes ahead below.
                        if (!TransferObjectFactory.checkPreviewItemForDolbyInTrial(label))
                        {
                            MainWindow.Instance.ShowDolbyTrialErrorDecoder();
                        }
                        // A null TransferObject shows a codec error and skips storing the folder;
                        // a successful one is sent and its folder remembered.
                        TransferObject transferObject = TransferObjectFactory.createFromPreviewItem(this, label);
                        if (transferObject != null)
                        {
                            OnSendingItem.Invoke(transferObject);
                            HandleStoreCurrentFolder();
                            return;
                        }
                        MainWindow.Instance.ShowCodecError(null);
                    }
                }
            }
        }

        public void SelectItemByLabel(string sLabel)
        {
            for (int i = 0; i < m_ListBoxItems.Count; i++)
            {
                string.Compare(m_ListBoxItems[i].Label, sLabel);
            }
        }

        protected void ListBoxInitInitial()
        {
            if (m_DirParser != null)
            {
                m_DirParser.ParserInitInitial();
            }
        }

        /// <summary>
        /// Mirrors an item's Selected flag into the list box when it changes. In Multiple or
        /// Extended mode the item is added to or removed from SelectedItems; in Single mode it is
        /// assigned as SelectedItem on every change of the flag.
        /// </summary>
        private void previewItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Selected"))
            {
                IPreviewItem previewItem = sender as IPreviewItem;
                if (previewItem == null)
                {
                    return;
                }
                if (m_ListBox.SelectionMode != SelectionMode.Single)
                {
                    if (previewItem.Selected)
                    {
                        m_ListBox.SelectedItems.Add(previewItem);
                        return;
                    }
                    m_ListBox.SelectedItems.Remove(previewItem);
                    return;
                }
                m_ListBox.SelectedItem = previewItem;
            }
        }

        private void ListBoxItemSelected(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the ListBoxItem because the handler sits on the list box and
            // receives the item's bubbled event.
            ListBoxItem item = e.OriginalSource as ListBoxItem;
            if (item == null)
            {
                return;
            }
            IPreviewItem previewItem = item.Content as IPreviewItem;
            if (previewItem != null)
            {
                // Setting the flag raises PropertyChanged, which previewItem_PropertyChanged
                // routes back into list box selection.
                previewItem.Selected = true;
                // OnFileSelected is raised only for URI-based items; other preview items are
                // selected silently.
                if (OnFileSelected != null)
                {
                    IUriBasedPreviewItem uriItem = previewItem as IUriBasedPreviewItem;
                    if (uriItem != null)
                    {
                        OnFileSelected.Invoke(uriItem.Uri);
                    }
                }
            }
        }

        private void ListBoxItemUnSelected(object sender, RoutedEventArgs e)
        {
            // Clears the item's flag so it matches the list box state; no event is raised for
            // deselection.
            ListBoxItem item = e.OriginalSource as ListBoxItem;
            if (item != null)
            {
                IPreviewItem previewItem = item.Content as IPreviewItem;
                if (previewItem != null)
                {
                    previewItem.Selected = false;
                }
            }
        }

        /// <summary>
        /// Only a single-folder parser can switch folders; any other parser or none returns false.
        /// A null folder is still passed to the parser, only the log line is skipped.
        /// </summary>
        public bool SetCurrentFolderUri(Peru.Uri folder)
        {
            if (folder != null)
            {
                LOG.Info("switching fileListBox to folder: " + folder);
            }
            ISingleFolderDirParser dirParser = m_DirParser as ISingleFolderDirParser;
            return (dirParser != null) && dirParser.SetCurrentFolderUri(folder);
        }

        public void addUriPair(Peru.Uri primaryUri, Peru.Uri secondaryUri, ThemesEffectsOverlayParser.ParserType type)
        {
            if (primaryUri != null)
            {
                LOG.Info("switching fileListBox to primary folder: " + primaryUri);
            }
            if (secondaryUri != null)
            {
                LOG.Info("switching fileListBox to secondary folder: " + secondaryUri);
            }
            // Only a multiple-folder parser accepts the pair, and parsing is started straight
            // away; other parsers ignore the call apart from the logging.
            var dirParser = m_DirParser as IMultipleFolderDirParser;
            if (dirParser != null)
            {
                dirParser.addUriPair(primaryUri, secondaryUri,type);
                dirParser.Start();
            }
        }

        public void OnFileDeleted(Peru.Uri uri) {
            // The bound collection is searched and changed on the list box's dispatcher. Only the
            // first item with a matching Uri is removed.
            m_ListBox.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
                foreach (IPreviewItem item in m_ListBoxItems) {
                    IUriBasedPreviewItem videoItem = item as IUriBasedPreviewItem;
                    if ((videoItem == null) || !videoItem.Uri.Equals(uri)) {
                        continue;
                    }
                    // The loop ends right after the removal because changing the collection
                    // invalidates the foreach enumerator.
                    m_ListBoxItems.Remove(videoItem);
                    break;
                }
            }));
        }

        /// <summary>
        /// Video and audio item types are first looked up in VideoPreviewItemCache, and only on a
        /// miss is a new instance created through the type's constructor taking a Uri. An exception
        /// is logged and yields null, as does a type not implementing IUriBasedPreviewItem.
        /// </summary>
        private IUriBasedPreviewItem createUriBasedPreviewItem(Peru.Uri uri)
        {
            object createdObject;
            try
            {
                IUriBasedPreviewItem cachedItem = null;
                if (m_PrimaryPreviewItemType == GlobalDefines.PREVIEWITEMTYPE_VIDEO)
                {
                    cachedItem = VideoPreviewItemCache.Instance.GetCachedItem(uri, -1d, -1d);
                }
                else if (m_PrimaryPreviewItemType == GlobalDefines.PREVIEWITEMTYPE_AUDIO)
                {
                    cachedItem = VideoPreviewItemCache.Instance.GetCachedAudioItem(uri);
                }
                if (cachedItem != null)
                {
                    return cachedItem;
                }
                createdObject = Activator.CreateInstance(m_PrimaryPreviewItemType, new object[] { uri });
            }
            catch (Exception exception)
            {
                LOG.Exception(exception);
                createdObject = null;
            }
            return createdObject as IUriBasedPreviewItem;
        }

        /// <summary>
        /// Creates the configured item type from an EffectXml by reflection; a failing constructor
        /// is logged and yields null, as does a type not implementing IEffectXmlBasedPreviewItem.
        /// </summary>
        private IEffectXmlBasedPreviewItem createEffectXmlBasedPreviewItem(MovieStudio.Interop.EffectXml.EffectXml xml)
        {
            object o = null;
            try
            {
                o = Activator.CreateInstance(m_PrimaryPreviewItemType, new object[] { xml });
            }
            catch (Exception exc)
            {
                LOG.Exception(exc);
                o = null;
            }
            return o as IEffectXmlBasedPreviewItem;
        }

        /// <summary>
        /// Creates the configured item type from an overlay type by reflection; a failure is logged
        /// and yields null.
        /// </summary>
        private OverlayPreviewItem createOverlayPreviewItem(OverlayPreviewItem.OverlayType type)
        {
            object o = null;
            try
            {
                o = Activator.CreateInstance(m_PrimaryPreviewItemType, new object[] { type });
            }
            catch (Exception exc)
            {
                LOG.Exception(exc);
                o = null;
            }
            return o as OverlayPreviewItem;
        }

        /// <summary>
        /// The item is built on the calling thread and added later on the dispatcher at Background
        /// priority. Cancellation is checked both before queuing and inside the queued action, so a
        /// cancelled load adds nothing even when already queued. Items are appended without
        /// sorting.
        /// </summary>
        public void AddEffectXmlbasedItem(MovieStudio.Interop.EffectXml.EffectXml xml, System.ComponentModel.BackgroundWorker worker)
        {
            try
            {
                IEffectXmlBasedPreviewItem item = createEffectXmlBasedPreviewItem(xml);
                if (item == null || worker.CancellationPending)
                    return;

                m_ListBox.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(() =>
                {
                    if (m_bDisposed || m_ListBoxItems == null || m_ListBox == null || worker.CancellationPending)
                        return;

                    item.PropertyChanged += this.previewItem_PropertyChanged;
                    handleBeforeAddItem();
                    m_ListBoxItems.Add(item);

                    // Auto-selection happens only when this add made the first item in the list.
                    if (m_bDoAutoSelectFirstFile)
                        if (m_ListBox.Items.Count == 1)
                            SelectItem(0, true);
                }
                ));
            }
            catch (Exception exc)
            {
                LOG.Exception(exc);
            }
        }

        /// <summary>
        /// Changes the bound collection directly on the calling thread, so it has to be called on
        /// the list box's thread; the item is appended without sorting.
        /// </summary>
        public void AddOverlaybasedItem(OverlayPreviewItem.OverlayType type)
        {
            try
            {
                OverlayPreviewItem item = createOverlayPreviewItem(type);

                item.PropertyChanged += this.previewItem_PropertyChanged;
                handleBeforeAddItem();
                m_ListBoxItems.Add(item);

                if (m_bDoAutoSelectFirstFile)
                    if (m_ListBox.Items.Count == 1)
                        SelectItem(0, true);
            }
            catch (Exception exc)
            {
                LOG.Exception(exc);
            }
        }

        /// <summary>
        /// Parser callback at the end of a run, forwarded to OnFileListFilled subscribers.
        /// </summary>
        public void OnParserCompleted()
        {
            if (OnFileListFilled != null)
            {
                OnFileListFilled();
            }
        }

        /// <summary>
        /// When the list is about to gain its first item, "not empty" is reported at once instead
        /// of through the timer, and the shared value also changes any pending timer report to
        /// false.
        /// </summary>
        private void handleBeforeAddItem()
        {
            if ((m_ListBoxItems != null) && (m_ListBoxItems.Count == 0))
            {
                m_bNextFileListEmptyChangedValue = false;
                fireFileListEmptyChanged();
            }
        }

        /// <summary>
        /// Skips files the main window guesses it cannot handle and files whose parent folder is
        /// not the single-folder parser's current folder. The item is created on the calling thread
        /// and inserted on the dispatcher before the first label that string.Compare orders after
        /// it; for example, with labels "a" and "c", a new "b" goes to index 1.
        /// </summary>
        private void handleOnFileCreated(Peru.Uri newUri)
        {
            IUriBasedPreviewItem newItem;
            if (MainWindow.Instance.GuessCanHandleFile(newUri, m_AllowedFiletypes))
            {
                try
                {
                    ISingleFolderDirParser dirParser = m_DirParser as ISingleFolderDirParser;
                    if ((dirParser == null) ||
                        !dirParser.GetCurrentFolderUri().Equals(Pathes.GetParentFolderUri(newUri)))
                    {
                        return;
                    }
                    newItem = createUriBasedPreviewItem(newUri);
                    newItem.PropertyChanged += previewItem_PropertyChanged;
                    m_ListBox.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
                        int nInsertIndex = m_ListBoxItems.Count;
                        var bAdded = false;
                        for (var i = 0; i < m_ListBoxItems.Count; i++)
                        {
                            if (string.Compare(m_ListBoxItems[i].Label, newItem.Label) > 0)
                            {
                                bAdded = true;
                                handleBeforeAddItem();
                                m_ListBoxItems.Insert(i, newItem);
                                nInsertIndex = i;
                                break;
                            }
                        }
                        if (!bAdded)
                        {
                            handleBeforeAddItem();
                            m_ListBoxItems.Add(newItem);
                        }
                        // With auto-selection on, the new item is selected only if no item is
                        // flagged Selected; nInsertIndex is its position whether it was inserted
                        // or appended.
                        if (!m_bDoAutoSelectFirstFile)
                        {
                            return;
                        }
                        var bAlreadySelected = false;
                        foreach (IPreviewItem listItem in m_ListBoxItems)
                        {
                            if (listItem.Selected)
                            {
                                bAlreadySelected = true;
                                break;
                            }
                        }
                        if (!bAlreadySelected)
                        {
                            SelectItem(nInsertIndex, true);
                        }
                    }));
                }
                catch (Exception exception)
                {
                    LOG.Exception(exception);
                }
            }
        }

        public void OnFileCreated(Peru.Uri newUri)
        {
           handleOnFileCreated(newUri);
        }

        /// <summary>
        /// Finds the item carrying the old Uri and updates it on the dispatcher; Invoke is
        /// synchronous, so bFound is set before the check below. If nothing matches, the new Uri is
        /// treated as a created file, which applies the file-type and folder checks.
        /// </summary>
        public void OnFileRenamed(Peru.Uri oldUri, Peru.Uri newUri)
        {
            var bFound = false;
            foreach (IPreviewItem item in m_ListBoxItems)
            {
                IUriBasedPreviewItem uriItem = item as IUriBasedPreviewItem;
                if ((uriItem == null) || !uriItem.Uri.Equals(oldUri))
                {
                    continue;
                }
                m_ListBox.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => 
                {
                    uriItem.Uri = newUri;
                    bFound = true;
                }));
                break;
            }
            if (!bFound)
            {
                handleOnFileCreated(newUri);
            }
        }

        /// <summary>
        /// Synchronized locks this instance, as DisposeInstance does. When the index is already
        /// selected, resetting to -1 first forces a fresh change, so ListBoxItemSelected and
        /// OnFileSelected run again; for example, SelectItem(0, true) with index 0 selected goes 0,
        /// -1, 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SelectItem(int nIndex, bool bEnsureItemVisible)
        {
            if ((m_ListBox.SelectedIndex == nIndex) && (nIndex >= 0))
            {
                m_ListBox.SelectedIndex = -1;
            }
            m_ListBox.SelectedIndex = nIndex;
            if (m_ListBox.SelectedItem != null)
            {
                // Scrolls the selected item into view whenever the selection is not null.
                m_ListBox.Dispatcher.Invoke(DispatcherPriority.Normal,
                    new Action(() => m_ListBox.ScrollIntoView(m_ListBox.SelectedItem)));
            }
        }

        /// <summary>
        /// Main insertion path for parser results. The item is created, possibly from the cache, on
        /// the calling thread, then inserted on the dispatcher at Background priority, with the
        /// item passed as the action's argument.
        /// </summary>
        public void AddUribasedItem(Peru.Uri newUri, BackgroundWorker w)
        {
            try
            {
                if ((newUri == null) || (w != null && w.CancellationPending))
                {
                    return;
                }
                var newItem = createUriBasedPreviewItem(newUri);
                if ((w != null && w.CancellationPending) ||  (m_ListBox == null))
                {
                    return;
                }
                m_ListBox.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action<IUriBasedPreviewItem>(delegate(IUriBasedPreviewItem uriItem2)
                {
                    ISingleFolderDirParser dirParser = m_DirParser as ISingleFolderDirParser;
                    // The queued action drops the item if the instance was disposed, no
                    // single-folder parser is set, the load was cancelled, or the item has no
                    // usable Uri.
                    if (m_bDisposed ||
                        (dirParser == null) || (m_ListBoxItems == null) || (m_ListBox == null) ||
                        ((w != null && w.CancellationPending) || (uriItem2 == null) || (uriItem2.Uri == null) || uriItem2.Uri.IsEmpty))
                    {
                        return;
                    }
                    var currentFolder = dirParser.GetCurrentFolderUri();
                    // Items whose parent folder is not the current folder are dropped, so results
                    // queued before a folder switch do not appear in the new folder's list.
                    if (!uriItem2.Uri.ParentFolderURI.Equals(currentFolder))
                    {
                        return;
                    }
                    uriItem2.PropertyChanged += previewItem_PropertyChanged;
                    // The sort setting is read for each insertion and defaults to 2: 1 uses the
                    // alphanumeric comparer, 2 the numeric-based one, and any other value leaves
                    // the result at 0 so items append in arrival order.
                    var intProperty = MainWindow.Instance.LoadInt(GlobalDefines.REG_FILELIST_SORTMETHOD, 2);
                    handleBeforeAddItem();
                    int nInsertIndex = m_ListBoxItems.Count;
                    // Linear scan for the first label that sorts after the new one; equal labels
                    // keep going, so the new item lands after existing ties. For example, with
                    // "clip1" and "clip3", a new "clip2" is inserted at index 1.
                    for (var i = 0; i < m_ListBoxItems.Count; i++)
                    {
                        var nCompareResult = 0;
                        switch (intProperty)
                        {
                            case 1:
                                nCompareResult = AlphanumericStringComparer(m_ListBoxItems[i].Label,
                                    uriItem2.Label);
                                break;
                            case 2:
                                nCompareResult = NumericBasedStringComparer(m_ListBoxItems[i].Label,
                                    uriItem2.Label);
                                break;
                        }
                        if (nCompareResult <= 0)
                        {
                            continue;
                        }
                        nInsertIndex = i;
                        break;
                    }
                    m_ListBoxItems.Insert(nInsertIndex, uriItem2);
                    if (m_bDoAutoSelectFirstFile && (m_ListBox.Items.Count == 1))
                    {
                        SelectItem(0, true);
                    }
                }), newItem);
            }
            catch (Exception exception)
            {
                LOG.Exception(exception);
            }
        }

        /// <summary>
        /// Returns 0 for a null label or a missing comparer, so the insertion scan treats the pair
        /// as equal and moves past it.
        /// </summary>
        private static int NumericBasedStringComparer(string s1, string s2)
        {
            if ((s1 == null) || (s2 == null) || (_sNumericBasedStringComparer == null))
            {
                return 0;
            }
            return _sNumericBasedStringComparer.CompareStrings(s1, s2);
        }

        private static int AlphanumericStringComparer(string s1, string s2)
        {
            if ((s1 == null) || (s2 == null) || (_sAlphanumericStringComparer == null))
            {
                return 0;
            }
            return _sAlphanumericStringComparer.CompareStrings(s1, s2);
        }

        /// <summary>
        /// Each item is unhooked and its pending threads cancelled before Clear; the resulting
        /// Reset starts the debounced empty report.
        /// </summary>
        public void ClearFileList()
        {
            foreach (IPreviewItem item in m_ListBoxItems)
            {
                item.PropertyChanged -= previewItem_PropertyChanged;
                item.CancelPendingThreads();
            }
            m_ListBoxItems.Clear();
        }

        /// <summary>
        /// SuppressFinalize keeps the finalizer from running again after an explicit Dispose.
        /// </summary>
        public virtual void Dispose()
        {
            DisposeInstance();
            GC.SuppressFinalize(this);
        }

        public bool GuessCanHandleFile(Peru.Uri uri)
        {
            return MainWindow.Instance.GuessCanHandleFile(uri, m_AllowedFiletypes);
        }

        /// <summary>
        /// Cleanup order: stop the timer, detach and dispose the parser so it sends no further
        /// callbacks, remove the list handlers with the stored delegates, clear ItemsSource on the
        /// dispatcher, then unhook and cancel each item. Setting m_bDisposed turns later calls and
        /// queued dispatcher actions into no-ops.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void DisposeInstance()
        {
            if (!m_bDisposed)
            {
                if (m_FireFileListEmptyChangedTimer != null)
                {
                    m_FireFileListEmptyChangedTimer.Stop();
                }
                if (m_DirParser != null)
                {
                    // The listener is cleared before Dispose so callbacks raised while the parser
                    // shuts down do not reach this instance.
                    m_DirParser.SetListener(null);
                    m_DirParser.Dispose();
                }
                m_DirParser = null;
                if (m_ListBox != null)
                {
                    m_ListBox.RemoveHandler(ListBoxItem.SelectedEvent, m_aListDelegates[0]);
                    m_ListBox.RemoveHandler(ListBoxItem.UnselectedEvent, m_aListDelegates[1]);
                    m_ListBox.RemoveHandler(Control.MouseDoubleClickEvent, m_aListDelegates[2]);
                    m_ListBox.OnItemTransfer -= m_ListBox_OnItemTransfer;
                    m_ListBox.CheckAccess();
                    // ItemsSource is cleared through BeginInvoke so the call also works from the
                    // finalizer or other non-UI threads; the list box is passed as an argument
                    // because m_ListBox is set to null right after.
                    m_ListBox.Dispatcher.BeginInvoke(new Action<ListBox>(delegate(ListBox _list) {
                        _list.ItemsSource = null;
                    }), m_ListBox);
                }
                m_ListBox = null;
                if (m_aListDelegates != null)
                {
                    m_aListDelegates.Clear();
                }
                m_aListDelegates = null;
                if (m_ListBoxItems != null)
                {
                    m_ListBoxItems.CollectionChanged -= listBoxItems_CollectionChanged;
                    foreach (IPreviewItem item in m_ListBoxItems)
                    {
                        item.PropertyChanged -= previewItem_PropertyChanged;
                        item.CancelPendingThreads();
                    }
                }
                m_ListBoxItems = null;
                m_PrimaryPreviewItemType = null;
                m_AllowedFiletypes = null;
            }
            m_bDisposed = true;
        }
    }
}
