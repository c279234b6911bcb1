/*
 * An overlay inside an accordion list item that forwards image clicks. On Loaded it finds the
 * enclosing AccordionListbox; on left mouse up it finds the ListBoxItem holding the clicked
 * element and passes it to that list's click handler. Clicks before Loaded, or with no enclosing
 * list or item, do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using MovieStudio.Classes;
using MovieStudio.Classes.AccordionListbox;
using MovieStudio.SubPanels.Library.Tabs;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for ClickOverlay.xaml
    /// </summary>
    public partial class ClickOverlay : UserControl
    {
        AccordionListbox m_AccordionListbox;

		public ClickOverlay()
		{
            m_AccordionListbox = null;

			InitializeComponent();

            this.Loaded += new System.Windows.RoutedEventHandler(ClickOverlay_Loaded);
		}

        void ClickOverlay_Loaded(object sender, RoutedEventArgs e)
        {
            // Done at Loaded because before then the control isn't yet placed in the tree, so no
            // parent could be found.
            m_AccordionListbox = utils.FindParentItem<AccordionListbox>(this);

        }

        private void image_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (m_AccordionListbox != null)
            {
                DependencyObject dpObj = sender as DependencyObject;

                if (dpObj != null)
                {
                    ListBoxItem item = utils.FindParentItem<ListBoxItem>(dpObj);

                    if (item != null)
                    {
                        m_AccordionListbox.HandleClickItemEvent(item);
                    }

                }
            }
        }
    }


}
