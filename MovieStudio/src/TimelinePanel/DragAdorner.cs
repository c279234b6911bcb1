using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using MovieStudio.Interfaces;


namespace MovieStudio.TimelinePanel
{
    /// <summary>
    /// This Adorner represents a Drag Item for Drag And Drop Operations
    /// </summary>
    public class DragAdorner : Adorner
    {
        /// <summary>
        /// drag adorner constructor (copy adorned element)
        /// </summary>
        /// <param name="adornerLayer"></param>
        /// <param name="adornedElement"></param>
        /// <param name="width"></param>
        /// <param name="leftStartOffsetOnElement"></param>
        /// <param name="topStartOffsetOnElement"></param>
        /// <param name="opacity"></param>
        /// <param name="displayAdornedElement"></param>
        public DragAdorner(AdornerLayer adornerLayer, FrameworkElement adornedElement, double width,
                            double leftStartOffsetOnElement, double topStartOffsetOnElement, double opacity = 0.5,
                            bool displayAdornedElement = false) : base(adornerLayer)
        {
            //make some preparations
            adornedElement.UpdateLayout();
            // The start offsets are where inside the element the drag began; they are subtracted
            // from the mouse position so the adorner keeps that grab point under the cursor.
            m_leftStartOffsetOnElement = leftStartOffsetOnElement;
            m_topStartOffsetOnElement = topStartOffsetOnElement;
            m_leftOffset = 0.0;
            m_topOffset = 0.0;
            m_AdornerLayer = adornerLayer;

            //get visual brush of adorned element
            Brush dragFillBrush = null;
            if (displayAdornedElement)
            {
                // A VisualBrush draws the element live, so the preview follows the element's
                // current look rather than a fixed image.
                dragFillBrush = new VisualBrush(adornedElement);
            }
            else    //fixed style/brush
            {
                dragFillBrush = (Brush)(Application.Current.Resources["TimelinePanel.DragAdorner.Fill.Brush"]);
            }


            //get size
            double height = adornedElement.ActualHeight;
            // For timeline items the preferred height is used instead of the rendered height,
            // which may differ.
            if (adornedElement is ITimelineItem)
            {
                height = ((ITimelineItem)(adornedElement)).PreferredHeight;
            }

            Rectangle rect = new Rectangle();
            rect.Style = (Style)(Application.Current.Resources["TimelinePanel.DragAdorner.RectStyle"]);
            // Negative widths are clamped to 0 because a negative Width throws in WPF.
            rect.Width = Math.Max(0.0, width);
            rect.Height = height;
            rect.Fill = dragFillBrush;
            rect.Opacity = opacity;

            Grid grid = new Grid();
            grid.Width = Math.Max(0.0, width);
            grid.Height = height;
            grid.Children.Add(rect);
            m_child = grid;

            // The error rectangle is built up front but only added to the grid when ShowError is
            // set to true.
            err_child = new Rectangle();    //prepare error rect
            err_child.Style = (Style)(Application.Current.Resources["TimelinePanel.DragAdorner.ErrorRectStyle"]);
            err_child.Width = Math.Max(0.0, width);
            err_child.Height = height;
            err_child.Opacity = opacity;

            //register adorner in adorner layer
            m_AdornerLayer.Add(this);
        }


        /// <summary>
        /// drag adorner constructor (error display!)
        /// </summary>
        /// <param name="adornerLayer"></param>
        /// <param name="height"></param>
        /// <param name="width"></param>
        /// <param name="opacity"></param>
        public DragAdorner(AdornerLayer adornerLayer, double height, double width = 5.0, double opacity = 0.5)
            : base(adornerLayer)
        {
            //make some preparations
            m_leftStartOffsetOnElement = 0.0;
            m_topStartOffsetOnElement = 0.0;
            m_leftOffset = 0.0;
            m_topOffset = 0.0;
            m_AdornerLayer = adornerLayer;
            // Both sizes are clamped to zero, because negative sizes are invalid for WPF elements.
            width = Math.Max(0.0, width);
            height = Math.Max(0.0, height);

            Rectangle rect = new Rectangle();
            rect.Style = (Style)(Application.Current.Resources["TimelinePanel.DragAdorner.RectStyle"]);
            rect.Width = width;
            rect.Height = height;
            rect.Fill = (Brush)(Application.Current.Resources["TimelinePanel.DragAdorner.Fill.Brush"]);
            rect.Opacity = opacity;

            Grid grid = new Grid();
            grid.Width = width;
            grid.Height = height;
            grid.Children.Add(rect);
            m_child = grid;

            err_child = new Rectangle();    //prepare error rect
            err_child.Style = (Style)(Application.Current.Resources["TimelinePanel.DragAdorner.ErrorRectStyle"]);
            err_child.Width = width;
            err_child.Height = height;
            err_child.Opacity = opacity;

            //register adorner in adorner layer
            m_AdornerLayer.Add(this);
        }



