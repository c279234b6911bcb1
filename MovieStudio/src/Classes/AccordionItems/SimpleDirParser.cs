/*
 * Lists the files of one folder on a background worker and hands each file the listener accepts to
 * that listener. After a scan it keeps the listener in step with later creates, deletes and
 * renames through a FileSystemWatcher on the same folder. SetCurrentFolderUri clears the
 * listener's list, requests cancellation of any running worker and starts a new one, passing the
 * folder and listener copied into a startParams value. When that worker completes without error or
 * cancellation, the watcher is rebuilt for the current folder. The application's
 * DisableFileWatcher property, received as a weak event, can switch watching off and on at any
 * time, and Dispose detaches from that event and drops the worker, watcher, folder and listener.
 */
using Common;
using Common.Logging;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Peru;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;

namespace MovieStudio.Classes.AccordionItems
{
    /// <summary>
    /// a really simple directory parser:
    /// just walk throug a directory and pick up any found item - ie. any item contained in dirparser listener
    /// </summary>
    public class SimpleDirParser : ISingleFolderDirParser, IWeakEventListener
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Snapshot handed to the worker as its argument, so changing the folder or listener on
        /// this object later doesn't change what a running scan reads.
        /// </summary>
        private struct startParams
        {
            public Peru.Uri folder;
            public IMainDirParserListener parserListener;
        }

        /// <summary>
        /// Folder being parsed; null means none, and EnableWatcher then creates no watcher.
        /// </summary>
        private Peru.Uri m_ActualUri;
        /// <summary>
        /// Current watcher, read and replaced only inside the m_WatcherLock blocks of
        /// DisableWatcher and EnableWatcher.
        /// </summary>
        private System.IO.FileSystemWatcher m_watcher;
        private readonly Object m_WatcherLock = new Object();
        /// <summary>
        /// Mirrors the application setting; while true, EnableWatcher returns without watching.
        /// </summary>
        private bool m_bWatcherDisabled;
        private IMainDirParserListener m_ParserListener;
        /// <summary>
        /// Worker of the latest scan; its completion handler clears it only if it is still this
        /// reference.
        /// </summary>
        private BackgroundWorker m_ListFillWorker;
        private bool m_bDisposed = false;

        public SimpleDirParser()
        {
            // Reads the initial setting from the running application, so this constructor needs
            // App.Current to be an App instance.
            m_bWatcherDisabled = ((App)App.Current).DisableFileWatcher;
            // Registers through a weak event manager for application property changes;
            // ReceiveWeakEvent reacts to them and DisposeInstance removes the registration.
            Common.AshApplicationPropertyChangedEventManager.AddListener(null, this);
        }

        ~SimpleDirParser()
        {
            // Dispose suppresses finalization, so when Dispose was called explicitly this
            // finalizer doesn't run the teardown again.
            Dispose();
        }

        /// <summary>
        /// initialize directory parser state (bootup phase)
        /// </summary>
        public void ParserInitInitial()
        {
            // Only the folder is cleared; listener, worker and watcher stay as they are.
            m_ActualUri = null;
        }

        public bool WatcherDisabled
        {
            get
            {
                return m_bWatcherDisabled;
            }
            set
            {
                // Only a real change acts, so setting the same value again neither stops nor
                // restarts the watcher.
                if (value != m_bWatcherDisabled)
                {
                    m_bWatcherDisabled = value;
                    if (value)
                    {
                        DisableWatcher();
                    }
                    else
                    {
                        EnableWatcher();
                    }

                }
            }
        }

        #region watcher enable / disable
        private void DisableWatcher()
        {
            lock (m_WatcherLock)
            {
                if (m_watcher != null)
                {
                    // Raising is switched off before the reference is dropped, so the old watcher
                    // stops raising events into the handlers below.
                    m_watcher.EnableRaisingEvents = false;
                    m_watcher = null;
                }
            }
        }

