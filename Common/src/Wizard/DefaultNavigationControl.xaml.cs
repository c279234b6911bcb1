/*
 * Provides a navigation bar user control for the wizard. Its Previous, Next, Abort and Help
 * buttons re-raise their clicks as the INavigationControl events. Its properties read and write
 * the buttons' enabled state and captions directly, so no state is kept apart from HelpTopic.
 */
using System.Windows;
using System.Windows.Controls;

namespace Common.Wizard
{
    /// <summary>
    /// Interaction logic for DefaultNavigationControl.xaml
    /// </summary>
    public partial class DefaultNavigationControl : UserControl, INavigationControl
    {
        #region Control Events
        public event RoutedEventHandler NextClick;
        public event RoutedEventHandler PrevClick;
        public event RoutedEventHandler AbortClick;
        public event Common.Wizard.Delegates.HelpClickHandler HelpClick;

        #endregion Control Events

        #region INavigationControl-Properties
        /// <summary>
        /// Explicit interface implementation that forwards to the control's own
        /// UIElement.Visibility.
        /// </summary>
        Visibility INavigationControl.Visibility
        {
            get { return this.Visibility; }
            set { this.Visibility = value; }
        }

        public bool PreviousButtonEnabled
        {
            get { return PreviousButton.IsEnabled; }
            set { PreviousButton.IsEnabled = value; }
        }
        public bool NextButtonEnabled
        {
            get { return NextButton.IsEnabled; }
            set { NextButton.IsEnabled = value; }
        }
        public string PreviousButtonText
        {
            // Returns Content.ToString(), so null content throws and non-string content yields its
            // ToString text.
            get { return PreviousButton.Content.ToString(); }
            set { PreviousButton.Content = value; }
        }
        public string NextButtonText
        {
            // Same as PreviousButtonText: null content throws.
            get { return NextButton.Content.ToString(); }
            set { NextButton.Content = value; }
        }
        public bool HelpButtonEnabled
        {
            get { return HelpButton.IsEnabled; }
            set { HelpButton.IsEnabled = value; }
        }
        public bool AbortButtonEnabled
        {
            get { return AbortButton.IsEnabled; }
            set { AbortButton.IsEnabled = value; }
        }
        /// <summary>
        /// Passed to HelpClick subscribers as the topic string; null until set.
        /// </summary>
        public string HelpTopic { get; set; }
        #endregion INavigationControl-Properties

        #region Constructors
        public DefaultNavigationControl()
        {
            InitializeComponent();
        }
        #endregion Constructors

        #region Control Events
        /// <summary>
        /// Hands HelpTopic rather than the RoutedEventArgs to subscribers; with no subscribers the
        /// click is ignored.
        /// </summary>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            if (HelpClick != null)
            {
                HelpClick(sender, HelpTopic);
            }
        }

        /// <summary>
        /// Each forwarding handler passes the clicked button as sender and checks for null, so a
        /// click with no subscribers does nothing.
        /// </summary>
        private void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            if (PrevClick != null)
            {
                PrevClick(sender, e);
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (NextClick != null)
            {
                NextClick(sender, e);
            }
        }

        private void AbortButton_Click(object sender, RoutedEventArgs e)
        {
            if (AbortClick != null)
            {
                AbortClick(sender, e);
            }
        }
        #endregion Control Events
    }
}
