/*
 * Binds a WPF FilesystemTreeview to a root list of TreeViewItemEx folder items and passes its
 * selection, click and visibility events on to an ITreeviewEventListener. The view and the
 * listener are held only through weak references. The view's DataContext is set to this object, so
 * RootItems feeds it. While the view is visible, the control is registered as a volume listener.
 * Each volume added or removed event restarts a 250 ms DispatcherTimer, whose tick rebuilds the
 * roots and reselects the previous folder or a default user folder. Dispose unhooks the view
 * handlers on the dispatcher and stops the root items' watchers.
 */
using System;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using System.Runtime.CompilerServices;
using Peru;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Peru.Interfaces;
using System.Windows.Threading;
using Uri = Peru.Uri;

namespace Common.FilesystemTreeview
{
	public class FolderTreeControl : IFolderTreeControl, IDisposable, ITreeviewActionHandler, IFileSystemVolumeListener
	{
		#region Log4NetLogging
		static private readonly ILog Log = Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();
		#endregion

		/// <summary>
		/// If treeView is null, the constructor stops once the weak references exist: no handlers,
		/// no DataContext and no volume registration. Later, every view-based method returns null
		/// or false.
		/// </summary>
		public FolderTreeControl(FilesystemTreeview treeView, ITreeviewEventListener eventListener, Peru.System.UserFilesFolderTypes defaultRefreshFolder = Peru.System.UserFilesFolderTypes.USER_DCIM)
		{
			m_refreshDefaultFolder = defaultRefreshFolder;
			m_bVolumeListenerRegistered = false;
			// The timer debounces refreshes. TriggerRefresh restarts it, so a burst of volume
			// events less than 250 ms apart yields a single Refresh 250 ms after the last event.
			m_refreshTimer = new DispatcherTimer();
			m_refreshTimer.Interval = TimeSpan.FromMilliseconds(250);
			m_refreshTimer.IsEnabled = false;
			m_refreshTimer.Tick += m_refreshTimer_Tick;
			
			m_eventListener = new WeakReference(eventListener);

			m_treeView = new WeakReference(treeView);
			if (treeView == null)
				return;

			// The handlers are kept in fields so that DisposeInstance can remove these exact
			// delegate instances from the view.
			m_treeItemSelectedEvent = new RoutedEventHandler(TreeItemSelected);
			m_treeItemClickedEvent = new RoutedEventHandler(TreeItemClicked);
			m_treeIsVisibleChangedEvent = new DependencyPropertyChangedEventHandler(TreeIsVisibleChanged);

			treeView.DataContext = this;
			// Registration follows visibility from the start, and TreeIsVisibleChanged keeps it in
			// step afterwards.
			if (treeView.IsVisible)
				ListensToVolumeChanges = true;
			treeView.OnTreeViewSelectedItemChanged += m_treeItemSelectedEvent;
			treeView.OnTreeViewItemClicked += m_treeItemClickedEvent;
			treeView.IsVisibleChanged += m_treeIsVisibleChangedEvent;
		}


		~FolderTreeControl()
		{
			this.Dispose();
		}

		#region Helpers
		private FilesystemTreeview GetTreeView()
		{
			// returns the FilesystemTreeview object, which is our wrapper around the actual Treeview windows forms object.
			if (m_treeView == null)
				return null;

			// Target is null once the view has been garbage collected, so callers must handle null
			// even when the constructor got a non-null view.
			return (FilesystemTreeview)m_treeView.Target;
		}

		private ITreeviewEventListener GetListener()
		{
			if (m_eventListener == null)
				return null;

			return (ITreeviewEventListener)m_eventListener.Target;
		}

		#endregion

		#region Properties
		/// <summary>
		/// Created on first read; InitInitial also fills it with the current roots.
		/// </summary>
		public System.Collections.ObjectModel.ObservableCollection<TreeViewItemEx> RootItems
		{
			get
			{
				if (m_rootItems == null)
					InitInitial();

				return m_rootItems;
			}
		}
		#endregion


		#region Public Init Methods
		protected void InitInitial()
		{
			// creates the root collection, but only if it does not already exist
			if (m_rootItems == null)
				m_rootItems = new ObservableCollection<TreeViewItemEx>();

			// This runs on every call and appends to whatever the collection already holds.
			InitRootEntries();
		}
		#endregion



		#region Notification Event Handlers

