/*
 * Carries routed event data for the bread-crumb control, the item whose list is wanted and the
 * context menu to fill; the constructor sets all three.
 */
using System.Windows;
using System.Windows.Controls;


namespace Common
{
	public class BreadCrumbControlPopulateListArgs : RoutedEventArgs
	{
		public BreadCrumbControlPopulateListArgs(BreadCrumbControl parent, BreadCrumbControlItem item, ContextMenu menu)
		{
			ContextMenu = menu;
			Parent = parent;
			Item = item;
		}

		public BreadCrumbControlItem Item { get; set; }
		public BreadCrumbControl Parent { get; set; }
		public ContextMenu ContextMenu { get; set; }
	}
}
