/*
 * Shows a still frame of timeline items and, on request, live playback through a hosted native
 * video window, and lets the user click text overlays to open an item editor. ShowImageAtTime
 * copies the items into m_ClonedItems with start times shifted so the earliest is zero.
 * UpdatePreview then renders a still from GetClonedItems, which substitutes the open editor's
 * modified copy, and lays out one EditableOverlay per text item over the letterboxed image. A
 * mouse-up hit-tests those overlays, offers to save pending edits, and opens an editor from
 * ItemEditorfactory. Init must run before Loaded does anything; Unloaded disposes the host and a
 * later Loaded rebuilds it from the stored URIs, while Play and PlayItemDatas start a 250 ms poll
 * that calls Stop once the player reports it has stopped.
 */
namespace MovieStudio
{
#region Predefines

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Linq;
using Common.Logging.Interfaces;
using Common.Logging.Classes;

#endregion

public partial class VideoPreviewEx : System.Windows.Controls.UserControl, MovieStudio.Controls.ItemEditControlListener
{
	/// <summary>
	/// Only SecureCheckVideoMode writes to this logger.
	/// </summary>
	private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger ();

	/// <summary>
	/// Passed to OnItemItemEditorClosed as the mode latched by SetEditorMode; vpm_DontCare is
	/// latched whenever the normal mode is entered.
	/// </summary>
	public enum VideoPlayMode
	{
		vpm_DontCare,
		vpm_Play,
		vpm_Pause,
	}

	/// <summary>
	/// Any value other than vem_Normal means an editor-driven mode; the value is handed to
	/// ItemEditorfactory.CreateItemEditor. Numbering starts at 1, so the default value 0 matches no
	/// member, which is why m_Mode is initialised explicitly.
	/// </summary>
	public enum VideoEditorMode
	{
		vem_Normal = 1,
		vem_AllVideoEffects,
		vem_VideoColor,
		vem_VideoSharpen,
		vem_AudioEffects,
		vem_Subtitles
	}

	/// <summary>
	/// Raised with (item, false) from HandleUpdateItem, and with (null, true) from ItemChanged when
	/// looping playback needs fresh item data.
	/// </summary>
	public delegate void ItemChangedHandler (MovieStudio.Interop.ItemData.ItemData item, bool bForceReload);
	public event ItemChangedHandler OnItemChanged;

	public delegate void ItemEditorActivated (bool bActivated);
	public event ItemEditorActivated OnItemEditorActivated;

	public delegate void ItemEditorClosed (VideoPlayMode playMode);
	public event ItemEditorClosed OnItemItemEditorClosed;

	public delegate void PlayerStopped ();
	public event PlayerStopped OnPlayerStopped;

	/// <summary>
	/// When true, Play and PlayItemDatas keep the editor open, the player loops in-file, and
	/// ItemChanged pushes live updates into the player instead of re-rendering the still.
	/// </summary>
	public bool LoopContent { get; set; }

	/// <summary>
	/// One overlay per cloned item that IsThemeItemWithText accepts, in list order; each is also a
	/// child of ImageContainerGrid, and its ItemId is an index into m_ClonedItems, not a UniqueId.
	/// </summary>
	List<MovieStudio.Controls.EditableOverlay>						m_aOverlays = new List<MovieStudio.Controls.EditableOverlay> ();
	List<MovieStudio.Interop.ItemData.ItemData>						m_ClonedItems = new List<MovieStudio.Interop.ItemData.ItemData> ();
	VideoEditorMode m_Mode = VideoEditorMode.vem_Normal;
	/// <summary>
	/// Index into m_ClonedItems of the clicked item, or -1; m_nSelectedItemMove holds the hover hit
	/// and m_nLastSelectedItem the selection whose editor is open.
	/// </summary>
	int m_nSelectedItem  = -1;
	int m_nSelectedItemMove = -1;
	int m_nLastSelectedItem = -1;

	System.Windows.Controls.Grid									m_ItemEditorParent;
	MovieStudio.Controls.ItemEditControl							m_ActualEditor = null;
	/// <summary>
	/// Time offset into the shifted item list at which the still is rendered.
	/// </summary>
	double															m_fDeltaTime;

	/// <summary>
	/// Pixel size of the last rendered still; while either side is zero, UpdateOverlaySizes does
	/// nothing.
	/// </summary>
	System.Windows.Size												m_ActualVideoImageSize = new Size (0, 0);
	/// <summary>
	/// UniqueId recorded by the last SetEditorMode, 0 when no item was given; ClearEditItemHandlers
	/// sets -1 so the next SetEditorMode call is not skipped.
	/// </summary>
	long															m_nLastItemAtEditorMode = 0;
	/// <summary>
	/// UniqueId that ShowImageAtTime reselects after replacing the list; 0 means none.
	/// </summary>
	long															m_nItemPreselectionId = 0;

	/// <summary>
	/// One-shot 200 ms delay that re-lays out the overlays after resizing has settled.
	/// </summary>
	System.Windows.Threading.DispatcherTimer						m_Timer;

	/// <summary>
	/// Kept so Loaded and ReInit can rebuild the host after Deinit has disposed it.
	/// </summary>
	Peru.Uri														m_SkinPathUri           = null;
	Peru.Uri														m_EffectPrimaryUri      = null;
	Peru.Uri														m_EffectSecondaryUri    = null;

	/// <summary>
	/// Polls for end of playback; null when no playback poll is running.
	/// </summary>
	System.Windows.Threading.DispatcherTimer						m_checkPlayEofTimer		= null;

	bool															m_bActivateSavePictureBtn = false;

	bool															m_bInitialized = false;

	VideoPlayMode													m_LatchedPlayMode;

