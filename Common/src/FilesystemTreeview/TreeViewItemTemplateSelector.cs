/*
 * Picks the tree item template; TreeViewItemLoading is tested before TreeViewItemEx because it
 * derives from it, and any other item falls back to the base selector.
 */
using System.Windows;
using System.Windows.Controls;

namespace Common.FilesystemTreeview
{
	public class TreeViewItemTemplateSelector : DataTemplateSelector
	{
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			FrameworkElement element = container as FrameworkElement;

			if (item is TreeViewItemLoading)
				return element.FindResource("loadingTemplate") as DataTemplate;

			if (item is TreeViewItemEx)
				return element.FindResource("dataTemplate") as DataTemplate;

			return base.SelectTemplate(item, container);
		}
	}
}
