namespace Common.FilesystemTreeview
{
    /// <summary>
    /// Treeview Event listener interface
    /// </summary>
    public interface ITreeviewEventListener
    {
        /// <summary>
        /// Called when a tree view item is selected
        /// </summary>
        /// <param name="treeviewItemEx">the selected item</param>
        void onTreeViewItemSelected(TreeViewItemEx treeviewItemEx);
        /// <summary>
        /// Called when a tree view item is clicked. This differs from onTreeViewItemSelected, which
        /// is called on selection.
        /// </summary>
        void onTreeViewItemClicked(TreeViewItemEx treeviewItemEx);
    }
}
