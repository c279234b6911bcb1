/*
 * Loads a scaled preview bitmap for a picture timeline item and hands it to the item. The item is
 * held through a WeakReference, so a queued worker does not keep a discarded item alive. Aborted
 * is checked before loading and again before delivery, and load failures are logged and swallowed.
 */
using System;
using MovieStudio.Classes;
using System.Windows.Media.Imaging;
using Common.Logging.Classes;
using Common.Logging.Interfaces;

namespace MovieStudio.TimelineControls.Classes
{
	class PictureItemDataWorker : ItemPreviewResolverWorker
	{
		private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        private WeakReference m_refItem = null;
		private Peru.Uri m_uri = null;

		public PictureItemDataWorker(PictureItem item, Peru.Uri uri)
		{
			m_refItem = new WeakReference(item);
			m_uri = uri;
			Aborted = false;
		}

		public bool Aborted { get; set; }

		public void doWork()
		{
			if (Aborted) { return; }

            if (m_uri == null) { return; }

            if (m_refItem == null) { return; }
            

            log.Debug("Fetching picture preview image for " + m_uri.ToString());
			try
			{
				// The image is scaled to the timeline image item height; any exception here or in
				// delivery ends up in the catch below.
				BitmapSource source = utils.LoadImageScaled(m_uri, GlobalDefines.timeline_imageitem_height_double);

                // Null when the item has already been collected; the loaded image is then dropped.
                PictureItem item = m_refItem.Target as PictureItem;
                if (item != null && !Aborted)
				{
                    item.SetRetrievedImage(source);
				}
			}
			catch (Exception e)
			{
				log.Exception(e);
			}
		}
	}
}
