/*
 * Links a filesystem tree view to a file list box: selecting a folder node shows that folder in
 * the list, and clicks are ignored.
 */
using System;
using Common.FilesystemTreeview;
using MovieStudio.Classes.AccordionItems;

namespace MovieStudio.Classes
{
    public class Treeview_FileList_EventBridge : ITreeviewEventListener
    {
        private IFileListBox m_FileListBox;

        public Treeview_FileList_EventBridge(IFileListBox fileListBox)
        {
            m_FileListBox = fileListBox;
        }

        public void onTreeViewItemClicked(TreeViewItemEx treeviewItemEx)
        {
        }

        public void onTreeViewItemSelected(TreeViewItemEx treeviewItemEx)
        {
            // With no list box, selection does nothing.
            if (m_FileListBox != null)
            {
                Peru.Uri uri = treeviewItemEx.uri;
                m_FileListBox.SetCurrentFolderUri(uri);            
            }
        }
    }
}
