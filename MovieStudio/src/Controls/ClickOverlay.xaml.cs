/*
 * Passes left-button clicks on its image to the enclosing AccordionListbox, along with the
 * ListBoxItem that holds the clicked element. The list box is looked up once, when the control is
 * loaded into the tree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using MovieStudio.Classes;
using MovieStudio.Classes.AccordionListbox;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for ClickOverlay.xaml
    /// </summary>
    public partial class ClickOverlay : UserControl
    {
        /// <summary>
        /// Stays null when the overlay is not inside an AccordionListbox; clicks are then ignored.
        /// </summary>
        AccordionListbox m_AccordionListbox;
        public ClickOverlay()
        {
            m_AccordionListbox = null;
            InitializeComponent();
            Loaded += ClickOverlay_Loaded;
        }

        void ClickOverlay_Loaded(object sender, RoutedEventArgs e)
        {
            // Looked up on Loaded, not in the constructor, because only then is the control placed
            // in its parents' tree.
            m_AccordionListbox = utils.FindParentItem<AccordionListbox>(this, null);
        }

        private void image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (m_AccordionListbox != null)
            {
                DependencyObject obj = sender as DependencyObject;
                if (obj != null)
                {
                    // Walks up from the clicked element to its ListBoxItem; a click outside any
                    // item is ignored.
                    ListBoxItem item = utils.FindParentItem<ListBoxItem>(obj, null);
                    if (item != null)
                    {
                        m_AccordionListbox.HandleClickItemEvent(item);
                    }
                }
            }
        }
    }
}
