/*
 * Wraps one display element and its item data as a single timeline item. The constructor sorts the
 * data type into a z-order, a set of filter flags and a floating flag, then hosts the display
 * element. Hover, selection and cut-position state feed the derived GUI flags that the XAML binds
 * to, and each setter re-raises those flags. Enabling action controls rebuilds the per-type button
 * strip and context menu; mouse handling hit-tests those buttons and updates their looks and
 * tooltip. Resizing runs StartResizing, then repeated UpdateResizingPosition, then
 * GetResizingResult and EndResizing, all on a separate ResizeLayer overlay.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Forms = System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using MovieStudio.Interfaces;
using MovieStudio.Classes;
using MovieStudio.Interop.ItemData;
using MovieStudio.Controls;
using MovieStudio.Interop.ThemeXml;

namespace MovieStudio.TimelinePanel
{
    public partial class TimelineBaseItem : NotifyPropertyChangedUserControl, ITimelineItem, ICloneable
    {
        /// <summary>
        /// Hosted visual, placed in ItemContainer by the constructor; it is also probed as
        /// ITimelineVisualItem for resizers and as ThemeBackgroundItem for the insert position.
        /// </summary>
        private FrameworkElement m_DisplayElement;
        private ItemData m_data;
        private bool m_bHovered;
        private bool m_bSelected;
        /// <summary>
        /// Any value other than CutPosition_None, while the item is cuttable, makes
        /// CuttingHoveredGui true, which suppresses the selected and hovered looks.
        /// </summary>
        private TimelineCutPositions m_nCutPosition;
        /// <summary>
        /// Layer order: 0 for chained items, 500 for transitions, 1000 for floating items, and
        /// 10000 for a floating item while it is hovered.
        /// </summary>
        private int m_nZorder;
        /// <summary>
        /// Last target passed to moveTo, kept so a repeated move to the same x starts no new
        /// animation.
        /// </summary>
        private double m_fxValue;
        private TimelineFilterValues m_nFilterValue;
        /// <summary>
        /// Which edge is being dragged; it picks the branch in UpdateResizingPosition and is
        /// reported by IsResizeAtStart.
        /// </summary>
        private bool m_bResizeAtStart;
        private double m_fItemOffsetOnPanel;
        /// <summary>
        /// Largest allowed layer width in pixels, already reduced by the start offset when the end
        /// edge is dragged.
        /// </summary>
        private double m_fMaxDuration;
        private double m_fStartOffset;
        /// <summary>
        /// Item width at the start of a resize; every later width is measured against it.
        /// </summary>
        private double m_fLayerStartWidth;
        /// <summary>
        /// The next three fields combine into the action strip margin as (offset + viewport offset)
        /// * scale.
        /// </summary>
        private double m_fOffset;
        private double m_fOffsetScale;
        private double m_fViewPortStartOffset;
        private bool m_bActionControlsEnabled;
        private bool m_bCursorInsideItem;
        /// <summary>
        /// Set for text, audio, music and subtitle items; it makes hovering lift the item to
        /// z-order 10000.
        /// </summary>
        private bool m_bFloatingItemAction;
        /// <summary>
        /// Returned by GetDoubleclickCommand; it stays none until DoEnableActionControls picks a
        /// command for the data type.
        /// </summary>
        private MainCommands m_DoubleclickCommand;
        /// <summary>
        /// The new tooltip text is compared with this, so an unchanged button does not close and
        /// reopen its tooltip.
        /// </summary>
        private string m_sLastToolTip;
        private ToolTip m_ActualToolTip;
        /// <summary>
        /// Set only for video and picture items and cleared by every EnableActionControls
        /// assignment; it gates UpdateActionControlsOnCursorPositionChanged.
        /// </summary>
        private bool m_bHasActionsThatNeedCursorInsideItem;
        /// <summary>
        /// Starts true; derived types can turn it off through IsCuttable to hide the resizers and
        /// the cutting look.
        /// </summary>
        private bool m_bIsCuttable = true;

        /// <summary>
        /// Bubbling routed event, so any ancestor in the visual tree can handle context menu
        /// actions from every item with one handler.
        /// </summary>
        public static readonly RoutedEvent OnActionMenuClickedEvent = EventManager.RegisterRoutedEvent("OnActionMenuClicked", RoutingStrategy.Bubble, typeof(ActionMenuClickedHandler), typeof(TimelineBaseItem));

        public delegate void ActionMenuClickedHandler(object sender, ActionMenuClickedRoutedEventArgs e);

        /// <summary>
        /// Carries the chosen menu item up the tree with the routed event.
        /// </summary>
        public class ActionMenuClickedRoutedEventArgs : RoutedEventArgs
        {
            public ActionMenuClickedRoutedEventArgs(RoutedEvent routedEvent, ItemActionMenuItem menuItem)
                : base(routedEvent)
            {
                ActionMenu = menuItem;
            }
            public ItemActionMenuItem ActionMenu
            {
                get;
                // Protected setter: handlers can read the menu item but cannot swap it.
                protected set;
            }
        }

        /// <summary>
        /// CLR wrapper over the routed event's handler store, so handlers attached here and
        /// handlers attached through AddHandler receive the same events.
        /// </summary>
        public event ActionMenuClickedHandler OnActionMenuClicked
        {
            add
            {
                AddHandler(OnActionMenuClickedEvent, value);
            }
            remove
            {
                RemoveHandler(OnActionMenuClickedEvent, value);
            }
        }

        public TimelineBaseItem(FrameworkElement DisplayElement, ItemData data)
        {
            this.Focusable = false;
            // Must run before the named XAML parts ItemContainer and ResizeLayer are touched
            // below, because they are unset until then.
            InitializeComponent();
            AllowDrop = true;

            m_DisplayElement = DisplayElement;
            m_data = data;

            m_nZorder = 0;

            m_nFilterValue = TimelineFilterValues.FilterBaseItem;
            m_bActionControlsEnabled = false;
            m_DoubleclickCommand = MainCommands.none;
            m_bFloatingItemAction = false;

            // Writes through to Data.SortIndex, so it must come after m_data is assigned; it
            // resets the data's sort index to 0.
            TimeLineTrackIndex = 0;

            // The type tests are taken in order and the first match wins, so a data type that
            // derives from a later one in the chain must stay above it.
            if (m_data is TransitionItemData)
            {
                m_nZorder = 500;
                m_nFilterValue |= TimelineFilterValues.FilterChainedItemData;
                m_nFilterValue |= TimelineFilterValues.FilterTransitionItemData;
                // Transitions are chained like video, but their length follows a reference item.
                m_nFilterValue |= TimelineFilterValues.FilterAutoLengthToReferenceItem;//added dynamic for transition item
            }
            else if (m_data is TextItemData)
            {
                m_nZorder = 1000;
                m_nFilterValue |= TimelineFilterValues.FilterReferenceItemData;
                m_nFilterValue |= TimelineFilterValues.FilterAutoLengthToReferenceItem;
                m_nFilterValue |= TimelineFilterValues.FilterRepositionCursorAfterInsert;
                // Floating items rise above their neighbours while hovered; see IsHovered.
                m_bFloatingItemAction = true;
            }
            else if (m_data is VideoItemData)
            {
                m_nZorder = 0;
                m_nFilterValue |= TimelineFilterValues.FilterChainedItemData;
                m_nFilterValue |= TimelineFilterValues.FilterChainedVideoPictureItemData;
            }
            else if (m_data is AudioItemData)
            {
                m_nFilterValue |= TimelineFilterValues.FilterReferenceItemData;
                m_nFilterValue |= TimelineFilterValues.FilterAutoLengthToTotalLength;//added dynamic for audio item
                m_nZorder = 1000;
                m_bFloatingItemAction = true;
            }
            else if (m_data is PictureItemData)
            {
                m_nZorder = 0;
                m_nFilterValue |= TimelineFilterValues.FilterChainedItemData;
                m_nFilterValue |= TimelineFilterValues.FilterChainedVideoPictureItemData;
            }
            else if (m_data is ThemeItemDataMusic)
            {
                m_nFilterValue |= TimelineFilterValues.FilterReferenceItemData;
                m_nFilterValue |= TimelineFilterValues.FilterAutoLengthToTotalLength;//added dynamic for music item
                m_nZorder = 1000;
                m_bFloatingItemAction = true;
            }
            else if (m_data is ThemeItemDataBackground)
            {
                m_nFilterValue |= TimelineFilterValues.FilterChainedItemData;
                m_nFilterValue |= TimelineFilterValues.FilterChainedVideoPictureItemData;
            }
            else if (m_data is ThemeItemDataSubtitleWithText)
            {
                m_nFilterValue |= TimelineFilterValues.FilterReferenceItemData;
                m_nFilterValue |= TimelineFilterValues.FilterRepositionCursorAfterInsert;
                m_nFilterValue |= TimelineFilterValues.FilterAutoLengthToReferenceItem;
                m_bFloatingItemAction = true;
                m_nZorder = 1000;
            }
            else if (m_data is ThemeItemDataSubtitle)
            {
                m_nFilterValue |= TimelineFilterValues.FilterReferenceItemData;
                m_nFilterValue |= TimelineFilterValues.FilterRepositionCursorAfterInsert;
                m_bFloatingItemAction = true;
                m_nZorder = 1000;
            }
            else
            {
                // Any other data type stops construction, so every new ItemData subtype needs a
                // branch here and in DoEnableActionControls.
                throw new Exception("unknown item added to timelinebaseitem");
            }

            m_fxValue = 0.0;
            m_bHovered = false;
            m_bSelected = false;
            m_nCutPosition = TimelineCutPositions.CutPosition_None;

            // Makes XAML bindings such as SelectedGui and DoDisplayItemActionContainer resolve
            // against this item.
            DataContext = this;
            // Clipping stays on except during a resize, when StartResizing turns it off so the
            // ResizeLayer can draw past the item's bounds.
            ClipToBounds = true;

            m_DisplayElement.HorizontalAlignment = HorizontalAlignment.Stretch;
            ItemContainer.Children.Add(m_DisplayElement);

            // Hidden until StartResizing shows it; the IsCuttable setter also shows or hides it.
            ResizeLayer.Visibility = System.Windows.Visibility.Collapsed;

            m_bResizeAtStart = false;

            //always set this line here....
            m_fOffset = 0;
            m_fOffsetScale = 1.0;
            m_fViewPortStartOffset = 0;

            m_sLastToolTip = "";
            m_ActualToolTip = null;

            // Leaving the item clears the hover and pressed looks on every action button and
            // closes any open tooltip.
            MouseLeave += new MouseEventHandler(TimelineBaseItem_MouseLeave);
        }
        ~TimelineBaseItem()
        {
            m_DisplayElement = null;
            m_data = null;
        }
        /// <summary>
        /// The setter pushes the flag to the display element's resizers and to the ResizeLayer,
        /// then re-raises the three GUI flags because CuttingHoveredGui depends on it.
        /// </summary>
        protected bool IsCuttable
        {
            get
            {
                return m_bIsCuttable;
            }
            set
            {
                m_bIsCuttable = value;
                ITimelineVisualItem displayItem = m_DisplayElement as ITimelineVisualItem;
                if (displayItem != null)
                {
                    displayItem.DisplayResizers = m_bIsCuttable;
                }
                ResizeLayer.Visibility = m_bIsCuttable ? Visibility.Visible : Visibility.Collapsed;
                firePropertyChanged("SelectedGui");
                firePropertyChanged("HoveredGui");
                firePropertyChanged("CuttingHoveredGui");
            }
        }
        /// <summary>
        /// Only a theme background item picks its own position; every other display element gets
        /// full.
        /// </summary>
        public ThemeItem.ThemePositionEnum GetPreferredInsertPosition()
        {
            ThemeBackgroundItem item = m_DisplayElement as ThemeBackgroundItem;
            if (item == null)
            {
                return ThemeItem.ThemePositionEnum.full;
            }
            else
            {
                return item.GetPreferredInsertPosition();
            }
        }
        /// <summary>
        /// Uses the display element's set Height rather than ActualHeight, so it is NaN when no
        /// height was set.
        /// </summary>
        public double PreferredHeight
        {
            get
            {
                return m_DisplayElement.Height;
            }
        }
        private void TimelineBaseItem_MouseLeave(object sender, MouseEventArgs e)
        {
            UpdateActionButtonVisualStates(null, false);
            UpdateToolTip(null, true);
        }
    
        public bool IsCursorInsideItem
        {
            get
            {
                return m_bCursorInsideItem;
            }
        }
        /// <summary>
        /// Example: with StartTime 10 and Duration 5, a cursor at 12 gives offset 2 and counts as
        /// inside, while 10 or 15 do not, because both bounds are strict. Items without such
        /// actions return early and keep their last value.
        /// </summary>
        public void UpdateActionControlsOnCursorPositionChanged(double fCursorTimePosition)
        {
            if (!m_bHasActionsThatNeedCursorInsideItem)
            {
                return;
            }
            double fItemOffset = fCursorTimePosition - Data.StartTime;
            m_bCursorInsideItem = (fItemOffset > 0) && (fItemOffset < Data.Duration);
            firePropertyChanged("IsCursorInsideItem");
        }
 
        /// <summary>
        /// Raised from this item, so the event bubbles up through its ancestors like a button
        /// action would.
        /// </summary>
        internal void HandleItemActionClickFromContextMenu(ItemActionMenuItem menuItem)
        {
            RaiseEvent(new ActionMenuClickedRoutedEventArgs(TimelineBaseItem.OnActionMenuClickedEvent, menuItem));
        }

        /// <summary>
        /// Adds to ItemActionContainer and to the new menu without clearing the strip first, so it
        /// relies on the EnableActionControls setter having cleared it.
        /// </summary>
        public virtual void DoEnableActionControls()
        {
            ContextMenu = new System.Windows.Controls.ContextMenu();
            // Both events re-evaluate DoDisplayItemActionContainer, which hides the button strip
            // while the menu is open.
            ContextMenu.Opened += new RoutedEventHandler(ContextMenu_OpenedOrClosed);
            ContextMenu.Closed += new RoutedEventHandler(ContextMenu_OpenedOrClosed);

            // The strip lists delete first, while the menu lists it last.
            if (Data is TransitionItemData)
            {
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemDurationDlg, this));
                m_DoubleclickCommand = MainCommands.itemDurationDlg;
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemDurationDlg, this));
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
            }
            else if (Data is VideoItemData)
            {
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemSplitAtCurrentPosition, this));
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemstartend, this));
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemaddeffect, this));
                m_DoubleclickCommand = MainCommands.itemaddeffect;
                // Split at the current position depends on where the cursor is, so the
                // cursor-inside tracking is switched on.
                m_bHasActionsThatNeedCursorInsideItem = true;
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemstartend, this));
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemSplitAtCurrentPosition, this));
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemaddeffect, this));
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
            }
            else if (Data is PictureItemData)
            {
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemSplitAtCurrentPosition, this));
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemKenBurns, this));
                m_DoubleclickCommand = MainCommands.itemKenBurns;
                m_bHasActionsThatNeedCursorInsideItem = true;
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemKenBurns, this));
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemSplitAtCurrentPosition, this));
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
            }
            else if (Data is ThemeItemDataBackground)
            {

                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemDurationDlg, this));
                // The double-click maps to itemedittext even though no edit-text button is added
                // to the strip.
                m_DoubleclickCommand = MainCommands.itemedittext;
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemDurationDlg, this));
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
            }
            else if (Data is TextItemData)
            {
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemDurationDlg, this));
                m_DoubleclickCommand = MainCommands.itemedittext;
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemDurationDlg, this));
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
            }
            else if (Data is ThemeItemDataSubtitleWithText)
            {
                m_DoubleclickCommand = MainCommands.itemedittext;
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemDurationDlg, this));
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemDurationDlg, this));
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
            }
            else if (Data is ThemeItemDataSubtitle)
            {
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemDurationDlg, this));
                m_DoubleclickCommand = MainCommands.itemedittext;
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemDurationDlg, this));
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
            }
            else if (Data is AudioItemData)
            {
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemDurationDlg, this));
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemDurationDlg, this));
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
            }
            else if (Data is ThemeItemDataMusic)
            {
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemdelete, this));
                ItemActionContainer.Children.Add(new ItemActionControl(MainCommands.itemDurationDlg, this));
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemDurationDlg, this));
                ContextMenu.Items.Add(new ItemActionMenuItem(MainCommands.itemdelete, this));
            }
        }
   
        /// <summary>
        /// Every assignment, true or false, tears down the old menu and strip before rebuilding, so
        /// setting true twice does not duplicate the buttons.
        /// </summary>
        public virtual bool EnableActionControls
        {
            get
            {
                return m_bActionControlsEnabled;
            }
            set
            {
                m_bActionControlsEnabled = value;
                m_bHasActionsThatNeedCursorInsideItem = false;
                if (ContextMenu != null)
                {
                    // Unhooks the handlers so events from the discarded menu no longer reach this
                    // item.
                    ContextMenu.Opened -= ContextMenu_OpenedOrClosed;
                    ContextMenu.Closed -= ContextMenu_OpenedOrClosed;
                }
                ContextMenu = null;
                ItemActionContainer.Children.Clear();
                if (value)
                {
                    DoEnableActionControls();
                }
            }
        }
        public System.Windows.FrameworkElement DisplayElement
        {
            get
            {
                return m_DisplayElement;
            }
        }
        /// <summary>
        /// The storyboards animate RenderTransform.X, so a TranslateTransform must be in place;
        /// each Loaded event resets it to x 0.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ItemContainer.RenderTransform = new TranslateTransform(0, 0);
        }

    
        public int zOrder
        {
            get
            {
                return m_nZorder;
            }
        }
        /// <summary>
        /// Taken from the data, so the id follows whatever ItemData the item currently holds.
        /// </summary>
        public long UniqueId
        {
            get
            {
                return m_data.UniqueId;
            }
        }
        public TimelineFilterValues FilterValue
        {
            get
            {
                return m_nFilterValue;
            }
        }
        public ItemData Data
        {
            get
            {
                return m_data;
            }
            set
            {
                m_data = value;
            }
        }
        /// <summary>
        /// One key frame at 100 ms: the animation eases from the current animated value to the
        /// target. The path "(0).(1)" indexes the chain as RenderTransform, then
        /// TranslateTransform.X.
        /// </summary>
        private Storyboard createMoveToStoryboard(double value)
        {
            Storyboard s = new Storyboard();

            DependencyProperty[] propertyChain = new DependencyProperty[] 
                { 
                  UIElement.RenderTransformProperty, 
                  TranslateTransform.XProperty 
                };
            DoubleAnimationUsingKeyFrames a = new DoubleAnimationUsingKeyFrames();
            PropertyPath xAnimationPath = new PropertyPath("(0).(1)", propertyChain);
            Storyboard.SetTargetProperty(a, xAnimationPath);

            EasingDoubleKeyFrame d2 = new EasingDoubleKeyFrame();
            d2.KeyTime = KeyTime.FromTimeSpan(new TimeSpan(0, 0, 0, 0, 100));
            d2.Value = value;
            a.KeyFrames.Add(d2);

            s.Children.Add(a);

            return s;
        }
        /// <summary>
        /// Two key frames: the item jumps to value1 at 0 ms, then eases to value2 by 100 ms.
        /// </summary>
        private Storyboard createMoveStoryboard(double value1, double value2)
        {
            Storyboard s = new Storyboard();

            DependencyProperty[] propertyChain = new DependencyProperty[] 
                { 
                  UIElement.RenderTransformProperty, 
                  TranslateTransform.XProperty 
                };
            DoubleAnimationUsingKeyFrames a = new DoubleAnimationUsingKeyFrames();
            PropertyPath xAnimationPath = new PropertyPath("(0).(1)", propertyChain);
            Storyboard.SetTargetProperty(a, xAnimationPath);

            EasingDoubleKeyFrame d1 = new EasingDoubleKeyFrame();
            d1.KeyTime = KeyTime.FromTimeSpan(new TimeSpan(0, 0, 0, 0, 0));
            d1.Value = value1;
            a.KeyFrames.Add(d1);

            EasingDoubleKeyFrame d2 = new EasingDoubleKeyFrame();
            d2.KeyTime = KeyTime.FromTimeSpan(new TimeSpan(0, 0, 0, 0, 100));
            d2.Value = value2;
            a.KeyFrames.Add(d2);

            s.Children.Add(a);

            return s;
        }
        /// <summary>
        /// The cutting look overrides the selected look.
        /// </summary>
        public bool SelectedGui //is used in XAML
        {
            get
            {
                return m_bSelected && (!CuttingHoveredGui);
            }
        }
        /// <summary>
        /// Combined with the two properties beside it, at most one of the three looks is true at a
        /// time: cutting wins, then selected, then hovered.
        /// </summary>
        public bool HoveredGui //is used in XAML
        {
            get
            {
                return (m_bHovered && (!CuttingHoveredGui) && (!m_bSelected));
            }
        }
        public bool CuttingHoveredGui //is used in XAML
        {
            get
            {
                return (m_bIsCuttable && (m_nCutPosition != TimelineCutPositions.CutPosition_None));
            }
        }
        /// <summary>
        /// The setter raises every derived flag because each one reads m_bSelected directly or
        /// through the cutting look.
        /// </summary>
        public bool Selected
        {
            get
            {
                return m_bSelected;
            }
            set
            {
                m_bSelected = value;
                firePropertyChanged("Selected");
                firePropertyChanged("SelectedGui");
                firePropertyChanged("HoveredGui");
                firePropertyChanged("CuttingHoveredGui");
            }
        }
        /// <summary>
        /// There is no equality check, so each assignment re-raises the GUI flags, including the
        /// one in EndResizing.
        /// </summary>
        public TimelineCutPositions CutPosition
        {
            get
            {
                return m_nCutPosition;
            }
            set
            {
                m_nCutPosition = value;
                firePropertyChanged("SelectedGui");
                firePropertyChanged("HoveredGui");
                firePropertyChanged("CuttingHoveredGui");
            }
        }
        /// <summary>
        /// Same-value assignments return early, which avoids repeated notifications and z-order
        /// changes.
        /// </summary>
        public bool IsHovered
        {
            get
            {
                return m_bHovered;
            }
            set
            {
                if (value == m_bHovered)
                    return;
                m_bHovered = value;
                
                // zOrder itself raises no change notification, so whatever orders the items has to
                // read it again.
                if( m_bFloatingItemAction )
                {
                    if (m_bHovered)
                    {
                        m_nZorder = 10000;
                    }
                    else
                    {
                        m_nZorder = 1000;
                    }
                }

                firePropertyChanged("IsHovered");
                firePropertyChanged("SelectedGui");
                firePropertyChanged("HoveredGui");
                firePropertyChanged("CuttingHoveredGui");
                firePropertyChanged("DoDisplayItemActionContainer");
            }
        }
        /// <summary>
        /// Shown only while hovered, visible, with no open context menu, and wide enough. Example:
        /// with a left margin of 20 and a strip 60 wide, the item must be at least 80 plus
        /// MinItemScreenWidth wide.
        /// </summary>
        public bool DoDisplayItemActionContainer
        {
            get
            {
                if (m_bHovered && IsVisible) //somehow the IsHovered() above is fired when removing child?!
                {
                    if(ContextMenu!=null && ContextMenu.IsOpen)
                    {
                        return false;
                    }

                    Thickness marginItemContainer = ItemActionContainer.Margin;
                    if (marginItemContainer.Left + ItemActionContainer.ActualWidth + GlobalDefines.MinItemScreenWidth <= this.ActualWidth)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        private void ContextMenu_OpenedOrClosed(object sender, RoutedEventArgs e)
        {
            firePropertyChanged("DoDisplayItemActionContainer");
        }
        /// <summary>
        /// Within a tolerance of 1e-05 the call does nothing; since m_fxValue starts at 0, a first
        /// moveTo(0) starts no animation.
        /// </summary>
        public void moveTo(double xValue)
        {
            if (utils.IsDoubleEqual(m_fxValue, xValue, 1e-05))
                return;

            m_fxValue = xValue;
            ItemContainer.BeginStoryboard(createMoveToStoryboard(m_fxValue));
        }

        /// <summary>
        /// Does not update m_fxValue, so a later moveTo compares against the last moveTo target,
        /// not against this end position.
        /// </summary>
        public void move(double xStartPos, double xEndPos)
        {
            ItemContainer.BeginStoryboard(createMoveStoryboard(xStartPos, xEndPos));
        }

        /// <summary>
        /// Restores clipping, shrinks the layer to 1x1 with no margin, and resets CutPosition,
        /// which re-raises the GUI flags.
        /// </summary>
        public void EndResizing()
        {
            ClipToBounds = true;

            ResizeLayer.Visibility = Visibility.Collapsed;
            ResizeLayer.Margin = new Thickness(0);
            ResizeLayer.Width = 1;
            ResizeLayer.Height = 1;
            CutPosition = TimelineCutPositions.CutPosition_None;
        }
        /// <summary>
        /// On items that cannot be cut this returns at once without recording any resize state.
        /// Example: a max of 300 with a start offset of 50 while dragging the end leaves 250 as the
        /// widest layer.
        /// </summary>
        public void StartResizing(double fItemStartOffsetOnPanel, double fMaxDurationPixels, double fStartOffset, double height, bool bResizeAtStart)
        {
            if (!m_bIsCuttable)
            {
                return;
            }

            ClipToBounds = false;

            m_fItemOffsetOnPanel = fItemStartOffsetOnPanel;
            m_fMaxDuration = fMaxDurationPixels;
            if ((bResizeAtStart == false) && (fStartOffset >= 0))
            {
                m_fMaxDuration -= fStartOffset;
            }
            m_fStartOffset = fStartOffset;
            // The layer starts out covering the item exactly, with no margin.
            m_fLayerStartWidth = ActualWidth;
            m_bResizeAtStart = bResizeAtStart;

            ResizeLayer.Width = m_fLayerStartWidth;
            ResizeLayer.Height = ActualHeight;

            ResizeLayer.Margin = new Thickness(0);
            ResizeLayer.Visibility = Visibility.Visible;
        }
       
        /// <summary>
        /// Turns the panel mouse x into an item-relative x. Start-edge drags move the left margin
        /// and end-edge drags change only the width, and both are clamped between fMinWidth and
        /// m_fMaxDuration.
        /// </summary>
        public void UpdateResizingPosition(double fMousePositionOnPanel, double fMinWidth)
        {
            fMousePositionOnPanel -= m_fItemOffsetOnPanel;
            if (m_bResizeAtStart)
            {
                // A non-negative start offset limits how far the start edge can move left.
                // Example: offset 30 and mouse at -50 give -30, so the layer has margin -30 and
                // width 230 when it started at 200.
                if ((fMousePositionOnPanel < 0) && (m_fStartOffset >= 0))
                {
                    fMousePositionOnPanel = Math.Max(fMousePositionOnPanel, -m_fStartOffset);
                }
                double fActualWidth = m_fLayerStartWidth - fMousePositionOnPanel;
                if (fActualWidth < fMinWidth)
                {
                    // Pushes the edge back so the minimum width holds. Example: start width 200,
                    // min 20 and mouse at 190 give width 10, so x moves to 180 and the width
                    // becomes 20.
                    fMousePositionOnPanel -= fMinWidth - fActualWidth;
                }
                else if (fActualWidth > m_fMaxDuration)
                {
                    // Pulls the edge forward so the width does not exceed the max. Example: mouse
                    // at -100 with start width 200 and max 250 gives width 300, so x becomes -50
                    // and the width 250.
                    fMousePositionOnPanel += fActualWidth - m_fMaxDuration;
                }
                
                ResizeLayer.Margin = new Thickness(fMousePositionOnPanel, 0, 0, 0);
                ResizeLayer.Width = Math.Max(fMinWidth, m_fLayerStartWidth - fMousePositionOnPanel);
                return;
            }
            // Growing past the original width: the negative right margin lets the layer extend
            // beyond the item. Example: start 200, mouse 260, max 250 give width 250 and right
            // margin -50.
            if (fMousePositionOnPanel > m_fLayerStartWidth)
            {
                fMousePositionOnPanel = Math.Max(Math.Min(fMousePositionOnPanel, m_fMaxDuration), fMinWidth);
                ResizeLayer.Width = fMousePositionOnPanel;
                ResizeLayer.Margin = new Thickness(0, 0, m_fLayerStartWidth - ResizeLayer.Width, 0);
                return;
            }
            // Shrinking within the original width only enforces the minimum and keeps the margin
            // at zero.
            fMousePositionOnPanel = Math.Max(fMousePositionOnPanel, fMinWidth);
            ResizeLayer.Width = fMousePositionOnPanel;
            ResizeLayer.Margin = new Thickness(0);
        }
        public bool IsResizeAtStart()
        {
            return m_bResizeAtStart;
        }
        /// <summary>
        /// X is the shift of the start edge, 0 for end-edge resizes, and Width is the new width; Y
        /// and Height are always 0. Example: the start-edge case above yields (-30, 0, 230, 0).
        /// </summary>
        public Rect GetResizingResult()
        {
            return new Rect(ResizeLayer.Margin.Left, 0, ResizeLayer.Width, 0);
        }
        /// <summary>
        /// Builds a fresh item through the factory from cloned data and keeps the current
        /// action-control state.
        /// </summary>
        public virtual object Clone()
        {
            ItemData clonedData = Data.Clone(false);
            return TimelineItemFactory.CreateItemFromItemData(clonedData, m_bActionControlsEnabled);
        }
        /// <summary>
        /// Each of the three overlay setters recomputes the same margin. Example: an offset of 6, a
        /// viewport offset of 0 and a scale of 2 put the strip 12 from the left.
        /// </summary>
        public void SetOverlayOffsetScale(double fScale)
        {
            if (fScale == m_fOffsetScale)
                return;
            m_fOffsetScale = fScale;

            ItemActionContainer.Margin = new Thickness((m_fOffset + m_fViewPortStartOffset) * m_fOffsetScale, 0, 0, 0);
            firePropertyChanged("DoDisplayItemActionContainer");
        }
        public void SetOverlayOffset(double fOffset)
        {
            if (fOffset == m_fOffset)
                return;
            m_fOffset = fOffset;
 
            ItemActionContainer.Margin = new Thickness((m_fOffset + m_fViewPortStartOffset) * m_fOffsetScale, 0, 0, 0);
            firePropertyChanged("DoDisplayItemActionContainer");
        }

        /// <summary>
        /// When the viewport start falls inside the item, with StartTime &lt; fOffset &lt;=
        /// EndTime, the strip is pushed to the visible left edge. Example: StartTime 10, m_fOffset
        /// 0 and fOffset 14 give a viewport offset of 4.
        /// </summary>
        public void SetOverlayViewPortOffset(double fOffset)
        {
            if ((Data.StartTime < fOffset) && (Data.EndTime >= fOffset))
            {
                double fLeftEdge = Data.StartTime + m_fOffset;
                m_fViewPortStartOffset = fOffset - fLeftEdge;
                // If the strip's own offset already lies at or past the viewport start, this
                // cancels the shift. Example: m_fOffset 6 and fOffset 14 give -2 + 2 = 0.
                if ((m_fOffset > 0) && (fOffset >= Data.StartTime) && (fOffset <= fLeftEdge))
                {
                    m_fViewPortStartOffset += fLeftEdge - fOffset;
                }
            }
            else
            {
                m_fViewPortStartOffset = 0;
            }

            ItemActionContainer.Margin = new Thickness((m_fOffset + m_fViewPortStartOffset) * m_fOffsetScale, 0, 0, 0);
            firePropertyChanged("DoDisplayItemActionContainer");
        }

        public int TimeLineTrackIndex //is set by the TimelinePanel or the rendering of Story.xml at export/preview
        {
            get
            {
                return Data.SortIndex;
            }
            set
            {
                Data.SortIndex = value;
            }
        }

        /// <summary>
        /// This is none for audio and music items and for items whose action controls were never
        /// enabled.
        /// </summary>
        public MainCommands GetDoubleclickCommand()
        {
            return m_DoubleclickCommand;
        }

        /// <summary>
        /// With the mouse pressed, the text is recorded but no tooltip opens, so releasing over the
        /// same button shows nothing until the text changes. Exceptions are caught and ignored.
        /// </summary>
        protected void UpdateToolTip(ItemActionControl actionButton, bool bIsMouseReleased)
        {
            try
            {
                String sToolTip = "";
                if (actionButton != null)
                {
                    sToolTip = actionButton.GetToolTipString();
                }
                if (m_sLastToolTip == sToolTip)
                {
                    return;
                }
                m_sLastToolTip = sToolTip;
                if (m_ActualToolTip != null)
                {
                    m_ActualToolTip.IsOpen = false;
                }
                m_ActualToolTip = null;
                ToolTip = null;
                if (bIsMouseReleased && (!String.IsNullOrEmpty(sToolTip)))
                {
                    m_ActualToolTip = new ToolTip();
                    m_ActualToolTip.Content = sToolTip;
                    ToolTip = m_ActualToolTip;
                    m_ActualToolTip.IsOpen = true;
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Hit-tests the strip, then updates the button looks and the tooltip from the left button
        /// state, and returns the hovered button or null.
        /// </summary>
        public virtual ItemActionControl GetActualItemActionControl(MouseEventArgs e)
        {
            ItemActionControl hoveredActionButton = getActualItemActionControlFromContainer(ItemActionContainer, e);
            UpdateActionButtonVisualStates(hoveredActionButton, e.LeftButton == MouseButtonState.Pressed);
            UpdateToolTip(hoveredActionButton, e.LeftButton == MouseButtonState.Released);
            return hoveredActionButton;
        }

        protected ItemActionControl getActualItemActionControlFromContainer(System.Windows.Controls.Panel container, MouseEventArgs e)
        {
            if (container == null || e == null || !container.IsVisible)
            {
                return null;
            }
            ItemActionControl hoveredActionButton = null;
            Point p = e.GetPosition(container);

            // Points above the container are skipped before any hit test runs.
            if (p.Y >= 0)
            {
                HitTestResult res = VisualTreeHelper.HitTest(container, p);
                if (res != null)
                {
                    // The hit test returns the deepest visual, so this walks up to the enclosing
                    // ItemActionControl; a disabled button counts as no button.
                    ItemActionControl actionControl = utils.FindParentItem<ItemActionControl>(res.VisualHit, this);
                    if (actionControl != null && actionControl.IsEnabled)
                    {
                        hoveredActionButton = actionControl;
                    }
                }
            }
            return hoveredActionButton;
        }

        public virtual void UpdateActionButtonVisualStates(ItemActionControl hoveredActionButton, bool bIsMouseDown)
        {
            // The foreach casts every child to ItemActionControl, so any other element in the
            // strip would throw InvalidCastException.
            foreach (ItemActionControl actionButton in ItemActionContainer.Children)
            {
                actionButton.UpdateVisualState(actionButton == hoveredActionButton, bIsMouseDown);
            }
        }

        /// <summary>
        /// The base version ignores which button was used and returns a clone of this item's data.
        /// </summary>
        public virtual ItemData GetClonedItemDataForActionButton(object actionButton)
        {
            return Data.Clone(false);
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
            {
                // Queued on the dispatcher rather than raised inline, so the width check runs
                // after this handler returns.
                this.Dispatcher.BeginInvoke(new Action(() => this.firePropertyChanged("DoDisplayItemActionContainer")));
            }
        }
    }
}
