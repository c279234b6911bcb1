/*
 * Represents one folder node in a WPF tree, with a URI, an icon URI, header text and lazily loaded
 * children. Until a BackgroundWorker has listed the folder's subfolders, Children returns a new
 * one-element collection holding a TreeViewItemLoading placeholder. The Children setter then
 * raises PropertyChanged so a bound view replaces the placeholder. When the worker completes, a
 * FileSystemWatcher is set up on the dispatcher thread for file and shellid URIs. Its create,
 * delete and rename events add, remove or update child items through the dispatcher. _childrenLock
 * guards _children across the worker, watcher and UI threads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using System.IO;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using System.Windows;
using System.Threading;
using System.Drawing;
using System.Windows.Media.Imaging;
using Peru;
using Uri = Peru.Uri;
using String = System.String;

namespace Common.FilesystemTreeview
{
	public class TreeViewItemEx : INotifyPropertyChanged
	{
		#region Log4NetLogging
		static private readonly ILog log = Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();
		#endregion

		private int enumIndex = -1;
    private bool bUpdated = false;
		private int Actualid;
		/// <summary>
		/// A shared counter that gives each new instance the next Id, starting at 0.
		/// </summary>
		static int globalId = 0;

		public TreeViewItemEx(Uri _uri, Uri _iconUri, string _name)
		{
			Actualid = globalId;
			globalId++;

			this.uri = _uri;
			this.iconUri = _iconUri;
			this.Header = _name;
	  }



		/// <summary>
		/// Detaches the children and clears their collection through BeginInvoke, so the clear runs
		/// on the UI thread rather than the finalizer thread. The clear is skipped when no
		/// Application exists.
		/// </summary>
		~TreeViewItemEx()
		{
			_icon = null;
			StopWatcher();

			if (_children != null)
			{
				foreach (TreeViewItemEx child in _children)
				{
					child.StopWatcher();
					child._parent = null;
				}

				if (Application.Current != null)
				{
					Application.Current.Dispatcher.BeginInvoke(
						new Action<System.Collections.ObjectModel.ObservableCollection<TreeViewItemEx>>
						(
							delegate(ObservableCollection<TreeViewItemEx> _col)
							{
								if (_col != null)
									_col.Clear();
							}
						)
						, new object[] { _children }
					);
				}
			}
			_children = null;
		}

		/// <summary>
		/// Events are turned off before the reference is dropped, which stops callbacks into this
		/// item. Calling it again does nothing.
		/// </summary>
		public void StopWatcher()
		{
			if (watcher != null)
			{
				watcher.EnableRaisingEvents = false;
				watcher = null;
			}
		}


		#region worker / children

		/// <summary>
		/// worker_DoWork sets worker to null at its end, so this turns false before the watcher
		/// setup in RunWorkerCompleted has run.
		/// </summary>
		public bool WorkerRunning
		{
			get { return (worker != null); }
		}

		private object _childrenLock = new Object();

		/// <summary>
		/// The parent is held weakly so a child does not keep it alive; the getter returns null
		/// once the parent is collected.
		/// </summary>
		public TreeViewItemEx Parent
		{
			get
			{
				if (_parent == null)
					return null;
				return (TreeViewItemEx)_parent.Target;
			}
			set { _parent = new WeakReference(value); }
		}

		private void startWorker()
		{
			worker = new BackgroundWorker();
			worker.DoWork += new DoWorkEventHandler(worker_DoWork);
			worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
			worker.RunWorkerAsync();
		}

		/// <summary>
		/// Turns a shellid URI into a file URI through FileSystemWin32 so it can be watched and
		/// compared with native paths. Other schemes come back unchanged, and any exception is
		/// logged and the input returned.
		/// </summary>
		private static Uri convertUri(Uri uri)
		{
			try
			{
				if (utils.uriHasScheme(uri, "shellid"))
				{
					using (Peru.FileSystems.FileSystemWin32 fs32 = new Peru.FileSystems.FileSystemWin32())
					{
						return fs32.ToFileUri(uri);
					}
				}
				return uri;

			}
			catch (Exception e)
			{
				log.Exception(e);
				return uri;
			}
		}

		/// <summary>
		/// Watcher creation is marshalled to the UI thread. The watcher == null check means each
		/// item creates at most one watcher, even if loading runs again.
		/// </summary>
		void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e == null)
				return;

			Application.Current.Dispatcher.Invoke((Action)delegate()
			{
				//watcher für File System Updates (Create, Delete, Rename) registrieren, wenn es sich um eine Datei oder etwas virtuelles handelt, das auf eine Windows shell basiert. 
				if (watcher == null && this.uri != null)
				{
					if (utils.uriHasScheme(this.uri, "file") || utils.uriHasScheme(this.uri, "shellid"))
					{
						Uri convertedUri = convertUri(this.uri);
						if (convertedUri != null)
						{
							try
							{
								string path = Pathes.UriToNativePath(convertedUri);
								if (!string.IsNullOrWhiteSpace(path))
								{
									watcher = new FileSystemWatcher(path);
									if (watcher != null)
									{
										// Only direct subfolders are watched, and only
										// directory-name changes raise events, which matches the
										// folder-only children built in worker_DoWork.
										watcher.IncludeSubdirectories = false;
										watcher.EnableRaisingEvents = true;
										watcher.NotifyFilter = NotifyFilters.DirectoryName;
										watcher.Renamed += new RenamedEventHandler(watcher_Renamed);
										watcher.Created += new FileSystemEventHandler(watcher_Created);
										watcher.Deleted += new FileSystemEventHandler(watcher_Deleted);
									}
								}
							}
							catch (Exception ex)
							{
								// A missing or unusable path ends up here, leaving the item
								// without a watcher.
								log.Exception(ex);
							}
						}

					}
				}
			});
		}

		/// <summary>
		/// Watcher events arrive on a thread-pool thread. Both paths get a trailing backslash so
		/// NativePathToUri yields the folder form that child URIs carry after convertUri; for
		/// example, "C:\A\Old" becomes "C:\A\Old\".
		/// </summary>
		void watcher_Renamed(object sender, RenamedEventArgs e)
		{
			if (e == null)
				return;
			if (e.FullPath == null)
				return;

			string fullPath = e.FullPath;
			if (!fullPath.EndsWith("\\"))
				fullPath = fullPath + "\\";

			string oldFullPath = e.OldFullPath;
			if (!oldFullPath.EndsWith("\\"))
				oldFullPath = oldFullPath + "\\";

			Uri oldUri = Pathes.NativePathToUri(oldFullPath);
			Uri newUri = Pathes.NativePathToUri(fullPath);

			if (oldUri == null || newUri == null)
				return;

			// The name comes from the path without the added backslash: "C:\A\New" gives "New".
			string filename = e.FullPath.Substring(e.FullPath.LastIndexOf("\\") + 1);

			TreeViewItemEx renamedChild = null;
			lock (_childrenLock)
			{
				// Child URIs pass through convertUri so that shellid children also match native
				// paths.
				for (int i = 0; _children != null && i < _children.Count; i++)
				{
					Uri childUri = convertUri(_children[i].uri);
					if (childUri != null && childUri.Equals(oldUri))
					{
						renamedChild = _children[i];
						break;
					}
				}
			}

			if (renamedChild != null)
			{
				// The update runs synchronously on the dispatcher, outside the lock. Both
				// notifications let a bound view show the new URI and name.
				Application.Current.Dispatcher.Invoke(new Action<Uri, string>(
				  delegate(Uri renamedUri, string renamedName)
				  {
					  // The matched child is updated by reference, so index changes do not matter.
					  renamedChild.uri = renamedUri;
					  renamedChild.Header = renamedName;

					  renamedChild.notifyPropertyChanged("uri");
					  renamedChild.notifyPropertyChanged("Header");
				  }), newUri, filename);
			}
		}

		void watcher_Deleted(object sender, FileSystemEventArgs e)
		{
			if (e == null)
				return;
			if (e.FullPath == null)
				return;

			// assure a trailing backslash (note trailing slashs in path names indicate directories)
			string fullPath = e.FullPath;
			if (!fullPath.EndsWith("\\"))
				fullPath = fullPath + "\\";

			Uri DeletedUri = Pathes.NativePathToUri(fullPath);
			if (DeletedUri == null)
				return;

			// Lookup and removal take the lock separately. Remove by reference does nothing if the
			// child has already gone.
			TreeViewItemEx deletedChild = null;
			lock (_childrenLock)
			{
				for (int i = 0; _children != null && i < _children.Count; i++)
				{

					Uri childUri = convertUri(_children[i].uri);
					if (childUri != null && childUri.Equals(DeletedUri))
					{
						deletedChild = _children[i];
						break;
					}
				}

			}

			if (deletedChild != null)
			{
				// Removal happens on the dispatcher, which takes the lock itself.
				Application.Current.Dispatcher.Invoke(new Action<TreeViewItemEx>(
				  delegate(TreeViewItemEx removed)
				  {
					  lock (_childrenLock)
					  {
						  if (_children != null)
							  _children.Remove(removed);
					  }
				  }), deletedChild);
			}
		}

		/// <summary>
		/// The new child is built on the watcher thread and added on the dispatcher at the end of
		/// the list, unsorted, unlike the initial load. If the children are not loaded yet, the
		/// item is dropped, and the later load lists the folder anyway.
		/// </summary>
		void watcher_Created(object sender, FileSystemEventArgs e)
		{
			if (e == null)
				return;
			if (e.FullPath == null)
				return;

			string fullPath = e.FullPath;
			if (!fullPath.EndsWith("\\"))
				fullPath = fullPath + "\\";

			Uri uri = Pathes.NativePathToUri(fullPath);
			using (FileObject fo = FileSystemManager.GetFileObject(uri))
			{
				if (fo != null)
				{
					Uri iconUri = fo.GetIconURI(false);
					string filename = e.FullPath.Substring(e.FullPath.LastIndexOf("\\") + 1);
					TreeViewItemEx item = new TreeViewItemEx(uri, iconUri, filename);
					item.Parent = this;

					Application.Current.Dispatcher.Invoke(
						  new Action<TreeViewItemEx>(
						  delegate(TreeViewItemEx newItem)
						  {
							  lock (_childrenLock)
							  {
								  if (_children != null)
									  _children.Add(newItem);
							  }
						  }), item);
				}
			}
		}

		/// <summary>
		/// Orders by Header with String.CompareTo, which is a culture-aware comparison.
		/// </summary>
		static int compareByHeader(TreeViewItemEx a, TreeViewItemEx b)
		{
			return a.Header.CompareTo(b.Header);
		}

		/// <summary>
		/// Runs on a worker thread. It lists the folder through a contents cursor and keeps only
		/// folders that might contain non-virtual items. The list is sorted by Header for file URIs
		/// only and published through the Children setter. On an exception, Children stays
		/// unloaded, so the placeholder remains and the next EnsureChildrenLoaded starts a new
		/// worker.
		/// </summary>
		void worker_DoWork(object sender, DoWorkEventArgs e)
		{
			if (this.uri == null)
			{
				// this should not happen. but filter it here, in order to prevent an exception
				worker = null;
				return;
			}

			System.Collections.Generic.List<TreeViewItemEx> result = new System.Collections.Generic.List<TreeViewItemEx>();

			try
			{
        {
          string checkforscout = this.uri.ToString();
          // An item whose own URI contains the fixed marker gets no children; the same marker is
          // also filtered out of subfolders below.
          if (checkforscout.Contains("2e8002e86b3d0dfc9545a304e611f97089dc"))
          {
            log.Warning("ellemex scout detected - but should not happen here...");
            worker = null;
            return;
          }
        }

				using (FileObjectCursor cursor = FileSystemManager.CreateVirtualFolderContentsCursor(this.uri))
				{
					if (cursor != null)
					{
						while (cursor.Next())
						{
							if (cursor == null)
								break;

							if (cursor.IsFolder() && cursor.MightContainNonVirtualItems())
							{
                bool skipObject = false;
                Uri cursorUri = cursor.GetURI();
                if (cursorUri != null)
                {
                  string checkUri = cursorUri.ToString();
                  if (checkUri.Contains("2e8002e86b3d0dfc9545a304e611f97089dc"))
                  {
                    log.Info("ellemex scout detected in subfolders - ignoring");
                    skipObject = true;
                  }
                }
                if (skipObject)
                  continue;

                TreeViewItemEx newChild = new TreeViewItemEx(cursor.GetURI(), cursor.GetIconURI(false), cursor.GetName());
								newChild.Parent = this;
								result.Add(newChild);
							}
						}
					}
				}

				if (utils.uriHasScheme(this.uri, "file"))
				{
					result.Sort(new System.Comparison<TreeViewItemEx>(compareByHeader));
				}

				ObservableCollection<TreeViewItemEx> _childres = new ObservableCollection<TreeViewItemEx>();

				foreach (TreeViewItemEx item in result)
				{
					_childres.Add(item);
				}

				// The setter raises PropertyChanged on this worker thread.
				this.Children = _childres;

			}
			catch (Exception ex)
			{
				log.Exception(ex);
			}

			// Clearing worker signals completion to WorkerRunning and allows a new worker to
			// start.
			worker = null;
		}

		/// <summary>
		/// Blocking variant: returns at once when children exist; otherwise it starts loading if
		/// needed and then polls every 50 ms until the worker field is cleared.
		/// </summary>
		internal void EnsureChildrenInitialized()
		{
			if (_children != null)
				return; // already loaded

			lock (_childrenLock)
			{
				// Checked again under the lock before a worker is started.
				if (_children == null)
				{

					if (worker == null)
						startWorker();
				}
			}

			// wait for (first) worker to complete
			while (WorkerRunning)
				Thread.Sleep(50);
		}


		public void EnsureChildrenLoaded()
		{
			// lädt den Inhalt dieses Ordners (tree item), wenn es noch nicht geladen ist.
			if (this.uri == null)
				return;

			// Items without a URI, such as the loading placeholder, never load. Otherwise a worker
			// is started only when none is running and nothing is loaded, and the method returns
			// without waiting.
			lock (_childrenLock)
			{
				if (_children == null)
				{

					if (worker == null)
						startWorker();
				}
			}
		}

		public ObservableCollection<TreeViewItemEx> Children
		{
			get
			{
				// Items without a URI, including the placeholder, report no children.
				if (this.uri == null)
					return null;

				lock (_childrenLock)
				{
					if (_children != null)
						return _children;
					// The placeholder collection is new on each read and not stored, so _children
					// stays null until the worker sets it.
					return new ObservableCollection<TreeViewItemEx>() { new TreeViewItemLoading() };
				}
			}
			set
			{
				lock (_childrenLock)
				{
					_children = value;
				}
				notifyPropertyChanged("Children");
			}
		}
		#endregion

		private ObservableCollection<TreeViewItemEx> _children;
		private BackgroundWorker worker;

		private ImageSource _icon;

		/// <summary>
		/// Loaded once at 16x16. If that fails, a 2x2 bitmap whose one-entry palette is transparent
		/// stands in, so the icon is never null.
		/// </summary>
		public ImageSource Icon
		{
			get
			{
				if (_icon == null)
				{
					_icon = Util.LoadIcon(this.iconUri, new System.Drawing.Size(16, 16));
					if (_icon == null)
					{
						_icon = BitmapSource.Create(2, 2, 96, 96, PixelFormats.Indexed1, new BitmapPalette(new List<System.Windows.Media.Color> { Colors.Transparent }), new byte[4], 1);
					}
          // Freezing makes the image read-only and usable from any thread.
          _icon.Freeze();
				}
        
				return _icon;
			}
		}


    private FileSystemWatcher watcher;

		public String Header { get; set; }

    private WeakReference _parent;

		private Uri m_uri;

    /// <summary>
    /// A null, empty or empty-string URI is stored as null; otherwise a new Uri is built from the
    /// value's string form.
    /// </summary>
    public Uri uri
    {
      get
      {
        return m_uri;
      }
      set
      {
        if (value == null || value.IsEmpty)
        {
          m_uri = null;
        }
        else
        {
          var v = value;
          string s = v.ToString();

          if (s == null || s.Length < 1)
          {
            m_uri = null;
            return;
          }
          
          v = new Uri(s);
          m_uri = v;
        }
      }
    }

    /// <summary>
    /// Uses the same rule worker_DoWork applies when deciding whether to sort: only file URIs.
    /// </summary>
    public bool SortByText
		{
			get
			{
				return utils.uriHasScheme(uri, "file");
			}
		}

		public Uri iconUri { get; set; }

		public int EnumIndex
		{
			get
			{
				return enumIndex;
			}
			set
			{
				enumIndex = value;
			}
		}

		public bool Updated
		{
			get
			{
				return bUpdated;
			}
			set
			{
				bUpdated = value;
			}
		}


		/// <summary>
		/// Starts as the counter value given at construction; the setter can overwrite it.
		/// </summary>
		public int Id
		{
			get { return Actualid; }
			set { Actualid = value; }
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises the event on the calling thread, which for Children can be the worker thread.
		/// </summary>
		void notifyPropertyChanged(String property)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(property));
			}
		}

	}

	/// <summary>
	/// Has no URI and an empty header, so it has no children and never loads. The tree's selection
	/// handler skips it, and it gets the loading template.
	/// </summary>
	public class TreeViewItemLoading : TreeViewItemEx
	{
		public TreeViewItemLoading() : base(null, null, "") { }
	}
}