	/// <summary>
	/// Mouse and size handlers are not attached here; Init or Loaded attaches them once the host
	/// exists.
	/// </summary>
	public VideoPreviewEx ()
	{
		InitializeComponent ();
		this.m_nSelectedItem = -1;
		this.m_nLastSelectedItem = -1;
		this.m_ActualEditor = null;
		this.m_ActualVideoImageSize = new Size(0, 0);
		this.m_bActivateSavePictureBtn = false;
		this.m_bInitialized = false;

		this.LoopContent = false;

		this.Loaded += VideoPreviewEx_Loaded;
		this.Unloaded += VideoPreviewEx_Unloaded;

		// Created stopped; only SizeChanged starts it.
		this.m_Timer = new System.Windows.Threading.DispatcherTimer {
			Interval = new TimeSpan (0, 0, 0, 0, 200)
		};
		this.m_Timer.Tick += new EventHandler (dispatcherTimer_Tick);
	}

	/// <summary>
	/// Acts only after Init has stored a skin URI. If Unloaded had deinitialised the control, this
	/// rebuilds the host and reattaches the handlers Deinit removed; if still initialised, the
	/// handlers from Init are already attached and are not added twice.
	/// </summary>
	void VideoPreviewEx_Loaded (object sender, RoutedEventArgs e)
	{
		if (this.m_SkinPathUri != null) {
			bool bWasInitialized = this.m_bInitialized;
			initInternal (m_SkinPathUri, m_EffectPrimaryUri, m_EffectSecondaryUri, m_ItemEditorParent);
			if (!bWasInitialized) {
				this.MouseUp += VideoPreviewEx_PreviewMouseUp;
				this.MouseMove += VideoPreviewEx_PreviewMouseMove;
				this.MouseLeave += VideoPreviewEx_MouseLeave;

				this.SizeChanged += VideoPreviewEx_SizeChanged;
			}
		}
	}

	/// <summary>
	/// A later Loaded restores the host from the stored URIs.
	/// </summary>
	void VideoPreviewEx_Unloaded (object sender, RoutedEventArgs e)
	{
		this.Deinit ();
	}

	/// <summary>
	/// No-op once initialised. bActivateSavePictureBtn lets Grid_MouseEnter show the save button; a
	/// null itemEditorParent makes editor switching in SetEditorMode and ClearEditItemHandlers do
	/// nothing.
	/// </summary>
	public void Init (Peru.Uri skinPathUri,
	                  Peru.Uri effectPrimaryUri,
	                  Peru.Uri effectSecodaryUri,
	                  System.Windows.Controls.Grid itemEditorParent,
	                  bool bActivateSavePictureBtn = false)
	{
		if (m_bInitialized)
			return;

		this.m_bActivateSavePictureBtn = bActivateSavePictureBtn;

		initInternal (skinPathUri, effectPrimaryUri, effectSecodaryUri, itemEditorParent);

		this.MouseUp += VideoPreviewEx_PreviewMouseUp;
		this.MouseMove += VideoPreviewEx_PreviewMouseMove;
		this.MouseLeave += VideoPreviewEx_MouseLeave;

		this.SizeChanged += VideoPreviewEx_SizeChanged;
	}
	/// <summary>
	/// Deinitializes the preview control.
	/// </summary>
	public void Deinit(){
		if (this.VideoContainer != null) {
			// The host is detached from the container before it is disposed.
			var videoHost = this.VideoContainer.Content as MovieStudio.Controls.VideoPreviewHwndhost;
			this.VideoContainer.Content = null;
			if(videoHost!=null){
				videoHost.DisposeInstance();
			}
		}

		// Handlers are removed only while initialised, mirroring where Init and Loaded attached
		// them.
		if (m_bInitialized) {
			this.MouseUp -= VideoPreviewEx_PreviewMouseUp;
			this.MouseMove -= VideoPreviewEx_PreviewMouseMove;
			this.MouseLeave -= VideoPreviewEx_MouseLeave;

			this.SizeChanged -= VideoPreviewEx_SizeChanged;
		}

		this.m_bInitialized = false;
	}

	/// <summary>
	/// Rebuilds the host only when not initialised and all three URIs are known; returns whether
	/// the control is initialised afterwards.
	/// </summary>
	public bool ReInit()
	{
		if (!m_bInitialized && m_SkinPathUri != null && m_EffectPrimaryUri != null && m_EffectSecondaryUri != null)
			initInternal(m_SkinPathUri, m_EffectPrimaryUri, m_EffectSecondaryUri, m_ItemEditorParent);

		return m_bInitialized;
	}

	/// <summary>
	/// Resets selection and editor state, then starts in the still-image view with video hidden.
	/// m_ActualEditor is cleared directly, so OnItemEditorActivated is not raised here.
	/// </summary>
	private void initInternal (Peru.Uri skinPathUri,
	                           Peru.Uri effectPrimaryUri,
	                           Peru.Uri effectSecodaryUri,
	                           System.Windows.Controls.Grid itemEditorParent)
	{
		this.m_bInitialized = true;
		this.m_SkinPathUri = skinPathUri;
		this.m_EffectPrimaryUri = effectPrimaryUri;
		this.m_EffectSecondaryUri = effectSecodaryUri;

		this.m_nSelectedItem = -1;
		this.m_nLastSelectedItem = -1;
		this.m_ActualEditor = null;
		this.m_ActualVideoImageSize = new System.Windows.Size(0, 0);

		// An existing host is reused; after Deinit the container is empty, so a new host is
		// created with the main window's default preview volume.
		if (!(this.VideoContainer.Content is MovieStudio.Controls.VideoPreviewHwndhost))
		{
			this.VideoContainer.Content = new MovieStudio.Controls.VideoPreviewHwndhost (MainWindow.Instance.LoadDefaultPreviewAudioVolume (), true,
				skinPathUri,
				effectPrimaryUri,
				effectSecodaryUri);
		}
		this.VideoContainer.Visibility = Visibility.Hidden;
		this.ImageContainerGrid.Visibility = Visibility.Visible;

		this.m_ItemEditorParent = itemEditorParent;
		this.m_nItemPreselectionId = 0;
		this.m_nLastItemAtEditorMode = 0;
	}

