/*
 * Turns three kinds of input into TimelineBaseItem wrappers for the timeline: stored ItemData
 * objects, file URIs, and transfer objects from drag or copy operations. Each entry point tests
 * its input against a fixed sequence of concrete types with `as` casts and returns on the first
 * match, wrapping a typed display item together with that item's Data. The URI path reads media
 * durations from source objects, then builds the items on the WPF dispatcher thread through
 * Dispatcher.Invoke. Failure handling differs: the ItemData path throws, the URI path logs and
 * returns null, and the transfer path throws, except that it returns null when no WPF Application
 * exists.
 */
using System;
using System.Linq;

using MovieStudio.Interop;
using MovieStudio.Interop.ItemData;
using MovieStudio.TimelineControls;

namespace MovieStudio.TimelinePanel
{
    /// <summary>
    /// Factory class for TimelineItems.
    /// </summary>
    public class TimelineItemFactory
    {
        /// <summary>
        /// Shared by all static methods; it records caught exceptions and, on the transfer path,
        /// which transfer type matched.
        /// </summary>
        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

#region DataToTimelineItem
        /// <summary>
        /// A null result from the internal dispatcher means no known data type matched, including a
        /// null item, because every `as` cast on null yields null. That case becomes an exception
        /// here instead of a null return.
        /// </summary>
        public static TimelineBaseItem CreateItemFromItemData(ItemData item, bool bEnableActionControls)
        {
            TimelineBaseItem retItem = CreateItemFromItemDataInternal(item);
            if (retItem == null)
            {
                throw new Exception("Unnable to create TimelineBaseItem from itemdata");
            }

            // Only ever sets the flag to true; passing false leaves whatever value the wrapper's
            // constructor gave it.
            if (bEnableActionControls)
            {
                retItem.EnableActionControls = true;
            }
            return retItem;
        }

