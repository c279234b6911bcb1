/*
 * Keeps a WPF accordion list box filled with theme preview items and keeps its selection in step
 * with a secondary sub-item list and the OnItemSelected event. A directory parser, with this
 * object registered as its listener, supplies themes through AddThemeXmlbasedItem. Each call
 * builds a preview item on the caller's thread, caches the theme's text IDs and default texts in
 * m_ThemeNames, and posts the insertion into the bound collection to the list's dispatcher.
 * Selection flows both ways between ListBoxItem selection events and each item's Selected
 * property, and a completed selection ends in FillSublistbox. Dispose detaches the parser and the
 * list handlers and nulls the list and collection fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Peru;
using Ash_Lang2;
using Ash_Lang2.Interop;
using MovieStudio.Classes.AccordionListbox;
using MovieStudio.Interop;
using MovieStudio.Interop.ThemeXml;
using Common.Logging.Interfaces;
using Common.Logging.Classes;

namespace MovieStudio.Classes.AccordionItems
{
    public class MainThemeItemFileListbox: IThemeDirParserListener, System.IDisposable
    {
        /// <summary>
        /// Raised from FillSublistbox with the selected theme's ThemeXml, or with null when the
        /// list has no selection.
        /// </summary>
        public delegate void ItemSelectedHandler(ThemeXml theme);
        public event ItemSelectedHandler OnItemSelected;
        static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        protected AccordionListbox.AccordionListbox m_ListBox = null;
        /// <summary>
        /// Written from the thread that calls AddThemeXmlbasedItem and read by
        /// GetThemeDisplayNameFromThemeItemUri. It is keyed by the theme URI's string form, and
        /// every access locks the dictionary itself.
        /// </summary>
        private Dictionary<string, ThemeXmlName> m_ThemeNames = new Dictionary<string, ThemeXmlName>();
        private Filetypes[] m_AllowedFiletypes = null;
        /// <summary>
        /// Concrete preview item type, created through Activator with a ThemeXml as the only
        /// constructor argument. If it doesn't implement IThemeXmlBasedPreviewItem,
        /// createThemeXmlBasedPreviewItem yields null.
        /// </summary>
        private Type m_PreviewItemType = null;
        /// <summary>
        /// Bound as the list's ItemsSource, so it has to be changed on the list's dispatcher
        /// thread; AddThemeXmlbasedItem posts its Add there.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<IPreviewItem> listBoxItems = new System.Collections.ObjectModel.ObservableCollection<IPreviewItem>();
        private IDirParser m_ThemeDirectoryParser = null;
        private ISubItemListBox m_SubItemListBox = null;
        /// <summary>
        /// The selection for which FillSublistbox last ran, so a mouse-up that didn't change the
        /// selection skips refilling.
        /// </summary>
        private Object m_LastSelectedItem;
        /// <summary>
        /// Names copied out of a ThemeXml. aThemeItemIDs and aThemeItemTexts are parallel lists:
        /// entry i of each comes from the same theme item.
        /// </summary>
        private struct ThemeXmlName
        {
            public string sID;
            public string sText;
            public List<string> aThemeItemIDs;
            public List<string> aThemeItemTexts;
        }
        /// <summary>
        /// Holds the exact Selected and Unselected handler instances, at index 0 and 1, so
        /// DisposeInstance can remove the same delegates that AddHandler registered.
        /// </summary>
        private List<RoutedEventHandler> m_aListDelegates;

        private bool m_bDisposed = false;

        /// <summary>
        /// Registers itself as the parser's listener, binds listBoxItems as ItemsSource, starts the
        /// parser's initial pass, and then subscribes to selection and mouse events. listBox must
        /// not be null; subItemListBox and parser may be.
        /// </summary>
        public MainThemeItemFileListbox(AccordionListbox.AccordionListbox listBox, ISubItemListBox subItemListBox, IDirParser parser, Filetypes[] allowedFiletypes, Type previewItemtype)
        {
            m_aListDelegates = new List<RoutedEventHandler>();

            m_SubItemListBox = subItemListBox;
            m_ThemeDirectoryParser = parser;
            if (m_ThemeDirectoryParser != null)
            {
                m_ThemeDirectoryParser.SetListener(this);
            }
            m_PreviewItemType = previewItemtype;
            m_AllowedFiletypes = allowedFiletypes;
            m_ListBox = listBox;
            m_LastSelectedItem = null;
            m_ListBox.SelectionMode = SelectionMode.Single;


            m_ListBox.ItemsSource = listBoxItems;

            ListBoxInitInitial();
            
            m_aListDelegates.Add(new RoutedEventHandler(ListBoxItemSelected));
            m_aListDelegates.Add(new RoutedEventHandler(ListBoxItemUnSelected));

            // The true argument also delivers Selected and Unselected events that are already
            // marked handled, so the item's Selected flag follows every selection change.
            m_ListBox.AddHandler(ListBoxItem.SelectedEvent, m_aListDelegates[0], true);
            m_ListBox.AddHandler(ListBoxItem.UnselectedEvent, m_aListDelegates[1], true);

            // The sub list is refreshed on mouse release rather than on selection events, and only
            // when the selection differs from the last one filled.
            m_ListBox.PreviewMouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(m_ListBox_PreviewMouseLeftButtonUp);
        }


        /// <summary>
        /// The finalizer runs the same cleanup as Dispose. Dispose suppresses it so the cleanup
        /// doesn't run twice.
        /// </summary>
        ~MainThemeItemFileListbox()
        {
            Dispose();
        }


        void m_ListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // This is a reference comparison, so clicking the item that is already selected leaves
            // the sub list as it is.
            if (m_LastSelectedItem == m_ListBox.SelectedItem)
            {
                return;
            }
            m_LastSelectedItem = m_ListBox.SelectedItem;
            FillSublistbox();
        }
        protected void ListBoxInitInitial()
        {
            if (m_ThemeDirectoryParser != null)
            {
                m_ThemeDirectoryParser.ParserInitInitial();
            }
        }

        /// <summary>
        /// Text ID of the theme to select automatically while items are being added. When it is
        /// null or empty, the first added item is selected instead.
        /// </summary>
        public string PreSelectedItemId
        {
            get;
            set;
        }

        /// <summary>
        /// Whenever a preview item reports a change of Selected, the list is pointed at that item.
        /// This mirrors ListBoxItemSelected in the other direction.
        /// </summary>
        private void previewItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Selected"))
            {
                IPreviewItem pItem = sender as IPreviewItem;
                m_ListBox.SelectedItem = pItem;
            }
        }
        /// <summary>
        /// Reached for any ListBoxItem selected inside the list. Events from other elements, or
        /// items whose content isn't an IPreviewItem, are ignored.
        /// </summary>
        private void ListBoxItemSelected(object sender, RoutedEventArgs e)
        {
            ListBoxItem sourceItem = e.OriginalSource as ListBoxItem;
            if (sourceItem != null)
            {
                IPreviewItem pItem = sourceItem.Content as IPreviewItem;
                if (pItem != null)
                {
                    pItem.Selected = true;
                }
            }
        }

        /// <summary>
        /// Counterpart of ListBoxItemSelected that clears the content item's Selected flag.
        /// </summary>
        private void ListBoxItemUnSelected(object sender, RoutedEventArgs e)
        {
            ListBoxItem sourceItem = e.OriginalSource as ListBoxItem;
            if (sourceItem != null)
            {
                IPreviewItem pItem = sourceItem.Content as IPreviewItem;
                if (pItem != null)
                {
                    pItem.Selected = false;
                }
            }
        }

        /// <summary>
        /// Returns false when no parser is attached; otherwise it passes the parser's result
        /// through.
        /// </summary>
        public bool SetCurrentFolderUri(Peru.Uri folder)
        {
            if (m_ThemeDirectoryParser == null)
            {
                return false;
            }

            return m_ThemeDirectoryParser.SetCurrentFolderUri(folder);
        }

        /// <summary>
        /// A failing constructor call, such as a missing constructor or an exception inside it, is
        /// logged and gives null. A created object that isn't an IThemeXmlBasedPreviewItem also
        /// gives null through the as cast.
        /// </summary>
        private IThemeXmlBasedPreviewItem createThemeXmlBasedPreviewItem(ThemeXml xml)
        {
            Object o = null;
            try
            {
                o = Activator.CreateInstance(m_PreviewItemType, xml);
            }
            catch (System.Exception ex)
            {
                log.Exception(ex);
                o = null;
            }
            return o as IThemeXmlBasedPreviewItem;
        }

        /// <summary>
        /// Re-selecting the current index first sets -1, so assigning nIndex again is a real change
        /// and raises the selection events. For example, with index 3 selected, SelectItem(3, ...)
        /// goes 3 → -1 → 3. A negative nIndex clears the selection and skips scrolling.
        /// </summary>
        public void SelectItem(int nIndex, bool bEnsureItemVisible)
        {
            if (m_ListBox.SelectedIndex == nIndex && nIndex >= 0)
            {
                m_ListBox.SelectedIndex = -1;
            }
            m_ListBox.SelectedIndex = nIndex;

            if (m_ListBox.SelectedItem != null)
            {
                // Invoke is synchronous, so the item has been scrolled into view before SelectItem
                // returns.
                m_ListBox.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate()
                {
                    m_ListBox.ScrollIntoView(m_ListBox.SelectedItem);
                });
            }
        }

        /// <summary>
        /// Uses the BackgroundWorker w only to check CancellationPending: once after the item is
        /// created and once after the cache is updated, so a cancelled worker posts nothing. Only
        /// the collection change and the selection are posted to the list's dispatcher. Exceptions
        /// are logged and not rethrown.
        /// </summary>
        public void AddThemeXmlbasedItem(ThemeXml xml, System.ComponentModel.BackgroundWorker w)
        {
            try
            {
                IThemeXmlBasedPreviewItem item = createThemeXmlBasedPreviewItem(xml);

                if (w.CancellationPending)
                {
                    return;
                }

                // save required values to prevent another ThemeXml object parsing
                // (provide locale string resolution with main thread)
                ThemeXmlName txName = new ThemeXmlName();
                txName.sID = xml.TextID;
                txName.sText = xml.DefaultText;
                txName.aThemeItemIDs = new List<string>(xml.ThemeItemCount);
                txName.aThemeItemTexts = new List<string>(xml.ThemeItemCount);
                // Theme items that come back null are skipped, so both lists can end up shorter
                // than ThemeItemCount.
                for (int i = 0; i < xml.ThemeItemCount; ++i)
                {
                    ThemeItem ti = xml.GetThemeItem(i);
                    if (ti != null)
                    {
                        txName.aThemeItemIDs.Add(ti.TextID);
                        txName.aThemeItemTexts.Add(ti.DefaultText);
                        // Each item is disposed here only when the ThemeXml isn't flagged
                        // IsDisposingThemeItems.
                        if (!xml.IsDisposingThemeItems)
                        {
                            ti.Dispose();
                        }
                    }
                }
                try
                {
                    lock (m_ThemeNames)
                    {
                        // The indexer overwrites any earlier entry for the same URI, so adding a
                        // theme again replaces its cached names.
                        m_ThemeNames[xml.ThemeURI.ToString()] = txName;
                    }
                }
                catch (Exception ex)
                {
                    log.Exception(ex);
                }

                if (w.CancellationPending)
                {
                    return;
                }
                
                // Background priority lets the dispatcher handle input and rendering before each
                // insertion. A null item is dropped only here, after its names were already
                // cached.
                m_ListBox.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)delegate()
                {
                    if (item == null)
                    {
                        return;
                    }
                    item.PropertyChanged += new PropertyChangedEventHandler(previewItem_PropertyChanged);

                    listBoxItems.Add(item);

                    bool bSelectItem = false;
                    if (string.IsNullOrEmpty(PreSelectedItemId))
                    {
                        // Example: with no pre-selected ID, the first theme added makes Count 1
                        // and is selected; the second makes Count 2 and is not.
                        bSelectItem = m_ListBox.Items.Count == 1;
                    }
                    else
                    {
                        // With an ID set, every added theme whose TextID equals it is selected, so
                        // a later match replaces an earlier one.
                        bSelectItem = (xml.TextID == PreSelectedItemId);
                    }
                    if (bSelectItem)
                    {
                        // The new item is always the last one, at Count - 1.
                        SelectItem(m_ListBox.Items.Count - 1, true);
                        FillSublistbox();
                    }

                });
            }
            catch (Exception ex)
            {
                log.Exception(ex);
            }
        }
        /// <summary>
        /// Only empties the visible collection; m_ThemeNames keeps its entries.
        /// </summary>
        public void ClearFileList()
        {
            listBoxItems.Clear();
        }

        /// <summary>
        /// The getter gives null when nothing is selected or the selection isn't a
        /// ThemeMainPreviewItem. The setter ignores null or empty values, selects the first item
        /// whose ThemeTextId compares equal, and refreshes the sub list. With no match, the
        /// selection stays as it was.
        /// </summary>
        public string SelectedThemeTextId
        {
            get
            {
                if ((m_ListBox == null) || (m_ListBox.SelectedItem == null))
                {
                    return null;
                }
                ThemeMainPreviewItem tmpItem = m_ListBox.SelectedItem as ThemeMainPreviewItem;
                if (tmpItem != null)
                {
                    return tmpItem.ThemeTextId;
                }
                return null;
            }
            set
            {
                if ((m_ListBox == null) || (m_ListBox.Items == null) || string.IsNullOrEmpty(value))
                {
                    return;
                }

                for (int i = 0; i < m_ListBox.Items.Count; ++i)
                {
                    ThemeMainPreviewItem tmpItem = m_ListBox.Items[i] as ThemeMainPreviewItem;
                    if ((tmpItem != null) && (value.CompareTo(tmpItem.ThemeTextId) == 0))
                    {
                        SelectItem(i, true);
                        FillSublistbox();
                        break;
                    }
                }
            }

        }

        /// <summary>
        /// The getter returns the selected ThemeMainPreviewItem's Xml. The setter matches
        /// value.TextID against each item's ThemeTextId, selects the first match and refreshes the
        /// sub list.
        /// </summary>
        public ThemeXml SelectedItem
        {
            get
            {
                if (m_ListBox.SelectedItem == null)
                {
                    return null;
                }
                ThemeMainPreviewItem tmpItem = m_ListBox.SelectedItem as ThemeMainPreviewItem;
                return tmpItem.Xml;
            }
            set
            {
                for (int i = 0; i < m_ListBox.Items.Count; ++i)
                {
                    ThemeMainPreviewItem tmpItem = m_ListBox.Items[i] as ThemeMainPreviewItem;
                    if ((tmpItem != null) && (value.TextID.CompareTo(tmpItem.ThemeTextId) == 0))
                    {
                        SelectItem(i, true);
                        FillSublistbox();
                        break;
                    }
                }
            }

        }

        /// <summary>
        /// Delegates to the main window, restricted to the file types given to the constructor.
        /// </summary>
        public bool GuessCanHandleFile(Peru.Uri uri)
        {
            return MainWindow.Instance.GuessCanHandleFile(uri, m_AllowedFiletypes);
        }

        /// <summary>
        /// Builds "theme text - item text" from the cached names, each resolved through
        /// AshLangManager.GetLocalString with its ID and default text. The part before the last '#'
        /// selects the theme entry. The URI's Fragment, parsed as an integer, selects the item; it
        /// falls back to 0 when it doesn't parse or is negative. An uncached theme, a URI without
        /// '#', or any exception ends in an empty string.
        /// </summary>
        public string GetThemeDisplayNameFromThemeItemUri(Peru.Uri ThemeItemUri)
        {
            try
            {
            // parse uri
                string uriNoFragment = ThemeItemUri.ToString();
                uriNoFragment = uriNoFragment.Substring(0, uriNoFragment.LastIndexOf("#"));

                int nIndex = 0;
                if (int.TryParse(ThemeItemUri.Fragment, out nIndex) == false)
                {
                    nIndex = 0;
                }
                // This matches the lock in AddThemeXmlbasedItem, which writes the dictionary from
                // another thread while this reads it.
                lock (m_ThemeNames)
                {
                if ((nIndex < 0) || (nIndex > m_ThemeNames[uriNoFragment].aThemeItemIDs.Count))
                {
                    nIndex = 0;
                }

                if (m_ThemeNames.ContainsKey(uriNoFragment))
                {
                    return
                        AshLangManager.GetLocalString(
                            m_ThemeNames[uriNoFragment].sID,
                            m_ThemeNames[uriNoFragment].sText
                        )
                        + " - " +
                        AshLangManager.GetLocalString(
                            m_ThemeNames[uriNoFragment].aThemeItemIDs[nIndex],
                            m_ThemeNames[uriNoFragment].aThemeItemTexts[nIndex]
                        );
                }
                }


            }
            catch (Exception ex)
            {
                log.Exception(ex);
            }

            return "";

        }

        // callback when a an item is clicked.
        // fills the subitemlistbox from current theme.xml ("ThemeMainPreviewItem.Xml")
        private void FillSublistbox()
        {
            // Recording the selection here keeps the mouse-up check in step with selections made
            // through SelectItem callers as well as clicks.
            m_LastSelectedItem = m_ListBox.SelectedItem;
            // With neither a sub list nor an event subscriber, there is nothing to update.
            if ((m_SubItemListBox == null) && (OnItemSelected == null))
            {
                return;
            }

            if (m_SubItemListBox != null)
            {
                // The sub list is cleared before any branch, so a missing or non-theme selection
                // leaves it empty.
                m_SubItemListBox.Clear(false);
            }

            if (m_ListBox.SelectedItem == null)
            {
                if (OnItemSelected != null)
                {
                    // Subscribers learn of a cleared selection through a null theme.
                    OnItemSelected(null);
                }
                return;
            }

            // A selected item that isn't a ThemeMainPreviewItem raises no event and leaves the sub
            // list empty.
            ThemeMainPreviewItem tmpItem = m_ListBox.SelectedItem as ThemeMainPreviewItem;

            if (tmpItem != null)
            {
                log.Info("selecting theme - " + tmpItem.ThemeTextId);
                if (OnItemSelected != null)
                {
                    OnItemSelected(tmpItem.Xml);
                }

                if (m_SubItemListBox != null)
                {
                    m_SubItemListBox.AddItemsFromTheme(tmpItem.Xml);
                }
            }
        }

        /// <summary>
        /// Implement IDisposable.
        /// </summary>
        public virtual void Dispose()
        {
            DisposeInstance();
            // Keeps the finalizer from repeating the cleanup.
            System.GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Synchronized locks on this instance, so Dispose and finalizer calls run one at a time.
        /// m_bDisposed then makes every call after the first do nothing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected void DisposeInstance()
        {
            if (!m_bDisposed)
            {
                if (m_ThemeDirectoryParser != null)
                {
                    // The listener is detached before the parser is disposed, so the parser keeps
                    // no reference back to this object.
                    m_ThemeDirectoryParser.SetListener(null);
                    m_ThemeDirectoryParser.Dispose();
                    m_ThemeDirectoryParser = null;
                }


                if (m_ListBox != null)
                {
                    m_ListBox.RemoveHandler(ListBoxItem.SelectedEvent, m_aListDelegates[0]);
                    m_ListBox.RemoveHandler(ListBoxItem.UnselectedEvent, m_aListDelegates[1]);

                    // A new delegate for the same instance method compares equal, so this removes
                    // the handler added in the constructor.
                    m_ListBox.PreviewMouseLeftButtonUp -= new System.Windows.Input.MouseButtonEventHandler(m_ListBox_PreviewMouseLeftButtonUp);

                    // ItemsSource is cleared through the list's own dispatcher because
                    // DisposeInstance may run on another thread, such as the finalizer's. The list
                    // is passed as an argument because m_ListBox is nulled right after.
                    m_ListBox.Dispatcher.BeginInvoke(new Action<ListBox>(delegate(ListBox _list){
                        _list.ItemsSource = null;
                    }), m_ListBox);

                    m_ListBox = null;
                }
                if (m_aListDelegates != null)
                {
                    m_aListDelegates.Clear();
                }
                m_aListDelegates = null;

                if (m_SubItemListBox != null)
                {
                    m_SubItemListBox.Clear(true);
                }
                m_SubItemListBox = null;

                listBoxItems = null;
                m_PreviewItemType = null;
                m_AllowedFiletypes = null;

            }
            m_bDisposed = true;
        }
    }
}
