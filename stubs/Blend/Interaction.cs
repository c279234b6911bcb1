// Stand-in for the Blend SDK's System.Windows.Interactivity: behaviors attached to an element.
using System.Collections.ObjectModel;
using System.Windows;

namespace System.Windows.Interactivity
{
	public static class Interaction
	{
		private static readonly DependencyProperty BehaviorsProperty =
			DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

		/// <summary>The behaviors of obj; made on first use.</summary>
		public static BehaviorCollection GetBehaviors(DependencyObject obj)
		{
			var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
			if (behaviors == null)
			{
				behaviors = new BehaviorCollection(obj);
				obj.SetValue(BehaviorsProperty, behaviors);
			}
			return behaviors;
		}
	}

	public class BehaviorCollection : Collection<Behavior>
	{
		private readonly DependencyObject owner;

		internal BehaviorCollection(DependencyObject owner)
		{
			this.owner = owner;
		}

		protected override void InsertItem(int index, Behavior item)
		{
			base.InsertItem(index, item);
			item.Attach(owner);
		}

		protected override void RemoveItem(int index)
		{
			this[index].Detach();
			base.RemoveItem(index);
		}
	}

	public abstract class Behavior : DependencyObject
	{
		protected DependencyObject AssociatedObject { get; private set; }

		/// <summary>
		/// This stub does not refuse a second owner, unlike the Blend SDK, which throws.
		/// </summary>
		internal void Attach(DependencyObject obj)
		{
			AssociatedObject = obj;
			OnAttached();
		}

		internal void Detach()
		{
			OnDetaching();
			AssociatedObject = null;
		}

		protected virtual void OnAttached()
		{
		}

		protected virtual void OnDetaching()
		{
		}
	}
}
