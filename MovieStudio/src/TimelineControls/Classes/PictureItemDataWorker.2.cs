/*
 * Resolver job that loads one picture file and hands the resulting bitmap back to the PictureItem
 * that requested it. The item is held weakly so a queued job does not keep a removed control
 * alive. Load errors are logged, not rethrown.
 */
using System;
using System.Windows;
using MovieStudio.Classes;
using MovieStudio.Interop;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using System.Windows.Media.Imaging;
using MovieStudio.Interop.ItemData;
using MovieStudio.TimelineControls;

namespace MovieStudio.TimelineControls.Classes
{
    class PictureItemDataWorker : ItemPreviewResolverWorker
    {
        private WeakReference m_refItem;	// abort the worker, if the referenced item was deleted
        private Peru.Uri m_uri;

        public PictureItemDataWorker(PictureItem item, Peru.Uri uri)
        {
            m_refItem = new WeakReference(item);
            m_uri = uri;
            Aborted = false;
        }

        public void doWork()
        {
            if (Aborted || m_uri == null || m_refItem == null)
                return;

			log.Debug("Fetching picture preview image for " + m_uri.ToString());

			try
			{
				// The image is loaded before the item is checked again, so if the item was
				// collected or the job aborted during a slow load, the result is discarded.
				BitmapSource bmpSrc = utils.LoadImageWithFreeImage(m_uri, true);
				PictureItem _item = m_refItem.Target as PictureItem;
				if (_item != null && !Aborted)
					_item.SetRetrievedImage(bmpSrc);
			}
			catch (Exception ex)
			{
				log.Exception(ex);
			}
        }

        #region IItemDataWorker Members

        public bool Aborted
        {
            get;
            set;
        }

        #endregion

        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
    }
}
