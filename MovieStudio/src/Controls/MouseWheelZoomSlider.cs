using System;
using System.Windows;
using System.Windows.Controls;

namespace MovieStudio.Controls
{
    /// <summary>
    /// A slider that additional supports mouse wheel scrolling events in application
    /// with a large amount of spatial objects that do not properly handle nonfocused mouse scroll events
    /// </summary>
    public class MouseWheelZoomSlider : MouseWheelSlider
    {
        #region Contructors

        /// <summary>
        /// Both button styles must resolve through FindResource during construction; a missing key
        /// throws here.
        /// </summary>
        public MouseWheelZoomSlider()
        {
            Button zoomOutBtn;
            Button zoomInBtn;

            zoomOutBtn = new Button();
            zoomOutBtn.Style = (Style)FindResource("ZoomSliderControlStyle.ImageButton.ZoomOut");
            zoomOutBtn.Click += Zoom_Click;
            LeftContent = zoomOutBtn;

            zoomInBtn = new Button();
            zoomInBtn.Style = (Style)FindResource("ZoomSliderControlStyle.ImageButton.ZoomIn");
            zoomInBtn.Click += Zoom_Click;
            RightContent = zoomInBtn;
        }

        #endregion

        #region Events

        private void Zoom_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            // Zoom out steps down and any other sender steps up, by LargeChange clamped to the
            // range. For example, Value 3, LargeChange 5 and Minimum 0 give 0.
            if (sender == LeftContent)
                Value = Math.Max(Minimum, Value - LargeChange);
            else
                Value = Math.Min(Maximum, Value + LargeChange);
        }

        #endregion
    }
}
