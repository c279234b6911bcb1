/*
 * Shows a popup that lets the user pick a transition effect for one timeline item. When it opens,
 * it hooks global input pre-processing so that Escape or a click outside closes it. On the first
 * opening it also builds a drag-and-drop list box that parses the primary and secondary effects
 * folders. When that list box sends an effect, the popup writes the effect's URI into the item if
 * the item is TransitionItemData, then sets Result to true and closes. The input hook is removed
 * on close and in the finalizer, while the list box is disposed only in the finalizer.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Classes;
using MovieStudio.Classes.AccordionListbox;
using MovieStudio.Classes.TransferItems;
using MovieStudio.Interop.ItemData;
using Peru;
using MovieStudio.Controls;

namespace MovieStudio.Dialogs
{
    public partial class TabContentChangePopup : NonTopMostPopup
    {
        /// <summary>
        /// Tracks whether the input hook is attached, so the hook is never removed twice.
        /// </summary>
        private bool m_bHookRegistered;
        private ItemData m_data;

        private IMultipleFolderDirParser m_TabContentParser;
        private DragDropThemesListBox m_TabContentListBox;
        /// <summary>
        /// Result stays false unless an item is sent from the list; the offsets place the popup
        /// relative to its placement target.
        /// </summary>
        public TabContentChangePopup(ItemData data)
        {
            m_data = data;

            InitializeComponent();

            Result = false;

            m_TabContentParser = null;
            m_TabContentListBox = null;

            VerticalOffset = -350;
            HorizontalOffset = 20;
        }

        /// <summary>
        /// Removes the input hook, then detaches the list box's handlers before disposing it.
        /// </summary>
        ~TabContentChangePopup()
        {
            UnregisterInputHook();

            if (m_TabContentListBox != null)
            {
                m_TabContentListBox.OnFileListFilled -= m_FileListBox_OnListFilled;
                m_TabContentListBox.OnSendingItem -= m_FileListBox_OnSendingItem;

                m_TabContentListBox.Dispose();
            }

            m_TabContentListBox = null;
            m_TabContentParser = null;
        }

        /// <summary>
        /// Watches all application input while the popup is open. Escape on PreviewKeyDown closes
        /// the popup and cancels the key. A MouseDown while the pointer is not over the popup also
        /// closes it and cancels the click, so that click is not processed further.
        /// </summary>
        private void OnPreProcessInputEvent(object sender, PreProcessInputEventArgs e)
        {
            if (e.StagingItem.Input.RoutedEvent.Name == "PreviewKeyDown")
            {
                KeyEventArgs kea = e.StagingItem.Input as KeyEventArgs;
                if (kea != null && IsOpen && (kea.Key == Key.Escape))
                {
                    IsOpen = false;
                    kea.Handled = true;
                    e.Cancel();
                }
            }
            else if (e.StagingItem.Input.RoutedEvent.Name == "MouseDown")
            {
                if (IsOpen && !IsMouseOver)
                {
                    IsOpen = false;
                    e.StagingItem.Input.Handled = true;
                    e.Cancel();
                }
            }
        }

        public ItemData Item
        {
            get
            {
                return m_data;
            }
        }
        public bool Result
        {
            get;
            set;
        }
        /// <summary>
        /// Hides the base property so the layout can follow it. With transparency on, a 3-pixel
        /// right and bottom margin makes room for the PopupDropShadowStyle effect; with it off, the
        /// margin is zero and the effect is removed.
        /// </summary>
        public new bool AllowsTransparency
        {
            get
            {
                return base.AllowsTransparency;
            }
            set
            {
                base.AllowsTransparency = value;

                if (value)
                {
                    SubMenu.Margin = new Thickness(0, 0, 3, 3);
                    SubMenu.SnapsToDevicePixels = true;

                    SubMenuBorder.Effect = (System.Windows.Media.Effects.Effect)FindResource("PopupDropShadowStyle");
                }
                else
                {
                    SubMenu.Margin = new Thickness(0, 0, 0, 0);
                    SubMenu.SnapsToDevicePixels = false;
                    SubMenuBorder.Effect = null;
                }
            }
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);

            // The hook is attached through the dispatcher, and the flag is set with it so that
            // UnregisterInputHook knows to remove it.
            Dispatcher.Invoke(new Action(() =>
            {
                InputManager.Current.PreProcessInput += OnPreProcessInputEvent;
                m_bHookRegistered = true;
            }));


            // The list box and parser are built only on the first opening; later openings reuse
            // the list that was already parsed.
            if (m_TabContentListBox == null)
            {
                m_TabContentParser = new ThemesEffectsOverlayParser();
                m_TabContentListBox = new DragDropThemesListBox(TabContentListbox, m_TabContentParser, Interop.ThemeTypes.tt_Transition);
                m_TabContentListBox.OnFileListFilled += m_FileListBox_OnListFilled;
                m_TabContentListBox.OnSendingItem += m_FileListBox_OnSendingItem;

                // Registers the effects folder pair as transition sources before parsing starts.
                m_TabContentListBox.addUriPair(MainWindow.Instance.GetEffectsPrimaryFolder(), MainWindow.Instance.GetEffectsSecondaryFolder(), ThemesEffectsOverlayParser.ParserType.pt_Effects_Transitions);

                m_TabContentListBox.StartParsing();
            }
        }

        public void m_FileListBox_OnListFilled()
        {
        }

        private void UnregisterInputHook()
        {
            if (!m_bHookRegistered)
                return;
            // The flag is cleared before the dispatcher call, so a repeated call returns early.
            m_bHookRegistered = false;

            Dispatcher.Invoke(new Action(() =>
            {
                InputManager.Current.PreProcessInput -= OnPreProcessInputEvent;
            }));
        }

        protected override void OnClosed(EventArgs e)
        {
            UnregisterInputHook();

            base.OnClosed(e);
        }

        /// <summary>
        /// Only an EffectXmlItemTransferObject carries an effect URI, and it is applied only when
        /// the item is TransitionItemData. Result is set and the popup closes for any sent item.
        /// </summary>
        private void m_FileListBox_OnSendingItem(TransferObject ddo)
        {
            // hide this popup when we move a file!
            {
                EffectXmlItemTransferObject eto = ddo as EffectXmlItemTransferObject;
                if (eto != null)
                {
                    Peru.Uri uri = eto.effectXml.GetEffectUri();

                    TransitionItemData td = m_data as TransitionItemData;
                    if (td != null)
                    {
                        td.URI = uri;
                    }
                }
            }

            Result = true;
            IsOpen = false;
        }

        private void Popup_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Closes on Escape through the popup's own key event, alongside the global input hook.
            if ((e.Key == Key.Escape) && IsOpen)
            {
                IsOpen = false;
            }
        }
    }
}
