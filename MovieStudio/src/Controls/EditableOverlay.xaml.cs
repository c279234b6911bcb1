/*
 * Overlay that shows exactly one of three grids: the selected grid while Selected is true,
 * otherwise the hover grid while the mouse is over it, and otherwise the unselected grid. Mouse
 * enter and leave, and the Selected setter, update the two flags and call UpdateEnable to
 * recompute visibility. ItemId is a plain value slot starting at -1 that the control itself never
 * reads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for EditableOverlay.xaml
    /// </summary>
    public partial class EditableOverlay : UserControl
    {
        public EditableOverlay()
        {
            InitializeComponent();

            //
            //  initial state: only the unselected grid is visible
            //
            this.SelectedGrid.Visibility = Visibility.Hidden;
            this.HoverGrid.Visibility = Visibility.Hidden;
            this.UnSelectedGrid.Visibility = Visibility.Visible;

            //
            //  init the events
            //
            this.MouseLeave += new MouseEventHandler(EditableOverlay_MouseLeave);
            this.MouseEnter += new MouseEventHandler(EditableOverlay_MouseEnter);

            // The flags start false to match the initial visibility set above.
            m_bSelected = false;
            m_bMouseOver = false;
            m_nId = -1;
        }

        //
        //  events
        //
        void EditableOverlay_MouseEnter(object sender, MouseEventArgs e)
        {
            m_bMouseOver = true;
            this.UpdateEnable();
        }

        void EditableOverlay_MouseLeave(object sender, MouseEventArgs e)
        {
            m_bMouseOver = false;
            this.UpdateEnable();
        }

        //
        //  private methods
        //
        private void UpdateEnable()
        {
            // Selection wins over hover. While the control is selected, hovering changes nothing
            // on screen, and the hover grid returns if the mouse is still over the control when
            // Selected turns false.
            this.SelectedGrid.Visibility = m_bSelected ? Visibility.Visible : Visibility.Hidden;
            this.HoverGrid.Visibility = !m_bSelected && m_bMouseOver ? Visibility.Visible : Visibility.Hidden;
            this.UnSelectedGrid.Visibility = !m_bSelected && !m_bMouseOver ? Visibility.Visible : Visibility.Hidden;
        }

        //
        //  properties
        //
        public bool Selected
        {
            get
            {
                return m_bSelected;
            }

            set
            {
                m_bSelected = value;
                this.UpdateEnable();
            }
        }

        public int ItemId
        {
            get
            {
                return m_nId;
            }

            set
            {
                m_nId = value;
            }
        }

        //
        //  Attributes
        //
        private bool m_bSelected;
        private bool m_bMouseOver;
        private int m_nId;
    }
}
