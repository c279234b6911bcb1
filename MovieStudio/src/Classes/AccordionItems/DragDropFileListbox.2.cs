/*
 * Turns a press-and-move on a file list entry into a WPF drag-and-drop of a transfer object built
 * from that entry. Left-button-down hit-tests the list and remembers the entry under the pointer
 * and the press point. Mouse move starts the drag once the pointer passes the system's minimum
 * drag distance. Button-up, Escape or the end of the drag clear the shared fields through
 * ResetState, and the drag runs synchronously inside DragStarted, so those fields stay set for its
 * whole length.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;

using Common.Logging.Interfaces;
using Common.Logging.Classes;

using MovieStudio.Interop;
using MovieStudio.Classes.TransferItems;

namespace MovieStudio.Classes.AccordionItems
{
    /// <summary>
    /// fileListBox that supports drag and drop functionality
    /// </summary>
    public class DragDropFileListbox : FileListBox
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Press point in list coordinates; later mouse moves are measured against it to decide
        /// when a drag begins.
        /// </summary>
        private Point m_ptEventStartPosition;
        private bool m_bIsMouseDown;
        /// <summary>
        /// Entry captured at mouse-down; while it is null no drag can start.
        /// </summary>
        private IPreviewItem m_DraggedObject;
        private bool m_bIsDragging;
       
        #region constructors
        public DragDropFileListbox(AccordionListbox.AccordionListbox listBox,
            IDirParser parser, Filetypes[] allowedFiletypes, Type previewItemtype,
            string sLastFolderKey)
            : base(listBox, parser, allowedFiletypes, previewItemtype, sLastFolderKey)
        {
            m_bIsDragging = false;

            m_ListBox.SelectionMode = SelectionMode.Single;
            // Preview (tunneling) events reach these handlers before the list's own item handling
            // sees the input.
            m_ListBox.PreviewMouseMove += this.m_ListBox_PreviewMouseMove;
            m_ListBox.PreviewMouseLeftButtonDown += this.m_ListBox_PreviewMouseLeftButtonDown;
            m_ListBox.PreviewMouseLeftButtonUp += this.m_ListBox_PreviewMouseLeftButtonUp;
            m_ListBox.PreviewQueryContinueDrag += new QueryContinueDragEventHandler(m_ListBox_PreviewQueryContinueDrag);
            // Drag enter and leave are marked handled, so the list itself does not react to drags
            // passing over it.
            m_ListBox.PreviewDragEnter += this.m_ListBox_PreviewDragEnter;
            m_ListBox.PreviewDragLeave += this.m_ListBox_PreviewDragLeave;
        }
        #endregion

        #region private methods
        private void ResetState()
        {
            m_bIsMouseDown = false;
            m_DraggedObject = null;
            m_bIsDragging = false;
        }

        private void DeinitializeAdorners()
        {
        }
        #endregion

        #region event handling

        void m_ListBox_PreviewDragLeave(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        void m_ListBox_PreviewDragEnter(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }
        void m_ListBox_PreviewQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            // Escape cancels the running drag; DoDragDrop then returns and DragStarted still ends
            // with its own ResetState.
            if (e.EscapePressed)
            {
                e.Action = DragAction.Cancel;
                ResetState();
                DeinitializeAdorners();
                e.Handled = true;
            }
        }

        private void m_ListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Any release of the left button ends a pending press, whether or not a drag has
            // started.
            ResetState();
        }

        private void m_ListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is System.Windows.Controls.ListBox)
            {
                // Cleared first so that a press on empty space or on a non-preview entry leaves
                // nothing to drag.
                m_DraggedObject = null;
                Point ptEventPosition = e.GetPosition(sender as System.Windows.Controls.ListBox);
                HitTestResult result = VisualTreeHelper.HitTest(m_ListBox, ptEventPosition);

                if (result != null)
                {
                    // The hit is usually an element inside the item template; walking up to the
                    // enclosing ListBoxItem reaches the entry's data.
                    System.Windows.Controls.ListBoxItem item =
                        utils.FindParentItem<ListBoxItem>(result.VisualHit, m_ListBox);
                    if (item != null)
                    {
                        IPreviewItem currentItem = item.Content as IPreviewItem;
                        if (currentItem != null)
                        {
                            // While the preview resolver is enabled, entries that are still
                            // loading are not armed for dragging; with it disabled any entry can
                            // be.
                            if (!ItemPreviewResolver.Instance.IsEnabled || currentItem.IsLoading == false)
                            {
                                m_bIsMouseDown = true;
                                m_DraggedObject = currentItem;
                                m_ptEventStartPosition = ptEventPosition;
                            }
                        }
                    }
                }
            }


        }

        private void m_ListBox_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.ListBox)
            {
                // The button was released without a mouse-up reaching this list, for example
                // outside it, so the stale press is dropped.
                if (m_bIsMouseDown == true && (e.LeftButton == MouseButtonState.Released) == true)
                {
                    ResetState();
                    return;
                }
                if (m_bIsMouseDown && m_DraggedObject != null)
                {
                    Point position = e.GetPosition(sender as System.Windows.Controls.ListBox);
                    if (m_bIsDragging == false)
                    {
                        // Either axis alone exceeding its system minimum starts the drag; with a
                        // minimum of 4, a move from (10,10) to (15,11) gives dx 5 > 4 and starts
                        // it.
                        if ((Math.Abs(position.X - m_ptEventStartPosition.X) > SystemParameters.MinimumHorizontalDragDistance) ||
                            (Math.Abs(position.Y - m_ptEventStartPosition.Y) > SystemParameters.MinimumVerticalDragDistance))
                        {
                            DragStarted();
                        }
                    }
                }
            }
        }

        void DragStarted()
        {
            log.Info("Filelistbox - prepare dragging");

            // The trial message is only shown; whether a drag follows depends solely on the
            // factory returning a transfer object.
            if (!TransferObjectFactory.checkPreviewItemForDolbyInTrial(m_DraggedObject))
            {
                MainWindow.Instance.ShowDolbyTrialErrorDecoder();
            }
            TransferObject newItem = TransferObjectFactory.createFromPreviewItem(this, m_DraggedObject);
            if (newItem != null)
            {
                // The current folder is saved under the key given to the constructor before the
                // drag begins.
                HandleStoreCurrentFolder();
                m_bIsDragging = true;
                DataObject data = new DataObject(TransferObject.DraggingId, newItem);
                try
                {
                    log.Info("Filelistbox - starting dragging");
                    // Blocks until the drop completes or is cancelled, offering only a copy
                    // effect, with the object stored under TransferObject.DraggingId.
                    DragDrop.DoDragDrop(m_ListBox, data, DragDropEffects.Copy);
                    log.Info("Filelistbox - end dragging");
                }
                catch (Exception exc)
                {
                    // Failures during the drag are logged instead of propagating into the mouse
                    // handler.
                    log.Exception(exc);
                }
            }

            // Runs on every path, including when no transfer object was created, so the next press
            // starts from a clean state.
            ResetState();
        }
        #endregion
    }
}
