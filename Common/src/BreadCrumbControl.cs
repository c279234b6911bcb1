using System.Windows;
using System.Windows.Controls;

namespace Common
{
	/// <summary>
	/// A horizontal bar of breadcrumb items. PopulateList asks the owner to fill the menu of an
	/// item before it opens.
	/// </summary>
	public class BreadCrumbControl : StackPanel
	{
		public delegate void PopulateListEventHandler(object sender, BreadCrumbControlPopulateListArgs e);

		public static readonly RoutedEvent PopulateListEvent = EventManager.RegisterRoutedEvent("PopulateList", RoutingStrategy.Bubble, typeof(PopulateListEventHandler), typeof(BreadCrumbControl));

		public event PopulateListEventHandler PopulateList
		{
			add { AddHandler(PopulateListEvent, value); }
			remove { RemoveHandler(PopulateListEvent, value); }
		}

		public BreadCrumbControl()
		{
			Orientation = Orientation.Horizontal;
		}
	}
}