        /// <summary>
        /// A watcher is created only when watching is enabled, a folder is set, that folder uses
        /// the "file" scheme, and no watcher exists yet; any failure is logged and leaves m_watcher
        /// null.
        /// </summary>
        private void EnableWatcher()
        {
            lock (m_WatcherLock)
            {
                if (m_bWatcherDisabled)
                {
                    return;
                }


                if (m_ActualUri == null || m_ActualUri.IsEmpty)
                {
                    return;
                }


                if (!m_ActualUri.IsFolder || !m_ActualUri.Scheme.Equals("file"))
                {
                    log.Warning("SimpleDirParser.EnableWatcher: Could not watch directory: " + m_ActualUri.ToString());
                    return;
                }

                // An existing watcher is kept, so repeated calls never create a second one;
                // callers that need a new folder watched call DisableWatcher first.
                if (m_watcher != null) return;
                try
                {
                    // The FileSystemWatcher constructor throws when the directory doesn't exist,
                    // which ends up in the catch below.
                    m_watcher = new System.IO.FileSystemWatcher(Peru.Pathes.UriToNativePath(m_ActualUri));

                    // watch only current directory
                    m_watcher.IncludeSubdirectories = false;
                    m_watcher.EnableRaisingEvents = true;
                    // Only file-name changes are reported, which covers create, delete and rename;
                    // content edits produce no events.
                    m_watcher.NotifyFilter = (NotifyFilters.FileName);
                    m_watcher.Renamed += new RenamedEventHandler(onFileRenamed);
                    m_watcher.Created += new FileSystemEventHandler(onFileCreated);
                    m_watcher.Deleted += new FileSystemEventHandler(onFileDeleted);
                }
                catch (Exception e)
                {
                    log.Warning("SimpleDirParser.EnableWatcher: Could not start FileSystemWatcher for directory: " + m_ActualUri.ToString());
                    log.Exception(e);
                    m_watcher = null;
                }
            }
        }
        #endregion

        /// <summary>
        /// set current final listener to recieve parser events
        /// </summary>
        /// <param name="listener"></param>
        public void SetListener(IDirParserListener listener)
        {
            // A listener that doesn't implement IMainDirParserListener is stored as null, after
            // which scans end at once and watcher events reach no one.
            m_ParserListener = listener as IMainDirParserListener;
        }

        /// <summary>
        /// set current folder to parse to the supplied uri
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        public bool SetCurrentFolderUri(Peru.Uri folder)
        {
            // A null folder empties the list and clears the current folder without starting a
            // scan, and returns false.
            if (folder == null)
            {
                if (m_ParserListener != null)
                {
                    m_ParserListener.ClearFileList();
                }
                m_ActualUri = folder;
                return false;
            }

            // Selecting the folder that is already current is ignored and returns false, keeping
            // the list and any running scan.
            if (m_ActualUri != null && m_ActualUri.Equals(folder)) return false;

            // here follows the item list cleanup which is fix for endless progress bar!
            if (m_ParserListener != null)
            {
                m_ParserListener.ClearFileList();
            }

            m_ActualUri = folder;

            if (m_ListFillWorker != null)
            {
                // Cancellation is only requested; the old worker may still be walking its folder
                // while the new one starts, and its completion no longer clears m_ListFillWorker
                // because the sender check fails.
                m_ListFillWorker.CancelAsync();
            }


            m_ListFillWorker = new AshBackgroundWorker();
            m_ListFillWorker.DoWork += new DoWorkEventHandler(FillFileListThread);
            m_ListFillWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_ListFillWorker_RunWorkerCompleted);
            m_ListFillWorker.WorkerSupportsCancellation = true;

            startParams param;
            param.folder = m_ActualUri;
            param.parserListener = m_ParserListener;
            // Returns true as soon as the scan is started; the list fills asynchronously.
            m_ListFillWorker.RunWorkerAsync(param);

