/*
 * Lets the user pick an encoding quality and shows a looping cross-fade of quality preview images
 * while the page is visible. OnEnter restores the last stored quality into the shared data, and
 * OnLeave writes it back whichever way the user leaves. OnEntered may start a DispatcherTimer
 * whose tick fades the image out. The fade-out's Completed handler advances the image index in the
 * data and fades back in. EnableMultiFileDisplay switches between the estimated-size grid and the
 * two multi-quality grids, and also picks the timer interval and the description text.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using MovieStudio.Controls;

using MovieStudio.Output.Classes;

using MovieStudio.Classes;

using Common.Logging.Interfaces;
using Ash_Lang2.Interop;


namespace MovieStudio.Output
{
    public partial class SelectEncodeQualityPage : BaseWizardPage
    {
        /// <summary>
        /// Logger shared by all instances; it is used only to record the chosen quality when the
        /// user moves forward.
        /// </summary>
        private static readonly ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        private OutputPageData data;
 
        /// <summary>
        /// Created in OnEntered only when there are images to cycle, otherwise it stays null;
        /// OnLeave and CleanUp stop it and drop the reference.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_timer;

        private System.Windows.Media.Animation.Storyboard m_fadeOutImage;
        private System.Windows.Media.Animation.Storyboard m_fadeInImage;

        private string m_sHelpTopic;

        public SelectEncodeQualityPage(OutputPageData data,  MovieStudio.Controls.WizardTitle.WizardTitleData wizardTitleData, string sHelpTopic)
            : base(wizardTitleData)
        {
            InitializeComponent();
            m_sHelpTopic = sHelpTopic;

            this.data = data;
            this.DataContext = data;

            // The Completed handler is attached to a clone, so it does not end up on the shared
            // default fade-out storyboard. The fade-in storyboard gets no handler, so the shared
            // instance is used directly.
            m_fadeOutImage = MainWindow.Instance.DefaultFadeOutStoryboard.Clone();
            m_fadeOutImage.Completed +=new EventHandler(m_fadeOutImage_Completed);

            m_fadeInImage = MainWindow.Instance.DefaultFadeInStoryboard;

           
            // The page starts in single-file mode, with the estimated file size visible and both
            // multi-quality grids hidden.
            EnableMultiFileDisplay = false;
            
        }

        public override BaseWizardPage CleanUp()
        {
            if (m_timer != null)
            {
                m_timer.Stop();
                m_timer = null;
            }

            m_fadeInImage = null;
            m_fadeOutImage = null;

            this.DataContext = null;
            data = null;

            return base.CleanUp();
        }

        /// <summary>
        /// Advances the image while it is fully faded out, then fades it back in; each timer tick
        /// therefore produces one full out/in cycle.
        /// </summary>
        void m_fadeOutImage_Completed(object sender, EventArgs e)
        {
            data.UpdateQualityImageIndex();
            image.BeginStoryboard(m_fadeInImage);
        }

        /// <summary>
        /// The getter reads only grid A, so it relies on the setter keeping all three grids in
        /// step; Hidden keeps their layout space reserved.
        /// </summary>
        public bool EnableMultiFileDisplay
        {
            get
            {
                return multiQualityDisplayGridA.Visibility == Visibility.Visible;
            }
            set
            {
                estimatedFileSizeGrid.Visibility = value ? Visibility.Hidden : Visibility.Visible;
                multiQualityDisplayGridA.Visibility = value ? Visibility.Visible : Visibility.Hidden;
                multiQualityDisplayGridB.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public override bool CanLeavePage(bool nextPage)
        {
            return true;
        }

        public override string HelpTopic
        {
            get { return m_sHelpTopic; }
        }
       
        public override void OnEnter(bool nextPage)
        {
            base.OnEnter(nextPage);
            // The current SelectedQuality is passed as the default, so when nothing has been
            // stored the data keeps its existing value.
            double quality = (double)MainWindow.Instance.LoadDouble(GlobalDefines.REG_LAST_QUALITYVALUE, data.SelectedQuality);
            data.SelectedQuality = quality;
        }

        public override void OnEntered(bool nextPage)
        {
            // The cycle only runs when UpdateQualityImageIndex returns more than 1. For example, 3
            // starts the timer, while 1 leaves the image static with no timer.
            if (data.UpdateQualityImageIndex() > 1)
            {
                m_timer = new System.Windows.Threading.DispatcherTimer();
                if (this.EnableMultiFileDisplay)
                {
                    // Multi-file mode switches images every 3 seconds and single-file mode every 2
                    // seconds.
                    m_timer.Interval = TimeSpan.FromSeconds(3);
                }
                else
                {
                    m_timer.Interval = TimeSpan.FromSeconds(2);
                }
                m_timer.Tick += new EventHandler(m_timer_Tick);
                m_timer.Start();
            }
        }

        void m_timer_Tick(object sender, EventArgs e)
        {
            // The tick only starts the fade-out; the fade-in is chained from
            // m_fadeOutImage_Completed.
            image.BeginStoryboard(m_fadeOutImage);
        }

        public override void OnLeave(bool nextPage)
        {
            // Stopping the timer here prevents ticks on a page that is no longer shown, and
            // nulling it lets the next OnEntered create a fresh one.
            if (m_timer != null)
            {
                m_timer.Stop();
                m_timer = null;
            }

            if (nextPage) {
                log.Info("SelectEncodeQualityPage - quality: " + data.SelectedQuality.ToString());
            }

            base.OnLeave(nextPage);

            // Stored on both forward and back navigation, so OnEnter restores the value the next
            // time the page is shown.
            MainWindow.Instance.StoreDouble(GlobalDefines.REG_LAST_QUALITYVALUE, data.SelectedQuality);
        }
  
        public override string WizardTitle
        {
            get { return Lang._("MovieStudio.Output.SelectEncodeQualityPage.Wizard.Title", "Select quality"); }
        }

        public override string WizardDescription
        {
            get 
            {
                // The description matches the display mode set through EnableMultiFileDisplay.
                if (this.EnableMultiFileDisplay)
                {
                    return Lang._("MovieStudio.Output.SelectEncodeQualityPage.Wizard.Description.MultipleFiles", "Please specify the encoding quality for your video files.");
                }
                else
                {
                    return Lang._("MovieStudio.Output.SelectEncodeQualityPage.Wizard.Description", "Please specify the encoding quality for your video file.");
                }
            }
        }
    }



}
