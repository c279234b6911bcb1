using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using MovieStudio.Classes;
using MovieStudio.Controls;
using MovieStudio.TimelinePanel;
using MovieStudio.TimelinePanel.Events;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for CuttingOverlayLeft.xaml
    /// 
    /// This (User-)Control will be used as the inner Left part of the cutting overlay.
    /// It will have a gradient black looking how for some alpha transparency.
    /// </summary>
    public partial class CuttingOverlayLeft : NotifyPropertyChangedUserControl
    {
        /// <summary>
        /// Basic Constructor of CuttingOverlayLeft.
        /// </summary>
        public CuttingOverlayLeft()
            : base()
        {
            // InitializeComponent must run before DataContext and SizeChanged are set up, because
            // the handlers use the named durationLabel.
            InitializeComponent();

            //configure this UserControl to use itself for data-request
            this.DataContext =   this;

            //register size change event to switch sizew of duration label
            this.SizeChanged +=  CuttingOverlayLeft_SizeChanged;
        }


        /// <summary>
        /// Sets the given Timestamp to this controlls caption.
        /// </summary>
        /// <param name="fTimestamp"></param>
        public void SetTimestamp(double fTimestamp)
        {
            // The caption is the formatted text, not the raw seconds; setting it through the
            // property raises the change notice for the bound label.
            LabelCaption =  utils.FormatTimeString(fTimestamp);
        }
        


        /// <summary>
        /// holds label caption for timestamp (in seconds)
        /// </summary>
        private string m_sLabelCaption;

        /// <summary>
        /// Gets and Sets the Timestamp Value to be displayed.
        /// </summary>
        public string LabelCaption
        {
            get
            { return m_sLabelCaption; }
            set
            {
                //Set the Value, and notify the UI here.
                m_sLabelCaption = value;
                // The notice makes the XAML binding on LabelCaption refresh the duration label;
                // assigning the field alone would leave the label stale.
                firePropertyChanged("LabelCaption");
            }
        }


        /// <summary>
        /// event handler gets invoked when size changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void CuttingOverlayLeft_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The label fades in only when the overlay is more than 20 units wider than the label;
            // for example a 60 wide label needs a width above 80.
            if (e.NewSize.Width > (durationLabel.ActualWidth + 20.0))
            {
                //fade in
                durationLabel.BeginStoryboard(MainWindow.Instance.DefaultFadeInStoryboard);
            }
            else    //width too small
            {
                //fade out
                durationLabel.BeginStoryboard(MainWindow.Instance.DefaultFadeOutStoryboard);
            }
        }


        /// <summary>
        /// Start the contained Storyboard to be played.
        /// </summary>
        public void StartCuttingStoryboard()
        {
            // Plays the 0.3 second opacity fade from 0 to 1 defined in the XAML resources; the key
            // must match the resource name.
            LayoutRoot.BeginStoryboard((Storyboard)Resources["OnLoaded1"]);
        }


        /// <summary>
        /// Event which is used for deleting this cut.
        /// </summary>
        public event EventHandler DeleteClick;

        /// <summary>
        /// Indicates it the DeleteButton is clicked/mousedown by the User.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Image_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The handler is only raised when a subscriber exists, and it is passed null event
            // data.
            if (null != DeleteClick)
                DeleteClick(this, null);
        }
    }


    
}
