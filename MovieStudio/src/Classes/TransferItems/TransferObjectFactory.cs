/*
 * Builds transfer objects from timeline items, storyboard items and preview items. Preview items
 * are matched in a fixed order: URI-based items first (a picture, a video, or otherwise audio),
 * then theme items, effect-XML items and overlay items. Any other item, or a URI-based item that
 * reports an error after initialization, yields null.
 */
using System;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.TimelinePanel;
using MovieStudio.StoryboardPanel;
using MovieStudio.Classes;

namespace MovieStudio.Classes.TransferItems
{
	public class TransferObjectFactory
	{
		public static TransferObject createFromTimelineItem(object transferSource, TimelineBaseItem tbi)
		{
			return new TimelineItemTransferObject(transferSource, tbi);
		}

		public static TransferObject createFromStoryboardItem(object transferSource, StoryboardBaseItem sbi)
		{
			return new StoryboardItemTransferObject(transferSource, sbi);
		}


		/// <summary>
		/// Items without a URI pass the check; URI-based items are judged by their URI alone.
		/// </summary>
		public static bool checkPreviewItemForDolbyInTrial(IPreviewItem item)
		{
			IUriBasedPreviewItem uribasedItem = item as IUriBasedPreviewItem;
			if (uribasedItem == null)
				return true;

			return utils.checkUriForDolbyInTrial(uribasedItem.Uri);
		}


		public static TransferObject createFromPreviewItem(object transferSource, IPreviewItem item)
		{
			IUriBasedPreviewItem uribasedItem = item as IUriBasedPreviewItem;
			if (uribasedItem != null)
			{
				Peru.Uri uri = uribasedItem.Uri;
				if (uri != null)
				{
					log.Info("create TransferObject - uriItem: " + uri);
				}

				// Initialization has to run before Error is read; a failed item logs its message
				// and yields no transfer object.
				uribasedItem.EnsureItemInitialized();
				if (uribasedItem.Error)
				{
					log.Info("create TransferObject - uriItem: ITEM ERROR");
					log.Info(uribasedItem.ErrorMessage);
					return null;
				}

				if (uribasedItem is VideoPreviewItem)
				{
					VideoPreviewItem videoItem = (VideoPreviewItem)uribasedItem;
					if (videoItem.IsPicture)
					{
						// Pictures always take the application's default picture length, whatever
						// duration the item reports.
						double duration = videoItem.Duration;
						double defaultDuration = MainWindow.Instance.DefaultPictureItemLength;

						if (duration != defaultDuration)
							duration = defaultDuration;

						log.Info("create TransferObject - picture item duration: " + duration);
						return new PictureItemTransferObject(transferSource, videoItem.Uri, duration);
					}
					else
					{
						// Videos carry the source duration, start time and duration, so a trimmed
						// range is kept in the transfer object.
						log.Info("create TransferObject - video item sourceduration: " + videoItem.VideoSourceDuration + " starttime: " + videoItem.VideoStartTime + " duration: " + videoItem.Duration);
						return new VideoItemTransferObject(transferSource, videoItem.Uri, videoItem.VideoSourceDuration, videoItem.VideoStartTime, videoItem.Duration);
					}
				}
				else
					return new AudioItemTransferObject(transferSource, uribasedItem.Uri, uribasedItem.Duration);
					
			}

			IThemeItemBasedPreviewItem themeItem = item as IThemeItemBasedPreviewItem;
			if (themeItem != null)
			{
				log.Info("create TransferObject - themeItem: " + themeItem.Item.DefaultText + " uri: " + themeItem.Item.ThemeItemURI + " type: " + themeItem.Item.ThemeType);
				return new ThemeItemTransferObject(transferSource, themeItem.Item);
			}

			IEffectXmlBasedPreviewItem effectXmlItem = item as IEffectXmlBasedPreviewItem;
			if (effectXmlItem != null)
			{
				log.Info("create TransferObject - effectXmlItem: " + effectXmlItem.Xml.GetDefaultText() + " uri: " + effectXmlItem.Xml.GetEffectUri() + " type: " + effectXmlItem.Xml.GetEffectType);
				return new EffectXmlItemTransferObject(transferSource, effectXmlItem.Xml);
			}

			OverlayPreviewItem overlayItem = item as OverlayPreviewItem;
			if (overlayItem != null)
			{
				log.Info("create TransferObject - OverlayPreviewItem: " + overlayItem.DefaultText + " type: " + overlayItem.Type);
				// Overlays carry their type and text, plus the default overlay length.
				return new OverlayItemTransferObject(transferSource, overlayItem.Type, overlayItem.DefaultText, MainWindow.Instance.DefaultOverlayItemLength);
			}

			return null;
		}

		/// <summary>
		/// Logger shared by all the factory methods.
		/// </summary>
		static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();
	}
}