	/// <summary>
	/// The video container is resized at once, but overlays are laid out only after 200 ms without
	/// another size change, because Stop then Start restarts the interval.
	/// </summary>
	void VideoPreviewEx_SizeChanged (Object sender, SizeChangedEventArgs e)
	{
		Update3DPreviewSize (e.NewSize);

		if (this.m_Timer != null) {
			this.m_Timer.Stop ();
			this.m_Timer.Start ();
		}
	}

	private void dispatcherTimer_Tick (object sender, EventArgs e)
	{
		// Stopping first makes the timer fire once per burst of resizes.
		this.m_Timer.Stop ();
		UpdateOverlaySizes ();
	}

	private void VideoPreviewEx_MouseLeave (object sender, MouseEventArgs e)
	{
		Mouse.OverrideCursor = null;
	}

	/// <summary>
	/// The first hit whose ancestors include an EditableOverlay ends the walk and records that
	/// overlay's index for the hover cursor.
	/// </summary>
	private HitTestResultBehavior CollectItemsCallbackMove (HitTestResult result)
	{
		var overlay = MovieStudio.Classes.utils.FindParentItem<MovieStudio.Controls.EditableOverlay> (result.VisualHit, this);

		if (overlay != null) {
			this.m_nSelectedItemMove = overlay.ItemId;

			return HitTestResultBehavior.Stop;
		}

		return HitTestResultBehavior.Continue;
	}

	/// <summary>
	/// Mouse.OverrideCursor is application-wide, so MouseLeave resets it to null.
	/// </summary>
	private void VideoPreviewEx_PreviewMouseMove (object sender, MouseEventArgs e)
	{
		this.m_nSelectedItemMove = -1;
		Point p = e.GetPosition ((UIElement)sender);

		VisualTreeHelper.HitTest (this,
		                          null,
		                          new HitTestResultCallback (CollectItemsCallbackMove),
		                          new PointHitTestParameters (p));

		Mouse.OverrideCursor = (m_nSelectedItemMove >= 0) ?
            Cursors.Hand :
            Cursors.Arrow;
	}

	/// <summary>
	/// The native preview inside the hosted window, or null when the container holds no host, as
	/// after Deinit.
	/// </summary>
	MovieStudio.Interop.VideoPreview.VideoPreview Preview
	{
		get
		{
			var host = this.VideoContainer.Content as MovieStudio.Controls.VideoPreviewHwndhost;
			if (host == null)
				return null;

			return host.Preview;
		}
	}

	/// <summary>
	/// Reads 0 and ignores writes when there is no preview.
	/// </summary>
	public double Volume
	{
		get {
			if (Preview != null)
				return Preview.Volume;

			return 0;
		}

		set {
			if (Preview != null)
				Preview.Volume = value;
		}
	}

	/// <summary>
	/// Switches between live video and the still image with its overlays; bClearEditor also closes
	/// the open editor.
	/// </summary>
	private void EnableViews (bool bShowVideo, bool bClearEditor)
	{
		this.VideoContainer.Visibility      = bShowVideo ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
		this.ImageContainerGrid.Visibility  = bShowVideo ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;

		if (bClearEditor)
			SetActualEditor (null);
	}

	public void SetDisplayAspect (bool bIs169)
	{
		if (Preview != null)
			Preview.SetTargetDisplayAspect (bIs169);
	}

	/// <summary>
	/// Pumps dispatcher events in 10 ms steps until the control is loaded, then switches to video,
	/// fits the container to the aspect ratio and repositions the native window before playing.
	/// </summary>
	public void PlayItemDatas (List<MovieStudio.Interop.ItemData.ItemData> items, double fTimeStamp)
	{
		while (!this.IsLoaded) {
			System.Threading.Thread.Sleep (10);
			if (App.Current != null)
				((Common.AshApplication)App.Current).DoEvents ();
		}

		EnableViews (true, !LoopContent);

		if (Preview != null) {
			Preview.SetLoopInfile (LoopContent);

			Update3DPreviewSize (new Size (this.ActualWidth, this.ActualHeight));
			var host = this.VideoContainer.Content as MovieStudio.Controls.VideoPreviewHwndhost;
			if (host != null) {
				host.UpdateWindowPos ();
			}

			// A negative start time is clamped, e.g. -1.5 becomes 0.
			Preview.PlayItemDatas (items.ToArray (), Math.Max(0, fTimeStamp), true);

			CreateEofTimer();
		}
	}


	/// <summary>
	/// Sizes the video container to the largest 16:9 or 4:3 box that fits the given size.
	/// </summary>
	private void Update3DPreviewSize(Size size) {
		double w, h;
		getWidthAndHeight(size, out w, out h);
		this.VideoContainer.Width = w;
		this.VideoContainer.Height = h;
	}

	/// <summary>
	/// Any earlier poll is stopped before it is replaced, so only one runs.
	/// </summary>
	private void CreateEofTimer() {
		if (m_checkPlayEofTimer != null)
			m_checkPlayEofTimer.Stop ();

		m_checkPlayEofTimer = new System.Windows.Threading.DispatcherTimer {
			Interval = TimeSpan.FromMilliseconds (250)
		};
		m_checkPlayEofTimer.Tick += new EventHandler (m_checkPlayEOFTimer_Tick);

		m_checkPlayEofTimer.Start ();
	}

