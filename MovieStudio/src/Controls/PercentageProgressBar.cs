/*
 * Extends ProgressBar with a percentage string and a clip rectangle that follow the bar's
 * progress. Value, Maximum and Minimum changes, and sets through the IsIndeterminate property
 * declared here, all go to UpdateProgressText. That method recomputes both properties from the new
 * value and the bar's current rendered size.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MovieStudio.Controls
{
    public class PercentageProgressBar : ProgressBar
    {
        #region Dependency Properties
        public static readonly DependencyProperty PercentageTextProperty = DependencyProperty.Register("PercentageText", typeof(string), typeof(PercentageProgressBar), new PropertyMetadata("0 %"));
        /// <summary>
        /// The default is a zero-size rectangle, the same shape UpdateProgressText sets while the
        /// bar is indeterminate.
        /// </summary>
        public static readonly DependencyProperty PercentageClipRectProperty = DependencyProperty.Register("PercentageClipRect", typeof(RectangleGeometry), typeof(PercentageProgressBar), new PropertyMetadata(new RectangleGeometry(new Rect(0, 0, 0, 0), 0, 0, null)));
        #endregion

        #region Properties
        [Description("Gets or sets the current percentage text.")]
        [Category("Appearance")]
        public string PercentageText { get { return (string)GetValue(PercentageTextProperty); } set { SetValue(PercentageTextProperty, value); } }
        [Description("Gets or sets the clip rect for the percentage text.")]
        [Category("Appearance")]
        public RectangleGeometry PercentageClipRect { get { return (RectangleGeometry)GetValue(PercentageClipRectProperty); } set { SetValue(PercentageClipRectProperty, value); } }
        #endregion

        #region constructor
        public PercentageProgressBar()
            : base()
        {
            // TryFindResource returns null rather than throwing when the key is missing, so a
            // missing style leaves Style null instead of failing construction.
            this.Style = this.TryFindResource("PercentageProgressBarStyle") as Style;
        }
        #endregion

        #region methods
        /// <summary>
        /// Hides the base property, so a set through this type also refreshes the text and clip. A
        /// set made through a ProgressBar reference goes straight to the base and skips that
        /// refresh.
        /// </summary>
        public bool IsIndeterminate
        {
            get
            {
                return base.IsIndeterminate;
            }
            set
            {
                base.IsIndeterminate = value;
                UpdateProgressText(this.Value, this.Maximum, this.Minimum);
            }
        }

        void UpdateProgressText(double fCurrentValue, double fMax, double fMin)
        {
            // While indeterminate, the clip collapses to zero width and the text keeps its last
            // value.
            if (IsIndeterminate)
            {
                PercentageClipRect = new RectangleGeometry(new Rect(0, 0, 0, 0), 0, 0, null);
                return;
            }

            // A maximum within 0.00001 of zero is pushed out to plus or minus 0.00001.
            if (fMax > 0 && fMax <= 0.00001)
                fMax = 0.00001;
            else if (fMax < 0 && fMax >= -0.00001)
                fMax = -0.00001;

            double fDelta = fMax - fMin;
            // Example: Minimum 0, Maximum 50 and value 20 give 0.4, so the text is "40 %" and the
            // clip covers 40 % of ActualWidth at full ActualHeight.
            double fRelativeValue = (fCurrentValue - fMin) / fDelta;
            PercentageText = (fRelativeValue * 100).ToString("F0") + " %";
            PercentageClipRect = new RectangleGeometry(new Rect(0, 0, this.ActualWidth * fRelativeValue, this.ActualHeight), 0, 0, null);
        }
        #endregion methods

        #region protected overrides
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
        #endregion protected overrides
    }
}