		/// <summary>
		/// The selection event's OriginalSource may be the data item itself or a TreeViewItem
		/// container whose Header holds the data. Both forms are resolved to a TreeViewItemEx
		/// before the listener is told.
		/// </summary>
		private void TreeItemSelected(object sender, RoutedEventArgs e)
		{
			TreeViewItemEx item = e.OriginalSource as TreeViewItemEx;
			if (item == null)
			{
				// item might be a TreeViewItem that represents the loading indicator
				TreeViewItem tvItem = e.OriginalSource as TreeViewItem;
				if (tvItem == null)
					return;

				if (tvItem.Header is TreeViewItemLoading)
				{
					return; // skip if the loading indicator is selected
				}

				item = tvItem.Header as TreeViewItemEx;
			}
			if (item == null)
				return;

			// notify listener
			var l = GetListener();
			if (l != null)
			{
				l.onTreeViewItemSelected(item);
			}
		}

		/// <summary>
		/// Unlike selection, a click is forwarded only when OriginalSource is the data item itself;
		/// container sources are ignored.
		/// </summary>
		void TreeItemClicked(object sender, RoutedEventArgs e)
		{
			TreeViewItemEx item = e.OriginalSource as TreeViewItemEx;
			if (item == null)
				return;

			// notify listener
			var l = GetListener();
			if (l != null)
			{
				l.onTreeViewItemClicked(item);
			}
		}

		/// <summary>
		/// e.NewValue carries the view's new IsVisible value, so hiding the view unregisters from
		/// volume events and showing it registers again.
		/// </summary>
		private void TreeIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			ListensToVolumeChanges = (bool)e.NewValue;
		}

		public bool ListensToVolumeChanges
		{
			get
			{
				return m_bVolumeListenerRegistered;
			}
			set
			{
				// Assigning the current value does nothing, so repeated visibility events never
				// register twice.
				if (value == m_bVolumeListenerRegistered)
					return;

				if (value)
				{
					// The flag takes AddVolumeListener's result, so a failed registration stays
					// false and the next assignment of true tries again.
					m_bVolumeListenerRegistered = FileSystemManager.AddVolumeListener(this);
				}
				else
				{
					FileSystemManager.RemoveVolumeListener(this);
					m_bVolumeListenerRegistered = false;
				}
			}
		}

		#endregion
		#region Public Methods

		/// <summary>
		/// Returns the selected item's URI. It returns null when the view is gone, nothing is
		/// selected, or the URI is not a file URI while bAllowVirtual is false.
		/// </summary>
		private Uri GetSelectedFolderUri(bool bAllowVirtual)
		{
			FilesystemTreeview tv = GetTreeView();
			if (tv == null)
				return null;

			TreeViewItemEx selectedItem = (TreeViewItemEx)tv.TreeView.SelectedItem;
			Uri o = null;
			if (selectedItem != null)
				o = selectedItem.uri;
			if (o != null && !bAllowVirtual && !utils.uriHasScheme(o, "file"))
				o = null;

			return o;
		}

		/// <summary>
		/// Compares the selected item's URI with uri using Equals. It returns false when the view
		/// is gone or no TreeViewItemEx is selected.
		/// </summary>
		private bool IsSelectedFolderUri(Uri uri)
		{
			FilesystemTreeview tv = GetTreeView();
			if (tv == null)
				return false;

			TreeViewItemEx o = tv.TreeView.SelectedItem as TreeViewItemEx;
			if (o == null)
				return false;

			return o.uri.Equals(uri);
		}


		/// <summary>
		/// Returns the selected item's URI as stored, virtual or not, or null when there is no view
		/// or no selection.
		/// </summary>
		public Uri GetSelectedFolder()
		{
			FilesystemTreeview tv = GetTreeView();
			if (tv == null)
				return null;

			TreeViewItemEx o = tv.TreeView.SelectedItem as TreeViewItemEx;
			if (o == null)
				return null;

			return o.uri;
		}

		public void SelectFirstFolder()
		{
			FilesystemTreeview tv = GetTreeView();
			if (tv == null)
				return;

			// make sure items exist
			if (tv.TreeView.Items.Count == 0)
			{
				// An empty tree is filled and laid out first so that Items[0] exists before it is
				// selected.
				InitInitial();
				tv.UpdateLayout();
			}

			// select first item
			if (tv.TreeView.Items.Count > 0)
			{
				TreeViewItemEx item = tv.TreeView.Items[0] as TreeViewItemEx;
				if (item != null)
				{
					SelectTreeNode((TreeViewItemEx)tv.TreeView.Items[0]);
				}
			}
		}