        /// <summary>
        /// Checks run in a fixed order and the first matching cast wins, so if one data type
        /// derived from another, the earlier check would take it. Returns null when nothing
        /// matches.
        /// </summary>
        static TimelineBaseItem CreateItemFromItemDataInternal(ItemData item)
        {
            VideoItemData videoitemdata = item as VideoItemData;
            if (videoitemdata != null)
            {
                VideoItem retItem = new VideoItem(videoitemdata);
                // The wrapper is given retItem.Data, the data as exposed by the new display item,
                // not the item argument itself.
                return new TimelineBaseItem(retItem, retItem.Data);
            }

            AudioItemData audioitemdata = item as AudioItemData;
            if (audioitemdata != null)
            {
                MusicItem retItem = new MusicItem(audioitemdata);
                return new TimelineBaseItem(retItem, retItem.Data);
            }

            PictureItemData pictureitemdata = item as PictureItemData;
            if (pictureitemdata != null)
            {
                PictureItem retItem = new PictureItem(pictureitemdata);
                return new TimelineBaseItem(retItem, retItem.Data);
            }

            TextItemData textitemdata = item as TextItemData;
            if (textitemdata != null)
            {
                TextItem retItem = new TextItem(textitemdata);
                return new TimelineBaseItem(retItem, retItem.Data);
            }

            TransitionItemData transitionitemdata = item as TransitionItemData;
            if (transitionitemdata != null)
            {
                TransitionItem retItem = new TransitionItem(transitionitemdata);
                return new TimelineBaseItem(retItem, retItem.Data);
            }

            // The three theme data types each map to their own theme display item, the same way as
            // the media types above.
            ThemeItemDataBackground themeitembackgrounddataitemdata = item as ThemeItemDataBackground;
            if (themeitembackgrounddataitemdata != null)
            {
                ThemeBackgroundItem retItem = new ThemeBackgroundItem(themeitembackgrounddataitemdata);
                return new TimelineBaseItem(retItem, retItem.Data);
            }

            ThemeItemDataMusic themeitemmusicitemdata = item as ThemeItemDataMusic;
            if (themeitemmusicitemdata != null)
            {
                ThemeMusicItem retItem = new ThemeMusicItem(themeitemmusicitemdata);
                return new TimelineBaseItem(retItem, retItem.Data);
            }

            ThemeItemDataSubtitle themeitemsubtitleitemdata = item as ThemeItemDataSubtitle;
            if (themeitemsubtitleitemdata != null)
            {
                ThemeSubtitleItem retItem = new ThemeSubtitleItem(themeitemsubtitleitemdata);
                return new TimelineBaseItem(retItem, retItem.Data);
            }

            return null;
        }
#endregion

#region UriToTimelineItem
        /// <summary>
        /// Creates a TimelineItem from an uri.
        /// Generates also the Itemdata.
        /// </summary>
        /// <param name="uri">The uri.</param>
        public static TimelineBaseItem CreateItemFromUriObject(Peru.Uri uri)
        {
            // Every branch runs inside this try; any exception is logged below and the method then
            // returns null.
            try
            {
                // Video is tested before audio and picture, so a file that the guess accepts for
                // several types becomes a video item.
                if (MainWindow.Instance.GuessCanHandleFile(uri, Filetypes.Video))
                {
                    // The source is opened only to read its Duration. The using block disposes it
                    // after Invoke returns, and the Duration argument has been read on this thread
                    // by then.
                    using (MovieStudio.Interop.Video.VideoSource videosource = new MovieStudio.Interop.Video.VideoSource(uri, false))
                    {
                        if (!videosource.IsOpened)
                            videosource.Open();
                        // Without a running WPF application there is no dispatcher to build the
                        // item on, so null is returned.
                        if (System.Windows.Application.Current == null)
                            return null;
                        // Invoke runs the delegate synchronously on the UI thread and hands back
                        // its object result, which is cast back here. The URI and duration are
                        // passed as delegate arguments.
                        return (TimelineBaseItem)System.Windows.Application.Current.Dispatcher.Invoke(
                            (Func<Peru.Uri, double, TimelineBaseItem>)
                            delegate(Peru.Uri _uri, double _duration)
                            {
                                //crappy hack as we crash when initializing the shell player in the videoitem constructor when videoitem ist
                                //inserted in a non ui thread
                                VideoItem vitem = new VideoItem();
                                // The item is built empty and then given its source, with the
                                // duration read from the VideoSource.
                                vitem.setVideoUri(_uri, _duration);
                                TimelineBaseItem retItem = new TimelineBaseItem(vitem, vitem.Data);
                                return retItem;
                            }, uri, videosource.Duration);
                    }
                }

                if (MainWindow.Instance.GuessCanHandleFile(uri, Filetypes.Audio))
                {
                    // Unlike the video branch, no Open call is made before Duration is read.
                    using (MovieStudio.Interop.Audio.AudioSource audioSource = new MovieStudio.Interop.Audio.AudioSource(uri))
                    {
                        if (System.Windows.Application.Current == null)
                            return null;
                        return (TimelineBaseItem)System.Windows.Application.Current.Dispatcher.Invoke(
                            (Func<Peru.Uri, double, TimelineBaseItem>)
                            delegate(Peru.Uri _uri, double _duration)
                            {
                                MusicItem newMusicItem = new MusicItem();
                                newMusicItem.setAudioUri(_uri, _duration);
                                TimelineBaseItem retItem = new TimelineBaseItem(newMusicItem, newMusicItem.Data);
                                return retItem;
                            }, uri, audioSource.Duration);
                    }
                }

                // No source object is opened for pictures. The length comes from
                // MainWindow.Instance.DefaultPictureItemLength, read inside the delegate on the UI
                // thread.
                if (MainWindow.Instance.GuessCanHandleFile(uri, Filetypes.Picture))
                {
                    if (System.Windows.Application.Current == null)
                        return null;
                    return (TimelineBaseItem)System.Windows.Application.Current.Dispatcher.Invoke(
                        (Func<Peru.Uri, TimelineBaseItem>)
                        delegate(Peru.Uri _uri)
                        {
                            PictureItem newPictureItem = new PictureItem(_uri, MainWindow.Instance.DefaultPictureItemLength);
                            return new TimelineBaseItem(newPictureItem, newPictureItem.Data);
                        }, uri);
                }
            }
            catch (Exception e)
            {
                // After logging, control falls through to the null return. The same null comes
                // back when none of the three type guesses matched.
                log.Exception(e);
            }
            return null;
        }
#endregion

#region TransferObjectToTimelineItem
        /// <summary>
        /// Creates a TimelineItem from an TransferObject.
        /// Generates also the Itemdata.
        /// </summary>
        /// <param name="ddo">The transfer object.</param>
        public static TimelineBaseItem CreateItemFromTransferredObject(MovieStudio.Classes.TransferItems.TransferObject ddo)
        {
            // Checked before any cast, so with no application the method returns null instead of
            // reaching the throw at the end.
            if (System.Windows.Application.Current == null)
                return null;
            try
            {
                MovieStudio.Classes.TransferItems.TimelineItemTransferObject sddo = ddo as MovieStudio.Classes.TransferItems.TimelineItemTransferObject;
                if (sddo != null)
                {
                    log.Info("transferred item is timelineitem.");
                    // A transferred timeline item is returned as the same instance the transfer
                    // object holds, with no new wrapper.
                    return sddo.TimelineItem;
                }

                MovieStudio.Classes.TransferItems.StoryboardItemTransferObject ddsdo = ddo as MovieStudio.Classes.TransferItems.StoryboardItemTransferObject;
                if (ddsdo != null)
                {
                    log.Info("transferred item is storyboarditem.");
                    // A storyboard item gets a new timeline wrapper around its existing
                    // DisplayElement and Data.
                    return new TimelineBaseItem(ddsdo.StoryboardItem.DisplayElement, ddsdo.StoryboardItem.Data);
                }

                MovieStudio.Classes.TransferItems.VideoItemTransferObject vddo = ddo as MovieStudio.Classes.TransferItems.VideoItemTransferObject;
                if (vddo != null)
                {
                    // Unlike the URI path, the display items in this method are constructed on the
                    // calling thread, not through the dispatcher.
                    VideoItem newVideoItem = new VideoItem();
                    newVideoItem.setVideoUri(vddo.videoUri, vddo.videoDuration);
                    // The item has already been built at this point; if the application has gone
                    // away it is dropped and null returned.
                    if (System.Windows.Application.Current == null)
                        return null;
                    TimelineBaseItem titem = new TimelineBaseItem(newVideoItem, newVideoItem.Data);
                    log.Info("transferred item is videoitem.");
                    return titem;
                }

                MovieStudio.Classes.TransferItems.AudioItemTransferObject mddo = ddo as MovieStudio.Classes.TransferItems.AudioItemTransferObject;
                if (mddo != null)
                {
                    MusicItem newMusicItem = new MusicItem();

                    newMusicItem.setAudioUri(mddo.audioUri, mddo.audioDuration);
                    if (System.Windows.Application.Current == null)
                        return null;
                    TimelineBaseItem retItem = new TimelineBaseItem(newMusicItem, newMusicItem.Data);
                    log.Info("transferred item is audioitem.");
                    return retItem;
                }

                MovieStudio.Classes.TransferItems.PictureItemTransferObject iddo = ddo as MovieStudio.Classes.TransferItems.PictureItemTransferObject;
                if (iddo != null)
                {
                    PictureItem newPictureItem = new PictureItem(iddo.pictureUri, iddo.pictureDuration);
                    if (System.Windows.Application.Current == null)
                        return null;
                    TimelineBaseItem retItem = new TimelineBaseItem(newPictureItem, newPictureItem.Data);
                    log.Info("transferred item is pictureitem.");
                    return retItem;
                }

                MovieStudio.Classes.TransferItems.ThemeItemTransferObject nddo = ddo as MovieStudio.Classes.TransferItems.ThemeItemTransferObject;
                if (nddo != null)
                {
                    // Only these three theme types are handled. Any other value leaves the switch
                    // and falls through to the checks below; if nothing matches, it reaches the
                    // final throw.
                    switch (nddo.Item.ThemeType)
                    {
                        case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.VideoBackground:
                            ThemeBackgroundItem newBackgroundItem = new ThemeBackgroundItem(nddo.Item);
                            if (System.Windows.Application.Current == null)
                                return null;
                            TimelineBaseItem retbackgroundItem = new TimelineBaseItem(newBackgroundItem, newBackgroundItem.Data);
                            log.Info("transferred item is themebackgrounditem.");
                            return retbackgroundItem;

                        case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.Music:
                            ThemeMusicItem newMusicItem = new ThemeMusicItem(nddo.Item);
                            if (System.Windows.Application.Current == null)
                                return null;
                            TimelineBaseItem retmusicItem = new TimelineBaseItem(newMusicItem, newMusicItem.Data);
                            log.Info("transferred item is thememusicitem.");
                            return retmusicItem;

                        case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.Subtitle:
                            ThemeSubtitleItem newSubtitleItem = new ThemeSubtitleItem(nddo.Item);
                            if (System.Windows.Application.Current == null)
                                return null;
                            TimelineBaseItem retSubtitleItem = new TimelineBaseItem(newSubtitleItem, newSubtitleItem.Data);
                            log.Info("transferred item is themesubtitleitem.");
                            return retSubtitleItem;
                    }
                }

                MovieStudio.Classes.TransferItems.EffectXmlItemTransferObject ntddo = ddo as MovieStudio.Classes.TransferItems.EffectXmlItemTransferObject;
                if (ntddo != null)
                {
                    // Effect XML transfers become transition items built from the transferred
                    // duration and XML.
                    TransitionItem newEffectItem = new TransitionItem(ntddo.Duration, ntddo.effectXml);
                    if (System.Windows.Application.Current == null)
                        return null;
                    TimelineBaseItem retItem = new TimelineBaseItem(newEffectItem, newEffectItem.Data);
                    log.Info("transferred item is EffectXmlitem.");
                    return retItem;
                }
                MovieStudio.Classes.TransferItems.OverlayItemTransferObject nambeddo =ddo as MovieStudio.Classes.TransferItems.OverlayItemTransferObject;
                if (nambeddo != null)
                {
                    // Overlay transfers become text items. Font family, size and color are derived
                    // from the overlay type before the wrapper is created.
                    TextItem newOverlayItem = new TextItem(nambeddo.Text,nambeddo.Duration);
                    string fontfamily;
                    double fontsize;
                    System.Windows.Media.Color fontcolor;
                    MovieStudio.Classes.utils.OverlayTypeToFontSettings(nambeddo.Type, out fontfamily, out fontsize, out fontcolor);
                    newOverlayItem.Data.FontFamily = fontfamily;
                    // The cast truncates the size toward zero, so a derived size of 24.7 is stored
                    // as 24.
                    newOverlayItem.Data.FontSize = (int)fontsize;
                    newOverlayItem.Data.FontColor = Classes.MovieStudioColorUtils.FromSystemColor(fontcolor);
                    // Every overlay created here gets the Stroke font effect, whatever its type.
                    newOverlayItem.Data.Effect = TextItemData.FontEffect.Stroke;
                    if (System.Windows.Application.Current == null)
                        return null;
                    log.Info("transferred item is overlayitem.");
                    TimelineBaseItem retItem = new TimelineBaseItem(newOverlayItem, newOverlayItem.Data);
                    return retItem;
                }
            }

            catch (Exception e)
            {
                // After logging, control continues to the throw below.
                log.Exception(e);
            }
            // Reached when no transfer type matched, including a null ddo, when a theme type is
            // not in the switch, or after any caught exception.
            throw new Exception("Unnable to create TimelineBaseItem from transferredobject");
        }
#endregion
    }
}
