/*
 * Builds the per-item action controls of the timeline: a styled button and a context-menu entry,
 * each tied to one MainCommands value. Both constructors map the command to a look, a style
 * resource for the button and an icon plus header text for the menu entry. Any command outside the
 * supported set is rejected with ArgumentException. For the split-at-current-position command,
 * IsEnabled is bound to the parent item's IsCursorInsideItemButNoTransition property, and the
 * finalizers clear that binding through the Dispatcher. The menu entry forwards its clicks to the
 * parent item, which it holds only weakly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MovieStudio.Interfaces;
using MovieStudio.Classes;

namespace MovieStudio.TimelinePanel
{
    /// <summary>
    /// Button for one item action; the style picked from the command supplies its visuals, and
    /// UpdateVisualState moves it between visual states from mouse flags given by the caller.
    /// </summary>
    public class ItemActionControl : Button
    {
        /// <summary>
        /// Set only when the constructor actually installed the IsEnabled binding, so the finalizer
        /// knows whether there is one to clear.
        /// </summary>
        bool m_bHasEnabledBinding = false;
        protected bool m_bNeedsCursorInsideItem = false;

        /// <summary>
        /// The initial value is always replaced in the constructor.
        /// </summary>
        private MainCommands m_command = MainCommands.itemdelete;
        public ItemActionControl(MainCommands Command, TimelineBaseItem parentItem)
            : base()
        {
            m_command = Command;

            // Only the commands listed here are accepted; itemeditvideoeffects and itemedittext
            // use style keys that differ from their command names.
            switch (Command)
            {
                case MainCommands.itemSplitAtCurrentPosition:
                    Style = (Style)Application.Current.FindResource("ActionButtonStyles.itemSplitAtCurrentPosition");
                    m_bNeedsCursorInsideItem = true;
                    break;
                case MainCommands.itemstartend:
                    Style = (Style)Application.Current.FindResource("ActionButtonStyles.itemstartend");
                    break;
                case MainCommands.itemcutcommercials:
                    Style = (Style)Application.Current.FindResource("ActionButtonStyles.itemcutcommercials");
                    break;
                case MainCommands.itemeditcoloreffect:
                    Style = (Style)Application.Current.FindResource("ActionButtonStyles.itemeditcoloreffect");
                    break;
                case MainCommands.itemeditvideoeffects:
                    Style = (Style)Application.Current.FindResource("ActionButtonStyles.itemeditalleffects");
                    break;
                case MainCommands.itemeditsharpeneffect:
                    Style = (Style)Application.Current.FindResource("ActionButtonStyles.itemeditsharpeneffect");
                    break;
                case MainCommands.itemeditaudioeffect:
                    Style = (Style)Application.Current.FindResource("ActionButtonStyles.itemeditaudioeffect");
                    break;
                case MainCommands.itemeditsubtitle:
                    Style = (Style)Application.Current.FindResource("ActionButtonStyles.itemeditsubtitle");
                    break;
                case MainCommands.itemdelete:
                    Style = (Style)Application.Current.FindResource("ActionButtonStyles.itemdelete");
                    break;
                case MainCommands.itemrename:
                    Style = (Style)Application.Current.FindResource("ActionButtonStyles.itemrename");
                    break;
                case MainCommands.itemKenBurns:
                    Style = (Style)Application.Current.FindResource("ActionButtonStyles.itemKenBurns");
                    break;
                case MainCommands.itemDurationDlg:
                    Style = (Style)Application.Current.FindResource("ActionButtonStyles.itemDurationDlg");
                    break;
                case MainCommands.itemchangetransitiondlg:
                    Style = (Style)Application.Current.FindResource("ActionButtonStyles.itemchangetransitiondlg");
                    break;
                case MainCommands.itemchangepicturedlg:
                    Style = (Style)Application.Current.FindResource("ActionButtonStyles.itemchangepicturedlg");
                    break;
                case MainCommands.itemedittext:
                    Style = (Style)Application.Current.FindResource("ActionButtonStyles.itemEditTextDlg");
                    break;
                default:
                    throw new ArgumentException("MainCommand not allowed");
            }

            // With a null parent no binding is made, so the split button's IsEnabled is not tied
            // to the cursor position. Otherwise the button is enabled only while the parent's
            // IsCursorInsideItemButNoTransition is true.
            if (parentItem != null && m_bNeedsCursorInsideItem)
            {
                m_bHasEnabledBinding = true;
                Binding binding = new Binding("IsCursorInsideItemButNoTransition");
                binding.Source = parentItem;
                SetBinding(IsEnabledProperty, binding);
            }
        }

        /// <summary>
        /// The finalizer runs on the finalizer thread, while a DependencyObject may only be touched
        /// on its Dispatcher thread. Clearing the binding is therefore queued there, with this
        /// instance passed as the delegate's argument.
        /// </summary>
        ~ItemActionControl()
        {
            if (m_bHasEnabledBinding)
            {
                Dispatcher.BeginInvoke(
                    (Action<ItemActionControl>)((ItemActionControl _itm) =>
                    {
                        BindingOperations.ClearBinding(_itm, IsEnabledProperty);
                    })
                , this);
            }
            m_bHasEnabledBinding = false;
            m_bNeedsCursorInsideItem = false;
        }

        public MainCommands ActionCommand { get { return m_command; } }
        /// <summary>
        /// True only for the split command, whose enabled state follows the cursor position inside
        /// the parent item.
        /// </summary>
        public bool NeedsCursorInsideItem { get { return m_bNeedsCursorInsideItem; } }


        /// <summary>
        /// A disabled control is left in whatever visual state it already has. Pressed needs both
        /// mouse over and mouse down; mouse down without mouse over gives Normal.
        /// </summary>
        public void UpdateVisualState(bool bIsMouseOver, bool bIsMouseDown)
        {
            if (IsEnabled == false)
            {
                return;
            }
            if (bIsMouseOver)
            {
                if (bIsMouseDown)
                {
                    VisualStateManager.GoToState(this, "Pressed", true);
                }
                else
                {
                    VisualStateManager.GoToState(this, "MouseOver", true);
                }
            }
            else
            {
                VisualStateManager.GoToState(this, "Normal", true);
            }
        }

        /// <summary>
        /// Virtual so subclasses can supply a different tooltip; by default it is the command's
        /// display text from GlobalDefines.
        /// </summary>
        public virtual string GetToolTipString()
        {
            return GlobalDefines.GetItemActionCommandString(m_command);
        }

    }

    /// <summary>
    /// Context-menu entry for one item action; it accepts the same command set as ItemActionControl
    /// but shows an icon and header text instead of a button style.
    /// </summary>
    public class ItemActionMenuItem : MenuItem
    {
        protected bool m_bNeedsCursorInsideItem = false;
        private MainCommands m_mainCommand = MainCommands.itemdelete;
        /// <summary>
        /// Weak so the menu entry does not keep the timeline item alive; the click handler checks
        /// whether the item is still there.
        /// </summary>
        WeakReference m_parentItem = null;
        public ItemActionMenuItem(MainCommands mainCommand, TimelineBaseItem parentItem) : base()
        {
            m_mainCommand = mainCommand;

            Style = (Style)Application.Current.FindResource("MenuItemStyle");

            switch (mainCommand)
            {
                case MainCommands.itemSplitAtCurrentPosition:
                    Icon = new Image()
                    {
                        Source = utils.getImageSourceFromResourceFile("/Resources/icon_action_cut_mark.png", true)
                    };
                    m_bNeedsCursorInsideItem = true;
                    break;
                case MainCommands.itemstartend:
                    Icon = new Image()
                    {
                        Source = utils.getImageSourceFromResourceFile("/Resources/icon_action_cut_beginend.png", true)
                    };
                    break;
                case MainCommands.itemcutcommercials:
                    Icon = new Image()
                    {
                        Source = utils.getImageSourceFromResourceFile("/Resources/icon_action_cutcommercials.png", true)
                    };
                    break;
                case MainCommands.itemeditcoloreffect:
                    Icon = new Image()
                    {
                        Source = utils.getImageSourceFromResourceFile("/Resources/icon_action_video_coloreffect.png", true)
                    };
                    break;
                case MainCommands.itemeditsharpeneffect:
                    Icon = new Image()
                    {
                        Source = utils.getImageSourceFromResourceFile("/Resources/icon_action_video_sharpeneffect.png", true)
                    };
                    break;
                case MainCommands.itemeditaudioeffect:
                    Icon = new Image()
                    {
                        Source = utils.getImageSourceFromResourceFile("/Resources/icon_action_audio_effects.png", true)
                    };
                    break;
                case MainCommands.itemeditsubtitle:
                    Icon = new Image()
                    {
                        Source = utils.getImageSourceFromResourceFile("/Resources/icon_action_video_editsubtitle.png", true)
                    };
                    break;
                case MainCommands.itemeditvideoeffects:
                    Icon = new Image()
                    {
                        Source = utils.getImageSourceFromResourceFile("/Resources/icon_action_video_effects.png", true)
                    };
                    break;
                case MainCommands.itemdelete:
                    Icon = new Image()
                    {
                        Source = utils.getImageSourceFromResourceFile("/Resources/icon_delete.png", true)
                    };
                    break;
                case MainCommands.itemrename:
                    Icon = new Image()
                    {
                        Source = utils.getImageSourceFromResourceFile("/Resources/icon_action_rename.png", true)
                    };
                    break;
                case MainCommands.itemKenBurns:
                    Icon = new Image()
                    {
                        Source = utils.getImageSourceFromResourceFile("/Resources/icon_action_kenburns.png", true)
                    };
                    break;
                case MainCommands.itemDurationDlg:
                    Icon = new Image()
                    {
                        Source = utils.getImageSourceFromResourceFile("/Resources/icon_action_duration.png", true)
                    };
                    break;
                case MainCommands.itemchangetransitiondlg:
                    Icon = new Image()
                    {
                        Source = utils.getImageSourceFromResourceFile("/Resources/icon_action_changetransition.png", true)
                    };
                    break;
                case MainCommands.itemchangepicturedlg:
                    Icon = new Image()
                    {
                        Source = utils.getImageSourceFromResourceFile("/Resources/icon_action_changepicture.png", true)
                    };
                    break;
                case MainCommands.itemedittext:
                    Icon = new Image()
                    {
                        Source = utils.getImageSourceFromResourceFile("/Resources/icon_action_edittext.png", true)
                    };
                    break;
                default:
                    throw new ArgumentException("MainCommand not allowed");
            }

            // The header text comes from the same GlobalDefines lookup that the button uses for
            // its tooltip.
            Header = GlobalDefines.GetItemActionCommandString(m_mainCommand);

            // The null check comes after the switch, so an unsupported command throws
            // ArgumentException even when the parent is also null.
            if (parentItem == null)
            {
                throw new ArgumentNullException("Missing parent timeline base item");
            }
            m_parentItem = new WeakReference(parentItem);
            this.Click += ItemClicked;

            // Unlike the button, this entry is guaranteed a non-null parent here, so the binding
            // exists exactly when m_bNeedsCursorInsideItem is true. The finalizer relies on that
            // flag alone.
            if (m_bNeedsCursorInsideItem)
            {
                Binding binding = new Binding("IsCursorInsideItemButNoTransition");
                binding.Source = parentItem;
                SetBinding(IsEnabledProperty, binding);
            }
        }
        /// <summary>
        /// Clears the IsEnabled binding on the Dispatcher thread, since the finalizer thread may
        /// not touch the element. It then drops the click handler and the parent reference.
        /// </summary>
        ~ItemActionMenuItem()
        {
            if (m_bNeedsCursorInsideItem)
            {
                Dispatcher.BeginInvoke(
                    (Action<ItemActionMenuItem>)((ItemActionMenuItem _itm) =>
                    {
                        BindingOperations.ClearBinding(_itm, IsEnabledProperty);
                    })
                , this);
            }
            m_bNeedsCursorInsideItem = false;
            if (m_parentItem != null)
            {
                Click -= ItemClicked;
            }
            m_parentItem = null;
        }

        public MainCommands ActionCommand { get { return m_mainCommand; } }
        public bool NeedsCursorInsideItem { get { return m_bNeedsCursorInsideItem; } }


        /// <summary>
        /// Forwards the click to the parent item if it has not been collected; if it has, the click
        /// does nothing.
        /// </summary>
        private void ItemClicked(object sender, RoutedEventArgs e)
        {
            if (m_parentItem != null)
            {
                TimelineBaseItem parentItem = m_parentItem.Target as TimelineBaseItem;
                if (parentItem != null)
                {
                    parentItem.HandleItemActionClickFromContextMenu(this);
                }
            }
            // Marked handled in every case so the routed Click stops bubbling past this entry.
            e.Handled = true;
        }
    }
}
