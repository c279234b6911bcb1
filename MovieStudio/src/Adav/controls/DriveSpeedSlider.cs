/*
 * Shows a slider whose positions stand for the entries of a list of drive speeds, with a row of
 * text labels under it on a canvas, one per speed. UpdateTickLabels rebuilds the slider range and
 * the whole label row from Speeds and the current width. A rebuild is queued on the Dispatcher
 * whenever the control's size, the label template, the Speeds instance or that collection's
 * contents change. A SelectedIndex change does not rebuild: UpdateSelectedTick only swaps the
 * opacity of the old and new labels, finding them by their position among the canvas children.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using MovieStudio.Adav.classes;

namespace MovieStudio.Adav.controls
{
    /// <summary>
    /// Interaction logic for DriveSpeedSlider.xaml
    /// </summary>
    public partial class DriveSpeedSlider : UserControl
    {

        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DriveSpeedSlider()
        {
            // InitializeComponent must run first because it creates slider and bottomTicksCanvas,
            // which are used below.
            InitializeComponent();

            slider.Maximum = 0;
            // Starts with a zero range and an empty label canvas until Speeds is set.
            UpdateTickLabels();
        }

        /// <summary>
        /// Handles resizing of the control.
        /// Causes tick labels to be repositioned since they are anchored to the slider's bottom.
        /// </summary>
        void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Queued rather than run inside the event, so the rebuild happens after this handler
            // returns; the rebuild then reads ActualWidth to spread the labels.
            Dispatcher.BeginInvoke((Action)(() => UpdateTickLabels()));
        }
        #endregion

        #region Dependency Properties

        /// <summary>
        /// Gets or sets the DataTemplate for a tick label.
        /// </summary>
        [Description("Gets or sets the DataTemplate for a tick label."), Category("Appearance")]
        public DataTemplate TickLabelTemplate
        {
            get { return (DataTemplate)GetValue(TickLabelTemplateProperty); }
            set { SetValue(TickLabelTemplateProperty, value); }
        }
        public static readonly DependencyProperty TickLabelTemplateProperty =
            DependencyProperty.Register(
            "TickLabelTemplate",
            typeof(DataTemplate),
            typeof(DriveSpeedSlider),
            new PropertyMetadata(DefaultTickLabelTemplate, OnTickLabelTemplateChanged));
        /// <summary>
        /// Existing labels were built with the old template, so the whole row is rebuilt.
        /// </summary>
        public static void OnTickLabelTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DriveSpeedSlider _ctrl = (DriveSpeedSlider)d;
            _ctrl.Dispatcher.BeginInvoke((Action<DriveSpeedSlider>)((DriveSpeedSlider ctrl) => ctrl.UpdateTickLabels()), _ctrl);
        }

        public static DataTemplate DefaultTickLabelTemplate
        {
            // Builds a new template on every read: a vertical StackPanel holding one centered
            // TextBlock whose Text binds to the data context, which for a label is the speed
            // string that CreateTick passes as Content.
            get 
            {
                DataTemplate dt = new DataTemplate();
                FrameworkElementFactory stackPanel = new FrameworkElementFactory(typeof(StackPanel));
                stackPanel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical);
                FrameworkElementFactory tb = new FrameworkElementFactory(typeof(TextBlock));
                tb.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                tb.SetValue(TextBlock.MarginProperty, new Thickness(1,0,1,0));
                tb.SetBinding(TextBlock.TextProperty, new Binding());
                stackPanel.AppendChild(tb);
                dt.VisualTree = stackPanel;
                return dt;
            }
        }
        /// <summary>
        /// Gets or sets the list of available drive speeds.
        /// </summary>
        [Description("Gets or sets the list of available drive speeds."), Category("Appearance")]
        public System.Collections.ObjectModel.ObservableCollection<DriveSpeed> Speeds
        {
            // The getter casts to ObservableCollection and gives null for other enumerables, while
            // the property is registered as IEnumerable<DriveSpeed> and UpdateTickLabels reads the
            // raw value.
            get { return GetValue(SpeedsProperty) as System.Collections.ObjectModel.ObservableCollection<DriveSpeed>; }
            set { SetValue(SpeedsProperty, value); }
        }
        public static readonly DependencyProperty SpeedsProperty =
            DependencyProperty.Register(
            "Speeds",
            typeof(IEnumerable<DriveSpeed>),
            typeof(DriveSpeedSlider),
            new PropertyMetadata(null, OnSpeedsChanged));
        /// <summary>
        /// Moves the CollectionChanged subscription from the old collection to the new one, so
        /// edits to the list (not only replacing it) redraw the labels, and the old collection
        /// stops calling this control. A rebuild is queued only when the new value is an
        /// ObservableCollection.
        /// </summary>
        public static void OnSpeedsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var _ctrl = (DriveSpeedSlider)d;

            //Remove collection changed handler of old value
            var collection = e.OldValue as ObservableCollection<DriveSpeed>;
            if (collection != null)
            {
                collection.CollectionChanged -= _ctrl.SpeedsCollection_CollectionChanged ;
            }

            //Add collection changed handler of new value
            var collectionNew = e.NewValue as ObservableCollection<DriveSpeed>;
            if (collectionNew != null)
            {
                collectionNew.CollectionChanged += _ctrl.SpeedsCollection_CollectionChanged;
                _ctrl.Dispatcher.BeginInvoke((Action<DriveSpeedSlider>)((DriveSpeedSlider ctrl) => ctrl.UpdateTickLabels()), _ctrl);
            }
        }
        /// <summary>
        /// Any add, remove, replace or reset in Speeds leads to a full queued rebuild.
        /// </summary>
        void SpeedsCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Dispatcher.BeginInvoke((Action)(() => UpdateTickLabels()));
        }

        /// <summary>
        /// Gets or sets the index of the selected DriveSpeed.
        /// </summary>
        [Description("Gets or sets the index of the selected DriveSpeed."), Category("Appearance")]
        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }
        public static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register(
            "SelectedIndex",
            typeof(int),
            typeof(DriveSpeedSlider),
            new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedIndexChanged));
        /// <summary>
        /// Binds two-way by default; the default of -1 highlights no label.
        /// </summary>
        public static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var _ctrl = (DriveSpeedSlider)d;
            var old = (int)e.OldValue;
            var value = (int)e.NewValue;
            _ctrl.UpdateSelectedTick(old, value);
        }

        /// <summary>
        /// Gets or sets the style of the slider inside the DriveSpeedSlider.
        /// </summary>
        [Description("Gets or sets the style of the slider inside the DriveSpeedSlider."), Category("Appearance")]
        public Style SliderStyle
        {
            get { return (Style)GetValue(SliderStyleProperty); }
            set { SetValue(SliderStyleProperty, value); }
        }
        public static readonly DependencyProperty SliderStyleProperty =
            DependencyProperty.Register(
            "SliderStyle",
            typeof(Style),
            typeof(DriveSpeedSlider),
            new FrameworkPropertyMetadata(DefaultStyleKeyProperty.DefaultMetadata.DefaultValue, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Gets or sets the style of the canvas with the tick labels.
        /// </summary>
        [Description("Gets or sets the style of the canvas with the tick labels."), Category("Appearance")]
        public Style TickLabelCanvasStyle
        {
            get { return (Style)GetValue(TickLabelCanvasStyleProperty); }
            set { SetValue(TickLabelCanvasStyleProperty, value); }
        }
        public static readonly DependencyProperty TickLabelCanvasStyleProperty =
            DependencyProperty.Register(
            "TickLabelCanvasStyle",
            typeof(Style),
            typeof(DriveSpeedSlider),
            new FrameworkPropertyMetadata(DefaultStyleKeyProperty.DefaultMetadata.DefaultValue, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        #endregion

        #region Private methods
        /// <summary>
        /// Copies Speeds into a list and sets slider.Maximum to the last index (0 for null or
        /// empty), so each slider step is one speed. It then clears the canvas and, when there are
        /// at least two speeds, adds one label per speed. With exactly one speed, Maximum is 0 and
        /// no label is drawn.
        /// </summary>
        private void UpdateTickLabels()
        {
            var speedsValue = GetValue(SpeedsProperty) as IEnumerable<DriveSpeed>;
            var speeds = speedsValue == null ? null : new List<DriveSpeed>(speedsValue);
            if (speeds == null || speeds.Count < 1)
            {
                slider.Maximum = 0;
            }
            else
            {
                slider.Maximum = speeds.Count - 1;
            }
            bottomTicksCanvas.Children.Clear();

            var count = (int)slider.Maximum;
            if (count > 0)
            {
                // Labels are spread evenly over the control's width; mid uses integer division, so
                // for count 3, mid is 1.
                double interval = ActualWidth / count;
                double mid = count / 2;

                for (int i = 0; i <= count; i++)
                {
                    DriveSpeed speed = speeds[i];
                    // A null entry gets no label, but later labels keep their own x positions.
                    if (speed == null)
                        continue;

                    double x = i * interval;

                    var labelContent = CreateTick(speed.ToString());
                    // The selected label is drawn fully opaque and the others at half opacity;
                    // UpdateSelectedTick later uses the same two values.
                    labelContent.SetValue(Control.OpacityProperty, SelectedIndex == i ? 1.0 : 0.5);
                    labelContent.SetValue(Canvas.TopProperty, 0.0);

                    // Measured with unlimited space and arranged at its desired size so that
                    // ActualWidth is known before positioning, even though the label is not yet in
                    // the canvas.
                    labelContent.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    labelContent.Arrange(new Rect(0, 0, labelContent.DesiredSize.Width, labelContent.DesiredSize.Height));

                    // Example with ActualWidth 300, four speeds (count 3, interval 100, mid 1) and
                    // 40-wide labels: index 0 sits at 0; index 1 at x 100 is centred to 80 with no
                    // nudge since it equals mid; index 2 at x 200 is centred to 180 and nudged to
                    // 179; index 3 at x 300 would overflow, so it is right-aligned at 260.
                    if (i == 0)
                        labelContent.SetValue(Canvas.LeftProperty, (double)0);
                    else if (x + labelContent.ActualWidth <= ActualWidth)
                    {
                        double iCorrectedX = x - labelContent.ActualWidth / 2.0;
                        // A centred label is shifted toward the middle by one unit per index of
                        // distance from mid.
                        if (i < mid)
                            iCorrectedX += mid - i;
                        else if (i > mid)
                            iCorrectedX -= i - mid;
                        labelContent.SetValue(Canvas.LeftProperty, iCorrectedX);
                    }
                    else
                        labelContent.SetValue(Canvas.LeftProperty, ActualWidth - labelContent.ActualWidth);

                    bottomTicksCanvas.Children.Add(labelContent);
                }
            }
        }
        /// <summary>
        /// Returns early when the canvas does not exist yet or holds no labels; indices outside the
        /// children range, including -1, are ignored.
        /// </summary>
        private void UpdateSelectedTick(int oldIndex, int newIndex)
        {
            if (bottomTicksCanvas == null)
                return;

            if (bottomTicksCanvas.Children.Count == 0)
                return;

            var cCount = bottomTicksCanvas.Children.Count;

            if ((oldIndex >= 0) && (oldIndex < cCount))
                bottomTicksCanvas.Children[oldIndex].Opacity = 0.5;

            if ((newIndex >= 0) && (newIndex < cCount))
                bottomTicksCanvas.Children[newIndex].Opacity = 1.0;
        }
        /// <summary>
        /// Wraps the text in a ContentPresenter, falling back to the default template when
        /// TickLabelTemplate is null.
        /// </summary>
        private ContentPresenter CreateTick(string text)
        {
            var template = TickLabelTemplate;
            if (null == template)
                template = DefaultTickLabelTemplate;

            return new ContentPresenter() { Content = text, ContentTemplate = template };
        }

        #endregion
    }
}