        /// <summary>
        /// Measure call
        /// </summary>
        /// <param name="constraint"></param>
        /// <returns></returns>
        protected override Size MeasureOverride(Size constraint)
        {
            //Here's the secret to getting the adorner to cover the whole control, 
            //not just the adorner-placeholder (in contrast to MSDN documentation!)
            m_child.Measure(constraint);
            // Measuring the child and returning its size lets the adorner take the child's full
            // size.
            return m_child.DesiredSize;
        }

        /// <summary>
        /// Arrange call
        /// </summary>
        /// <param name="finalSize"></param>
        /// <returns></returns>
        protected override Size ArrangeOverride(Size finalSize)
        {
            //Here's the secret to getting the adorner to cover the whole control, 
            //not just the adorner-placeholder (in contrast to MSDN documentation!)
            m_child.Arrange(new Rect(finalSize));
            // Arranging the child over the whole final size keeps it covering the adorner area.
            return finalSize;
        }


        /// <summary>
        /// Returns the single child control of this adorner
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        protected override Visual GetVisualChild(int index)
        {
            // The index is ignored because VisualChildrenCount is always 1.
            return m_child;
        }

        /// <summary>
        /// Allows outsiders to know the initial offset of the drag start
        /// </summary>
        /// <returns></returns>
        public Vector GetInitialOffset()
        {
            return new Vector(m_leftStartOffsetOnElement, m_topStartOffsetOnElement);
        }

        /// <summary>
        /// Returns the corresponding mouse position for this adorners top/left corner
        /// </summary>
        /// <returns></returns>
        public Point GetScreenPosition()
        {
            // Example: a mouse at left 300 with a grab offset of 40 gives a top-left corner at
            // 260.
            return new Point(m_leftOffset - m_leftStartOffsetOnElement, m_topOffset - m_topStartOffsetOnElement);
        }
        
        /// <summary>
        /// Update position
        /// </summary>
        /// <param name="left"></param>
        /// <param name="top"></param>
        public void UpdatePosition(double left, double top)
        {
            //set values
            m_leftOffset = left;
            // The layer update makes WPF request GetDesiredTransform again so the new offsets take
            // effect.
            m_topOffset = top;

            //update position inside adorner layer
            if (m_AdornerLayer != null)
                m_AdornerLayer.Update(AdornedElement);
        }


        /// <summary>
        /// Overriden GeneralTransform is the soul of this class because it makes use of offsets
        /// </summary>
        /// <param name="transform"></param>
        /// <returns></returns>
        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            GeneralTransformGroup result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            // The translation is added after the base transform, so the adorner moves by the mouse
            // offset minus the grab offset.
            result.Children.Add(new TranslateTransform(m_leftOffset - m_leftStartOffsetOnElement, m_topOffset - m_topStartOffsetOnElement));
            return result;
        }


        /// <summary>
        /// destroy adorner object
        /// </summary>
        public void Destroy()
        {
            //remove adorner from adorner layer
            m_AdornerLayer.Remove(this);
        }


        /// <summary>
        /// holds the adorner layer
        /// </summary>
        private AdornerLayer m_AdornerLayer;

        /// <summary>
        /// holds the adorner child control
        /// </summary>
        private Grid m_child;

        /// <summary>
        /// inner error rect
        /// </summary>
        private Rectangle err_child;


        /// <summary>
        /// holds the horizontal offset of the adorner
        /// </summary>
        private double m_leftOffset;

        /// <summary>
        /// holds the vertical offset of the adorner
        /// </summary>
        private double m_topOffset;
        
        /// <summary>
        /// internal holds the horizontal offset inside the element on drag start.
        /// </summary>
        private double m_leftStartOffsetOnElement;

        /// <summary>
        /// internal holds the vertical offset inside the element on drag start.
        /// </summary>
        private double m_topStartOffsetOnElement;



        /// <summary>
        /// Gets and Sets if error is shown or not.
        /// </summary>
        public bool ShowError
        {
            get
            {
                //error is shown if we have two childs
                return (m_child.Children.Count > 1);
            }

            set
            {
                //get current status
                bool bShows = (m_child.Children.Count > 1);

                // Returns early so the error rectangle is never added twice or removed when it is
                // absent.
                if (bShows == value)    //nothing changed
                    return;

                //change status
                if (value)
                    m_child.Children.Add(err_child);
                else
                    m_child.Children.Remove(err_child);
            }
        }


        /// <summary>
        /// Returns width of child.
        /// </summary>
        public double VisualChildWidth
        {
            // The width set at construction is returned, not the rendered width.
            get { return m_child.Width; }
        }


        /// <summary>
        /// Returns that we only have one visual child.
        /// </summary>
        protected override int VisualChildrenCount
        {
            // Must match GetVisualChild, which always returns the single grid child.
            get { return 1; }
        }
    }
}
