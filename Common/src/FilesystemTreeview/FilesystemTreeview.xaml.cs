/*
 * Code-behind for a tree view whose data items are TreeViewItemEx objects, each shown by a
 * generated TreeViewItem container. Several searches map between the two: by Uri, by container or
 * by data item, each walking realized containers level by level through every level's
 * ItemContainerGenerator. The Uri search loads and expands items along the way so their children
 * get containers, and collapses branches that led to no match. Expanding an item loads its
 * children, and clicks and selection changes are forwarded as RoutedEventArgs carrying the data
 * item through this control's public events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Common.FilesystemTreeview
{
	public partial class FilesystemTreeview : UserControl
	{
		
		/// <summary>
		/// Registered to bind two-way by default, like the other two style properties below, so a
		/// binding on it writes back to its source without setting Mode.
		/// </summary>
		public static readonly DependencyProperty DataTemplateGridStyleProperty = DependencyProperty.Register("DataTemplateGridStyle", typeof(Style), typeof(FilesystemTreeview), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDataTemplateGridStyleChanged));

		public static void OnDataTemplateGridStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			FilesystemTreeview control = (FilesystemTreeview)d;
			control.DataTemplateGridStyle = (Style)e.NewValue;
		}

		[Description("Gets or sets the style for the main grid element of the data template.")]
		[Category("Layout")]
		public Style DataTemplateGridStyle
		{
			get { return (Style) GetValue(DataTemplateGridStyleProperty);}
			set { SetValue(DataTemplateGridStyleProperty, value); }
		}


		public static readonly DependencyProperty LoadingTemplateGridStyleProperty = DependencyProperty.Register("LoadingTemplateGridStyle", typeof(Style), typeof(FilesystemTreeview), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnLoadingTemplateGridStyleChanged));

		public static void OnLoadingTemplateGridStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			FilesystemTreeview control = (FilesystemTreeview)d;
			control.LoadingTemplateGridStyle = (Style)e.NewValue;
		}

		[Description("Gets or sets the style for the main grid element of the loading template (Example style: see XAML file 'DefaultStyle.LoadingTemplateGrid').")]
		[Category("Layout")]
		public Style LoadingTemplateGridStyle
		{
			get { return (Style)GetValue(LoadingTemplateGridStyleProperty); }
			set { SetValue(LoadingTemplateGridStyleProperty, value); }
		}

		



		public static readonly DependencyProperty TreeViewStyleProperty = DependencyProperty.Register("TreeViewStyle", typeof(Style), typeof(FilesystemTreeview), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTreeViewStyleChanged));

		public static void OnTreeViewStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			FilesystemTreeview control = (FilesystemTreeview)d;
			control.TreeViewStyle = (Style)e.NewValue;
		}

		[Category("Layout")]
		[Description("Gets or sets the style for the TreeView control (Example style: see XAML file 'DefaultStyle.TreeViewStyle).")]
		public Style TreeViewStyle
		{
			get { return (Style)GetValue(TreeViewStyleProperty); }
			set { SetValue(TreeViewStyleProperty, value); }
		}


		
		
		/// <summary>
		/// Uri of the user's network places folder, which the Uri search never descends into; it
		/// stays null in design mode, and then no folder is excluded.
		/// </summary>
		Peru.Uri m_networkPlacesUri;

		public FilesystemTreeview()
		{
			this.InitializeComponent();

			if (!DesignerProperties.GetIsInDesignMode(this))
			{
				m_networkPlacesUri = Peru.System.GetUserFilesFolder(Peru.System.UserFilesFolderTypes.NETWORK_PLACES);
			}
		}


		/// <summary>
		/// Depth-first search for the item whose uri equals the target. On success it returns the
		/// data item and sets treeViewItem to its container; otherwise both are null. Items without
		/// a realized container are skipped together with their subtrees.
		/// </summary>
		public TreeViewItemEx FindItemWithUri(
			ItemContainerGenerator itemContainerGenerator, 
			ICollection items, 
			Peru.Uri uri,
			bool bSearchInSubElems,
			out TreeViewItem treeViewItem)
		{
			if (uri == null)
			{
				treeViewItem = null;
				return null;
			}

			string sf = uri.ToString();
			string scheme = uri.Scheme;
			// A Uri with no scheme is treated as "file", both for the target and for each item
			// compared below.
			if (scheme == null)
				scheme = "file";

			foreach (TreeViewItemEx item in items)
			{
				TreeViewItem tvItem = itemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
				if (tvItem != null)
				{
					if (item.uri == null)
					{
						/*
						 * Skip: the item has no Uri - it is for loading
						 */
					}
					else
					{
						if (item.uri.Equals(uri))
						{
							treeViewItem = tvItem;
							return item;
						}
						else
						{
							string currentScheme = item.uri.Scheme;
							if (currentScheme == null)
								currentScheme = "file";
							
							// Descent happens only when schemes match, or when the item is
							// "shellid" and the target "file"; for example, a "file" target is
							// never searched for inside an item whose scheme is "http".
							if (scheme == currentScheme || (currentScheme == "shellid" && scheme == "file"))
							{
								/*
									* If the network places folder is the current item -> break the recursion
									* (otherwise the shell will load a very long time)
									* If the sheme is not "file" (e.g. shellid) -> break the recursion, too ...
									*/
								if (m_networkPlacesUri == null || item.uri.Equals(m_networkPlacesUri) == false)
								{
									// File items are entered only when IsChildOf(target, item)
									// holds; items of any other scheme are entered without that
									// check.
									if (! utils.uriHasScheme(item.uri, "file") || Peru.Pathes.IsChildOf(uri, item.uri))
									{
										if (bSearchInSubElems)
										{
											/*
											* Before this item gets expanded, he has to be loaded (otherwise no subelements can be found).
											 * After the expanding, the item gets collapsed - if is was not expanded before.
											* This has to be done for the loading item search process.
											 * Otherwise, every item is expanded that has been searched for an item.
											 * This may lead into heavy items (during sunching in often long directory paths).
										 */
											item.EnsureChildrenInitialized();
											tvItem.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateTarget();
											tvItem.IsExpanded = true;
											TreeView.UpdateLayout();
											TreeViewItemEx foundItem = FindItemWithUri(tvItem.ItemContainerGenerator, tvItem.Items, uri, true, out treeViewItem);
											if (foundItem != null)
											{
												if (treeViewItem == null)
													treeViewItem = tvItem.ItemContainerGenerator.ContainerFromItem(foundItem) as TreeViewItem;
												return foundItem;
											}

											tvItem.IsExpanded = false;
											TreeView.UpdateLayout();
										}
									}
								}
							}
						}
					}
				}
			}

			// Reached when no item at this level matched or led to a match.
			treeViewItem = null;
			return null;
		}





		/// <summary>
		/// Finds the data item whose generated container is searchItem by checking each level and
		/// then recursing into the children of each realized container. No branches are expanded,
		/// so a container under an item without a container is not found.
		/// </summary>
		public TreeViewItemEx FindItem(
			ItemContainerGenerator itemContainerGenerator,
			ICollection items,
			TreeViewItem searchItem)
		{
			foreach (TreeViewItemEx item in items)
			{

				TreeViewItem tvItem = itemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
				if (tvItem != null)
				{
					if (tvItem == searchItem)
						return item;

					TreeViewItemEx childItem = FindItem(tvItem.ItemContainerGenerator, tvItem.Items, searchItem);
					if (childItem != null)
						return childItem;
				}
			}

			return null;
		}


		/// <summary>
		/// Searches the whole tree from the root and may expand and collapse branches as it goes.
		/// </summary>
		public TreeViewItemEx FindItemWithUri(Peru.Uri uri, out TreeViewItem treeViewItem)
		{
			return FindItemWithUri(TreeView.ItemContainerGenerator, TreeView.Items, uri, true, out treeViewItem);
		}




		public TreeViewItem FindItem(TreeViewItemEx item)
		{
			return FindItem(this.TreeView.ItemContainerGenerator, this.TreeView.Items, item);
		}




		/// <summary>
		/// First asks this level's generator for the data item's container directly, then recurses
		/// into each realized child. It returns null if no generator on any level yields a
		/// container.
		/// </summary>
		TreeViewItem FindItem(ItemContainerGenerator itemContainerGenerator, ICollection items, TreeViewItemEx dataItem)
		{
			TreeViewItem tvItem = itemContainerGenerator.ContainerFromItem(dataItem) as TreeViewItem;
			if (tvItem != null)
			{
				return tvItem;
			}
			else
			{
				foreach (TreeViewItemEx item in items)
				{
					tvItem = itemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
					if (tvItem != null)
					{
						TreeViewItem childItem = FindItem(tvItem.ItemContainerGenerator, tvItem.Items, dataItem);
						if (childItem != null)
							return childItem;
					}
				}
			}
			return null;
		}

		public void ExpandItem(TreeViewItemEx item)
		{
			// Only top-level items have containers in the root generator, so for a nested item
			// this lookup gives null and nothing is expanded.
			TreeViewItem tvItem = this.TreeView.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
			if (tvItem != null)
				tvItem.IsExpanded = true;
		}

		private void TreeView_Expanded(object sender, RoutedEventArgs e)
		{
			// Expanded bubbles up from nested items, so OriginalSource is the container that was
			// expanded, mapped back to its data item before its children are loaded.
			TreeViewItem item = e.OriginalSource as TreeViewItem;
			if (item != null)
			{
				TreeViewItemEx treeViewItemEx = FindItem(TreeView.ItemContainerGenerator, TreeView.Items, item);
				if (treeViewItemEx != null)
					treeViewItemEx.EnsureChildrenLoaded();
			}
		}













		#region OnTreeViewItemClicked
		public event RoutedEventHandler OnTreeViewItemClicked;

		private void TreeView_OnTreeViewItemClicked(object sender, MouseButtonEventArgs e)
		{

			if (OnTreeViewItemClicked == null)
				return;

			// The sender is expected to be a Grid whose Tag holds the item's Uri; any other sender
			// or tag is ignored.
			Grid grid = sender as Grid;
			if (grid == null)
				return;

			Peru.Uri uri = grid.Tag as Peru.Uri;
			if (uri == null)
				return;

			TreeViewItem treeViewItem = null;

			// The full Uri search may expand and collapse branches as a side effect of finding the
			// clicked item.
			TreeViewItemEx item = FindItemWithUri(TreeView.ItemContainerGenerator, TreeView.Items, uri, true, out treeViewItem);
			if (item == null || treeViewItem == null)
				return;

			// Only clicks on an item that is already selected are forwarded.
			if (treeViewItem.IsSelected == false)
				return;

			if (OnTreeViewItemClicked == null)
				return;

			// The args reuse MouseUpEvent as the routed event and carry the data item as source.
			RoutedEventArgs args = new RoutedEventArgs(Mouse.MouseUpEvent, item);

			// A ClickCount above 1 raises the double-click event only when it has a handler;
			// otherwise even a double click is reported as a plain click.
			if (e.ClickCount > 1 && OnTreeViewItemDoubleClicked != null)
				OnTreeViewItemDoubleClicked(this, args);
			else
				OnTreeViewItemClicked(this, args);
		}


		public event RoutedEventHandler OnTreeViewItemDoubleClicked;
		#endregion

		#region OnTreeViewSelectedItemChanged
		public event RoutedEventHandler OnTreeViewSelectedItemChanged;

		private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{

			if (OnTreeViewSelectedItemChanged == null)
				return;

			// NewValue is normally the data item; when it is not a TreeViewItemEx, the item is
			// recovered from the container that raised the event.
			TreeViewItemEx item = e.NewValue as TreeViewItemEx;
			if (item == null)
			{
				TreeViewItem tvItem = e.OriginalSource as TreeViewItem;
				if (tvItem != null)
					item = FindItem(TreeView.ItemContainerGenerator, TreeView.Items, tvItem);
			}

			// When no data item can be found, for example when the selection is cleared, no event
			// is raised.
			if (item == null)
				return;

			if (OnTreeViewSelectedItemChanged == null)
				return;

			RoutedEventArgs args = new RoutedEventArgs(Mouse.MouseUpEvent, item);

			OnTreeViewSelectedItemChanged(this, args);

		}
		#endregion




	}
}
