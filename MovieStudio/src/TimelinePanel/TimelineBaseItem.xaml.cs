/*
 * Wraps a display element and its timeline data object in one interactive timeline item. The
 * constructor sorts the data by its concrete type into a z-order, filter flags, an item type and a
 * floating-action flag, and rejects any type it does not know. Hover, selection and cut position
 * feed three mutually exclusive GUI flags, and their setters raise change notifications for them.
 * The same type checks choose the action buttons, the context menu entries and the double-click
 * command. Mouse moves pass through GetActualItemActionControl, which updates the button states,
 * the tooltip and the context menu. A resize drag calls StartResizingScreen first, then
 * UpdateResizingPositionScreen repeatedly, then GetResizingResult, and finally EndResizing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.ThemeXml;
using MovieStudio.Controls;
using MovieStudio.Classes;
using MovieStudio.Interfaces;

namespace MovieStudio.TimelinePanel
{
    /// <summary>
    /// Interaction logic for TimelineBaseItem.xaml
    /// </summary>
    public partial class TimelineBaseItem : NotifyPropertyChangedUserControl, ITimelineItem, ICloneable
    {
        #region "member variables"
        /// <summary>
        /// Shown inside ItemContainer, so the move animations on ItemContainer carry it along.
        /// PreferredHeight reads its Height.
        /// </summary>
        private System.Windows.FrameworkElement m_DisplayElement = null;
        /// <summary>
        /// The concrete type of this object decides z-order, filter flags, item type, buttons and
        /// menu entries. Replacing it through Data does not rerun that classification.
        /// </summary>
        private Interop.ItemData.ItemData m_data = null;

        /// <summary>
        /// When false, StartResizingScreen returns at once and CuttingHoveredGui stays false
        /// whatever the cut position is.
        /// </summary>
        private bool m_bIsCuttable = true;

        /// <summary>
        /// Read by HoveredGui and DoDisplayItemActionContainer. For floating items it also switches
        /// the z-order.
        /// </summary>
        private bool m_bHovered = false;
        private bool m_bSelected = false;

        /// <summary>
        /// Any value other than CutPosition_None counts as cut-hovering, but only while the item is
        /// cuttable.
        /// </summary>
        private TimelineCutPositions m_nCutPosition;

        private TimelineItemType ItemType;

        /// <summary>
        /// -1 after construction until a parent assigns it through IndexInChildren.
        /// </summary>
        private int m_nIndexInChildren;
        /// <summary>
        /// Set per data type in the constructor. For floating items IsHovered switches it between
        /// 10000 and 1000.
        /// </summary>
        private int m_nZorder;

        /// <summary>
        /// Last target passed to moveTo. It lets a repeated request for the same X skip a new
        /// animation. move does not update it.
        /// </summary>
        private double m_fxValue = 0;
        /// <summary>
        /// Built with bitwise OR, starting from FilterBaseItem and adding the flags of the matched
        /// data type.
        /// </summary>
        private TimelineFilterValues m_nFilterValue;

        /// <summary>
        /// Chooses which edge the drag moves: true moves the start edge through the left margin,
        /// false moves the end edge through the width.
        /// </summary>
        private bool m_bResizeAtStart = false;
        /// <summary>
        /// True when StartResizingScreen received a non-negative minimum start or a positive
        /// maximum end. Updates then go to UpdateResizingPositionScreenVideoEffect.
        /// </summary>
        private bool m_bVideoEffectItemMode = false;
        /// <summary>
        /// Left edge of the item on the panel, in pixels. Subtracting it turns a panel mouse X into
        /// an item-relative X.
        /// </summary>
        private double m_fItemOffsetOnPanel = 0.0;
        /// <summary>
        /// Upper width limit for the resize layer. For an end resize with a non-negative start
        /// offset it is reduced by that offset.
        /// </summary>
        private double m_fMaxDurationPixels = -1.0;
        private double m_fMinDurationPixels = -1.0;
        /// <summary>
        /// Panel pixel limit for the start edge in video-effect mode. The -1 default does not
        /// enable that mode.
        /// </summary>
        private double m_fMinStartPosPixels = -1.0;
        /// <summary>
        /// Panel pixel limit for the end edge in video-effect mode. Values of 0 or below do not
        /// enable that mode.
        /// </summary>
        private double m_fMaxEndPosPixels = -1.0;
        /// <summary>
        /// How far, in pixels, a start resize may pull the start edge left of the item. Zero or
        /// less switches to clamping at panel position 0.
        /// </summary>
        private double m_fStartOffset = 0.0;
        /// <summary>
        /// ActualWidth captured when the drag begins. The resize layer starts at this width, and
        /// all limit arithmetic measures against it.
        /// </summary>
        private double m_fLayerStartWidth = 0;

        /// <summary>
        /// Together with the next two fields this sets ItemActionContainer's left margin as
        /// (m_fOffset + m_fViewPortStartOffset) * m_fOffsetScale. For example, offset 10, viewport
        /// 5 and scale 2 give a margin of 30.
        /// </summary>
        private double m_fOffset = 0;
        private double m_fOffsetScale = 1;

        private double m_fViewPortStartOffset = 0;
        /// <summary>
        /// Remembered so Clone can create the copy with the same setting.
        /// </summary>
        private bool m_bActionControlsEnabled = false;

        /// <summary>
        /// Raised only by UpdateActionControlsOnCursorPositionChanged, and exposed with a change
        /// notification for bindings.
        /// </summary>
        private bool m_bCursorInsideItemButNoTransition = false;

        /// <summary>
        /// True for text, video effect, audio, theme music and both subtitle data types. These
        /// items jump to z-order 10000 while hovered.
        /// </summary>
        private bool m_bFloatingItemAction = false;

        /// <summary>
        /// Filled by DoEnableActionControls and stays MainCommands.none until buttons are first
        /// built.
        /// </summary>
        private MainCommands m_DoubleclickCommand = MainCommands.none;

        /// <summary>
        /// Cache of the current tooltip text. An unchanged string lets UpdateToolTip return without
        /// closing and reopening the popup.
        /// </summary>
        private string m_sLastToolTip = "";
        private ToolTip m_ActualToolTip = null;

        /// <summary>
        /// Set only for video and picture data while buttons are built, and cleared on every
        /// EnableActionControls assignment.
        /// </summary>
        private bool m_bHasActionsThatNeedCursorInsideItem = false;

        /// <summary>
        /// Records which menu UpdateContextMenu last built, so repeated mouse moves over the same
        /// area do not recreate it.
        /// </summary>
        private ContextMenuState m_ContextMenuState = ContextMenuState.cms_Nothing;

        #endregion

        /// <summary>
        /// The type tests run in a fixed order and the first match wins. A data object that passes
        /// several `is` tests takes the earliest branch, so reordering the branches changes the
        /// result for such types.
        /// </summary>
        public TimelineBaseItem(System.Windows.FrameworkElement DisplayElement, Interop.ItemData.ItemData data)
        {
            this.Focusable = false;
            this.InitializeComponent();
            this.AllowDrop = true;
            this.m_DisplayElement = DisplayElement;
            this.m_data = data;
            // No position is known until a parent sets IndexInChildren.
            this.m_nIndexInChildren = -1;

            // set the properties
            this.m_nZorder = 0;
            this.m_nFilterValue = TimelineFilterValues.FilterBaseItem;
            this.m_bActionControlsEnabled = false;
            this.m_DoubleclickCommand = MainCommands.none;
            this.m_bFloatingItemAction = false;

            // Transitions get z-order 500 and chained plus transition filter flags, with no
            // floating action.
            if (m_data is Interop.ItemData.TransitionItemData)
            {
                this.m_nZorder = 500;
                this.m_nFilterValue |= TimelineFilterValues.FilterChainedItemData;
                this.m_nFilterValue |= TimelineFilterValues.FilterTransitionItemData;
                this.ItemType = TimelineItemType.Transition;
            }
            else if (m_data is Interop.ItemData.TextItemData)
            {
                this.m_nZorder = 1000;
                this.m_nFilterValue |= TimelineFilterValues.FilterReferenceItemData;
                this.m_bFloatingItemAction = true;
                this.ItemType = TimelineItemType.Text;
            }
            else if (m_data is Interop.ItemData.VideoEffectItemData)
            {
                // Video effects start at 800 and also auto-length to their reference item. Because
                // they float, the hover toggle later sets them to 10000 or 1000.
                this.m_nZorder = 800;
                this.m_nFilterValue |= TimelineFilterValues.FilterReferenceItemData;
                this.m_nFilterValue |= TimelineFilterValues.FilterAutoLengthToReferenceItem;
                this.m_bFloatingItemAction = true;
                this.ItemType = TimelineItemType.VideoEffects;
            }
            else if (m_data is Interop.ItemData.VideoItemData)
            {
                this.m_nZorder = 0;
                this.m_nFilterValue |= TimelineFilterValues.FilterChainedItemData;
                this.m_nFilterValue |= TimelineFilterValues.FilterChainedVideoPictureItemData;
                this.ItemType = TimelineItemType.Video;
            }
            else if (m_data is Interop.ItemData.AudioItemData)
            {
                this.m_nFilterValue |= TimelineFilterValues.FilterReferenceItemData;
                this.m_nZorder = 1000;
                this.m_bFloatingItemAction = true;
                this.ItemType = TimelineItemType.Audio;
            }
            else if (m_data is Interop.ItemData.PictureItemData)
            {
                this.m_nZorder = 0;
                this.m_nFilterValue |= TimelineFilterValues.FilterChainedItemData;
                this.m_nFilterValue |= TimelineFilterValues.FilterChainedVideoPictureItemData;
                this.ItemType = TimelineItemType.Picture;
            }
            else if (m_data is Interop.ItemData.ThemeItemDataMusic)
            {
                this.m_nFilterValue |= TimelineFilterValues.FilterReferenceItemData;
                this.m_nZorder = 1000;
                this.m_bFloatingItemAction = true;
                this.ItemType = TimelineItemType.ThemeMusic;
            }
            else if (m_data is Interop.ItemData.ThemeItemDataBackground)
            {
                this.m_nFilterValue |= TimelineFilterValues.FilterChainedItemData;
                this.m_nFilterValue |= TimelineFilterValues.FilterChainedVideoPictureItemData;
                this.ItemType = TimelineItemType.ThemeBackground;
            }
            else if (m_data is Interop.ItemData.ThemeItemDataSubtitleWithText)
            {
                this.m_nFilterValue |= TimelineFilterValues.FilterReferenceItemData;
                this.m_bFloatingItemAction = true;
                this.m_nZorder = 1000;
                this.ItemType = TimelineItemType.ThemeSubtitleText;
            }
            else if (m_data is Interop.ItemData.ThemeItemDataSubtitle)
            {
                this.m_nFilterValue |= TimelineFilterValues.FilterReferenceItemData;
                this.m_bFloatingItemAction = true;
                this.m_nZorder = 1000;
                this.ItemType = TimelineItemType.ThemeSubtitle;
            }
            else
            {
                // Any other ItemData subtype stops construction, so callers may only pass the
                // types listed above.
                throw new Exception("unknown item added to timelinebaseitem");
            }

            this.m_fxValue = 0;
            this.m_bHovered = false;
            this.m_bSelected = false;
            this.m_nCutPosition = TimelineCutPositions.CutPosition_None;

            // Bindings on this control resolve against its own properties, such as SelectedGui and
            // DoDisplayItemActionContainer.
            this.DataContext = this;
            // StartResizingScreen turns clipping off so the resize layer can reach past the item's
            // edges, and EndResizing turns it back on.
            this.ClipToBounds = true;
            this.m_DisplayElement.HorizontalAlignment = HorizontalAlignment.Stretch;
            this.ItemContainer.Children.Add(this.m_DisplayElement);
            // Stays hidden until StartResizingScreen shows it for a drag.
            this.ResizeLayer.Visibility = System.Windows.Visibility.Collapsed;
            this.m_bResizeAtStart = false;
            this.m_bVideoEffectItemMode = false;

            this.m_fOffset = 0;
            this.m_fOffsetScale = 1;
            this.m_fViewPortStartOffset = 0;

            this.m_sLastToolTip = "";
            this.m_ActualToolTip = null;

            this.m_ContextMenuState = ContextMenuState.cms_Nothing;

            // On leave, every action button is reset, any tooltip is closed and the context menu
            // is cleared.
            this.MouseLeave += new MouseEventHandler(TimelineBaseItem_MouseLeave);

        }

        /// <summary>
        /// Drops the references to the display element and the data when the object is finalized.
        /// </summary>
        ~TimelineBaseItem()
        {
            this.m_DisplayElement = null;
            this.m_data = null;
        }

        /// <summary>
        /// Write-only. Each assignment raises a change notification for "SortCaption".
        /// </summary>
        public int IndexInChildren
        {
            set
            {
                this.m_nIndexInChildren = value;
                this.firePropertyChanged("SortCaption");
            }
        }


        /// <summary>
        /// Passes straight through to Data, so it needs Data to be non-null.
        /// </summary>
        public int SortIndex
        {
            get { return this.Data.SortIndex; }
            set { this.Data.SortIndex = value; }
        }

        public int SubTrack
        {
            get { return this.Data.SubTrack; }
            set { this.Data.SubTrack = value; }
        }

        public Interfaces.TimelineItemType Type
        {
            get
            {
                return this.ItemType;
            }
            set
            {
                this.ItemType = value;
            }
        }

        /// <summary>
        /// Setting it also shows or hides the resize layer. It notifies all three GUI flags because
        /// CuttingHoveredGui depends on it.
        /// </summary>
        protected bool IsCuttable
        {
            get { return this.m_bIsCuttable; }
            set
            {
                this.m_bIsCuttable = value;
                this.ResizeLayer.Visibility = this.m_bIsCuttable ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                firePropertyChanged("SelectedGui");
                firePropertyChanged("HoveredGui");
                firePropertyChanged("CuttingHoveredGui");
            }
        }

        /// <summary>
        /// Only a ThemeBackgroundItem display element has a preferred position. Every other element
        /// returns 0 cast to the enum.
        /// </summary>
        public ThemeItem.ThemePositionEnum GetPreferredInsertPosition()
        {
            ThemeBackgroundItem bIt = this.DisplayElement as ThemeBackgroundItem;
            if (bIt == null)
                return 0;
            return bIt.GetPreferredInsertPosition();
        }
        /// <summary>
        /// Reads the display element's Height, which in WPF is NaN unless it has been set
        /// explicitly.
        /// </summary>
        public double PreferredHeight
        {
            get { return this.m_DisplayElement.Height; }
        }




        private void TimelineBaseItem_MouseLeave(object sender, MouseEventArgs e)
        {
            // update visual items
            this.UpdateActionButtonVisualStates(null, false);
            // With no button the new tooltip text is empty. That closes any open tooltip, unless
            // the cached text was already empty.
            this.UpdateToolTip(null, true);
            // A null argument clears the menu, unless the state already says nothing is built.
            this.UpdateContextMenu(null);
        }

        public bool IsCursorInsideItemButNoTransition
        {
            get { return this.m_bCursorInsideItemButNoTransition; }
        }

        /// <summary>
        /// this method is called from the parent, if the panel-cursor has changed
        /// </summary>
        /// <param name="fCursorTimePosition"></param>
        /// <param name="bMouseMove"></param>
        /// <param name="bMouseClick"></param>
        public void UpdateActionControlsOnCursorPositionChanged(double fCursorTimePosition, bool bMouseMove, bool bMouseClick, bool bTransitionAtTimeStamp)
        {
            // quit, if not needed
            if (!m_bHasActionsThatNeedCursorInsideItem)
                return;

            // at this time, only the transition-missing-for-item-action shoudl be enabled, if mouse is inside item
            double fCursorPosRelToItem = fCursorTimePosition - this.Data.StartTime;
            // The bounds are exclusive. For example, with StartTime 10 and Duration 5, a cursor at
            // 12 gives 2 and counts as inside unless a transition is there, while a cursor at
            // exactly 10 or 15 gives false.
            this.m_bCursorInsideItemButNoTransition = (!bTransitionAtTimeStamp && fCursorPosRelToItem > 0 && fCursorPosRelToItem < this.Data.Duration);
            this.firePropertyChanged("IsCursorInsideItemButNoTransition");
        }

        /// <summary>
        /// if the menuitem was clicked in the context menu, raise the event, that
        /// the actionbutton was clicked
        /// </summary>
        /// <param name="menuItem"></param>
        public void HandleItemActionClickFromContextMenu(ItemActionMenuItem menuItem)
        {
            // Bubbles up the element tree, so an ancestor that listens for OnActionMenuClicked
            // handles the chosen command.
            this.RaiseEvent(new ActionMenuClickedRoutedEventArgs(OnActionMenuClickedEvent, menuItem));
        }

        /// <summary>
        /// actually enable the action controls
        /// </summary>
        public virtual void DoEnableActionControls()
        {
            // Expert mode adds split and cut-commercials buttons for video data only. Picture data
            // always gets split.
            bool bIsExpert = (MainWindow.Instance.ActualTimelineMode == TimelineModes.TimelineMode_Expert);
            // add the buttons
            if (m_data is Interop.ItemData.TransitionItemData)
            {
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemDurationDlg, this));
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemchangetransitiondlg, this));
                m_DoubleclickCommand = MainCommands.itemDurationDlg;
            }
            else if (m_data is Interop.ItemData.VideoItemData)
            {
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                if (bIsExpert)
                {
                    this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemSplitAtCurrentPosition, this));
                }
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemstartend, this));
                if (bIsExpert)
                {
                    this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemcutcommercials, this));
                }
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemeditvideoeffects, this));
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemeditaudioeffect, this));
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemeditsubtitle, this));
                m_DoubleclickCommand = MainCommands.itemeditvideoeffects;

                // Only video and picture items take part in the cursor-inside tracking done by
                // UpdateActionControlsOnCursorPositionChanged.
                m_bHasActionsThatNeedCursorInsideItem = true;
            }
            else if (m_data is Interop.ItemData.PictureItemData)
            {
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemSplitAtCurrentPosition, this));
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemKenBurns, this));
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemchangepicturedlg, this));
                m_DoubleclickCommand = MainCommands.itemKenBurns;

                m_bHasActionsThatNeedCursorInsideItem = true;
            }
            else if (m_data is Interop.ItemData.ThemeItemDataBackground)
            {
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemedittext, this));
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemDurationDlg, this));
                m_DoubleclickCommand = MainCommands.itemedittext;
            }
            else if (m_data is Interop.ItemData.TextItemData)
            {
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemedittext, this));
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemDurationDlg, this));
                m_DoubleclickCommand = MainCommands.itemedittext;
            }
            else if (m_data is Interop.ItemData.ThemeItemDataSubtitleWithText)
            {
                m_DoubleclickCommand = MainCommands.itemedittext;
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemedittext, this));
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemDurationDlg, this));
            }
            else if (m_data is Interop.ItemData.ThemeItemDataSubtitle)
            {
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemDurationDlg, this));
                m_DoubleclickCommand = MainCommands.itemedittext;
            }
            else if (m_data is Interop.ItemData.AudioItemData)
            {
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemDurationDlg, this));
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemeditaudioeffect, this));
                m_DoubleclickCommand = MainCommands.itemeditaudioeffect;
            }
            else if (m_data is Interop.ItemData.ThemeItemDataMusic)
            {
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemDurationDlg, this));
                m_DoubleclickCommand = MainCommands.itemeditaudioeffect;
            }
            else if (m_data is Interop.ItemData.VideoEffectItemData)
            {
                // The effect type picks either a colour-correction or a sharpen edit button along
                // with its double-click command. Any other effect gets only delete and duration,
                // and the double-click command keeps its current value, which is none after
                // construction.
                FilterEffects effect = (FilterEffects)((m_data as Interop.ItemData.VideoEffectItemData).FilterEffectType);
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                if (utils.IsVideoColorCorrectionEffect(effect))
                {
                    this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemeditcoloreffect, this));
                    m_DoubleclickCommand = MainCommands.itemeditcoloreffect;
                }
                else if (utils.IsVideoSharpenEffect(effect))
                {
                    this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemeditsharpeneffect, this));
                    m_DoubleclickCommand = MainCommands.itemeditsharpeneffect;
                }
                this.ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemDurationDlg, this));
            }
        }

        /// <summary>
        /// activate or deactivate the action-buttons of the item
        /// </summary>
        public virtual bool EnableActionControls
        {
            // Reports the last assigned value, not whether buttons are present.
            get
            {
                return this.m_bActionControlsEnabled;
            }
            set
            {
                // Every assignment clears the buttons and the cursor flag first, so setting true
                // twice rebuilds once instead of duplicating buttons, and setting false leaves the
                // container empty.
                this.m_bActionControlsEnabled = value;

                this.m_bHasActionsThatNeedCursorInsideItem = false;
                ItemActionContainer.Children.Clear();
                if (!this.m_bActionControlsEnabled)
                {
                    return;
                }

                // Virtual, so a derived item can supply its own button set for the same trigger.
                DoEnableActionControls();
            }
        }

        public System.Windows.FrameworkElement DisplayElement
        {
            get
            {
                return this.m_DisplayElement;
            }
        }


        /// <summary>
        /// The move storyboards animate RenderTransform through TranslateTransform.X. Installing a
        /// TranslateTransform gives that property path something to resolve against.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // try to fix render issue, should this be nessesary
            ItemContainer.RenderTransform = new TranslateTransform(0.0, 0.0);
        }

        public int zOrder
        {
            get { return this.m_nZorder; }
        }

        public Int64 UniqueId
        {
            get { return this.m_data.UniqueId; }
        }

        public TimelineFilterValues FilterValue
        {
            get { return this.m_nFilterValue; }
        }

        public Interop.ItemData.ItemData Data
        {
            set { this.m_data = value;  }
            get { return this.m_data; }
        }

        /// <summary>
        /// Builds a one-keyframe animation that runs from the current X to the target over 100 ms.
        /// The path "(0).(1)" indexes propertyChain as RenderTransform followed by
        /// TranslateTransform.X. The storyboard names no target, so the element that begins it is
        /// animated.
        /// </summary>
        private Storyboard createMoveToStoryboard(double value)
        {
            Storyboard storyboard = new Storyboard();

            DependencyProperty[] propertyChain = new DependencyProperty[]
            {
                UserControl.RenderTransformProperty,
                TranslateTransform.XProperty
            };


            DoubleAnimationUsingKeyFrames da = new DoubleAnimationUsingKeyFrames();
            Storyboard.SetTargetProperty(da, new PropertyPath("(0).(1)", propertyChain));
            da.KeyFrames.Add(new EasingDoubleKeyFrame(value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(100))));
            storyboard.Children.Add(da);

            return storyboard;
        }

        /// <summary>
        /// The keyframe at 0 ms snaps X to value1, and the second keyframe then animates to value2
        /// over 100 ms.
        /// </summary>
        private Storyboard createMoveStoryboard(double value1, double value2)
        {
            Storyboard storyboard = new Storyboard();

            DependencyProperty[] propertyChain = new DependencyProperty[]
            {
                UserControl.RenderTransformProperty,
                TranslateTransform.XProperty

            };


            DoubleAnimationUsingKeyFrames da = new DoubleAnimationUsingKeyFrames();
            Storyboard.SetTargetProperty(da, new PropertyPath("(0).(1)", propertyChain));
            da.KeyFrames.Add(new EasingDoubleKeyFrame(value1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0))));
            da.KeyFrames.Add(new EasingDoubleKeyFrame(value2, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(100))));
            storyboard.Children.Add(da);

            return storyboard;
        }

        /// <summary>
        /// At most one of SelectedGui, HoveredGui and CuttingHoveredGui is true. Cut-hovering
        /// suppresses the other two, and selection suppresses hover.
        /// </summary>
        public bool SelectedGui
        {
            get
            {
                return (this.m_bSelected && !this.CuttingHoveredGui);
            }
        }

        public bool HoveredGui
        {
            get
            {
                return (this.m_bHovered && !this.CuttingHoveredGui && !this.m_bSelected);
            }
        }

        /// <summary>
        /// Only cuttable items can show the cut-hover state.
        /// </summary>
        public bool CuttingHoveredGui
        {
            get
            {
                return this.m_bIsCuttable && (this.m_nCutPosition != TimelineCutPositions.CutPosition_None);
            }
        }

        /// <summary>
        /// Has no equality check, so every assignment notifies all the dependent GUI flags.
        /// </summary>
        public bool Selected
        {
            set
            {
                this.m_bSelected = value;
                this.firePropertyChanged("Selected");
                this.firePropertyChanged("SelectedGui");
                this.firePropertyChanged("HoveredGui");
                this.firePropertyChanged("CuttingHoveredGui");
            }
            get
            {
                return this.m_bSelected;
            }
        }

        public TimelineCutPositions CutPosition
        {
            set
            {
                this.m_nCutPosition = value;
                this.firePropertyChanged("SelectedGui");
                this.firePropertyChanged("HoveredGui");
                this.firePropertyChanged("CuttingHoveredGui");
            }
            get
            {
                return this.m_nCutPosition;
            }
        }

        /// <summary>
        /// Returns early when the value is unchanged, so notifications fire only on a real change.
        /// Floating items go to 10000 while hovered and to 1000 afterwards, including video effects
        /// that started at 800.
        /// </summary>
        public bool IsHovered
        {
            set
            {
                if (value == this.m_bHovered)
                    return;
                this.m_bHovered = value;
                if (this.m_bFloatingItemAction)
                    this.m_nZorder = this.m_bHovered ? 10000 : 1000;
                this.firePropertyChanged("IsHovered");
                this.firePropertyChanged("SelectedGui");
                this.firePropertyChanged("HoveredGui");
                this.firePropertyChanged("CuttingHoveredGui");
                this.firePropertyChanged("DoDisplayItemActionContainer");
            }
            get
            {
                return this.m_bHovered;
            }
        }

        /// <summary>
        /// Hidden while the context menu is open or the item is not hovered or visible. Otherwise
        /// it is shown only if there is room. For example, a margin of 20, a container of 100 and
        /// an item 150 wide show it only if MinItemScreenWidth is 30 or less.
        /// </summary>
        public bool DoDisplayItemActionContainer
        {
            get
            {
                if (this.m_bHovered && this.IsVisible)
                {
                    if (this.ContextMenu != null)
                        if (this.ContextMenu.IsOpen)
                            return false;
                    double fOffsetInPixels = ItemActionContainer.Margin.Left;
                    return (fOffsetInPixels + this.ItemActionContainer.ActualWidth + GlobalDefines.MinItemScreenWidth) <= this.ActualWidth;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Opening or closing the menu changes the result of DoDisplayItemActionContainer, so
        /// bindings are told to read it again.
        /// </summary>
        public void ContextMenu_OpenedOrClosed(object sender, RoutedEventArgs e)
        {
            firePropertyChanged("DoDisplayItemActionContainer");
        }

        /// <summary>
        /// Uses the tolerant comparison in utils.IsDoubleEqual, so near-identical targets start no
        /// new animation.
        /// </summary>
        public void moveTo(double xValue)
        {
            if (utils.IsDoubleEqual(this.m_fxValue, xValue))
                return;
            this.m_fxValue = xValue;
            ItemContainer.BeginStoryboard(createMoveToStoryboard(this.m_fxValue));
        }

        /// <summary>
        /// Always starts a new animation and leaves m_fxValue alone, so a later moveTo still
        /// compares against the last moveTo target.
        /// </summary>
        public void move(double xStartPos, double xEndPos)
        {
            ItemContainer.BeginStoryboard(createMoveStoryboard(xStartPos, xEndPos));
        }

        /// <summary>
        /// Reverses StartResizingScreen. Clearing CutPosition through the property also notifies
        /// the GUI flags.
        /// </summary>
        public void EndResizing()
        {
            this.ClipToBounds = true;
            this.ResizeLayer.Visibility = System.Windows.Visibility.Collapsed;
            this.ResizeLayer.Margin = new Thickness(0.0);
            this.ResizeLayer.Width = 1.0;
            this.ResizeLayer.Height = 1.0;
            this.CutPosition = TimelineCutPositions.CutPosition_None;
        }

        /// <summary>
        /// Must run before UpdateResizingPositionScreen, since it captures the starting width and
        /// every limit. For example, a maximum of 300 with a start offset of 50 on an end resize
        /// leaves 250. A negative start offset leaves the maximum unchanged.
        /// </summary>
        public void StartResizingScreen(double fItemStartOffsetOnPanel, double fMinDurationPixels, double fMaxDurationPixels, double fStartOffset, double fMinStartPosPixels, double fMaxEndPosPixels, double height, bool bResizeAtStart)
        {
            if (!m_bIsCuttable)
                return;

            this.m_fMinDurationPixels = fMinDurationPixels;
            this.m_fMinStartPosPixels = fMinStartPosPixels;
            this.m_fMaxEndPosPixels = fMaxEndPosPixels;

            // Selects the video-effect clamping path for every update during this drag.
            this.m_bVideoEffectItemMode = this.m_fMinStartPosPixels >= 0 || this.m_fMaxEndPosPixels > 0;

            this.ClipToBounds = false;
            this.m_fItemOffsetOnPanel = fItemStartOffsetOnPanel;
            this.m_fMaxDurationPixels = fMaxDurationPixels;
            if ((!bResizeAtStart) && (fStartOffset >= 0))
                this.m_fMaxDurationPixels -= fStartOffset;
            this.m_fStartOffset = fStartOffset;
            // Snapshots the width now, because ActualWidth is the reference for all later size
            // arithmetic.
            this.m_fLayerStartWidth = this.ActualWidth;
            this.m_bResizeAtStart = bResizeAtStart;
            this.ResizeLayer.Width = this.m_fLayerStartWidth;
            this.ResizeLayer.Height = this.ActualHeight;
            this.ResizeLayer.Margin = new Thickness(0.0d);
            this.ResizeLayer.Visibility = System.Windows.Visibility.Visible;



        }

        /// <summary>
        /// In video-effect mode the start edge cannot go left of m_fMinStartPosPixels. For example,
        /// with the item at 200 and a minimum start of 150, a relative X of -80 is clamped to -50.
        /// The width cannot drop below the minimum: with a start width of 100 and a minimum of 40,
        /// a relative X of 80 gives 20, which is shifted back to 60 so the width is 40.
        /// </summary>
        private void UpdateResizingPositionScreenVideoEffect(double fMousePositionOnPanel, double fMousePositionOnPanelRelToItem)
        {
            if (this.m_bResizeAtStart)
            {
                // dont't resize more to the left than the video item start. else the cut function will not work
                double fVideoEffectItemMaxStart = this.m_fMinStartPosPixels - this.m_fItemOffsetOnPanel;
                if (fMousePositionOnPanelRelToItem < 0)
                    fMousePositionOnPanelRelToItem = Math.Max(fMousePositionOnPanelRelToItem, fVideoEffectItemMaxStart);

                // dont't resize shorter than the min resize length
                double fNewSize = this.m_fLayerStartWidth - fMousePositionOnPanelRelToItem;
                if (fNewSize < this.m_fMinDurationPixels)
                    fMousePositionOnPanelRelToItem -= this.m_fMinDurationPixels - fNewSize;

                this.ResizeLayer.Margin = new Thickness(fMousePositionOnPanelRelToItem, 0.0, 0.0, 0.0);
                this.ResizeLayer.Width = Math.Max(this.m_fMinDurationPixels, (this.m_fLayerStartWidth - fMousePositionOnPanelRelToItem));
            }
            else
            {
                // dont't resize more to the right than the video item end. else the cut function will not work
                double fVideoEffectItemMaxEnd = this.m_fMaxEndPosPixels - this.m_fItemOffsetOnPanel;
                // The end edge stays between the minimum width and m_fMaxEndPosPixels. For
                // example, with the item at 200 and a maximum end of 500, a relative X of 350
                // gives a width of 300.
                fMousePositionOnPanelRelToItem = Math.Max(Math.Min(fMousePositionOnPanelRelToItem, fVideoEffectItemMaxEnd), this.m_fMinDurationPixels);

                this.ResizeLayer.Width = fMousePositionOnPanelRelToItem;
                // The right margin here is minus the full width, unlike the normal end-resize
                // path, which subtracts only the growth beyond the start width.
                this.ResizeLayer.Margin = new Thickness(0.0, 0.0, -(this.ResizeLayer.Width), 0.0);
            }
        }

        /// <summary>
        /// update resize layer on mouse position
        /// </summary>
        /// <param name="fMousePositionOnPanel"></param>
        public void UpdateResizingPositionScreen(double fMousePositionOnPanel)
        {
       
                // Converts the panel X to item-relative pixels. In video-effect mode the whole
                // update is handed to the specialised method.
                double fMousePosOnPanelRelToItem = fMousePositionOnPanel - this.m_fItemOffsetOnPanel;
                if (this.m_bVideoEffectItemMode)
                {
                    UpdateResizingPositionScreenVideoEffect(fMousePositionOnPanel, fMousePosOnPanelRelToItem);
                    return;
                }
                if (this.m_bResizeAtStart)
                {
                    // dont't resize more to the left than the item start. else the overflow item
                    // can not be created
                    // dont't resize more to the left than the offset in VideoEffects
                    if ((fMousePosOnPanelRelToItem < 0) && (this.m_fStartOffset >= 0))
                        fMousePosOnPanelRelToItem = Math.Max(fMousePosOnPanelRelToItem, -this.m_fStartOffset);

                    // dont't resize more to the left than 0,because this is no working. This is because the panel
                    // has no time-data before 0
                    if (m_fStartOffset <= 0)
                    {
                        // With no positive start offset, the panel position is clamped at 0 before
                        // conversion, which replaces the clamp above when the offset is exactly 0.
                        // For example, with the item at 30 and the mouse at -10, the result is 0 -
                        // 30 = -30.
                        fMousePosOnPanelRelToItem = Math.Max(0, fMousePositionOnPanel);
                        fMousePosOnPanelRelToItem = fMousePosOnPanelRelToItem - this.m_fItemOffsetOnPanel;
                    }

                    // dont't resize shorter than the min resize length
                    double fNewSize = this.m_fLayerStartWidth - fMousePosOnPanelRelToItem;
                    // Keeps the new width within the limits by moving the start edge. For example,
                    // with a start width of 100 and a maximum of 150, a relative X of -80 gives
                    // 180, and adding 30 gives -50 and a width of 150.
                    if (fNewSize < this.m_fMinDurationPixels)
                        fMousePosOnPanelRelToItem -= this.m_fMinDurationPixels - fNewSize;
                    else if (fNewSize > this.m_fMaxDurationPixels)
                        fMousePosOnPanelRelToItem += fNewSize - this.m_fMaxDurationPixels;

                    // resize at begin
                    // there are two case,first one is normal item with no startoffset.
                    // second one is a item which has no boundary like normal items.but offset
                    // two items are thinked as one. So it will resize only in the related to item area
                    this.ResizeLayer.Margin = new Thickness(fMousePosOnPanelRelToItem,
                                                            0,
                                                            0,
                                                            0);
                    // The left margin moves the layer's start edge, and the width is reduced by
                    // the same amount so the end edge stays put.
                    this.ResizeLayer.Width = Math.Max(this.m_fMinDurationPixels, (this.m_fLayerStartWidth - fMousePosOnPanelRelToItem));
                }
                else
                {   // resize at end
                    // dont't resize shorter than the min resize length
                    if (fMousePosOnPanelRelToItem <= this.m_fLayerStartWidth)
                    {
                        // Shrinking at the end keeps the layer inside the item at no less than the
                        // minimum width, with no margin needed.
                        fMousePosOnPanelRelToItem = Math.Max(fMousePosOnPanelRelToItem, this.m_fMinDurationPixels);
                        this.ResizeLayer.Width = fMousePosOnPanelRelToItem;
                        this.ResizeLayer.Margin = new Thickness(0.0);
                    }
                    else if (fMousePosOnPanelRelToItem > this.m_fLayerStartWidth)
                    {
                        // dont't resize more than the max resize length
                        fMousePosOnPanelRelToItem = Math.Max(Math.Min(fMousePosOnPanelRelToItem, this.m_fMaxDurationPixels), this.m_fMinDurationPixels);

                        // new size
                        this.ResizeLayer.Width =fMousePosOnPanelRelToItem;
                        // A negative right margin equal to the growth lets the layer reach past
                        // the item's end. For example, a start width of 100, a maximum of 250 and
                        // a relative X of 300 give a width of 250 and a right margin of -150.
                        this.ResizeLayer.Margin = new Thickness(0.0d, 0.0, -(this.ResizeLayer.Width - m_fLayerStartWidth), 0.0);
                    }
                }
            
        }

        public bool IsResizeAtStart()
        {
            return this.m_bResizeAtStart;
        }

        /// <summary>
        /// X carries the item-relative start edge (the left margin) and Width carries the layer
        /// width. Y and Height are always 0, and the caller must convert the pixels.
        /// </summary>
        public Rect GetResizingResult()
        {
            return new Rect(this.ResizeLayer.Margin.Left, 0, this.ResizeLayer.Width, 0);
        }

        /// <summary>
        /// Only the cloned data and the action-controls flag reach the factory. Selection, hover,
        /// offsets and the resize state start fresh on the copy.
        /// </summary>
        public virtual object Clone()
        {
            return TimelineItemFactory.CreateItemFromItemData(this.Data.Clone(false), this.m_bActionControlsEnabled);
        }

        /// <summary>
        /// Skips the update only on an exact equality of doubles, then recomputes the container
        /// margin from all three offset fields.
        /// </summary>
        public void SetOverlayOffsetScale(double fScale)
        {
            if (fScale == this.m_fOffsetScale)
                return;
            this.m_fOffsetScale = fScale;
            this.ItemActionContainer.Margin = new Thickness((this.m_fOffset + this.m_fViewPortStartOffset) * this.m_fOffsetScale, 0, 0, 0);
            this.firePropertyChanged("DoDisplayItemActionContainer");
        }

        /// <summary>
        /// Uses the same margin formula as the scale setter, so either value can change
        /// independently.
        /// </summary>
        public void SetOverlayOffset(double fOffset)
        {
            if (fOffset == this.m_fOffset)
                return;
            this.m_fOffset = fOffset;
            this.ItemActionContainer.Margin = new Thickness((this.m_fOffset + this.m_fViewPortStartOffset) * this.m_fOffsetScale, 0, 0, 0);
            this.firePropertyChanged("DoDisplayItemActionContainer");
        }

        /// <summary>
        /// When the viewport start lies after the item start and no later than its end, the action
        /// container shifts so it stays visible. For example, with start 10, offset 2 and viewport
        /// 15, the shift is 3 and the margin is (2+3)*scale. With viewport 11 the shift is -1+1 =
        /// 0, so the container never moves left of its own offset.
        /// </summary>
        public void SetOverlayViewPortOffset(double fOffset)
        {
            // transition chain videoclips
            if (this.Data.StartTime < fOffset && this.Data.EndTime >= fOffset)
            {
                double fOffsetStart = this.Data.StartTime + m_fOffset;
                this.m_fViewPortStartOffset = fOffset - fOffsetStart;
                if ((m_fOffset > 0) && (fOffset >= this.Data.StartTime) && (fOffset <= fOffsetStart))
                    this.m_fViewPortStartOffset += fOffsetStart - fOffset;
            }
            else
                this.m_fViewPortStartOffset = 0;
            this.ItemActionContainer.Margin = new Thickness((this.m_fOffset + this.m_fViewPortStartOffset) * this.m_fOffsetScale, 0, 0, 0);
            this.firePropertyChanged("DoDisplayItemActionContainer");
        }

        public MainCommands GetDoubleclickCommand()
        {
            return this.m_DoubleclickCommand;
        }

        /// <summary>
        /// Removing a newly created delegate works because delegates compare equal by target and
        /// method. This detaches the old menu before it is dropped.
        /// </summary>
        protected void ClearContextMenu()
        {
            if (this.ContextMenu != null)
            {
                this.ContextMenu.Opened -= new RoutedEventHandler(ContextMenu_OpenedOrClosed);
                this.ContextMenu.Closed -= new RoutedEventHandler(ContextMenu_OpenedOrClosed);
            }
            this.ContextMenu = null;
        }
    

        public delegate void ActionMenuClickedHandler(object sender, ActionMenuClickedRoutedEventArgs e);
        /// <summary>
        /// Carries the menu item that was clicked, so handlers can read its command.
        /// </summary>
        public class ActionMenuClickedRoutedEventArgs : RoutedEventArgs
        {
            public ActionMenuClickedRoutedEventArgs(RoutedEvent routedEvent, ItemActionMenuItem menuItem)
                : base(routedEvent)
            {
                this.ActionMenu = menuItem;
            }

            public ItemActionMenuItem ActionMenu { get; protected set; }
        }

        /// <summary>
        /// Registered as a bubbling event owned by this type, with the custom handler signature.
        /// </summary>
        public static readonly RoutedEvent OnActionMenuClickedEvent =
            EventManager.RegisterRoutedEvent("OnActionMenuClicked", RoutingStrategy.Bubble, typeof(ActionMenuClickedHandler), typeof(TimelineBaseItem));

        /// <summary>
        /// Wraps AddHandler and RemoveHandler so the routed event can be used with the usual +=
        /// syntax.
        /// </summary>
        public event ActionMenuClickedHandler OnActionMenuClicked
        {
            add { AddHandler(OnActionMenuClickedEvent, value); }
            remove { RemoveHandler(OnActionMenuClickedEvent, value); }
        }

        /// <summary>
        /// Does nothing here. A derived item may override it to fill a transition menu when
        /// UpdateContextMenu asks for one.
        /// </summary>
        public virtual void AddTransitionBasedContextMenu()
        {
        }

        /// <summary>
        /// Always creates a fresh menu and subscribes to it. Callers run ClearContextMenu first so
        /// the previous menu's handlers are removed.
        /// </summary>
        protected void AddItemBasedContextMenu()
        {
            // create the items for the ItemBase-based parts - e.g. everything exept transition
            this.ContextMenu = new ContextMenu();
            this.ContextMenu.Opened += new RoutedEventHandler(this.ContextMenu_OpenedOrClosed);
            this.ContextMenu.Closed += new RoutedEventHandler(this.ContextMenu_OpenedOrClosed);

            // fill the context menu
            if (m_data is Interop.ItemData.TransitionItemData)
            {
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemDurationDlg, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemchangetransitiondlg, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemchangepicturedlg, this));
            }
            else if (m_data is Interop.ItemData.VideoItemData)
            {
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemstartend, this));
                // Unlike the buttons, the menu lists cut-commercials and split for video whatever
                // the timeline mode is.
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemcutcommercials, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemSplitAtCurrentPosition, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemeditvideoeffects, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemeditaudioeffect, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemeditsubtitle, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
            }
            else if (m_data is Interop.ItemData.PictureItemData)
            {
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemKenBurns, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemSplitAtCurrentPosition, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
            }
            else if (m_data is Interop.ItemData.ThemeItemDataBackground)
            {
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemDurationDlg, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemedittext, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
            }
            else if (m_data is Interop.ItemData.TextItemData)
            {
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemDurationDlg, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemedittext, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
            }
            else if (m_data is Interop.ItemData.ThemeItemDataSubtitleWithText)
            {
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemDurationDlg, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemedittext, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
            }
            else if (m_data is Interop.ItemData.ThemeItemDataSubtitle)
            {
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemDurationDlg, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
             }
            else if (m_data is Interop.ItemData.AudioItemData)
            {
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemDurationDlg, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemeditaudioeffect, this));
            }
            else if (m_data is Interop.ItemData.ThemeItemDataMusic)
            {
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemDurationDlg, this));
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
            }
            else if (m_data is Interop.ItemData.VideoEffectItemData)
            {
                // Uses the same effect classification as the buttons, so the menu and the buttons
                // offer the same edit command for a given effect.
                FilterEffects effect = (FilterEffects)((m_data as Interop.ItemData.VideoEffectItemData).FilterEffectType);
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
                if (utils.IsVideoColorCorrectionEffect(effect))
                {
                    this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemeditcoloreffect, this));
                }
                else if (utils.IsVideoSharpenEffect(effect))
                {
                    this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemeditsharpeneffect, this));
                }
                this.ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemDurationDlg, this));
            }

        }


        /// <summary>
        /// Only width changes matter, because the visibility test compares widths. The notification
        /// is queued on the dispatcher rather than raised inside the size-change handler.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
            {
                // call this later
                this.Dispatcher.BeginInvoke(
                    new Action(() =>
                        {
                            this.firePropertyChanged("DoDisplayItemActionContainer");
                        }
                        ),
                    null);
            }
        }

        /// <summary>
        /// Update the visual state, if needed
        /// </summary>
        /// <param name="e"></param>
        protected void UpdateContextMenu(MouseEventArgs e)
        {
      
                    // A null argument from MouseLeave drops the menu and resets the state to
                    // cms_Nothing.
                    if (e == null)
                    {
                        if (this.m_ContextMenuState == ContextMenuState.cms_Nothing)
                            return;

                        this.ClearContextMenu();
                        this.m_ContextMenuState = ContextMenuState.cms_Nothing;
                        return;
                    }
                    ItemActionControl targetActionItem = null;

                    // mouse on itemactioncontainer ?
                    targetActionItem = this.getActualItemActionControlFromContainer(this.ItemActionContainer, e);
                    // Over an action button, no item menu is kept, so the state is reset if one
                    // was built.
                    if (targetActionItem != null)
                    {
                        if (this.m_ContextMenuState == ContextMenuState.cms_Nothing)
                            return;

                        this.ClearContextMenu();
                        this.m_ContextMenuState = ContextMenuState.cms_Nothing;
                        return;
                    }

                    // mouse on StoryboardTransitionContainer ?
                    targetActionItem = this.getActualItemActionControlFromContainer(this.StoryboardTransitionContainer, e);
                    // Over the transition container, an item menu that is already built is swapped
                    // for whatever AddTransitionBasedContextMenu builds. The state is then
                    // recorded as cms_Nothing, so the next move over the item area builds the item
                    // menu again.
                    if (targetActionItem != null)
                    {
                        if (this.m_ContextMenuState == ContextMenuState.cms_Nothing)
                            return;

                        this.ClearContextMenu();
                        this.AddTransitionBasedContextMenu();
                        this.m_ContextMenuState = ContextMenuState.cms_Nothing;
                        return;
                    }

                    // otherwise 
                    if (this.m_ContextMenuState == ContextMenuState.cms_Item)
                        return;

                    // Sets the state before building, and the early return above means the item
                    // menu is built once per entry into the item area.
                    this.m_ContextMenuState = ContextMenuState.cms_Item;
                    this.ClearContextMenu();
                    this.AddItemBasedContextMenu();
                    return;
           
        }

        /// <summary>
        /// Update the visual state, if needed
        /// </summary>
        /// <param name="actionButton"></param>
        /// <param name="bIsMouseReleased"></param>
        protected void UpdateToolTip(ItemActionControl actionButton, bool bIsMouseReleased)
        {
            // Any exception thrown while replacing the tooltip is caught and dropped, so mouse
            // handling continues.
            try
            {
                string sNewToolTip = "";
                if (actionButton != null)
                    sNewToolTip = actionButton.GetToolTipString();

                // An unchanged string returns here, so moving within one button or over empty
                // space does not reopen the tooltip.
                if (this.m_sLastToolTip == sNewToolTip)
                    return;
                // The cache is updated even when the button is pressed and nothing opens, so that
                // text does not appear again until a different string arrives.
                this.m_sLastToolTip = sNewToolTip;

                // delete previous tooltip first
                if (this.m_ActualToolTip != null)
                    this.m_ActualToolTip.IsOpen = false;
                // The old tooltip is closed and detached before any new one is created, so at most
                // one is open.
                this.m_ActualToolTip = null;
                this.ToolTip = null;

                // Opens only after the mouse button is released and only for non-empty text. An
                // empty string just clears.
                if (bIsMouseReleased)
                    if (!string.IsNullOrEmpty(sNewToolTip))
                    {
                        this.m_ActualToolTip = new ToolTip()
                        {
                            Content = sNewToolTip
                        };
                        this.ToolTip = this.m_ActualToolTip;
                        this.m_ActualToolTip.IsOpen = true;
                    }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// gets the actual item action control or null, if no act item ar the mouse position present
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public virtual ItemActionControl GetActualItemActionControl(MouseEventArgs e)
        {
            // update GUI
            ItemActionControl hovered = this.getActualItemActionControlFromContainer(this.ItemActionContainer, e);
            // Pressing the left button feeds the pressed visual state, while the released state
            // decides whether the tooltip opens. The context menu is then updated for the same
            // position.
            this.UpdateActionButtonVisualStates(hovered, e.LeftButton == MouseButtonState.Pressed);
            this.UpdateToolTip(hovered, e.LeftButton == MouseButtonState.Released);


            this.UpdateContextMenu(e);
            return hovered;
        }

        /// <summary>
        /// Returns null for a missing container, missing event arguments, an invisible container or
        /// a point above it. Otherwise the hit visual is walked up to its ItemActionControl, and
        /// disabled controls are ignored.
        /// </summary>
        protected ItemActionControl getActualItemActionControlFromContainer(Panel container, MouseEventArgs e)
        {
            // if page is not visible, this will not work. So return null
            if ((container == null) || (e == null) || (!container.IsVisible))
                return null;

            // check the item
            ItemActionControl hovered = null;
            Point point = e.GetPosition(container);


            {
                if (point.Y >= 0)
                {
                    // A hit test on an invisible container yields nothing useful, which is why
                    // visibility is checked before this point.
                    HitTestResult result = VisualTreeHelper.HitTest(container, point);
                    if (result != null)
                    {
                        ItemActionControl hit = utils.FindParentItem<ItemActionControl>(result.VisualHit, this);
                        if ((hit != null) && hit.IsEnabled)
                        {
                            hovered = hit;
                        }
                    }
                }
            }
            return hovered;
        }

        /// <summary>
        /// Update the visual state of the action-controls
        /// </summary>
        /// <param name="hoveredActionButton"></param>
        /// <param name="bIsMouseDown"></param>
        public virtual void UpdateActionButtonVisualStates(ItemActionControl hoveredActionButton, bool bIsMouseDown)
        {
            // Every child of ItemActionContainer must be an ItemActionControl, because the loop
            // casts each child. Only the hovered button, if any, receives true.
            foreach (ItemActionControl actionButton in this.ItemActionContainer.Children)
            {
                actionButton.UpdateVisualState(actionButton == hoveredActionButton, bIsMouseDown);
            }
        }

        /// <summary>
        /// The base version returns the same clone of Data whatever button is passed. It is virtual
        /// so a derived item can choose data per button.
        /// </summary>
        public virtual Interop.ItemData.ItemData GetClonedItemDataForActionButton(Object actionButton)
        {
            return this.Data.Clone(false);
        }
    }
}
