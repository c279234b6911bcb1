// Stand-in for the Blend SDK's FluidMoveBehavior: when layout moves an element (the associated one, or
// the children of an associated panel), it glides from its old place to the new one.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Microsoft.Expression.Interactivity.Layout
{
	public enum FluidMoveScope
	{
		Self,
		Children,
	}

	public class FluidMoveBehavior : Behavior
	{
		private readonly Dictionary<FrameworkElement, Point> positions = new Dictionary<FrameworkElement, Point>();

		public FluidMoveBehavior()
		{
			Duration = new Duration(TimeSpan.FromSeconds(1));
		}

		public FluidMoveScope AppliesTo { get; set; }
		public Duration Duration { get; set; }
		public IEasingFunction EaseX { get; set; }
		public IEasingFunction EaseY { get; set; }

		protected override void OnAttached()
		{
			var element = AssociatedObject as FrameworkElement;
			if (element != null) element.LayoutUpdated += OnLayoutUpdated;
		}

		protected override void OnDetaching()
		{
			var element = AssociatedObject as FrameworkElement;
			if (element != null) element.LayoutUpdated -= OnLayoutUpdated;
			positions.Clear();
		}

		private void OnLayoutUpdated(object sender, EventArgs e)
		{
			var root = AssociatedObject as FrameworkElement;
			if (root == null) return;
			if (AppliesTo == FluidMoveScope.Self)
			{
				Track(root, root.Parent as UIElement ?? root);
				return;
			}
			var panel = root as Panel;
			if (panel == null) return;
			foreach (UIElement child in panel.Children)
			{
				var element = child as FrameworkElement;
				if (element != null) Track(element, panel);
			}
		}

		private void Track(FrameworkElement element, UIElement relativeTo)
		{
			if (!element.IsVisible || !element.IsDescendantOf(relativeTo) && element != relativeTo) return;
			var transform = element.RenderTransform as TranslateTransform;
			// Any other render transform on the element, such as a scale or rotation, is replaced
			// here. The Blend SDK keeps it and adds its offset alongside.
			if (transform == null)
			{
				transform = new TranslateTransform();
				element.RenderTransform = transform;
			}
			// the layout place, without the running glide
			Point now = element.TranslatePoint(new Point(-transform.X, -transform.Y), relativeTo);
			Point before;
			if (positions.TryGetValue(element, out before) && before != now)
			{
				Glide(transform, TranslateTransform.XProperty, before.X - now.X, EaseX);
				Glide(transform, TranslateTransform.YProperty, before.Y - now.Y, EaseY);
			}
			positions[element] = now;
		}

		private void Glide(TranslateTransform transform, DependencyProperty property, double from, IEasingFunction ease)
		{
			transform.BeginAnimation(property, new DoubleAnimation(from, 0, Duration) { EasingFunction = ease });
		}
	}
}
