/*
 * Wraps a play/pause button and four skip buttons, turning each click into one bubbling OnClicked
 * routed event whose arguments carry a ClickActions value. Parents subscribe to OnClicked and act
 * on the action. EmulateClick raises the same event from code. IsPlaying keeps the skip buttons
 * disabled while the play button is checked.
 */
using System.Windows;
using System.Windows.Controls;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for PlaySkipControl.xaml
    /// </summary>
    public partial class PlaySkipControl : UserControl
    {
        #region Dependency Properties
        public class OnClickedEventArgs : RoutedEventArgs
        {
            public OnClickedEventArgs(ClickActions action)
            {
                this.ClickAction = action;
            }
            /// <summary>
            /// The setter is protected, so outside derived classes the action is fixed once the
            /// args are constructed.
            /// </summary>
            public ClickActions ClickAction { get; protected set; }
        }
        // Declare a routed event.
        public static readonly RoutedEvent OnClickedEvent =
            EventManager.RegisterRoutedEvent("OnClicked", RoutingStrategy.Bubble,
                typeof(ClickedEventHandler), typeof(PlaySkipControl));
        #endregion

        #region members
        /// <summary>
        /// Values are numbered 0 to 4 in declaration order.
        /// </summary>
        public enum ClickActions : int
        {
            PlayPause,
            Skip1_Forward,
            Skip1_Backward,
            Skip15_Forward,
            Skip15_Backward
        }

        public delegate void ClickedEventHandler(object sender, OnClickedEventArgs e);
        #endregion

        #region Constructor
        public PlaySkipControl()
        {
            InitializeComponent();
        }
        #endregion

        #region Properties
        public object PlayButtonText { get { return btnPlayPause.Content; } set { btnPlayPause.Content = value; } }
        /// <summary>
        /// Reads true only when the toggle is checked, not when it is unchecked or indeterminate.
        /// Setting true disables all four skip buttons and setting false enables them again.
        /// </summary>
        public bool IsPlaying { get { return btnPlayPause.IsChecked == true; } set { btnPlayPause.IsChecked = value; btn15Prev.IsEnabled = !value; btn1Prev.IsEnabled = !value; btn1Next.IsEnabled = !value; btn15Next.IsEnabled = !value; } }
        #endregion

        #region custom events
        // Provide CLR accessors for the event.
        public event ClickedEventHandler OnClicked
        {
            add { AddHandler(OnClickedEvent, value); }
            remove { RemoveHandler(OnClickedEvent, value); }
        }

        #endregion

        #region public methods
        public void EmulateClick(ClickActions action)
        {
            OnClickedEventArgs myEventArgs = new OnClickedEventArgs(action);
            // RaiseEvent needs the RoutedEvent set on the args, so it is assigned before raising.
            myEventArgs.RoutedEvent = PlaySkipControl.OnClickedEvent;
            RaiseEvent(myEventArgs);
        }
        #endregion

        #region private event handlers
        /// <summary>
        /// Maps the sending button to an action. Any sender that is not one of the four skip
        /// buttons is reported as PlayPause.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            OnClickedEventArgs myEventArgs = null;
            if (sender == btn15Next)
            {
                myEventArgs = new OnClickedEventArgs(ClickActions.Skip15_Forward);
            }
            else if(sender == btn15Prev)
            {
                myEventArgs = new OnClickedEventArgs(ClickActions.Skip15_Backward);
            }
            else if (sender == btn1Next)
            {
                myEventArgs = new OnClickedEventArgs(ClickActions.Skip1_Forward);
            }
            else if (sender == btn1Prev)
            {
                myEventArgs = new OnClickedEventArgs(ClickActions.Skip1_Backward);
            }
            else
            {
                myEventArgs = new OnClickedEventArgs(ClickActions.PlayPause);
            }

            // Call the RaiseEvent method using the RoutedEventArgs instance created above.
            myEventArgs.RoutedEvent = PlaySkipControl.OnClickedEvent;
            RaiseEvent(myEventArgs);
        }
        #endregion

        #region public methods
        /// <summary>
        /// Only the play/pause button is affected; the skip buttons remain under the control of
        /// IsPlaying.
        /// </summary>
        public void SetPlayPauseEnabled(bool bIsEnabled)
        {
            this.btnPlayPause.IsEnabled = bIsEnabled;
        }
        #endregion
    }
}
