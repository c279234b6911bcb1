/*
 * Shows a busy indicator built from five elements, p0 to p4, and animates them while the canvas is
 * visible. On becoming visible, a storyboard resource is cloned once per element, each clone
 * starting 100 ms after the previous, and the clones are kept in a list. On becoming hidden, they
 * are stopped and dropped. Canvas size changes, and size changes of p0 when DotSizeFactor is
 * positive, rerun the layout: it centers each element, sizes e0 to e4 from the smaller canvas side
 * and sets the vertical offset of et0 to et4.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace MovieStudio.Controls
{
    public partial class ProgressRing : UserControl
    {
        #region Dependency Properties
        /// <summary>
        /// The default comes from one DefaultDotStyle call at registration, so every instance
        /// without its own DotStyle shares that Style object.
        /// </summary>
        public static readonly DependencyProperty DotStyleProperty = DependencyProperty.Register("DotStyle", typeof(Style), typeof(ProgressRing), new PropertyMetadata(DefaultDotStyle));
        public static readonly DependencyProperty DotSizeFactorProperty = DependencyProperty.Register("DotSizeFactor", typeof(double), typeof(ProgressRing), new PropertyMetadata(0.1d));
        #endregion

        #region Properties
        public static Style DefaultDotStyle
        {
            get
            {
                // Each get builds a new Style for ellipses: white fill and stroke, half opacity
                // and a minimum size of 1.
                return new Style
                {
                    TargetType = typeof(Ellipse),
                    Setters = 
					{
						new Setter(MinHeightProperty, 1d),
						new Setter(MinWidthProperty, 1d),
						new Setter(Shape.FillProperty, Brushes.White),
						new Setter(Shape.StrokeProperty, Brushes.White),
						new Setter(OpacityProperty, 0.5d)
					}
                };
            }
        }

        [Description("Gets or sets the style of each rotating point.")]
        [Category("Appearance")]
        public Style DotStyle { get { return (Style)GetValue(DotStyleProperty); } set { SetValue(DotStyleProperty, value); } }
        [Description("Gets or sets a factor to resize the dots in propertion to the current control size (To use style definitions set to 0).")]
        [Category("Appearance")]
        public double DotSizeFactor
        {
            get
            {
                return (double)GetValue(DotSizeFactorProperty);
            }

            set
            {
                // The setter clamps into 0 to 1 (1.5 becomes 1) and then reapplies layout. A value
                // of 0 makes layout use p0's own width as the dot size.
                if (value < 0)
                    SetValue(DotSizeFactorProperty, 0d);
                else if (value > 1)
                    SetValue(DotSizeFactorProperty, 1d);
                else
                    SetValue(DotSizeFactorProperty, value);

                UpdatePointMarginsAndTranslates();
            }
        }
        #endregion

        /// <summary>
        /// Null when no animations run; while visible it holds one cloned storyboard per element.
        /// </summary>
        private List<Storyboard> m_aStoryboards;

        public ProgressRing()
        {
            this.InitializeComponent();
            m_aStoryboards = null;
        }

        #region private methods
        private void ApplyStoryboardToPoint(Storyboard baseStoryBoard, DependencyObject targetElement, double fStartTimeMillis)
        {
            if (baseStoryBoard == null || targetElement == null)
                return;

            // Cloning gives each element its own copy, so setting its target and begin time leaves
            // the shared resource unchanged.
            Storyboard animationStoryboard = baseStoryBoard.Clone();
            animationStoryboard.BeginTime = TimeSpan.FromMilliseconds(fStartTimeMillis);

            // Every child must be a DoubleAnimation, since the loop casts each one.
            foreach (DoubleAnimation a in animationStoryboard.Children)
            {
                Storyboard.SetTarget(a, targetElement);
            }

            // The list must already exist; UpdatePointAnimations creates it before calling this.
            m_aStoryboards.Add(animationStoryboard);
            animationStoryboard.Begin();
        }

        private void UpdatePointAnimations(bool bStartAnimation)
        {
            if (bStartAnimation)
            {
                if (m_aStoryboards == null)
                    m_aStoryboards = new List<Storyboard>();

                // Starting only when the list is empty keeps a repeated visible signal from
                // stacking a second set of animations.
                if (m_aStoryboards.Count < 1)
                {
                    Storyboard baseStoryboard = (Storyboard)FindResource("MyMetroLoadingBaseAnimation");
                    ApplyStoryboardToPoint(baseStoryboard, p0, 0);
                    ApplyStoryboardToPoint(baseStoryboard, p1, 100);
                    ApplyStoryboardToPoint(baseStoryboard, p2, 200);
                    ApplyStoryboardToPoint(baseStoryboard, p3, 300);
                    ApplyStoryboardToPoint(baseStoryboard, p4, 400);
                }
            }
            else
            {
                if (m_aStoryboards != null)
                {
                    foreach (var storyboard in m_aStoryboards)
                    {
                        storyboard.Stop();
                    }
                    m_aStoryboards.Clear();
                    m_aStoryboards = null;
                }
            }
        }

        private void UpdatePointMarginsAndTranslates()
        {
            double canvasWidth = baseCanvas.ActualWidth;
            double canvasHeight = baseCanvas.ActualHeight;
            double borderSize = p0.ActualWidth;

            // Layout is skipped when any of the three measurements is NaN or infinite.
            if (double.IsNaN(canvasWidth) || double.IsInfinity(canvasWidth) ||
                double.IsNaN(canvasHeight) || double.IsInfinity(canvasHeight) ||
                double.IsNaN(borderSize) || double.IsInfinity(borderSize))
                return;

            // Example: a canvas of 100 by 80 with p0 10 wide gives margins of 45 left and 35 top,
            // centering each element.
            double fMarginLeft = canvasWidth / 2 - borderSize / 2;
            double fMarginTop = canvasHeight / 2 - borderSize / 2;
            p0.Margin = new Thickness(fMarginLeft, fMarginTop, 0, 0);
            p1.Margin = new Thickness(fMarginLeft, fMarginTop, 0, 0);
            p2.Margin = new Thickness(fMarginLeft, fMarginTop, 0, 0);
            p3.Margin = new Thickness(fMarginLeft, fMarginTop, 0, 0);
            p4.Margin = new Thickness(fMarginLeft, fMarginTop, 0, 0);

            double fDotSize = borderSize;
            if (DotSizeFactor > 0)
            {
                // With a factor of 0.1 on that canvas, the dot size is 80 × 0.1 = 8.
                fDotSize = Math.Min(canvasWidth, canvasHeight) * DotSizeFactor;
            }
            e0.Width = fDotSize;
            e0.Height = fDotSize;

            e1.Width = fDotSize;
            e1.Height = fDotSize;

            e2.Width = fDotSize;
            e2.Height = fDotSize;

            e3.Width = fDotSize;
            e3.Height = fDotSize;

            e4.Width = fDotSize;
            e4.Height = fDotSize;

            // Continuing the example, -80 / 2 + 8 / 2 = -36: half the smaller side, less half a
            // dot.
            double fTranslateY = Math.Min(canvasWidth, canvasHeight) / -2 + fDotSize / 2;
            et0.Y = fTranslateY;
            et1.Y = fTranslateY;
            et2.Y = fTranslateY;
            et3.Y = fTranslateY;
            et4.Y = fTranslateY;
        }
        #endregion

        #region event handlers
        private void Canvas_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdatePointAnimations((bool)e.NewValue);
        }
        
        private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePointMarginsAndTranslates();
        }
        
        private void p0_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // With a positive factor, a size change of p0 changes the centering margins, so layout
            // is redone; with factor 0 it is skipped here.
            if (DotSizeFactor<=0)
                return;
            UpdatePointMarginsAndTranslates();
        }
        #endregion
    }
}
