/*
 * Builds the matching transfer object for an item being dragged. Timeline and storyboard items map
 * directly. Preview items are tested in order: uri-based, theme, effect, then overlay, and the
 * first match decides the type. The result is null when nothing matches or when a uri-based item
 * reports an error after initialization.
 */
using System.Windows.Controls;

using MovieStudio.Classes.AccordionItems;
using MovieStudio.TimelinePanel;
using MovieStudio.StoryboardPanel;
using MovieStudio.Interop.ItemData;

namespace MovieStudio.Classes.TransferItems
{
    //
    //	This Class creates TransferObjects from dragged items
    //
    public class TransferObjectFactory
    {
        public static TransferObject createFromTimelineItem( object transferSource, TimelineBaseItem tbi )
        {
            return new TimelineItemTransferObject( transferSource, tbi );
        }

        public static TransferObject createFromStoryboardItem( object transferSource, StoryboardBaseItem sbi )
        {
            return new StoryboardItemTransferObject( transferSource, sbi );
        }

        /// <summary>
        /// Only uri-based items are checked; any other item returns true.
        /// </summary>
        public static bool checkPreviewItemForDolbyInTrial( IPreviewItem item )
        {
            IUriBasedPreviewItem uriItem = item as IUriBasedPreviewItem;

            if( uriItem  != null )
            {
                return utils.checkUriForDolbyInTrial( uriItem.Uri );
            }

            return true;
        }

        public static TransferObject createFromPreviewItem( object transferSource, IPreviewItem item )
        {
            IUriBasedPreviewItem uriItem = item as IUriBasedPreviewItem;

            if (uriItem != null)
            {
                Peru.Uri uriItemUri = uriItem.Uri;

                if (uriItemUri != null)
                {
                    log.Info("create TransferObject - uriItem: " + uriItemUri );
                }

                // Initialization runs before Error is read and before Uri and Duration are copied,
                // so all of them reflect the initialized item.
                uriItem.EnsureItemInitialized();

                if (uriItem.Error)
                {
                    log.Info("create TransferObject - uriItem: ITEM ERROR");
                    // Callers get null both here and for unknown item types, so they must handle
                    // it.
                    return null;
                }

                if (uriItem is VideoPreviewItem)
                {
                    // A video preview item whose file can be handled as a picture becomes a
                    // picture transfer object carrying its duration. Otherwise the video item
                    // itself is wrapped.
                    if (MainWindow.Instance.GuessCanHandleFile(((VideoPreviewItem)uriItem).Uri, new MovieStudio.Interop.Filetypes[] { MovieStudio.Interop.Filetypes.Picture }))
                    {
                        return new PictureItemTransferObject(transferSource, uriItem.Uri, uriItem.Duration);
                    }
                    else
                    {
                        return new VideoItemTransferObject(transferSource, (VideoPreviewItem)uriItem);
                    }
                }
                // other case: fallback: all remaining items are audio
                return new AudioItemTransferObject(transferSource, uriItem.Uri, uriItem.Duration);
            }

            // Theme, effect and overlay items are reached only when the item is not uri-based.
            IThemeItemBasedPreviewItem themeItem = item as IThemeItemBasedPreviewItem;
            if (themeItem != null)
            {
                log.Info("create TransferObject - themeItem");
                return new ThemeItemTransferObject(transferSource, themeItem.Item);
            }

            IEffectXmlBasedPreviewItem effectXmlItem = item as IEffectXmlBasedPreviewItem;
            if (effectXmlItem != null)
            {
                log.Info("create TransferObject - effectXmlItem");
                return new EffectXmlItemTransferObject(transferSource, effectXmlItem.Xml);
            }

            OverlayPreviewItem textItem = item as OverlayPreviewItem;
            if (textItem != null)
            {
                log.Info("create TransferObject - OverlayPreviewItem");
                // Overlays take the global default text length instead of a per-item duration, and
                // start with the item's default text.
                return new OverlayItemTransferObject(transferSource, textItem.Type, textItem.DefaultText, GlobalDefines.DefaultTextItemLength);
            }

            return null;
        }

        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();
    }
}
