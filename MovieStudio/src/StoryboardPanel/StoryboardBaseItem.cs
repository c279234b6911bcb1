/*
 * Wraps timeline display elements and their item data as storyboard items, and builds those items
 * from item data, media file URIs or drag-and-drop transfer objects. StoryboardBaseItem keeps a
 * preferred width that never drops below a minimum, shifts itself to show where a drop will land,
 * and hosts an optional action control for the transition that follows it. Mouse hit-testing,
 * visual states and cloning for that control are handled here before the TimelineBaseItem base
 * takes over. StoryboardItemFactory picks the concrete item type by testing the input against
 * known types in a fixed order, and the first match wins. Clone goes back through the factory, so
 * any data type the factory cannot map makes cloning throw.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Input;
using System.Windows.Media;
using MovieStudio.Classes;
using MovieStudio.TimelinePanel;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;

namespace MovieStudio.StoryboardPanel
{
    /// <summary>
    /// Storyboard wrapper around a TimelineBaseItem. Both constructors pass the display element and
    /// item data to the base unchanged and only add the storyboard width and cut setup.
    /// </summary>
    public class StoryboardBaseItem : TimelineBaseItem
    {
        /// <summary>
        /// Backing value for PreferredWidth. Both constructors go through the setter, so it is at
        /// least splittedstoryboard_item_minwidth from construction on.
        /// </summary>
        private double m_fPreferredWidth;


        public StoryboardBaseItem(FrameworkElement DisplayElement, MovieStudio.Interop.ItemData.ItemData data)
            : base(DisplayElement, data)
        {
            PreferredWidth = GlobalDefines.storyboard_item_width;
            // IsCuttable follows utils.IsReferenceItem. UpdateItemWidth uses the same test to
            // decide whether the width follows the item's time span.
            IsCuttable = utils.IsReferenceItem(data);
        }

        /// <summary>
        /// Wraps an existing timeline item by handing its DisplayElement and Data to the base
        /// constructor. The width and cut setup is the same as in the other constructor.
        /// </summary>
        public StoryboardBaseItem(TimelineBaseItem timelineItem) : base(timelineItem.DisplayElement, timelineItem.Data)
        {
            PreferredWidth = GlobalDefines.storyboard_item_width;

            IsCuttable = utils.IsReferenceItem(timelineItem.Data);
        }


        /// <summary>
        /// Where a dragged item would land relative to this item. The DropPosition setter turns
        /// each value into a horizontal shift.
        /// </summary>
        public enum ItemDropPositions
        {
            None,
            Before,
            After
        }

        ItemDropPositions m_DropPosition;
        public ItemDropPositions DropPosition
        {
            get { return m_DropPosition; }
            set
            {
                m_DropPosition = value;
                // moveTo receives 0 for None, +DRAG_DROP_MOVETRANSITIONS for Before and its
                // negation for After. A cast value outside the three names is stored but triggers
                // no move.
                switch (m_DropPosition)
                {
                    case ItemDropPositions.None:
                        moveTo(0);
                        break;
                    case ItemDropPositions.Before:
                        moveTo(GlobalDefines.DRAG_DROP_MOVETRANSITIONS);
                        break;
                    case ItemDropPositions.After:
                        moveTo(-GlobalDefines.DRAG_DROP_MOVETRANSITIONS);
                        break;
                }
            }
        }

        #region Properties

        /// <summary>
        /// Width the storyboard wants for this item. The setter also assigns it to Width, so both
        /// read the same value right after a set.
        /// </summary>
        public double PreferredWidth
        {
            get { return m_fPreferredWidth; }
            set
            {
                // NaN falls back to the minimum, and smaller values are raised to it. For example,
                // if the minimum were 40, a value of 25 becomes 40 while 120 stays 120.
                if (Double.IsNaN(value))
                    m_fPreferredWidth = GlobalDefines.splittedstoryboard_item_minwidth;
                else
                    m_fPreferredWidth = Math.Max(GlobalDefines.splittedstoryboard_item_minwidth, value);

                this.Width = m_fPreferredWidth;
            }
        }

        /// <summary>
        /// Resizes the item so its width matches the screen span of its time range. It uses a
        /// time-to-position mapping supplied by the caller and passes true for both ends.
        /// </summary>
        public void UpdateItemWidth(Func<double, bool, double> calcTimeToScreenPosFunc)
        {
            if (calcTimeToScreenPosFunc == null)
                return;

            // Only reference items are sized by time. Other items keep their current width, and so
            // does any item when the mapping is null.
            if (Data == null || !utils.IsReferenceItem(Data))
                return;

            // Example: if the mapping puts StartTime at 100 and EndTime at 340, the width becomes
            // 240. A zero or reversed span gives a value of zero or less, which PreferredWidth
            // raises to the minimum.
            double value = calcTimeToScreenPosFunc(Data.EndTime, true) - calcTimeToScreenPosFunc(Data.StartTime, true);
            PreferredWidth = value;
        }

        #endregion

        /// <summary>
        /// Transition that follows this item. Setting it rebuilds the transition container so that
        /// it holds either one action control for the transition or nothing.
        /// </summary>
        public TransitionItem NextTransition
        {
            get { return m_nextTransition; }
            set
            {
                // Assigning the same instance again returns early, so the container is not rebuilt
                // and no change notification fires.
                if (m_nextTransition == value)
                    return;

                m_nextTransition = value;

                // Clearing first keeps at most one TransitionItemActionControl in the container.
                // Assigning null leaves the container empty.
                StoryboardTransitionContainer.Children.Clear();
                if (m_nextTransition != null)
                    StoryboardTransitionContainer.Children.Add(new TransitionItemActionControl(m_nextTransition));

                // An empty container is collapsed, so an item without a transition shows no
                // transition area.
                StoryboardTransitionContainer.Visibility = StoryboardTransitionContainer.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                firePropertyChanged("NextTransition");
            }
        }
        /// <summary>
        /// Writing this field directly skips the container rebuild and the change notification that
        /// the NextTransition setter performs.
        /// </summary>
        protected TransitionItem m_nextTransition = null;



        #region AddContextMenus
        /// <summary>
        /// Builds a new context menu on every call and replaces any existing one. It offers
        /// duration, delete and change-transition commands, each bound to this item.
        /// </summary>
        public override void AddTransitionBasedContextMenu()
        {
            this.ContextMenu = new ContextMenu();
            // Opened and Closed go to the same handler, so it runs once when the menu appears and
            // once when it closes.
            this.ContextMenu.Opened += ContextMenu_OpenedOrClosed;
            this.ContextMenu.Closed += ContextMenu_OpenedOrClosed;
            this.ContextMenu.Items.Add(new TransitionItemActionMenuItem(MainCommands.itemDurationDlg, this));
            this.ContextMenu.Items.Add(new TransitionItemActionMenuItem(MainCommands.itemdelete, this));
            this.ContextMenu.Items.Add(new TransitionItemActionMenuItem(MainCommands.itemchangetransitiondlg, this));
        }
        #endregion

        #region ActionButton/Menus
        /// <summary>
        /// Hit-tests the mouse against the regular action buttons first and only then against the
        /// transition container, so a regular button wins when both could match. The result may be
        /// null.
        /// </summary>
        public override TimelinePanel.ItemActionControl GetActualItemActionControl(System.Windows.Input.MouseEventArgs e)
        {
            ItemActionControl actbutton = getActualItemActionControlFromContainer(ItemActionContainer, e);

            if (actbutton == null)
                actbutton = getActualItemActionControlFromContainer(StoryboardTransitionContainer, e);
                 
            // The pressed state is shown only while the left button is down, and the tooltip is
            // updated only while it is up. The context menu is refreshed on every call.
            UpdateActionButtonVisualStates(actbutton, e.LeftButton == MouseButtonState.Pressed);

            UpdateToolTip(actbutton, e.LeftButton == MouseButtonState.Released);

            UpdateContextMenu(e);

            return actbutton;
        }

        /// <summary>
        /// Updates the transition controls first, then lets the base handle the regular buttons.
        /// Only the hovered control gets the hover state.
        /// </summary>
        public override void UpdateActionButtonVisualStates(TimelinePanel.ItemActionControl hoveredActionButton, bool bIsMouseDown)
        {
            // The foreach casts each child to ItemActionControl, so the container must hold only
            // such controls or the loop throws InvalidCastException.
            foreach(ItemActionControl ctrl in StoryboardTransitionContainer.Children)
                ctrl.UpdateVisualState(ctrl == hoveredActionButton, bIsMouseDown);

            base.UpdateActionButtonVisualStates(hoveredActionButton, bIsMouseDown);
        }


        /// <summary>
        /// Returns a clone of the data that a given action button acts on.
        /// </summary>
        public override MovieStudio.Interop.ItemData.ItemData GetClonedItemDataForActionButton(object actionButton)
        {
            // A transition menu entry or control maps to a clone of NextTransition's data. With no
            // transition set, the request falls through to the base implementation.
            if (actionButton is TransitionItemActionMenuItem || actionButton is TransitionItemActionControl)
            {
                TransitionItem transition = NextTransition;
                if (transition != null)
                    return transition.Data.Clone(false);
            }

            return base.GetClonedItemDataForActionButton(actionButton);
        }
        #endregion

        /// <summary>
        /// Rebuilds the item through the factory from a clone of Data, forwarding
        /// EnableActionControls. The factory throws if it cannot map the data type.
        /// </summary>
        public override Object Clone()
        {
            return StoryboardItemFactory.CreateItemFromItemData(Data.Clone(false),
                                                                EnableActionControls);     
        }
    }

    /// <summary>
    /// Turns item data, file URIs and transfer objects into StoryboardBaseItem instances by testing
    /// the input's type in a fixed order.
    /// </summary>
    public class StoryboardItemFactory
    {
        /// <summary>
        /// Creates a StoryboardBaseItem object from ItemData object.
        /// If bEnableActionControls is true, Actioncontrols will be
        /// enabled on the created item.
        /// </summary>
        /// <param name="bEnableActionControls">If true, ActionControls are enabled</param>
        /// <exception cref="Exception"> Exception is thrown if no Type specific item could be created.</exception>
        /// <returns>StoryboardBaseItem which contains a specific sub class (VideoItem, PictureItem...)</returns>
        public static StoryboardBaseItem CreateItemFromItemData(MovieStudio.Interop.ItemData.ItemData item, bool bEnableActionControls)
        {
            // A null result means no known data type matched. A null item also ends here, because
            // every as-cast on null yields null.
            StoryboardBaseItem baseItem = CreateItemFromItemDataInternal(item);

            if (baseItem == null)
                throw new Exception("Unnable to create StoryboardBaseItem from itemdata");

            // Passing false leaves EnableActionControls at the new item's own setting rather than
            // forcing it off.
            if (bEnableActionControls == true) //enable actions
                baseItem.EnableActionControls = true;
                 
            return baseItem;
        }

        /// <summary>
        /// Each branch builds the type-specific display item from the data and wraps it together
        /// with that item's own Data. The first successful as-cast wins, so a data class deriving
        /// from an earlier-tested class is handled by the earlier branch.
        /// </summary>
        private static StoryboardBaseItem CreateItemFromItemDataInternal(MovieStudio.Interop.ItemData.ItemData item)
        {
            MovieStudio.Interop.ItemData.VideoItemData videoItemData = item as MovieStudio.Interop.ItemData.VideoItemData;
            if (videoItemData != null)
            {
                TimelineControls.VideoItem videoitem = new MovieStudio.TimelineControls.VideoItem(videoItemData);
                return new StoryboardBaseItem(videoitem, videoitem.Data);
            }

            MovieStudio.Interop.ItemData.AudioItemData audioItemData = item as MovieStudio.Interop.ItemData.AudioItemData;
            if (audioItemData != null)
            {
                MusicItem musicItem = new MovieStudio.MusicItem(audioItemData);
                return new StoryboardBaseItem(musicItem, musicItem.Data);
            }

            MovieStudio.Interop.ItemData.PictureItemData pictureItemData = item as MovieStudio.Interop.ItemData.PictureItemData;
            if (pictureItemData != null)
            {
                PictureItem pictureItem = new MovieStudio.PictureItem(pictureItemData);
                return new StoryboardBaseItem(pictureItem, pictureItem.Data);
            }

            MovieStudio.Interop.ItemData.VideoEffectItemData videoEffectItemData = item as MovieStudio.Interop.ItemData.VideoEffectItemData;
            if (videoEffectItemData != null)
            {
                VideoEffectsItem videoEffectItem = new MovieStudio.VideoEffectsItem(videoEffectItemData);
                return new StoryboardBaseItem(videoEffectItem, videoEffectItem.Data);
            }

            MovieStudio.Interop.ItemData.TextItemData textItemData = item as MovieStudio.Interop.ItemData.TextItemData;
            if (textItemData != null)
            {
                TextItem textItem = new MovieStudio.TextItem(textItemData);
                return new StoryboardBaseItem(textItem, textItem.Data);
            }

            MovieStudio.Interop.ItemData.TransitionItemData transitionItemData = item as MovieStudio.Interop.ItemData.TransitionItemData;
            if (transitionItemData != null)
            {
                TransitionItem transitionItem = new MovieStudio.TransitionItem(transitionItemData);
                return new StoryboardBaseItem(transitionItem, transitionItem.Data);
            }

            MovieStudio.Interop.ItemData.ThemeItemDataBackground themeItemData1 = item as MovieStudio.Interop.ItemData.ThemeItemDataBackground;
            if (themeItemData1 != null)
            {
                MovieStudio.ThemeBackgroundItem backgrounditem = new ThemeBackgroundItem(themeItemData1);
                return new StoryboardBaseItem(backgrounditem, backgrounditem.Data);
            }

            MovieStudio.Interop.ItemData.ThemeItemDataMusic themeItemData2 = item as MovieStudio.Interop.ItemData.ThemeItemDataMusic;
            if (themeItemData2 != null)
            {
                MovieStudio.ThemeMusicItem musicItem = new ThemeMusicItem(themeItemData2);
                return new StoryboardBaseItem(musicItem, musicItem.Data);
            }

            MovieStudio.Interop.ItemData.ThemeItemDataSubtitle themeItemData3 = item as MovieStudio.Interop.ItemData.ThemeItemDataSubtitle;
            if (themeItemData3 != null)
            {
                MovieStudio.ThemeSubtitleItem subtitleItem = new MovieStudio.ThemeSubtitleItem(themeItemData3);
                return new StoryboardBaseItem(subtitleItem, subtitleItem.Data);
            }


            // Unmatched types end here, and CreateItemFromItemData turns this null into an
            // exception.
            return null;
        }

        /// <summary>
        /// Builds an item for a media file, trying movie, audio and picture handling in that order.
        /// It returns null if no handler matches, if no application is running, or if any step
        /// throws.
        /// </summary>
        public static StoryboardBaseItem CreateItemFromUriObject(Peru.Uri uri)
        {
            try
            {
                if (MainWindow.Instance.GuessCanHandleFile(uri, MovieStudio.Interop.Filetypes.ftMovie))
                {
                    // The source is used only to read its Duration. It is disposed when the using
                    // block ends, after the dispatcher call has returned.
                    using (MovieStudio.Interop.Video.VideoSource source = new MovieStudio.Interop.Video.VideoSource(uri, false))
                    {
                        if (source.IsOpened == false)
                            source.Open();

                        if (Application.Current == null)
                            return null;

                        // Dispatcher.Invoke runs the delegate synchronously on the UI thread, so
                        // the display item is created there while source probing stays on the
                        // calling thread. The duration is read before the call and passed in as an
                        // argument.
                        return Application.Current.Dispatcher.Invoke(new Func<Peru.Uri, double, StoryboardBaseItem>((_uri, _duration) =>
                        {
                            TimelineControls.VideoItem item = new MovieStudio.TimelineControls.VideoItem();
                            item.setVideoUri(_uri, _duration);

                            return new StoryboardBaseItem(item, item.Data);


                        }), uri, source.Duration) as StoryboardBaseItem;
                    }

                }

                if (MainWindow.Instance.GuessCanHandleFile(uri, MovieStudio.Interop.Filetypes.ftAudio))
                {
                    // Unlike the video branch, this branch does not explicitly open the audio
                    // source before reading Duration.
                    using (MovieStudio.Interop.Audio.AudioSource source = new MovieStudio.Interop.Audio.AudioSource(uri))
                    {
                        if (Application.Current == null)
                            return null;

                        return Application.Current.Dispatcher.Invoke(new Func<Peru.Uri, double, StoryboardBaseItem>((_uri, _duration) =>
                         {
                             MusicItem item = new MovieStudio.MusicItem();
                             item.setAudioUri(_uri, _duration); 

                             return new StoryboardBaseItem(item, item.Data);
                         }), uri, source.Duration) as StoryboardBaseItem;
                    }
                }

                // Pictures need no source probe; their length comes from DefaultPictureItemLength.
                if (MainWindow.Instance.GuessCanHandleFile(uri, MovieStudio.Interop.Filetypes.ftPicture))
                {
                    if (Application.Current == null)
                        return null;

                    return Application.Current.Dispatcher.Invoke(new Func<Peru.Uri, StoryboardBaseItem>((_uri) =>
                    {
                        PictureItem item = new MovieStudio.PictureItem(_uri, MainWindow.Instance.DefaultPictureItemLength);
                        return new StoryboardBaseItem(item, item.Data);
                    }), uri) as StoryboardBaseItem;
                }
            }
            catch(Exception ex)
            {
                // Errors are logged and swallowed, so callers see only a null result.
                log.Exception(ex);
            }
            

            return null;
        }

        /// <summary>
        /// Create a new StoryboardItem from a TransferObject
        /// </summary>
        public static StoryboardBaseItem CreateItemFromTransferredObject(MovieStudio.Classes.TransferItems.TransferObject ddo)
        {
            // Without a running application this returns null instead of throwing, unlike the
            // unmatched case at the end.
            if (Application.Current == null)
                return null;

           

            try
            {
                #region StoryboardItem
                // Transfer types are tested in order, and the first match returns.
                MovieStudio.Classes.TransferItems.StoryboardItemTransferObject storyboarditem = ddo as MovieStudio.Classes.TransferItems.StoryboardItemTransferObject;
                if (storyboarditem != null)
                {
                    log.Info("transferred item is storyboarditem.");
                    // The carried storyboard item is returned as it is, with no new wrapper around
                    // it.
                    return storyboarditem.StoryboardItem;
                }
                #endregion

                #region TimelineItem
                MovieStudio.Classes.TransferItems.TimelineItemTransferObject timelineitem = ddo as MovieStudio.Classes.TransferItems.TimelineItemTransferObject;
                if (timelineitem != null)
                {
                    log.Info("transferred item is timelineitem.");
                    // Timeline items go through the wrapping constructor, which hands their
                    // display element and data to the base.
                    return new StoryboardBaseItem(timelineitem.TimelineItem);
                }
                #endregion

                #region VideoItem
                MovieStudio.Classes.TransferItems.VideoItemTransferObject videoitem = ddo as MovieStudio.Classes.TransferItems.VideoItemTransferObject;
                if (videoitem != null)
                {

                    TimelineControls.VideoItem videoItem = new TimelineControls.VideoItem();
                    // The video item is rebuilt from the transferred URI, source duration, start
                    // time and duration.
                    videoItem.setVideoUri(videoitem.videoUri, videoitem.videoSourceDuration, videoitem.videoStartTime, videoitem.duration);

                    // This and the similar checks after item construction return null, not an
                    // exception, if no application is running at that point.
                    if (Application.Current == null)
                        return null;

                    StoryboardBaseItem item = new StoryboardBaseItem(videoItem, videoItem.Data);
                    log.Info("transferred item is videoitem.");
                    return item;
                }
                #endregion

                #region AudioItem
                MovieStudio.Classes.TransferItems.AudioItemTransferObject audioitem = ddo as MovieStudio.Classes.TransferItems.AudioItemTransferObject;
                if (audioitem != null)
                {

                    MusicItem audioItem = new MusicItem();
                    audioItem.setAudioUri(audioitem.audioUri, audioitem.audioDuration);

                    if (Application.Current == null)
                        return null;

                    StoryboardBaseItem item = new StoryboardBaseItem(audioItem, audioItem.Data);
                    log.Info("transferred item is audioitem.");
                    return item;
                }
                #endregion

                #region PictureItem
                MovieStudio.Classes.TransferItems.PictureItemTransferObject picitem = ddo as MovieStudio.Classes.TransferItems.PictureItemTransferObject;
                if (picitem != null)
                {

                    PictureItem pictureItem = new PictureItem(picitem.pictureUri, picitem.pictureDuration);
                 

                    // Pictures are forced to DefaultPictureItemLength whatever duration the
                    // transfer carried. For example, a transferred 3 with a default of 5 becomes
                    // 5.
                    double _itemduration = pictureItem.Data.Duration;
                    double _requireditemduration = MainWindow.Instance.DefaultPictureItemLength;
                    if (_itemduration != _requireditemduration)
                        pictureItem.Data.Duration = _requireditemduration;

                    if (Application.Current == null)
                        return null;

                    StoryboardBaseItem item = new StoryboardBaseItem(pictureItem, pictureItem.Data);
                    log.Info("transferred item is pictureitem.");
                    return item;
                }
                #endregion

                #region ThemeItem
                MovieStudio.Classes.TransferItems.ThemeItemTransferObject theme = ddo as MovieStudio.Classes.TransferItems.ThemeItemTransferObject;
                if (theme != null)
                {
                    // Theme types without a case fall out of the switch and go on to the remaining
                    // checks. Unless another transfer type matches, that ends in the exception at
                    // the bottom.
                    switch (theme.Item.ThemeType)
                    {
                        case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_background:
                            {
                                MovieStudio.ThemeBackgroundItem item = new ThemeBackgroundItem(theme.Item);

                                if (Application.Current == null)
                                    return null;

                                StoryboardBaseItem sitem = new StoryboardBaseItem(item, item.Data);
                                log.Info("transferred item is themebackgrounditem.");
                                return sitem;
                            }

                        // Background music and audio effects both become ThemeMusicItem.
                        case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_backgroundmusic:
                        case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_audioeffect:
                            {
                                MovieStudio.ThemeMusicItem item = new ThemeMusicItem(theme.Item);

                                if (Application.Current == null)
                                    return null;

                                StoryboardBaseItem sitem = new StoryboardBaseItem(item, item.Data);
                                log.Info("transferred item is thememusicitem.");
                                return sitem;
                            }
                        // Subtitle, overlay and sticker themes all become ThemeSubtitleItem.
                        case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_subtitle:
                        case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_overlay:
                        case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_sticker:
                            {
                                MovieStudio.ThemeSubtitleItem item = new ThemeSubtitleItem(theme.Item);

                                if (Application.Current == null)
                                    return null;

                                StoryboardBaseItem sitem = new StoryboardBaseItem(item, item.Data);
                                log.Info("transferred item is themesubtitleitem.");
                                return sitem;
                            }
                       

                    }

                }
                #endregion

                #region EffectXmlItem (Video Effect, Transitions)
                MovieStudio.Classes.TransferItems.EffectXmlItemTransferObject effectitem = ddo as MovieStudio.Classes.TransferItems.EffectXmlItemTransferObject;
                if (effectitem != null)
                {
                    // Transition effects become TransitionItem, and every other effect type
                    // becomes VideoEffectsItem.
                    if (effectitem.effectXml.GetEffectType == MovieStudio.Interop.EffectXml.EffectXml.EffectType.et_transition)
                    {
                        TransitionItem transitionItem = new MovieStudio.TransitionItem(effectitem.Duration, effectitem.effectXml);
                        if (Application.Current == null)
                            return null;

                        StoryboardBaseItem item = new StoryboardBaseItem(transitionItem, transitionItem.Data);
                        log.Info("transferred item is EffectXmlitem of type transition.");
                        return item;
                    }
                    else
                    {
                        VideoEffectsItem videoEffectItem = new MovieStudio.VideoEffectsItem(effectitem.Duration, effectitem.effectXml);
                        if (Application.Current == null)
                            return null;

                        StoryboardBaseItem item = new StoryboardBaseItem(videoEffectItem, videoEffectItem.Data);
                        log.Info("transferred item is EffectXmlitem.");
                        return item;
                    }
                }
                #endregion

                #region OverlayItem
                MovieStudio.Classes.TransferItems.OverlayItemTransferObject overlay = ddo as MovieStudio.Classes.TransferItems.OverlayItemTransferObject;
                if (overlay != null)
                {

                    // Overlays become text items whose font family, size and color come from the
                    // overlay type, with a glow effect added.
                    TextItem motionText = new TextItem(overlay.Text, overlay.Duration);

                    String strUri;
                    double dSize;
                    System.Windows.Media.Color color;

                    // The font settings come back through out parameters, filled from the overlay
                    // type alone.
                    utils.OverlayTypeToFontSettings(overlay.Type, out strUri, out dSize, out color);
                    motionText.Data.FontFamily = strUri;
                    // The cast truncates toward zero, so a size of 24.7 becomes 24.
                    motionText.Data.FontSize = (int)dSize;
                    motionText.Data.FontColor = MovieStudioColorUtils.FromSystemColor(color);
                    motionText.Data.Effect = MovieStudio.Interop.ItemData.TextItemData.FontEffect.Glow;

                    if (Application.Current == null)
                        return null;

                    log.Info("transferred item is overlayitem.");
                    return new StoryboardBaseItem(motionText, motionText.Data);
                }
                #endregion
            }
            catch (Exception ex)
            {
                log.Exception(ex);
            }

            // Reached when no transfer type matched or a step threw. The caught exception is only
            // logged and is not attached to this one.
            throw new Exception("Unnable to create TimelineBaseItem from transferredobject");
        }


        /// <summary>
        /// One static logger shared by all factory calls.
        /// </summary>
        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();
    }



}
