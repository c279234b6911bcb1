/*
 * A line arrow that spans two reference points. Changing either point queues UpdateArrow on the
 * dispatcher, which works out which corner the arrow starts from, places the control through its
 * left and top margin, sizes it to the points' bounding box and shrinks the arrow head for short
 * spans. ArrowStyle is passed straight to the inner LineArrow.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.ComponentModel;

using Microsoft.Expression.Controls;
using Microsoft.Expression.Media;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for ConnectingLineArrow.xaml
    /// </summary>
    public partial class ConnectingLineArrow : UserControl
    {
        /// <summary>
        /// Both point properties share one change callback, so moving either end redraws the arrow.
        /// </summary>
        public static readonly DependencyProperty StartReferencePointProperty = DependencyProperty.Register(
            "StartReferencePoint", typeof(Point), typeof(ConnectingLineArrow), 
            new PropertyMetadata(default(Point), new PropertyChangedCallback(OnReferencePointChanged)));

        public static readonly DependencyProperty EndReferencePointProperty = DependencyProperty.Register(
            "EndReferencePoint", typeof(Point), typeof(ConnectingLineArrow), 
            new PropertyMetadata(default(Point), new PropertyChangedCallback(OnReferencePointChanged)));

        /// <summary>
        /// Defaults to the same default value as FrameworkElement.Style.
        /// </summary>
        public static readonly DependencyProperty ArrowStyleProperty = DependencyProperty.Register(
            "ArrowStyle", typeof(System.Windows.Style), typeof(ConnectingLineArrow), 
            new PropertyMetadata(FrameworkElement.StyleProperty.
                DefaultMetadata.DefaultValue, new PropertyChangedCallback(OnArrowStyleChanged)));


        public ConnectingLineArrow()
        {
            InitializeComponent();
        }

        void UpdateArrow()
        {
            // Deferred, so setting start and end one after the other leads to updates that both
            // read the final pair of points.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Points straight up in a frame where Y grows upwards; only its direction enters
                // the angle.
                Vector upwardsVector = new Vector(0, Math.Abs(StartReferencePoint.Y != EndReferencePoint.Y ? StartReferencePoint.Y - EndReferencePoint.Y : EndReferencePoint.Y));
                // Y is flipped (start minus end) so positive means the end is above the start on
                // screen.
                Vector referenceSpanVector = new Vector(EndReferencePoint.X - StartReferencePoint.X, StartReferencePoint.Y - EndReferencePoint.Y);
                // Against the upward vector this works out to atan2(span X, span Y): positive when
                // the end is right of the start, beyond ±90 when the end is below it. Start
                // (10,50) to end (40,20) gives span (30,30) and 45 degrees.
                double angle = Vector.AngleBetween(referenceSpanVector, upwardsVector);

                // This shrinks the arrows if the width/height of the control is less than the arrow size.
                double scaleX = Math.Max(0, Math.Min(1, referenceSpanVector.Length / arrow.ArrowSize));
                // Same factor on both axes keeps the head's proportions; a span of length 15 with
                // ArrowSize 30 gives 0.5.
                arrowScaler.ScaleX = scaleX;
                arrowScaler.ScaleY = scaleX;

                // End left of and below the start; start corner top right. In every branch the
                // margin puts the box's top-left at the smaller X and smaller Y of the two points.
                if (angle < -90)
                {
                    arrow.StartCorner = CornerType.TopRight;
                    this.Margin = new Thickness(EndReferencePoint.X, StartReferencePoint.Y, 0, 0);
                }
                else if (angle > 90)
                {
                    // End right of and below the start; the left margin EndX minus span X equals
                    // StartX.
                    arrow.StartCorner = CornerType.TopLeft;
                    this.Margin = new Thickness(EndReferencePoint.X - referenceSpanVector.X, StartReferencePoint.Y, 0, 0);
                }
                else if (angle > 0) 
                {
                    // End right of the start and above or level; for the 45-degree example the
                    // margin is (10,20).
                    arrow.StartCorner = CornerType.BottomLeft;
                    this.Margin = new Thickness(EndReferencePoint.X - referenceSpanVector.X, EndReferencePoint.Y, 0, 0);
                }
                else // angle < 0
                {
                    // Also covers angle exactly 0 or -90: end straight above, or left and level.
                    arrow.StartCorner = CornerType.BottomRight;
                    this.Margin = new Thickness(EndReferencePoint.X, EndReferencePoint.Y, 0, 0);
                }

                // The box is as wide and tall as the span, 30 by 30 in the example.
                this.Width = Math.Abs(referenceSpanVector.X);
                this.Height = Math.Abs(referenceSpanVector.Y);
            }));
        }

        [Category("Appearance")]
        [Description("Gets or sets the current reference point where the linearrow starts.")]
        public Point StartReferencePoint
        {
            get { return (Point)GetValue(StartReferencePointProperty); }
            set { SetValue(StartReferencePointProperty, value); }
        }

        [Category("Appearance")]
        [Description("Gets or sets the current reference point where the linearrow ends.")]
        public Point EndReferencePoint
        {
            get { return (Point)GetValue(EndReferencePointProperty); }
            set { SetValue(EndReferencePointProperty, value); }
        }

        private static void OnReferencePointChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ConnectingLineArrow lineArrow = sender as ConnectingLineArrow;
            if (lineArrow != null)
            {
                lineArrow.UpdateArrow();
            }
        }

        [Category("Appearance")]
        [Description("Gets or sets the style of the embedded LineArrow control.")]
        public System.Windows.Style ArrowStyle
        {
            get { return (System.Windows.Style)GetValue(ArrowStyleProperty); }
            set { SetValue(ArrowStyleProperty, value); }
        }

        private static void OnArrowStyleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ConnectingLineArrow lineArrow = sender as ConnectingLineArrow;
            if (lineArrow != null)
            {
                // A value that isn't a Style becomes null on the inner arrow.
                lineArrow.arrow.Style = args.NewValue as System.Windows.Style;
            }
        }

    }
}
