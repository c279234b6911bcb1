/*
 * Disposable file list that follows a current folder and raises OnSendingItem, passing a
 * TransferObject, when it hands an item on.
 */
namespace MovieStudio.Classes.AccordionItems
{
   using MovieStudio.Classes.TransferItems;
   using Peru;
   using System;

   public delegate void ItemTransferHandler (TransferObject ddo);

   public interface IFileListBox : IDisposable
   {
      bool SetCurrentFolderUri (Peru.Uri folder);
      event ItemTransferHandler OnSendingItem;
      void ClearFileList ();
   }
}
