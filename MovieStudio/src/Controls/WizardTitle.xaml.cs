/*
 * Header for wizard pages. A WizardTitleData object, set as DataContext, holds the title,
 * description, image, a description display switch and the close button visibility. It raises
 * PropertyChanged on each set so the bound view refreshes. A click on the close button is passed
 * on as the parameterless OnCloseClicked event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for WizardTitle.xaml
    /// </summary>
    public partial class WizardTitle : UserControl
    {

        public WizardTitleData Data
        {
            get;
            private set;
        }

        public WizardTitle()
        {
            InitializeComponent();

            // Created once here; because the setter is private, callers change the header by
            // setting properties on this object rather than replacing it.
            Data = new WizardTitleData();

            DataContext = Data;
        }

        public class WizardTitleData : System.ComponentModel.INotifyPropertyChanged
        {
            string m_sTitle;
            string m_sDescription;
            ImageSource m_imageSource;
            bool m_bDisplayDescription;
            /// <summary>
            /// Starts as Collapsed until a caller sets it.
            /// </summary>
            Visibility m_CloseButtonVisibility = Visibility.Collapsed;

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            public string Title
            {
                get
                {
                    return m_sTitle;
                }
                set
                {
                    m_sTitle = value;
                    firePropertyChanged("Title");
                }
            }

            public string Description
            {
                get
                {
                    return m_sDescription;
                }
                set
                {
                    m_sDescription = value;
                    firePropertyChanged("Description");
                }
            }

            public ImageSource Image
            {
                get
                {
                    return m_imageSource;
                }
                set
                {
                    m_imageSource = value;
                    firePropertyChanged("Image");
                }
            }

            public bool DisplayDescription
            {
                get
                {
                    return m_bDisplayDescription;
                }
                set
                {
                    m_bDisplayDescription = value;
                    firePropertyChanged("DisplayDescription");
                }
            }

            public Visibility CloseButtonVisibility
            {
                get
                {
                    return m_CloseButtonVisibility;
                }
                set
                {
                    m_CloseButtonVisibility = value;
                    firePropertyChanged("CloseButtonVisibility");
                }
            }

            /// <summary>
            /// Raised on every set, even when the new value equals the old one; nothing happens
            /// without subscribers.
            /// </summary>
            void firePropertyChanged(string sName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(sName));
                }
            }
        }

        public delegate void OnCloseClickedHandler();
        public event OnCloseClickedHandler OnCloseClicked;

        /// <summary>
        /// With no subscriber the click is ignored.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if(OnCloseClicked != null)
            {
                OnCloseClicked();
            }
        }

    }
}
