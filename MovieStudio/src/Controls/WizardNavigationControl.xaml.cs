/*
 * Navigation bar for a wizard, exposing Previous, Next, Help and Abort through enable flags,
 * button texts and click events. It shows the current page number and the page count through a
 * bindable WizardNavigationControlData that is set as DataContext. The previous button has two
 * roles: it is enabled when either the previous flag or the abort flag is set. A click on it
 * raises PrevClick when the previous flag is set and AbortClick otherwise. UpdateWizardNavigation
 * works out the page numbers by walking the chain of pages from a given page.
 */
using System.Windows;
using System.Windows.Controls;
using MovieStudio.Classes;
using Common;
using static Common.Wizard.Delegates;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for WizardNavigationControl.xaml
    /// </summary>
    public partial class WizardNavigationControl : UserControl, INavigationControl
    {

        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        public WizardNavigationControlData Data
        {
            get;
            private set;
        }


        /// <summary>
        /// Explicit interface member that forwards to the control's own Visibility.
        /// </summary>
        System.Windows.Visibility INavigationControl.Visibility   
        {
            get
            {
                return this.Visibility;
            }
            set
            {
                this.Visibility = value;
            }
        }

        /// <summary>
        /// Together these two flags decide whether the previous button is enabled and what its
        /// click raises.
        /// </summary>
        bool m_bPreviousButtonEnabled;
        bool m_bAbortButtonEnabled;

        public WizardNavigationControl()
        {
            m_bPreviousButtonEnabled = false;
            m_bAbortButtonEnabled = false;

            InitializeComponent();

            Data = new WizardNavigationControlData();

            DataContext = Data;
        }

        /// <summary>
        /// Bindable page counters, both 1-based; each set raises PropertyChanged.
        /// </summary>
        public class WizardNavigationControlData : System.ComponentModel.INotifyPropertyChanged
        {
            int m_nCurrentPageIndex;
            int m_nMaxPageIndex;


            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            public int MaxPageIndex
            {
                get
                {
                    return m_nMaxPageIndex;
                }
                set
                {
                    m_nMaxPageIndex = value;
                    firePropertyChanged("MaxPageIndex");
                }
            }

            public int CurrentPageIndex
            {
                get
                {
                    return m_nCurrentPageIndex;
                }
                set
                {
                    m_nCurrentPageIndex = value;
                    firePropertyChanged("CurrentPageIndex");
                }
            }

            void firePropertyChanged(string sName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(sName));
                }

            }
        }

        /// <summary>
        /// Counts pages along the Prev links and the Next links, so page must be non-null and the
        /// chain must end in both directions. With two pages before and three after,
        /// CurrentPageIndex becomes 3 and MaxPageIndex 6, and a lone page gives 1 of 1.
        /// </summary>
        public void UpdateWizardNavigation(IWizardPage page)
        {

            int nPageIndexBeforeCurrent = 0;
            int nPageIndexBehindCurrent = 0;

            {
                IWizardPage run = page;
                while (run.Prev != null)
                {
                    ++nPageIndexBeforeCurrent;
                    run = run.Prev;
                }
            }

            {
                IWizardPage run = page;
                while (run.Next != null)
                {
                    ++nPageIndexBehindCurrent;
                    run = run.Next;
                }
            }


            Data.CurrentPageIndex = nPageIndexBeforeCurrent + 1;
            Data.MaxPageIndex = nPageIndexBeforeCurrent + nPageIndexBehindCurrent + 1;
        }

        public bool AbortButtonEnabled
        {
            get
            {
                // Reports the same combined state as PreviousButtonEnabled, which is the enabled
                // state of the shared previous button.
                return m_bAbortButtonEnabled || m_bPreviousButtonEnabled;
            }
            set
            {
                m_bAbortButtonEnabled = value;
                // The abort flag only affects the previous button, which acts as abort when the
                // previous flag is off.
                UpdatePrevButtonState();
            }
        }

        public event RoutedEventHandler AbortClick;

        public bool HelpButtonEnabled
        {
            get
            {
                return helpButton.IsEnabled;
            }
            set
            {
                helpButton.IsEnabled = value;
            }
        }

        public event HelpClickHandler HelpClick;

        public string HelpTopic
        {
            get;
            set;
        }

        public bool NextButtonEnabled
        {
            get
            {
                return nextButton.IsEnabled;
            }
            set
            {
                nextButton.IsEnabled = value;
            }
        }

        public string NextButtonText
        {
            get
            {
                return nextButton.Content.ToString();
            }
            set
            {
                nextButton.Content = value;
            }
        }

        public event RoutedEventHandler NextClick;
        public event RoutedEventHandler PrevClick;

        public bool PreviousButtonEnabled
        {
            get
            {
                return m_bPreviousButtonEnabled || m_bAbortButtonEnabled;
            }
            set
            {
                m_bPreviousButtonEnabled = value;
                UpdatePrevButtonState();
            }
        }

        /// <summary>
        /// Enabled if either flag is set.
        /// </summary>
        void UpdatePrevButtonState()
        {
            prevButton.IsEnabled = m_bPreviousButtonEnabled || m_bAbortButtonEnabled ;
        }

        public string PreviousButtonText
        {
            get
            {
                return prevButton.Content.ToString();
            }
            set
            {
                prevButton.Content = value;
            }
        }

        private void helpButton_Click(object sender, RoutedEventArgs e)
        {
            if (HelpClick != null)
            {
                // The current HelpTopic is passed to the handler in place of the routed event
                // args.
                HelpClick(sender, HelpTopic);
            }
        }

        private void prevButton_Click(object sender, RoutedEventArgs e)
        {
            // Previous takes priority: with both flags set, a click raises only PrevClick.
            if (m_bPreviousButtonEnabled)
            {
                if (PrevClick != null)
                {
                    PrevClick(sender, e);
                }
            }
            else if (m_bAbortButtonEnabled)
            {
                if (AbortClick != null)
                {
                    AbortClick(sender, e);
                }
            }
        }

        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            if (NextClick != null)
            {
                NextClick(sender, e);
            }
        }

        private void abortButton_Click(object sender, RoutedEventArgs e)
        {
            // The separate abort button raises AbortClick whatever the two flags are.
            log.Info("WizardNavigationControl - abort button clicked");

            if (AbortClick != null)
            {
                AbortClick(sender, e);
            }
        }
    }
}
