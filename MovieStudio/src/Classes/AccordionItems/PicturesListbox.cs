/*
 * Fills an accordion list box with preview items for file URIs and turns double-clicks or the list
 * box's transfer events into TransferObjects raised through OnSendingItem. An optional parser
 * takes URI lists through addUriList and is started by StartParsing, with this object registered
 * as its listener in the constructor. AddUribasedItem turns one URI into an item, reusing a cached
 * one where possible, and OnParserCompleted raises OnFileListFilled. Items are appended to the
 * bound collection on the list box's dispatcher, and Dispose unhooks listener and handlers,
 * disposes the parser and clears the binding.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using MovieStudio.Classes.AccordionListbox;
using MovieStudio.Classes.TransferItems;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Common;
using Peru;

namespace MovieStudio.Classes.AccordionItems
{
    /// <summary>
    /// implements the ListBox-part of the accordeon items
    /// like "Pictures", "IntroCredits" ...
    /// </summary>
    public class PicturesListbox : IUriListParserListener, IDirParserListener, IDisposable
    {
        #region private/protected member
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        protected AccordionListbox.AccordionListbox m_PictureItemListBox = null;

        /// <summary>
        /// Bound as ItemsSource and set to null by DisposeInstance, so the queued add checks it
        /// before use.
        /// </summary>
        private ObservableCollection<IPreviewItem> PictureItems;

        /// <summary>
        /// May be null; each method that uses the parser then returns without doing anything.
        /// </summary>
        private IUriListParser m_ListParser = null;

        /// <summary>
        /// Kept so the very same handler instance can be removed in DisposeInstance.
        /// </summary>
        private RoutedEventHandler m_ListDoubleClickedEventHandler = null;

        private bool m_bDisposed = false;
        #endregion

        #region public interfaces

        public delegate void OnListFilledHandler();

        public event ItemTransferHandler OnSendingItem;
        public event OnListFilledHandler OnFileListFilled;

        #region Constructors/Destructors

        public PicturesListbox(AccordionListbox.AccordionListbox listBox,
                               IUriListParser parser)
        {
            PictureItems = new ObservableCollection<IPreviewItem>();

            // filelist/thumnails
            m_ListParser = parser;
            if (m_ListParser != null)
            {
                m_ListParser.SetListener(this);
            }

            // listbox
            m_PictureItemListBox = listBox;
            m_PictureItemListBox.ItemsSource = PictureItems;
            
            m_ListDoubleClickedEventHandler = new RoutedEventHandler(ListBoxItemDoubleClicked);
            // Passing true also delivers double-clicks that a child element already marked as
            // handled.
            m_PictureItemListBox.AddHandler(Control.MouseDoubleClickEvent, m_ListDoubleClickedEventHandler, true);
            m_PictureItemListBox.OnItemTransfer += new AccordionListbox.AccordionListbox.ItemTransferHandler(m_ListBox_OnItemTransfer);
        }
        ~PicturesListbox()
        {
            Dispose();
        }
        #endregion

        public void addUriList(List<Peru.Uri> uriList)
        {
            if (m_ListParser == null)
            {
                return;
            }
            m_ListParser.addUriList(uriList);
        }

        public void StartParsing()
        {
            if (m_ListParser == null)
            {
                return;
            }
            m_ListParser.Start();
        }

        protected void ListBoxInitInitial()
        {
            if (m_ListParser != null)
            {
                m_ListParser.ParserInitInitial();
            }
        }
        /// <summary>
        /// Changes the bound collection directly, so it has to be called on the list box's thread.
        /// </summary>
        public void ClearFileList()
        {
            PictureItems.Clear();
        }

        #region Load Pictureitems into Listboxes


        /// <summary>
        /// Only file URIs are accepted; the BackgroundWorker argument is not used, and failures are
        /// only logged.
        /// </summary>
        public void AddUribasedItem(Peru.Uri uri, BackgroundWorker w)
        {
            if (uri == null || utils.uriHasScheme(uri, "file") == false)
            {
                return;
            }
            try
            {
                // Start time and duration of -1 are used both for the cache lookup and for a newly
                // created item.
                IUriBasedPreviewItem uriItem = VideoPreviewItemCache.Instance.GetCachedItem(uri, -1, -1);
                if (uriItem == null)
                {
                    object ob = null;
                    ob = Activator.CreateInstance(GlobalDefines.PREVIEWITEMTYPE_VIDEO, new object[] { uri, -1, -1, "" });
                    if (ob != null)
                    {
                        uriItem = ob as IUriBasedPreviewItem;
                    }
                }
                if (uriItem == null)
                {
                    return;
                }

                // Items are appended at background priority on the list box's thread, so the
                // newest item ends up at the bottom.
                m_PictureItemListBox.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action<IUriBasedPreviewItem>(
                (uriItem2) =>
                {
                    ObservableCollection<IPreviewItem> items = PictureItems;
                    if (items != null)
                    {
                        items.Add(uriItem2);
                    }
                }),
                uriItem);
            }
            catch (Exception e)
            {
                log.Exception(e);
            }
        }


        public void OnParserCompleted()
        {
            if (OnFileListFilled != null)
            {
                OnFileListFilled();
            }
        }
        #endregion




        public virtual void Dispose()
        {
            DisposeInstance();
            GC.SuppressFinalize(this);
        }

        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        protected void DisposeInstance()
        {
            if (!m_bDisposed)
            {
                if (m_ListParser != null)
                {
                    // The listener is cleared before the parser is disposed, so no callback
                    // reaches this object during disposal.
                    m_ListParser.SetListener(null);
                    m_ListParser.Dispose();
                }
                m_ListParser = null;

                if (m_PictureItemListBox != null)
                {
                    // Removing with a new delegate works because delegates compare equal by target
                    // and method.
                    m_PictureItemListBox.OnItemTransfer -= new AccordionListbox.AccordionListbox.ItemTransferHandler(m_ListBox_OnItemTransfer);
                    m_PictureItemListBox.RemoveHandler(System.Windows.Controls.Control.MouseDoubleClickEvent, m_ListDoubleClickedEventHandler);
                    // Queued on the list box's dispatcher; the list box is passed as an argument
                    // because the field is set to null before the action runs.
                    m_PictureItemListBox.Dispatcher.BeginInvoke(new Action<ListBox>(
                        (_list) =>
                        {
                            _list.ItemsSource = null;
                        }
                        ), new object[] { m_PictureItemListBox });
                }
                m_PictureItemListBox = null;

                m_ListDoubleClickedEventHandler = null;

                PictureItems = null;
            }
            m_bDisposed = true;
        }

        #endregion

        #region Transferobject

        /// <summary>
        /// Does nothing without a subscriber; the sender must be a ListBoxItem whose content is an
        /// IPreviewItem, and a null TransferObject is dropped without a message.
        /// </summary>
        void m_ListBox_OnItemTransfer(object sender)
        {
            log.Info("PicturesListbox - prepare item trasfer");

            if (OnSendingItem != null)
            {
                ListBoxItem item2 = sender as ListBoxItem;
                if (item2 != null)
                {
                    IPreviewItem item = item2.Content as IPreviewItem;
                    if (item != null)
                    {
                        TransferObject transferObject = TransferObjectFactory.createFromPreviewItem(this, item);

                        if (transferObject != null)
                        {
                            OnSendingItem(transferObject);
                        }
                    }
                }
            }
        }
        private void ListBoxItemDoubleClicked(object sender, RoutedEventArgs e)
        {
            // Walks up from the clicked element to its ListBoxItem; when none is found, null is
            // passed and the transfer is ignored.
            m_ListBox_OnItemTransfer(utils.FindParentItem<ListBoxItem>(e.OriginalSource, m_PictureItemListBox));
        }
        #endregion

        #region IDirParserListener
        /// <summary>
        /// Every URI is reported as one this list can handle.
        /// </summary>
        public bool GuessCanHandleFile(Peru.Uri uri)
        {
            return true;
        }

        #endregion
    }
}
