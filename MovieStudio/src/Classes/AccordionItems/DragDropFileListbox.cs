/*
 * Adds single-item drag-out to a FileListBox. A left-button press hit-tests the list, finds the
 * ListBoxItem under the pointer and records its IPreviewItem and the start point. A mouse move
 * beyond the system drag distance on either axis then calls DragStarted. DragStarted builds a
 * TransferObject from the item and runs a blocking DoDragDrop that only offers Copy. Button
 * release, Escape during the drag and the end of DragStarted all clear the shared state through
 * ResetState. The handlers attached in the constructor are removed again in Dispose before the
 * base class disposes.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Peru;

using MovieStudio.Classes.AccordionListbox;
using MovieStudio.Interop;

using Common.Logging.Interfaces;
using Common.Logging.Classes;

namespace MovieStudio.Classes.AccordionItems
{
    public class DragDropFileListbox
        : FileListBox
    {
        #region Variables
        static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        /// <summary>
        /// True only after a press landed on an item that may be dragged; mouse moves are ignored
        /// otherwise.
        /// </summary>
        private Boolean m_bIsMouseDown;
        private IPreviewItem m_DraggedObject;
        /// <summary>
        /// Set while DoDragDrop runs so further mouse moves cannot start a second drag.
        /// </summary>
        private Boolean m_bIsDragging;
        private Point m_ptEventStartPosition;
        #endregion

        #region Ctor
        public DragDropFileListbox(MovieStudio.Classes.AccordionListbox.AccordionListbox listBox, IDirParser parser, Filetypes[] allowedFiletypes, Type previewItemtype, String sLastFolderKey)
            : base(listBox, parser, allowedFiletypes, previewItemtype, sLastFolderKey, true)
        {
            this.m_bIsDragging = false;
            // Single selection keeps exactly one item as the drag source.
            this.m_ListBox.SelectionMode = System.Windows.Controls.SelectionMode.Single;

            this.m_ListBox.PreviewMouseMove += new MouseEventHandler(m_ListBox_PreviewMouseMove);
            this.m_ListBox.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(m_ListBox_PreviewMouseLeftButtonDown);
            this.m_ListBox.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(m_ListBox_PreviewMouseLeftButtonUp);
            this.m_ListBox.PreviewQueryContinueDrag += new QueryContinueDragEventHandler(m_ListBox_PreviewQueryContinueDrag);
            this.m_ListBox.PreviewDragEnter += new DragEventHandler(m_ListBox_PreviewDragEnter);
            this.m_ListBox.PreviewDragLeave += new DragEventHandler(m_ListBox_PreviewDragLeave);
        }

        public override void Dispose()
        {
            // The base class drops m_ListBox, so the handlers added above are removed first.
            if (this.m_ListBox != null)
            {
                // Removing works with new delegate instances because delegates compare equal when
                // target and method match.
                this.m_ListBox.PreviewMouseMove -= new MouseEventHandler(m_ListBox_PreviewMouseMove);
                this.m_ListBox.PreviewMouseLeftButtonDown -= new MouseButtonEventHandler(m_ListBox_PreviewMouseLeftButtonDown);
                this.m_ListBox.PreviewMouseLeftButtonUp -= new MouseButtonEventHandler(m_ListBox_PreviewMouseLeftButtonUp);
                this.m_ListBox.PreviewQueryContinueDrag -= new QueryContinueDragEventHandler(m_ListBox_PreviewQueryContinueDrag);
                this.m_ListBox.PreviewDragEnter -= new DragEventHandler(m_ListBox_PreviewDragEnter);
                this.m_ListBox.PreviewDragLeave -= new DragEventHandler(m_ListBox_PreviewDragLeave);
            }
            base.Dispose();
        }
        #endregion

        #region methods
        /// <summary>
        /// Clears all drag state so the next press starts fresh.
        /// </summary>
        private void  ResetState()
        {
            this.m_bIsMouseDown = false;
            this.m_DraggedObject = null;
            this.m_bIsDragging = false;
        }

        private void DeinitializeAdorners()
        {
        }
        #endregion

        #region eventhandlers
        private void m_ListBox_PreviewDragLeave(object sender, DragEventArgs e)
        {
            // Marking the tunneling event handled also stops the paired bubbling DragLeave from
            // reaching its ordinary handlers.
            e.Handled = true;
        }

        private void m_ListBox_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // Marking the tunneling event handled also stops the paired bubbling DragEnter from
            // reaching its ordinary handlers.
            e.Handled = true;
        }

        private void m_ListBox_PreviewQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            // Only Escape is handled here; other states fall through to the default drag
            // behaviour.
            if (e.EscapePressed)
            {
                e.Action = DragAction.Cancel;
                this.ResetState();
                this.DeinitializeAdorners();
                e.Handled = true;
            }
        }

        private void m_ListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A release before the drag threshold is reached simply discards the pending drag.
            this.ResetState();
        }

        private void m_ListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListBox)
            {
                // Cleared first so a press on empty space or on a non-draggable item leaves
                // nothing to drag.
                this.m_DraggedObject = null;

                Point currentPosition = e.GetPosition((ListBox)sender);
                HitTestResult hitTestResult = VisualTreeHelper.HitTest(this.m_ListBox, new Point(currentPosition.X, currentPosition.Y));
                if (hitTestResult != null)
                {

                    ListBoxItem lbi = utils.FindParentItem<ListBoxItem>(hitTestResult.VisualHit, this.m_ListBox);
                    if (lbi != null)
                    {
                        // The cast assumes every ListBoxItem's content is an IPreviewItem.
                        IPreviewItem item = (IPreviewItem)lbi.Content;
                        if (item != null)
                        {
                            // While the resolver is enabled, items still loading cannot be
                            // dragged. When it is disabled, the loading state is ignored.
                            if (!ItemPreviewResolver.Instance.IsEnabled || !item.IsLoading)
                            {
                                this.m_bIsMouseDown = true;

                                this.m_DraggedObject = item;
                                this.m_ptEventStartPosition = new Point(currentPosition.X, currentPosition.Y);
                            }
                        }
                    }
                }
            }
        }

        private void m_ListBox_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if ((sender is ListBox) && this.m_bIsMouseDown)
            {
                Point currentPosition = e.GetPosition((ListBox)sender);

                // Covers a button released outside the list, which this list never receives as a
                // button-up event.
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    this.ResetState();
                    return;
                }

                if (this.m_DraggedObject != null)
                {
                    if (!this.m_bIsDragging)
                    {
                        // Either axis alone is enough to start the drag. For example, with a
                        // horizontal minimum of 4, a move from x 10 to x 15 starts it.
                        if ((Math.Abs(currentPosition.X - this.m_ptEventStartPosition.X) > SystemParameters.MinimumHorizontalDragDistance) ||
                            (Math.Abs(currentPosition.Y - this.m_ptEventStartPosition.Y) > SystemParameters.MinimumVerticalDragDistance))
                        {
                            this.DragStarted();
                        }
                    }
                }
            }
        }

        private void DragStarted()
        {
            log.Info("Filelistbox - prepare dragging");
            // When the check fails, the decoder error is shown, and creating the transfer object
            // below is still attempted.
            if (!MovieStudio.Classes.TransferItems.TransferObjectFactory.checkPreviewItemForDolbyInTrial(this.m_DraggedObject))
            {
                MainWindow.Instance.ShowDolbyTrialErrorDecoder();
            }

 	        MovieStudio.Classes.TransferItems.TransferObject transferObject = Classes.TransferItems.TransferObjectFactory.createFromPreviewItem(this, this.m_DraggedObject);
            // A null transfer object means no drag takes place; the state is still reset.
            if (transferObject != null)
			{
                this.HandleStoreCurrentFolder();

				this.m_bIsDragging = true;
				// Drop targets look the payload up under TransferObject.DraggingId.
				DataObject dataObject = new DataObject(Classes.TransferItems.TransferObject.DraggingId, transferObject);

                try
                {
                    log.Info("Filelistbox - starting dragging");
                    // DoDragDrop blocks until the drop completes or is cancelled; exceptions are
                    // logged and not rethrown.
                    DragDrop.DoDragDrop(m_ListBox, dataObject, DragDropEffects.Copy);
                    log.Info("Filelistbox - end dragging");
                }
                catch (Exception ex)
                {
                    log.Exception(ex);
                }
            }
            // Runs after every path, including a cancelled or failed drag, so m_bIsDragging never
            // stays set.
            this.ResetState();
        }
        #endregion
    }
}
