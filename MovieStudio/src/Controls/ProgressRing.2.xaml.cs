using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;


namespace MovieStudio.Controls
{
    public partial class ProgressRing : UserControl
    {
        #region Data

        /// <summary>
        /// since it is not possible to dynamically have new controls in xaml-styles,
        /// we do issue all doublecopiing via c# and save (and stop in end) only the dotted-Ellipse-Boarder-animation-storyboards
        /// </summary>
        private List<Storyboard> m_aStoryboards;

        
        
        
        // ----------------------------------------------------------
        #region Dependency Properties

        // We do only support Round Dots..

        /// <summary>
        /// DependencyProperty that lets us set the style of the Ellipses for dots. 
        /// </summary>
        public static readonly DependencyProperty DotStyleProperty =
            DependencyProperty.Register("DotStyle", typeof(Style), typeof(ProgressRing), new PropertyMetadata(DefaultDotStyle));

        /// <summary>
        /// Dot diameter as a fraction of the smaller canvas side; 0 keeps the size given by the dot
        /// style.
        /// </summary>
        public static readonly DependencyProperty DotSizeFactorProperty =
            DependencyProperty.Register("DotSizeFactor", typeof(double), typeof(ProgressRing), new PropertyMetadata(0.1));
        
        #endregion



        #region Properties
        
        /// <summary>
        /// Builds a new Style on each read; the DotStyle default captures one instance at
        /// registration.
        /// </summary>
        public static Style DefaultDotStyle
	    {
	        get
	        {
	            // Returns a default dot style.
	            return new Style(typeof(Ellipse))
	            {
	                Setters = 
	                {
	                    new Setter(MinHeightProperty, 1.0),
	                    new Setter(MinWidthProperty, 1.0),
	                    new Setter(Ellipse.FillProperty, Brushes.White),
	                    new Setter(Ellipse.StrokeProperty, Brushes.White),
	                    new Setter(Ellipse.OpacityProperty, 0.5)
	                }
	            };
	        }
	    }

        /// <summary>
        /// Gets or sets the style of each rotating point.
        /// </summary>
        [Category("Appearance"), Description("Gets or sets the style of each rotating point.")]
        public Style DotStyle
        {
            get { return (Style)GetValue(DotStyleProperty); }
            set { SetValue(DotStyleProperty, value); }
        }


        // ------------------------------------------------------------
        [Description("Gets or sets a factor to resize the dots in propertion to the current control size (To use style definitions set to 0).")]
        [Category("Appearance")]
        public double DotSizeFactor
        {
            get { return (double)GetValue(DotSizeFactorProperty); }
            set 
            { 
                // The clamp to 0..1 works only through this setter; XAML bindings and SetValue
                // bypass it and store any value.
                if (value < 0)      { SetValue(DotSizeFactorProperty, 0.0); }
                else if (value > 1) { SetValue(DotSizeFactorProperty, 1.0); }
                else                { SetValue(DotSizeFactorProperty, value); }

                UpdatePointMarginsAndTranslates();
            }
        }
        #endregion




        // ============================================================

        #endregion




        // ------------------------------------------------------------
        #region Public Operators

        //
        // Constructor.
        //
        public ProgressRing()
        {
            InitializeComponent();
            m_aStoryboards = null;
        }
        #endregion


        #region Private Operators


