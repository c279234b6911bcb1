/*
 * Fills a WPF list box with theme preview items reported by a directory parser, and keeps a table
 * of theme and theme-item display names keyed by theme URI. The constructor registers this object
 * as the parser's listener and binds the list box to an observable collection. The parser then
 * calls AddThemeXmlbasedItem with a BackgroundWorker for each theme XML. That method builds the
 * item by reflection, records its names, and queues the actual insert on the list box dispatcher.
 * Selection is kept in step both ways between ListBoxItem events and each item's Selected
 * property. When the chosen theme changes, FillSublistbox refills the sub-item list box and raises
 * OnItemSelected. DisposeInstance detaches the parser and the list box handlers.
 */
using MovieStudio.Classes.AccordionListbox;
using MovieStudio.Interop;
using MovieStudio.Interop.EffectXml;
using MovieStudio.Interop.ThemeXml;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using Common.Logging.Classes;
using Ash_Lang2;
using Common.Logging.Interfaces;
using System.Collections.ObjectModel;
using Peru;

namespace MovieStudio.Classes.AccordionItems
{
    public class MainThemeItemFileListbox : IMixedThemeEffectOverlayParserListener, IThemeDirParserListener, IDirParserListener, IDisposable
    {
        #region Members
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Only passed on to MainWindow.GuessCanHandleFile, which decides which dropped or listed
        /// files this list accepts.
        /// </summary>
        private Filetypes[] m_AllowedFiletypes;

        protected AccordionListbox.AccordionListbox m_ListBox;
        public event ItemSelectedHandler OnItemSelected;

        /// <summary>
        /// Instantiated by reflection with one ThemeXml constructor argument; a type that lacks
        /// that constructor or does not implement IThemeXmlBasedPreviewItem yields no item, and the
        /// theme is skipped.
        /// </summary>
        private Type m_PreviewItemType;

        /// <summary>
        /// Holds a theme's text ID and default text, plus two lists that stay parallel: the ID and
        /// the default text of a theme item sit at the same index.
        /// </summary>
        private struct ThemeXmlName
        {
            public string sID, sText;

            public List<string> aThemeItemIDs;
            public List<string> aThemeItemTexts;
        }

        /// <summary>
        /// Keyed by the theme URI string as returned by ThemeURI.ToString();
        /// GetThemeDisplayNameFromThemeItemUri looks up entries by cutting a theme item URI at its
        /// last '#'.
        /// </summary>
        private Dictionary<string, ThemeXmlName> m_ThemeNames = new Dictionary<string, ThemeXmlName>();

        /// <summary>
        /// Bound as the list box ItemsSource, so adding or clearing here updates the visible list
        /// through WPF binding.
        /// </summary>
        private ObservableCollection<IPreviewItem> listBoxItems;

        private IMultipleFolderDirParser m_ThemeDirectoryParser;

        private ISubItemListBox m_SubItemListBox;

        /// <summary>
        /// The item for which FillSublistbox last ran; the mouse-up handler compares against it by
        /// reference to avoid refilling for an unchanged selection.
        /// </summary>
        private object m_LastSelectedItem;

        /// <summary>
        /// Index 0 holds the Selected handler and index 1 the Unselected handler; DisposeInstance
        /// removes them by these positions.
        /// </summary>
        private List<RoutedEventHandler> m_aListDelegates;

        private bool m_bDisposed;
        #endregion

