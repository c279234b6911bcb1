/*
 * Lists a folder's files into a listener on a background worker, then watches that folder for file
 * changes. SetCurrentFolderUri clears the listener's list, cancels any running fill and starts a
 * new one. The fill walks the folder contents cursor and adds each file: URI that
 * doGuessCanHandleFile accepts. Only after a fill completes without cancellation or error is a
 * FileSystemWatcher started, which forwards creates, deletes and renames to the listener. The
 * application's DisableFileWatcher setting arrives as a weak event and turns the watcher off or
 * back on. FileExtensionDirParser narrows what is accepted to a single extension.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Common;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using Peru;
using Uri = Peru.Uri;

namespace MovieStudio.Classes.AccordionItems
{
	public interface IDirParser
	{
		void ParserInitInitial();

		void SetListener(IDirParserListener listener);

		bool SetCurrentFolderUri(Uri folder);

		Uri GetCurrentFolderUri();
	};

	public class SimpleDirParser : IDirParser, IDisposable, IWeakEventListener
	{
		#region private fields

		static private readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

		/// <summary>
		/// Current folder, where null means none. SetCurrentFolderUri compares against it to skip
		/// reloads, and EnableWatcher reads it to pick the directory to watch.
		/// </summary>
		private Uri m_ActualUri = null;

		private System.IO.FileSystemWatcher m_watcher;

		/// <summary>
		/// Serializes creating and tearing down m_watcher, since the worker-completed handler and
		/// the settings change can both reach these paths.
		/// </summary>
		System.Object m_WatcherLock = new System.Object();

		/// <summary>
		/// Mirrors App.DisableFileWatcher. While it is true, EnableWatcher returns without creating
		/// a watcher.
		/// </summary>
		private bool m_bWatcherDisabled;

		/// <summary>
		/// Stays null when the object passed to SetListener does not implement
		/// IMainDirParserListener, so every use checks for null first.
		/// </summary>
		IMainDirParserListener m_ParserListener = null;


		/// <summary>
		/// Worker for the most recent fill. It is replaced on each folder change and cleared by its
		/// own completion handler.
		/// </summary>
		private System.ComponentModel.BackgroundWorker m_ListFillWorker = null;

		#endregion

		#region .ctor/.dtor

		/// <summary>
		/// Default .ctor
		/// </summary>
		public SimpleDirParser()
		{
			m_bWatcherDisabled = ((App)Application.Current).DisableFileWatcher;

			// Registers for application property changes, which are handled in ReceiveWeakEvent.
			// DisposeInstance removes the registration.
			AshApplicationPropertyChangedEventManager.AddListener(null, this);
		}


		~SimpleDirParser()
		{
			Dispose();
		}

		#endregion

		#region IDirparser methods

		/// <summary>
		/// Forgets the current folder without touching the listener, worker or watcher. The next
		/// SetCurrentFolderUri call therefore reloads even if it passes the same folder again.
		/// </summary>
		public void ParserInitInitial()
		{
			m_ActualUri = null;
		}

		#endregion

		#region implementation methods (file watcher handling)

		public bool WatcherDisabled
		{
			get
			{
				return m_bWatcherDisabled;
			}

			set
			{
				// Acts only on a real change. True tears down the watcher, and false tries to
				// start one for the current folder.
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

		/// <summary>
		/// Stops event delivery and drops the reference, so a later EnableWatcher can create a
		/// fresh watcher.
		/// </summary>
		private void DisableWatcher()
		{
			lock (m_WatcherLock)
			{
				if (m_watcher != null)
				{
					m_watcher.EnableRaisingEvents = false;
					m_watcher = null;
				}
			}
		}

		/// <summary>
		/// Creates a watcher only when watching is enabled, the folder is set and non-empty, is a
		/// folder with the "file" scheme, and no watcher exists yet. A repeated call therefore does
		/// nothing.
		/// </summary>
		private void EnableWatcher()
		{
			lock (m_WatcherLock)
			{
				if (m_bWatcherDisabled)
				{
					return;
				}

				if ((m_ActualUri == null) || (m_ActualUri.IsEmpty))
				{
					return;
				}

				if (!m_ActualUri.IsFolder || !m_ActualUri.Scheme.Equals("file"))
				{
					log.Warning("SimpleDirParser.EnableWatcher: Could not watch directory: " + m_ActualUri.ToString());
					return;
				}

				// An existing watcher is kept as is, so switching folders needs DisableWatcher
				// first, as the completion handler does.
				if (m_watcher != null) return;

				try {
					m_watcher = new System.IO.FileSystemWatcher(Pathes.UriToNativePath(m_ActualUri));

					// Only direct children are watched. The FileName filter limits events to files
					// being created, deleted or renamed, not to content or attribute changes.
					m_watcher.IncludeSubdirectories = false;
					m_watcher.EnableRaisingEvents = true;

					m_watcher.NotifyFilter = System.IO.NotifyFilters.FileName;

					// Add event handlers
					m_watcher.Renamed += new System.IO.RenamedEventHandler(onFileRenamed);
					m_watcher.Created += new System.IO.FileSystemEventHandler(onFileCreated);
					m_watcher.Deleted += new System.IO.FileSystemEventHandler(onFileDeleted);
				}
				catch (Exception e) {
					log.Warning("SimpleDirParser.EnableWatcher: Could not start FileSystemWatcher for directory: " + m_ActualUri.ToString());
					log.Exception(e);
					m_watcher = null;
				}
			}
		}

		#endregion

		#region implementation methods (folder content handling)

		public void SetListener(IDirParserListener listener)
		{
			m_ParserListener = listener as IMainDirParserListener;
		}


		/// <summary>
		/// A null folder clears the list and the folder and returns false. The same folder as now
		/// returns false and changes nothing. Any other folder clears the list, cancels the old
		/// fill, starts a new worker and returns true.
		/// </summary>
		public bool SetCurrentFolderUri(Uri folder)
		{
			if (folder == null)
			{
				if (m_ParserListener != null)
				{
					m_ParserListener.ClearFileList();
				}
				m_ActualUri = folder;
				return false;
			}

			if (m_ActualUri != null)
			{
				if (m_ActualUri.Equals(folder))
				{
					return false;
				}
			}

			if (m_ParserListener != null)
			{
				m_ParserListener.ClearFileList();
			}

			m_ActualUri = folder;

			// Cancellation is cooperative: the old worker stops at its next loop check. When it
			// completes, its sender no longer matches m_ListFillWorker, so the new worker's
			// reference survives.
			if (m_ListFillWorker != null)
			{
				m_ListFillWorker.CancelAsync();
			}

			m_ListFillWorker = new AshBackgroundWorker();
			m_ListFillWorker.DoWork += new DoWorkEventHandler(FillFileListThread);
			m_ListFillWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_ListFillWorker_RunWorkerCompleted);
			m_ListFillWorker.WorkerSupportsCancellation = true;

			// The folder and listener are handed over as a snapshot, so the worker thread does not
			// read fields the caller may change meanwhile.
			startParams param = new startParams();
			param.folder = m_ActualUri;
			param.parserListener = m_ParserListener;

			m_ListFillWorker.RunWorkerAsync(param);

			return true;
		}

		/// <summary>
		/// Clears the field only for the current worker, so a late-finishing cancelled worker
		/// cannot drop the newer one. Only a fill that was neither cancelled nor failed (re)starts
		/// the watcher on m_ActualUri.
		/// </summary>
		private void m_ListFillWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (sender == m_ListFillWorker)
			{
				m_ListFillWorker = null;
			}

			if (e == null || e.Cancelled)
			{
				return;
			}

			if (e.Error == null)
			{
				// EnableWatcher keeps an existing watcher, so the previous folder's watcher must
				// be dropped first.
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
		/// FileSystemWatcher raises this on a thread-pool thread. The native path is converted to a
		/// Uri and forwarded as is.
		/// </summary>
		private void onFileDeleted(object sender, System.IO.FileSystemEventArgs e)
		{
			string szFullPath = e.FullPath;
			Uri uri = Peru.Pathes.NativePathToUri(szFullPath);

			if (m_ParserListener != null)
			{
				m_ParserListener.OnFileDeleted(uri);
			}
		}

		/// <summary>
		/// The old and new names are both passed, so the listener can replace the existing entry.
		/// </summary>
		private void onFileRenamed(object sender, System.IO.RenamedEventArgs e)
		{
			string szFullPath = e.FullPath;
			string szOldFullPath = e.OldFullPath;

			Uri uOldName = Peru.Pathes.NativePathToUri(szOldFullPath);
			Uri uNewName = Peru.Pathes.NativePathToUri(szFullPath);

			if (m_ParserListener != null)
			{
				m_ParserListener.OnFileRenamed(uOldName, uNewName);
			}
		}

		private void onFileCreated(object sender, System.IO.FileSystemEventArgs e)
		{
			string szFullPath = e.FullPath;
			Uri uri = Peru.Pathes.NativePathToUri(szFullPath);

			if (m_ParserListener != null)
			{
				m_ParserListener.OnFileCreated(uri);
			}
		}


		public Uri GetCurrentFolderUri()
		{
			return m_ActualUri;
		}

		/// <summary>
		/// By default the listener decides whether a file is handled. Without a listener, every
		/// file is rejected.
		/// </summary>
		protected virtual bool doGuessCanHandleFile(Uri uri, IMainDirParserListener parserListener)
		{
			if (parserListener != null)
			{
				return parserListener.GuessCanHandleFile(uri);
			}
			return false;
		}

		private struct startParams
		{
			public Uri folder;
			public IMainDirParserListener parserListener;
		};


		// thread method
		private void FillFileListThread(object sender, DoWorkEventArgs e)
		{
			// Runs on the worker thread. Setting e.Cancel makes the completion handler see
			// Cancelled and skip starting the watcher.
			BackgroundWorker worker = (BackgroundWorker)sender;

			startParams param = (startParams)e.Argument;

			Uri url = param.folder;

			if (url != null)
			{
				IMainDirParserListener dirWatcher = param.parserListener;

				if (dirWatcher != null)
				{
					// get the file-list cursor
					using (FileObjectCursor folderContentCursor = FileSystemManager.CreateVirtualFolderContentsCursor(url))
					{
						// A null cursor ends the loop at once, so nothing is added. Cancellation
						// is checked before each entry is looked at.
						while ((folderContentCursor != null) && folderContentCursor.Next())
						{
							if (worker.CancellationPending)
							{
								e.Cancel = true;
								break;
							}

							System.GC.Collect();
							System.GC.WaitForPendingFinalizers();

							// only if its a file
							if (folderContentCursor.IsFile())
							{
								Uri u = folderContentCursor.GetURI();

								if (u != null)
								{
									// only if its a file: schema
									if (utils.uriHasScheme(u, "file"))
									{
										// can handle file?
										if (doGuessCanHandleFile(u, dirWatcher))
										{
											// add into list
											log.Info("add file: " + u.Filename);
											if (dirWatcher != null)
											{
												// The worker is passed along with the item, so the
												// listener has the worker that produced each item.
												dirWatcher.AddUribasedItem(u, worker);
											}
										} // end can handle filetype
									} // end only scheme file
								} // end has uri

							} // end if folder is file


						} // end while has next
					} // end using
				} // end if dirparser != null
			} // end if url != null
		}

		#endregion

		#region IWeakEventListener Members

		/// <summary>
		/// Handles only DisableFileWatcher notifications from this manager and returns true for
		/// them. For anything else it returns false.
		/// </summary>
		public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
		{
			if (managerType == typeof(AshApplicationPropertyChangedEventManager))
			{
				if (((PropertyChangedEventArgs)e).PropertyName.Equals("DisableFileWatcher"))
				{
					WatcherDisabled = ((App)Application.Current).DisableFileWatcher;
					return true;
				}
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

		#endregion

		protected bool m_bDisposed = false;

		/// <summary>
		/// The Synchronized attribute locks the instance, so concurrent calls do not tear down
		/// twice. m_bDisposed makes later calls no-ops.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		protected void DisposeInstance()
		{
			if (!m_bDisposed)
			{
				AshApplicationPropertyChangedEventManager.RemoveListener(null, this);

				if (m_ListFillWorker != null)
				{
					m_ListFillWorker.CancelAsync();
				}
				m_ListFillWorker = null;

				DisableWatcher();

				m_ActualUri = null;
				m_ParserListener = null;
			}

			m_bDisposed = true;
		}
	}

	/// <summary>
	/// Accepts only files whose extension equals AllowedExtension, and can optionally also ask the
	/// listener.
	/// </summary>
	public class FileExtensionDirParser : SimpleDirParser
	{
		private bool m_bCallFallbackGuessCanHandleFile;
		private string m_sAllowedExtension = "";

		public FileExtensionDirParser(string sAllowedExtension, bool bCallFallbackGuessCanHandleFile)
		{
			AllowedExtension = sAllowedExtension;
			m_bCallFallbackGuessCanHandleFile = bCallFallbackGuessCanHandleFile;
		}

		public string AllowedExtension
		{
			get
			{
				return m_sAllowedExtension;
			}
			set
			{
				// Normalizes to a leading dot: "mp4" becomes ".mp4", and ".mp4" is kept as is.
				m_sAllowedExtension = value;
				if (!m_sAllowedExtension.StartsWith("."))
				{
					m_sAllowedExtension = "." + m_sAllowedExtension;
				}
			}
		}

		/// <summary>
		/// The comparison is case-sensitive and exact. With ".mp4", "a.mp4" passes and "a.MP4" and
		/// "a.avi" fail. A passing file is accepted outright when the fallback flag is false, and
		/// otherwise the listener decides.
		/// </summary>
		override protected bool doGuessCanHandleFile(Uri uri, IMainDirParserListener parserListener)
		{
			if (uri.HasFileExtension && (uri.FileExtension == m_sAllowedExtension))
			{
				if (!m_bCallFallbackGuessCanHandleFile)
				{
					return true;
				}
				return base.doGuessCanHandleFile(uri, parserListener);
			}
			return false;
		}

	}
}
