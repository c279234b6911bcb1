/*
 * A pair of toggle-button groups for picking vertical (top, middle, bottom) and horizontal (left,
 * center, right) alignment, one button checked per axis. The Align property maps its fractional
 * values onto buttons, and clicking a button sets that axis to 0, 0.5 or 1 and raises
 * OnAlignChanged with the whole alignment. Setting Align in code updates the buttons but raises no
 * event, so only user clicks are reported.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MovieStudio.Interop.ItemData;


namespace MovieStudio.Controls
{
    public partial class AlignmentControl : System.Windows.Controls.UserControl
    {
        public delegate void AlignChangedHandler(MovieStudioAlign align);

        public event AlignChangedHandler OnAlignChanged;

        MovieStudioAlign m_Align = new MovieStudioAlign(0, 0);

        public AlignmentControl()
        {
            InitializeComponent();

            // Once loaded, the buttons are synced to the Align value that is current at that
            // moment.
            Loaded += new RoutedEventHandler(AlignmentControl_Loaded);
        }

        void AlignmentControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateButtons();
        }

        public MovieStudioAlign Align
        {
            get { return m_Align; }
            set
            {
                m_Align = value;
                UpdateButtons();
            }
        }

        #region private helpers
        private void UpdateButtons()
        {
            // determine alignment button selection configuration

            // vxx
            if (m_Align.vAlign > 0.75)
            {
                UpdateVerticalButton(btnBottom);
            }
            else if (m_Align.vAlign > 0.25)
            {
                UpdateVerticalButton(btnMiddle);
            }
            else if (m_Align.vAlign <= 0.25)
            {
                UpdateVerticalButton(btnTop);
            }

            // hxx
            if (m_Align.hAlign > 0.75)
            {
                UpdateHorizontalButton(btnLeft);
            }
            else if (m_Align.hAlign > 0.25)
            {
                UpdateHorizontalButton(btnCenter);
            }
            else if (m_Align.hAlign <= 0.25)
            {
                UpdateHorizontalButton(btnRight);
            }
        }
        #endregion

        #region private controls

        private void AlignmentControlButton_Click(object sender, RoutedEventArgs e)
        {
            bool vertical = false;
            ToggleButton selBtn = null;
            // Vertical buttons are checked first, and a vertical click returns before the
            // horizontal branch, so one click changes only one axis.
            if (sender == btnTop)
            {
                m_Align.vAlign = 0.0;

                vertical = true;
                selBtn = btnTop;
            }
            else if (sender == btnMiddle)
            {
                m_Align.vAlign = 0.5;

                vertical = true;
                selBtn = btnMiddle;
            }
            else if (sender == btnBottom)
            {
                m_Align.vAlign = 1.0;

                vertical = true;
                selBtn = btnBottom;
            }

            if (vertical)
            {
                UpdateVerticalButton(selBtn);
                
                if (OnAlignChanged != null)
                    OnAlignChanged(m_Align);

                return;
            }

            // horz ...
            if (sender == btnRight)
            {
                m_Align.hAlign = 0; // Right
                selBtn = btnRight;
            }
            else if (sender == btnCenter)
            {
                m_Align.hAlign = 0.5; // Center
                selBtn = btnCenter;
            }
            else if (sender == btnLeft)
            {
                m_Align.hAlign = 1.0; // left
                selBtn = btnLeft;
            }
            // selBtn remains null if the sender matches none of the six buttons.
            UpdateHorizontalButton(selBtn);
            if (OnAlignChanged != null)
                OnAlignChanged(m_Align);
        }

        ToggleButton m_selectedBtnV = null;
        ToggleButton m_selectedBtnH = null;
        #endregion

        /// <summary>
        /// Unchecks the previously selected vertical button before checking the new one, so only
        /// one button per axis is checked.
        /// </summary>
        private void UpdateVerticalButton(ToggleButton newSelectedButton)
        {
            if (m_selectedBtnV != null)
            {
                m_selectedBtnV.IsChecked = false;
            }

            m_selectedBtnV = newSelectedButton;

            if (m_selectedBtnV != null)
            {
                if (m_selectedBtnV.IsChecked == false || m_selectedBtnV.IsChecked == null)
                {
                    m_selectedBtnV.IsChecked = true;
                }   
            }
        }

        private void UpdateHorizontalButton(ToggleButton newSelectedButton)
        {
            if (m_selectedBtnH != null)
            {
                m_selectedBtnH.IsChecked = false;
            }

            // Writes the selected button's tooltip and the hAlign value to the console on every
            // horizontal selection.
            System.Console.WriteLine("-> Selected: " + newSelectedButton.ToolTip.ToString() + " @ " + m_Align.hAlign.ToString("N1"));

            m_selectedBtnH = newSelectedButton;

            if (m_selectedBtnH != null)
            {
                if (m_selectedBtnH.IsChecked == false || m_selectedBtnH.IsChecked == null)
                {
                    m_selectedBtnH.IsChecked = true;
                }
            }
        }
    }

    public class AlignmentControlButton : ToggleButton
    {
        public AlignmentControlButton()
        {

        }

        /// <summary>
        /// A checked button ignores further clicks, so the user can never uncheck the selection;
        /// buttons are unchecked only by the Update*Button methods.
        /// </summary>
        protected override void OnToggle()
        {
            if (IsChecked == false || IsChecked == null)
            {
                base.OnToggle();
            }
        }
    }
}
