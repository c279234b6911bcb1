/*
 * Turns three kinds of input into TimelineBaseItem wrappers for the timeline: stored ItemData
 * objects, media file URIs and TransferObjects. Each public method tests its input against a fixed
 * sequence of concrete types, or of file-type guesses, and builds the matching display item. It
 * then wraps that item together with the item's Data. The URI and transfer paths need
 * System.Windows.Application.Current, and the URI path builds its items through the application
 * dispatcher. When nothing matches or building fails, the ItemData path throws, the URI path logs
 * and returns null, and the transfer path logs if something failed and then throws.
 */
using Common.Logging.Interfaces;
using MovieStudio.Classes.TransferItems;
using MovieStudio.Interop;
using MovieStudio.Interop.Audio;
using MovieStudio.Interop.EffectXml;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.Video;
using MovieStudio.TimelineControls;
using Peru;
using System;
using System.Linq;
using System.Windows.Media;

namespace MovieStudio.TimelinePanel
{
    /// <summary>
    /// Holds no state of its own besides the logger, so every method can be called without an
    /// instance.
    /// </summary>
    public class TimelineItemFactory
    {
        /// <summary>
        /// Shared by the URI and transfer methods, which log the kind of item that matched and any
        /// exception they catch.
        /// </summary>
        private static readonly ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Never returns null: a null result from the internal lookup is turned into an exception.
        /// The flag can only switch action controls on; false leaves the item's default
        /// EnableActionControls unchanged.
        /// </summary>
        public static TimelineBaseItem CreateItemFromItemData(ItemData item, bool bEnableActionControls)
        {
            TimelineBaseItem tbi = CreateItemFromItemDataInternal(item);
            if (tbi == null)
            {
                // Also reached when item is null, because every `as` cast in the lookup then
                // yields null and no branch matches.
                throw new Exception("Unnable to create TimelineBaseItem from itemdata");
            }
            if (bEnableActionControls)
            {
                tbi.EnableActionControls = true;
            }
            return tbi;
        }

        /// <summary>
        /// Tries nine ItemData subtypes in a fixed order and stops at the first match. If one of
        /// these types derived from an earlier one, the earlier branch would take it. Each branch
        /// builds the display element from the data and wraps that element together with the
        /// element's own Data property.
        /// </summary>
        private static TimelineBaseItem CreateItemFromItemDataInternal(ItemData item)
        {
            // videoitem
            VideoItemData videoitemdata = item as VideoItemData;
            if (videoitemdata != null)
            {
                VideoItem vItem = new VideoItem(videoitemdata);
                return new TimelineBaseItem(vItem, vItem.Data);
            }
            // musicitem
            AudioItemData audioitemdata = item as AudioItemData;
            if (audioitemdata != null)
            {
                MusicItem mItem = new MusicItem(audioitemdata);
                return new TimelineBaseItem(mItem, mItem.Data);
            }
            // pictureitem
            PictureItemData pictureitemdata = item as PictureItemData;
            if (pictureitemdata != null)
            {
                PictureItem pItem = new PictureItem(pictureitemdata);
                return new TimelineBaseItem(pItem, pItem.Data);
            }
            // effectitem
            VideoEffectItemData effectitemdata = item as VideoEffectItemData;
            if (effectitemdata != null)
            {
                VideoEffectsItem eItem = new VideoEffectsItem(effectitemdata);
                return new TimelineBaseItem(eItem, eItem.Data);
            }
            // textitem / overlayitem
            TextItemData overlayitemdata = item as TextItemData;
            if (overlayitemdata != null)
            {
                TextItem oItem = new TextItem(overlayitemdata);
                return new TimelineBaseItem(oItem, oItem.Data);
            }
            // transitionitem
            TransitionItemData transitionitemdata = item as TransitionItemData;
            if (transitionitemdata != null)
            {
                TransitionItem tItem = new TransitionItem(transitionitemdata);
                return new TimelineBaseItem(tItem, tItem.Data);
            }
            // themebackgrounditem
            ThemeItemDataBackground themebackgrounditemdata = item as ThemeItemDataBackground;
            if (themebackgrounditemdata != null)
            {
                ThemeBackgroundItem tbItem = new ThemeBackgroundItem(themebackgrounditemdata);
                return new TimelineBaseItem(tbItem, tbItem.Data);
            }
            // thememusicitem
            ThemeItemDataMusic thememusicitemdata = item as ThemeItemDataMusic;
            if (thememusicitemdata != null)
            {
                ThemeMusicItem tmItem = new ThemeMusicItem(thememusicitemdata);
                return new TimelineBaseItem(tmItem, tmItem.Data);
            }
            // themesubtitleitem
            ThemeItemDataSubtitle themesubtitleitemdata = item as ThemeItemDataSubtitle;
            if (themesubtitleitemdata != null)
            {
                ThemeSubtitleItem tsItem = new ThemeSubtitleItem(themesubtitleitemdata);
                return new TimelineBaseItem(tsItem, tsItem.Data);
            }

            // Means the data was null or of a type none of the branches know; the public wrapper
            // turns this into an exception.
            return null;
        }

