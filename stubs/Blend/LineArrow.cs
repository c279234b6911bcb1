// Stand-in for the Blend SDK's LineArrow shape: a straight line across its box, from StartCorner to
// the opposite corner, with an arrow head at the end.
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Expression.Media;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/drawing", "Microsoft.Expression.Controls")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/drawing", "Microsoft.Expression.Media")]

namespace Microsoft.Expression.Media
{
	public enum CornerType
	{
		TopLeft,
		TopRight,
		BottomRight,
		BottomLeft,
	}
}

namespace Microsoft.Expression.Controls
{
	public class LineArrow : Shape
	{
		public static readonly DependencyProperty StartCornerProperty = DependencyProperty.Register("StartCorner", typeof(CornerType), typeof(LineArrow),
			new FrameworkPropertyMetadata(CornerType.TopLeft, FrameworkPropertyMetadataOptions.AffectsRender));
		public static readonly DependencyProperty ArrowSizeProperty = DependencyProperty.Register("ArrowSize", typeof(double), typeof(LineArrow),
			new FrameworkPropertyMetadata(10.0, FrameworkPropertyMetadataOptions.AffectsRender));

		public CornerType StartCorner
		{
			get { return (CornerType)GetValue(StartCornerProperty); }
			set { SetValue(StartCornerProperty, value); }
		}

		public double ArrowSize
		{
			get { return (double)GetValue(ArrowSizeProperty); }
			set { SetValue(ArrowSizeProperty, value); }
		}

		protected override Geometry DefiningGeometry
		{
			get
			{
				double w = RenderSize.Width, h = RenderSize.Height;
				bool left = StartCorner == CornerType.TopLeft || StartCorner == CornerType.BottomLeft;
				bool top = StartCorner == CornerType.TopLeft || StartCorner == CornerType.TopRight;
				var start = new Point(left ? 0 : w, top ? 0 : h);
				var end = new Point(left ? w : 0, top ? h : 0);

				var geometry = new StreamGeometry();
				using (StreamGeometryContext ctx = geometry.Open())
				{
					ctx.BeginFigure(start, false, false);
					ctx.LineTo(end, true, false);
					Vector back = start - end;
					if (back.Length > 0)
					{
						back.Normalize();
						back *= ArrowSize;
						var side = new Vector(-back.Y, back.X) * 0.5;
						ctx.BeginFigure(end + back + side, false, false);
						ctx.LineTo(end, true, false);
						ctx.LineTo(end + back - side, true, false);
					}
				}
				geometry.Freeze();
				return geometry;
			}
		}

		protected override Size MeasureOverride(Size constraint)
		{
			return new Size(0, 0);
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			return finalSize;
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			Pen pen = Stroke == null ? null : new Pen(Stroke, StrokeThickness);
			drawingContext.DrawGeometry(Fill, pen, DefiningGeometry);
		}
	}
}
