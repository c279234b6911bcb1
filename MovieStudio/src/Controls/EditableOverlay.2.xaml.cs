/*
 * Shows one of three grids for an item: selected, hover or unselected. The mouse enter and leave
 * handlers and the Selected setter update two flags, then call updateEnable, which picks the grid
 * with selection winning over hover. ItemId only stores a number for callers and is -1 until set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using MovieStudio.Classes;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for EditableOverlay.xaml
    /// </summary>
    public partial class EditableOverlay : UserControl
    {
        bool m_bSelected;
        bool m_bMouseOver;
        int m_nId;
		public EditableOverlay()
		{
			this.InitializeComponent();

            // Matches what updateEnable gives with both flags false.
            SelectedGrid.Visibility = System.Windows.Visibility.Hidden;
            HoverGrid.Visibility = System.Windows.Visibility.Hidden;
            UnSelectedGrid.Visibility = System.Windows.Visibility.Visible;

            this.MouseLeave += new System.Windows.Input.MouseEventHandler(EditableOverlay_MouseLeave);
            this.MouseEnter += new System.Windows.Input.MouseEventHandler(EditableOverlay_MouseEnter);

            m_bSelected = false;
            m_bMouseOver = false;
            m_nId = -1;

		}

        void EditableOverlay_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            m_bMouseOver = true;
            updateEnable();
        }

        void EditableOverlay_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            m_bMouseOver = false;
            updateEnable();
        }

        /// <summary>
        /// Selected shows SelectedGrid whatever the mouse does; not selected and under the mouse
        /// shows HoverGrid; neither shows UnSelectedGrid. Hidden keeps each grid's layout space, so
        /// switching doesn't resize the control.
        /// </summary>
        void updateEnable()
        {
            SelectedGrid.Visibility = m_bSelected ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            HoverGrid.Visibility = (!m_bSelected) && m_bMouseOver ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            UnSelectedGrid.Visibility = (!m_bSelected) && (!m_bMouseOver) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        }

        public bool Selected
        {
            get { return m_bSelected; }
            set
            { 
                // Refreshes the grids at once, so selection shows even while the mouse stays
                // still.
                m_bSelected = value;
                updateEnable();
        }
    }

        public int ItemId
        {
            get { return m_nId; }
            set
            {
                m_nId = value;
            }
        }
}
}