	/// <summary>
	/// Every 250 ms; once the player reports stopped, Stop returns to the still view, drops this
	/// timer and raises OnPlayerStopped.
	/// </summary>
	private void m_checkPlayEOFTimer_Tick (object sender, EventArgs e)
	{
		if (Preview != null && Preview.QueryBoolAttribute(MovieStudio.Interop.VideoPreview.VideoPreview.Attribute.pa_isStopped)) {
			this.Stop ();
		}
	}

	private void RemoveEofTimer() {
		if (m_checkPlayEofTimer != null)
			m_checkPlayEofTimer.Stop ();

		m_checkPlayEofTimer = null;
	}

	/// <summary>
	/// Returns to the still view but leaves any open editor in place.
	/// </summary>
	public void Stop ()
	{
		EnableViews (false, false);
		if (Preview != null) {
			Preview.Stop ();
		}

		RemoveEofTimer();

		if (this.OnPlayerStopped != null)
			this.OnPlayerStopped ();
	}

	public void Pause ()
	{
		if (Preview != null) {
			Preview.Pause ();
		}
	}

	/// <summary>
	/// With no preview this reports false, as IsPaused and IsPlaying do.
	/// </summary>
	public bool IsStopped {
		get {
			if (Preview == null)
				return false;

			return Preview.QueryBoolAttribute (MovieStudio.Interop.VideoPreview.VideoPreview.Attribute.pa_isStopped);
		}
	}

	public bool IsPaused {
		get {
			if (Preview == null)
				return false;

			return Preview.QueryBoolAttribute (MovieStudio.Interop.VideoPreview.VideoPreview.Attribute.pa_isPaused);
		}
	}

	public bool IsPlaying {
		get {
			if (Preview == null)
				return false;

			return Preview.QueryBoolAttribute (MovieStudio.Interop.VideoPreview.VideoPreview.Attribute.pa_isPlaying);
		}
	}

	/// <summary>
	/// Views switch to video even when there is no preview; the end-of-playback poll starts only
	/// with one.
	/// </summary>
	public void Play ()
	{
		if (Preview != null) {
			Preview.Play ();

			CreateEofTimer ();
		}
		EnableViews (true, !LoopContent);
	}

	public void SkipToTime (double fTimeStamp)
	{
		if (Preview != null) {
			Preview.SkipToTime (fTimeStamp);
		}
	}

	public double GetPlayTime ()
	{
		if (Preview != null) {
			return Preview.QueryDoubleAttribute (MovieStudio.Interop.VideoPreview.VideoPreview.Attribute.pa_PlayTime);
		}

		return 0;
	}

	/// <summary>
	/// Grows or shrinks the overlay pool, removing from the end, until it matches the number of
	/// text items; new overlays start unselected at 0.3 opacity and top-left aligned, so
	/// RenderTransform alone places them.
	/// </summary>
	private void UpdateOverlayCount ()
	{
		int nOverlayCount = this.m_ClonedItems.Count (MovieStudio.Classes.utils.IsThemeItemWithText);

		while (m_aOverlays.Count > nOverlayCount) {
			this.ImageContainerGrid.Children.Remove (this.m_aOverlays[this.m_aOverlays.Count - 1]);
			this.m_aOverlays.RemoveAt (this.m_aOverlays.Count - 1);
		}

		while (m_aOverlays.Count < nOverlayCount) {
			var item = new MovieStudio.Controls.EditableOverlay {
				HorizontalAlignment     = HorizontalAlignment.Left,
				VerticalAlignment       = VerticalAlignment.Top,
				Selected                = false,
				Opacity                 = 0.3
			};

			this.m_aOverlays.Add (item);
			this.ImageContainerGrid.Children.Add (item);
		}
	}

	/// <summary>
	/// Requires UpdateOverlayCount to have run after m_ClonedItems last changed, since overlays are
	/// indexed by the running text-item count. Example: a 1280x720 still in a 1000x800 control
	/// gives a ratio of 1.78 against 1.25, so scale = 1000/1280 = 0.78125 and offsetY = (800 -
	/// 562.5)/2 = 118.75; a box at (100, 50, 200x40) becomes 156.25x31.25 at (78.125, 157.8125).
	/// </summary>
	private void UpdateOverlaySizes ()
	{
		if (this.m_ActualVideoImageSize.Width <= 0 || this.m_ActualVideoImageSize.Height <= 0)
			return;

		/* handle overlays as used textboxes */
		int overlayCount = 0;
		for (int nCounter = 0; nCounter < m_ClonedItems.Count; nCounter++)
		{
			if (MovieStudio.Classes.utils.IsThemeItemWithText(m_ClonedItems[nCounter])) {
				MovieStudio.Interop.ItemData.ReferenceItemData item = m_ClonedItems[nCounter] as MovieStudio.Interop.ItemData.ReferenceItemData;
				// While an editor is open, the selected overlay follows its unsaved copy.
				if (m_ActualEditor != null && m_nSelectedItem >= 0 && nCounter == m_nSelectedItem) {
					item = m_ActualEditor.getModifiedItemData () as MovieStudio.Interop.ItemData.ReferenceItemData;
				}

				// Any text item that is not a ReferenceItemData ends the pass, leaving later
				// overlays where they were.
				if (item == null)
					return;

				MovieStudio.Interop.ItemData.MovieStudioRect r = MovieStudio.Interop.Utils.GetTextBoundingBox ((int)this.m_ActualVideoImageSize.Width, (int)this.m_ActualVideoImageSize.Height, item);

				double fOffsetX = 0, fOffsetY = 0;
				double fImageRatio = this.m_ActualVideoImageSize.Width / this.m_ActualVideoImageSize.Height;
				double fCanvasRatio = this.ActualWidth / this.ActualHeight;
				double fCanvasWidth  = this.ActualWidth;
				double fCanvasHeight = this.ActualHeight;
				double fOverlayScale;

				// Picture narrower than the control: bars left and right, scaled by height;
				// otherwise bars top and bottom, scaled by width.
				if (fImageRatio < fCanvasRatio)
				{
					double fTransformedCanvasWidth = fCanvasHeight * fImageRatio;
					fOffsetX = (fCanvasWidth - fTransformedCanvasWidth) / 2.0;
					fOverlayScale = this.ActualHeight / this.m_ActualVideoImageSize.Height;
				}
				else
				{
					double fTransformedCanvasHeight = fCanvasWidth / fImageRatio;
					fOffsetY = (fCanvasHeight - fTransformedCanvasHeight) / 2.0;
					fOverlayScale = this.ActualWidth / this.m_ActualVideoImageSize.Width;
				}


				m_aOverlays[overlayCount].ItemId = nCounter;
				m_aOverlays[overlayCount].Width = r.w * fOverlayScale;
				m_aOverlays[overlayCount].Height = r.h * fOverlayScale;

				m_aOverlays[overlayCount].RenderTransform = new TranslateTransform(r.x * fOverlayScale + fOffsetX, r.y * fOverlayScale + fOffsetY);

				overlayCount++;
			}
		}
	}

