using System;
using System.Windows;
using System.Windows.Controls;
using Ash_Lang2.Interop;
using Peru;
using System.Windows.Interactivity;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using System.Windows.Data;
using MovieStudio.Classes;

namespace MovieStudio.TimelinePanel
{
	/// <summary>
	/// Timeline button for one item action; the command picks the style and whether the button
	/// depends on the cursor position.
	/// </summary>
	public class ItemActionControl : Button
    {
        public ItemActionControl(MainCommands Command, TimelineBaseItem parentItem)
        {
            m_command = Command;
            switch (Command)
            {
                case MainCommands.itemsplitting:
                    this.Style = (Style)App.Current.FindResource("ActionButtonStyles.itemsplitting");
                    break;
                case MainCommands.itemstartend:
                    this.Style = (Style)App.Current.FindResource("ActionButtonStyles.itemstartend");
                    break;
                case MainCommands.itemSplitAtCurrentPosition:
                    this.Style = (Style)App.Current.FindResource("ActionButtonStyles.itemSplitAtCurrentPosition");
                    // Only split-at-position needs the cursor inside the item; the flag drives the
                    // enabled binding below.
                    m_bNeedsCursorInsideItem = true;
                    break;
                case MainCommands.itemaddeffect:
                    this.Style = (Style)App.Current.FindResource("ActionButtonStyles.itemaddeffect");
                    break;
                case MainCommands.itemdelete:
                    this.Style = (Style)App.Current.FindResource("ActionButtonStyles.itemdelete");
                    break;
                case MainCommands.itemDurationDlg:
                    this.Style = (Style)App.Current.FindResource("ActionButtonStyles.itemDurationDlg");
                    break;
                case MainCommands.itemKenBurns:
                    this.Style = (Style)App.Current.FindResource("ActionButtonStyles.itemKenBurns");
                    break;
            }

            // Without a parent item there is nothing to bind to, so the button stays enabled as
            // set by its style.
            if (parentItem != null && m_bNeedsCursorInsideItem)
            {
                m_bHasEnabledBinding = true;
                Binding b = new Binding("IsCursorInsideItem");
                b.Source = parentItem;
                this.SetBinding(IsEnabledProperty, b);
            }
        }

        /// <summary>
        /// Finalizers run on the GC thread, so the binding is cleared through the control's
        /// dispatcher rather than directly.
        /// </summary>
        ~ItemActionControl()
        {
			// Clear the dependency source binding
			if (m_bHasEnabledBinding)
			{
				this.Dispatcher.BeginInvoke(
					(Action<ItemActionControl>)delegate(ItemActionControl _itm)
						{
							BindingOperations.ClearBinding(_itm, IsEnabledProperty);
						}, this);
			}
			
			m_bHasEnabledBinding = false;
            m_bNeedsCursorInsideItem = false;
        }

		private bool m_bHasEnabledBinding = false;
		protected bool m_bNeedsCursorInsideItem = false;
        private MainCommands m_command;

        public void UpdateVisualState(bool bIsMouseOver, bool bIsMouseDown)
        {
            if (!this.IsEnabled)
                return;

            if (bIsMouseOver)
            {
                if (bIsMouseDown)
                    VisualStateManager.GoToState(this, "Pressed", true);
                else
                    VisualStateManager.GoToState(this, "MouseOver", true);
            }
            else
            {
                VisualStateManager.GoToState(this, "Normal", true);
            }
        }

        public MainCommands ActionCommand
        {
            get { return this.m_command; }
        }

        /// <summary>
        /// Callers can read this to know the action only applies while the cursor is inside the
        /// item.
        /// </summary>
        public bool NeedsCursorInsideItem
        {
            get { return this.m_bNeedsCursorInsideItem; }
        }

        /// <summary>
        /// Virtual so subclasses can supply a tooltip other than the command's generic text.
        /// </summary>
        public virtual string GetToolTipString()
        {
            return GlobalDefines.GetItemActionCommandString(m_command);
        }
    }
}
