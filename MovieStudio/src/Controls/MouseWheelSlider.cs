/*
 * Sliders that move their Value on every mouse wheel event and carry two content slots,
 * LeftContent and RightContent, as dependency properties. The volume and zoom variants fill those
 * slots in their constructors with styled buttons whose Click handlers share one routine: a click
 * on the left button lowers Value by LargeChange, any other sender raises it, and both results are
 * clamped to Minimum and Maximum.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace MovieStudio.Controls
{
    public class MouseWheelSlider : Slider
    {
        // ------------------------------------------------------------

            public static readonly DependencyProperty LeftContentProperty = DependencyProperty.Register
            (
                "LeftContent",
                typeof(Object), 
                typeof(MouseWheelSlider),
                new PropertyMetadata(null)
            );

        // ============================================================

            public static readonly DependencyProperty RightContentProperty = DependencyProperty .Register
            (
                "RightContent",
                typeof(Object), 
                typeof(MouseWheelSlider),  
                new PropertyMetadata(null)
             );
    
        // ------------------------------------------------------------
 
        public MouseWheelSlider()
        {
        }

        /// <summary>
        /// in default, zoom or volume is steered through only, if mouse is directly over the element
        /// we want a more simple handling: overall mouseWheel is steering volume/zoom
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);

            // Each wheel event moves Value by exactly one SmallChange whatever the size of Delta,
            // and a Delta of zero counts as downward; with SmallChange 1 and Value 5, Delta 120
            // gives 6 and Delta -240 gives 4. RangeBase coerces the result into Minimum..Maximum.
            if (e.Delta > 0) { Value += SmallChange; }
            else             { Value -= SmallChange; }
        }


        #region Dependency Properties
        
        // Left Content displays on left side of slider
        [Description("Gets or sets the content left of the slider.")]
        [Category("Appearance")]
        public Object LeftContent
        {
            get { return GetValue(LeftContentProperty); }
            set { SetValue(LeftContentProperty, value); }
        }

        // Right Content displays on right side of slider
        [Description("Gets or sets the content right of the slider.")]
        [Category("Appearance")]
        public Object RightContent
        {
            get { return GetValue(RightContentProperty); }
            set { SetValue(RightContentProperty, value); }
        }

        #endregion
    }



    public class MouseWheelVolumeSlider : MouseWheelSlider
    {
        public MouseWheelVolumeSlider()
        {
            Button btnMinus = new Button();
            // FindResource throws if the key is not found, so these style keys must be reachable
            // from the control when the constructor runs.
            btnMinus.Style = (Style)FindResource("VolumeSliderControlStyle.ImageButton.Minus");
            btnMinus.Click += Volume_Click;
            LeftContent = btnMinus;

            Button btnPlus = new Button();
            btnPlus.Style = (Style)FindResource("VolumeSliderControlStyle.ImageButton.Plus");
            btnPlus.Click += Volume_Click;
            RightContent = btnPlus;
        }

        private void Volume_Click(object sender, RoutedEventArgs e)
        {
            // Marking the Click handled stops it bubbling further up the tree.
            e.Handled = true;
 
            // Direction is chosen by reference comparison with the current LeftContent; with
            // Minimum 0, Maximum 100, LargeChange 10 and Value 95, the plus button yields
            // Math.Min(100, 105) = 100.
            if ( sender == LeftContent) { Value = Math.Max(Minimum, Value - LargeChange); }
            else                        { Value = Math.Min(Maximum, Value + LargeChange); }
        }
    }



    public class MouseWheelZoomSlider : MouseWheelSlider
    {
        public MouseWheelZoomSlider()
        {
            Button btnMinus = new Button();
            btnMinus.Style = (Style)FindResource("ZoomSliderControlStyle.ImageButton.ZoomOut");
            btnMinus.Click += Zoom_Click;
            LeftContent = btnMinus;

            Button btnPlus = new Button();
            btnPlus.Style = (Style)FindResource("ZoomSliderControlStyle.ImageButton.ZoomIn");
            btnPlus.Click += Zoom_Click;
            RightContent = btnPlus;
        }

        private void Zoom_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
 
            // Same clamped LargeChange step as the volume slider, applied to the zoom buttons.
            if ( sender == LeftContent) { Value = Math.Max(Minimum, Value - LargeChange); }
            else                        { Value = Math.Min(Maximum, Value + LargeChange); }
        }
    }
}
