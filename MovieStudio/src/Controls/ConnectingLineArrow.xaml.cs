/*
 * Draws a line arrow between StartReferencePoint and EndReferencePoint by making the control
 * itself the bounding box of the two points and telling the embedded arrow which corner to start
 * from. Changing either point calls OnReferencePointChanged, which queues UpdateArrow on the
 * dispatcher. That queued work derives the direction, head scale, start corner, Margin, Width and
 * Height. ArrowStyle is copied onto the embedded arrow's Style whenever it changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Expression.Controls;
using Microsoft.Expression.Media;
using System.ComponentModel;

namespace MovieStudio.Controls
{
    /// <summary>
    /// A <see cref="ConnectingLineArrow"/> is a convenient control that allows to specify the 
    /// control that it is connecting as reference points.
    /// The on-screen <see cref="ConnectingLineArrow"/> automatically adapts its position and rotation
    /// to point to the correct location.
    /// </summary>
    public partial class ConnectingLineArrow : UserControl
    {
        /// <summary>
        /// Both points share OnReferencePointChanged, so setting either one recomputes the whole
        /// layout; each defaults to (0,0).
        /// </summary>
        public static readonly DependencyProperty StartReferencePointProperty =
            DependencyProperty.Register("StartReferencePoint",
                                        typeof(Point),
                                        typeof(ConnectingLineArrow),
                                        new PropertyMetadata(new Point(),
                                                             OnReferencePointChanged));

        public static readonly DependencyProperty EndReferencePointProperty =
           DependencyProperty.Register("EndReferencePoint",
                                       typeof(Point),
                                       typeof(ConnectingLineArrow),
                                       new PropertyMetadata(new Point(),
                                                            OnReferencePointChanged));
       
        /// <summary>
        /// The embedded arrow's Style is only touched from the change callback, so it keeps its
        /// XAML style until ArrowStyle is set.
        /// </summary>
        public static readonly DependencyProperty ArrowStyleProperty =
            DependencyProperty.Register("ArrowStyle",
                                        typeof(Style),
                                        typeof(ConnectingLineArrow),
                                        new PropertyMetadata(
                                            FrameworkElement.StyleProperty.DefaultMetadata.DefaultValue,
                                            OnArrowStyleChanged));

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectingLineArrow"/> class.
        /// </summary>
        public ConnectingLineArrow()
        {
            InitializeComponent();
        }

        private void UpdateArrow()
        {
            // Queued on the dispatcher rather than run inside the property callback; the points
            // are read when the work runs, so every change made before then is seen.
            this.Dispatcher.BeginInvoke(new Action(delegate
            {
                // Calculate the angle of the arrow

                Vector reference = new Vector(0, Math.Abs(StartReferencePoint.Y != EndReferencePoint.Y ? StartReferencePoint.Y-EndReferencePoint.Y : EndReferencePoint.Y));
                // Y is flipped so that up on screen is positive. The reference above points along
                // +Y with length |ΔY|, or |End.Y| when the Y values are equal, which keeps it
                // non-zero unless End.Y is 0.
                Vector endVector = new Vector(EndReferencePoint.X - StartReferencePoint.X, StartReferencePoint.Y - EndReferencePoint.Y);

                // Signed angle from endVector to +Y: its sign follows endVector.X, and its
                // magnitude exceeds 90 when the end lies below the start. Example: Start (10,50)
                // and End (40,20) give endVector (30,30) and an angle of 45.
                double angle = Vector.AngleBetween(endVector, reference);

                // Update size of arrow head

                double newScale = Math.Max(0, Math.Min(1, endVector.Length / this.arrow.ArrowSize));
                // Head scale is the length over ArrowSize, clamped to 0..1, so only lines shorter
                // than the head shrink it; length 5 with ArrowSize 10 gives 0.5.
                arrowScaler.ScaleX = newScale;
                arrowScaler.ScaleY = newScale;

                // Transform the LineArrow

                if (angle < -90)
                {
                    // End is left of and below the start, so the start point is the box's
                    // top-right corner.
                    arrow.StartCorner = CornerType.TopRight;
                    Margin = new Thickness(EndReferencePoint.X, StartReferencePoint.Y, 0, 0);
                }
                else if (angle > 90)
                {
                    arrow.StartCorner = CornerType.TopLeft;
                    // End is below and not to the left; End.X - endVector.X equals Start.X, so the
                    // start is the top-left corner.
                    Margin = new Thickness(EndReferencePoint.X - endVector.X, StartReferencePoint.Y, 0, 0);
                }
                else if (angle > 0)
                {
                    arrow.StartCorner = CornerType.BottomLeft;
                    // End is right of and above or level with the start. In the example: left
                    // 40-30 = 10 and top 20, so the arrow runs from bottom-left (10,50) to
                    // top-right (40,20).
                    Margin = new Thickness(EndReferencePoint.X - endVector.X, EndReferencePoint.Y, 0, 0);
                }
                else
                {
                    arrow.StartCorner = CornerType.BottomRight;
                    // Remaining case, angle from -90 to 0: end is left of and above or level with
                    // the start, or straight above it, so the start is the bottom-right corner.
                    Margin = new Thickness(EndReferencePoint.X, EndReferencePoint.Y, 0, 0);
                }

                // A purely horizontal or vertical line gives a zero height or width.
                Width = Math.Abs(endVector.X);
                Height = Math.Abs(endVector.Y);

            }), null);            
        }

        #region Properties

        /// <summary>
        /// Gets or sets the current <see cref="Point"/> where
        /// the <see cref="ConnectingLineArrow"/> starts.
        /// </summary>
        [Description("Gets or sets the current reference point where the linearrow starts.")]
        [Category("Appearance")]
        public Point StartReferencePoint
        {
            get { return (Point)GetValue(StartReferencePointProperty); }
            set { SetValue(StartReferencePointProperty, value); }
        }

        /// <summary>
        /// Gets or sets the current <see cref="Point"/> value where
        /// the <see cref="ConnectingLineArrow"/> ends.
        /// </summary>
        [Description("Gets or sets the current reference point where the linearrow ends.")]
        [Category("Appearance")]
        public Point EndReferencePoint
        {
            get { return (Point)GetValue(EndReferencePointProperty); }
            set { SetValue(EndReferencePointProperty, value); }
        }

        private static void OnReferencePointChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var arrow = sender as ConnectingLineArrow;
            if (arrow != null)
            {
                arrow.UpdateArrow();
            }
        }

        #endregion

        #region ArrowStyle Property

        /// <summary>
        /// Gets or sets the style of the embedded <see cref="LineArrow"/> control.
        /// </summary>
        [Description("Gets or sets the style of the embedded LineArrow control.")]
        [Category("Appearance")]
        public Style ArrowStyle
        {
            get { return (Style)GetValue(ArrowStyleProperty); }
            set { SetValue(ArrowStyleProperty, value); }
        }

        private static void OnArrowStyleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var arrow = sender as ConnectingLineArrow;
            if (arrow != null)
            {
                arrow.arrow.Style = args.NewValue as Style;
            }
        }

        #endregion
    }
}