		/// <summary>
		/// Normalises uri before searching. A file becomes its parent folder, the result must be an
		/// existing folder, and file URIs get a trailing slash. Returns true when the folder is
		/// already selected or its node is found and selected.
		/// </summary>
		public bool SelectFolder(Uri uri)
		{
			if (uri == null)
				return false;

			if (Peru.System.FileExists(uri) && Pathes.HasParentFolder(uri))
				uri = Pathes.GetParentFolderUri(uri);

			if (!Peru.System.FolderExists(uri))
				return false;

			string s = uri.ToString();
			if (utils.uriHasScheme(uri, "file") && !s.EndsWith("/"))
				uri = new Uri(s + "/");

			Uri oldVar = GetSelectedFolder();
			if (oldVar != null && oldVar.Equals(uri))
				return true;

			FilesystemTreeview tv = GetTreeView();
			if (tv == null)
				return false;


			// make sure this tree has items
			if (tv.TreeView.Items.Count == 0)
				InitInitial();
			// The layout pass lets the view build item containers before FindItemWithUri searches
			// them.
			tv.UpdateLayout();

			// try to find tree item corresponding to uri
			TreeViewItem treeNode;
			tv.FindItemWithUri(uri, out treeNode);

			// select item
			if (treeNode != null)
			{
				treeNode.IsSelected = true;
				// Layout is updated after selecting so that BringIntoView scrolls to the node's
				// final position.
				tv.TreeView.UpdateLayout();
				treeNode.BringIntoView();

				return true;
			}

			// if not found, nothing changes
			return false;
		}

		/// <summary>
		/// Looks up the container for the data item. When one is found, it is selected, expanded
		/// and scrolled into view. Returns whether a container was found.
		/// </summary>
		public bool SelectTreeNode(TreeViewItemEx treeNode)
		{
			FilesystemTreeview tv = GetTreeView();
			if (tv == null)
				return false;

			TreeViewItem item = tv.FindItem(treeNode);
			if (item != null)
			{
				item.IsSelected = true;
				item.IsExpanded = true;
				tv.TreeView.UpdateLayout();
				item.BringIntoView();
			}

			return (item == null ? false : true);
		}

		#endregion


		#region Public Refresh Method

		/// <summary>
		/// Enumerates the file system roots and appends one TreeViewItemEx for each root that
		/// yields a FileObject. m_rootItems must already exist, and nothing is cleared here. The
		/// enumerator and each file object are disposed after use.
		/// </summary>
		private void InitRootEntries()
		{
			using (Peru.Enum e = FileSystemManager.GetRootURIEnum())
			{
				if (e != null)
				{
					while (e.HasMore())
					{
						Uri rootURI = FileSystemManager.GetNextRootURI(e);
						if (rootURI != null)
						{
							// filter out ellemex scout (a pseudo device, that gets exposed, even when there is no device attached)
							string rootUriCheck = rootURI.ToString();
							if (rootUriCheck.Contains("2e8002e86b3d0dfc9545a304e611f97089dc"))
							{
								Log.Info("ellemex scout detected in rootitems - ignoring");
								continue;
							}

							using (FileObject o = FileSystemManager.GetFileObject(rootURI))
							{
								if (o != null)
								{
									// URI, icon URI and name are read before the FileObject is
									// disposed.
									m_rootItems.Add(new TreeViewItemEx(o.GetURI(), o.GetIconURI(false), o.GetName()));
								}
							}
						}
					}
				}
			}
		}

		public int Refresh()
		{
			// The selection is read before clearing, because clearing the roots removes the
			// selected item. The method always returns 0.
			Uri currentlySelectedFolder = GetSelectedFolder();

			// Clearing in place keeps the collection instance handed out by RootItems the same.
			if (m_rootItems != null)
				m_rootItems.Clear();
			else
				m_rootItems = new ObservableCollection<TreeViewItemEx>();
			InitRootEntries();

			// Try to select previously selected folder. If there were no previously selected folder,
			// try to find DCIM folder of current trip. At the end, leave tree as it is.
			if (currentlySelectedFolder != null && Peru.System.FolderExists(currentlySelectedFolder))
			{
				SelectFolder(currentlySelectedFolder);
			}
			else
			{
				// Falls back to the constructor's default folder type, USER_DCIM unless another
				// was passed. If that folder is missing, SelectFolder quietly returns false.
				SelectFolder(Peru.System.GetUserFilesFolder(m_refreshDefaultFolder));
			}

			return 0;
		}

