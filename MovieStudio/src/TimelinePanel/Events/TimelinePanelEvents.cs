using System;
using System.Windows;
using MovieStudio.Classes;
using MovieStudio.Interop.ItemData;


namespace MovieStudio.TimelinePanel.Events
{
    /// <summary>
    /// Event from TimelinePanel when visible part of Timeline changes.
    /// </summary>
    public class ZoomChangedEventArgs : EventArgs
    {
        /// <summary>
        /// contructor with new value
        /// </summary>
        /// <param name="fScale"></param>
        public ZoomChangedEventArgs(double fScale)
        {
            // Scale is stored as passed; zero or negative values are not rejected here.
            Scale = fScale;
        }

        /// <summary>
        /// new value
        /// </summary>
        public double Scale
        {
            get;
            private set;
        }
    }



    /// <summary>
    /// Event from TimelinePanel when player position/progress changes.
    /// </summary>
    public class PositionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// constructor with new position
        /// </summary>
        /// <param name="fPosition"></param>
        /// <param name="bPositionOk">indicates if new position is real or not</param>
        public PositionChangedEventArgs(double fPosition, bool bPositionOk = true)
        {
            Position        = fPosition;
            // IsPositionOk stays publicly settable, unlike Position, so a handler can flag a
            // position as not real after the event was raised.
            IsPositionOk    = bPositionOk;
        }
        
        /// <summary>
        /// new position in seconds
        /// </summary>
        public double Position
        {
            get;
            private set;
        }