	/// <summary>
	/// Records the clicked overlay's index into m_ClonedItems and stops at the first overlay found.
	/// </summary>
	private HitTestResultBehavior CollectItemsCallback (HitTestResult result)
	{
		MovieStudio.Controls.EditableOverlay overlay = MovieStudio.Classes.utils.FindParentItem<MovieStudio.Controls.EditableOverlay> (result.VisualHit, this);

		if (overlay != null) {
			this.m_nSelectedItem = overlay.ItemId;

			return HitTestResultBehavior.Stop;
		}

		return HitTestResultBehavior.Continue;
	}

	/// <summary>
	/// Listeners get (item, false) only when asked and item is non-null; the still is re-rendered
	/// either way.
	/// </summary>
	private void HandleUpdateItem (MovieStudio.Interop.ItemData.ItemData item, bool bNotifierListeners)
	{
		if (bNotifierListeners && item != null)
		{
			if (this.OnItemChanged != null)
				this.OnItemChanged (item, false);
		}

		this.UpdatePreview ();
	}

    /// <summary>
    /// No-op when no editor is open.
    /// </summary>
    public void AddAllEmptyEffectsToItem(MovieStudio.Interop.ItemData.ItemData item) {
        if (m_ActualEditor == null)
            return;
        m_ActualEditor.AddAllEmptyEffectsToItem(item);
    }

    /// <summary>
    /// Called from the open editor. During looping playback it either asks listeners to reload
    /// (null, true) or pushes the edit into the running player; otherwise it re-renders the still,
    /// which shows the editor's modified copy.
    /// </summary>
    public void ItemChanged(bool bForceNewItemDatas)
	{

        if (this.m_ActualEditor != null)
		{
			if (LoopContent && !IsStopped) {
				if (bForceNewItemDatas) {
					if (this.OnItemChanged != null)
						this.OnItemChanged (null, true);
				} else {
					m_ActualEditor.DoLiveUpdate (Preview);
				}
			} else {
				this.HandleUpdateItem (null, false);
			}
		}
	}

	/// <summary>
	/// Stops playback first. On OK the modified item replaces the clone with the same UniqueId and
	/// listeners are told; if no clone matches, nothing is written. The editor is then closed, the
	/// still re-rendered, and the play mode latched by SetEditorMode reported.
	/// </summary>
	public void EndEdit (bool bEditOk)
	{
		if (this.m_ActualEditor != null)
		{
			this.Stop ();
			if (bEditOk)
			{
				MovieStudio.Interop.ItemData.ItemData item = this.m_ActualEditor.getModifiedItemData ();
				int nFoundidx = MovieStudio.Classes.utils.FindItemInList (item.UniqueId, m_ClonedItems);
				if (nFoundidx >= 0)
				{
					m_ClonedItems[nFoundidx] = item;
					HandleUpdateItem(item, true);
				}
            } else
			{

				MovieStudio.Classes.utils.FindItemInList (this.m_ActualEditor.getItemId (), m_ClonedItems);

				this.HandleUpdateItem (null, false);
			}
		}

		this.ClearEditItemHandlers ();
		this.UpdatePreview ();

		if (this.OnItemItemEditorClosed != null) {
			this.OnItemItemEditorClosed (this.m_LatchedPlayMode);
		}
	}

	/// <summary>
	/// Does nothing without an editor parent. Returns to normal mode, closes the editor and resets
	/// selection, setting m_nLastItemAtEditorMode to -1 so the next SetEditorMode is not skipped
	/// for a null or real item.
	/// </summary>
	private void ClearEditItemHandlers()
	{
		if (m_ItemEditorParent == null)
			return;

		this.m_Mode = VideoEditorMode.vem_Normal;

		SetActualEditor (null);

		this.m_nSelectedItem = -1;
		this.m_nLastSelectedItem = -1;
		this.m_nLastItemAtEditorMode = -1;
		this.UpdateOverlayCount ();

		foreach (MovieStudio.Controls.EditableOverlay element in m_aOverlays)
		{
			element.Selected = false;
		}
	}

