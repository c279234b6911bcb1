using System.Collections.Specialized;
using System.Windows.Threading;
using System.Windows;
using System.Collections.Generic;
using System.Threading;
using System;
using MovieStudio.Classes;
using System.Windows.Controls;
using MovieStudio.Interop;
using Peru;
using Common.Logging.Classes;
using Common.Logging.Interfaces;

namespace MovieStudio.Classes.AccordionItems
{
    /// <summary>
    /// Handles Files that are droped on the mediapoolpage or on the timeline.
    /// </summary>
    public class MediaLibDropFilesOperation : LongOperation
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        private List<string> m_aDroppedExternalFiles;
        public List<string> m_aFilesWithCodecError;

        private CreateItemFromUriCallback m_OnCreateItemFromUriFunction;

        public bool HasDolbyError { get; protected set; }

        /// <summary>
        /// Returns "true" if this operation is valid, else false
        /// </summary>
        public bool HasDroppedExternalFiles
        {
            get
            {
               return (m_aDroppedExternalFiles != null) && (m_aDroppedExternalFiles.Count > 0);
            }
        }

        /// <summary>
        /// True when at least one dropped file failed, either in the callback or because no
        /// application was available.
        /// </summary>
        public bool HasCodecError1
        {
            get
            {
                return (m_aFilesWithCodecError != null) && (m_aFilesWithCodecError.Count > 0);
            }
        }

        public MediaLibDropFilesOperation(StringCollection aFiles, CreateItemFromUriCallback doCreateItemFromUriCallback)
            : base(false, null, System.Threading.ApartmentState.STA, ThreadPriority.Normal)
        {
            init();

            // Paths are copied, so later changes to the caller's StringCollection do not affect
            // this operation.
            foreach (string filePath in aFiles)
            {
                m_aDroppedExternalFiles.Add(filePath);
            }
            m_OnCreateItemFromUriFunction = doCreateItemFromUriCallback;
            
        }

        private void init()
        {          
            m_aDroppedExternalFiles = new List<string>();
            m_aFilesWithCodecError = new List<string>();
            this.HasDolbyError = false;

            // Set up execution function. The LongOperation class will
            // create a new Thread and run doExecute on that thread.
            m_actionToRun = doExecute;
        }


        #region IDisposable
        protected override void doDispose()
        {
            ClearDataAndReferences();
            base.doDispose();
        }
        #endregion IDisposable

        /// <summary>
        /// Clears all references if disposed.
        /// Method has no deeper(than the objects this object contains) side effects.
        /// </summary>
        public void ClearDataAndReferences()
        {
            // After disposal this returns at once. Codec-error files are not cleared and stay
            // readable after the dropped list is released.
            if (m_bIsDisposed)
            {
                return;
            }
            if (m_aDroppedExternalFiles != null)
            {
                m_aDroppedExternalFiles.Clear();
            }
            m_aDroppedExternalFiles = null;
            m_OnCreateItemFromUriFunction = null;
        }

        /// <summary>
        /// If there are dropped external files, executes the operatioon using the progress window and waits 
        /// for it beeing ended. If the operation couldn't be executed without user interaction (eg because no progress window 
        /// was needed), re-raises the essential return values as Events.
        /// Else does nothing
        /// </summary>
        public void Execute()
        {
            // make sure our current application is available
            if (Application.Current == null)
            {
                log.Warning("Could not start DropFilesOperation, because App.Current is null.");
                return;
            }
            // the detection stuff only should be done on the main thread!
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action<MediaLibDropFilesOperation>
                (
                    (_op) =>
                    {
                        if (_op.HasDroppedExternalFiles)
                        {
                            MainWindow.Instance.RunLongOperationWithEndlessProgress(_op);
                        }
                        else
                        {
                            _op.run();
                            _op.Dispose();
                        }
                    }
                ),
                this
                );
        }
        /// <summary>
        /// This method will do the work.
        /// </summary>
        /// <param name="abortSignal"></param>
        public void doExecute(ManualResetEvent abortSignal)
        {
            // Without a callback nothing is created or recorded, so no errors are reported either.
            if (m_OnCreateItemFromUriFunction == null)
            {
                return;
            }
            if (m_aDroppedExternalFiles != null && m_aDroppedExternalFiles.Count > 0)
            {
                foreach (string droppedFileName in m_aDroppedExternalFiles)
                {
                    Peru.Uri uri = Pathes.NativePathToUri(droppedFileName);

                    // The flag only goes from false to true, so a later passing file never clears
                    // it. The file is still handed to the callback.
                    if (utils.checkUriForDolbyInTrial(uri) == false)
                        this.HasDolbyError = (this.HasDolbyError || true);

                    // make sure our current application is available
                    if (Application.Current == null)
                    {
                        log.Warning("Could not create timeline item, because App.Current is null.");
                        m_aFilesWithCodecError.Add(droppedFileName);
                    }
                    else if (m_OnCreateItemFromUriFunction(uri) == false)
                    {
                        m_aFilesWithCodecError.Add(droppedFileName);
                    }
                }
            }
        }

        #region CreateItemFromUriCallback Members
        /// <summary>
        /// Returns false when no item could be created from the uri. That file is then recorded in
        /// m_aFilesWithCodecError.
        /// </summary>
        public delegate bool CreateItemFromUriCallback(Peru.Uri uri);
        #endregion
    }
}