        #region Construction/Destruction/Init
        /// <summary>
        /// The parser listener is set and ItemsSource is bound before ParserInitInitial runs, so
        /// any item the parser reports lands in the bound collection.
        /// </summary>
        public MainThemeItemFileListbox(AccordionListbox.AccordionListbox listBox, ISubItemListBox subItemListBox, IMultipleFolderDirParser parser, Filetypes[] allowedFiletypes, Type previewItemtype)
        {
            // init events
            m_aListDelegates = new List<RoutedEventHandler>();
            listBoxItems = new ObservableCollection<IPreviewItem>();
            // init parser
            m_SubItemListBox = subItemListBox;

            m_ThemeDirectoryParser = parser;

            if (m_ThemeDirectoryParser != null)
            {
                m_ThemeDirectoryParser.SetListener(this);
            }
            m_PreviewItemType = previewItemtype;
            // init listbox
            m_AllowedFiletypes = allowedFiletypes;
            m_ListBox = listBox;
            m_LastSelectedItem = null;
            // Single selection keeps SelectedItem and SelectedIndex meaningful as "the current
            // theme" for FillSublistbox and the selection properties.
            m_ListBox.SelectionMode = SelectionMode.Single;
            m_ListBox.ItemsSource = listBoxItems;
            // init listbox filenames
            ListBoxInitInitial();

            //define handler for selection etc
            m_aListDelegates.Add(new RoutedEventHandler(this.ListBoxItemSelected));
            m_aListDelegates.Add(new RoutedEventHandler(this.ListBoxItemUnSelected));

            // register all listbox item selection events
            m_ListBox.AddHandler(ListBoxItem.SelectedEvent, m_aListDelegates[0], true);
            m_ListBox.AddHandler(ListBoxItem.UnselectedEvent, m_aListDelegates[1], true);

            // Selection by mouse only fills the sub list on button release, and only if the
            // selected item differs from the last filled one.
            m_ListBox.PreviewMouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(m_ListBox_PreviewMouseLeftButtonUp);
        }
        private void m_ListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (m_LastSelectedItem == m_ListBox.SelectedItem)
            {
                return;
            }
            m_LastSelectedItem = m_ListBox.SelectedItem;
            FillSublistbox();
        }
        ~MainThemeItemFileListbox() { Dispose(); }


        protected void ListBoxInitInitial()
        {
            if (m_ThemeDirectoryParser != null)
            {
                m_ThemeDirectoryParser.ParserInitInitial();
            }
        }
        
        public string PreSelectedItemId { get; set; }

