/*
 * Transport panel that turns clicks on its five buttons into one bubbling OnClicked routed event,
 * whose args carry a ClickActions value naming play/pause or a 1- or 15-step skip in either
 * direction. EmulateClick raises the same event from code, so listeners cannot tell it from a real
 * click. IsPlaying ties the play/pause toggle's checked state to the skip buttons, which are
 * disabled while playing.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for PlaySkipControl.xaml
    /// </summary>
    public partial class PlaySkipControl : UserControl
    {
        // Bubble Routed Event
        public static readonly RoutedEvent OnClickedEvent = EventManager.RegisterRoutedEvent("OnClicked", RoutingStrategy.Bubble, typeof(ClickedEventHandler), typeof(PlaySkipControl));
        public delegate void ClickedEventHandler(object sender, OnClickedEventArgs e);

        // Routed event args
        public class OnClickedEventArgs : RoutedEventArgs
        {
            public OnClickedEventArgs (ClickActions action) { ClickAction = action; }            
            /// <summary>
            /// The protected setter keeps the action fixed after construction outside derived
            /// classes.
            /// </summary>
            public ClickActions ClickAction { get; protected set; } 
        }

        

        public enum ClickActions
        {
            PlayPause,
            Skip1_Forward,
            Skip1_Backward,
            Skip15_Forward,
            Skip15_Backward
        }


        public PlaySkipControl()
        {
            InitializeComponent();
        }

        // Playbutton has it's own content.
        // we want to change this on IsPlaying-toggles (Pause/Continue)
        public Object PlayButtonText
        {
            get { return (Object)(btnPlayPause.Content); }
            set { btnPlayPause.Content = value; }
        }

        public bool IsPlaying
        {
            // IsChecked is nullable; a null state reads as not playing.
            get { return btnPlayPause.IsChecked == true; }
            set 
            { 
                btnPlayPause.IsChecked = value;
                btn15Prev.IsEnabled = !value;
                btn1Prev.IsEnabled = !value;
                btn1Next.IsEnabled = !value;
                btn15Next.IsEnabled = !value;
            }
        }
        
        #region OnClicked Event
       
        public event ClickedEventHandler OnClicked
        {
            add { AddHandler(OnClickedEvent, value); }
            remove { RemoveHandler(OnClickedEvent, value); }
        }
        #endregion

        #region own Public methods

        public void EmulateClick(ClickActions action)
        {
            OnClickedEventArgs ca = new OnClickedEventArgs(action);
            // RaiseEvent throws when the args carry no RoutedEvent, so it must be assigned first;
            // the event is raised even if the matching button is disabled.
            ca.RoutedEvent = OnClickedEvent;
            RaiseEvent(ca); 
        }

        #endregion

        private void button_Click(object sender, RoutedEventArgs e)
        {
            OnClickedEventArgs ca = null;
            
            // Any sender not matching a skip button, including btnPlayPause, maps to PlayPause.
            if (sender == btn15Next)        { ca = new OnClickedEventArgs(ClickActions.Skip15_Forward); }
            else if (sender == btn15Prev)   { ca = new OnClickedEventArgs(ClickActions.Skip15_Backward); }
            else if (sender == btn1Next)    { ca = new OnClickedEventArgs(ClickActions.Skip1_Forward); }
            else if (sender == btn1Prev)    { ca = new OnClickedEventArgs(ClickActions.Skip1_Backward); } 
            else                            { ca = new OnClickedEventArgs(ClickActions.PlayPause); }

            ca.RoutedEvent = OnClickedEvent;
            RaiseEvent(ca);           
        }

        public void SetPlayPauseEnabled(bool bIsEnabled)
        {
            // Only the play/pause button is affected; the skip buttons stay governed by IsPlaying.
            btnPlayPause.IsEnabled = bIsEnabled;
        }
    }
}