        /// <summary>
        /// create a TimelineBaseItem from an uri
        /// </summary>
        public static TimelineBaseItem CreateItemFromUriObject(Peru.Uri uri)
        {
            // Probes the file as movie, then audio, then picture, and the first positive guess
            // decides the path. A file guessed as a movie is not retried as audio or picture if
            // that path returns null or fails. Any exception is logged and swallowed, so callers
            // must handle a null result.
            try
            {
                // The one-element array limits the guess to movies, so each file-type check is
                // made on its own.
                if (MainWindow.Instance.GuessCanHandleFile(uri, new Filetypes[] { Filetypes.ftMovie }))
                {
                    // The source is opened only to read its duration. The Duration argument is
                    // evaluated before Invoke runs, and the using block disposes the source after
                    // the synchronous Invoke returns.
                    using (var videoSource = new VideoSource(uri, false))
                    {
                        // Opens the source only if it is not already open, so the Duration read
                        // below comes from an opened source.
                        if (!videoSource.IsOpened)
                        {
                            videoSource.Open();
                        }


                        // Without a running WPF application there is no dispatcher to build the
                        // item on, so the method returns null.
                        if (System.Windows.Application.Current != null)
                        {
                            // Dispatcher.Invoke runs the delegate synchronously on the
                            // dispatcher's thread and returns its result as object, hence the
                            // cast. The URI and duration are passed as arguments rather than
                            // captured.
                            return (TimelineBaseItem)System.Windows.Application.Current.Dispatcher.Invoke((Func<Peru.Uri, double, TimelineBaseItem>)
                                   ((_uri, _duration) =>
                                   {
                                       VideoItem vItem = new VideoItem();
                                       vItem.setVideoUri(_uri, _duration);
                                       return new TimelineBaseItem(vItem, vItem.Data);
                                   }), uri, videoSource.Duration);
                        }
                        // Returning from inside the using block still disposes the video source.
                        return null;
                    }
                }

                // Same pattern as the movie path, but the AudioSource is not explicitly opened
                // before its Duration is read.
                if (MainWindow.Instance.GuessCanHandleFile(uri, new Filetypes[] { Filetypes.ftAudio }))
                {
                    using (var audioSource = new AudioSource(uri))
                    {
                        if (System.Windows.Application.Current != null)
                        {
                            return (TimelineBaseItem)System.Windows.Application.Current.Dispatcher.Invoke((Func<Peru.Uri, double, TimelineBaseItem>)
                                   ((_uri, _duration) =>
                                   {
                                       MusicItem mItem = new MusicItem();
                                       mItem.setAudioUri(_uri, _duration);
                                       return new TimelineBaseItem(mItem, mItem.Data);
                                   }), uri, audioSource.Duration);
                        }
                        return null;
                    }
                }

                // Opens no media source; the item's length comes from
                // MainWindow.Instance.DefaultPictureItemLength, read inside the delegate on the
                // dispatcher thread.
                if (MainWindow.Instance.GuessCanHandleFile(uri, new Filetypes[] { Filetypes.ftPicture }))
                {
                    if (System.Windows.Application.Current != null)
                    {
                        return (TimelineBaseItem)System.Windows.Application.Current.Dispatcher.Invoke((Func<Peru.Uri, TimelineBaseItem>)
                               ((_uri) =>
                               {
                                   PictureItem pItem = new PictureItem(_uri, MainWindow.Instance.DefaultPictureItemLength);
                                   return new TimelineBaseItem(pItem, pItem.Data);
                               }), uri);
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown; execution continues to the null return below.
                log.Exception(ex);
            }
            // Also reached when none of the three file-type guesses matched.
            return null;
        }

        /// <summary>
        /// Returns null at once when no WPF application is running. Otherwise it matches the
        /// transfer object against its concrete types in order, and throws if none matched or if
        /// building the item failed.
        /// </summary>
        public static TimelineBaseItem CreateItemFromTransferredObject(TransferObject ddo)
        {
            if (System.Windows.Application.Current == null)
            {
                return null;
            }

            try
            {

                // ========================================================================
                // TimelineItemTransferObject
                // ========================================================================
                TimelineItemTransferObject tito = ddo as TimelineItemTransferObject;
                if (tito != null)
                {
                    log.Info("transferred item is timelineitem.");
                    // Returns the very same TimelineBaseItem instance the transfer object holds,
                    // not a copy.
                    return tito.TimelineItem;
                }

                // ========================================================================
                // StoryboardItemTransferObject
                // ========================================================================
                StoryboardItemTransferObject sito = ddo as StoryboardItemTransferObject;
                if (sito != null)
                {
                    log.Info("transferred item is storyboarditem.");
                    // Builds a new wrapper around the storyboard item's existing DisplayElement
                    // and Data, so the timeline item and the storyboard item share those objects.
                    return new TimelineBaseItem(sito.StoryboardItem.DisplayElement, sito.StoryboardItem.Data);
                }

                // ========================================================================
                // VideoItemTransferObject
                // ========================================================================
                VideoItemTransferObject vito = ddo as VideoItemTransferObject;
                if (vito != null)
                {
                    VideoItem vItem = new VideoItem();
                    // Unlike the URI path, this passes the transferred start time and duration
                    // along with the source duration, not the source duration alone.
                    vItem.setVideoUri(vito.videoUri, vito.videoSourceDuration, vito.videoStartTime, vito.duration);

                    if (System.Windows.Application.Current != null)
                    {
                        var tbi = new TimelineBaseItem(vItem, vItem.Data);
                        log.Info("transferred item is videoitem.");
                        return tbi;
                    }
                    return null;
                }

                // ========================================================================
                // AudioItemTransferObject
                // ========================================================================
                AudioItemTransferObject aito = ddo as AudioItemTransferObject;
                if (aito != null)
                {
                    MusicItem mItem = new MusicItem();
                    // Only the URI and the audio duration are carried over; no start offset is
                    // set.
                    mItem.setAudioUri(aito.audioUri, aito.audioDuration);

                    if (System.Windows.Application.Current != null)
                    {
                        var tbi = new TimelineBaseItem(mItem, mItem.Data);
                        log.Info("transferred item is audioitem.");
                        return tbi;
                    }
                    return null;
                }

                // ========================================================================
                // PictureItemTransferObject
                // ========================================================================
                PictureItemTransferObject pito = ddo as PictureItemTransferObject;
                if (pito != null)
                {
                    // Uses the duration carried by the transfer object instead of the default
                    // picture length that the URI path uses.
                    PictureItem pItem = new PictureItem(pito.pictureUri, pito.pictureDuration);

                    if (System.Windows.Application.Current != null)
                    {
                        var tbi = new TimelineBaseItem(pItem, pItem.Data);
                        log.Info("transferred item is pictureitem.");
                        return tbi;
                    }
                    return null;
                }

                // ========================================================================
                // ThemeItemTransferObject
                // ========================================================================
                ThemeItemTransferObject tito2 = ddo as ThemeItemTransferObject;
                if (tito2 != null)
                {
                    // Maps theme types onto three item classes: background to ThemeBackgroundItem,
                    // audio effect and background music to ThemeMusicItem, and subtitle, overlay
                    // and sticker to ThemeSubtitleItem. Any other theme type leaves the switch
                    // without returning, runs through the remaining checks and ends at the final
                    // exception unless a later type also matches.
                    switch (tito2.Item.ThemeType)
                    {
                        case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_background:
                            {
                                ThemeBackgroundItem bItem = new ThemeBackgroundItem(tito2.Item);
                                if (System.Windows.Application.Current != null)
                                {
                                    var tbi = new TimelineBaseItem(bItem, bItem.Data);
                                    log.Info("transferred item is themebackgrounditem.");
                                    return tbi;
                                }
                                return null;
                            }
                        case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_audioeffect:
                        case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_backgroundmusic:
                            {
                                ThemeMusicItem mItem = new ThemeMusicItem(tito2.Item);
                                if (System.Windows.Application.Current != null)
                                {
                                    var tbi = new TimelineBaseItem(mItem, mItem.Data);
                                    log.Info("transferred item is thememusicitem.");
                                    return tbi;
                                }
                                return null;
                            }
                        case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_subtitle:
                        case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_overlay:
                        case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_sticker:
                            {
                                ThemeSubtitleItem sItem = new ThemeSubtitleItem(tito2.Item);
                                if (System.Windows.Application.Current != null)
                                {
                                    var tbi = new TimelineBaseItem(sItem, sItem.Data);
                                    log.Info("transferred item is themesubtitleitem.");
                                    return tbi;
                                }
                                return null;
                            }
                    }
                }

                // ========================================================================
                // EffectXmlItemTransferObject
                // ========================================================================
                EffectXmlItemTransferObject eito = ddo as EffectXmlItemTransferObject;
                if (eito != null)
                {
                    // Transition effects become TransitionItem and every other effect type becomes
                    // VideoEffectsItem. Both are given the transfer's Duration along with the
                    // effect XML.
                    if (eito.effectXml.GetEffectType == EffectXml.EffectType.et_transition)
                    {
                        TransitionItem tItem = new TransitionItem(eito.Duration, eito.effectXml);
                        if (System.Windows.Application.Current != null)
                        {
                            var tbi = new TimelineBaseItem(tItem, tItem.Data);
                            log.Info("transferred item is EffectXmlitem of type transition.");
                            return tbi;
                        }
                        return null;
                    }
                    else
                    {
                        VideoEffectsItem eItem = new VideoEffectsItem(eito.Duration, eito.effectXml);
                        if (System.Windows.Application.Current != null)
                        {
                            var tbi = new TimelineBaseItem(eItem, eItem.Data);
                            log.Info("transferred item is EffectXmlitem of type filter (effect).");
                            return tbi;
                        }
                        return null;
                    }
                }

                // ========================================================================
                // OverlayItemTransferObject
                // ========================================================================
                OverlayItemTransferObject oito = ddo as OverlayItemTransferObject;
                if (oito != null)
                {
                    // The text item starts from the transferred text and duration. Font family,
                    // size and colour are then derived from the overlay Type and written into its
                    // Data.
                    TextItem oItem = new TextItem(oito.Text, oito.Duration);
                    String fontFamily;
                    Double fontSize;
                    System.Windows.Media.Color color;
                    MovieStudio.Classes.utils.OverlayTypeToFontSettings(oito.Type, out fontFamily, out fontSize, out color);
                    oItem.Data.FontFamily = fontFamily;
                    // The cast truncates the fractional font size toward zero, so 36.7 becomes 36.
                    oItem.Data.FontSize = (int)fontSize;
                    // Converts the WPF Color returned by the lookup into the colour type that
                    // TextItemData stores.
                    oItem.Data.FontColor = MovieStudio.Classes.MovieStudioColorUtils.FromSystemColor(color);
                    // Every text item created from a transfer gets the boxed font effect, whatever
                    // its overlay type.
                    oItem.Data.Effect = TextItemData.FontEffect.boxed;
                    if (System.Windows.Application.Current != null)
                    {
                        log.Info("transferred item is overlayitem.");
                        return new TimelineBaseItem(oItem, oItem.Data);
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                // The caught exception is logged and swallowed, so the caller only sees the
                // generic exception below, without it as inner exception.
                log.Exception(ex);
            }
            // Reached when ddo is null or of an unknown type, when a theme type has no case, or
            // after a logged exception.
            throw new Exception("Unnable to create TimelineBaseItem from transferredobject");
        }
    }
}
