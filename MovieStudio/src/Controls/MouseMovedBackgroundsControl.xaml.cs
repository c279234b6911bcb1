using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

using MovieStudio.Classes;


namespace MovieStudio.Controls
{
    /// <summary>
    /// MouseMovedBackgroundsControl provides a simple layering mechanism for background
    /// image elements: the front image moves with the mouse using a parallax move.
    /// </summary>
    public partial class MouseMovedBackgroundsControl : NotifyPropertyChangedUserControl
    {
        #region Data

        /// <summary>
        /// Set by UpdateOnMouseMove; stays (0,0) until the first mouse move, so the image starts
        /// shifted by zero.
        /// </summary>
        private Vector  m_percentages = new Vector();                           // x = percentage, on which relative X-Position the mouse-cursor currently is located; value will be between [0..1]; y =percentage for height
        private static double MOVEMENT_FACTOR2   = 0.03;                        // double that defines how far the front-image should move from center
        /// <summary>
        /// With MOVEMENT_FACTOR2 = 0.03 the image is 103 % of the control, so a shift of up to 3 %
        /// of the width or height never uncovers the edge.
        /// </summary>
        private static double OVERLAY_SIZE_FACTOR2 = 1.0 + MOVEMENT_FACTOR2;    // because of move, front-image should be bigger to suppress view on empty surfaces
        private TranslateTransform  m_bgFrontTransform;                         // transform that will be used for front-Image

        #endregion


        public MouseMovedBackgroundsControl()
        {
            InitializeComponent();
            m_bgFrontTransform = new TranslateTransform();
            // ActualWidth and ActualHeight are still 0 here, so this starts at 0; the real offset
            // comes from UpdateImagePositions after load or resize.
            m_bgFrontTransform.X = utils.EnsureDoubleVal(-0.5 * ActualWidth * MOVEMENT_FACTOR2);
            m_bgFrontTransform.Y = utils.EnsureDoubleVal(-0.5 * ActualHeight * MOVEMENT_FACTOR2);
            bgFront.RenderTransform = m_bgFrontTransform;
        }

        /// <summary>
        /// resize both images according to user-Control-size
        /// </summary>
        private void UpdateImageSizes(Size currentControlSize) 
        {
            // A hidden control keeps its old sizes; nothing here re-runs when it becomes visible,
            // only the next resize or Loaded does.
            if (!IsVisible) { return; }

            bgFront.Width = utils.EnsureDoubleVal(currentControlSize.Width  * OVERLAY_SIZE_FACTOR2);
            bgFront.Height = utils.EnsureDoubleVal(currentControlSize.Height * OVERLAY_SIZE_FACTOR2);
                                              
            // The grid gets the same oversized extent as the image so the image is not clipped
            // back to the control size.
            bgGrid.Width = utils.EnsureDoubleVal(currentControlSize.Width  * OVERLAY_SIZE_FACTOR2);
            bgGrid.Height = utils.EnsureDoubleVal(currentControlSize.Height * OVERLAY_SIZE_FACTOR2);

            UpdateImagePositions();
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateImageSizes(e.NewSize);
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateImageSizes(new Size(ActualWidth,ActualHeight));
        }

        /// <summary>
        /// update image move positions
        /// </summary>
        private void UpdateImagePositions()
        {
            // Offset runs from 0 at the left or top edge to -3 % of the size at the right or
            // bottom; on a 1000 px wide control with the mouse at 0.5 that is -15 px.
            m_bgFrontTransform.X = utils.EnsureDoubleVal(m_percentages.X * (-1) * ActualWidth * MOVEMENT_FACTOR2);
            m_bgFrontTransform.Y = utils.EnsureDoubleVal(m_percentages.Y * (-1) * ActualHeight * MOVEMENT_FACTOR2);
        }

        /// <summary>
        /// little helper which updates on move events (from current view) accordingly,
        /// calculates the relationship of mousePos To Control-ActualWith/Height,
        /// stores the new percentage and updates image positions
        /// </summary>
        public void UpdateOnMouseMove(MouseEventArgs e)
        {
            // calulate mouse position relative to current user-control Size
            Point ptSrc = e.GetPosition(this);

            // we store the relationship in a vector
            m_percentages.X = ptSrc.X / ActualWidth;
            // A zero ActualWidth or ActualHeight gives NaN or infinity; the result then passes
            // through utils.EnsureDoubleVal before reaching the transform.
            m_percentages.Y = ptSrc.Y / ActualHeight;
            
            // and call updage image Positions 
            UpdateImagePositions();
        }
    }
}
