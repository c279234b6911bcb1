/*
 * Strip of four toggle buttons for choosing how video items are shown: small, large, list or
 * detailed. m_ViewStyle holds the choice and m_selectedBtn holds the one checked button.
 * UpdateButton unchecks the old button and checks the new one, so only one stays checked. Clicks
 * update both and raise OnViewStyleChanged, while setting SelectedStyle only syncs the buttons and
 * raises nothing. The static helpers map a style to template names.
 */
using MovieStudio.Classes;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for ViewSelectorControl.xaml
    /// </summary>
    public partial class ViewSelectorControl : UserControl
    {

        public enum ViewStyle
        {
            vs_smallitem = 0,
            vs_largeitem = 1,
            vs_list = 2,
            vs_detailed = 3
        };

        /// <summary>
        /// Detailed is the starting style.
        /// </summary>
        ViewStyle m_ViewStyle = ViewStyle.vs_detailed;

        public ViewSelectorControl()
        {
            m_ViewStyle = ViewStyle.vs_detailed;

            InitializeComponent();
            Loaded += new RoutedEventHandler(ViewSelectorControl_Loaded);
        }

        /// <summary>
        /// Checks the button for the current style once the control has loaded.
        /// </summary>
        void ViewSelectorControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateButtons();
        }

        public ViewStyle SelectedStyle
        {
            get
            {
                return m_ViewStyle;
            }

            // Setting the style from code does not raise OnViewStyleChanged.
            set
            {
                m_ViewStyle = value;

                UpdateButtons();
            }
        }

        void UpdateButtons()
        {

            switch(m_ViewStyle)
            {
                case ViewStyle.vs_smallitem:
                    {
                        UpdateButton(btnSmall);

                        break;
                    }

                case ViewStyle.vs_largeitem:
                    {
                        UpdateButton(btnLarge);

                        break;
                    }

                case ViewStyle.vs_list:
                    {
                        UpdateButton(btnList);

                        break;
                    }

                // Any value outside the three named cases, vs_detailed included, maps to the
                // detailed button.
                default:
                    {
                        UpdateButton(btnDetailed);

                        break;
                    }
            }
        }

        private void ViewSelectorControlButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleButton newSelectedButton = null;

            if (sender == btnDetailed)
            {
                m_ViewStyle = ViewStyle.vs_detailed;
                newSelectedButton = btnDetailed;
            }
            else if (sender == btnLarge)
            {
                m_ViewStyle = ViewStyle.vs_largeitem;
                newSelectedButton = btnLarge;                
            }
            else if (sender == btnList)
            {
                m_ViewStyle = ViewStyle.vs_list;
                newSelectedButton = btnList;                
            }
            else if (sender == btnSmall)
            {
                m_ViewStyle = ViewStyle.vs_smallitem;
                newSelectedButton = btnSmall;                
            }

            // If sender is none of the four buttons, the style stays as it was and the previous
            // button is unchecked with none checked in its place, yet the event still fires.
            UpdateButton(newSelectedButton);

            if (OnViewStyleChanged != null)
            {
                OnViewStyleChanged(m_ViewStyle);
            }
        }

        /// <summary>
        /// Re-clicking the checked button makes it toggle itself off. Because it is still
        /// m_selectedBtn, it is unchecked again and then checked back, so it stays selected.
        /// Clicking another button unchecks the old one, and the new one is already checked by its
        /// own toggle.
        /// </summary>
        void UpdateButton(ToggleButton newSelectedButton)
        {
            if (m_selectedBtn != null)
            {
                m_selectedBtn.IsChecked = false;
            }

            m_selectedBtn = newSelectedButton;

            if (m_selectedBtn != null)
            {
                if(m_selectedBtn.IsChecked != true)
                {
                    m_selectedBtn.IsChecked = true;
                }
            }
        }

        public static String ViewStyleToStyleName(ViewStyle viewStyle)
        {
            switch (viewStyle)
            {
                case ViewStyle.vs_smallitem:
                    {
                        return "VideoItemdataTemplateSmall";
                    }

                case ViewStyle.vs_largeitem:
                    {
                        return "VideoItemdataTemplate";
                    }

                case ViewStyle.vs_list:
                    {
                        return "VideoItemdataListTemplate";
                    }

                default:
                    {
                        // Unlisted values fall back to the detailed template, matching
                        // UpdateButtons.
                        return "VideoItemdataTemplateDetailed";
                    }
            }
        }

        /// <summary>
        /// Returns the same template name whatever style is passed.
        /// </summary>
        public static String ViewStyleToPanelStyleName(ViewStyle viewStyle)
        {
            return "VideoListboxItemPanelTemplateWidth";
        }


        /// <summary>
        /// Raised only by button clicks, with the newly chosen style.
        /// </summary>
        public delegate void ViewChangedHandler(ViewStyle viewStyle);
        public event ViewChangedHandler OnViewStyleChanged;

        ToggleButton m_selectedBtn;
    }
}