	/// <summary>
	/// Returns true to go on and false when the user cancels. It asks only if the editor's copy
	/// differs from the stored clone by Compare: Yes stores the copy and notifies, No re-notifies
	/// the unchanged clone when an item was selected, Cancel returns false.
	/// </summary>
	private bool HandleAskUserForSaveOrCancel()
	{
		int nCurItemIdx = this.m_nLastSelectedItem;
		if (nCurItemIdx < 0 && this.m_ActualEditor == null && nCurItemIdx < this.m_ClonedItems.Count)
			return true;

		if (this.m_ActualEditor != null) {
			MovieStudio.Interop.ItemData.ItemData modifiedItem = this.m_ActualEditor.getModifiedItemData ();
			if (nCurItemIdx < 0) {
				// With no recorded selection, the edited item is found by its UniqueId instead.
				nCurItemIdx = MovieStudio.Classes.utils.FindItemInList (modifiedItem.UniqueId, m_ClonedItems);
			}

			if (nCurItemIdx < 0)
				return true;

			MovieStudio.Interop.ItemData.ItemData origItem = this.m_ClonedItems[nCurItemIdx];
			if (modifiedItem.Compare(origItem) != 0)
			{
				MessageBoxResult nAnswer = Dialogs.MessageDialog.Show(Ash_Lang2.Interop.Lang._("Moviestudio.Item.Changes.Text", "You have made changes to the current selected item. Would you like to apply them?"),
					Ash_Lang2.Interop.Lang._("Moviestudio.Item.Changes.Title", "Save changes?"),
					MessageBoxButton.YesNoCancel,
					MessageBoxImage.Question);
				
				if (nAnswer == MessageBoxResult.Yes)
				{
					this.m_ClonedItems[nCurItemIdx] = modifiedItem;
					HandleUpdateItem(this.m_ClonedItems[nCurItemIdx], true);
					return true;
				}
				else if (nAnswer == MessageBoxResult.No)
				{
					if (this.m_nLastSelectedItem >= 0)
					{
						HandleUpdateItem(this.m_ClonedItems[nCurItemIdx], true);
					}
					return true;
				} else
				{
					return false;
				}
			}
		}

		return true;
	}

	/// <summary>
	/// Hit-tests the click, closes a non-normal editor after the save prompt, then asks again when
	/// the selection moved away from a previous item. The selected overlay is highlighted, and an
	/// editor in the current mode is created only when the selection changed.
	/// </summary>
	private void VideoPreviewEx_PreviewMouseUp (object sender, MouseButtonEventArgs e)
	{
		this.m_nSelectedItem = -1;
		Point p = e.GetPosition ((UIElement)sender);

		VisualTreeHelper.HitTest (this,
		                          null,
		                          new HitTestResultCallback (CollectItemsCallback),
		                          new PointHitTestParameters (p));

		object overlay = null;

        if (this.m_Mode != VideoEditorMode.vem_Normal && this.m_ActualEditor != null)
        {
            if (!HandleAskUserForSaveOrCancel()) {
                return;
            }

            //leave edit mode
            this.SetActualEditor (null);
            this.m_Mode = VideoEditorMode.vem_Normal;

			foreach (MovieStudio.Controls.EditableOverlay element in m_aOverlays)
			{
				element.Selected = false;
			}
        } 

		if (this.m_nSelectedItem != this.m_nLastSelectedItem && this.m_nLastSelectedItem >= 0)
		{
			if (!HandleAskUserForSaveOrCancel())
			{
				// Cancel keeps the previous item selected and leaves the still and overlays
				// untouched.
				this.m_nSelectedItem = this.m_nLastSelectedItem;
				return;
			}
		}

		if (this.m_nSelectedItem >= 0)
		{
			overlay = this.m_aOverlays.FirstOrDefault (o => o.ItemId == this.m_nSelectedItem);
		}

		foreach (MovieStudio.Controls.EditableOverlay element in m_aOverlays)
		{
			element.Selected = (element == overlay);
		}

		if (this.m_nSelectedItem >= 0)
		{
			if (this.m_nLastSelectedItem != this.m_nSelectedItem)
			{
				this.SetActualEditor (MovieStudio.Classes.ItemEditorfactory.CreateItemEditor (m_Mode, m_ClonedItems[this.m_nSelectedItem], this));
				this.m_nLastSelectedItem = this.m_nSelectedItem;
			}
		} else
		{
			this.SetActualEditor (null);
			this.m_nLastSelectedItem = this.m_nSelectedItem;
		}

		this.UpdatePreview ();
	}

	/// <summary>
	/// Clones every item and shifts start times so the earliest is 0. Example: starts 12.0 and 15.5
	/// with fTime 14 give starts 0 and 3.5 and m_fDeltaTime 2. An empty list leaves the clones
	/// empty and the delta 0.
	/// </summary>
	private void HandleCloneItems (double fTime, List<MovieStudio.Interop.ItemData.ItemData> items)
	{
		this.m_ClonedItems.Clear ();
		this.m_fDeltaTime = 0;

		if (items.Count <= 0)
			return;

		// retrieve lowest start time
		double fMinStartTime = items[0].StartTime;
		foreach (var it in items)
		{
			if (fMinStartTime > it.StartTime)
			{
				fMinStartTime = it.StartTime;
			}

			this.m_ClonedItems.Add (it.Clone (false));
		}


		foreach (var it in this.m_ClonedItems)
		{
			it.StartTime -= fMinStartTime;
		}

		this.m_fDeltaTime = fTime - fMinStartTime;
	}

    /// <summary>
    /// Recovers when a non-normal mode has no editor: logs, empties the editor parent, hides the
    /// panel, resets selection and clears the cloned items, so the following render is empty.
    /// </summary>
    private void SecureCheckVideoMode() {
        if (m_Mode != VideoEditorMode.vem_Normal && this.m_ActualEditor == null) {
            log.Error("Video editor in wrong state");

            if (this.m_ItemEditorParent != null)
                this.m_ItemEditorParent.Children.Clear();
            MainWindow.Instance.m_mainWindowUserControl.HideEditorPanel();

            this.m_nSelectedItem = -1;
            this.m_nLastSelectedItem = -1;
            this.m_nLastItemAtEditorMode = -1;
            m_Mode = VideoEditorMode.vem_Normal;

            this.m_ClonedItems.Clear();
            this.UpdateOverlayCount();

            foreach (MovieStudio.Controls.EditableOverlay element in m_aOverlays)
            {
                element.Selected = false;
            }
        }
    }