        /// <summary>
        /// we do no longer use wpf storyboard from xaml
        /// and do no longer use repetitioncount = forever any longer.
        /// The reason is, that "SwitchSpeech" (to get a moment free of animations) to real speach needs too much time nowerdaies.
        /// To spit up this solution, we do manually copy basestoryboard/animation, remove space between Dots and change our no longer unique dot names into direct objects
        /// and run it on separate time intervals ourselfes.
        /// </summary>
        private void ApplyStoryboardToPoint(Storyboard baseStoryBoard, DependencyObject targetElement, double fStartTimeMillis)
        {
            // sanity checks
            if (baseStoryBoard == null || targetElement == null) { return; }

            // Each dot gets its own clone so the storyboards can be retargeted and started with
            // their own offset.
            Storyboard story = baseStoryBoard.Clone();
            
            // Starts 100 ms apart, which puts the five dots one after another along the same path.
            story.BeginTime = TimeSpan.FromMilliseconds(fStartTimeMillis);

            // The cast assumes every child is a DoubleAnimation; any other timeline type in the
            // storyboard throws here.
            foreach (DoubleAnimation storyboardAnimation in story.Children)
            {
                Storyboard.SetTarget(storyboardAnimation, targetElement);
            }

            m_aStoryboards.Add(story);
            
            story.Begin();
        }
        
        
        private void UpdatePointAnimations(bool bStartAnimation)
        {
            if (bStartAnimation)
            {
                // A null list means nothing is running; it is created lazily and reset to null on
                // stop.
                if (m_aStoryboards == null) { m_aStoryboards = new List<Storyboard>(); }
                                
                // animations accidentialy assigned again (eg while playing?)
                if (m_aStoryboards.Count >= 1) { return; }

                
                // get base storyboard from XAML resources
                Storyboard StoryboardBase = (Storyboard)this.FindResource("MyMetroLoadingBaseAnimation");

                    // Targets are the Borders p0..p4, not the ellipses; the base storyboard must
                    // animate properties present on a Border.
                    ApplyStoryboardToPoint(StoryboardBase, p0, 0.0);
                    ApplyStoryboardToPoint(StoryboardBase, p1, 100.0);
                    ApplyStoryboardToPoint(StoryboardBase, p2, 200.0);
                    ApplyStoryboardToPoint(StoryboardBase, p3, 300.0);
                    ApplyStoryboardToPoint(StoryboardBase, p4, 400.0);
            }
            else
            {
                // control may get invisible at beginning at dropping moviestudio...
                if (m_aStoryboards == null) { return; }
                
                foreach (Storyboard story in m_aStoryboards)
                {
                    story.Stop();
                }
                m_aStoryboards.Clear();
                m_aStoryboards = null;
            }
        }

        private void UpdatePointMarginsAndTranslates()
        {
            double w0 = baseCanvas.ActualWidth;
            double h0 = baseCanvas.ActualHeight;
            // The first Border serves as the size reference for all five dots.
            double size = p0.ActualWidth;

            // Sanity checks
            if (double.IsNaN(w0) || double.IsInfinity(w0) ||
                double.IsNaN(h0) || double.IsInfinity(h0) ||
                double.IsNaN(size) || double.IsInfinity(size))
            {
                return;
            }

            // New dot is always centered around the current measurements
            var left = w0 / 2 - size / 2;
            // Every Border gets the same margin, so all dots are stacked at the canvas center and
            // differ only by their animations.
            var top = h0 / 2 - size / 2;
            p0.Margin = new Thickness(left, top, 0, 0);
            p1.Margin = new Thickness(left, top, 0, 0);
            p2.Margin = new Thickness(left, top, 0, 0);
            p3.Margin = new Thickness(left, top, 0, 0);
            p4.Margin = new Thickness(left, top, 0, 0);

            // Resize the dots
            double newSize = size;
            // A 200 x 100 canvas with a factor of 0.1 gives dots of 10 px.
            if (DotSizeFactor > 0) { newSize = Math.Min(w0, h0) * DotSizeFactor; }
            e0.Width = newSize;
            e0.Height = newSize;
            e1.Width = newSize;
            e1.Height = newSize;
            e2.Width = newSize;
            e2.Height = newSize;
            e3.Width = newSize;
            e3.Height = newSize;
            e4.Width = newSize;
            e4.Height = newSize;

            // update moves
            double moveTo = Math.Min(w0, h0) / (-2) + newSize / 2;
            et0.Y = moveTo;
            et1.Y = moveTo;
            et2.Y = moveTo;
            et3.Y = moveTo;
            et4.Y = moveTo;
        }

        #endregion

        #region Event Handlers
        
        private void Canvas_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Visibility drives the animations: shown starts them, hidden stops and discards them.
            UpdatePointAnimations((bool)e.NewValue);
        }

        private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePointMarginsAndTranslates();
        }

        private void p0_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // With a factor of 0 the dot size comes from the style, so a resize of p0 needs no
            // recalculation here.
            if (DotSizeFactor <= 0) { return; }
            UpdatePointMarginsAndTranslates();
        }
        
        #endregion
    }
}
