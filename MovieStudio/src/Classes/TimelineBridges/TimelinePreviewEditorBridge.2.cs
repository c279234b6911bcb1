using System;
using System.Windows.Controls;
using System.Windows.Threading;

using MovieStudio.Interfaces;
using MovieStudio.Controls;
using MovieStudio.Interop.ItemData;


namespace MovieStudio.Classes.TimelineBridges
{
    //
    //	TimelinePreviewEditorBridge
    //
    //	This class takes care of the communication between the timeline, the preview window and the editor.
    //
    internal class TimelinePreviewEditorBridge
    {
		#region delegates

        public delegate void PlayTimeChanged( double fTime );
        public event PlayTimeChanged OnPlayTimeChanged;

        public delegate void SkippingAllowedChanged( bool bAllowed );
        public event SkippingAllowedChanged OnSkippingAllowedChanged;

        public delegate void PlayStateChanged( bool bPlaying, bool bEditorActive );
        public event PlayStateChanged OnPlayStateChanged;

		#endregion


		#region public methods

        /// <summary>
        /// Wires the timeline, preview, play/skip control and both sliders together; every handler
        /// needs the preview and timeline, so none of them may be null here.
        /// </summary>
        public TimelinePreviewEditorBridge( ITimelinePanel timelinePanel, VideoPreviewEx preview
                                        ,   PlaySkipControl playSkipCtrl
                                        ,	Slider volumeSlider, Slider zoomSlider )
        {
            m_Timer = new DispatcherTimer();
            m_LastItems = new System.Collections.Generic.Dictionary<long, bool>();
            m_bItemEditorActive = false;

            m_Preview = preview;
            m_Timeline = timelinePanel;
            m_playSkipCtrl = playSkipCtrl;
            m_volumeSlider = volumeSlider;
            m_zoomSlider = zoomSlider;

            m_fScale = 1.0;

            // Cursor moves from the timeline drive the preview; a cursor move stops playback and
            // reloads the items under the new position.
            m_Timeline.OnCursorPositionChanged += m_Timeline_OnCursorPositionChanged;
            m_Timeline.OnUpdateChanged += m_Timeline_OnUpdateChanged;

            if (m_Timeline is IZoomableTimelinePanel)
            {
                (m_Timeline as IZoomableTimelinePanel).OnZoomChanged += m_Timeline_OnZoomChanged;
            }

            m_volumeSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>( m_volumeSlider_ValueChanged );
            
            // The zoom slider binds to the timeline through this data context, so the bridge never
            // handles zoom values itself and only reacts to OnZoomChanged.
            m_zoomSlider.DataContext = timelinePanel;	//	enables the zoom slider to access and modify the zoom

            m_volumeSlider.Maximum = 1.0;
            m_volumeSlider.SmallChange = 0.05;
            m_volumeSlider.LargeChange = 0.1;

            m_zoomSlider.Maximum = 1.0;
            m_zoomSlider.SmallChange = 0.01;
            m_zoomSlider.LargeChange = 0.1;

            m_Preview.OnItemChanged += m_Preview_OnItemChanged;
            m_Preview.OnItemEditorActivated += m_Preview_OnItemEditorActivated;
            m_Preview.OnPlayerStopped += m_Preview_OnPlayerStopped;

            m_playSkipCtrl.OnClicked += new MovieStudio.Controls.PlaySkipControl.ClickedEventHandler( m_playSkipCtrl_OnClicked );

            UpdateButtonStates();

            // -1 marks "no timestamp seen yet", so the first UpdateItemsAtTimeStamp call never
            // counts as a repeat of the last one.
            m_fLastTimeStamp = -1.0;
            // The interval has to be set before the Tick handler is attached and before anything
            // starts the timer.
            RecalcTimerValue( false );

            m_Timer.Tick += new EventHandler( timer_Tick );
        }

        /// <summary>
        /// The finalizer only stops the timer and drops references; it unhooks the volume slider
        /// only and leaves the timeline and preview subscriptions in place.
        /// </summary>
        ~TimelinePreviewEditorBridge()
        {
            if (m_Timer != null)
            {
                m_Timer.Stop();
            }
            m_Timer = null;

            m_zoomSlider = null;
            if (m_volumeSlider != null)
            {
                m_volumeSlider.ValueChanged -= new System.Windows.RoutedPropertyChangedEventHandler<double>(m_volumeSlider_ValueChanged);
            }
            m_volumeSlider = null;
            m_playSkipCtrl = null;
            m_Timeline = null;
            m_Preview = null;
            m_LastItems = null;
        }

