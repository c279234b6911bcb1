/*
 * Shows alignment as two groups of toggle buttons, one vertical (top, middle, bottom) and one
 * horizontal, kept in step with a MovieStudioAlign value. Setting Align, or loading the control,
 * maps the stored fractions onto one checked button per group through UpdateButtons. A click goes
 * the other way: it writes 0, 0.5 or 1 into the matching fraction, checks that button and raises
 * OnAlignChanged with the updated value. Each group remembers its checked button in its own field,
 * so the helper can uncheck that button before it checks the new one.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

using MovieStudio.Interop.ItemData;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaktionslogik für AlignmentControl.xaml
    /// </summary>
    public partial class AlignmentControl : System.Windows.Controls.UserControl
    {
        public AlignmentControl()
        {
            InitializeComponent();
            // Without this call, the default alignment of (0, 0) would leave no button checked
            // until Align is first set.
            Loaded += new RoutedEventHandler(AlignmentControl_Loaded);
        }

        void AlignmentControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateButtons();
        }

        private MovieStudioAlign m_Align = new MovieStudioAlign(0, 0);

        public MovieStudioAlign Align
        {
            get { return m_Align; }
            set
            {
                m_Align = value;
                UpdateButtons();
            }
        }

        /// <summary>
        /// Maps each fraction to a button by thresholds: above 0.75 is bottom, above 0.25 up to
        /// 0.75 is middle, and 0.25 or less is top, so a vAlign of 0.6 checks btnMiddle. A NaN
        /// value matches no branch and leaves that group unchanged.
        /// </summary>
        private void UpdateButtons()
        {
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

            // Horizontal uses the same thresholds, with high values on btnLeft and low values on
            // btnRight, which matches the click handler, where btnLeft writes 1 and btnRight
            // writes 0.
            if (m_Align.hAlign > 0.75)
            {
                UpdateHorizontalButton(btnLeft);
            }
            else if(m_Align.hAlign > 0.25)
            {
                UpdateHorizontalButton(btnCenter);
            }
            else if (m_Align.hAlign <= 0.25)
            {
                UpdateHorizontalButton(btnRight);
            }
        }

        /// <summary>
        /// Vertical buttons are tested first and return right after raising the event, so one click
        /// changes only one fraction.
        /// </summary>
        private void AlignmentControlButton_Click(object sender, RoutedEventArgs e)
        {
            bool bVertical = false;
            ToggleButton selectedButton = null;

            if (sender == btnTop)
            {
                m_Align.vAlign = 0;
                bVertical = true;
                selectedButton = btnTop;
            } 
            else if (sender == btnMiddle)
            {
                m_Align.vAlign = 0.5;
                bVertical = true;
                selectedButton = btnMiddle;
            }
            else if (sender == btnBottom)
            {
                m_Align.vAlign = 1;
                bVertical = true;
                selectedButton = btnBottom;
            }

            if (bVertical)
            {
                UpdateVerticalButton(selectedButton);
                if (OnAlignChanged != null)
                {
                    OnAlignChanged(m_Align);
                }
                return;
            }

            if (sender == btnRight)
            {
                m_Align.hAlign = 0;
                selectedButton = btnRight;
            }            
            else if (sender == btnCenter)
            {
                m_Align.hAlign = 0.5;
                selectedButton = btnCenter;
            }
            else if (sender == btnLeft)
            {
                m_Align.hAlign = 1;
                selectedButton = btnLeft;
            }

            UpdateHorizontalButton(selectedButton);
            
            if (OnAlignChanged != null)
            {
                OnAlignChanged(m_Align);
            }
        }
                      

        /// <summary>
        /// Subscribers receive the whole alignment, both fractions, and not just the one that the
        /// click changed.
        /// </summary>
        public delegate void AlignChangedHandler(MovieStudioAlign align);

        new public event AlignChangedHandler OnAlignChanged;

        ToggleButton m_selectedBtnV = null;
        /// <summary>
        /// Unchecks the previous vertical choice before checking the new one, so this helper leaves
        /// at most one button of the group checked; passing the same button again unchecks it and
        /// then checks it again.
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
                if (m_selectedBtnV.IsChecked == false)
                {
                    m_selectedBtnV.IsChecked = true;
                }
            }
        }

        ToggleButton m_selectedBtnH = null;
        /// <summary>
        /// Horizontal twin of UpdateVerticalButton with its own remembered button, so the two
        /// groups never clear each other's selection.
        /// </summary>
        private void UpdateHorizontalButton(ToggleButton newSelectedButton)
        {
            if (m_selectedBtnH != null)
            {
                m_selectedBtnH.IsChecked = false;
            }

            m_selectedBtnH = newSelectedButton;

            if (m_selectedBtnH != null)
            {
                if (m_selectedBtnH.IsChecked == false)
                {
                    m_selectedBtnH.IsChecked = true;
                }
            }
        }

      
    }
}
