/*
 * Turns a WPF list box into the media library: an observable collection of preview items serves as
 * its ItemsSource, and files from drag and drop, project data or item data are added to it.
 * addItemInternal checks the file type, takes a cached or newly created preview item, and then
 * queues the insert on the list's dispatcher. The queued step skips duplicates and inserts the
 * item in label sort order. The same collection is written to and read from a project value store,
 * and its count decides whether the empty-list overlay fades in or out. Mouse handlers track a
 * press-then-move gesture that starts an outgoing drag. Selection, double-click and command
 * actions are turned into transfer objects and passed on through the public events; the
 * constructor subscribes every handler and DisposeInstance removes them again.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Microsoft.Win32;
using MovieStudio.Interop.ItemData;
using Ash_Lang2.Interop;
using MovieStudio.Interfaces;
using Peru;
using MovieStudio.TimelinePanel.Events;
using MovieStudio.Classes.TransferItems;
using MovieStudio.Interop;
using Adav2.Interop;
using System.ComponentModel;
using MovieStudio.Dialogs;
using MovieStudio.Controls;
using MovieStudio.Classes.AccordionListbox;
using System.Windows.Threading;
using Xceed.Wpf.Toolkit;

namespace MovieStudio.Classes.AccordionItems
{
  /// <summary>
  /// 
  /// View and interaction logic for different listboxes used in the media library
  /// 
  /// </summary>
  /// 
  public class MediaLibraryListbox : IPreviewItemList, IDisposable
  {
    /// <summary>
    /// Comparer used when the sort setting is 1. It is static, so each new instance replaces it for
    /// all instances.
    /// </summary>
    static Peru.StringComparer _alphanumericStringComparer;              // singleton
    /// <summary>
    /// Comparer used when the sort setting is 2, which is also the default sort setting.
    /// </summary>
    static Peru.StringComparer _numericBasedStringComparer;              // singleton

    // drag & drop
    private bool m_bIsMouseDown = false;
    /// <summary>
    /// Item found under the cursor on left-button down; it is the candidate for an outgoing drag
    /// until ResetState clears it.
    /// </summary>
    private IPreviewItem m_DraggedObject = null;
    /// <summary>
    /// Press position relative to the list box, used to measure how far the mouse has moved before
    /// a drag starts.
    /// </summary>
    private Point m_ptEventStartPosition;

    /// <summary>
    /// Wrapped control; DisposeInstance sets it to null after detaching every handler.
    /// </summary>
    protected AccordionListbox.AccordionListbox m_ListBox;
    /// <summary>
    /// Bound as the list's ItemsSource; every add and remove goes through it, and its change event
    /// updates the overlay.
    /// </summary>
    private ObservableCollection<IPreviewItem> m_ListBoxItems;

    /// <summary>
    /// Overlay that invites the user to drop files; it is visible only while the collection is
    /// empty.
    /// </summary>
    protected DragDropItemsInHere m_DragDropOverlay;

    /// <summary>
    /// Keeps the exact delegate instances so DisposeInstance can remove them: index 0 is selected,
    /// 1 is unselected, 2 is double click.
    /// </summary>
    private List<RoutedEventHandler> m_aListDelegates = new List<RoutedEventHandler>();

    private PreviewItemFilter m_Filter = new PreviewItemFilter();

    public event ItemTransferHandler OnSendingItem;
    public event ItemActionHandler OnItemAction;
    public event ItemSelectionChangedHandler OnItemSelectionChanged;

    /// <summary>
    /// None means no drag; In means an external drag carrying at least one usable file; Out means a
    /// drag started from this list.
    /// </summary>
    private enum DragDropState { None, In, Out };
    private DragDropState m_DragDropState;

    private bool m_bDisposed;

    public MediaLibraryListbox(AccordionListbox.AccordionListbox listBox, MovieStudio.Controls.DragDropItemsInHere dragDropOverlay)
      : base()
    {
      // If creating either comparer throws, both are set to null; the compare helpers then return
      // 0 and new items are appended at the end.
      try
      {
        _alphanumericStringComparer = Peru.StringComparer.CreateStringComparer(1);
        _alphanumericStringComparer.IgnoreDefaultDestructorWarnings = true;
        _numericBasedStringComparer = Peru.StringComparer.CreateStringComparer(3);
        _numericBasedStringComparer.IgnoreDefaultDestructorWarnings = true;
      }
      catch( Exception )
      {
        _alphanumericStringComparer = null;
        _numericBasedStringComparer = null;
      }
      

      // set control
      m_ListBox = listBox;

      // Created before the handlers are attached and before updateDragDropitemsInHereState runs,
      // because that method reads its Count.
      m_ListBoxItems = new ObservableCollection<IPreviewItem>();
      // register at overlay
      m_DragDropOverlay = dragDropOverlay;

      // init drag & Drop
      m_bIsMouseDown = false;

      // Preview events are used so the list box sees the mouse and drag input before its items
      // handle it.
      m_ListBox.AllowDrop = true;
      m_ListBox.PreviewMouseMove += m_ListBox_PreviewMouseMove;
      m_ListBox.PreviewMouseLeftButtonDown += m_ListBox_PreviewMouseLeftButtonDown;
      m_ListBox.PreviewMouseLeftButtonUp += m_ListBox_PreviewMouseLeftButtonUp;
      m_ListBox.PreviewQueryContinueDrag += m_ListBox_PreviewQueryContinueDrag;
      m_ListBox.PreviewDragEnter += m_ListBox_PreviewDragEnter;
      m_ListBox.PreviewDragLeave += m_ListBox_PreviewDragLeave;
      m_ListBox.PreviewDrop += m_ListBox_PreviewDrop;
      m_ListBox.PreviewDragOver += m_ListBox_PreviewDragOver;

      // create new binding for item source list, we are using our own variable to prevent collisions between 
      // user interaction in this object and data binding / updates from outside
      m_ListBoxItems.CollectionChanged += VisibleListBoxItems_CollectionChanged;
      // The control binds to this private collection, so outside code changes the list only
      // through the methods here.
      m_ListBox.ItemsSource = m_ListBoxItems;

      // create message handlers for item selected / unselected / double clicked
      m_aListDelegates.Add(new RoutedEventHandler(ListBoxItemSelected));
      m_aListDelegates.Add(new RoutedEventHandler(ListBoxItemUnSelected));
      m_aListDelegates.Add(new RoutedEventHandler(ListBoxItemDoubleClicked));

      // Passing true for handledEventsToo lets selection and double-click reach these handlers
      // even when a child element marked them handled.
      m_ListBox.AddHandler(ListBoxItem.SelectedEvent, m_aListDelegates[0], true);
      m_ListBox.AddHandler(ListBoxItem.UnselectedEvent, m_aListDelegates[1], true);
      m_ListBox.AddHandler(System.Windows.Controls.Control.MouseDoubleClickEvent, m_aListDelegates[2], true);
      m_ListBox.OnItemTransfer += m_ListBox_OnItemTransfer;
      m_ListBox.OnItemAction += m_ListBox_OnItemAction;

      m_DragDropState = DragDropState.None;

      // Single selection matches doDeleteItem, which reports an empty selection once the selected
      // item is removed.
      m_ListBox.SelectionMode = System.Windows.Controls.SelectionMode.Single;

      // Lang._ takes a lookup key and an English fallback text.
      m_DragDropOverlay.DragAndDropItemsInHereText = Lang._("MovieStudio.MediaLibraryListbox.DragDrop.Caption", "Add media content through drag and drop");

      // The collection is still empty here, so the overlay starts faded in.
      updateDragDropitemsInHereState();
    }

    /// <summary>
    /// Finalizer path; it runs the same cleanup as an explicit Dispose.
    /// </summary>
    ~MediaLibraryListbox()
    {
      this.Dispose();
    }

    #region IDisposable interface
    /// <summary>
    /// Runs the cleanup and then suppresses finalization, so the finalizer does not repeat the
    /// work.
    /// </summary>
    virtual public void Dispose()
    {
      this.DisposeInstance();
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Synchronized locks on the instance, and the m_bDisposed check turns any call after the first
    /// into a no-op.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    protected void DisposeInstance()
    {
      if (!m_bDisposed)
      {
        //IDispose
        if (m_ListBox != null)
        {
          m_ListBox.RemoveHandler(ListBoxItem.SelectedEvent, m_aListDelegates[0]);
          m_ListBox.RemoveHandler(ListBoxItem.UnselectedEvent, m_aListDelegates[1]);
          m_ListBox.RemoveHandler(System.Windows.Controls.Control.MouseDoubleClickEvent, m_aListDelegates[2]);
          m_ListBox.OnItemTransfer -= m_ListBox_OnItemTransfer;
          m_ListBox.OnItemAction -= m_ListBox_OnItemAction;
          m_ListBox.PreviewMouseMove -= m_ListBox_PreviewMouseMove;
          m_ListBox.PreviewMouseLeftButtonDown -= m_ListBox_PreviewMouseLeftButtonDown;
          m_ListBox.PreviewMouseLeftButtonUp -= m_ListBox_PreviewMouseLeftButtonUp;
          m_ListBox.PreviewQueryContinueDrag -= m_ListBox_PreviewQueryContinueDrag;
          m_ListBox.PreviewDragEnter -= m_ListBox_PreviewDragEnter;
          m_ListBox.PreviewDragLeave -= m_ListBox_PreviewDragLeave;
          m_ListBox.PreviewDrop -= m_ListBox_PreviewDrop;
          m_ListBox.PreviewDragOver -= m_ListBox_PreviewDragOver;

          // remove binding (invoke on gui thread)
          m_ListBox.CheckAccess();
          // The lambda gets the list as an argument because m_ListBox is set to null right
          // afterwards; BeginInvoke moves the unbinding onto the list's own thread.
          m_ListBox.Dispatcher.BeginInvoke((Action<ListBox>)((ListBox _list) =>
          {
            _list.ItemsSource = null;
          }), m_ListBox);
        }
        m_ListBox = null;

        if( m_aListDelegates != null )
          m_aListDelegates.Clear();
        m_aListDelegates = null;

        if (m_ListBoxItems != null)
        {
          m_ListBoxItems.CollectionChanged -= VisibleListBoxItems_CollectionChanged;

          // Each item's pending background work is cancelled before the collection reference is
          // dropped.
          foreach (IPreviewItem item in m_ListBoxItems)
          {
            item.CancelPendingThreads();
          }
        }
        m_ListBoxItems = null;
      }

      m_bDisposed = true;
    }

    /// <summary>
    /// Returns 0 when either label is null or the comparer is missing; insertion treats 0 as "not
    /// greater" and keeps scanning.
    /// </summary>
    static private int NumericBasedStringComparer(string s1, string s2)
    {
      if (s1 == null || s2 == null || _numericBasedStringComparer == null)
        return 0;
      return _numericBasedStringComparer.CompareStrings(s1, s2);
    }

    /// <summary>
    /// Same contract as NumericBasedStringComparer, but uses the comparer for sort setting 1.
    /// </summary>
    static private int AlphanumericStringComparer(string s1, string s2)
    {
      if (s1 == null || s2 == null || _alphanumericStringComparer == null)
        return 0;
      return _alphanumericStringComparer.CompareStrings(s1, s2);
    }

    #endregion

    /// <summary>
    /// Any add, remove or clear re-evaluates the empty-list overlay.
    /// </summary>
    void VisibleListBoxItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      updateDragDropitemsInHereState();
    }

    #region picture list handling
    /// <summary>
    /// Collects the URIs of picture items only, in list order; videos, audio and other item types
    /// are left out.
    /// </summary>
    public List<Peru.Uri> GetPictureItemUris()
    {
      List<Peru.Uri> aList = new List<Peru.Uri>();

      for (int i = 0; i < m_ListBoxItems.Count; ++i)
      {
        VideoPreviewItem item = m_ListBoxItems[i] as VideoPreviewItem;
        if (item != null && item.IsPicture)
          aList.Add(item.Uri);
      }
      return aList;
    }
    #endregion

    #region project save/load functions

    /// <summary>
    /// Writes each URI-based item under medialibrary/items/item_N, where N is its position in the
    /// collection; for example, the third item goes under item_2.
    /// </summary>
    internal void SaveProject(Peru.ValueStore valueStore, ProjectSaveType projectSaveType)
    {
      // write collection model for timelines
      using (Peru.ValueStore subStore = valueStore.OpenSubStore("medialibrary", Peru.ValueStore.Access.kVS_Insert))
      {
        using (Peru.ValueStore collectionSubstore = subStore.OpenSubStore("items", Peru.ValueStore.Access.kVS_Insert))
        {
          for (int i = 0; i < m_ListBoxItems.Count; ++i)
          {
            IUriBasedPreviewItem item = m_ListBoxItems[i] as IUriBasedPreviewItem;

            if (item != null)
            {
              using (Peru.ValueStore currentItem = collectionSubstore.OpenSubStore("item_" + i.ToString(), Peru.ValueStore.Access.kVS_Insert))
              {
                VideoPreviewItem videoPreviewItem = item as VideoPreviewItem;
                if (videoPreviewItem != null)
                {
                  currentItem.StoreString("UserComment", videoPreviewItem.UserComment);

                  // Video preview items store picture or video as their type; the segment start
                  // and duration are stored only for videos.
                  currentItem.StoreInt("ItemType", videoPreviewItem.IsPicture ? (int)MediaItemType.it_picture : (int)MediaItemType.it_video);
                  if (!videoPreviewItem.IsPicture)
                  {
                    currentItem.StoreDouble("VideoStartTime", videoPreviewItem.VideoStartTime);
                    currentItem.StoreDouble("VideoDuration", videoPreviewItem.Duration);
                  }
                }

                // Audio items get their type here, because they are not VideoPreviewItem and skip
                // the block above.
                if (item is AudioPreviewItem)
                  currentItem.StoreInt("ItemType", (int)MediaItemType.it_audio);

                // LoadProject reads this string back as SourceFilename and builds a Peru.Uri from
                // it.
                currentItem.StoreString("SourceFilename", item.Uri.ToString());
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Clears the list, then rebuilds it from the value store; if the store is null, it reimports
    /// from the given item data. The adds themselves are queued on the dispatcher, so they land
    /// after this method returns.
    /// </summary>
    internal void LoadProject(List<MovieStudio.Interop.ItemData.ItemData> aItemDatas, Peru.ValueStore valueStore)
    {
      m_ListBoxItems.Clear();

      if (valueStore != null)
      {
        // load media library settings from project
        using (Peru.ValueStore subStore = valueStore.OpenSubStore("medialibrary", Peru.ValueStore.Access.kVS_Read))
        {
          if (subStore != null)
          {
            using (Peru.ValueStore collectionSubstore = subStore.OpenSubStore("items", Peru.ValueStore.Access.kVS_Read))
            {
              if (collectionSubstore != null)
              {
                int i = 0;
                // Reads item_0, item_1 and so on, and returns at the first missing entry, unknown
                // type or empty filename; no later entries are read.
                while (true)
                {
                  using (Peru.ValueStore currentItem = collectionSubstore.OpenSubStore("item_" + i.ToString(), Peru.ValueStore.Access.kVS_Read))
                  {
                    if (currentItem == null)
                        return;

                    // A missing ItemType yields the default -1, which is it_unknown and ends the
                    // load.
                    var mediaItemType = (MediaItemType)currentItem.LoadInt("ItemType", -1);
                    if (mediaItemType == MediaItemType.it_unknown)
                        return;

                    string filename = currentItem.LoadString("SourceFilename", string.Empty);
                    if (string.IsNullOrEmpty(filename))
                      return;

                    string userComment = currentItem.LoadString("UserComment", string.Empty);

                    // -1 marks "no segment" for pictures and audio; only videos overwrite it with
                    // stored values.
                    double videoStartTime = -1.0;
                    double videoDuration = -1.0;
                    if (mediaItemType == MediaItemType.it_video)
                    {
                      videoStartTime = currentItem.LoadDouble("VideoStartTime", -1.0);
                      videoDuration = currentItem.LoadDouble("VideoDuration", -1.0);
                    }
                    i++;
                    // Passes the stored type, so addItemInternal skips guessing the file type.
                    createAndAddUriBasedPreviewItemByType(new Peru.Uri(filename),
                                                          videoStartTime,
                                                          videoDuration,
                                                          userComment,
                                                          mediaItemType);
                  }
                }
              }
            }
          }
        }
      }
      else
      {
        //reimport from 
        foreach(MovieStudio.Interop.ItemData.ItemData item in aItemDatas)
        {
          MovieStudio.Interop.ItemData.VideoItemData videoItem = item as MovieStudio.Interop.ItemData.VideoItemData;
          if (videoItem != null)
          {
            if( Math.Abs(videoItem.VideoStartTime) > 0.00001 || Math.Abs(videoItem.Duration-videoItem.VideoSourceDuration) > 0.00001 )
              createAndAddUriBasedPreviewItem(videoItem.URI);
            createAndAddUriBasedPreviewItem(videoItem.URI, videoItem.VideoStartTime, videoItem.Duration, "");
          }
          else
          {
            MovieStudio.Interop.ItemData.PictureItemData pictureItem = item as MovieStudio.Interop.ItemData.PictureItemData;
            if (pictureItem != null)
            {
              createAndAddUriBasedPreviewItem(pictureItem.URI);
            }

            MovieStudio.Interop.ItemData.AudioItemData audioItem = item as MovieStudio.Interop.ItemData.AudioItemData;
            if (audioItem != null)
            {
              createAndAddUriBasedPreviewItem(audioItem.URI);
            }
          }
        }
      }
    }

    #endregion

    #region drag drop functions
    /// <summary>
    /// Clears the press flag, the drag candidate and the drag state; called after drops, mouse up,
    /// Escape and finished drags.
    /// </summary>
    private void ResetState()
    {
      this.m_bIsMouseDown = false;
      this.m_DraggedObject = null;
      this.m_DragDropState = DragDropState.None;
    }

    /// <summary>
    /// Fades the overlay out while any item is present and fades it in when the list becomes empty.
    /// </summary>
    void updateDragDropitemsInHereState()
    {
      if (m_ListBoxItems.Count > 0)
        m_DragDropOverlay.FadeOut();
      else
        m_DragDropOverlay.FadeIn();
    }

    /// <summary>
    /// Leaving the list ends any tracked drag state.
    /// </summary>
    private void m_ListBox_PreviewDragLeave(object sender, DragEventArgs e)
    {
      if (this.m_DragDropState != DragDropState.None)
        ResetState();

      if (this.m_DragDropState == DragDropState.In)
        e.Effects = DragDropEffects.Copy;

      e.Handled = true;
    }

    /// <summary>
    /// Sets the drag state from the dragged data, then shows Copy or None as the cursor effect.
    /// </summary>
    private void m_ListBox_PreviewDragEnter(object sender, DragEventArgs e)
    {
      StartExternalDragging(e);

      if (this.m_DragDropState == DragDropState.In)
        e.Effects = DragDropEffects.Copy;
      else
        e.Effects = DragDropEffects.None;

      e.Handled = true;
    }


    /// <summary>
    /// Accepts the drag once any single file in the drop list can be handled as movie, picture or
    /// audio, and stops at the first match. Data without a file list sets the state to None, and
    /// the result overwrites any current state, including Out.
    /// </summary>
    private void StartExternalDragging(DragEventArgs e)
    {
      // check external files
      bool bFileDrop = false;
      if (e.Data is DataObject && ((DataObject)e.Data).ContainsFileDropList())
      {
        foreach (string file in ((DataObject)e.Data).GetFileDropList())
        {
          Peru.Uri fileUri = Peru.Pathes.NativePathToUri(file);
          if (MainWindow.Instance.GuessCanHandleFile(fileUri,
                                                     Filetypes.ftMovie,
                                                     Filetypes.ftPicture,
                                                     Filetypes.ftAudio))
          {
            bFileDrop = true;
            break;
          }
        }
      }

      this.m_DragDropState = bFileDrop ? DragDropState.In : DragDropState.None;
    }
    
    /// <summary>
    /// Keeps showing Copy for as long as the state set on enter is not None.
    /// </summary>
    private void m_ListBox_PreviewDragOver(object sender, DragEventArgs e)
    {
      bool bOk = this.m_DragDropState != DragDropState.None;
      e.Effects = bOk ? DragDropEffects.Copy : DragDropEffects.None;
      e.Handled = true;
    }

    /// <summary>
    /// Runs a MediaLibDropFilesOperation over the list; it calls
    /// createAndAddUriBasedPreviewItem(Uri) for the files and reports problems through
    /// OnDrop_DropFilesOperation_OnFinished.
    /// </summary>
    public void addFilesByStringUriList(StringCollection aFiles)
    {
      MediaLibDropFilesOperation operation = new MediaLibDropFilesOperation(aFiles, createAndAddUriBasedPreviewItem);
      operation.OnFinished += OnDrop_DropFilesOperation_OnFinished;
      operation.Execute();
      ResetState();
    }
    
    /// <summary>
    /// Drops are ignored unless DragEnter accepted them; accepted file lists go through the same
    /// operation as addFilesByStringUriList.
    /// </summary>
    private void m_ListBox_PreviewDrop(object sender, DragEventArgs e)
    {
      if (e.Effects == DragDropEffects.None || m_DragDropState == DragDropState.None)
      {
        e.Handled = true;
        return;
      }

      // external drop files from windows?
      if (e.Data is DataObject && ((DataObject)e.Data).ContainsFileDropList())
      {
        MediaLibDropFilesOperation operation = new MediaLibDropFilesOperation(((DataObject)e.Data).GetFileDropList(), createAndAddUriBasedPreviewItem);
        operation.OnFinished += OnDrop_DropFilesOperation_OnFinished;
        operation.Execute();
      }

      ResetState();
      e.Handled = true;
    }

    #endregion

    /// <summary>
    /// Maps the item data's type to a MediaItemType and adds it; bForceAdding skips the duplicate
    /// check. Pictures and audio pass -1 as start time, and other item data types are ignored.
    /// </summary>
    public void addItemDataItem(ItemData itemToAdd, bool bForceAdding)
    {
      var videoItem = itemToAdd as VideoItemData;
      if (videoItem != null)
      {
        addItemInternal(videoItem.URI, videoItem.VideoStartTime, videoItem.Duration, "", MediaItemType.it_video, bForceAdding);
        return;
      }

      var pictureItem = itemToAdd as PictureItemData;
      if (pictureItem != null)
      {
        addItemInternal(pictureItem.URI, -1, pictureItem.Duration, "", MediaItemType.it_picture, bForceAdding);
        return;
      }

      var audioItem = itemToAdd as AudioItemData;
      if (audioItem != null)
      {
        addItemInternal(audioItem.URI, -1, audioItem.Duration, "", MediaItemType.it_audio, bForceAdding);
        return;
      }
    }


    /// <summary>
    /// If the removed item was selected, listeners get a selection change with a null item and
    /// false.
    /// </summary>
    private void doDeleteItem(IPreviewItem item)
    {
      bool bSelected = item.Selected;
      m_ListBoxItems.Remove(item);
      if (bSelected)
      {
        // selection change
        if (OnItemSelectionChanged != null)
          OnItemSelectionChanged(null, false);
      }
    }
    /// <summary>
    /// Uses the given type as is, so no file-type guessing happens.
    /// </summary>
    public void createAndAddUriBasedPreviewItemByType(Peru.Uri uri, double VideoStartTime, double Duration, string sUserComment, MediaItemType itemType)
    {
      addItemInternal(uri, VideoStartTime, Duration, sUserComment, itemType);
    }
    
    /// <summary>
    /// Autodetects the type from the file.
    /// </summary>
    public void createAndAddUriBasedPreviewItem(Peru.Uri uri, double VideoStartTime, double Duration, string sUserComment)
    {
      addItemInternal(uri, VideoStartTime, Duration, sUserComment, MediaItemType.it_autodetect);
    }

    /// <summary>
    /// Adds the whole file with no segment (-1 start and duration); returns true once the insert is
    /// queued.
    /// </summary>
    public bool createAndAddUriBasedPreviewItem(Peru.Uri uri)
    {
      return addItemInternal(uri, -1, -1, "", MediaItemType.it_autodetect);
    }

    /// <summary>
    /// Tolerance of 0.001: 5.0 and 5.0005 count as the same, 5.0 and 5.002 do not.
    /// </summary>
    internal bool IsSameValue(double v1, double v2)
    {
      return Math.Abs(v1 - v2) < 0.001;
    }
    /// <summary>
    /// Accepts only non-null file-scheme URIs. It decides between video and audio, reuses a cached
    /// item or creates one through Activator, and queues the insert. A true result means the insert
    /// was queued, not that the item survived the duplicate check.
    /// </summary>
    internal bool addItemInternal(Peru.Uri uri, double VideoStartTime, double Duration, string sUserComment, MediaItemType itemType, bool bDontCheckForDuplicates = false)
    {
      if (uri != null && utils.uriHasScheme(uri, "file"))
      {
        bool bIsVideo = false;
        bool bIsAudio = false;

        // Autodetect and unknown both guess from the file; movie and picture files both count as
        // video.
        if( itemType == MediaItemType.it_autodetect || itemType == MediaItemType.it_unknown )
        {
          bIsVideo = MainWindow.Instance.GuessCanHandleFile(uri,
                                                            Filetypes.ftMovie,
                                                            Filetypes.ftPicture);
          bIsAudio = MainWindow.Instance.GuessCanHandleFile(uri,
                                                            Filetypes.ftAudio);
        }
        else
        {
          bIsVideo = itemType == MediaItemType.it_picture || itemType == MediaItemType.it_video;
          bIsAudio = itemType == MediaItemType.it_audio;
        }

        if(!bIsVideo && !bIsAudio)
          return false;

        try
        {
          // first at all search for a cached version
          IUriBasedPreviewItem uriItem = null;
          if (bIsVideo)
          {
            // A cached video item for the same URI and segment is reused, and its UserComment is
            // overwritten with the given comment.
            uriItem = VideoPreviewItemCache.Instance.GetCachedItem(uri, VideoStartTime, Duration);
            if (uriItem != null)
            {
              var videoItem = uriItem as VideoPreviewItem;
              if( videoItem != null )
                videoItem.UserComment = sUserComment;
            }
          }

          // The audio cache is also checked when the file looked like video but no cached video
          // item matched.
          if (uriItem == null)
            uriItem = VideoPreviewItemCache.Instance.GetCachedAudioItem(uri);

          if (uriItem == null)
          {
            Object obj = null;
            // Video items are built from (uri, start, duration, comment); the audio type is
            // created from the URI alone when no video object was made.
            if( bIsVideo )
              obj = Activator.CreateInstance(GlobalDefines.PREVIEWITEMTYPE_VIDEO, new object[] { uri, VideoStartTime, Duration, sUserComment });

            if (obj == null)
              obj = Activator.CreateInstance(GlobalDefines.PREVIEWITEMTYPE_AUDIO, new object[] { uri });

            if( obj != null )
              uriItem = obj as IUriBasedPreviewItem;
          }

          if (uriItem == null)
            return false;

          // The insert runs later on the list's dispatcher at Background priority; the disposed
          // check covers a Dispose that happens in the meantime.
          m_ListBox.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action<IUriBasedPreviewItem>((uriItem2) =>
          {
            if( m_bDisposed || m_ListBoxItems == null )
              return;

            // A duplicate has an equal Uri, durations within 0.001 and an equal Label. When both
            // are video items, the UserComment and start time (within 0.001) must match too;
            // otherwise the first three checks alone cause a skip.
            if (!bDontCheckForDuplicates)
            {
              for (int i = 0; i < m_ListBoxItems.Count; i++)
              {
                IUriBasedPreviewItem item = m_ListBoxItems[i] as IUriBasedPreviewItem;
                if (item != null )
                {
                  if (item.Uri.Equals(uriItem2.Uri) &&
                    IsSameValue(item.Duration, uriItem2.Duration) &&
                    item.Label.Equals(uriItem2.Label))
                  {
                    bool bSkip = true;
                    VideoPreviewItem v1 = item as VideoPreviewItem;
                    VideoPreviewItem v2 = uriItem2 as VideoPreviewItem;
                    if (v1 != null && v2 != null)
                    {
                      bSkip = v1.UserComment.Equals(v2.UserComment) &&
                              IsSameValue(v1.VideoStartTime, v2.VideoStartTime);
                    }
                    if (bSkip)
                          return;
                  }
                }
              }
            }

            // sort order
            int nSortType = MainWindow.Instance.LoadInt(GlobalDefines.REG_FILELIST_SORTMETHOD, 2);

            // Inserts before the first existing item whose label compares greater, and otherwise
            // appends. For example, with "a1" and "a3" present, "a2" goes to index 1. Equal labels
            // and unknown sort settings (compare value 0) place the new item after the existing
            // ones.
            int nInsertPosition = m_ListBoxItems.Count;
            for (int i = 0; i < m_ListBoxItems.Count; i++)
            {
              int nCompareValue = 0;
              switch (nSortType)
              {
                case 1: // alphanumeric
                  nCompareValue = AlphanumericStringComparer(m_ListBoxItems[i].Label, uriItem2.Label);
                  break;
                case 2: // numeric based
                  nCompareValue = NumericBasedStringComparer(m_ListBoxItems[i].Label, uriItem2.Label);
                  break;
              }

              if (nCompareValue > 0)
              {
                nInsertPosition = i;
                break;
              }
            }

            m_ListBoxItems.Insert(nInsertPosition, uriItem2);
          }), uriItem);

          // Reached as soon as the insert is queued.
          return true;
        }
        catch (Exception e)
        {
          // Any failure while looking up or creating the item is logged, and the method returns
          // false.
          log.Exception(e);
        }
      }

      return false;
    }

    /// <summary>
    /// Unsubscribes from the finished operation, shows the Dolby and codec errors it recorded, then
    /// releases its data.
    /// </summary>
    private void OnDrop_DropFilesOperation_OnFinished(LongOperation operation)
    {
      if (operation != null)
        operation.OnFinished -= OnDrop_DropFilesOperation_OnFinished;

      MediaLibDropFilesOperation dropFilesOperation = operation as MediaLibDropFilesOperation;
      if (dropFilesOperation != null)
      {
        if (dropFilesOperation.HasDolbyError)
        {
          MainWindow.Instance.ShowDolbyTrialErrorDecoder();
        }
        
        if (dropFilesOperation.HasCodecError1)
        {
          List<string> aFilenames = new List<string>();
          for (int i = 0; i < dropFilesOperation.m_aFilesWithCodecError.Count; ++i)
          {
            // Only paths that convert to a URI with a filename are listed in the codec error.
            Peru.Uri uri = Pathes.NativePathToUri(dropFilesOperation.m_aFilesWithCodecError[i]);
            if (uri != null && uri.HasFilename)
              aFilenames.Add(uri.Filename);
          }

          MainWindow.Instance.ShowCodecError(aFilenames);
        }

        dropFilesOperation.ClearDataAndReferences();
      }
    }

    #region curso or drop events

    /// <summary>
    /// Escape cancels the drag and clears the tracked state; other keys leave the drag to WPF.
    /// </summary>
    void m_ListBox_PreviewQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
    {
      if (e.EscapePressed)
      {
        e.Action = DragAction.Cancel;
        ResetState();
        e.Handled = true;
      }
    }

    /// <summary>
    /// Releasing the button before a drag starts drops the candidate.
    /// </summary>
    void m_ListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      ResetState();
    }
    /// <summary>
    /// Hit-tests the press point to find the ListBoxItem under it. The old candidate is cleared
    /// first, so a press on empty space does not leave it set. Items still loading are not drag
    /// candidates while the preview resolver is enabled.
    /// </summary>
    void m_ListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (sender is ListBox)
      {
        m_DraggedObject = null;
        Point p0 = e.GetPosition((ListBox)sender);
        HitTestResult result = VisualTreeHelper.HitTest(m_ListBox, p0);
        if (result != null)
        {
          ListBoxItem item = utils.FindParentItem<ListBoxItem>(result.VisualHit, m_ListBox);
          if (item != null)
          {
            // The cast relies on the ItemsSource holding only IPreviewItem objects.
            IPreviewItem content = (IPreviewItem)item.Content;
            if(content != null)
            {
              if (!ItemPreviewResolver.Instance.IsEnabled || !content.IsLoading)
              {
                m_bIsMouseDown = true;
                m_DraggedObject = content;
                m_ptEventStartPosition = p0;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// A drag starts once the mouse moves further than the system's minimum drag distance on either
    /// axis. For example, with a 4-pixel minimum, 5 pixels sideways starts it. A released button
    /// resets the state instead.
    /// </summary>
    void m_ListBox_PreviewMouseMove(object sender, MouseEventArgs e)
    {
      if (sender is ListBox && m_bIsMouseDown)
      {
        if(e.LeftButton == MouseButtonState.Released)
        {
          ResetState();
          return;
        }

        if (this.m_DraggedObject != null)
        {
          Point p1 = e.GetPosition((ListBox)sender);

          // check for starting drag
          if (this.m_DragDropState == DragDropState.None)
          {
            if ((Math.Abs(p1.X - m_ptEventStartPosition.X) > SystemParameters.MinimumHorizontalDragDistance) ||
                (Math.Abs(p1.Y - m_ptEventStartPosition.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
              DragStarted();
            }
          }
        }
      }
    }

    /// <summary>
    /// A failed Dolby trial check only shows a dialog; the drag still proceeds. DoDragDrop blocks
    /// until the drop ends, the state stays Out meanwhile, and the state is reset afterwards
    /// whether or not a transfer object was created.
    /// </summary>
    private void DragStarted()
    {
      log.Info("Media library - prepare dragging");

      if (!TransferObjectFactory.checkPreviewItemForDolbyInTrial(m_DraggedObject))
      {
        MainWindow.Instance.ShowDolbyTrialErrorDecoder();
      }
      
      TransferObject newItem = TransferObjectFactory.createFromPreviewItem(this, m_DraggedObject);
      if (newItem != null)
      {
        m_DragDropState = DragDropState.Out;
        DataObject obj = new DataObject(TransferObject.DraggingId, newItem);

        try
        {
          log.Info("Media library - starting dragging");
          DragDrop.DoDragDrop(m_ListBox, obj, DragDropEffects.Copy);
          log.Info("Media library - end dragging");
        }
        catch( Exception eX )
        {
          log.Exception(eX);
        }
      }
      ResetState();
    }

    #endregion

    /// <summary>
    /// Marks the item selected; a transfer object is built only when a listener is subscribed, and
    /// only a non-null one is sent.
    /// </summary>
    void ListBoxItemSelected(object sender, RoutedEventArgs e)
    {
      ListBoxItem listBoxItem = e.OriginalSource as ListBoxItem;
      if (listBoxItem == null)
        return;

      IPreviewItem item = listBoxItem.Content as IPreviewItem;
      if (item != null)
      {
        item.Selected = true;

        if (OnItemSelectionChanged != null)
        {
          TransferObject newItem = TransferObjectFactory.createFromPreviewItem(this, item);
          if (newItem != null)
            OnItemSelectionChanged(newItem, true);
        }
      }
    }

    /// <summary>
    /// Mirrors ListBoxItemSelected and reports false for the same item.
    /// </summary>
    void ListBoxItemUnSelected(object sender, RoutedEventArgs e)
    {
      ListBoxItem listBoxItem = e.OriginalSource as ListBoxItem;
      if (listBoxItem == null)
        return;

      IPreviewItem item = listBoxItem.Content as IPreviewItem;
      if (item != null)
      {
        item.Selected = false;

        if (OnItemSelectionChanged != null)
        {
          TransferObject newItem = TransferObjectFactory.createFromPreviewItem(this, item);
          if (newItem != null)
            OnItemSelectionChanged(newItem, false);
        }
      }
    }

    /// <summary>
    /// Walks up from the clicked element to its ListBoxItem and sends that item as on a transfer; a
    /// click outside any item yields null, which the transfer handler ignores.
    /// </summary>
    void ListBoxItemDoubleClicked(object sender, RoutedEventArgs e)
    {
      m_ListBox_OnItemTransfer(utils.FindParentItem<ListBoxItem>(e.OriginalSource, m_ListBox));
    }

    /// <summary>
    /// Renaming applies only to video items; a non-empty input that differs from the current label
    /// is stored as UserComment, not written to Label directly.
    /// </summary>
    void doRenameMediaListboxItem(IPreviewItem item)
    {
        VideoPreviewItem previewItem = item as VideoPreviewItem;
        if (previewItem != null)
        {
            string sCurrentLabel = previewItem.Label;
            var dlg = new EnterTextDialog(Lang._("MovieStudio.RenamePreviewItem.Title", "Rename"),
                                          Lang._("MovieStudio.RenamePreviewItem.Label", "Please enter a new name for the video sequence:"),
                                          sCurrentLabel);
            dlg.Owner = MainWindow.Instance;
            if (dlg.HandleShowModal())
            {
                string input = dlg.InputText;
                if (input.Length > 0 && input.CompareTo(sCurrentLabel) != 0)
                {
                    previewItem.UserComment = input;
                }
            }
        }

    }
    /// <summary>
    /// Removes the item only when the confirmation dialog call returns Yes.
    /// </summary>
    void doDeleteMediaListboxItem(IPreviewItem item)
    {
        if (item != null)
        {
            string dlgTitle = Lang._("MovieStudio.MainWindowUserControl.DeleteSingleItem.Title", "Remove item");
            if (MessageDialog.ShowIfNotIgnored(Lang._("MovieStudio.MainWindowUserControl.DeleteSingleItem.Message", "Remove the selected item from the media library?"),
                                                                                         dlgTitle,
                                                                                         MessageBoxButton.YesNo,
                                                                                         MessageBoxImage.Question,
                                                                                         GlobalDefines.REG_HIDE_DIALOG_TIMELINE_ITEM_ASKFORDELETE,
                                                                                         MessageBoxResult.Yes) == MessageBoxResult.Yes)
            {
                doDeleteItem(item);
            }
        }
    }
    /// <summary>
    /// Nothing happens unless an OnItemAction listener exists, even for delete and rename, which
    /// are handled here. Other commands are forwarded as transfer objects; a null one shows a codec
    /// error without filenames.
    /// </summary>
    void m_ListBox_OnItemAction(object sender, MainCommands command)
    {
      if (OnItemAction != null)
      {
        // get current selected item
        IPreviewItem item = sender as IPreviewItem;
        if (item != null)
        {
          if (command == MainCommands.itemdelete)
          {
            doDeleteMediaListboxItem(item);
          }
          else if (command == MainCommands.itemrename)
          {
              doRenameMediaListboxItem(item);
          }
          else
          {
            TransferObject newItem = TransferObjectFactory.createFromPreviewItem(this, item);
            if (newItem != null)
              OnItemAction(newItem, command);
            else
              MainWindow.Instance.ShowCodecError(null);
          }
        }
      }
    }

    /// <summary>
    /// Requires an OnSendingItem listener. When no transfer object can be built, the codec error
    /// names the item's file if it has one, and otherwise no file.
    /// </summary>
    void m_ListBox_OnItemTransfer(object sender)
    {
      if (OnSendingItem != null)
      {
        // get current selected item
        ListBoxItem listBoxItem = sender as ListBoxItem;
        if ( listBoxItem != null )
        {
          IPreviewItem item = listBoxItem.Content as IPreviewItem;
          if (item != null)
          {
            //
            // check dolby stuff to make sure it's not timerange dependend
            //
            if (!TransferObjectFactory.checkPreviewItemForDolbyInTrial(item))
            {
              MainWindow.Instance.ShowDolbyTrialErrorDecoder();
            }

            TransferObject newItem = TransferObjectFactory.createFromPreviewItem(this, item);
            if (newItem != null)
              OnSendingItem(newItem);
            else
            {
              IUriBasedPreviewItem uriItem = item as IUriBasedPreviewItem;
              if( uriItem != null && uriItem.Uri != null && uriItem.Uri.HasFilename )
              {
                List<String> aFilenames = new List<String>();
                aFilenames.Add(uriItem.Uri.Filename);

                MainWindow.Instance.ShowCodecError(aFilenames);
                return;
              }

              MainWindow.Instance.ShowCodecError(null);
            }
          }
        }
      }
    }
    /// <summary>
    /// Runs on the list's dispatcher. It lowercases the caption on the filter object from the event
    /// itself, then lets each item apply the filter.
    /// </summary>
    public void OnFilterChanged(object sender, FilterChangedEventArgs e)
    {
      m_ListBox.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action<PreviewItemFilter>((filter) =>
       {
         filter.FilterCaption = filter.FilterCaption.ToLower();
         foreach (IPreviewItem item in m_ListBoxItems)
         {
           item.UpdateFilter(filter);
         }
       }), e.ItemFilter);
    }

    /// <summary>
    /// Shared by all instances and created when the class is initialized.
    /// </summary>
    private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

    /// <summary>
    /// Values are stored as ints in project files; -1 ends LoadProject and 0 asks addItemInternal
    /// to guess the type from the file.
    /// </summary>
    public enum MediaItemType
    {
      it_unknown = -1,
      it_autodetect = 0,
      it_video = 1,
      it_picture = 2,
      it_audio = 3
    }
  }
}