        /// <summary>
        /// Unhooks the slider, play control, timeline and preview and drops the timer; any later
        /// call that uses m_Timer without a null check will fail.
        /// </summary>
        public void ReleaseEvents()
        {
            if (m_Timer != null)
            {
                m_Timer.Stop();
                m_Timer = null;
            }

            if (m_volumeSlider != null)
            {
                m_volumeSlider.ValueChanged -= new System.Windows.RoutedPropertyChangedEventHandler<double>(m_volumeSlider_ValueChanged);
                m_volumeSlider = null;
            }

            if (m_playSkipCtrl != null)
            {
                m_playSkipCtrl.OnClicked -= new MovieStudio.Controls.PlaySkipControl.ClickedEventHandler(m_playSkipCtrl_OnClicked);
                m_playSkipCtrl = null;
            }

            if (m_Timeline != null)
            {
                m_Timeline.OnCursorPositionChanged -= m_Timeline_OnCursorPositionChanged;
                m_Timeline.OnUpdateChanged -= m_Timeline_OnUpdateChanged;
                if (m_Timeline is IZoomableTimelinePanel)
                {
                    (m_Timeline as IZoomableTimelinePanel).OnZoomChanged -= m_Timeline_OnZoomChanged;
                }
            }

            if (m_Preview != null)
            {
                m_Preview.OnItemChanged -= m_Preview_OnItemChanged;
                m_Preview.OnItemEditorActivated -= m_Preview_OnItemEditorActivated;
                m_Preview.OnPlayerStopped -= m_Preview_OnPlayerStopped;
            }
        }

        public void Stop()
        {
            if (m_Preview == null)
                return;

            // The timer must stop before the cursor is moved, or a pending tick could set the
            // cursor again from the old play time.
            m_Timer.Stop();

            double fTimeToSet = m_Preview.GetPlayTime();
            // Moves the timeline cursor to the place where playback stopped, passing null as the
            // sender, so the same path as a user cursor move reloads the preview there.
            m_Timeline.SetCursorPosition( fTimeToSet, false );
            m_Timeline_OnCursorPositionChanged( null, new TimelinePanel.Events.PositionChangedEventArgs( fTimeToSet, true ) );
            
            m_Preview.Stop();

            UpdateButtonStates();
        }

        void m_Preview_OnPlayerStopped()
        {
            UpdateButtonStates();
        }