        /// <summary>
        /// On a "Selected" change of an item, makes that item the list box selection, so code that
        /// sets an item's Selected flag drives the list box; other property names are ignored.
        /// </summary>
        private void previewItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Selected"))
            {
                IPreviewItem item = sender as IPreviewItem;
                m_ListBox.SelectedItem = item;
            }
        }

        /// <summary>
        /// Mirrors list box selection into the item's Selected flag. If the item raises
        /// PropertyChanged for it, previewItem_PropertyChanged then assigns the same item back as
        /// SelectedItem.
        /// </summary>
        private void ListBoxItemSelected(object sender, RoutedEventArgs e)
        {
            ListBoxItem item = e.OriginalSource as ListBoxItem;
            if (item != null)
            {
                IPreviewItem obj = item.Content as IPreviewItem;
                if (obj != null)
                {
                    obj.Selected = true;
                }
            }
        }

        private void ListBoxItemUnSelected(object sender, RoutedEventArgs e)
        {
            ListBoxItem item = e.OriginalSource as ListBoxItem;
            if (item != null)
            {
                IPreviewItem obj = item.Content as IPreviewItem;
                if (obj != null)
                {
                    obj.Selected = false;
                }
            }
        }

        #endregion

        #region MovieStudio.Classes.AccordionItems.IMixedThemeEffectOverlayParserListener Members
        /// <summary>
        /// Without a parser the call does nothing; otherwise the parser is re-initialised, given
        /// the URI pair, and started, in that order.
        /// </summary>
        public void addUriPair(Peru.Uri primaryUri, Peru.Uri secondaryUri, ThemesEffectsOverlayParser.ParserType type)
        {

            if (m_ThemeDirectoryParser == null)
            {
                return;
            }
            m_ThemeDirectoryParser.ParserInitInitial();
            m_ThemeDirectoryParser.addUriPair(primaryUri, secondaryUri, type);
            m_ThemeDirectoryParser.Start();
        }

        #endregion



        #region Private & Protected Helpers
        /// <summary>
        /// Any exception from the constructor call is logged and turned into null, so the caller
        /// only has to check for null.
        /// </summary>
        private IThemeXmlBasedPreviewItem createThemeXmlBasedPreviewItem(ThemeXml xml)
        {
            object obj = null;
            try
            {
               obj = Activator.CreateInstance(m_PreviewItemType, new Object[] { xml });
            }
            catch (Exception ex)
            {
                log.Exception(ex);
                obj = null;
            }

            return obj as IThemeXmlBasedPreviewItem;
        }

        /// <summary>
        /// Example: index 3 selected and SelectItem(3) called: the index goes to -1 and back to 3,
        /// so the re-selection still raises selection events. Scrolling runs synchronously through
        /// Dispatcher.Invoke, and only when something ends up selected.
        /// </summary>
        public void SelectItem(int nIndex, bool bEnsureItemVisible)
        {
            // reset the selection first, so that selecting the same index again is noticed
            if (m_ListBox.SelectedIndex == nIndex && nIndex >= 0)
            {
                m_ListBox.SelectedIndex = -1;
            }
            m_ListBox.SelectedIndex = nIndex;

            if (m_ListBox.SelectedItem != null)
            {
                m_ListBox.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    m_ListBox.ScrollIntoView(m_ListBox.SelectedItem);
                }));
            }
        }
        #endregion

        #region MovieStudio.Classes.AccordionItems.IThemeDirParserListener members
        /// <summary>
        /// The BackgroundWorker is only used for its CancellationPending flag, checked after item
        /// creation and again after the names are stored. Any exception is logged and the item is
        /// dropped.
        /// </summary>
        public void AddThemeXmlbasedItem(ThemeXml xml, BackgroundWorker w)
        {
            IThemeXmlBasedPreviewItem item;

            try
            {
                // create xmlbased Item. via reflection 
                // because we don't know wheter it's a transition or effect, etc
                item = createThemeXmlBasedPreviewItem(xml);

                if (item == null || w.CancellationPending)
                {
                    return;
                }

                // set theme names
                ThemeXmlName themeXmlName = new ThemeXmlName();
                themeXmlName.sID = xml.TextID;
                themeXmlName.sText = xml.DefaultText;
                // ThemeItemCount is only the initial capacity; items that come back null are left
                // out of both lists.
                themeXmlName.aThemeItemIDs = new List<string>(xml.ThemeItemCount);
                themeXmlName.aThemeItemTexts = new List<string>(xml.ThemeItemCount);
                for (int i = 0; i < xml.ThemeItemCount; i++)
                {
                    ThemeItem themeItem = xml.GetThemeItem(i);

                    if (themeItem != null)
                    {
                        themeXmlName.aThemeItemIDs.Add(themeItem.TextID);
                        themeXmlName.aThemeItemTexts.Add(themeItem.DefaultText);
                        // Each theme item is disposed right after its strings are read, unless the
                        // ThemeXml disposes its theme items itself.
                        if (xml.IsDisposingThemeItems == false)
                            themeItem.Dispose();
                    }
                }

                try
                {
                    // Indexer assignment replaces the entry of a theme URI seen before instead of
                    // throwing. A failure here is logged without stopping the item from being
                    // added.
                    m_ThemeNames[xml.ThemeURI.ToString()] = themeXmlName;
                }
                catch (Exception ex)
                {
                    log.Exception(ex);
                }

                if (w.CancellationPending == true)
                {
                    return;
                }

                // and finally add the new filename to the list.
                // a) on main ui thread.
                // b) bevore a new thread might work on it!
                // c) with the lowest priority ( = background)
                m_ListBox.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {

                    // Runs later on the list box dispatcher thread. The item is subscribed before
                    // it is added, so a Selected change raised once it is in the list already
                    // reaches previewItem_PropertyChanged.
                    item.PropertyChanged += new PropertyChangedEventHandler(previewItem_PropertyChanged);
                    // add to items
                    listBoxItems.Add(item);

                    // Preselect added item
                    bool isItemPreselected = false;
                    // With no PreSelectedItemId, the first item added (count becomes 1) is
                    // selected; otherwise the item whose TextID equals it. For example, with
                    // PreSelectedItemId "B" and themes A, B, C arriving, B is selected as it is
                    // added.
                    if (string.IsNullOrEmpty(PreSelectedItemId))
                    {
                        isItemPreselected = (m_ListBox.Items.Count == 1);
                    }
                    else
                    {
                        isItemPreselected = xml.TextID == PreSelectedItemId;
                    }

                    if (isItemPreselected)
                    {
                        // Count - 1 is the index of the item just appended.
                        SelectItem(m_ListBox.Items.Count - 1, true);
                        FillSublistbox();
                    }

                }));



            }
            catch (Exception ex)
            {
                log.Exception(ex);
            }
        }

        public void OnParserCompleted()
        {

        }
        public void ClearFileList()
        {
            // clear item collection. WPF binding will do the GUI update, but don't forget:
            //  * we are not in the ui thread!
            //  * when this function returns, the listbox is not completely empty.

            listBoxItems.Clear();
        }
        /// <summary>
        /// The getter gives null when nothing is selected or the selection is not a
        /// ThemeMainPreviewItem. The setter ignores null or empty values, selects the first item
        /// whose ThemeTextId matches, and refills the sub list; with no match the selection stays
        /// as it was.
        /// </summary>
        public string SelectedThemeTextId
        {
            get
            {
                if (m_ListBox == null || m_ListBox.SelectedItem == null)
                {
                    return null;
                }

                ThemeMainPreviewItem mediaItem = m_ListBox.SelectedItem as ThemeMainPreviewItem;
                if (mediaItem != null)
                {
                    return mediaItem.ThemeTextId;
                }

                return null;
            }
            set
            {
                if (m_ListBox == null || m_ListBox.Items == null || string.IsNullOrEmpty(value))
                {
                    return;
                }


                // check if the wanted uri is already in our list, and select it
                for (int n = 0; n < m_ListBox.Items.Count; n++)
                {
                    ThemeMainPreviewItem item = m_ListBox.Items[n] as ThemeMainPreviewItem;
                    if (item != null && value.CompareTo(item.ThemeTextId) == 0)
                    {
                        SelectItem(n, true);
                        FillSublistbox();
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// The setter matches on TextID the same way as SelectedThemeTextId and leaves the
        /// selection unchanged when no item matches.
        /// </summary>
        public ThemeXml SelectedItem
        {
            get
            {
                if (m_ListBox.SelectedItem == null)
                {
                    return null;
                }

                return (m_ListBox.SelectedItem as ThemeMainPreviewItem).Xml;
            }
            set
            {

                // check if the wanted uri is already in our list, and select it
                for (int n = 0; n < m_ListBox.Items.Count; n++)
                {
                    ThemeMainPreviewItem item = m_ListBox.Items[n] as ThemeMainPreviewItem;
                    if (item != null && value.TextID.CompareTo(item.ThemeTextId) == 0)
                    {
                        SelectItem(n, true);
                        FillSublistbox();
                        return;
                    }
                }
            }
        }
        #endregion

        #region MovieStudio.Classes.PreviewAccordionListBoxItems interface members
        public bool GuessCanHandleFile(Peru.Uri uri)
        {

            return MainWindow.Instance.GuessCanHandleFile(uri, m_AllowedFiletypes);

        }
        #endregion

        /// <summary>
        /// Builds "theme name - item name" from localized strings. The text before the last '#' is
        /// the theme key; the parsed Fragment is the item index, falling back to 0 when parsing
        /// fails or the index is out of range. A URI without '#' or with an unknown theme throws,
        /// is logged, and yields an empty string.
        /// </summary>
        public string GetThemeDisplayNameFromThemeItemUri(Peru.Uri ThemeItemUri)
        {
            try
            {
                string ThemeUri1 = ThemeItemUri.ToString();
                ThemeUri1 = ThemeUri1.Substring(0, ThemeUri1.LastIndexOf("#"));

                int iThemeItem = 0;
                Int32.TryParse(ThemeItemUri.Fragment, out iThemeItem);

                if (iThemeItem <0 || iThemeItem >= m_ThemeNames[ThemeUri1].aThemeItemIDs.Count)
                    iThemeItem = 0;
                    
                if (m_ThemeNames.ContainsKey(ThemeUri1))
                {
                    return AshLangManager.GetLocalString(m_ThemeNames[ThemeUri1].sID, m_ThemeNames[ThemeUri1].sText) + 
                    " - " + AshLangManager.GetLocalString(m_ThemeNames[ThemeUri1].aThemeItemIDs[iThemeItem], m_ThemeNames[ThemeUri1].aThemeItemTexts[iThemeItem]);
                }
            }
            catch (Exception ex)
            {
                log.Exception(ex);
            }

            return "";
        }

        public delegate void ItemSelectedHandler(ThemeXml theme);
        /// <summary>
        /// Records the selection first, so later mouse-ups compare against it. Does nothing when
        /// there is neither a sub list nor a subscriber. Otherwise the sub list is cleared, and
        /// listeners get null for no selection or the theme XML; the sub list is then refilled from
        /// that theme.
        /// </summary>
        private void FillSublistbox()
        {
            m_LastSelectedItem = m_ListBox.SelectedItem;
            if (m_SubItemListBox == null && OnItemSelected == null)
            {
                return;
            }
            if (m_SubItemListBox != null)
            {
                m_SubItemListBox.Clear(false);
            }

            if (m_ListBox.SelectedItem == null)
            {
                if (OnItemSelected != null)
                {
                    OnItemSelected(null);
                }
                return;
            }

            ThemeMainPreviewItem selectedItem = m_ListBox.SelectedItem as ThemeMainPreviewItem;

            if (selectedItem != null)
            {
                log.Info("selecting theme - " + selectedItem.ThemeTextId);
            
                //Fire event
                if (OnItemSelected != null)
                    OnItemSelected(selectedItem.Xml);

                if (m_SubItemListBox != null)
                {
                    m_SubItemListBox.AddItemsFromTheme(selectedItem.Xml);
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// GC.SuppressFinalize stops the finalizer from running the cleanup a second time after an
        /// explicit Dispose.
        /// </summary>
        public virtual void Dispose()
        {
            DisposeInstance();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Synchronized locks on this instance for the whole call, so concurrent Dispose calls run
        /// one after the other, and m_bDisposed makes the later ones do nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void DisposeInstance()
        {
            if (!m_bDisposed)
            {
                if (m_ThemeDirectoryParser != null)
                {
                    // The listener is detached before disposing the parser, so no further
                    // callbacks reach this object.
                    m_ThemeDirectoryParser.SetListener(null);
                    m_ThemeDirectoryParser.Dispose();

                }
                m_ThemeDirectoryParser = null;

                if (m_ListBox != null)
                {
                    m_ListBox.RemoveHandler(ListBoxItem.SelectedEvent, m_aListDelegates[0]);
                    m_ListBox.RemoveHandler(ListBoxItem.UnselectedEvent, m_aListDelegates[1]);
                    m_ListBox.PreviewMouseLeftButtonUp -= new MouseButtonEventHandler(m_ListBox_PreviewMouseLeftButtonUp);

                    // ItemsSource is cleared later on the list box dispatcher. The list box is
                    // passed as an argument because m_ListBox is set to null right after.
                    m_ListBox.Dispatcher.BeginInvoke(new Action<ListBox>(delegate(ListBox _list) { _list.ItemsSource = null; }), m_ListBox);

                }
                m_ListBox = null;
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
        #endregion
        /// <summary>
        /// This list only takes theme XML; effect and overlay callbacks from the parser interface
        /// throw NotSupportedException.
        /// </summary>
        public void AddEffectXmlbasedItem(MovieStudio.Interop.EffectXml.EffectXml xml, BackgroundWorker w)
        {
            throw new NotSupportedException();
        }
        public void AddOverlaybasedItem(OverlayPreviewItem.OverlayType type)
        {
            throw new NotSupportedException();
        }
    }
}
