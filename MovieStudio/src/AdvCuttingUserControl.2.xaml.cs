/*
 * A cutting panel for one video item that combines a video preview, a cutting timeline, play/skip
 * buttons, a position box and four duration labels. Init must run before use: it starts the
 * preview, builds a bridge that ties the timeline to the preview, play controls, volume and zoom
 * sliders, subscribes to four timeline events and loads the item. Every timeline event except the
 * cut-list change ends in HandleUpdateTimes, which refreshes the position box and the duration
 * labels. Cut-list changes are passed on to the host through OnCuttingsChanged. DeInit undoes Init
 * and clears the bridge, so a second call does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using MovieStudio.Classes;
using MovieStudio.Classes.TimelineBridges;
using MovieStudio.Interop.ItemData;
using MovieStudio.TimelinePanel;
using MovieStudio.TimelinePanel.Events;
using MovieStudio.Classes.Events;
using MovieStudio.Controls;

namespace MovieStudio
{
  public partial class AdvCuttingUserControl : BaseUserControl
  {
    #region Constructors and Member Variables
    /// <summary>
    /// Created in Init and set back to null in DeInit; null means "not initialised", which DeInit
    /// and Stop both check before touching it.
    /// </summary>
    private TimelinePreviewCuttingBridge m_TimelineBridge;

    public AdvCuttingUserControl()
    {
      InitializeComponent();
      this.Loaded += new RoutedEventHandler(AdvCuttingUserControl_Loaded);
      // Mouse.OverrideCursor applies to the whole application, so clearing it here keeps any
      // override from staying in effect after the pointer leaves this control.
      this.MouseLeave += new MouseEventHandler(AdvCuttingUserControl_MouseLeave);
    }

    void AdvCuttingUserControl_Loaded(object sender, RoutedEventArgs e)
    {
      this.TimestampStackPanel.Label = Ash_Lang2.Interop.Lang._("MovieStudio.AdvCuttigUserControl.PositionLabel", "Position:");
      this.TimestampStackPanel.GotoButtonToolTip = Ash_Lang2.Interop.Lang._("MovieStudio.AdvCuttigUserControl.SkipToTime", "Skip to timestamp");
    }

    void AdvCuttingUserControl_MouseLeave(object sender, MouseEventArgs e)
    {
      Mouse.OverrideCursor = null;
    }
    #endregion

    #region Init & Deinit

    public void Init( VideoItemData itemData )
    {
      // The preview gets the item's URI plus the skin and effects folders from the main window,
      // and is started before the bridge that receives it is built.
      this.VideoPreview.Init( itemData.URI, MainWindow.Instance.GetPreviewSkinPathUri(), MainWindow.Instance.GetEffectsBaseFolder() );
      m_TimelineBridge = new TimelinePreviewCuttingBridge( itemData, this.cuttingTimelinePanel, this.VideoPreview, this.playSkipCtrl, this.volumeSlider, this.zoomSlider );

      // Each subscription here has a matching removal in DeInit; calling Init again without DeInit
      // in between would add every handler a second time.
      this.cuttingTimelinePanel.OnSkipToTime += new EventHandler<SkipToTimeEventArgs>(cuttingTimelinePanel_OnSkipToTime);
      this.cuttingTimelinePanel.OnCursorPositionChanged += new EventHandler<CuttingPositionChangedEventArgs>(cuttingTimelinePanel_OnCursorPositionChanged);
      this.cuttingTimelinePanel.OnSelectedControlChanged += new EventHandler<SelectedCutControlChangedEventArgs>(cuttingTimelinePanel_OnSelectedControlChanged);
      this.cuttingTimelinePanel.OnCuttingsChanged += new EventHandler( cuttingTimelinePanel_OnCuttingsChanged );

      // The time argument is 0 here, whereas the start/end dialog passes a playback position in
      // this place.
      this.cuttingTimelinePanel.SetItem( TimelineItemFactory.CreateItemFromItemData( itemData, false ), 0 );
      // Stays disabled until the first cursor-position event reports that a new cut is visible and
      // possible.
      this.btnNewCut.IsEnabled = false;
    }

    public void DeInit()
    {
      // Returns early when Init never ran or DeInit already ran, because the bridge is null in
      // both cases.
      if ( m_TimelineBridge == null)
        return;
      // Removing a newly created delegate works because delegate equality compares target and
      // method, so it matches the one added in Init.
      this.cuttingTimelinePanel.OnSkipToTime -= new EventHandler<SkipToTimeEventArgs>(cuttingTimelinePanel_OnSkipToTime);
      this.cuttingTimelinePanel.OnCursorPositionChanged -= new EventHandler<CuttingPositionChangedEventArgs>(cuttingTimelinePanel_OnCursorPositionChanged);
      this.cuttingTimelinePanel.OnSelectedControlChanged -= new EventHandler<SelectedCutControlChangedEventArgs>(cuttingTimelinePanel_OnSelectedControlChanged);
      this.cuttingTimelinePanel.OnCuttingsChanged -= new EventHandler(cuttingTimelinePanel_OnCuttingsChanged);

      // The bridge is stopped and its events released before the preview it drives is stopped and
      // deinitialised.
      m_TimelineBridge.Stop();
      m_TimelineBridge.ReleaseEvents();

      this.VideoPreview.Stop();
      this.VideoPreview.Deinit();
      m_TimelineBridge = null;
    }

    /// <summary>
    /// Stops the bridge but keeps everything wired up; does nothing when Init has not run.
    /// </summary>
    public void Stop()
    {
      if ( m_TimelineBridge != null )
      {
        m_TimelineBridge.Stop();
      }
    }
    #endregion

    #region events
    /// <summary>
    /// Re-raised with this control as sender whenever the timeline reports that its cuts changed.
    /// </summary>
    public event EventHandler OnCuttingsChanged;

    private void cuttingTimelinePanel_OnCuttingsChanged(object sender, EventArgs e)
    {
      if (OnCuttingsChanged != null)
        OnCuttingsChanged( this, e );
    }

    private void cuttingTimelinePanel_OnSelectedControlChanged(object sender, SelectedCutControlChangedEventArgs e)
    {
      HandleUpdateTimes( e.Time );
    }

    private void cuttingTimelinePanel_OnCursorPositionChanged(object sender, CuttingPositionChangedEventArgs e)
    {

      // Both flags must be true, so the button turns off as soon as either one is false.
      this.btnNewCut.IsEnabled = e.IsCutVisible && e.NewCutIsPossible;
      this.playSkipCtrl.SetPlayPauseEnabled( e.CanPlay );
      HandleUpdateTimes( e.Position );
    }
    #endregion

    #region ShortCut Handling

    /// <summary>
    /// The command names registered here are the strings that doExecuteShortCut switches on.
    /// </summary>
    protected override void doInitShortCuts()
    {
      AddShortCut( new KeyGesture( Key.Space ), "Space" );
      AddShortCut( new KeyGesture( Key.Right ), "Right" );
      AddShortCut( new KeyGesture( Key.Left ), "Left" );
      AddShortCut( new KeyGesture( Key.Up ), "Up" );
      AddShortCut( new KeyGesture( Key.Down ), "Down" );
      AddShortCut( new KeyGesture( Key.Tab ), "Tab" );
    }

    /// <summary>
    /// A command is refused when it is not registered or when keyboard focus is outside the
    /// timeline panel, so the arrow keys, Tab and Space act only while the timeline has focus.
    /// </summary>
    private bool IsCommandCurrentlyDenied( string sCommand)
    {
      return !isRegisteredShortCutCommand( sCommand ) ||
              !this.cuttingTimelinePanel.IsKeyboardFocusWithin;
    }


    protected override bool doExecuteShortCut( string sCommand )
    {
      // Returning false reports the key as not handled.
      if ( IsCommandCurrentlyDenied ( sCommand ) )
        return false;
      // Tab and Space run their action but leave this false, so the method reports them as not
      // handled; the arrow keys set it to true.
      bool bHandled = false;
      switch ( sCommand )
      {
        case "Right":
          this.cuttingTimelinePanel.SkipXFrames( +1, true );
          bHandled = true;
          break;
        case "Left":
          this.cuttingTimelinePanel.SkipXFrames( -1, true );
          bHandled = true;
          break;
        case "Tab":
          this.cuttingTimelinePanel.SelectNextCursor();
          break;
        case "Up":
          this.cuttingTimelinePanel.SkipXFrames( +15, true );
          bHandled = true;
          break;
        case "Down":
          this.cuttingTimelinePanel.SkipXFrames( -15, true );
          bHandled = true;
          break;
        case "Space":
          this.playSkipCtrl.EmulateClick( PlaySkipControl.ClickActions.PlayPause );
          break;
        default:
          // Commands this control does not know go to the base class.
          return base.doExecuteShortCut( sCommand );
      }
      return bHandled;
    }
    #endregion

    #region Skip Controller
    /// <summary>
    /// Only the four skip actions are acted on here; any other action, such as PlayPause, passes
    /// through the switch without effect.
    /// </summary>
    private void playSkipCtrl_Clicked(object sender, PlaySkipControl.OnClickedEventArgs e)
    {
      if ( e.ClickAction == PlaySkipControl.ClickActions.None )
        return;
      switch ( e.ClickAction )
      {
        case PlaySkipControl.ClickActions.Skip1_Backward:
          this.cuttingTimelinePanel.SkipXFrames( -1, true );
          break;
        case PlaySkipControl.ClickActions.Skip1_Forward:
          this.cuttingTimelinePanel.SkipXFrames( +1, true );
          break;
        case PlaySkipControl.ClickActions.Skip15_Backward:
          this.cuttingTimelinePanel.SkipXFrames( -15, true );
          break;
        case PlaySkipControl.ClickActions.Skip15_Forward:
          this.cuttingTimelinePanel.SkipXFrames( +15, true );
          break;
      }
    }

    #endregion

    #region Start- and Endtime Slider
    private void StartTime_Click( object sender, RoutedEventArgs e )
    {
      // The start-time button moves the selection to the previous cursor, and the end-time button
      // moves it to the next cursor.
      this.cuttingTimelinePanel.SelectPrevCursor();
    }

    private void NewCut_Click(object sender, RoutedEventArgs e)
    {
      this.cuttingTimelinePanel.AutoInsertNewCut();
    }

    private void Endtime_Click( object sender, RoutedEventArgs e )
    {
      this.cuttingTimelinePanel.SelectNextCursor();
    }
    #endregion

    private void Goto_Click(object sender, EventArgs e)
    {
      // Reads the time typed into the position box and moves the timeline there.
      double nTime = this.TimestampStackPanel.Timestamp;
      this.cuttingTimelinePanel.GotoTime( nTime );
    }

    /// <summary>
    /// Puts the given time into the position box, then reads the current totals from the timeline
    /// and formats them into the four labels: original length, selected cut, total cut time and
    /// remaining time.
    /// </summary>
    private void HandleUpdateTimes( double fTime )
    {
      this.TimestampStackPanel.HandleUpdateTimes( fTime, false );
      var timesStruct = this.cuttingTimelinePanel.GetTimesStruct();
      this.tb1.Text = utils.FormatTimeString( timesStruct.fOriginalMovieTime );
      this.tb2.Text = utils.FormatTimeString( timesStruct.fSelectedCutTime );
      this.tb3.Text = utils.FormatTimeString( timesStruct.fTotalCuttingTime );
      this.tb4.Text = utils.FormatTimeString( timesStruct.fRemainingMovieTime );
    }

    private void cuttingTimelinePanel_OnSkipToTime(object sender, SkipToTimeEventArgs e)
    {
      this.HandleUpdateTimes( e.Time );
    }

    private void m_TimelineBridge_OnPlayTimeChanged( double fTime)
    {
      HandleUpdateTimes( fTime );
    }

    #region Remove Selected Cut

    private void btnRemove_Click(object sender, RoutedEventArgs e)
    {
      this.cuttingTimelinePanel.RemoveSelectedCut();
    }
    #endregion

    private void middleControlsGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      // Height-only changes are ignored.
      if ( e.WidthChanged )
      {
        // At 930 pixels or wider, column 3 gets 0.5 star and the tag is cleared; at, for example,
        // 900 pixels it gets 0.8 star and the tag "HideContent".
        if ( e.NewSize.Width >= 930 )
        {
          this.middleControlsGrid.ColumnDefinitions[3].Width = new System.Windows.GridLength( 0.5 , GridUnitType.Star );
          this.btnNewCut.Tag = null;
        }
        else
        {
          this.middleControlsGrid.ColumnDefinitions[3].Width = new System.Windows.GridLength( 0.8, GridUnitType.Star );
          this.btnNewCut.Tag = "HideContent";
        }
      }
    }

  }
}
