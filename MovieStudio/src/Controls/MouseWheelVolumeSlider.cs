using System;
using System.Windows;
using System.Windows.Controls;

namespace MovieStudio.Controls
{
    /// <summary>
    /// A slider that additional supports mouse wheel scrolling events in application
    /// with a large amount of spatial objects that do not properly handle nonfocused mouse scroll events
    /// </summary>
    public class MouseWheelVolumeSlider : MouseWheelSlider
    {
        #region Contructors

        /// <summary>
        /// The minus and plus buttons take styles that FindResource must resolve during
        /// construction; a missing key throws here.
        /// </summary>
        public MouseWheelVolumeSlider()
        {
            Button volMinusBtn;
            Button volPlusBtn;

            volMinusBtn = new Button();
            volMinusBtn.Style = (Style)FindResource("VolumeSliderControlStyle.ImageButton.Minus");
            volMinusBtn.Click += Volume_Click;
            LeftContent = volMinusBtn;

            volPlusBtn = new Button();
            volPlusBtn.Style = (Style)FindResource("VolumeSliderControlStyle.ImageButton.Plus");
            volPlusBtn.Click += Volume_Click;
            RightContent = volPlusBtn;
        }

        #endregion

        #region Events


        private void Volume_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            // The minus button steps down and any other sender steps up, by LargeChange clamped to
            // the range. For example, Value 95, LargeChange 10 and Maximum 100 give 100.
            if (sender == LeftContent)
                Value = Math.Max(Minimum, Value - LargeChange);
            else
                Value = Math.Min(Maximum, Value + LargeChange);
        }

        #endregion
    }
}
