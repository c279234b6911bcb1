namespace Common.FilesystemTreeview
{
	/// <summary>
	/// Lets a caller refresh a tree without access to the tree control itself.
	/// </summary>
	public interface ITreeviewActionHandler
	{
		/// <summary>
		/// Refreshes the folder tree w/o changing the selected item.
		/// </summary>
		/// <returns>Returns S_OK on success, S_FALSE if not</returns>
		int Refresh();
	}
}
