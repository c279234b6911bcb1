using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Helper class for Importers ProgressBar.
    /// Progressbar has a fixed style which shows a percentage text.
    /// In indeterminate state the percentage clip rect is emptied.
    /// </summary>    
    public class PercentageProgressBar : ProgressBar
    {
        #region DependencyProperties

        // ------------------------------------------------------------

        public static readonly DependencyProperty PercentageTextProperty = DependencyProperty.Register
        (
            "PercentageText",
            typeof(string), 
            typeof(PercentageProgressBar), 
            new PropertyMetadata("0 %")
        );

        // ============================================================

        public static readonly DependencyProperty PercentageClipRectProperty = DependencyProperty.Register
        (
            "PercentageClipRect",
            typeof(RectangleGeometry), 
            typeof(PercentageProgressBar), 
            new PropertyMetadata(new RectangleGeometry(new Rect(0, 0, 0, 0), 0, 0))
        );
        
        // ------------------------------------------------------------

        #endregion


        #region Properties

        // ============================================================
        
        [Description("Gets or sets the current percentage text.")]
        [Category("Appearance")]
        public string PercentageText
        {
            get { return (string)GetValue(PercentageTextProperty); }
            set { SetValue(PercentageTextProperty, value); }
        }

        // ============================================================

        [Description("Gets or sets the clip rect for the percentage text.")]
        [Category("Appearance")]
        public RectangleGeometry PercentageClipRect
        {
            get { return (RectangleGeometry)GetValue(PercentageClipRectProperty); }
            set { SetValue(PercentageClipRectProperty, value); }
        }
        
        // ============================================================

        #endregion



        #region public Operators
        
        // ctor. Style could be cached by view XAML...
        public PercentageProgressBar()
        {
            // TryFindResource returns null when the key is missing, and a null Style falls back to
            // the default ProgressBar look.
            Style = TryFindResource("PercentageProgressBarStyle") as Style;
        }


        // hides the base property, so the percentage text gets updated whenever the state changes

        public new bool IsIndeterminate
        {
            get { return base.IsIndeterminate; }
            set
            {
                base.IsIndeterminate = value;
                UpdateProgressText(this.Value, this.Maximum, this.Minimum);
            }
        }
        
        #endregion






        #region private Operators

        // helper which calculate percentage text for Movies progress
        // we have a style with two simple labels in it (one for base text, the blue upper one with a clip rect
        private void UpdateProgressText(double fCurrentValue, double fMax, double fMin)
        {
            if (IsIndeterminate)
            {                
                // An empty clip hides the highlighted text while no percentage applies;
                // PercentageText keeps its last value.
                PercentageClipRect = new RectangleGeometry(new Rect(0, 0, 0, 0), 0, 0);
                return;
            }

            // Keeps a tiny positive or negative maximum away from zero so it cannot collapse into
            // a zero divisor.
            if (fMax > 0 && fMax <= 0.00001) { fMax =  0.00001; }
            else if (fMax < 0 && fMax >=-0.00001) { fMax = -0.00001;  }
            double fDiff = fMax-fMin;

            // The ratio divides the value's offset from Minimum by the range; with Min
            // 0 and Max 200, a value of 50 gives 0.25, "25 %" and a clip a quarter of the width
            // wide.
            double fRatio = (fCurrentValue - fMin) / fDiff;
            PercentageText = (fRatio * 100).ToString("F0") + " %";

            // ActualWidth is 0 before layout, so the clip stays empty until a later value change.
            double width = ( fRatio* this.ActualWidth);
            PercentageClipRect = new RectangleGeometry(new Rect(0, 0, width, this.ActualHeight), 0, 0);            
        }



        // catch reactions, whenever schange is needed
        protected override void OnValueChanged(double oldValue, double newValue)
        {
            base.OnValueChanged(oldValue, newValue);
            UpdateProgressText(newValue, this.Maximum, this.Minimum);
        }
        protected override void OnMaximumChanged(double oldMaximum, double newMaximum)
        {
            base.OnMaximumChanged(oldMaximum, newMaximum);
            UpdateProgressText(this.Value, newMaximum, this.Minimum);
        }
        protected override void OnMinimumChanged(double oldMinimum, double newMinimum)
        {
            base.OnMinimumChanged(oldMinimum, newMinimum);
            UpdateProgressText(this.Value, this.Maximum, newMinimum);
        }
        #endregion
    }
}