        /// <summary>
        /// indicates if new position is real or not
        /// </summary>
        public bool IsPositionOk
        {
            get;
            set;
        }
    }



    /// <summary>
    /// Event from TimelinePanel when cutting overlay position changes.
    /// </summary>
    public class CuttingPositionChangedEventArgs : PositionChangedEventArgs
    {
        /// <summary>
        /// constructor with new position and other flags
        /// </summary>
        /// <param name="fPosition"></param>
        /// <param name="bIsVisible"></param>
        /// <param name="bNewCutIsPossible"></param>
        /// <param name="bCanPlay">is playing of player allowed?</param>
        /// <param name="bPositionOk">indicates if new position is real or not</param>
        public CuttingPositionChangedEventArgs(double fPosition, bool bIsVisible, bool bNewCutIsPossible, bool bCanPlay,
                                                bool bPositionOk = true)
            : base(fPosition, bPositionOk)
        {
            IsCutVisible        = bIsVisible;
            NewCutIsPossible    = bNewCutIsPossible;
            // The three flags are independent; nothing here enforces that a new cut or playing
            // needs a visible cut overlay.
            CanPlay             = bCanPlay;
        }


        /// <summary>
        /// is cut overlay visible and therefore also the position is visible?
        /// </summary>
        public bool IsCutVisible
        {
            get;
            private set;
        }


        /// <summary>
        /// is a new cut at this position possible?
        /// </summary>
        public bool NewCutIsPossible
        {
            get;
            private set;
        }


        /// <summary>
        /// may player continue playing?
        /// </summary>
        public bool CanPlay
        {
            get;
            private set;
        }
    }
    


    /// <summary>
    /// Event from TimelinePanel when drag and drop status changes.
    /// </summary>
    public class DragDropStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// contructor with index of source track and drag and drop status
        /// </summary>
        /// <param name="nTrackIndex"></param>
        /// <param name="state"></param>
        public DragDropStateChangedEventArgs(int nTrackIndex, DragAndDropState state)
        {
            TrackIndex      = nTrackIndex;
            // Setters are protected so the drop and start subclasses can refine the state while
            // outside code sees the values as read-only.
            State           = state;
        }

        /// <summary>
        /// index of source track
        /// </summary>
        public int TrackIndex
        {
            get;
            protected set;
        }

        /// <summary>
        /// drag and drop status
        /// </summary>
        public DragAndDropState State
        {
            get;
            protected set;
        }
    }


    /// <summary>
    /// Event from TimelinePanel when drag and drop is droppped.
    /// </summary>
    public class DragDropDroppedEventArgs : DragDropStateChangedEventArgs
    {
        /// <summary>
        /// constructor with index of source track and flag for items added permanently
        /// </summary>
        /// <param name="nTrackIndex"></param>
        /// <param name="bItemsAdded"></param>
        public DragDropDroppedEventArgs(int nTrackIndex, bool bItemsAdded)
            : base(nTrackIndex, DragAndDropState.ItemDropped)
        {
            // The base constructor fixes State to ItemDropped, so this type always reports the
            // dropped state.
            ItemsAdded       = bItemsAdded;
        }



        /// <summary>
        /// flag for items added permanently
        /// </summary>
        public bool ItemsAdded
        {
            get;
            protected set;
        }
    }
    


    /// <summary>
    /// Event from TimelinePanel when drag and drop was started.
    /// </summary>
    public class DragDropStartedEventArgs : DragDropStateChangedEventArgs
    {
        /// <summary>
        /// constructor with index of source track and some flags displaying help elements or not
        /// </summary>
        /// <param name="nTrackIndex"></param>
        /// <param name="bDisplayDragDropHelpOverlay"></param>
        /// <param name="bDisplayPressShiftToMoveItemsMessage"></param>
        public DragDropStartedEventArgs(int nTrackIndex, bool bDisplayDragDropHelpOverlay, bool bDisplayPressShiftToMoveItemsMessage)
            : base(nTrackIndex, DragAndDropState.DragStart)
        {
            // The base constructor fixes State to DragStart for every instance of this type.
            DisplayHelpOverlay                  = bDisplayDragDropHelpOverlay;
            DisplayPressShiftToMoveItemsMessage = bDisplayPressShiftToMoveItemsMessage;
        }



        /// <summary>
        /// global flag on whether help overlay is desired for drag and drop
        /// </summary>
        public bool DisplayHelpOverlay
        {
            get;
            protected set;
        }


        /// <summary>
        /// indicates whether help overlay is desired to tell that pressing shift move items instead of creating a gap
        /// </summary>
        public bool DisplayPressShiftToMoveItemsMessage
        {
            get;
            protected set;
        }
    }
    


    /// <summary>
    /// Event from TimelinePanel when an action on a specific timeline item happened.
    /// </summary>
    public class ItemActionEventArgs : EventArgs
    {
        /// <summary>
        /// constructor with item and corresponding user command
        /// </summary>
        /// <param name="item"></param>
        /// <param name="command"></param>
        /// <param name="fTimeOnItem">relative item time of current item click/mouse movement.</param>
        public ItemActionEventArgs(ItemData item, MainCommands command, double fTimeOnItem)
        {
            Item            = item;
            Command         = command;
            // TimeOnItem is relative, 0 at the item start and 1 at its end; for example 0.25 on a
            // 8 second item means 2 seconds in.
            TimeOnItem      = fTimeOnItem;
            // Error starts false and is settable so a handler can report back a failure to the
            // code that raised the event.
            Error           = false;
        }



        /// <summary>
        /// involved timeline item
        /// </summary>
        public ItemData Item
        {
            get;
            protected set;
        }


        /// <summary>
        /// corresponding user command/action
        /// </summary>
        public MainCommands Command
        {
            get;
            protected set;
        }


        /// <summary>
        /// relative item time of current item click/mouse movement.
        /// 0 ... begin of item, 1 ... end of item
        /// </summary>
        public double TimeOnItem
        {
            get;
            set;
        }


        /// <summary>
        /// indicates an error during event handling
        /// </summary>
        public bool Error
        {
            get;
            set;
        }
    }
    


    /// <summary>
    /// Event from TimelinePanel when selection of items has changed.
    /// </summary>
    public class ItemSelectionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// constructor with index of source track and if single selection is forced
        /// </summary>
        /// <param name="nSourceTrackIndex"></param>
        /// <param name="bForceSingleSelect"></param>
        public ItemSelectionChangedEventArgs(int nSourceTrackIndex, bool bForceSingleSelect)
        {
            SourceTrackIndex        = nSourceTrackIndex;
            // Stored as given; the receiver decides what forcing a single selection means for the
            // other tracks.
            IsSingleSelctionForced  = bForceSingleSelect;
        }


        /// <summary>
        /// index of track where selection change happened
        /// </summary>
        public int SourceTrackIndex
        {
            get;
            protected set;
        }


        /// <summary>
        /// flag if selection of a single item should be forced
        /// </summary>
        public bool IsSingleSelctionForced
        {
            get;
            protected set;
        }
    }
    


    /// <summary>
    /// Event from TimelinePanel when mouse position in Timeline changes.
    /// </summary>
    public class MousePositionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// constructor with new mouse position
        /// </summary>
        /// <param name="ptPosition"></param>
        public MousePositionChangedEventArgs(Point ptPosition)
        {
            Position        = ptPosition;
        }


        /// <summary>
        /// new mouse position
        /// </summary>
        public Point Position
        {
            get;
            private set;
        }
    }
    


    /// <summary>
    /// Event from TimelinePanel when update of timeline item ist started or done.
    /// </summary>
    public class OnUpdateEventArgs : EventArgs
    {
        /// <summary>
        /// constructor with update start flag
        /// </summary>
        /// <param name="bIsUpdateStart"></param>
        public OnUpdateEventArgs(bool bIsUpdateStart)
        {
            IsUpdateStart = bIsUpdateStart;
        }


        /// <summary>
        /// is update starts or is it ended
        /// </summary>
        public bool IsUpdateStart
        {
            get;
            private set;
        }
    }
    


    /// <summary>
    /// Event from TimelinePanel to get snap to reference infos, e.g. when dragging or moving a timeline item.
    /// </summary>
    public class SnapToReferencePositionEventArgs : EventArgs
    {
        /// <summary>
        /// constructor with reference position
        /// </summary>
        /// <param name="fReferencePos"></param>
        public SnapToReferencePositionEventArgs(double fReferencePos)
        {
            ReferencePosition   = fReferencePos;
            // Offset starts at zero and the valid flag at false, so a raiser that gets no handler
            // reply applies no snapping.
            SnapOffset          = 0.0;
            IsSnapOffsetValid   = false;
        }


        /// <summary>
        /// reference time where snapping is desired
        /// </summary>
        public double ReferencePosition
        {
            get;
            protected set;
        }


        /// <summary>
        /// if snapping is desired, this is the offset to be added to the timeline item position
        /// </summary>
        public double SnapOffset
        {
            get;
            set;
        }


        /// <summary>
        /// indicates if the snap offset is set the the reference position is ok.
        /// </summary>
        public bool IsSnapOffsetValid
        {
            get;
            set;
        }
    }
}
