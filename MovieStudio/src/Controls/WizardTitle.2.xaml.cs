/*
 * Wizard header control whose title, description, image and description-visibility flag live in a
 * nested change-notifying WizardTitleData object. The constructor sets that object as its
 * DataContext, so the XAML bindings update whenever code assigns one of its properties.
 */
using System;
using System.ComponentModel;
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
        public WizardTitleData Data { get; private set; }

        public WizardTitle()
            : base()
        {
            InitializeComponent();

            Data = new WizardTitleData();
            this.DataContext = Data;
        }

        /// <summary>
        /// Every setter stores the value and then raises PropertyChanged with the property's name,
        /// even when the value is unchanged. Bindings react only to names that exactly match the
        /// property names.
        /// </summary>
        public class WizardTitleData : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            private string m_sTitle;
            public string Title
            {
                get { return m_sTitle; }
                set { m_sTitle = value; firePropertyChanged("Title"); }
            }

            private string m_sDescription;
            public string Description
            {
                get { return m_sDescription; }
                set { m_sDescription = value; firePropertyChanged("Description"); }
            }

            private ImageSource m_imageSource;
            public ImageSource Image
            {
                get { return m_imageSource; }
                set { m_imageSource = value; firePropertyChanged("Image"); }
            }

            private bool m_bDisplayDescription;
            public bool DisplayDescription
            {
                get { return m_bDisplayDescription; }
                set { m_bDisplayDescription = value; firePropertyChanged("DisplayDescription"); }
            }

            /// <summary>
            /// Nothing is raised when no handler is attached.
            /// </summary>
            private void firePropertyChanged(String sName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(sName));
            }

        }
    }
}
