using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using MovieStudio.Classes;


namespace MovieStudio.Controls
{
	/// <summary>
	/// Works like StackPanel with Orientation set to Vertical.
	/// But the Height of the container is not the same as the
	/// overall height of its children.
	/// Instead the children are squeezed into the available height
	/// (by using ScaleTransform).
	///
	/// Note: Required Width of children is still calculated normally.
	/// This class can only be used when ScrollViewer.VerticalScrollBarVisibility
	/// is set to 'Hidden'.
	/// </summary>
	public class VerticalScalePanel : StackPanel
	{
		public VerticalScalePanel()
		{
			m_fUnscaledHeight = -1;
		}

		/// <summary>
		/// The value is cached. Zero or below means not yet measured, since the constructor sets
		/// -1.
		/// </summary>
		public double GetUnscaledHeight()
		{
			if (m_fUnscaledHeight <= 0)
			{
				// Measured with unlimited space, so the result is the children's full unscaled
				// height.
				Size childSize = base.MeasureOverride(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
				m_fUnscaledHeight = childSize.Height;
				this.InvalidateMeasure(); // triggers recalculations -> ArrangeOverride
			}
			return m_fUnscaledHeight;
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			// Avoid height-stretch of children and have the children
			// always at their desired size. The chance to meet constraint
			// for Height is therefore much higher.
			// Note: Width is left untouched.
			Size availableWithInfiniteHeight = new Size(availableSize.Width, Double.PositiveInfinity);
			Size childSize = base.MeasureOverride(availableWithInfiniteHeight);

			// We also memorize the desired height, as GetUnscaledHeight uses it.
			// We need this overall height for calculating our own particular transformation when
			// rendering our children.
			if (m_fUnscaledHeight < childSize.Height)
			{
				m_fUnscaledHeight = childSize.Height;
			}

			// Get valid double value (some controls return e.g. double.NaN here)
			double fAvailableHeight = utils.EnsureDoubleVal(availableSize.Height);

			// With no finite height constraint, or children of no height, children are drawn unscaled.
			if (Double.IsNaN(availableSize.Height) || Double.IsInfinity(availableSize.Height) || childSize.Height <= 0)
			{
				m_yScale = 1;
			}
			else
			{
				// Example: 300 available over 600 of children gives 0.5. With 600 available over
				// 300, it gives 2 and children are stretched.
				m_yScale = fAvailableHeight / childSize.Height;
			}

			return childSize;
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			// A single transform instance is shared by all children.
			Transform tmrf = new ScaleTransform(1, m_yScale);

			double fOffsetY = 0;
			foreach (UIElement element in Children)
			{
				element.RenderTransform = tmrf;
				// Each child is arranged at its unscaled height and shrunk by its RenderTransform
				// around its own top-left corner, so the offset is scaled too. Example: heights
				// 100 and 200 at scale 0.5 give tops 0 and 50.
				element.Arrange(new Rect(new Point(0, m_yScale * fOffsetY), new Size(finalSize.Width, element.DesiredSize.Height)));
				fOffsetY += element.DesiredSize.Height;
			}
			return finalSize;
		}

		private double m_fUnscaledHeight;
		private double m_yScale;
	}
}
