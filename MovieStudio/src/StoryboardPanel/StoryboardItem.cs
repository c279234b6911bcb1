/*
 * Turns media, theme and transition items into storyboard tiles, and builds those tiles from item
 * data, file URIs or drag-and-drop transfer objects. StoryboardBaseItem sits on top of a
 * TimelineBaseItem and adds three things: a preferred width that is clamped to a minimum, a small
 * offset that shows which side a drop will land on, and an optional following transition. That
 * transition's action control takes part in hover and hit testing next to the base item's own
 * buttons. StoryboardItemFactory tests its input against each known data or transfer type in a
 * fixed order, builds the matching concrete timeline item and wraps it; Clone also goes through
 * the factory, using cloned data. URI-based creation opens or reads the media source on the
 * calling thread and builds the UI objects inside a synchronous Dispatcher.Invoke.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MovieStudio.DefaultItems;
using MovieStudio.Classes;
using MovieStudio.Classes.TransferItems;
using MovieStudio.Forms;
using System.Windows.Media.Effects;
using MovieStudio.Interop;
using MovieStudio.Interop.Video;
using MovieStudio.Interop.Audio;
using MovieStudio.Interop.ItemData;
using MovieStudio.TimelineControls;
using MovieStudio.TimelinePanel;
using MovieStudio.Controls;
using MovieStudio.DefaultItems.Themes;
using Common.Logging;
using Common.Logging.Interfaces;
using MovieStudio.Interop.ThemeXml;

namespace MovieStudio.StoryboardPanel
{
    /// <summary>
    /// Storyboard tile that wraps a timeline item's display element and data, adding a clamped
    /// width, drop-side feedback and a trailing transition shown in StoryboardTransitionContainer.
    /// </summary>
    public class StoryboardBaseItem : TimelineBaseItem
    {
        #region ItemDropPositions
        /// <summary>
        /// Before and After mark which side of this item a dragged item would be inserted on; None
        /// means no drop is pending.
        /// </summary>
        public enum ItemDropPositions { None, Before, After };
        #endregion

        #region m_fPreferredWidth
        /// <summary>
        /// Backing value for PreferredWidth; when set through the property it is never below
        /// storyboard_item_min_width.
        /// </summary>
        private double m_fPreferredWidth;
        #endregion
        #region m_DropPosition
        private ItemDropPositions m_DropPosition;
        #endregion

        #region m_nextTransition
        /// <summary>
        /// Transition that follows this item. Change it only through NextTransition so that the
        /// transition container is rebuilt to match.
        /// </summary>
        protected TransitionItem m_nextTransition = null;
        #endregion
        #region constructor
        /// <summary>
        /// Starts at the default storyboard width; IsCuttable is true only when
        /// utils.IsReferenceItem accepts the data.
        /// </summary>
        public StoryboardBaseItem(FrameworkElement DisplayElement, MovieStudio.Interop.ItemData.ItemData data)
            : base(DisplayElement, data)
        {
            PreferredWidth = GlobalDefines.storyboard_item_width;
            IsCuttable = utils.IsReferenceItem(data);
        }
        /// <summary>
        /// Wraps an existing timeline item by handing its display element and data to the base
        /// constructor, with the same width and cuttable setup as the other constructor.
        /// </summary>
        public StoryboardBaseItem(TimelineBaseItem timelineItem)
            : base(timelineItem.DisplayElement, timelineItem.Data)
        {
            PreferredWidth = GlobalDefines.storyboard_item_width;
            IsCuttable = utils.IsReferenceItem(timelineItem.Data);
        }
        #endregion

        #region DropPosition (ItemDropPositions)
        /// <summary>
        /// The getter returns the stored value. The setter also calls moveTo with 0 for None, 10
        /// for Before and -10 for After, so setting None resets the offset that the other two
        /// values apply.
        /// </summary>
        public ItemDropPositions DropPosition
        {
            get
            {
                return m_DropPosition;
            }
            set
            {
                m_DropPosition = value;
                if (m_DropPosition == ItemDropPositions.None)
                {
                    moveTo(0);
                }
                else if (m_DropPosition == ItemDropPositions.Before)
                {
                    moveTo(10d);
                }
                else if (m_DropPosition == ItemDropPositions.After)
                {
                    moveTo(-10d);
                }
            }
        }
        #endregion

        #region PreferredWidth (double)
        /// <summary>
        /// Setting NaN stores the minimum width. Any other value is raised to at least the minimum,
        /// so 0 or a negative number also becomes storyboard_item_min_width.
        /// </summary>
        public double PreferredWidth
        {
            get
            {
                return m_fPreferredWidth;
            }
            set
            {
                if (Double.IsNaN(value))
                {
                    m_fPreferredWidth = GlobalDefines.storyboard_item_min_width;
                }
                else
                {
                    m_fPreferredWidth = Math.Max(GlobalDefines.storyboard_item_min_width, value);
                }

                // Width always follows the stored value, so the clamping also applies to the
                // rendered width.
                this.Width = m_fPreferredWidth;
            }
        }
        #endregion

        #region UpdateItemWidth (void)
        /// <summary>
        /// Derives the width from the screen distance between the item's end and start times. For
        /// example, if the function maps StartTime to 100 and EndTime to 250, PreferredWidth is set
        /// to 150 and then clamped to the minimum. A null function, null data or a non-reference
        /// item leaves the current width unchanged.
        /// </summary>
        public void UpdateItemWidth(Func<double, bool, double> calcTimeToScreenPosFunc)
        {
            if (calcTimeToScreenPosFunc == null || Data == null || !utils.IsReferenceItem(Data))
            {
                return;
            }
            // Both positions are computed with true as the second argument, so they are measured
            // the same way and only their difference matters.
            double dDesiredWidth = calcTimeToScreenPosFunc(Data.EndTime, true) - calcTimeToScreenPosFunc(Data.StartTime, true);
            this.PreferredWidth = dDesiredWidth;
        }
        #endregion

        #region NextTransition (TransitionItem) {get;set;} AND update UI
        /// <summary>
        /// Assigning the instance already held does nothing. Otherwise the container is rebuilt
        /// with at most one TransitionItemActionControl, collapsed when empty, and PropertyChanged
        /// is raised.
        /// </summary>
        public TransitionItem NextTransition
        {
            get
            {
                return m_nextTransition;
            }
            set
            {
                if (m_nextTransition == value)
                {
                    return;
                }
                m_nextTransition = value;
                // Clearing before adding ensures the container never keeps a control for a
                // previous transition.
                this.StoryboardTransitionContainer.Children.Clear();
                if (m_nextTransition != null)
                {
                    StoryboardTransitionContainer.Children.Add(new TransitionItemActionControl(m_nextTransition));
                }
                // Visible only when a transition control was added, that is, when the new value is
                // not null.
                StoryboardTransitionContainer.Visibility =
                    (StoryboardTransitionContainer.Children.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
                firePropertyChanged("NextTransition");
            }
        }
        #endregion

        #region override GetActualItemActionControl
        /// <summary>
        /// Hit-tests the item's own action container first and only then the transition container,
        /// so a hit in ItemActionContainer wins. A null result means no button is hovered and is
        /// still passed on to reset visual states and tooltips.
        /// </summary>
        public override ItemActionControl GetActualItemActionControl(MouseEventArgs e)
        {
            ItemActionControl iac = getActualItemActionControlFromContainer(this.ItemActionContainer, e);
            if (iac == null)
            {
                iac = getActualItemActionControlFromContainer(this.StoryboardTransitionContainer, e);
            }
            UpdateActionButtonVisualStates(iac, e.LeftButton == MouseButtonState.Pressed);
            // The tooltip is updated with true only while the left button is released, that is,
            // not during a press or drag.
            UpdateToolTip(iac, (e.LeftButton == MouseButtonState.Released));
            return iac;
        }
        #endregion

        #region override UpdateActionButtonVisualStates
        /// <summary>
        /// Here only the transition container's controls are updated; the base call handles the
        /// rest. Each control is drawn as hovered only if it is the exact instance passed in.
        /// </summary>
        public override void UpdateActionButtonVisualStates(ItemActionControl hoveredActionButton, bool bIsMouseDown)
        {
            //handle transitiioncontainer
            foreach (ItemActionControl currIAC in this.StoryboardTransitionContainer.Children)
            {
                currIAC.UpdateVisualState(currIAC == hoveredActionButton, bIsMouseDown);
            }
            base.UpdateActionButtonVisualStates(hoveredActionButton, bIsMouseDown);
        }
        #endregion

        #region override GetClonedItemDataForActionButton
        /// <summary>
        /// Dragging from the transition button yields a clone of the transition's data instead of
        /// this item's data. If NextTransition is null, the call falls through to the base
        /// behaviour.
        /// </summary>
        public override MovieStudio.Interop.ItemData.ItemData GetClonedItemDataForActionButton(object actionButton)
        {
            ItemActionControl iac;
            if ((iac = actionButton as TransitionItemActionControl) != null)
            {
                if (NextTransition != null)
                {
                    return NextTransition.Data.Clone(false);
                }
            }
            return base.GetClonedItemDataForActionButton(actionButton);
        }
        #endregion

        #region clone
        /// <summary>
        /// returns a StoryboardBaseItem cloned from this
        /// </summary>
        public override object Clone()
        {
            // Going through the factory gives the clone the concrete item type that matches its
            // data type. Action controls are enabled on the clone only when they are enabled on
            // this item.
            ItemData clonedData = this.Data.Clone(false);
            return StoryboardItemFactory.CreateItemFromItemData(clonedData, this.EnableActionControls);
            
        }
        #endregion
    }
    
    /// <summary>
    /// Static helpers that build StoryboardBaseItem instances from item data, file URIs or
    /// transferred objects; failures are written to the class logger.
    /// </summary>
    public class StoryboardItemFactory
    {
        /// <summary>
        /// Throws when the data is null or of an unlisted type, because the internal builder
        /// returns null in both cases. EnableActionControls is only ever set to true here; passing
        /// false leaves whatever the constructor produced.
        /// </summary>
        public static StoryboardBaseItem CreateItemFromItemData(ItemData item, bool bEnableActionControls)
        {
                StoryboardBaseItem _item = CreateItemFromItemDataInternal(item);
                if (_item == null)
                {
                    throw new Exception("Unnable to create StoryboardBaseItem from itemdata");
                }
                if (bEnableActionControls)
                {
                    _item.EnableActionControls = true;
                }
                return _item;
        }

        /// <summary>
        /// Each type check is an 'as' cast, tried in the order shown, and the first match wins, so
        /// an object that is an instance of several listed types takes the earliest branch. Null or
        /// unmatched data returns null.
        /// </summary>
        private static StoryboardBaseItem CreateItemFromItemDataInternal(ItemData item)
        {
            #region Create item from video
            VideoItemData videoItemData;
            if ((videoItemData = item as VideoItemData) != null)
            {
               // Each branch builds the type-specific timeline item and passes that item itself as
               // the display element, together with its Data.
               MovieStudio.TimelineControls.VideoItem videoItem = new MovieStudio.TimelineControls.VideoItem(videoItemData);
               return new StoryboardBaseItem(videoItem, videoItem.Data);
            }
            #endregion

            #region Create item from audio
            AudioItemData audioItemData;
            if ((audioItemData = item as AudioItemData) != null)
            {
                MusicItem musicItem = new MusicItem(audioItemData);
                return new StoryboardBaseItem(musicItem, musicItem.Data);
            }
            #endregion

            #region Create item from picture
            PictureItemData pictureItemData;
            if ((pictureItemData = item as PictureItemData) != null)
            {
                PictureItem pictureItem = new PictureItem(pictureItemData);
                return new StoryboardBaseItem(pictureItem, pictureItem.Data);
            }
            #endregion

            #region Create item from textItemData
            TextItemData textItemData;
            if ((textItemData = item as TextItemData) != null)
            {
                TextItem textItem = new TextItem(textItemData);
                return new StoryboardBaseItem(textItem, textItem.Data);
            }
            #endregion

            #region Create item from transitionItemData
            TransitionItemData transitionItemData;
            if ((transitionItemData = item as TransitionItemData) != null)
            {
                TransitionItem ti = new TransitionItem(transitionItemData);
                return new StoryboardBaseItem(ti, ti.Data);
            }
            #endregion

            #region Create item from themebackgroundItemData
            ThemeItemDataBackground themeBgItemData;
            if ((themeBgItemData = item as ThemeItemDataBackground) != null)
            {
                ThemeBackgroundItem tbi = new ThemeBackgroundItem(themeBgItemData);
                return new StoryboardBaseItem(tbi, tbi.Data);
            }
            #endregion

            #region Create item from thememusicItemData
            ThemeItemDataMusic themeMusicItemData;
            if ((themeMusicItemData = item as ThemeItemDataMusic) != null)
            {
                ThemeMusicItem tmi = new ThemeMusicItem(themeMusicItemData);
                return new StoryboardBaseItem(tmi, tmi.Data);
            }
            #endregion

            #region Create item from themesubtitleItemData
            ThemeItemDataSubtitle themeSubtitleItemData;
            if ((themeSubtitleItemData = item as ThemeItemDataSubtitle) != null)
            {
                ThemeSubtitleItem tsi = new ThemeSubtitleItem(themeSubtitleItemData);
                return new StoryboardBaseItem(tsi, tsi.Data);
            }
            #endregion

            return null;
        }
        #region CreateItemFromUriObject
        /// <summary>
        /// File types are tried in the order video, audio, picture, and the first
        /// GuessCanHandleFile that returns true wins. Returns null if no type matches, if
        /// Application.Current is null, or if an exception is thrown, which is logged.
        /// </summary>
        public static StoryboardBaseItem CreateItemFromUriObject(Peru.Uri uri)
        {
            try
            {
                if (MainWindow.Instance.GuessCanHandleFile(uri, Filetypes.VIDEO))
                {
                    // The using block spans the Invoke call, and Invoke is synchronous, so the
                    // duration is read and the item built before the source is disposed.
                    using (VideoSource vidSource = new VideoSource(uri, false))
                    {
                        //open source
                        if (!vidSource.IsOpened)
                        {
                            // The source is opened when it is not already open, so that Duration
                            // can be read below.
                            vidSource.Open();
                        }
                        if (System.Windows.Application.Current == null) return null;
                        // The duration is evaluated as an argument on the calling thread; the
                        // lambda then creates the UI objects on the dispatcher thread and blocks
                        // until it returns the new item.
                        return (StoryboardBaseItem)System.Windows.Application.Current.Dispatcher.Invoke(new Func<Peru.Uri, double, StoryboardBaseItem>((_uri, _duration) =>
                        {
                            var vi = new MovieStudio.TimelineControls.VideoItem();
                            vi.setVideoUri(_uri, _duration);
                            var ret = new StoryboardBaseItem(vi, vi.Data);
                            return ret;
                        }), uri, vidSource.Duration);
                    }
                }
                else if (MainWindow.Instance.GuessCanHandleFile(uri, Filetypes.AUDIO))
                {
                    // Unlike the video branch, the audio source is not opened explicitly before
                    // its Duration is read.
                    using (AudioSource audioSource = new AudioSource(uri))
                    {
                        if (System.Windows.Application.Current == null) return null;
                        return (StoryboardBaseItem)System.Windows.Application.Current.Dispatcher.Invoke(new Func<Peru.Uri, double, StoryboardBaseItem>((_uri, _duration) =>
                        {
                            MusicItem mi = new MusicItem();
                            mi.setAudioUri(_uri, _duration);
                            var ret = new StoryboardBaseItem(mi, mi.Data); return ret;
                        }), uri, audioSource.Duration);
                    }
                }
                else if (MainWindow.Instance.GuessCanHandleFile(uri, Filetypes.PICTURE))
                {
                    if (System.Windows.Application.Current == null) return null;
                    return (StoryboardBaseItem)System.Windows.Application.Current.Dispatcher.Invoke(new Func<Peru.Uri, StoryboardBaseItem>((_uri) =>
                    {
                        // No source duration is read for pictures; their length comes from
                        // MainWindow.Instance.DefaultPictureItemLength.
                        PictureItem pi = new PictureItem(_uri, MainWindow.Instance.DefaultPictureItemLength);

                        return new StoryboardBaseItem(pi, pi.Data);
                    }), uri);
                }
            }
            catch (Exception e)
            {
                log.Exception(e);
            }
            return null;
        }
        #endregion
        #region CreateItemFromTransferredObject
        /// <summary>
        /// Builds items on the calling thread without the dispatcher. Returns null only when
        /// Application.Current is null. An unmatched type or any caught exception ends in the
        /// exception thrown at the end.
        /// </summary>
        public static StoryboardBaseItem CreateItemFromTransferredObject(TransferObject ddo)
        {
            if (System.Windows.Application.Current == null) return null;
            try
            {
                StoryboardItemTransferObject storyBoardItemTObj = ddo as StoryboardItemTransferObject;
                if (storyBoardItemTObj != null)
                {
                    log.Info("transferred item is storyboarditem.");
                    // Returns the instance carried by the transfer object itself rather than
                    // building a new item.
                    return storyBoardItemTObj.StoryboardItem;
                }
                TimelineItemTransferObject timelineItemTObj = ddo as TimelineItemTransferObject;
                if (timelineItemTObj != null) 
                {   
                    log.Info("transferred item is timelineitem.");
                    // Wrapped through the constructor that takes a TimelineBaseItem.
                    return new StoryboardBaseItem(timelineItemTObj.TimelineItem);
                }
                //in the following cases we have to switch trough building the storyboardbaseitem
                //from a video a music or a text item
                VideoItemTransferObject videoItemTObj = ddo as VideoItemTransferObject;
                if (videoItemTObj != null)
                {
                    MovieStudio.TimelineControls.VideoItem vi = new MovieStudio.TimelineControls.VideoItem();
                    vi.setVideoUri(videoItemTObj.videoUri, videoItemTObj.videoDuration);
                    if (System.Windows.Application.Current == null) return null;
                    var ret = new StoryboardBaseItem(vi, vi.Data);
                    log.Info("transferred item is videoitem.");
                    return ret;
                }

                AudioItemTransferObject audioItemTObj = ddo as AudioItemTransferObject;
                if (audioItemTObj != null)
                {
                    MusicItem mi = new MusicItem();
                    mi.setAudioUri(audioItemTObj.audioUri, audioItemTObj.audioDuration);
                    if (System.Windows.Application.Current == null) return null;
                    var ret = new StoryboardBaseItem(mi, mi.Data);
                    log.Info("transferred item is audioitem.");
                    return ret;
                }
                PictureItemTransferObject pictureItemTransferObj = ddo as PictureItemTransferObject;
                if (pictureItemTransferObj != null)
                {
                    PictureItem pi = new PictureItem(pictureItemTransferObj.pictureUri, pictureItemTransferObj.pictureDuration);
                    if (System.Windows.Application.Current == null) return null;
                    var ret = new StoryboardBaseItem(pi, pi.Data);
                    log.Info("transferred item is pictureitem.");
                    return ret;
                }
                ThemeItemTransferObject tObjTheme = ddo as ThemeItemTransferObject;
                if (tObjTheme != null)
                {
                    //switch the type of theme object
                    switch (tObjTheme.Item.ThemeType)
                    {
                        case ThemeItem.ThemeTypeEnum.BackgroundTheme:
                            ThemeBackgroundItem tbi = new ThemeBackgroundItem(tObjTheme.Item);
                            if (System.Windows.Application.Current == null) return null;
                            var ret = new StoryboardBaseItem(tbi, tbi.Data);
                            log.Info("transferred item is themebackgrounditem.");
                            return ret;
                        case ThemeItem.ThemeTypeEnum.MusicTheme:
                            ThemeMusicItem tmi = new ThemeMusicItem(tObjTheme.Item);
                            if (System.Windows.Application.Current == null) return null;
                            var ret2 = new StoryboardBaseItem(tmi, tmi.Data);
                            log.Info("transferred item is thememusicitem.");
                            return ret2;
                        case ThemeItem.ThemeTypeEnum.SubtitleTheme:
                            ThemeSubtitleItem tsi = new ThemeSubtitleItem(tObjTheme.Item);
                            if (System.Windows.Application.Current == null) return null;
                            var ret3 = new StoryboardBaseItem(tsi, tsi.Data);
                            log.Info("transferred item is themesubtitleitem.");
                            return ret3;
                        default: break;
                    }
                }
                EffectXmlItemTransferObject effectItemTObj = ddo as EffectXmlItemTransferObject;
                if (effectItemTObj != null)
                {
                    // Effect XML and its duration become a TransitionItem, so the wrapped tile
                    // carries transition data.
                    TransitionItem trans = new TransitionItem(effectItemTObj.Duration, effectItemTObj.effectXml);
                    if (System.Windows.Application.Current == null) return null;
                    var ret = new StoryboardBaseItem(trans, trans.Data);
                    log.Info("transferred item is EffectXmlitem.");
                    return ret;
                }
                OverlayItemTransferObject overlayItemTObj = ddo as OverlayItemTransferObject;
                if (overlayItemTObj != null)
                {
                    // Font family, size and colour are derived from the overlay type by
                    // utils.OverlayTypeToFontSettings. The size is truncated to an int, so 24.7
                    // becomes 24, and OutlineGlow is always applied.
                    TextItem txi = new TextItem(overlayItemTObj.Text, overlayItemTObj.Duration);
                    string fFamilyString; double fSize; System.Windows.Media.Color fColor;
                    utils.OverlayTypeToFontSettings(overlayItemTObj.Type, out fFamilyString, out fSize, out fColor);
                    txi.Data.FontFamily = fFamilyString;
                    txi.Data.FontSize = (int)fSize;
                    txi.Data.FontColor = MovieStudioColorUtils.FromSystemColor(fColor);
                    txi.Data.Effect = TextItemData.FontEffect.OutlineGlow;
                    if (System.Windows.Application.Current == null) return null;
                    log.Info("transferred item is overlayitem.");
                    return new StoryboardBaseItem(txi, txi.Data);
                }
            }
            catch (Exception e2)
            {
                // The exception is logged and execution continues to the throw below, so callers
                // receive the generic exception rather than the original one.
                log.Exception(e2);
            }
            // Reached when no transfer type matched or after a caught exception has been logged.
            throw new Exception("Unnable to create TimelineBaseItem from transferredobject");
        }
        #endregion

        #region fields
        /// <summary>
        /// Class logger shared by the factory methods for info messages and caught exceptions.
        /// </summary>
        static readonly ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();
        #endregion

    }

}