	/// <summary>
	/// Saves the same item list and time offset the still was rendered from.
	/// </summary>
	private void SaveCurrentImage (object sender, RoutedEventArgs e)
	{
		List<MovieStudio.Interop.ItemData.ItemData> items = this.GetClonedItems();

		MovieStudio.Dialogs.SavePictureDialog dialog = new Dialogs.SavePictureDialog ();
        dialog.Execute (MainWindow.Instance, MainWindow.Instance.Settings.Is169, items, m_fDeltaTime);
	}

	/// <summary>
	/// Example for 16:9 with 1000x500: height 562.5 exceeds 500, so the result is 888.9x500; with
	/// 1000x600 it stays 1000x562.5.
	/// </summary>
	private void getWidthAndHeight (Size size, out double fWidth, out double fHeight)
	{
		fWidth = size.Width;
		fHeight = fWidth;

		if (MainWindow.Instance.Settings.Is169) {
			fHeight = fHeight * (9d / 16d);     // 1280x720
		}
		else {
			fHeight = fHeight * (3d / 4d);   // 1024x768
		}

		if (fHeight > size.Height) {
			if (MainWindow.Instance.Settings.Is169) {
				fWidth = (size.Height * 16d) / 9d;       // 1280x720
			} else {
				fWidth = (size.Height * 4d) / 3d;     // 1024x768
			};
			fHeight = size.Height;
		}
	}

	/// <summary>
	/// Runs the state check, renders the still at the fitted size and re-lays out overlays. The
	/// save button is disabled and collapsed when there are no items; only Grid_MouseEnter makes it
	/// visible again.
	/// </summary>
	private void UpdatePreview ()
	{
        SecureCheckVideoMode();

		List<MovieStudio.Interop.ItemData.ItemData> list = this.GetClonedItems ();

        this.saveToPictureBtn.IsEnabled = (list.Count > 0);
        if (!this.saveToPictureBtn.IsEnabled)
            this.saveToPictureBtn.Visibility = System.Windows.Visibility.Collapsed;

		double fVideoWidth, fVideoHeight;
		getWidthAndHeight (new Size (this.ActualWidth, this.ActualHeight), out fVideoWidth, out fVideoHeight);

		// The native picture is released by the using block after its bitmap is created; on a null
		// picture the previous image size is kept for overlay layout.
		using (MovieStudio.Interop.Video.VideoPicture pScreePict = MovieStudio.Interop.StillPreview.StillPreview.CreatePicture (list.ToArray (), this.m_fDeltaTime, fVideoWidth, fVideoHeight, true))
		{
			if (pScreePict != null)
			{
				this.m_ActualVideoImageSize = new Size(pScreePict.Width, pScreePict.Height);

				this.ImageContainer.Source = pScreePict.CreateBitmapSource ();
			} else
			{
				this.ImageContainer.Source = null;
			}
		}

		UpdateOverlaySizes ();

		// Every rebuild ends with a full collection and a wait for pending finalizers.
		GC.Collect ();
		GC.WaitForPendingFinalizers ();
	}

	/// <summary>
	/// Builds a fresh list: the editor's modified copy at the edited index and clones of all other
	/// non-null items. In editor mode the index comes from the editor's item id, otherwise from
	/// m_nSelectedItem.
	/// </summary>
	private List<MovieStudio.Interop.ItemData.ItemData> GetClonedItems ()
	{
		List<MovieStudio.Interop.ItemData.ItemData> items = new List<MovieStudio.Interop.ItemData.ItemData> ();

		int nActualItemForComare = this.m_nSelectedItem;
		if (this.m_Mode != VideoEditorMode.vem_Normal && this.m_ActualEditor != null)
		{
			nActualItemForComare = MovieStudio.Classes.utils.FindItemInList (this.m_ActualEditor.getItemId (), m_ClonedItems);
		}

		for (int nCounter = 0; nCounter < m_ClonedItems.Count; nCounter++)
		{
			if (nActualItemForComare == nCounter && this.m_ActualEditor != null)
			{
				items.Add (this.m_ActualEditor.getModifiedItemData ());
			} else
			{
				MovieStudio.Interop.ItemData.ItemData item = m_ClonedItems[nCounter];
				if (item != null)
				{
					items.Add (item.Clone (false));
				}
			}
		}

		return items;
	}

	/// <summary>
	/// Records the selected item's UniqueId, or the editor's item id in editor mode, so a following
	/// ShowImageAtTime can find it again in the new list; 0 means none.
	/// </summary>
	public void PrepareItemReselection ()
	{
		this.m_nItemPreselectionId = 0;

		if (this.m_Mode == VideoEditorMode.vem_Normal)
		{
			if (this.m_nSelectedItem >= 0)
			{
				this.m_nItemPreselectionId = m_ClonedItems[this.m_nSelectedItem].UniqueId;
			}
		} else if (this.m_ActualEditor != null)
		{
			this.m_nItemPreselectionId  = this.m_ActualEditor.getItemId ();
		}
	}

	public bool CheckItemSaved()
	{
		return HandleAskUserForSaveOrCancel ();
	}

