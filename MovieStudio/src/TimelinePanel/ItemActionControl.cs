/*
 * Two controls that represent a timeline item action: ItemActionControl is a styled button, and
 * ItemActionMenuItem is a context menu entry with an icon and a localized header. Both map a
 * MainCommands value to their appearance. For split-at-current-position they bind IsEnabled to the
 * parent item's IsCursorInsideItem, so that action is enabled only while that property is true.
 * The menu item holds its parent weakly and forwards clicks to
 * HandleItemActionClickFromContextMenu. Both finalizers post a binding clear to the dispatcher.
 */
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
	public class ItemActionControl : Button
    {
        public ItemActionControl(MainCommands Command, TimelineBaseItem parentItem)
        {
            m_command = Command;
            // Each listed command selects its style from application resources; commands not
            // listed keep the default button style. Only itemSplitAtCurrentPosition needs the
            // cursor inside the item.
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

            // The binding is made only when there is a parent; TransitionItemActionControl passes
            // null and so never gets one.
            if (parentItem != null && m_bNeedsCursorInsideItem)
            {
                m_bHasEnabledBinding = true;
                Binding b = new Binding("IsCursorInsideItem");
                b.Source = parentItem;
                this.SetBinding(IsEnabledProperty, b);
            }
        }

        ~ItemActionControl()
        {
			// Clear the dependency source binding
			if (m_bHasEnabledBinding)
			{
				// The clear is queued to the dispatcher because finalizers run on the finalizer
				// thread, not the UI thread.
				this.Dispatcher.BeginInvoke(
					(Action<ItemActionControl>)delegate(ItemActionControl _itm)
						{
							BindingOperations.ClearBinding(_itm, IsEnabledProperty);
						}, this);
			}
			
			m_bHasEnabledBinding = false;
            m_bNeedsCursorInsideItem = false;
        }

		/// <summary>
		/// Records that IsEnabled was bound, so the finalizer knows to clear the binding.
		/// </summary>
		private bool m_bHasEnabledBinding = false;
		/// <summary>
		/// Protected so that a subclass can change the value after base construction, as
		/// TransitionItemActionControl does.
		/// </summary>
		protected bool m_bNeedsCursorInsideItem = false;
        private MainCommands m_command;

        /// <summary>
        /// A disabled button keeps its current state. Otherwise, mouse over with the button down
        /// goes to Pressed, mouse over alone goes to MouseOver, and anything else goes to Normal,
        /// each with transitions.
        /// </summary>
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

        public bool NeedsCursorInsideItem
        {
            get { return this.m_bNeedsCursorInsideItem; }
        }

        public virtual string GetToolTipString()
        {
            // The default tooltip is the command's display string; subclasses may override it.
            return GlobalDefines.GetItemActionCommandString(m_command);
        }
    }

	#region ItemActionMousePopup
	public class ItemActionMenuItem : MenuItem
	{
		protected bool m_bNeedsCursorInsideItem;

		/// <summary>
		/// Unlike the button, this constructor throws for an unlisted command and for a null
		/// parent.
		/// </summary>
		public ItemActionMenuItem(MainCommands mainCommand, TimelineBaseItem parentItem)
		{
			m_mainCommand = mainCommand;

			Style = (Style)Application.Current.FindResource( "MenuItemStyle" );
			
			switch (mainCommand)
    		{
		    	case MainCommands.itemsplitting:
				    this.Icon = new Image { Source =  utils.getImageSourceFromResourceFile("/Resources/icon_action_cut_mark.png", true) };
		      	break;

		    	case MainCommands.itemstartend:
				    this.Icon = new Image { Source =  utils.getImageSourceFromResourceFile("/Resources/icon_action_cut_beginend.png", true) };
				break;
		    	
        		case MainCommands.itemSplitAtCurrentPosition:
				    this.Icon = new Image { Source =  utils.getImageSourceFromResourceFile("/Resources/icon_action_cut_mark.png", true) };
			        m_bNeedsCursorInsideItem = true;
				break;

		    	case MainCommands.itemaddeffect:
					this.Icon = new Image { Source =  utils.getImageSourceFromResourceFile("/Resources/icon_action_video_effects.png", true) };
		    	break;

		    	case MainCommands.itemdelete:
					this.Icon = new Image { Source =  utils.getImageSourceFromResourceFile("/Resources/icon_action_delete.png", true) };
		    	break;
		    	
		    	case MainCommands.itemKenBurns:
					this.Icon = new Image { Source =  utils.getImageSourceFromResourceFile("/Resources/icon_action_kenburns.png", true) };
				break;
				
		    	case MainCommands.itemDurationDlg:
					this.Icon = new Image { Source =  utils.getImageSourceFromResourceFile("/Resources/icon_action_duration.png", true) };
				break;
				
				default:
				// Any other command is rejected, so only the seven listed actions can appear in
				// the menu.
				throw new ArgumentException("MainCommand not allowed");
    		}
			
			Header = GlobalDefines.GetItemActionCommandString(m_mainCommand);

			// Checked after the icon and header are set, so an invalid command is reported before
			// a missing parent.
			if (null == parentItem)
			{
				throw new ArgumentNullException("Missing parent timeline base item");
			}
			// Held weakly so the menu item does not keep a deleted timeline item alive.
			m_parentItem = new WeakReference(parentItem);
			Click += new RoutedEventHandler(ItemClicked);

			// binding	
        	if( m_bNeedsCursorInsideItem )
        	{
		    	// Same rule as the button: enabled only while the parent's IsCursorInsideItem is
		    	// true.
		    	Binding binding = new Binding("IsCursorInsideItem");
        	    binding.Source = parentItem;
	    	    SetBinding(MenuItem.IsEnabledProperty, binding);
        	}
		}
		
		~ItemActionMenuItem()
		{
        	if( m_bNeedsCursorInsideItem )
        	{
        	    // Passes the item as the argument so the binding is cleared on the UI thread.
        	    this.Dispatcher.BeginInvoke(new Action<ItemActionMenuItem>((_itm) => BindingOperations.ClearBinding(_itm, MenuItem.IsEnabledProperty)), new object[] { this });
			}
			
			m_bNeedsCursorInsideItem = false;
			
			if (m_parentItem != null)
			{
				Click -= new RoutedEventHandler(ItemClicked);
			}
			
			m_parentItem = null;
		}

        public MainCommands ActionCommand
		{
      		get 
        	{
            	return m_mainCommand;
			}
    	}

        public bool NeedsCursorInsideItem
		{
      		get 
      	    {
            	return m_bNeedsCursorInsideItem;
			}
    	}

		/// <summary>
		/// Does nothing if the parent has been collected; either way the event is marked handled so
		/// it stops routing further.
		/// </summary>
		private void ItemClicked(object sender, RoutedEventArgs e)
		{
			if (m_parentItem != null)
			{
				TimelineBaseItem parentItem = m_parentItem.Target as TimelineBaseItem;
				if (parentItem != null)
				{
					parentItem.HandleItemActionClickFromContextMenu( this );
				}
			}

			e.Handled = true;
		}

		private MainCommands m_mainCommand;

		private WeakReference m_parentItem;
	}
	
	#endregion
}
