/*
 * Passes folder selections from a filesystem treeview to a file list box, and checks that bound
 * text parses as a whole number. The bridge keeps the list box it was given. On each selection it
 * hands over the selected item's uri so the list shows that folder. Plain clicks do nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Threading;

using MovieStudio.Interfaces;

using Common.Database;

namespace MovieStudio.Classes
{
    //
    //	Class Treeview_FileList_EventBride - This class takes care of the communication between the Two folder select windows, i.e. the treeview in Local Folders and the FileList box in File Library
    //
    public class Treeview_FileList_EventBridge : Common.FilesystemTreeview.ITreeviewEventListener
    {
        public Treeview_FileList_EventBridge( AccordionItems.IFileListBox fileListBox )
        {
            m_FileListBox = fileListBox;
        }

        #region ITreeviewEventListener Members

        public void onTreeViewItemClicked( Common.FilesystemTreeview.TreeViewItemEx treeviewItemEx )
        {

        }

        public void onTreeViewItemSelected( Common.FilesystemTreeview.TreeViewItemEx treeviewItemEx )
        {
            // The constructor accepts a null list box, and in that case selections are ignored.
            if( m_FileListBox != null )
            {
                Peru.Uri uri = treeviewItemEx.uri;
                m_FileListBox.SetCurrentFolderUri( uri );
            }
        }

        #endregion

        AccordionItems.IFileListBox m_FileListBox;
    }

    public class IntegerValidator : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // A null value becomes an empty string, which fails the parse. For example, "42"
            // passes, while "4.2", "" or a number beyond the Int32 range fails.
            string s = "";
            if (value != null)
            {
                s = value.ToString();
            }
            int val;
            if (int.TryParse(s, out val))
            {
                return new ValidationResult(true, "");
            }
            else
            {
                return new ValidationResult(false, "Validation failed");
            }
        }
    }
}
