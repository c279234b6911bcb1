using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Common
{
	/// <summary>
	/// Base of the items of a BreadCrumbControl: an item with a drop-down menu that the bar's
	/// PopulateList handlers fill.
	/// </summary>
	public class BreadCrumbControlItem : UserControl
	{
		private readonly BreadCrumbControl m_parent;

		public BreadCrumbControlItem(BreadCrumbControl parent)
		{
			m_parent = parent;
		}

		/// <summary>
		/// Raises PopulateList on the bar for this item's menu, then opens the menu below the item.
		/// </summary>
		protected void fireOnContextMenu()
		{
			if (ContextMenu == null)
				return;

			if (m_parent != null)
				m_parent.RaiseEvent(new BreadCrumbControlPopulateListArgs(m_parent, this, ContextMenu) { RoutedEvent = BreadCrumbControl.PopulateListEvent });

			ContextMenu.PlacementTarget = this;
			ContextMenu.Placement = PlacementMode.Bottom;
			ContextMenu.IsOpen = true;
		}

		protected void ClearContextMenu()
		{
			if (ContextMenu != null)
				ContextMenu.Items.Clear();
		}
	}
}
