using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using MovieStudio.Classes;
using MovieStudio.Controls;
using MovieStudio.TimelinePanel;
using MovieStudio.TimelinePanel.Events;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for CuttingOverlayRight.xaml
    /// 
    /// This (User-)Control will be used as the inner right part of the cutting overlay.
    /// It will have a gradient black looking how for some alpha transparency.
    /// </summary>
    public partial class CuttingOverlayRight : NotifyPropertyChangedUserControl
    {
        /// <summary>
        /// Basic Constructor of CuttingOverlayRight.
        /// </summary>
        public CuttingOverlayRight()
            : base()
        {
            // InitializeComponent comes first so that durationLabel exists before the size handler
            // can use it.
            InitializeComponent();

            //configure this UserControl to use itself for data-request
            this.DataContext =  this;

            //register size change event to switch sizew of duration label
            this.SizeChanged += CuttingOverlayRight_SizeChanged;
        }



        /// <summary>
        /// Sets the given Timestamp to this controlls caption.
        /// </summary>
        /// <param name="fTimestamp"></param>
        public void SetTimestamp(double fTimestamp)
        {
            // Setting the property rather than the field raises the change notice the bound label
            // depends on.
            LabelCaption = utils.FormatTimeString(fTimestamp);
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
                firePropertyChanged("LabelCaption");
            }
        }


        /// <summary>
        /// event handler gets invoked when size changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void CuttingOverlayRight_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Same rule as the left overlay: the label is shown only when the width exceeds the
            // label width plus 20.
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
    }
    

   
}
