/*
 * Keeps a list of video preview items shown in an accordion list box, lets the user delete or
 * rename them through item actions, and copies them out to another preview list on request. Items
 * come in through createAndAddUriBasedPreviewItem, which reuses a cached item or creates one by
 * reflection and then inserts it at the top of the bound collection on the list box's dispatcher.
 * Each change to that collection toggles the helper overlay, which fades in while the list is
 * empty and out once it holds items. Other item actions become transfer objects raised through
 * OnItemAction, and Dispose detaches the handlers it attached and cancels the items' pending
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using MovieStudio.Classes.AccordionListbox;
using MovieStudio.Classes.TransferItems;
using MovieStudio.Controls;
using MovieStudio.Dialogs;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Ash_Lang2.Interop;
using Common;
using Peru;


namespace MovieStudio.Classes.AccordionItems
{
    public class MultipleCuttingLibraryListbox : IDisposable
    {
        #region private/protected member

        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Set to null by DisposeInstance, which is why the queued insert checks it before touching
        /// the collection.
        /// </summary>
        protected AccordionListbox.AccordionListbox m_ListBox = null;

        /// <summary>
        /// The collection bound as ItemsSource; newest items sit at index 0.
        /// </summary>
        private ObservableCollection<VideoPreviewItem> m_listBoxItems = null;

        /// <summary>
        /// Holds the two routed handlers so DisposeInstance can remove the very same delegate
        /// instances; index 0 is the Selected handler and index 1 the Unselected handler.
        /// </summary>
        private List<RoutedEventHandler> m_aListDelegates = null;

        /// <summary>
        /// Faded in while the list is empty and faded out while it has items.
        /// </summary>
        protected CuttingHelperOverlay m_HelperOverlay = null;
        
        /// <summary>
        /// Guards DisposeInstance against running twice and lets a queued insert notice that the
        /// object was disposed before it ran.
        /// </summary>
        private bool m_bDisposed = false;
        #endregion

        #region public interfaces
        /// <summary>
        /// Raised with a TransferObject as sender; while it has no subscriber,
        /// m_ListBox_OnItemAction ignores every command, including delete and rename.
        /// </summary>
        public event ItemActionHandler OnItemAction;

        public MultipleCuttingLibraryListbox(AccordionListbox.AccordionListbox listBox, CuttingHelperOverlay helperOverlay)
        {
            m_aListDelegates = new List<RoutedEventHandler>();
            
            m_HelperOverlay = helperOverlay;

            m_ListBox = listBox;

            m_listBoxItems = new ObservableCollection<VideoPreviewItem>();
            // listbox
            

            m_ListBox.AllowDrop = true;
            m_ListBox.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(m_ListBox_PreviewMouseLeftButtonDown);
            m_ListBox.PreviewMouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(m_ListBox_PreviewMouseLeftButtonUp);

            // The handler is attached before binding so every later change updates the overlay.
            m_listBoxItems.CollectionChanged += listBoxItems_CollectionChanged;
            m_ListBox.ItemsSource = m_listBoxItems;
            m_aListDelegates.Add(ListBoxItemSelected);
            m_aListDelegates.Add(ListBoxItemUnSelected);
            // Passing true makes the handlers run even for selection events that another element
            // already marked as handled.
            m_ListBox.AddHandler(ListBoxItem.SelectedEvent, m_aListDelegates[0], true);
            m_ListBox.AddHandler(ListBoxItem.UnselectedEvent, m_aListDelegates[1], true);
            m_ListBox.OnItemAction += new AccordionListbox.AccordionListbox.ItemActionHandler(m_ListBox_OnItemAction);
            m_ListBox.SelectionMode = SelectionMode.Single;
            // The collection is still empty here, so this call fades the overlay in.
            updateDragDropitemsInHereState();
        }
        private void Listbox_Loaded(object sender, RoutedEventArgs e)
        {
        }
        ~MultipleCuttingLibraryListbox()
        {
            // Safe to run after an explicit Dispose, because DisposeInstance does its work only
            // once.
            Dispose();
        }
        public virtual void Dispose()
        {
            DisposeInstance();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Synchronized locks on the instance, so a Dispose call and the finalizer cannot run the
        /// cleanup at the same time.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        protected void DisposeInstance()
        {
            if (!m_bDisposed)
            {
                if (m_ListBox != null)
                {
                    m_ListBox.RemoveHandler(ListBoxItem.SelectedEvent, m_aListDelegates[0]);
                    m_ListBox.RemoveHandler(ListBoxItem.UnselectedEvent, m_aListDelegates[1]);
                    m_ListBox.OnItemAction -= m_ListBox_OnItemAction;
                    m_ListBox.CheckAccess();
                    // Clearing ItemsSource is queued on the list box's own dispatcher; the list
                    // box is passed as an argument because m_ListBox is set to null below before
                    // the queued action runs.
                    m_ListBox.Dispatcher.BeginInvoke(new Action<ListBox>(
                        (_list) =>
                        {
                            _list.ItemsSource = null;
                        }
                        ), new object[] { m_ListBox });
                }
                m_ListBox = null;

                if (m_aListDelegates != null)
                {
                    m_aListDelegates.Clear();
                }
                m_aListDelegates = null;

                if (m_listBoxItems != null)
                {
                    m_listBoxItems.CollectionChanged -= listBoxItems_CollectionChanged;
                    // Items are not removed from the collection; each one only has its pending
                    // background work cancelled before the reference is dropped.
                    foreach (VideoPreviewItem item in m_listBoxItems)
                    {
                        item.CancelPendingThreads();
                    }
                }
                m_listBoxItems = null;
            }
            m_bDisposed = true;
        }

        /// <summary>
        /// Copies uri, start time, duration and user comment of each item into previewList in
        /// display order, newest first; a null list does nothing.
        /// </summary>
        public void transferItems(IPreviewItemList previewList, string sLogPrefix, bool bLogValues)
        {
            if (previewList == null)
            {
                return;
            }
            foreach (VideoPreviewItem item in m_listBoxItems)
            {
                previewList.createAndAddUriBasedPreviewItem(item.Uri, item.VideoStartTime, item.Duration, item.UserComment);
                if (bLogValues)
                {
                    // With bLogValues set, four log lines are written per item, each starting with
                    // sLogPrefix.
                    log.Info(sLogPrefix + " transfer item uri: " + item.Uri.ToString());
                    log.Info(sLogPrefix + " transfer item StartTime: " + item.VideoStartTime.ToString());
                    log.Info(sLogPrefix + " transfer item Duration: " + item.Duration.ToString());
                    log.Info(sLogPrefix + " transfer item Comment: " + item.UserComment);
                }
            }
        }

        private void listBoxItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            updateDragDropitemsInHereState();
        }
        private void updateDragDropitemsInHereState()
        {
            // Example: deleting the last item leaves Count at 0, so the overlay fades back in;
            // adding the first item fades it out.
            if (m_listBoxItems.Count > 0)
            {
                m_HelperOverlay.FadeOut();
                return;
            }

            m_HelperOverlay.FadeIn();
        }

        #region Load Pictureitems into Listboxes
        /// <summary>
        /// Returns true once the insert is queued, not once it happens; a null or non-file URI, a
        /// failed creation or an exception gives false.
        /// </summary>
        public bool createAndAddUriBasedPreviewItem(Peru.Uri uri, double fVideoStartTime, double fVideoDuration)
        {
            if (uri == null || utils.uriHasScheme(uri, "file") == false)
            {
                return false;
            }
            try
            {
                VideoPreviewItem uriItem = null;
                // The cache is looked up by uri, start time and duration, so the same file with a
                // different range gives a new item.
                if ((uriItem = VideoPreviewItemCache.Instance.GetCachedItem(uri, fVideoStartTime, fVideoDuration)) == null)
                {
                    object ob = null;
                    // The item type comes from GlobalDefines and is built with an empty user
                    // comment; if the created object is not a VideoPreviewItem, the cast yields
                    // null and the method returns false.
                    if ((ob = Activator.CreateInstance(
                        GlobalDefines.PREVIEWITEMTYPE_VIDEO,
                        new object[] { uri, fVideoStartTime, fVideoDuration, ""
                        })) != null)
                    {
                        uriItem = ob as VideoPreviewItem;
                    }
                }
                if (uriItem == null)
                {
                    return false;
                }

                // non threaded
                uriItem.EnsureItemInitialized();
                // Insertion runs at background priority on the list box's thread, so a caller on
                // another thread never touches the bound collection directly.
                m_ListBox.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action<VideoPreviewItem>(
                    (uriItem2) =>
                    {
                        // The queued action can run after Dispose, so it checks the flag and
                        // fields first.
                        if (m_bDisposed || m_listBoxItems == null || m_ListBox == null)
                        {
                            return;
                        }
                        m_listBoxItems.Insert(0, uriItem2);
                    }),
                        uriItem
                        );


                return true;

            }
            catch (Exception e)
            {
                // Exceptions are only logged, and the method falls through to return false.
                log.Exception(e);
            }
            return false;
        }
        #endregion

        private void m_ListBox_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }
        private void m_ListBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }
        #endregion

        #region Internal Helper
        /// <summary>
        /// Mirrors the list box selection onto the item's own Selected property; events whose
        /// source is not a ListBoxItem, or whose content is not an IPreviewItem, are ignored.
        /// </summary>
        private void ListBoxItemSelected(object sender, RoutedEventArgs e)
        {
            ListBoxItem item2 = e.OriginalSource as ListBoxItem;
            if (item2 == null)
            {
                return;
            }

            IPreviewItem listItem = item2.Content as IPreviewItem;
            if (listItem != null)
            {
                listItem.Selected = true;
            }
        }

        private void ListBoxItemUnSelected(object sender, RoutedEventArgs e)
        {
            ListBoxItem item2 = e.OriginalSource as ListBoxItem;
            if (item2 != null)
            {
                IPreviewItem listItem = item2.Content as IPreviewItem;
                if (listItem != null)
                {
                    listItem.Selected = false;
                }
            }
        }
        #endregion

        #region Listbox delete/rename
        /// <summary>
        /// Only VideoPreviewItem instances are removed; the removal raises CollectionChanged and so
        /// updates the overlay.
        /// </summary>
        private void doDeleteItem(IPreviewItem item)
        {
            VideoPreviewItem pItem = item as VideoPreviewItem;
            if (pItem != null)
            {
                bool bSelected = pItem.Selected;
                m_listBoxItems.Remove(pItem);
            }
        }
        /// <summary>
        /// The new name is stored as UserComment, not as Label; an empty input or one equal to the
        /// old label by culture-aware comparison changes nothing.
        /// </summary>
        private void doRenameMediaListboxItem(IPreviewItem item)
        {
            VideoPreviewItem pItem = item as VideoPreviewItem;
            if (pItem != null)
            {
                string sOldName = pItem.Label;

                // The dialog is modal, owned by the main window and prefilled with the current
                // label.
                EnterTextDialog diag = new EnterTextDialog(Lang._("MovieStudio.RenamePreviewItem.Title", "Rename"), Lang._("MovieStudio.RenamePreviewItem.Label", "Please enter a new name for the video sequence:"), sOldName);
                diag.Owner = MainWindow.Instance;
                if (diag.HandleShowModal())
                {
                    string sInputText = diag.InputText;

                    if (sInputText.Length > 0 && sInputText.CompareTo(sOldName) != 0)
                    {
                        pItem.UserComment = sInputText;
                    }
                }
            }
        }
        private void doDeleteMediaListboxItem(IPreviewItem item)
        {
            if (item != null)
            {
                string sCaption = Lang._("MovieStudio.MainWindowUserControl.DeleteSingleItem.Title", "Remove item");
                // Only a Yes answer removes the item; the call also receives a registry setting
                // name for its hide-this-dialog option.
                if (MessageDialog.ShowIfNotIgnored(Lang._("MovieStudio.MainWindowUserControl.DeleteSingleItem.Message", "Remove the selected item from the media library?"), sCaption, MessageBoxButton.YesNo, MessageBoxImage.Question, GlobalDefines.REG_HIDE_DIALOG_TIMELINE_ITEM_ASKFORDELETE, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                {
                    doDeleteItem(item);
                }
            }
        }
        /// <summary>
        /// The sender must be an IPreviewItem; delete and rename are handled here and return, and
        /// every other command is turned into a TransferObject, or a codec error is shown when none
        /// can be built.
        /// </summary>
        void m_ListBox_OnItemAction(object sender, MainCommands command)
        {
            if (OnItemAction != null)
            {
                IPreviewItem item = sender as IPreviewItem;

                if (item != null)
                {
                    if (command == MainCommands.itemdelete)
                    {
                        doDeleteMediaListboxItem(item);
                        return;
                    }
                    if (command == MainCommands.itemrename)
                    {
                        doRenameMediaListboxItem(item);
                        return;
                    }
                    // When the trial check fails, an error is shown but the transfer still goes
                    // ahead.
                    if (TransferObjectFactory.checkPreviewItemForDolbyInTrial(item) == false)
                    {
                        MainWindow.Instance.ShowDolbyTrialErrorDecoder();
                    }

                    TransferObject transferObject = TransferObjectFactory.createFromPreviewItem(this, item);

                    if (transferObject != null)
                    {
                        OnItemAction(transferObject, command);
                    }
                    else
                    {
                        MainWindow.Instance.ShowCodecError(null);
                    }
                }
            }
        }
        #endregion
    }
}
