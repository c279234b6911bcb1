/*
 * Provides a ListBox for preview items with two bindable properties for a message shown when the
 * list is empty, an item-transfer event raised through HandleClickItemEvent, and ClearFileList.
 * ClearFileList cancels pending preview loading for every IPreviewItem in ItemsSource without
 * removing any item.
 */
using System.Windows.Controls;
using MovieStudio.Classes.AccordionItems;
using System.Windows;
using MovieStudio.Interop.Timeline;
using System.Windows.Automation.Peers;
using Ash_Lang2.Interop;

namespace MovieStudio.Classes.AccordionListbox
{
    public class AccordionListbox : ListBox
    {
        /// <summary>
        /// The default message is read once, when this static field is initialised, so it uses the
        /// language active at that moment.
        /// </summary>
        public static readonly DependencyProperty EmptyListMessageProperty = DependencyProperty.Register("EmptyListMessage", typeof (string), typeof (AccordionListbox), new UIPropertyMetadata(DefaultEmptyListMessage));
        /// <summary>
        /// Hidden by default; something outside the control must set it to Visible.
        /// </summary>
        public static readonly DependencyProperty EmptyListMessageVisibilityProperty = DependencyProperty.Register("EmptyListMessageVisibility", typeof (Visibility), typeof (AccordionListbox), new UIPropertyMetadata(Visibility.Collapsed));

        public delegate void ItemTransferHandler(object sender);
        public event ItemTransferHandler OnItemTransfer;

        public void HandleClickItemEvent(object sender)
        {
            if (OnItemTransfer != null)
            {
                OnItemTransfer(sender);
            }
        }

        public static string DefaultEmptyListMessage
        {
            get
            {
                // In the designer the fixed English text is returned without calling the language
                // manager.
                if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                {
                    return "No compatible files.";
                }
                else
                {
                    return Lang._("MovieStudio.AccordionListBox.Message.NoCompatibleFiles", "No compatible files.");
                }
            }
        }

        
        [System.ComponentModel.Description("Gets or sets the message text to be displayed if the list is empty.")]
        [System.ComponentModel.Category("Appearance")]
        public string EmptyListMessage
        {
            get { return (string)GetValue(EmptyListMessageProperty); }
            set { SetValue(EmptyListMessageProperty, value); }
        }

        
        [System.ComponentModel.Category("Appearance")]
        [System.ComponentModel.Description("Gets or sets the visibility of the EmptyListMessage.")]
        public Visibility EmptyListMessageVisibility
        {
            get { return (Visibility)GetValue(EmptyListMessageVisibilityProperty); }
            set { SetValue(EmptyListMessageVisibilityProperty, value); }
        }

        /// <summary>
        /// Only calls CancelPendingThreads on each item; the items stay in ItemsSource, and entries
        /// that are not preview items are skipped.
        /// </summary>
        public void ClearFileList()
        {
            if (ItemsSource != null)
            {
                foreach (object listitem in ItemsSource)
                {
                    if (listitem is IPreviewItem)
                    {
                        ((IPreviewItem)listitem).CancelPendingThreads();
                    }
                }
            }
        }
    }
}
