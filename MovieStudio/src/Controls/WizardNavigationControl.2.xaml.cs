/*
 * Wizard navigation bar with Previous, Next, Abort and Help buttons. Each button click is passed
 * on to the matching public event. Properties let the wizard enable the buttons and relabel
 * Previous and Next. UpdateWizardNavigation walks the page chain from the current page and writes
 * a page position and a page count into Data, a nested change-notifying object that the
 * constructor sets as the DataContext for bindings.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using Common;
using Common.Wizard.Delegates;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for WizardNavigationControl.xaml
    /// </summary>
    public partial class WizardNavigationControl : UserControl, INavigationControl
    {
        /// <summary>
        /// Created once in the constructor and never replaced, so bindings to the DataContext stay
        /// valid.
        /// </summary>
        public WizardNavigationControlData Data { get; private set; }

        public WizardNavigationControl()
            : base()
        {
            InitializeComponent();

            Data = new WizardNavigationControlData();
            this.DataContext = Data;
        }

        /// <summary>
        /// The page must not be null, and both its Prev and Next chains must end in null, because
        /// each loop only stops there. The pages themselves are counted but not changed.
        /// </summary>
        public void UpdateWizardNavigation(IWizardPage page)
        {
            // Count wizard pages
            int nPreviousPageCount = 0;
            int nNextPageCount     = 0;

            IWizardPage pagePointer = page;
            while (pagePointer.Prev != null)
            {
                nPreviousPageCount++;
                pagePointer = pagePointer.Prev;
            }

            pagePointer = page;
            while (pagePointer.Next != null)
            {
                nNextPageCount++;
                pagePointer = pagePointer.Next;
            }

            // The index is 1-based. With 2 pages before and 3 after, CurrentPageIndex is 3 and
            // MaxPageIndex is (2 + 3) + 1 = 6. A page with no neighbours gives 1 and 1.
            Data.CurrentPageIndex = nPreviousPageCount + 1;
            Data.MaxPageIndex     = (nPreviousPageCount + nNextPageCount) + 1 ;
        }

        #region Abort
        public bool AbortButtonEnabled
        {
            get { return abortButton.IsEnabled; }
            set { abortButton.IsEnabled = value; }
        }

        public event RoutedEventHandler AbortClick;
        private void abortButton_Click(object sender, RoutedEventArgs e)
        {
            // The event is raised only when a handler is attached, and the sender passed on is the
            // clicked button.
            if (AbortClick != null)
                AbortClick(sender,e);
        }
        #endregion // Abort

        #region Help
        public bool HelpButtonEnabled
        {
            get { return helpButton.IsEnabled; }
            set { helpButton.IsEnabled = value; }
        }

        public event HelpClickHandler HelpClick;
        private void helpButton_Click(object sender, RoutedEventArgs e)
        {
            // Handlers receive HelpTopic instead of the routed event args, so they get whatever
            // topic the wizard last set, or null if it never set one.
            if (HelpClick != null)
                HelpClick(sender, HelpTopic);
        }

        public string HelpTopic { get; set; }
        #endregion // Help

        #region Next
        public bool NextButtonEnabled
        {
            get { return nextButton.IsEnabled; }
            set { nextButton.IsEnabled = value; }
        }
        public string NextButtonText
        {
            // Content is expected to have been set, since ToString is called on it directly.
            get { return nextButton.Content.ToString(); }
            set { nextButton.Content = value; }
        }

        public event RoutedEventHandler NextClick;
        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            if (NextClick != null)
                NextClick(sender, e);
        }
        #endregion // Next

        #region Previous
        public bool PreviousButtonEnabled
        {
            get { return prevButton.IsEnabled; }
            set { prevButton.IsEnabled = value; }
        }
        public string PreviousButtonText
        {
            get { return prevButton.Content.ToString(); }
            set { prevButton.Content = value; }
        }

        public event RoutedEventHandler PrevClick;
        private void prevButton_Click(object sender, RoutedEventArgs e)
        {
            if (PrevClick != null)
                PrevClick(sender, e);
        }

        #endregion // Previous

        #region Visibility / INavigationControl

        /// <summary>
        /// Explicit implementation that forwards to UIElement.Visibility, so hiding the control
        /// through the interface and directly have the same effect.
        /// </summary>
        Visibility INavigationControl.Visibility 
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

        #endregion // Visibility  / INavigationControl

        /// <summary>
        /// Each setter raises PropertyChanged even when the value has not changed, so bound text
        /// refreshes on every UpdateWizardNavigation call.
        /// </summary>
        public class WizardNavigationControlData : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            private int m_nMaxPageIndex;
            public int MaxPageIndex
            {
                get { return m_nMaxPageIndex; }
                set { m_nMaxPageIndex = value; firePropertyChanged("MaxPageIndex"); }
            }

            private int m_nCurrentPageIndex;
            public int CurrentPageIndex
            {
                get { return m_nCurrentPageIndex; }
                set { m_nCurrentPageIndex = value; firePropertyChanged("CurrentPageIndex"); }
            }

            private void firePropertyChanged(String sName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(sName));
            }

        }

    }
}
