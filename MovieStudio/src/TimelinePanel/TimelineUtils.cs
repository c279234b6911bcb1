/*
 * Provides the visual feedback used while editing the timeline. DragAdorner draws a rectangle on
 * an adorner layer and moves it with a translate transform, and it can overlay an error rectangle
 * on top. DragAdornerBestFit drives two DragAdorners together: one follows the mouse at the
 * dragged item's full width, the other marks the best-fit spot and is narrowed to the free time
 * slot found there. MouseControl chooses cursor brushes by ControlType, can blink, and reports
 * clicks as position changes. TimelineCanvas draws a time ruler whose tick spacing and labels
 * follow the current scale and scroll offset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MovieStudio.Classes;
using MovieStudio.Interfaces;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using MovieStudio.TimelinePanel.Events;

using MovieStudio.TimelinePanel.InnerItems;

namespace MovieStudio.TimelinePanel
{
    /// <summary>
    /// Attached to the AdornerLayer itself rather than to the dragged element, so AdornedElement is
    /// the layer and positions are layer coordinates.
    /// </summary>
    public class DragAdorner : Adorner
    {
        AdornerLayer m_AdornerLayer;    
        Rectangle m_InnerChild;

        // visuals to draw
        Grid m_child;
        /// <summary>
        /// Created once but placed in the grid only while ShowError is true. Its presence is the
        /// error flag.
        /// </summary>
        Rectangle err_child;


        /// <summary>
        /// Latest position passed to UpdatePosition, and the current width shared by the grid and
        /// both rectangles.
        /// </summary>
        double m_leftOffset, m_topOffset,m_fWidth;        

        /// <summary>
        /// Where inside the dragged element it was grabbed. This is subtracted in
        /// GetDesiredTransform so the grab point stays under the pointer.
        /// </summary>
        Double m_leftStartOffsetOnElement;
        Double m_topStartOffsetOnElement;
    
        public DragAdorner(AdornerLayer adornerLayer, FrameworkElement adornedElement, Style MainRectStyle, Brush MainrectFillBrush, Double width, Double leftStartOffsetOnElement, Double topStartOffsetOnElement, Double opacity = 0.5, bool displayAdornedElement = false) :
            base(adornerLayer)
        {
            // Forces a layout pass so ActualHeight is up to date before it is read below.
            adornedElement.UpdateLayout();

            m_leftStartOffsetOnElement = leftStartOffsetOnElement;
            m_topStartOffsetOnElement = topStartOffsetOnElement;

            m_leftOffset = 0;
            m_topOffset = 0;
            m_fWidth = Math.Max(0, width);

            m_AdornerLayer = adornerLayer;

            Brush fillbrush=null;
            if ( displayAdornedElement == true)
                fillbrush = new VisualBrush(adornedElement);
            else
                fillbrush = MainrectFillBrush;
                
            double adornedHeight = adornedElement.ActualHeight;
            if (adornedElement is ITimelineItem)
            {
                // Timeline items report their own preferred height, which is used in place of
                // whatever height they are laid out at.
                adornedHeight = ((ITimelineItem)adornedElement).PreferredHeight;
            }

            Rectangle rectinnerChild = new Rectangle()
            {
                Style = MainRectStyle,                
                Width = m_fWidth,
                Height = adornedHeight,
                Fill = fillbrush,
                Opacity = opacity
            };
            m_InnerChild = rectinnerChild;

            // create the child Grid which contains the two rectangles
            Grid grid = new Grid();
            grid.Width = m_fWidth;
            grid.Height = adornedHeight ;

            grid.Children.Add(rectinnerChild);
                      
            m_child = grid;

            err_child = new Rectangle()
            {
               Style= (Style) Application.Current.Resources["TimelinePanel.DragAdorner.ErrorRectStyle"],
               Width = m_fWidth,
               Height = adornedHeight,
               Opacity = opacity
            };

            // Add the Adorner to the AdornerLayer or it will not be displayed
            m_AdornerLayer.Add(this);
        }

     

        public DragAdorner(AdornerLayer adornerLayer, Style MainRectStyle, Brush MainrectFillBrush, Point ptOnLayer, Double height, Double width = 5) :
            base(adornerLayer)
        {
            m_leftStartOffsetOnElement = 0;
            m_topStartOffsetOnElement = 0;
            
            m_leftOffset = 0;
            m_topOffset = 0;
            // A negative width or height is clamped to 0 so the rectangle and grid sizes stay
            // valid.
            m_fWidth = Math.Max(0, width);

            m_AdornerLayer = adornerLayer;

            height = Math.Max(0, height);

            Rectangle rectinnerChild = new Rectangle()
            {
                Style = MainRectStyle,
                Width = m_fWidth,
                Height = height,
                Fill = MainrectFillBrush,
                Opacity = GlobalDefines.storyboard_opacity
            };
            m_InnerChild = rectinnerChild;

            // create the child Grid which contains the two rectangles
            Grid grid = new Grid();            
            grid.Width = m_fWidth;
            grid.Height = height;
            
            grid.Children.Add(rectinnerChild);
                        
            m_child = grid;

            err_child = new Rectangle()
            {
                Style = (Style)Application.Current.Resources["TimelinePanel.DragAdorner.ErrorRectStyle"],
                Width = m_fWidth,
                Height = height,
                Opacity = GlobalDefines.storyboard_opacity
            };

            // Add the Adorner to the AdornerLayer or it will not be displayed
            m_AdornerLayer.Add(this);
        }


        // visual child : customized layout
        protected override Size MeasureOverride(Size constraint)
        {
            m_child.Measure(constraint);
            // The adorner asks for exactly the grid's own Width and Height.
            return m_child.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            m_child.Arrange(new Rect(finalSize));
            return finalSize;
        }

        protected override Visual GetVisualChild(int index)
        {
            // Returns the grid whatever the index, which is consistent with VisualChildrenCount
            // reporting a single child.
            return m_child;
        }

        public Vector GetInitialOffset()
        {
            return new Vector(m_leftStartOffsetOnElement, m_topStartOffsetOnElement);
        }
        /// <summary>
        /// Stores the position for GetDesiredTransform to use. A width of 0 or less leaves the
        /// current width unchanged. With bUpdate false, nothing moves on screen until some later
        /// Update on the layer.
        /// </summary>
        public void  UpdatePosition(Double left, Double top, Double width, Boolean bUpdate)
        {
            m_leftOffset = left;
            m_topOffset = top;

            // this one can suddenly change on a rectstart adorner
            if (width > 0)
            {
                m_fWidth = width;
                m_InnerChild.Width = m_fWidth;
                m_child.Width = m_fWidth;
                err_child.Width = m_fWidth;
            }

            // if needed update the layout 
            if (bUpdate == true && m_AdornerLayer != null)
                m_AdornerLayer.Update(AdornedElement);
        }


        // override GetDesiredTransform to translate the adorner to the left
        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            GeneralTransformGroup result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            // Shifts the rectangle so its left edge sits at left minus the grab offset. Example:
            // mouse at 300 with the item grabbed 40 px in puts the edge at 260.
            result.Children.Add(new TranslateTransform(
                       m_leftOffset  - m_leftStartOffsetOnElement,
                       m_topOffset - m_topStartOffsetOnElement));

            return result;
        }

        public void Destroy()
        {
            m_AdornerLayer.Remove(this);
            // Refreshes the layer so the removed adorner disappears immediately.
            m_AdornerLayer.Update();
        }
        protected override Int32 VisualChildrenCount { get { return 1; } }
 
        public Boolean ShowError
        {
            get 
            {
                // The grid holds only the inner rectangle unless the error rectangle has been
                // added, so more than one child means the error is showing.
                return (m_child.Children.Count > 1);
            }
            set
            {
                // Returns early when the requested state already holds, so err_child is never
                // added twice or removed when it is absent.
                if (((m_child.Children.Count > 1) == value))
                    return;

                if (value == true)
                    m_child.Children.Add(err_child);
                else
                    m_child.Children.Remove(err_child);
            }
           
        }

        public Double VisualChildWidth
        {
            get
            {
                return m_child.Width;
            }
        }
       
      
    }

    public class DragAdornerBestFit
    {
        /// <summary>
        /// Start and End are horizontal positions that bound a region where the dragged item may be
        /// placed.
        /// </summary>
        public struct TimeSlot
        {
            public double Start;
            public double End;
        }


        DragAdorner m_MousePosAdorner;
        DragAdorner m_BestFitAdorner;
        
        double m_fInitialWidth;
        double m_fLeftOffset;

        /// <summary>
        /// The slots are sorted by SetTimeSlots. An empty list means the best-fit adorner keeps the
        /// full width.
        /// </summary>
        List<TimeSlot> m_ValidTimeSlots = new List<TimeSlot>();

        TimelineItemType m_ItemType;

        public DragAdornerBestFit(TimelineItemType itemType, AdornerLayer adornerLayer, FrameworkElement adornedElement, Double width, Double leftStartOffsetOnElement, Double topStartOffsetOnElement, Double opacity = 0.5, bool displayAdornedElement = false)
        {
            m_ItemType = itemType;
            m_fInitialWidth = width;
            m_fLeftOffset = leftStartOffsetOnElement;
                                   
            m_MousePosAdorner = new DragAdorner(adornerLayer, adornedElement,
                                           (Style)Application.Current.Resources["TimelinePanel.DragAdorner.RectStyle"],
                                           (Brush)Application.Current.Resources["TimelinePanel.DragAdorner.Fill.Brush"],
                                           width, leftStartOffsetOnElement, topStartOffsetOnElement, opacity, displayAdornedElement);
            m_BestFitAdorner = new DragAdorner(adornerLayer, adornedElement,
                                        (Style)Application.Current.Resources["TimelinePanel.DragAdorner.BestFitRectStyle"],
                                       (Brush)Application.Current.Resources["TimelinePanel.DragAdorner.BestFitFill.Brush"],
                                       width, leftStartOffsetOnElement, 0, opacity, displayAdornedElement);
        }

        // marker style adorner
        public DragAdornerBestFit(TimelineItemType itemType, UIElement adornedElement, AdornerLayer adornerLayer, Point ptOnLayer, Double rectHeight, Double rectWidth = 5)
        {
            m_ItemType = itemType;
            m_fInitialWidth = rectWidth;
            // Markers have no grab offset, so the mouse x is used directly as the left edge.
            m_fLeftOffset = 0;

            m_MousePosAdorner = new DragAdorner(adornerLayer,
                                           (Style)Application.Current.Resources["TimelinePanel.DragAdorner.RectStyle"],
                                           (Brush)Application.Current.Resources["TimelinePanel.DragAdorner.Fill.Brush"], ptOnLayer, rectHeight, rectWidth);
            m_BestFitAdorner = new DragAdorner(adornerLayer,
                                        (Style)Application.Current.Resources["TimelinePanel.DragAdorner.BestFitRectStyle"],
                                       (Brush)Application.Current.Resources["TimelinePanel.DragAdorner.BestFitFill.Brush"], ptOnLayer, rectHeight, rectWidth);
        }
        

        public void Destroy()
        {
            if (m_MousePosAdorner != null)
            {
                m_MousePosAdorner.Destroy();
            }
            if (m_BestFitAdorner != null)
            {
                m_BestFitAdorner.Destroy();
            }
            // Nulling both adorners makes repeated Destroy calls harmless. Afterwards the
            // properties return defaults (false, 0, null).
            m_MousePosAdorner = null;
            m_BestFitAdorner = null;
        }

        /// <summary>
        /// Orders slots by Start, then by End. Values within 0.00001 count as equal. Example: {5,
        /// 10} against {5.000001, 8} compares Ends and returns 1.
        /// </summary>
        public static Int32 AscTimeSlotComparer(TimeSlot ts1, TimeSlot ts2)
        {
            if (utils.IsDoubleEqual(ts1.Start, ts2.Start, 0.00001))
            {
                if (utils.IsDoubleEqual(ts1.End, ts2.End, 0.00001))
                {
                    return 0;
                }
                if (ts1.End < ts2.End)
                    return -1;
                return 1;
            }
            else if (ts1.Start < ts2.Start)
                return -1;
            return 1;
        }

        public void SetTimeSlots(List<TimeSlot> ValidTimeSlots)
        {
            // Keeps the caller's list itself, not a copy, so the sort below also reorders the
            // caller's list.
            m_ValidTimeSlots = ValidTimeSlots;
            m_ValidTimeSlots.Sort(AscTimeSlotComparer);
        }

       public void UpdatePosition(Double leftMouse, Double topMouse, Double leftBestFit, Double topBestFit)
        {
            Double fWidth = m_fInitialWidth;

            if (m_ValidTimeSlots.Count > 0)
             {
                 // let's see till where we can display
                 Double fLeftSubtracted = leftMouse - m_fLeftOffset;
                 
                 for (int i = 0; i < m_ValidTimeSlots.Count; i++)
                 {
                     // Picks the first sorted slot ending after that edge and limits the width to
                     // the space left in it, between 0 and the initial width. Example: initial
                     // width 100, edge 200, slots [0,150] and [180,260]: [180,260] is chosen and
                     // the width becomes 60. If no slot ends past the edge, the initial width
                     // stays.
                     if (m_ValidTimeSlots[i].End > fLeftSubtracted)
                     {
                         fWidth = (Math.Max(0, Math.Min(m_fInitialWidth, ( m_ValidTimeSlots[i].End - fLeftSubtracted ) )));
                         break;
                     }
                 }
             }

            if (m_MousePosAdorner != null)
            {
                // The mouse adorner always shows the full width. It passes false here and leaves
                // the layer refresh to the best-fit call that follows.
                m_MousePosAdorner.UpdatePosition(leftMouse, topMouse, m_fInitialWidth, false);
            }

            if (m_BestFitAdorner != null)
            {
                m_BestFitAdorner.UpdatePosition(leftBestFit, topBestFit ,fWidth,true);
            }
        }


        public bool ShowError
        {
            get
            {
               // Reports only the mouse adorner's state, since the setter keeps both adorners the
               // same.
               if (m_MousePosAdorner == null)
                    return (false);
                return (m_MousePosAdorner.ShowError);
            }
            set
            {               
                if (m_MousePosAdorner != null)
                {
                    m_MousePosAdorner.ShowError = value;
                }
                if (m_BestFitAdorner != null)
                {
                    m_BestFitAdorner.ShowError = value;
                }
            }
        }

        public Double GetInitialXOffset
        {
            get
            {
                if (m_MousePosAdorner == null)
                    return 0;
                return (m_MousePosAdorner.GetInitialOffset().X);
            }
        }
       public Double VisualChildWidth
        {
            get
            {
                if (m_MousePosAdorner == null)
                    return 0;
                return (m_MousePosAdorner.VisualChildWidth);
            }
        }

       public UIElement GetobjectForMouseCapture
       {
           get
           {
               // Returns the mouse adorner as the element to capture the mouse with. This is null
               // after Destroy.
               return m_MousePosAdorner;
           }
       }

       public TimelineItemType GetItemType
       {
           get
           {
               return m_ItemType;
           }
       }       
       
    }

    public partial class MouseControl : MovieStudio.Controls.NotifyPropertyChangedUserControl
    {
        public enum ControlType
        {
            ct_mouse = 0,
            ct_position,
            ct_cuttingleft,
            ct_cuttingright
        }

        Storyboard m_StoryBoard;
        Brush m_mouseBorderBrush;
        Brush m_mouseBorderBackgroundBrush;

        public event EventHandler<PositionChangedEventArgs> OnPositionChanged;
        
        public MouseControl(ControlType type)
        {
            switch (type)
            {
                case ControlType.ct_mouse:
                    m_mouseBorderBrush = Brushes.Transparent;
                    // The mouse and position cursors have a transparent border and are coloured by
                    // their background only. The cutting cursors use the same resource for both
                    // brushes.
                    m_mouseBorderBackgroundBrush = (Brush) Application.Current.Resources["TimelinePanel.Cursor.Mouse.Color"];
                    break;
                case ControlType.ct_position:
                    m_mouseBorderBrush = Brushes.Transparent; 
                    m_mouseBorderBackgroundBrush = (Brush) Application.Current.Resources["TimelinePanel.Cursor.Position.Color"];
                    break;
                case ControlType.ct_cuttingleft:
                    m_mouseBorderBrush = (Brush) Application.Current.Resources["TimelinePanel.Cursor.CuttingLeft.Color"];
                    m_mouseBorderBackgroundBrush = (Brush) Application.Current.Resources["TimelinePanel.Cursor.CuttingLeft.Color"];
                    break;
                case ControlType.ct_cuttingright:
                    m_mouseBorderBrush = (Brush)Application.Current.Resources["TimelinePanel.Cursor.CuttingRight.Color"];
                    m_mouseBorderBackgroundBrush = (Brush)Application.Current.Resources["TimelinePanel.Cursor.CuttingRight.Color"];
                    break;
                default:
                    // Reached only by integer values cast to ControlType that are outside the four
                    // named members.
                    throw new Exception("unknown mouse control type: " + type.ToString());
                    
            }
     
            // Set before InitializeComponent so bindings resolve against this control's own
            // properties, such as MouseBorderBrush.
            DataContext = this;

            InitializeComponent();
        }
        

        //control flashing
        public void EnableFlash(bool bEnable)
        {
            if (bEnable == true)
            {
                if (m_StoryBoard == null)
                {
                    // The blinking storyboard is created on the first enable and reused after
                    // that.
                    m_StoryBoard = TimelineUtils.createBlinkingStoryBoard();
                }
                // Begun as controllable, which the Stop(this) call in the disable branch needs in
                // order to halt it.
                m_StoryBoard.Begin(this, true);
            }
            else
            {
                if (m_StoryBoard != null)
                {
                    m_StoryBoard.Stop(this);
                }
            }
        }

        public Brush MouseBorderBrush
        {
            get
            {
                return m_mouseBorderBrush;
            }

        }

        public Brush MouseBackgroundBorderBrush
        {
            get
            {
                return m_mouseBorderBackgroundBrush;
            }

        }

        /// <summary>
        /// A fixed z-order of 200 for the cursor.
        /// </summary>
        public int ZIndex
        {
            get { return 200; }
        }

        // change position via mouse click        
        public void ChangePosition(double fScreenXPosition)
        {
            // send event            
            if (OnPositionChanged != null)
                OnPositionChanged(this, new PositionChangedEventArgs(fScreenXPosition, true));
        }
     
       
        

    }

    /// <summary>
    /// Draws a time ruler. Label time is (pixel + offset) / scale, so offset is a pixel scroll
    /// amount and scale is pixels per time unit.
    /// </summary>
    public class TimelineCanvas : Canvas
    {
        private Pen renderPen;
        private Pen darkPen;
        private double m_fOffset;
        private double m_fScale = 1.0;
        /// <summary>
        /// The tick interval in thousandths of the time unit. It is recomputed whenever the scale
        /// changes.
        /// </summary>
        private double m_fSteps = 10;

        public TimelineCanvas()
            : base()
        {
            renderPen = (Pen)TryFindResource("TimelineCanvasFontPen");
            darkPen = (Pen)TryFindResource("TimelineCanvasFontDarkPen");

            // Clips labels that are centred on ticks near either edge to the canvas bounds.
            this.ClipToBounds = true;
            m_fOffset = 0;
            m_fScale = 1;
            m_fSteps = 10;
            RecalcDividers();
            this.SnapsToDevicePixels = true;
        }

        public void setOffset(double fValue)
        {
            m_fOffset = fValue;

            // The offset only shifts the ticks, so a redraw is enough and the dividers stay the
            // same.
            this.InvalidateVisual();
        }
        public void setScale(double fValue)
        {
            m_fScale = 1.0 * fValue;
            
            RecalcDividers();
            this.InvalidateVisual();
        }

        private void RecalcDividers()
        {
            double[] srcs = new double[] { 1, 2, 5 };
            // Picks the smallest value in the 1-2-5 series whose tick spacing is roughly 10 px or
            // more. Example: scale 50 gives 10000 / 50 = 200, log10 is about 2.30, times 3 is
            // about 6.9, and the ceiling gives 7. 7 % 3 = 1 picks 2, and floor(7 / 3) = 2 gives
            // 10^2, so the step is 200, which is 200 / 1000 * 50 = 10 px.
            int dec = (int) Math.Ceiling(Math.Log10(Math.Max(1,10000 / m_fScale)) * 3);
            m_fSteps = srcs[dec % 3] * Math.Pow(10, Math.Floor((double) dec / 3));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            Double width = this.ActualWidth;
            Double height = this.ActualHeight;

            if (width > 0)
            {
                // Fallback culture when no current language is set.
                String language = "en-us";

                if (Ash_Lang2.AshLangManager.CurrentLanguage != null)
                {
                    language = Ash_Lang2.AshLangManager.CurrentLanguage.FullID;
                }


                // draw text and vertical lines
                double steps = m_fSteps / 1000 * m_fScale;
                double startx;

                // Pixel x of the first tick at or after the left edge. Example: steps 10 and
                // offset 23 give (10 - 3) % 10 = 7, which is content position 30.
                startx = (steps - m_fOffset % steps) % steps;

                // Index of that first visible tick in the whole ruler (3 in the example), so major
                // ticks stay at fixed times while scrolling.
                int step = (int)Math.Ceiling(m_fOffset / steps);

                GuidelineSet guidelineY = new GuidelineSet();
                // The y guidelines at the short and long tick ends snap those line ends to device
                // pixels.
                guidelineY.GuidelinesY.Add(4);
                guidelineY.GuidelinesY.Add(7);

                drawingContext.PushGuidelineSet(guidelineY);

                int j = 0;
                // Each x is recomputed from startx rather than accumulated, so rounding error does
                // not build up across many ticks.
                for (double i = startx; i <= width; i = startx + steps * ++j)
                {
                    GuidelineSet guidelineX = new GuidelineSet();
                    guidelineX.GuidelinesX.Add(i);

                    drawingContext.PushGuidelineSet(guidelineX);
                    // Every tenth tick overall gets a long line and a label. In the example, j = 7
                    // gives index 10 at x = 77, and the label reads 100 / scale.
                    if ((j + step) % 10 == 0)
                    {
                        drawingContext.DrawLine(renderPen, new Point(i, 0), new Point(i, 7));
                        // Create our Formatted text so that we can display something
                        FormattedText formattedText = utils.createTextObject(
                            utils.FormatTimeString(
                                (i + m_fOffset) / m_fScale),
                                language,
                                8,
                                darkPen.Brush);


                        // The label is centred on its tick and sits 3 px above the bottom edge.
                        drawingContext.DrawText(formattedText, new Point(i - formattedText.Width / 2, height - formattedText.Height - 3));
                    }
                    else
                    {
                        drawingContext.DrawLine(renderPen, new Point(i, 0), new Point(i, 4));
                    }
                    // Pops this tick's x guideline. The y guideline set is popped once after the
                    // loop.
                    drawingContext.Pop();
                }
                drawingContext.Pop();
            }
        }

    }
}