		public void ScrollToSelectedFolder()
		{
			// scrolls to currently selected folder

			FilesystemTreeview tv = GetTreeView();
			if (tv == null)
				return;

			// make sure this tree has items
			if (tv.TreeView.Items.Count == 0)
				InitInitial();
			tv.UpdateLayout();

			TreeViewItemEx selectedItem = tv.TreeView.SelectedItem as TreeViewItemEx;
			if (selectedItem == null)
				return;

			// Only scrolls; the selection stays as it is, and nothing happens when no container is
			// found.
			TreeViewItem treeItem = tv.FindItem(selectedItem);
			if (treeItem != null)
			{
				treeItem.BringIntoView();
			}
		}

		void m_refreshTimer_Tick(object sender, EventArgs e)
		{
			// Stopping first means each trigger produces exactly one tick.
			m_refreshTimer.Stop();
			Refresh();
		}

		/// <summary>
		/// Stop followed by Start resets the countdown. After DisposeInstance the timer is null, so
		/// triggers are ignored.
		/// </summary>
		void TriggerRefresh()
		{
			if (m_refreshTimer != null)
			{
				m_refreshTimer.Stop();
				m_refreshTimer.Start();
			}
		}

		#endregion


		#region IFileSystemVolumeListener Members

		/// <summary>
		/// Both volume callbacks only restart the debounce timer; their URI arguments are not used.
		/// </summary>
		public void OnVolumeAdded(string sAddedUri)
		{
			TriggerRefresh();
		}

		public void OnVolumeRemoved(string sRemovedUri)
		{
			TriggerRefresh();
		}

		#endregion

		#region Termination & Disposing

		/// <summary>
		/// Synchronized locks this instance, so a Dispose call and the finalizer run one at a time.
		/// The body runs once: afterwards m_treeView is null, and a later call only reassigns it.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		protected void DisposeInstance()
		{
			if (m_treeView != null)
			{
				if (m_refreshTimer != null)
					m_refreshTimer.Stop();
				m_refreshTimer = null;

				m_eventListener = null;
				ListensToVolumeChanges = false;

				// Only the root items' watchers are stopped here.
				if (m_rootItems != null)
					foreach (TreeViewItemEx item in m_rootItems)
						item.StopWatcher();

				if (Application.Current != null)
				{
					// Unhooking and clearing run later on the UI thread. The view, handlers and
					// root collection are passed as arguments because the fields are nulled right
					// after this call.
					Application.Current.Dispatcher.BeginInvoke(
						new Action<FilesystemTreeview, RoutedEventHandler, RoutedEventHandler, DependencyPropertyChangedEventHandler, System.Collections.ObjectModel.ObservableCollection<TreeViewItemEx>>
						(
							delegate(FilesystemTreeview fsTreeView, RoutedEventHandler selHandler, RoutedEventHandler clckHandler, DependencyPropertyChangedEventHandler visHandler, ObservableCollection<TreeViewItemEx> rootItems)
							{
								if (fsTreeView != null)
								{
									fsTreeView.DataContext = null;
									if (selHandler != null)
										fsTreeView.OnTreeViewSelectedItemChanged -= selHandler;
									if (clckHandler != null)
										fsTreeView.OnTreeViewItemClicked -= clckHandler;
									if (visHandler != null)
										fsTreeView.IsVisibleChanged -= visHandler;

									fsTreeView = null;
								}

								selHandler = null;
								clckHandler = null;
								visHandler = null;
								if (rootItems != null)
									rootItems.Clear();
								rootItems = null;
							}
						)
						, new object[] { GetTreeView(), m_treeItemSelectedEvent, m_treeItemClickedEvent, m_treeIsVisibleChangedEvent, m_rootItems }
					);
				}

				m_treeItemSelectedEvent = null;
				m_treeItemClickedEvent = null;
				m_treeIsVisibleChangedEvent = null;

				m_rootItems = null;
			}

			m_treeView = null;
		}

		/// <summary>
		/// Finalization is suppressed after an explicit Dispose, so DisposeInstance does not run
		/// again from the finalizer.
		/// </summary>
		public void Dispose()
		{
			DisposeInstance();
			GC.SuppressFinalize(this);
		}
		#endregion

		#region Private Variables

		/// <summary>
		/// Both are weak, so this control never keeps the view or the listener alive.
		/// </summary>
		private WeakReference m_treeView;
		private WeakReference m_eventListener;

		private ObservableCollection<TreeViewItemEx> m_rootItems;

		private RoutedEventHandler m_treeItemSelectedEvent;
		private RoutedEventHandler m_treeItemClickedEvent;
		private DependencyPropertyChangedEventHandler m_treeIsVisibleChangedEvent;

		private DispatcherTimer m_refreshTimer;
		private bool m_bVolumeListenerRegistered;
		private readonly Peru.System.UserFilesFolderTypes m_refreshDefaultFolder;
		#endregion
	}
}