            return true;
        }

        /// <summary>
        /// A successful scan restarts watching: DisableWatcher drops the watcher of any earlier
        /// folder so that EnableWatcher, which keeps an existing watcher, builds one for
        /// m_ActualUri.
        /// </summary>
        void m_ListFillWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only the latest worker clears the field; an earlier worker finishing late leaves the
            // newer reference alone.
            if (sender == m_ListFillWorker) m_ListFillWorker = null;
            if (e == null || e.Cancelled) return;

            // Cancelled is handled in FillFileListThread method!
            if (e.Error == null)
            {
                DisableWatcher();
                try
                {
                    EnableWatcher();

                }
                catch (Exception ex)
                {
                    log.Exception(ex);
                    m_watcher = null;
                }
            }
        }

        /// <summary>
        /// inform main directory parser listener that the file is deleted
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onFileDeleted(object sender, System.IO.FileSystemEventArgs e)
        {
            // Watcher events arrive on a thread-pool thread, so all three handlers call the
            // listener off the UI thread.
            Peru.Uri uri = Peru.Pathes.NativePathToUri(e.FullPath);
            if (m_ParserListener != null)
            {
                m_ParserListener.OnFileDeleted(uri);
            }
        }

        /// <summary>
        /// inform main directory parser listener that the file is renamed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onFileRenamed(object sender, System.IO.RenamedEventArgs e)
        {
            // Both the old and the new native path are converted, so the listener receives the
            // rename as a pair of URIs.
            Peru.Uri olduri = Peru.Pathes.NativePathToUri(e.OldFullPath);
            string s = e.FullPath;
            Peru.Uri uri = Peru.Pathes.NativePathToUri(s);

            if (m_ParserListener != null)
            {
                m_ParserListener.OnFileRenamed(olduri, uri);
            }

        }

        /// <summary>
        /// inform main directory parser listener that the file is created
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onFileCreated(object sender, System.IO.FileSystemEventArgs e)
        {
            Peru.Uri uri = Peru.Pathes.NativePathToUri(e.FullPath);

            if (m_ParserListener != null)
            {
                m_ParserListener.OnFileCreated(uri);
            }

        }

        /// <summary>
        /// returns currently parsed folder uri
        /// </summary>
        /// <returns></returns>
        public Peru.Uri GetCurrentFolderUri() 
        {
            return m_ActualUri;
        }

        /// <summary>
        /// check if parser listener thinks it can handle the file.
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="parserListener"></param>
        /// <returns></returns>
        virtual protected bool doGuessCanHandleFile(Peru.Uri uri, IMainDirParserListener parserListener)
        {
            // Overridable scan filter; the base version accepts a file only when the listener is
            // non-null and its GuessCanHandleFile returns true.
            if (parserListener != null && parserListener.GuessCanHandleFile(uri))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// thread that fill the main item list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FillFileListThread(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread and walks the folder through a cursor, adding each file
            // the listener accepts, then reports completion.
            BackgroundWorker bwAsync = sender as BackgroundWorker;

            startParams param = (startParams)e.Argument;
            Peru.Uri folder = param.folder;
            // A null folder or listener ends the run without calling OnParserCompleted.
            if (folder == null)
            {
                return;
            }

            IMainDirParserListener parserListener = param.parserListener;
            if (parserListener == null) return;


            using (Peru.FileObjectCursor c = Peru.FileSystemManager.CreateVirtualFolderContentsCursor(folder))
            {

                while (c != null && c.Next())
                {
                    // Checked before every entry; a cancelled scan returns without
                    // OnParserCompleted, and its completion handler then skips the watcher
                    // restart.
                    if (bwAsync.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    // Only entries that are files, have the "file" scheme and pass
                    // doGuessCanHandleFile are added; folders and other entries are skipped.
                    if (c.IsFile())
                    {
                        Peru.Uri uri = c.GetURI();
                        if (uri != null && utils.uriHasScheme(uri, "file"))
                        {

                            if (doGuessCanHandleFile(uri, parserListener))
                            {
                                log.Info("add file: " + uri.Filename);
                                if (parserListener != null)
                                {
                                    parserListener.AddUribasedItem(uri, bwAsync);
                                }
                            }
                        }
                    }
                }
            }

            // Reached only when the cursor ran to its end without cancellation.
            parserListener.OnParserCompleted();
        }

        #region IWeakEventListener Members

        /// <summary>
        /// Handles only this manager's DisableFileWatcher change, copying the application's current
        /// value into WatcherDisabled, which stops or starts the watcher; returns false for
        /// everything else.
        /// </summary>
        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            if (managerType != typeof(Common.AshApplicationPropertyChangedEventManager)) return false;
            PropertyChangedEventArgs args = e as PropertyChangedEventArgs;
            if ( args.PropertyName.Equals("DisableFileWatcher"))
            {
                WatcherDisabled = ((App)App.Current).DisableFileWatcher;
                return true;
            }
            return false;
        }

        #endregion

        #region IDisposable Members

        virtual public void Dispose()
        {
            DisposeInstance();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Synchronized holds the instance lock for the whole call, so two threads can't run the
        /// teardown at once; m_bDisposed makes every later call skip it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected void DisposeInstance()
        {
            if (!m_bDisposed)
            {
                Common.AshApplicationPropertyChangedEventManager.RemoveListener(null, this);

                if (m_ListFillWorker != null)
                {
                    // Only cancellation is requested; the running scan still holds its own copy of
                    // folder and listener and can keep adding items until it next checks
                    // CancellationPending.
                    m_ListFillWorker.CancelAsync();
                }

                m_ListFillWorker = null;

                // disable watcher!
                DisableWatcher();
                

                m_ActualUri = null;
                m_ParserListener = null;
            }
            m_bDisposed = true;
        }

        #endregion
    }
}
