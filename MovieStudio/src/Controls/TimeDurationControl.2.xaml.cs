/*
 * A WPF StackPanel that edits a time in seconds through hour, minute, second and millisecond
 * boxes; a lookup from effect URIs to their text and icons; and a panel that squeezes its stacked
 * children to fit the height it is given. In the control, typing in a box recomputes Timestamp.
 * Setting Timestamp runs its change callback, HandleUpdateTimes, which queues a rewrite of the
 * boxes on the dispatcher. While that rewrite runs, m_bHideDurationChangedEvent is set so the box
 * handler does not feed partial values back. The measure pass decides whether the label has room,
 * and that choice is combined with DisplayLabel to pick the label's visibility.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for TimeDurationControl.xaml
    /// </summary>
    public partial class TimeDurationControl : StackPanel
    {
        /// <summary>
        /// Each dependency property of this control binds two-way by default, so a plain binding
        /// also writes changes back to the source.
        /// </summary>
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(string), typeof(TimeDurationControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// The default style is read from the application resources once, when the type is first
        /// initialized, so later resource changes do not affect this default.
        /// </summary>
        public static readonly DependencyProperty GotoButtonStyleProperty = DependencyProperty.Register("GotoButtonStyle", typeof(System.Windows.Style), typeof(TimeDurationControl), new FrameworkPropertyMetadata(DefaultGotoButtonStyle, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty HasGotoButtonProperty = DependencyProperty.Register("HasGotoButton", typeof(bool), typeof(TimeDurationControl), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));        
        public static readonly DependencyProperty GotoButtonToolTipProperty = DependencyProperty.Register("GotoButtonToolTip", typeof(object), typeof(TimeDurationControl), new FrameworkPropertyMetadata(">", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// A change of Timestamp calls OnTimestampPropertyChanged, which refreshes the boxes and
        /// asks for OnTimestampChanged to be raised.
        /// </summary>
        public static readonly DependencyProperty TimestampProperty = DependencyProperty.Register("Timestamp", typeof(double), typeof(TimeDurationControl), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTimestampPropertyChanged));
        public static readonly DependencyProperty DisplayLabelProperty = DependencyProperty.Register("DisplayLabel", typeof(bool), typeof(TimeDurationControl), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDisplayLabelChanged));        
        /// <summary>
        /// True only while the queued delegate in HandleUpdateTimes writes the boxes; both the text
        /// handler and HandleUpdateTimes return at once while it is set.
        /// </summary>
        bool m_bHideDurationChangedEvent = false;
        /// <summary>
        /// Set by MeasureOverride when the content needs more width than it is offered; it hides
        /// the label but keeps its space.
        /// </summary>
        bool m_bHideLabelInternal = false;

        public event EventHandler OnGotoButtonClicked;
        public event EventHandler OnTimestampChanged;

        public TimeDurationControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// A button with IsDefault set is pressed by the Enter key in its window.
        /// </summary>
        public void SetGotoButtonAsDefault(bool bIsDefault)
        {
            GotoButton.IsDefault = bIsDefault;
        }

        private void GotoButton_Click(object sender, RoutedEventArgs e)
        {
            if (OnGotoButtonClicked != null)
            {
                OnGotoButtonClicked(this, new EventArgs());
            }
            // Mark this event as handled so it won't bubble up the visual tree.
            e.Handled = true;
        }

        private void IntegerTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (m_bHideDurationChangedEvent == true)
            {
                return;
            }
            // Adds up the boxes in seconds, with the last box counted as thousandths; for example,
            // 1, 2, 3 and 250 give 3600 + 120 + 3 + 0.25 = 3723.25.
            double fValue = edHour.CurrentIntValue*60*60;
            fValue += edMinute.CurrentIntValue*60;
            fValue += edSecond.CurrentIntValue;
            fValue += edFrame.CurrentIntValue/1000.0;
            // Skipping an equal value avoids a pointless property change and the rewrite of the
            // boxes that would follow it.
            if (fValue != Timestamp)
                Timestamp = fValue;
        }

        public void HandleUpdateTimes(double fTime, bool bFireDurationChangedEvent)
        {
            if (m_bHideDurationChangedEvent == true)
            {
                return;
            }
            // The rewrite is deferred to the dispatcher, so the boxes change after the caller
            // returns. Setting Timestamp inside the delegate re-enters this method through the
            // change callback, and that call returns early because the flag is already set.
            this.Dispatcher.BeginInvoke(new Action<double, bool>((double _fTime, bool _bFireEvent) =>
            {
                m_bHideDurationChangedEvent = true;
                Timestamp = fTime;

                // Rounding to three decimals before truncating moves values such as 2.9999 up to
                // whole seconds, so the millisecond box never reaches 1000.
                int iValue = (int)Math.Truncate(Math.Round(fTime, 3));
                // The time is rounded to whole milliseconds, so 2.010 shows 10 and 2.9999 shows
                // 3 seconds and 000.
                edFrame.Text = ((int)Math.Round((fTime - iValue) * 1000)).ToString();
                // Continuing 3723.25: iValue is 3723, the hour is 3723 / 3600 = 1, the remainder
                // is 123, the minute is 2 and the second is 3, with 250 already in the millisecond
                // box.
                edHour.Text = (iValue / 3600).ToString();
                iValue %= (3600);
                edMinute.Text = (iValue / 60).ToString();
                edSecond.Text = (iValue % 60).ToString();

                m_bHideDurationChangedEvent = false;
                // The event is raised only after the flag is cleared and only when the caller
                // asked for it; the property-change callback always asks for it.
                if (bFireDurationChangedEvent && OnTimestampChanged != null)
                {
                    OnTimestampChanged(this, new EventArgs());
                }
            }), new object[] { fTime, bFireDurationChangedEvent });
        }

        protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
        {
            // The content's own size is returned whatever the constraint is; the comparison only
            // decides whether the label is hidden for lack of width.
            System.Windows.Size unconstraintSize = base.MeasureOverride(constraint);
            if ((constraint.Width < unconstraintSize.Width) || (constraint.Width < this.DesiredSize.Width))
            {
                m_bHideLabelInternal = true;
            }
            else
            {
                m_bHideLabelInternal = false;
            }

            UpdateTextLabelVisibility();

            return unconstraintSize;
        }

        #region Public interface
        // General properties of the control.
        [Category("Appearance"), Description("Gets or sets the label.")]
        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        /// <summary>
        /// The resource is looked up on every read; the result is null when it is missing or is not
        /// a Style.
        /// </summary>
        public static Style DefaultGotoButtonStyle
        {
            get
            {
                return Application.Current.TryFindResource("TimelineDurationControl.GoToButtonStyle") as Style;
            }
        }

        [Category("Layout"), Description("Gets or sets the style of the Goto button.")]
        public System.Windows.Style GotoButtonStyle
        {
            get { return (System.Windows.Style)GetValue(GotoButtonStyleProperty); }
            set { SetValue(GotoButtonStyleProperty, value); }
        }

        [Category("Layout"), Description("Gets or sets a value to indicate if the Goto button is displayed or not.")]
        public bool HasGotoButton
        {
            get { return (bool)GetValue(HasGotoButtonProperty); }
            set { SetValue(HasGotoButtonProperty, value); }
        }

        [Category("Appearance"), Description("Gets or sets the content of the Goto button.")]
        public object GotoButtonToolTip
        {
            get { return GetValue(GotoButtonToolTipProperty); }
            set { SetValue(GotoButtonToolTipProperty, value); }
        }

        static void OnTimestampPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimeDurationControl ctrl = (TimeDurationControl)d;
            ctrl.HandleUpdateTimes(((double)e.NewValue), true);
        }

        [Category("Appearance"), Description("Gets or sets the timestamp in seconds.")]
        public double Timestamp
        {
            get { return (double)GetValue(TimestampProperty); }
            set { SetValue(TimestampProperty, value); }
        }

        [Category("Layout"), Description("Gets or sets a value to indicate if the label is displayed or collapse.")]
        public bool DisplayLabel
        {
            get { return (bool)GetValue(DisplayLabelProperty); }
            set { SetValue(DisplayLabelProperty, value); }
        }

        static void OnDisplayLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimeDurationControl ctrl = d as TimeDurationControl;
            if(ctrl != null)
            {
                ctrl.UpdateTextLabelVisibility();
            }
        }

        internal void UpdateTextLabelVisibility()
        {
            // Collapsed from DisplayLabel wins over Hidden from lack of width, because it is
            // checked last.
            Visibility labelVisibility = Visibility.Visible;
            if (m_bHideLabelInternal == true)
            {
                labelVisibility = Visibility.Hidden;
            }
            if (DisplayLabel == false)
            {
                labelVisibility = Visibility.Collapsed;
            }
            textLabel.Visibility = labelVisibility;
        }
        #endregion
    }

    /// <summary>
    /// Maps relative effect URIs to the text id, default text and 96-pixel icon URI of each
    /// transition found in a scanned folder.
    /// </summary>
    public class TransitionDetailProvider
    {
        private Dictionary<Peru.Uri, DataElement> m_aEffects = new Dictionary<Peru.Uri, DataElement>();

        public TransitionDetailProvider()
        {
            m_aEffects = new Dictionary<Peru.Uri, DataElement>();
        }

        ~TransitionDetailProvider()
        {
            m_aEffects = null;
        }

        /// <summary>
        /// Init empties the map first, so calling it again replaces the earlier contents. If the
        /// manager cannot be created or the scan fails, the map stays empty. Two transitions with
        /// the same relative URI make Dictionary.Add throw.
        /// </summary>
        public void Init(Peru.Uri EffectsFolder)
        {
            m_aEffects.Clear();
            using (MovieStudio.Interop.EffectXml.EffectManager xManager = MovieStudio.Interop.EffectXml.EffectManager.CreateInstance())
            {
                if (xManager != null && xManager.ScanPath(EffectsFolder))
                {
                    for (int iIndex = 0; iIndex < xManager.GetTransitionCount(); iIndex++)
                    {
                        using (MovieStudio.Interop.EffectXml.EffectXml xEffect = xManager.GetTransition(iIndex))
                        {
                            DataElement xData = new DataElement();
                            xData.TextId = xEffect.GetTextID();
                            xData.DefaultText = xEffect.GetDefaultText();
                            xData.IconUIri96 = xEffect.GetIconURIForSize(96);

                            m_aEffects.Add(xEffect.GetEffectUriRelative(), xData);
                        }
                    }
                }
            }
        }

        public string GetLocalizedName(Peru.Uri uri)
        {
            DataElement xValue;
            // An unknown URI leaves xValue null and yields an empty string.
            m_aEffects.TryGetValue(uri, out xValue);
            if (xValue == null)
            {
                return "";
            }

            // The stored text id and default text are both passed to the language manager.
            return Ash_Lang2.AshLangManager.GetLocalString(xValue.TextId, xValue.DefaultText);
        }

        public Peru.Uri GetIconUri96(Peru.Uri uri)
        {
            DataElement xValue;
            m_aEffects.TryGetValue(uri, out xValue);
            if (xValue == null)
            {
                // Unknown URIs give null rather than an empty URI.
                return null;
            }

            return xValue.IconUIri96;
        }

        private class DataElement
        {
            public string TextId { get; set; }
            public string DefaultText { get; set; }
            public Peru.Uri IconUIri96 { get; set; }
        }
    }

    /// <summary>
    /// Stacks its children at their natural heights, then scales them vertically so that together
    /// they fill the available height.
    /// </summary>
    public class VerticalScalePanel : StackPanel
    {
        /// <summary>
        /// Starts at -1, meaning not measured yet; MeasureOverride only ever raises it to a larger
        /// natural height.
        /// </summary>
        private double m_fUnscaledHeight;
        private double m_yScale;

        public VerticalScalePanel()
        {
            m_fUnscaledHeight = -1;
        }

        /// <summary>
        /// Gets the unscaled height of this panel as if it was set to
        /// have an height equal to its desired size.
        /// </summary>
        public double GetUnscaledHeight()
        {
            // Measures the children with unlimited space once and caches the height, then
            // invalidates the measure so that layout runs again with normal constraints.
            if (m_fUnscaledHeight <= 0)
            {
                System.Windows.Size childSize = base.MeasureOverride(new Size(double.PositiveInfinity, double.PositiveInfinity));
                m_fUnscaledHeight = childSize.Height;
                this.InvalidateMeasure();
            }
            return m_fUnscaledHeight;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Only the height is unlimited, so the children report their natural stacked height at
            // the real width.
            Size infiniteSize = new Size(availableSize.Width, double.PositiveInfinity);
                    
            Size childSize = base.MeasureOverride(infiniteSize);
            
            if (m_fUnscaledHeight < childSize.Height)
            {
                m_fUnscaledHeight = childSize.Height;
            }
            double fAvailableHeight = MovieStudio.Classes.utils.EnsureDoubleVal(availableSize.Height);
            // For an unbounded or NaN height, or with no child height, the scale stays at 1.
            // Otherwise, for example, 200 available over a 400 natural height gives a scale of
            // 0.5.
            if (Double.IsNaN(availableSize.Height) || Double.IsInfinity(availableSize.Height) || childSize.Height <= 0)
            {
                m_yScale = 1;
            }
            else
            {
                m_yScale = fAvailableHeight / (childSize.Height);
            }

            // The natural, unscaled size is reported back to the parent.
            return childSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // One ScaleTransform object is shared by all the children.
            Transform transform = new ScaleTransform(1, m_yScale);
            double y = 0;
            foreach (UIElement child in this.Children)
            {
                child.RenderTransform = transform;
                // Each child keeps its unscaled height and scales from its own top edge, so only
                // its top position needs the scale. At 0.5, children of heights 100 and 300 start
                // at 0 and 50 and show as 50 and 150 tall.
                child.Arrange(new Rect(new System.Windows.Point(0, m_yScale * y), new System.Windows.Size(finalSize.Width, child.DesiredSize.Height)));
                y += child.DesiredSize.Height;
            }
            return finalSize;
        }
    }
}