	/// <summary>
	/// Clones must be rebuilt before the overlay count and the still, since both read
	/// m_ClonedItems. Normal mode without a pending reselection clears selection and closes the
	/// editor; with one, the id maps to its new index, or -1 if gone, and the editor stays; editor
	/// mode keeps the editor and drops any pending reselection.
	/// </summary>
	public void ShowImageAtTime (double fTime, List<MovieStudio.Interop.ItemData.ItemData> items, bool bForceItemReselection)
	{
		if (this.m_Mode == VideoEditorMode.vem_Normal)
		{
			if (this.m_nItemPreselectionId == 0)
			{
				this.m_nSelectedItem = -1; 
				ClearEditItemHandlers();
				HandleCloneItems (fTime, items);
				EnableViews (false, true);
				UpdateOverlayCount ();
				UpdatePreview ();
			} else
			{
				HandleCloneItems (fTime, items);

				this.m_nSelectedItem = MovieStudio.Classes.utils.FindItemInList (m_nItemPreselectionId, m_ClonedItems);
				this.m_nItemPreselectionId = 0;

				EnableViews (false, false);
				UpdateOverlayCount ();
				UpdatePreview ();
			}
		} else {
            m_nItemPreselectionId = 0;

            HandleCloneItems (fTime, items);
			EnableViews (false, false);
			UpdateOverlayCount ();
			UpdatePreview ();
		}
	}


	/// <summary>
	/// &amp;&amp; binds tighter than ||: true only when the mode matches and the item matches the
	/// one SetEditorMode recorded, with a null item matching 0. Example: the same mode but item 42
	/// when 17 was recorded gives false.
	/// </summary>
	public bool IsSameEditorMode (VideoEditorMode mode, MovieStudio.Interop.ItemData.ItemData selectedItem)
	{
		if (mode != this.m_Mode || (selectedItem != null && selectedItem.UniqueId != m_nLastItemAtEditorMode || selectedItem == null && m_nLastItemAtEditorMode != 0)) {
			return false;
		}

		return true;
	}

	/// <summary>
	/// Ignores a repeat of the current editor. The parent's children are replaced, and Init runs
	/// after the editor is in the tree; a null editor hides the panel even without a parent.
	/// </summary>
	private void SetActualEditor (MovieStudio.Controls.ItemEditControl editor)
	{
		if (m_ActualEditor == editor)
			return;

		this.m_ActualEditor = editor;
		if (this.OnItemEditorActivated != null)
			this.OnItemEditorActivated (editor != null);

		if (this.m_ItemEditorParent != null) {

			m_ItemEditorParent.Children.Clear ();
		}

		if (m_ActualEditor != null)
		{
			if (m_ItemEditorParent != null)
			{
				m_ItemEditorParent.Children.Add (m_ActualEditor);

				m_ActualEditor.Init ();

				MainWindow.Instance.m_mainWindowUserControl.ShowEditorPanel();
			}
		} else
		{
			MainWindow.Instance.m_mainWindowUserControl.HideEditorPanel();
		}
	}

	public VideoEditorMode GetEditorMode ()
	{
		return this.m_Mode;
	}

	/// <summary>
	/// Always returns true. The same mode with the same recorded item changes nothing. With an
	/// editor parent, the play mode is latched, the old editor closed and a new one opened for the
	/// item if it is in the list; without a parent only the mode and item id are recorded.
	/// </summary>
	public bool SetEditorMode (VideoEditorMode mode, MovieStudio.Interop.ItemData.ItemData selectedItem, VideoPlayMode modeAfterEdit)
	{
		if (this.m_Mode == mode)
		{
			if ((selectedItem == null && this.m_nLastItemAtEditorMode == 0)||
				(selectedItem != null && selectedItem.UniqueId == this.m_nLastItemAtEditorMode))
			{
				return true;
			}
		}

		if (this.m_ItemEditorParent != null)
		{
			this.m_LatchedPlayMode = (mode == VideoEditorMode.vem_Normal) ? VideoPlayMode.vpm_DontCare : modeAfterEdit;

			ClearEditItemHandlers ();
			if (selectedItem != null)
			{
				int selectedIdx = MovieStudio.Classes.utils.FindItemInList (selectedItem.UniqueId, m_ClonedItems);
				if (selectedIdx >= 0)
				{
					this.m_nSelectedItem = selectedIdx;
					this.SetActualEditor (MovieStudio.Classes.ItemEditorfactory.CreateItemEditor (mode, m_ClonedItems[selectedIdx], this));
				}
			}
		}

		this.m_Mode = mode;

		if (selectedItem != null)
		{
			this.m_nLastItemAtEditorMode = selectedItem.UniqueId;
		} else
		{
			this.m_nLastItemAtEditorMode = 0;
		}

		return true;
	}
  
	/// <summary>
	/// 0 means no selection; in editor mode the editor's item id is returned.
	/// </summary>
	public long GetSelectedItemId()
	{
		if (m_Mode == VideoEditorMode.vem_Normal) {
			if (m_nSelectedItem < 0)
				return 0;
			return m_ClonedItems[m_nSelectedItem].UniqueId;
		} else if (m_ActualEditor != null) {
			return m_ActualEditor.getItemId();
		}

		return 0;
	}

    /// <summary>
    /// Places the save button 5 px inside the image's top-left corner, translated into grid
    /// coordinates, only when Init enabled it and the still has items.
    /// </summary>
    private void Grid_MouseEnter(object sender, MouseEventArgs e)
    {
        if (m_bActivateSavePictureBtn && this.saveToPictureBtn.IsEnabled) {
            System.Windows.Point p = this.ImageContainer.TranslatePoint(new System.Windows.Point(5.0, 5.0), this.ImageContainerGrid);
			this.saveToPictureBtn.Margin = new System.Windows.Thickness(p.X, p.Y, 0.0, 0.0);
            this.saveToPictureBtn.Visibility = System.Windows.Visibility.Visible;
        } else {
            this.saveToPictureBtn.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    private void Grid_MouseLeave(object sender, MouseEventArgs e)
    {
        this.saveToPictureBtn.Visibility = System.Windows.Visibility.Collapsed;
    }
}
}
