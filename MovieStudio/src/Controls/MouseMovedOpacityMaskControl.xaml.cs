using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using MovieStudio.Classes;


namespace MovieStudio.Controls
{
    /// <summary>
    /// MouseMovedOpacityMaskControl provides a simple background image with an opacity mask
    /// glas-like mask moves over the background-image, so the image will apear
    /// </summary>
    public partial class MouseMovedOpacityMaskControl : NotifyPropertyChangedUserControl
    {
        #region Data

        /// <summary>
        /// Null until Loaded, so StartAnimation and PauseAnimation do nothing before the control is
        /// loaded.
        /// </summary>
        Storyboard m_sb;

        #endregion

        

        public MouseMovedOpacityMaskControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// resize emboss- and root-Panels according to control-Size
        /// </summary>
        private void UpdateMaskSizes(Size currentControlSize)
        {
            if (!IsVisible) { return; }

            // The mask parts are twice the control size so the animated mask can travel across the
            // full image.
            maskBaseGrid.Width = utils.EnsureDoubleVal(currentControlSize.Width *2);
            maskBaseGrid.Height = utils.EnsureDoubleVal(currentControlSize.Height *2);
            
            maskBorderGrid.Width = utils.EnsureDoubleVal(currentControlSize.Width *2);
            maskBorderGrid.Height = utils.EnsureDoubleVal(currentControlSize.Height *2);
            
            maskImage.Width = utils.EnsureDoubleVal(currentControlSize.Width *2);
            maskImage.Height = utils.EnsureDoubleVal(currentControlSize.Height *2);
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateMaskSizes(e.NewSize);
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // the animation is prepared here but stays paused until it is started explicitly
            m_sb = (Storyboard)FindResource("AnimateMaskStoryboard");
            // Begin then Pause leaves the storyboard paused at its start, which lets
            // StartAnimation use Resume for the first run.
            m_sb.Begin();
            m_sb.Pause();
            
            UpdateMaskSizes(new Size (ActualWidth, ActualHeight));            
        }


        /// <summary>
        /// starter for glas-mask-move-animation
        /// </summary>
        public void StartAnimation()
        {
            if (m_sb == null) { return; }

            // Paused resumes where it stopped; otherwise the storyboard restarts from the
            // beginning, even if it is already running.
            if (m_sb.GetIsPaused()) { m_sb.Resume(); }
            else 
            { 
                m_sb.Stop();
                m_sb.Begin();
            }
        }

        /// <summary>
        /// pauser for glas-mask-move-animation
        /// </summary>
        public void PauseAnimation()
        {
            if (m_sb == null) { return; }
            
            // Skipping an already paused storyboard keeps Pause from being applied twice.
            if (m_sb.GetIsPaused()) { return; }
            m_sb.Pause();
        }
    }
}
