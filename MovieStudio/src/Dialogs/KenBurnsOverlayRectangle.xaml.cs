/*
 * Implements a rectangle overlay that the user drags by its body or resizes from four corner
 * handles, keeping the width-to-height ratio it had when the drag began. On a button press the
 * handler records which part was grabbed, captures the mouse, and snapshots the pointer position
 * and the control's rectangle. Each mouse move rebuilds the rectangle from that snapshot plus the
 * pointer delta, then writes it back as Margin, Width and Height. Releasing the button ends the
 * drag. CenterPoint is derived from Margin and the actual size, and is re-announced after every
 * layout pass.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MovieStudio.Controls;

namespace MovieStudio.Dialogs
{
    /// <summary>
    /// Interaction logic for KenBurnsOverlayRectangle.xaml
    /// </summary>
    public partial class KenBurnsOverlayRectangle : NotifyPropertyChangedUserControl
    {
        /// <summary>
        /// Which part of the overlay is being dragged. None means no drag is active, and
        /// rectangleMouseMove then does nothing.
        /// </summary>
        private enum MoveType
        {
            None = 0,
            Form = 1,
            TopLeft = 2,
            TopRight = 3,
            BottomLeft = 4,
            BottomRight = 5,
        }

        public bool Is169 { get; set; }
        /// <summary>
        /// Smallest width or height, in device-independent units, that a corner drag may request
        /// before the aspect-ratio scaling is applied.
        /// </summary>
        private const double MIN_SIZE = 20;
        private MoveType m_moveType = MoveType.None;
        /// <summary>
        /// Pointer position and control rectangle captured at mouse-down. Every move is computed
        /// from these, not from the previous move, so rounding errors do not accumulate during a
        /// drag.
        /// </summary>
        private Point m_startMousePosition;
        private Rect m_startControlRect;

        /// <summary>
        /// Forwards to the inner backgroundBorder and raises a change notification so that bindings
        /// to this property refresh.
        /// </summary>
        public Brush RectBorderBrush
        {
            get
            {
                return backgroundBorder.BorderBrush;
            }
            set
            {
                backgroundBorder.BorderBrush = value;
                firePropertyChanged("RectBorderBrush");
            }
        }

        public Brush RectBackgroundBrush
        {
            get
            {
                return backgroundBorder.Background;
            }
            set
            {
                backgroundBorder.Background = value;
                firePropertyChanged("RectBackgroundBrush");
            }
        }

        public KenBurnsOverlayRectangle()
        {
            // The DataContext is set before InitializeComponent so that bindings declared in the
            // XAML resolve against this control's own properties.
            this.DataContext = this;
            InitializeComponent();
        }

        /// <summary>
        /// Positions are taken relative to the application's main window. Only differences between
        /// two readings are used, so the common origin cancels out.
        /// </summary>
        private Point getMousePosition()
        {
            return Mouse.GetPosition(Application.Current.MainWindow);
        }

        /// <summary>
        /// Starts a drag. A press on one of the four corner rectangles selects that corner; any
        /// other sender moves the whole form.
        /// </summary>
        private void rectangleMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender == upperLeftRect)
            {
                m_moveType = MoveType.TopLeft;
            }
            else if (sender == upperRightRect)
            {
                m_moveType = MoveType.TopRight;
            }
            else if (sender == lowerLeftRect)
            {
                m_moveType = MoveType.BottomLeft;
            }
            else if (sender == lowerRightRect)
            {
                m_moveType = MoveType.BottomRight;
            }
            else
            {
                m_moveType = MoveType.Form;
            }

            // Capturing the sender keeps move and up events arriving even after the pointer leaves
            // the small handle or the overlay.
            if (!((FrameworkElement)sender).IsMouseCaptured)
            {
                Mouse.Capture((FrameworkElement)sender);
            }

            m_startMousePosition = getMousePosition();
            // The control is positioned through its left and top Margin, so those values serve as
            // its X and Y.
            m_startControlRect = new Rect(Margin.Left, Margin.Top, ActualWidth, ActualHeight);
        }

        /// <summary>
        /// Ends the drag. Releasing capture and resetting m_moveType to None makes later moves
        /// ignored until the next press.
        /// </summary>
        private void rectangleMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (((FrameworkElement)sender).IsMouseCaptured)
            {
                ((FrameworkElement)sender).ReleaseMouseCapture();
            }
            m_moveType = MoveType.None;
        }


        /// <summary>
        /// The new rectangle is bounded by the parent's client area, which starts at (0,0) and has
        /// the parent's actual size.
        /// </summary>
        private void rectangleMouseMove(object sender, MouseEventArgs e)
        {
            if (m_moveType == MoveType.None)
            {
                return;
            }

            Vector moveVector = getMousePosition() - m_startMousePosition;
            Rect containerClientRect = new Rect(0, 0, ((FrameworkElement)Parent).ActualWidth, ((FrameworkElement)Parent).ActualHeight);

            double aspectRatio = 1;

            double newX = m_startControlRect.X;
            double newY = m_startControlRect.Y;
            double newWidth = m_startControlRect.Width;
            double newHeight = m_startControlRect.Height;

            switch (m_moveType)
            {
                // Shifts the rectangle without resizing it and pushes it back inside the
                // container. Example: container width 500, start X 350, width 200, delta +10 gives
                // newX 360; the right edge at 560 exceeds 500 by 60, so newX becomes 300.
                case MoveType.Form:
                    {
                        // Move
                        newX += moveVector.X;
                        newY += moveVector.Y;

                        if (newX < containerClientRect.X)
                        {
                            newX = containerClientRect.X;
                        }
                        if (newX + newWidth > containerClientRect.Right)
                        {
                            newX -= ((newX + newWidth) - containerClientRect.Right);
                        }

                        if (newY < containerClientRect.Y)
                        {
                            newY = containerClientRect.Y;
                        }

                        if (newY + newHeight > containerClientRect.Bottom)
                        {
                            newY -= ((newY + newHeight) - containerClientRect.Bottom);
                        }
                        break;
                    }

                // The top-left corner follows the pointer while the bottom-right corner stays
                // fixed. Width and height first shrink if the left or top edge would leave the
                // container, and are then raised to MIN_SIZE.
                case MoveType.TopLeft:
                    {
                        // Resize
                        newX += moveVector.X;
                        newY += moveVector.Y;

                        newWidth = m_startControlRect.Width - moveVector.X;
                        newHeight = m_startControlRect.Height - moveVector.Y;

                        if (newX < containerClientRect.X)
                        {
                            newWidth -= containerClientRect.X - newX;
                            newX = containerClientRect.X;
                        }

                        // Raising the width to the minimum also moves X left by the same amount,
                        // so the right edge stays where it was.
                        if (newWidth < MIN_SIZE)
                        {
                            newX -= MIN_SIZE - newWidth;
                            newWidth = MIN_SIZE;
                        }

                        if (newY < containerClientRect.Y)
                        {
                            newHeight -= containerClientRect.Y - newY;
                            newY = containerClientRect.Y;
                        }
                        if (newHeight < MIN_SIZE)
                        {
                            newY -= MIN_SIZE - newHeight;
                            newHeight = MIN_SIZE;
                        }

                        // Scaling by the smaller of the two ratios keeps the start aspect ratio
                        // and fits inside both requested sizes. Example: start (100,50,200,100)
                        // with delta (-20,+10) asks for 220x90; the ratio is min(1.1, 0.9) = 0.9,
                        // giving 180x90.
                        aspectRatio = Math.Min(newWidth / m_startControlRect.Width, newHeight / m_startControlRect.Height);
                        newWidth = m_startControlRect.Width * aspectRatio;
                        newHeight = m_startControlRect.Height * aspectRatio;

                        // The rectangle is re-anchored to the original bottom-right corner.
                        // Continuing the example: X = 300 - 180 = 120 and Y = 150 - 90 = 60.
                        newX = m_startControlRect.Right - newWidth;
                        newY = m_startControlRect.Bottom - newHeight;
                        break;
                    }

                // The bottom-left corner stays fixed: X is kept and the rectangle grows upward
                // from the original bottom edge. Only the top edge is clamped to the container
                // here.
                case MoveType.TopRight:
                    {
                        newY += moveVector.Y;
                        newWidth = m_startControlRect.Width + moveVector.X;
                        newHeight = m_startControlRect.Height - moveVector.Y;

                        if (newWidth < MIN_SIZE)
                        {
                            newWidth = MIN_SIZE;
                        }

                        if (newY < containerClientRect.Y)
                        {
                            newHeight -= containerClientRect.Y - newY;
                            newY = containerClientRect.Y;
                        }

                        if (newHeight < MIN_SIZE)
                        {
                            newY -= MIN_SIZE - newHeight;
                            newHeight = MIN_SIZE;
                        }

                        aspectRatio = Math.Min(newWidth / m_startControlRect.Width, newHeight / m_startControlRect.Height);
                        newWidth = m_startControlRect.Width * aspectRatio;
                        newHeight = m_startControlRect.Height * aspectRatio;

                        newX = m_startControlRect.X;
                        newY = m_startControlRect.Bottom - newHeight;

                        break;
                    }

                // The top-right corner stays fixed: the rectangle keeps its original top and grows
                // leftward from the original right edge. Only the left edge is clamped to the
                // container here.
                case MoveType.BottomLeft:
                    {
                        newX += moveVector.X;
                        newWidth = m_startControlRect.Width - moveVector.X;
                        newHeight = m_startControlRect.Height + moveVector.Y;

                        if (newX < containerClientRect.X)
                        {
                            newWidth -= containerClientRect.X - newX;
                            newX = containerClientRect.X;
                        }

                        if (newWidth < MIN_SIZE)
                        {
                            newX -= MIN_SIZE - newWidth;
                            newWidth = MIN_SIZE;
                        }

                        if (newHeight < MIN_SIZE)
                        {
                            newHeight = MIN_SIZE;
                        }

                        aspectRatio = Math.Min(newWidth / m_startControlRect.Width, newHeight / m_startControlRect.Height);
                        newWidth = m_startControlRect.Width * aspectRatio;
                        newHeight = m_startControlRect.Height * aspectRatio;

                        newX = m_startControlRect.Right - newWidth;
                        newY = m_startControlRect.Y;

                        break;
                    }

                // The top-left corner stays fixed. The width and height follow the pointer delta,
                // are raised to MIN_SIZE, and are then scaled to the start ratio.
                case MoveType.BottomRight:
                    {
                        newWidth = m_startControlRect.Width + moveVector.X;
                        newHeight = m_startControlRect.Height + moveVector.Y;

                        if (newWidth < MIN_SIZE)
                        {
                            newWidth = MIN_SIZE;
                        }

                        if (newHeight < MIN_SIZE)
                        {
                            newHeight = MIN_SIZE;
                        }

                        aspectRatio = Math.Min(newWidth / m_startControlRect.Width, newHeight / m_startControlRect.Height);
                        newWidth = m_startControlRect.Width * aspectRatio;
                        newHeight = m_startControlRect.Height * aspectRatio;

                        newX = m_startControlRect.X;
                        newY = m_startControlRect.Y;
                        break;
                    }
            }

            // Margin right and bottom are zeroed and an explicit size is set, so the result is
            // fully described by left, top, width and height. Listeners are told through the
            // "Position" name.
            Margin = new Thickness(newX, newY, 0, 0);
            Width = newWidth;
            Height = newHeight;
            firePropertyChanged("Position");
        }

        /// <summary>
        /// The center is derived from the left/top Margin plus half of the actual size. It
        /// therefore lags a Width or Height change until the next layout pass.
        /// </summary>
        public Point CenterPoint
        {
            get
            {
                Thickness thickness = this.Margin;
                return new Point(thickness.Left + (this.ActualWidth / 2), this.Margin.Top + (this.ActualHeight / 2));
            }
        }

        /// <summary>
        /// ActualWidth and ActualHeight change only after layout, so CenterPoint is re-announced
        /// after every layout pass rather than when the size is set.
        /// </summary>
        private void NotifyPropertyChangedUserControl_LayoutUpdated(object sender, EventArgs e)
        {
            firePropertyChanged("CenterPoint");
        }
    }
}
