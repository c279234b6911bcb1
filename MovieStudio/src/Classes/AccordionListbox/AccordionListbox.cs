/*
 * A ListBox subclass that passes item clicks and item commands on to subscribers through two
 * events. It also cancels the background work of preview items in its bound source, and exposes
 * two dependency properties for a message shown when the list is empty. The message defaults to a
 * localized text. Its visibility starts collapsed, and nothing here changes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using MovieStudio.Classes.AccordionItems;

namespace MovieStudio.Classes.AccordionListbox
{
	public class AccordionListbox : ListBox
	{
	    /// <summary>
	    /// The default comes from DefaultEmptyListMessage once, when the static field is
	    /// registered, so later lookups do not refresh it.
	    /// </summary>
	    public static readonly DependencyProperty EmptyListMessageProperty =
	        DependencyProperty.Register("EmptyListMessage", typeof (string), typeof (AccordionListbox),
	                                    new UIPropertyMetadata(DefaultEmptyListMessage));

	    public static readonly DependencyProperty EmptyListMessageVisibilityProperty =
	        DependencyProperty.Register("EmptyListMessageVisibility", typeof (Visibility), typeof (AccordionListbox),
	                                    new UIPropertyMetadata(Visibility.Collapsed));

		public delegate void ItemTransferHandler(object sender);
		public delegate void ItemActionHandler(object sender, MainCommands command);
		public event ItemTransferHandler OnItemTransfer;
	    public event ItemActionHandler OnItemAction;
		
		public AccordionListbox() : base()
		{
		}

	    public void HandleClickItemEvent(object sender)
		{
			// With no subscriber the click is silently dropped; the same holds for OnItemAction
			// below.
			if (OnItemTransfer != null)
			{
				OnItemTransfer(sender);
			}
		}

	    public void HandleItemActionEvent(object sender, MainCommands command)
        {
            if (OnItemAction != null)
            {
                OnItemAction(sender, command);
            }
        }
		
		/// <summary>
		/// removes the file list from the listbox, if there is one
		/// </summary>
		public void ClearFileList()
		{
			// ItemsSource is left as it is. A null source does nothing, and objects that are not
			// IPreviewItem are skipped.
			if(this.ItemsSource != null) {
				foreach (object obj in this.ItemsSource) {
					if (obj is IPreviewItem) 
					{
						((IPreviewItem)obj).CancelPendingThreads();
					}
				}
			}
		}

        #region EmptyListMessage

        public static string DefaultEmptyListMessage
        {
            get
            {
                // A new DependencyObject lets this static getter test for design mode without an
                // instance, so the designer shows fixed text instead of calling the localization
                // lookup.
                if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                {
                    return "No compatible files.";
                }
                return Ash_Lang2.Interop.Lang._("MovieStudio.AccordionListBox.Message.NoCompatibleFiles",
                                                "No compatible files.");
            }
        }

        [Description("Gets or sets the message text to be displayed if the list is empty.")]
        [Category("Appearance")]
        public string EmptyListMessage
        {
            get { return (string) GetValue(EmptyListMessageProperty); }
            set { SetValue(EmptyListMessageProperty, value); }
        }

        #endregion

        #region EmptyListMessageVisibility

        [Description("Gets or sets the visibility of the EmptyListMessage.")]
        [Category("Appearance")]
        public Visibility EmptyListMessageVisibility
        {
            get { return (Visibility) GetValue(EmptyListMessageVisibilityProperty); }
            set { SetValue(EmptyListMessageVisibilityProperty, value); }
        }

        #endregion
    }
}