        ///<summary>
        ///	Is the method to check if the preview or editor mode can be started without problems.
        ///
        ///	Checks if the not saved item can be saved and if the given SelectedItem is found under the cursor
        ///
        /// PARAMS : NAME               TYPE        DESCRIPTION
        ///     [in]    Mode            VideoPreviewEx.VideoEditorMode      Indicates for which purpose it is checked. With this mode other small checks are made, too.
        ///     [in]    SelectedItem    ItemData.ItemData			        The ItemData of the item that should be edited
        ///     [in]    fTimeOnItem     double                              The cursor position on the item, relative to its start time. A negative value or one bigger than the duration lets the cursor jump onto the item.
        ///
        ///	@return		bool	true		- if mode is allowed
        ///					    false		- if mode is denied ( editor is active and item was not saved, for example )
        /// </summary>
        public bool CheckForItemActionAllowed( VideoPreviewEx.VideoEditorMode Mode, ItemData SelectedItem, double fTimeOnItem )
        {
            // Returns false when the preview is gone, so callers treat a released bridge as
            // "action denied".
            if (m_Preview == null)
                return false;

            // Asking again for the mode that is already active always succeeds, with no stop, no
            // save check and no cursor move.
            if (m_Preview.IsSameEditorMode( Mode, SelectedItem ) == true)
                return true;

            if (m_Preview.IsPlaying)
            {
                m_Preview.Stop();
                UpdateButtonStates();
            }

            if (m_Preview.CheckItemSaved() == true)
            {
                if (SelectedItem != null)
                {
                    // An out-of-range offset means the caller gave no usable position. Example: an
                    // item at 10 s lasting 3 s puts the cursor at min(15, 13) = 13.
                    if ((fTimeOnItem < 0)
                    ||  (fTimeOnItem > SelectedItem.Duration))
                    {
                        //	the excact timestamp is given ( should be only used if the cursorposition is bigger than the duration )
                        //	let the cursro jump to the item
                        double fNewCursorPos = Math.Min( SelectedItem.StartTime + 5.0, SelectedItem.EndTime );
                        m_Timeline.SetCursorPosition( fNewCursorPos, false );

                        //	Update the preview window
                        UpdateItemsAtTimeStamp( fNewCursorPos, m_Timeline.GetItemsAtTimestamp( fNewCursorPos ), false );
                        return true;
                    }
                }

                if (SelectedItem != null)
                {
                    //	check if the cursor is off the item
                    double fCursorPos = m_Timeline.GetCursorPosition();
                    // fTimeOnItem is relative to the item, so 2.0 on an item that starts at 10 s
                    // gives 12 s on the timeline.
                    double fItemSelectedTime = SelectedItem.StartTime + fTimeOnItem;

                    if (utils.IsDoubleNotEqual( fCursorPos, fItemSelectedTime ))
                    {
                        //	if so, set the cursorpos on the edited item - help the player a little
                        m_Timeline.SetCursorPosition( fItemSelectedTime, false );
                    }
                    UpdateItemsAtTimeStamp( fItemSelectedTime, m_Timeline.GetItemsAtTimestamp( fItemSelectedTime ), false );
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// With no preview this reports success, unlike CheckForItemActionAllowed, which denies.
        /// </summary>
        public bool SetEditorMode( VideoPreviewEx.VideoEditorMode Mode, ItemData SelectedItem )
        {
            if (m_Preview == null)
            {
                return true;
            }
            return m_Preview.SetEditorMode( Mode, SelectedItem );
        }
		#endregion



		#region event handling methods
        
        void m_volumeSlider_ValueChanged( object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e )
        {
            //	send the event to the preview
            if (m_Preview != null)
            {
                m_Preview.Volume = e.NewValue;
            }

            //	set keyboard focus on the timeline after volume adjustment by slider
            if (m_Timeline != null && m_Timeline is System.Windows.UIElement)
            {
                (m_Timeline as System.Windows.UIElement).Focus();
            }
        }

        void m_Preview_OnItemEditorActivated( bool bActivated )
        {
            m_bItemEditorActive = bActivated;

            if (m_Timeline == null)
            {
                return;
            }

            // Items must not be dragged on the timeline while the editor is open, because the
            // edited item would move under the editor.
            m_Timeline.SetDraggingAllowed( !bActivated );

            UpdateButtonStates();
        }

        void m_Preview_OnItemChanged( ItemData item )
        {
            if (m_Timeline != null)
            {
                m_Timeline.UpdateItemData( item );
            }
        }

        void m_playSkipCtrl_OnClicked( object sender, PlaySkipControl.OnClickedEventArgs e )
        {
            // Only Play clicks are handled here; the same button toggles between play and stop.
            if( e.ClickAction	!= PlaySkipControl.eClickAction.Play )
                return;

            if (m_Preview == null)
            {
                return;
            }

            if (m_Preview.IsPlaying == true)
            {
                Stop();
            }
            else
            {
                Play( m_Timeline.GetCursorPosition() );
            }

            if (m_Timeline != null && m_Timeline is System.Windows.UIElement)
            {
                (m_Timeline as System.Windows.UIElement).Focus();
            }
        }


        //
        //	this method syncs the zooming of the preview with the item size on the timeline
        //
        void m_Timeline_OnZoomChanged( object sender, TimelinePanel.Events.ZoomChangedEventArgs e )
        {
            // A bigger timeline scale gives a shorter tick, so the cursor moves at about the same
            // on-screen speed at any zoom.
            m_fScale = e.Scale;
            RecalcTimerValue( true );
        }


        //
        //	this method syncs the cursor of the timeline and the playing of the player
        //
        void m_Timeline_OnCursorPositionChanged( object sender, TimelinePanel.Events.PositionChangedEventArgs e )
        {
            if (m_Preview == null)
            {
                return;
            }

            // Any cursor move, including one from Stop, halts the player before the items are
            // reloaded.
            m_Preview.Stop();
            UpdateButtonStates();

            long nSelectedItemId = m_Preview.GetSelectedItemId();
            var items = m_Timeline.GetItemsAtTimestamp( e.Position );

            //	just check if an item is selected while moving the cursor to another item
            if (nSelectedItemId != 0
            && utils.IsItemInList( nSelectedItemId, items ) < 0
            )
            {
                //	the used position is new. if the item changed so, check if the old data can be stored
                if (!m_Preview.CheckItemSaved())
                {
                    // If the user refuses to save, the cursor is put back at the last shown
                    // timestamp and the shown items are kept.
                    m_Timeline.SetCursorPosition( m_fLastTimeStamp, false );
                    e.IsPositionOk = false;
                    return;
                }

                m_Preview.SetEditorMode( VideoPreviewEx.VideoEditorMode.vem_Normal, null );	//	set mode back to standard mode or cancel for the saving dialog.
                UpdateItemsAtTimeStamp( e.Position, items, false );
                e.IsPositionOk = true;
            }
            else
            {
                // When the selected item is still under the cursor, a reselect pass runs first,
                // then the normal pass runs.
                if (nSelectedItemId != 0)
                {
                    UpdateItemsAtTimeStamp( e.Position, items, true );
                }
                UpdateItemsAtTimeStamp( e.Position, items, false );
                e.IsPositionOk = true;
            }
        }

        void m_Timeline_OnUpdateChanged( object sender, TimelinePanel.Events.OnUpdateEventArgs e )
        {
            // While a timeline update is running, reloading the preview is held back; the call
            // that ends the update does the reload.
            m_bAddItemInProgress = e.IsUpdateStart;
            ReinitPreviewItems();
        }

        void m_Timeline_OnItemsChanged( object sender, EventArgs e )
        {
            ReinitPreviewItems();
        }

        //
        //	Handles the eventsof the Timer, which is used to simulate the playback by moving the cursor and showing the corresponding items
        //
        void timer_Tick( object sender, EventArgs e )
        {
            if (m_Preview == null)
            {
                return;
            }

            double fPlayTime = m_Preview.GetPlayTime();
            
            // A play time of about zero is treated as "no position yet" and skipped, so the cursor
            // never jumps back to the start.
            if (Math.Abs(fPlayTime)<0.00001)
            {
                return;
            }

            m_Timeline.SetCursorPosition( fPlayTime, false );

            if (OnPlayTimeChanged != null)
            {
                OnPlayTimeChanged(fPlayTime);
            }
        }

        #endregion


        #region private methods

        //
        //	Sets the button Play/Pause and stop according to the player state
        //
        private void UpdateButtonStates()
        {
            if (m_Preview == null)
            {
                return;
            }

            bool bStopButtonAllowed = false;

            if( m_Preview.IsPlaying )
            {
                m_playSkipCtrl.PlayButtonText	= Ash_Lang2.Interop.Lang._( "MovieStudio.Classes.TimelineBridges.TimelinePreviewEditorBridge.Pause", "Pause" );
                m_playSkipCtrl.IsPlaying		= true;
            }
            else
            {
                m_playSkipCtrl.PlayButtonText	= Ash_Lang2.Interop.Lang._( "MovieStudio.Classes.TimelineBridges.TimelinePreviewEditorBridge.Play", "Play" );
                m_playSkipCtrl.IsPlaying		= false;

                bStopButtonAllowed = true;
            }

            // The whole play/skip control is disabled while the item editor is open.
            m_playSkipCtrl.IsEnabled = !m_bItemEditorActive;

            if (OnPlayStateChanged != null)
                OnPlayStateChanged( m_Preview.IsPlaying, m_bItemEditorActive );

            // Skipping is allowed only when playback is stopped and the editor is closed.
            if (OnSkippingAllowedChanged != null)
                OnSkippingAllowedChanged( m_bItemEditorActive ? false : bStopButtonAllowed );
        }

        //
        //	calculates the simulated frame time, which reflects the current scale of the timeline / zoom
        //
        private void RecalcTimerValue( bool bRestartTimer )
        {
            bool bTimerRunning = m_Timer.IsEnabled;

            m_Timer.Stop();
            // The tick is 500 ms at scale 1. Example: scale 0.25 gives 2000 ms, which is split
            // into 2 s and 0 ms. The seconds part is capped at 10; a scale of 0 turns the division
            // into infinity before the cast.
            int nTimeInMilliseconds = (int) (500 / m_fScale);
            int nSeconds = Math.Min( nTimeInMilliseconds / 1000, 10 );

            nTimeInMilliseconds %= 1000;

            m_Timer.Interval = new TimeSpan( 0, 0, 0, nSeconds, nTimeInMilliseconds );

            // The timer restarts only if it was already running and the timeline still has items.
            if( bRestartTimer )
                if (bTimerRunning == true
                &&  m_Timeline.GetItemCount() > 0
                )
                    m_Timer.Start();
        }

        //
        //	The main play method, which is called by the button.
        //
        private void Play( double fTimeStamp )
        {
            // Clearing the last timestamp makes the first tick's update reload the items even when
            // the cursor has not moved.
            m_fLastTimeStamp = -1.0;

            //	check if there are items at all, because no items means no preview
            if ( m_Timeline != null && m_Timeline.GetItemCount() > 0 )
            {
                var data = m_Timeline.GetAllItems();

                m_Preview.SetDisplayAspect( MainWindow.Instance.Settings.Is169 );
                m_Preview.PlayItemDatas( data, fTimeStamp );
                m_Timer.Start();
                
                // The slider is brought in line with the player volume, which raises ValueChanged
                // and writes the same value back.
                m_volumeSlider.Value = m_Preview.Volume;
            }

            UpdateButtonStates();
        }

        //
        //	This method is used to update the player with the current items at the cursor, as soon as the timeline content was updated.
        //
        private	void ReinitPreviewItems()
        {
            if( m_bAddItemInProgress == true
            ||  m_Timeline == null )
                return;

            double fCursorPos = m_Timeline.GetCursorPosition();
            UpdateItemsAtTimeStamp(
                                        fCursorPos
                                    ,   m_Timeline.GetItemsAtTimestamp( fCursorPos )
                                    ,   false
                                  );
        }

        //
        //	Does various checks and sets the items in the player to the player
        //
        private void UpdateItemsAtTimeStamp( double fTimeStamp, System.Collections.Generic.List<ItemData> items, bool bForceItemReselection )
        {
            //	check last timestamp - if nothing changed, there is no need to reinit the player with the same content.
            if (m_LastItems == null || m_Preview == null)
            {
                return;
            }

            // Exact double equality is used here on purpose, since the same cursor value is passed
            // back in; near-equal values count as a new position.
            bool bSimilarItems = (m_fLastTimeStamp == fTimeStamp) && (items.Count == m_LastItems.Count);

            if (bSimilarItems == true)
            {
                //	check the id's of the items under the cursor. If all ids are the same, then it can be assumed it is the same item(s)
                foreach( ItemData item in items )
                {
                    if( !m_LastItems.ContainsKey( item.UniqueId ) )
                    {
                        bSimilarItems = false;
                        break;
                    }
                }
            }

            //	if no conditions to return are met, continue processing for another timestamp
            if ( bSimilarItems == false)
            {
                //	remember the items at this timestamp
                m_LastItems.Clear();
                foreach ( ItemData item in items )
                {
                    // The dictionary is used as a set of item ids; a duplicate id is simply
                    // overwritten.
                    m_LastItems[item.UniqueId] = true;
                }

                //	Stop timer to show the items (short breake to check for other conditions)
                m_Timer.Stop();
                UpdateButtonStates();

                //  if we reselect an item without new cursor pos, we must tell the preview, of course
                if (bForceItemReselection)
                {
                    m_Preview.PrepareItemReselection();
                }

                m_fLastTimeStamp = fTimeStamp;

                //	second check for play back condition to keep it running if it was running
                bool bContinuePlayback = (m_Preview.GetPlayTime()-fTimeStamp) < 0.00001;

                //	pass items tot he preview, which will reinit all videos
                m_Preview.ShowImageAtTime( fTimeStamp, items, bForceItemReselection );

                if (OnPlayTimeChanged != null)
                {
                    OnPlayTimeChanged(fTimeStamp);
                }

                // Pause keeps the preview frame visible, while Stop clears what the preview shows.
                if( bContinuePlayback )
                {
                    //  this triggers OnSeekVideo to get a Stop instead of deleting the appearence of the preview image...
                    m_Preview.Pause();
                }
                else
                {
                    m_Preview.Stop();
                }
            }
        }
		#endregion


		#region local vars
        private DispatcherTimer				m_Timer;
        private ITimelinePanel				m_Timeline;
        private VideoPreviewEx				m_Preview;
        private bool						m_bAddItemInProgress;
        private bool						m_bItemEditorActive;

        private double						m_fScale;
        private PlaySkipControl m_playSkipCtrl;
        private Slider m_volumeSlider;
        private Slider m_zoomSlider;

        private double						m_fLastTimeStamp;
        private System.Collections.Generic.Dictionary<long, bool > m_LastItems;
		#endregion

    }
}
