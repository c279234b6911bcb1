/*
 * A resizable modal dialog that trims the start and end of one video item. HandleShowModal sets up
 * the preview and a bridge linking the timeline to the preview, play controls, volume and zoom
 * sliders. It switches the timeline to start/end mode, loads the item, subscribes to events,
 * registers shortcuts and then blocks in ShowModal. After the dialog closes, it writes a new start
 * and duration back to the video only when the user confirmed, and in every case it tears down the
 * preview and the bridge. Timeline events only refresh the position box. Shortcuts and skip
 * buttons step the timeline by 1 or 15 frames.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MovieStudio.Classes;
using MovieStudio.Dialogs;
using MovieStudio.TimelinePanel;
using MovieStudio.TimelinePanel.Events;
using MovieStudio.Classes.TimelineBridges;
using MovieStudio.Interop.ItemData;
using MovieStudio.Controls;

namespace MovieStudio
{
   /// <summary>
  /// Interaction logic for ItemCuttingStartEndDialog.xaml
  /// </summary>
  public partial class ItemCuttingStartEndDialog : BaseWindow
  {
    public ItemCuttingStartEndDialog()
    {
      InitializeComponent();
      this.HelpTopic = GlobalDefines.HelpIDCuttingStartEndWindow;
      this.TopMovableArea = 50;
      this.Resizable = true;
      this.ResizeBorderSize = 8;
      this.Loaded += new RoutedEventHandler(ItemCuttingStartEndDialog_Loaded);
    }

    void ItemCuttingStartEndDialog_Loaded(object sender, RoutedEventArgs e)
    {
      this.title.Data.Title = Ash_Lang2.Interop.Lang._("MovieStudio.ItemCuttingStartEndDialog.Header.Title", "Cut start / end of movie");
      this.title.Data.Description = Ash_Lang2.Interop.Lang._("MovieStudio.ItemCuttingStartEndDialog.Header.Description", "Please select the start and end of your movie by dragging the markings");
      // This runs on Loaded, which happens once ShowModal shows the window, so the item set in
      // HandleShowModal is already on the timeline when zoom is fitted.
      this.CuttingTimelinePanel.ZoomToFit( 1 );
      this.TimestampStackPanel.Label = Ash_Lang2.Interop.Lang._("MovieStudio.ItemCutingStartEndDialog.PositionLabel", "Position:");
      this.TimestampStackPanel.GotoButtonToolTip = Ash_Lang2.Interop.Lang._("MovieStudio.ItemSplittingDialog.SkipToTime", "Skip to timestamp");
    }

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();
      // Template parts may be absent, so each button is checked for null before its caption is
      // set.
      if ( this.m_okButton != null )
        this.m_okButton.Content = Ash_Lang2.Interop.Lang._("MovieStudio.ItemCutingStartEndDialog.CutVideo", "Cut video");
      if ( this.m_cancelButton != null )
        this.m_cancelButton.Content = Ash_Lang2.Interop.Lang._("MovieStudio.ItemCutingStartEndDialog.Abort", "Abort");
    }

    /// <summary>
    /// Holds itemData.StartTime from before the timeline receives the item; on confirmation it is
    /// written back, so that only the video's start and duration change.
    /// </summary>
    double m_OldStartTime;

    /// <summary>
    /// Returns false at once, without showing anything, for items that are not video; otherwise it
    /// returns true only when the dialog closed with a true result.
    /// </summary>
    public bool HandleShowModal( ItemData itemData, double fTimeOnItem )
    {
      VideoItemData vid = itemData as VideoItemData;
      if ( vid == null)
        return false;
      this.VideoPreview.Init( vid.URI, MainWindow.Instance.GetPreviewSkinPathUri(), MainWindow.Instance.GetEffectsBaseFolder() );
      // Kept in a local variable that stays alive through the modal loop and is released after it.
      var TimelineBridge = new TimelinePreviewCuttingBridge(
        vid, this.CuttingTimelinePanel,
        this.VideoPreview, this.playSkipCtrl,
        this.volumeSlider,
        this.zoomSlider );

      // The start/end mode is set before the item is loaded into the timeline.
      this.CuttingTimelinePanel.SetMode( AdvCuttingTimelinePanel.CuttingMode.md_StartEnd );

      // The cursor position passed to SetItem below is the clicked offset plus the video's start;
      // e.g. a clip trimmed to start at 12 s, opened 3 s into the item, places the cursor at 15 s.
      m_OldStartTime = itemData.StartTime;

      // recalculate item data
      this.CuttingTimelinePanel.SetItem( TimelineItemFactory.CreateItemFromItemData( itemData, false ), fTimeOnItem + vid.VideoStartTime );

      this.CuttingTimelinePanel.OnSkipToTime += new EventHandler<SkipToTimeEventArgs>(cuttingTimelinePanel_OnSkipToTime);
      this.CuttingTimelinePanel.OnCursorPositionChanged += new EventHandler<CuttingPositionChangedEventArgs>(cuttingTimelinePanel_OnCursorPositionChanged);
      this.CuttingTimelinePanel.OnSelectedControlChanged += new EventHandler<SelectedCutControlChangedEventArgs>(CuttingTimelinePanel_OnSelectedControlChanged);

      InitShortCuts();

      // Blocks until the dialog closes; everything below runs afterwards.
      ShowModal( MainWindow.Instance );
      this.VideoPreview.Stop();
      if ( this.DialogResult == true )
      {
        // With start 4.0 and end 10.5 on the timeline, the video gets VideoStartTime 4.0 and
        // Duration 6.5.
        vid.VideoStartTime = CuttingTimelinePanel.VideoStartTime;
        vid.Duration = CuttingTimelinePanel.VideoEndTime - CuttingTimelinePanel.VideoStartTime;
        itemData.StartTime = m_OldStartTime;
      }
      // The preview and bridge are released whether the user confirmed or aborted.
      this.VideoPreview.Deinit();
      TimelineBridge.ReleaseEvents();
      TimelineBridge = null;

      // DialogResult is a nullable bool, so a window closed without a result counts as false.
      return this.DialogResult == true;
    }

    private void CuttingTimelinePanel_OnSelectedControlChanged(object sender, SelectedCutControlChangedEventArgs e)
    {
      this.TimestampStackPanel.HandleUpdateTimes( e.Time, false );
    }

    #region Shortcut


    private void InitShortCuts()
    {
      AddShortCut( new KeyGesture( Key.Right ), "Right" );
      AddShortCut( new KeyGesture( Key.Left ), "Left" );
      AddShortCut( new KeyGesture( Key.Space ), "Space" );
      AddShortCut( new KeyGesture( Key.Up ), "Up" );
      AddShortCut( new KeyGesture( Key.Down ), "Down" );
      AddShortCut( new KeyGesture( Key.Tab ), "Tab" );
    }



    /// <summary>
    /// Unlike the cutting panel, there is no focus or registration check here, and every listed
    /// command, Tab and Space included, reports true.
    /// </summary>
    protected override bool doExecuteShortCut( string sCommand )
    {
      switch ( sCommand )
      {
        case "Right":
          this.CuttingTimelinePanel.SkipXFrames( +1, true );
          break;
        case "Left":
          this.CuttingTimelinePanel.SkipXFrames( -1, true );
          break;
        case "Tab":
          this.CuttingTimelinePanel.SelectNextCursor();
          break;
        case "Space":
          this.playSkipCtrl.EmulateClick( PlaySkipControl.ClickActions.PlayPause );
          break;
        case "Up":
          this.CuttingTimelinePanel.SkipXFrames( +15, true );
          break;
        case "Down":
          this.CuttingTimelinePanel.SkipXFrames( -15, true );
          break;
        default:
          return base.doExecuteShortCut( sCommand );
      }
      return true;
    }

    #endregion

    #region Skip Controller
    private void playSkipCtrl_Clicked( object sender, PlaySkipControl.OnClickedEventArgs e )
    {
      // Only the four skip actions move the timeline; other actions have no effect here.
      if ( e.ClickAction == PlaySkipControl.ClickActions.None )
        return;
      switch ( e.ClickAction )
      {
        case PlaySkipControl.ClickActions.Skip1_Backward:
          this.CuttingTimelinePanel.SkipXFrames( -1, true );
          break;
        case PlaySkipControl.ClickActions.Skip1_Forward:
          this.CuttingTimelinePanel.SkipXFrames( +1, true );
          break;
        case PlaySkipControl.ClickActions.Skip15_Backward:
          this.CuttingTimelinePanel.SkipXFrames( -15, true );
          break;
        case PlaySkipControl.ClickActions.Skip15_Forward:
          this.CuttingTimelinePanel.SkipXFrames( +15, true );
          break;
      }
    }

    #endregion

    private void Goto_Click(object sender, EventArgs e)
    {
      // Moves the timeline to the time typed into the position box.
      double nTime = this.TimestampStackPanel.Timestamp;
      this.CuttingTimelinePanel.GotoTime( nTime );
    }

    private void cuttingTimelinePanel_OnSkipToTime(object sender, SkipToTimeEventArgs e)
    {
      this.TimestampStackPanel.HandleUpdateTimes( e.Time, false );
    }

    private void cuttingTimelinePanel_OnCursorPositionChanged(object sender, CuttingPositionChangedEventArgs e)
    {
      // Refreshes the position box and enables or disables play/pause according to whether playing
      // is possible at the new cursor.
      this.TimestampStackPanel.HandleUpdateTimes( e.Position, false );
      this.playSkipCtrl.SetPlayPauseEnabled( e.CanPlay );
    }


    private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      // Below 780 pixels the play/skip control is shifted left by the shortfall, so at 700 it
      // moves by -80; at 780 or wider it is not shifted.
      if ( e.NewSize.Width < 780 )
      {
        this.playSkipCtrl.RenderTransform = new TranslateTransform( e.NewSize.Width - 780, 0 );
      }
      else
      {
        this.playSkipCtrl.RenderTransform = new TranslateTransform( 0, 0 );
      }
      // The position label shows only at 820 pixels or wider, so at 800 there is no shift and no
      // label.
      this.TimestampStackPanel.DisplayLabel = e.NewSize.Width >= 820;
    }


  }
}
