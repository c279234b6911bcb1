/*
 * Shows a slider above a canvas of text labels, one label for each DriveSpeed in Speeds, with the
 * slider's Maximum set to the number of speeds minus one. UpdateTickLabels rebuilds every label
 * from scratch and spaces them across the control's width. The rebuild is queued on the dispatcher
 * whenever the Speeds value is replaced, an observable Speeds collection changes, the label
 * template changes or the control is resized, and it runs once directly in the constructor. A
 * SelectedIndex change does not rebuild anything; UpdateSelectedTick only sets the old label to
 * opacity 0.5 and the new one to 1.0. Each label is a ContentPresenter that shows the speed's text
 * through TickLabelTemplate or a default template built in code.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MovieStudio.Adav.classes;



namespace MovieStudio.Adav.controls
{
    /// <summary>
    /// A slider with configurable text ticks below it.
    /// </summary>
    public partial class DriveSpeedSlider : System.Windows.Controls.UserControl
    {
        #region Dependency Properties

        /// <summary>
        /// Represents DataTemplate for a tick label.
        /// </summary>
        public static readonly DependencyProperty TickLabelTemplateProperty =
                              DependencyProperty.Register("TickLabelTemplate",
                              typeof(DataTemplate),
                              typeof(DriveSpeedSlider),
                              new PropertyMetadata(DefaultTickLabelTemplate, OnTickLabelTemplateChanged));

        /// <summary>
        /// The rebuild is queued on the dispatcher instead of running inside the property change,
        /// so it runs later on the UI thread.
        /// </summary>
        public static void OnTickLabelTemplateChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var element = (DriveSpeedSlider)d;

            element.Dispatcher.BeginInvoke(new Action<DriveSpeedSlider>((_ctrl) =>
            {
                _ctrl.UpdateTickLabels();
            }), element);
        }

        /// <summary>
        /// Each call builds a new template: a vertical StackPanel holding a centered TextBlock with
        /// 1-unit left and right margins. It is also read once as the dependency property's
        /// default, so that default is one shared instance.
        /// </summary>
        public static DataTemplate DefaultTickLabelTemplate
        {
            get
            {
                DataTemplate result = new DataTemplate();

                FrameworkElementFactory stackPanelFactory = new FrameworkElementFactory(typeof(StackPanel));
                stackPanelFactory.SetValue(StackPanel.OrientationProperty, Orientation.Vertical);

                FrameworkElementFactory textBlockFactory = new FrameworkElementFactory(typeof(TextBlock));
                textBlockFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);

                textBlockFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(1.0, 0.0, 1.0, 0.0));
                // An empty Binding targets the DataContext, which inside a ContentPresenter's
                // template is its Content, here the speed text passed to CreateTick.
                textBlockFactory.SetBinding(TextBlock.TextProperty, new Binding());
                stackPanelFactory.AppendChild(textBlockFactory);

                result.VisualTree = stackPanelFactory;

                return result;
            }
        }

        /// <summary>
        /// Represents a list of available drive speeds to choose from.
        /// </summary>
        public static readonly DependencyProperty SpeedsProperty =
                              DependencyProperty.Register("Speeds",
                              typeof(System.Collections.Generic.IEnumerable<DriveSpeed>),
                              typeof(DriveSpeedSlider),
                              new PropertyMetadata(null, OnSpeedsChanged));

        /// <summary>
        /// Change subscriptions follow the value: the handler is removed from the old collection
        /// and added to the new one. Only ObservableCollection values are subscribed and trigger a
        /// rebuild here; a null value or another kind of enumerable does neither.
        /// </summary>
        public static void OnSpeedsChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var element = (DriveSpeedSlider)d;

            var oldSpeeds = e.OldValue as ObservableCollection<DriveSpeed>;
            if (oldSpeeds != null)
            {
                oldSpeeds.CollectionChanged -= element.SpeedsCollection_CollectionChanged;
            }

            var newSpeeds = e.NewValue as ObservableCollection<DriveSpeed>;
            if (newSpeeds != null)
            {
                newSpeeds.CollectionChanged += element.SpeedsCollection_CollectionChanged;

                element.Dispatcher.BeginInvoke(new Action<DriveSpeedSlider>((_ctrl) =>
                {
                    _ctrl.UpdateTickLabels();
                }), element);
            }
        }

        /// <summary>
        /// Any kind of change (add, remove, replace, reset) queues a full rebuild of all labels.
        /// </summary>
        private void SpeedsCollection_CollectionChanged(object sender,
                                                        NotifyCollectionChangedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateTickLabels();
            }));
        }

        /// <summary>
        /// Represents an index of the selected DriveSpeed.
        /// </summary>
        public static readonly DependencyProperty SelectedIndexProperty =
                              DependencyProperty.Register("SelectedIndex",
                              typeof(int), typeof(DriveSpeedSlider),
                              new FrameworkPropertyMetadata(-1,
                                                            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                                                            OnSelectedIndexChanged));

        /// <summary>
        /// SelectedIndex defaults to -1, which highlights no label; it binds two-way by default. A
        /// change only moves the highlight between existing labels and does not rebuild them.
        /// </summary>
        public static void OnSelectedIndexChanged(DependencyObject d,
                                                  DependencyPropertyChangedEventArgs e)
        {
            var element = (DriveSpeedSlider)d;

            var oldIndex = (int)e.OldValue;
            var newIndex = (int)e.NewValue;

            element.UpdateSelectedTick(oldIndex, newIndex);
        }

        /// <summary>
        /// Represents a Style of the slider inside a DriveSpeedSlider.
        /// </summary>
        public static readonly DependencyProperty SliderStyleProperty =
                              DependencyProperty.Register("SliderStyle",
                              typeof(Style), typeof(DriveSpeedSlider),
                              new FrameworkPropertyMetadata(FrameworkElement.DefaultStyleKeyProperty.DefaultMetadata.DefaultValue,
                                                            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Represents a Style of canvas with tick labels.
        /// </summary>
        public static readonly DependencyProperty TickLabelCanvasStyleProperty =
                              DependencyProperty.Register("TickLabelCanvasStyle",
                              typeof(Style), typeof(DriveSpeedSlider),
                              new FrameworkPropertyMetadata(FrameworkElement.DefaultStyleKeyProperty.DefaultMetadata.DefaultValue,
                                                            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        #endregion

        /// <summary>
        /// Starts with Maximum 0. Speeds is still unset at this point, so the first
        /// UpdateTickLabels only clears the canvas.
        /// </summary>
        public DriveSpeedSlider()
        {
            InitializeComponent();

            slider.Maximum = 0;
            UpdateTickLabels();
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Label positions are computed from ActualWidth, so every resize lays the labels out
            // again.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateTickLabels();
            }));
        }

        #region Public Properties

        /// <summary>
        /// Gets or sets the DataTemplate for a tick label.
        /// </summary>
        [Category("Appearance"), Description("Gets or sets the DataTemplate for a tick label.")]
        public DataTemplate TickLabelTemplate
        {
            get { return (DataTemplate)GetValue(TickLabelTemplateProperty); }
            set { SetValue(TickLabelTemplateProperty, value); }
        }

        /// <summary>
        /// Gets or sets the list of available drive speeds.
        /// </summary>
        [Category("Appearance"), Description("Gets or sets the list of available drive speeds.")]
        public ObservableCollection<DriveSpeed> Speeds
        {
            // Returns null when the stored value is an enumerable that is not an
            // ObservableCollection, while UpdateTickLabels still reads such a value through
            // GetValue.
            get { return GetValue(SpeedsProperty) as ObservableCollection<DriveSpeed>; }
            set { SetValue(SpeedsProperty, value); }
        }

        /// <summary>
        /// Gets or sets the index of the selected DriveSpeed.
        /// </summary>
        [Category("Appearance"), Description("Gets or sets the index of the selected DriveSpeed.")]
        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }

        /// <summary>
        /// Gets or sets the style of the slider inside the DriveSpeedSlider.
        /// </summary>
        [Category("Appearance"), Description("Gets or sets the style of the slider inside the DriveSpeedSlider.")]
        public Style SliderStyle
        {
            get { return (Style)GetValue(SliderStyleProperty); }
            set { SetValue(SliderStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the style of the canvas with the tick labels.
        /// </summary>
        [Category("Appearance"), Description("Gets or sets the style of the canvas with the tick labels.")]
        public Style TickLabelCanvasStyle
        {
            get { return (Style)GetValue(TickLabelCanvasStyleProperty); }
            set { SetValue(TickLabelCanvasStyleProperty, value); }
        }

        #endregion

        #region Protected and Private Methods

        private void UpdateTickLabels()
        {
            // A list is taken so the speeds can be indexed; the result is null when Speeds is
            // unset.
            var speeds = (GetValue(SpeedsProperty) as IEnumerable<DriveSpeed>)?.ToList();
            if (speeds == null || speeds.Count < 1)
            {
                slider.Maximum = 0;
            }
            else
            {
                // For example, 5 speeds give Maximum 4. A single speed gives Maximum 0, and then
                // no label is drawn because the loop below requires a value above zero.
                slider.Maximum = speeds.Count - 1;
            }
            // Old labels are removed before new ones are added, so the canvas never holds two
            // sets.
            bottomTicksCanvas.Children.Clear();

            int numberOfSpeeds = (int)slider.Maximum;
            if (numberOfSpeeds > 0)
            {
                // Ticks sit at equal steps from 0 to ActualWidth. For example, a width of 300 with
                // 4 speeds gives numberOfSpeeds 3 and ticks at 0, 100, 200 and 300.
                double tickDistance = ActualWidth / numberOfSpeeds;
                // Integer division happens before the conversion to double, so 3 / 2 gives 1.0.
                double middle = (numberOfSpeeds / 2);

                for (int i = 0; i <= numberOfSpeeds; i++)
                {
                    var driveSpeed = speeds[i];
                    if (driveSpeed != null)
                    {


                        double tickPos = i * tickDistance;

                        var tickLabel = CreateTick(driveSpeed.ToString());
                        // Only the selected speed is fully opaque; UpdateSelectedTick later
                        // adjusts these same opacities in place.
                        tickLabel.SetValue(OpacityProperty, this.SelectedIndex == i ? 1.0 : 0.5);

                        // align the top of the tick to the vertical center of the TrackTick line
                        tickLabel.SetValue(Canvas.TopProperty, 0.0);

                        // make sure sizes are measured and arranged before we decide how to align them horizontally
                        tickLabel.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                        // Measure and Arrange here give the label a real ActualWidth, which the
                        // horizontal placement below needs.
                        tickLabel.Arrange(new Rect(0, 0, tickLabel.DesiredSize.Width, tickLabel.DesiredSize.Height));

                        if (i == 0)
                        {
                            // first tick - don't bother centering it
                            tickLabel.SetValue(Canvas.LeftProperty, 0.0);
                        }
                        else if (tickPos + tickLabel.ActualWidth <= ActualWidth)
                        {
                            // general case - center on tick
                            double centeredPos = (tickPos - (tickLabel.ActualWidth / 2.0));

                            // Labels are nudged one unit per index toward the middle. For a width
                            // of 300 with 4 speeds and labels 40 wide, i=1 centers at 100-20=80
                            // with no nudge, and i=2 gives 200-20-1=179.
                            if (i < middle)
                                centeredPos += middle - i;
                            else if (i > middle)
                                centeredPos -= i - middle;

                            // The last tick is at ActualWidth, so its position plus any positive
                            // label width goes past the edge. That label, and any earlier one that
                            // would also overflow, takes the branch below and is right-aligned,
                            // for example at 300-40=260.
                            tickLabel.SetValue(Canvas.LeftProperty, centeredPos);
                        }
                        else
                        {
                            // last tick - keep it within the bounds of the slider
                            tickLabel.SetValue(Canvas.LeftProperty, ActualWidth - tickLabel.ActualWidth);
                        }

                        bottomTicksCanvas.Children.Add(tickLabel);
                    }
                }
            }
        }

        /// <summary>
        /// Only touches labels that already exist: it returns when the canvas is missing or empty,
        /// and ignores indices outside the label range, such as the default -1. Labels are looked
        /// up by their position among the canvas children.
        /// </summary>
        private void UpdateSelectedTick(int oldIndex, int newIndex)
        {
            var numLabels = bottomTicksCanvas?.Children.Count ?? 0;
            if (bottomTicksCanvas == null || numLabels <= 0) return;
            if (oldIndex >= 0 && oldIndex < numLabels)
            {
                bottomTicksCanvas.Children[oldIndex].Opacity = 0.5;
            }

            if (newIndex >= 0 && newIndex < numLabels)
            {
                bottomTicksCanvas.Children[newIndex].Opacity = 1.0;
            }
        }

        private ContentPresenter CreateTick(string text)
        {
            // Falls back to the default template when TickLabelTemplate has been set to null.
            DataTemplate dataTemplate =  TickLabelTemplate;

            if (dataTemplate == null)
                dataTemplate = DefaultTickLabelTemplate;
            
            // The content is the speed's ToString text, which the template's empty Binding
            // displays.
            return new ContentPresenter() { Content = text, ContentTemplate = dataTemplate };
        }

        #endregion
    }
}
