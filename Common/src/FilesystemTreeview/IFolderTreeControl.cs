using System;
using System.Windows;
using Peru;

namespace Common.FilesystemTreeview
{
	/// <summary>
	/// A folder tree addressed by Peru.Uri values. Implementations own resources released through
	/// Dispose.
	/// </summary>
	public interface IFolderTreeControl : IDisposable
	{
		/// <summary>
		/// Selects the first folder being entry
		/// </summary>
		void SelectFirstFolder();

		/// <summary>
		/// Select a specific folder by a given Uri
		/// </summary>
		/// <param name="uri">The Uri if the folder to select</param>
		/// <returns>Returns TRUE on success FALSE if not</returns>
		bool SelectFolder(global::Peru.Uri uri);

		/// <summary>
		/// Selects a specific tree node whereas the Node is expanded recursively before.
		/// </summary>
		/// <param name="treeNode">The treenode to select</param>
		/// <returns>Returns True on success FALSE if not</returns>
		bool SelectTreeNode(TreeViewItemEx treeNode);

		/// <summary>
		/// Scrolls to the selected Tree-Item
		/// </summary>
		void ScrollToSelectedFolder();

		/// <summary>
		/// Retrieves the Uri of the currently selected folder
		/// </summary>
		/// <returns>Returns the Uri of the current folder</returns>
		global::Peru.Uri GetSelectedFolder();

		/// <summary>
		/// Refreshes the folder tree w/o changing the selected item
		/// </summary>
		/// <returns>Returns S_OK on success, S_FALSE if not</returns>
		int Refresh();
	}
}
