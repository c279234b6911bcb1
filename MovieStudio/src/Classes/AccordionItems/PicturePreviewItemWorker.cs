/*
 * Builds the thumbnail for a picture file on a background thread and hands the result to its
 * VideoPreviewItem on the application's dispatcher. doWork loads the image scaled, renders it into
 * a 250 by 250 bitmap, freezes it and queues updatePreviewAndDuration followed by finishedWorker.
 * When that queueing did not happen, for example after an exception, finishedWorker is queued with
 * the error text instead. The item is held only through a weak reference, so a collected item or a
 * set Aborted flag ends the work early without any callback.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Amf2_Mediainfo.Interop;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Common;


namespace MovieStudio.Classes.AccordionItems
{
    public class PicturePreviewItemWorker : ItemPreviewResolverWorker
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Weak so that a pending worker does not keep the preview item alive; cleared on every
        /// exit from doWork.
        /// </summary>
        private WeakReference m_refData;

        /// <summary>
        /// Checked at several points of doWork and copied into DispatcherData, so the dispatcher
        /// callback sees the value from the time the result was queued.
        /// </summary>
        public bool Aborted { get; set; }

        /// <summary>
        /// Carries the result from the worker thread to the dispatcher in one argument; the frame
        /// rate fields are never set here and stay 0.
        /// </summary>
        private class DispatcherData
        {
            public VideoPreviewItem Data { get; set; }
            public double Duration { get; set; }
            public BitmapSource PreviewImage { get; set; }

            public int FrameRateNum { get; set; }

            public int FrameRateDen { get; set; }

            public int Width { get; set; }

            public int Height { get; set; }

            public bool Aborted { get; set; }
        }

        public PicturePreviewItemWorker(VideoPreviewItem data)
        {
            m_refData = new WeakReference(data);

            Aborted = false;
        }

        public void doWork()
        {
            bool bFinishedCalled = false;
            // These early exits queue no finishedWorker call for the item.
            if (System.Windows.Application.Current == null || m_refData == null || Aborted == true)
            {
                m_refData = null;
                return;
            }

            VideoPreviewItem data = m_refData.Target as VideoPreviewItem;
            if (data == null || Aborted == true)
            {
                m_refData = null;
                return;
            }

            string sErrorMessage = "";

            try
            {
                if (Aborted == false)
                {
                    int nWidth = 0;
                    int nHeight = 0;
                    // The image is scaled to the timeline item height, and its width and height
                    // come back through the ref arguments.
                    BitmapSource previewImage = utils.LoadImageScaled(data.Uri, GlobalDefines.timeline_imageitem_height_double, ref nWidth, ref nHeight);
                    DispatcherData dispatcherData = new DispatcherData();
                    dispatcherData.Data = data;

                    // A picture has no length of its own, so the main window's default picture
                    // length is used as its duration.
                    dispatcherData.Duration = MainWindow.Instance.DefaultPictureItemLength;
                    dispatcherData.Width = nWidth;
                    dispatcherData.Height = nHeight;

                    Image image = new Image();
                    image.Source = previewImage;
                    // A fixed 250 by 250 bitmap at 96 dpi; the Image is measured and arranged to
                    // that size, and with its default uniform stretch the picture is fitted inside
                    // the square.
                    RenderTargetBitmap result = new RenderTargetBitmap(250, 250, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

                    System.Windows.Size size =
                         new System.Windows.Size(result.PixelWidth, result.PixelHeight);
                    image.Measure(size);
                    image.Arrange(new System.Windows.Rect(size));

                    result.Render(image);

                    dispatcherData.PreviewImage = result;

                    // A frozen bitmap can be used from the dispatcher thread even though it was
                    // created on this worker thread.
                    if (dispatcherData.PreviewImage.CanFreeze == true)
                    {
                        dispatcherData.PreviewImage.Freeze();
                    }
                    dispatcherData.Aborted = Aborted;
                    
                    if (System.Windows.Application.Current != null)
                    {
                        // Set before queueing, so the fallback below does not call finishedWorker
                        // a second time.
                        bFinishedCalled = true;
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action<DispatcherData>(
                        (dispatcherData2) =>
                        {
                            if (dispatcherData2.Aborted == false)
                            {
                                // Width and height are passed twice, with 0 and no codec IDs for
                                // the remaining values.
                                dispatcherData2.Data.updatePreviewAndDuration(dispatcherData2.PreviewImage, 
                                                                              dispatcherData2.Duration, 
                                                                              dispatcherData2.FrameRateNum, 
                                                                              dispatcherData2.FrameRateDen, 
                                                                              dispatcherData2.Width, 
                                                                              dispatcherData2.Height,
                                                                              dispatcherData2.Width, 
                                                                              dispatcherData2.Height, 
                                                                              0,
                                                                              Stream.CodecIDs.CODEC_ID_NONE, 
                                                                              Stream.CodecIDs.CODEC_ID_NONE);
                                dispatcherData2.Data.finishedWorker(""); 
                            }
                        }
                        ), dispatcherData);

                    }
                }
            }
            catch (Exception e)
            {
                log.Exception(e);
                sErrorMessage = ExceptionLogger.getExceptionStringForLogging(e);
            }

            // Reached after an exception or when Application.Current became null before queueing;
            // finishedWorker then gets the error text, which is empty when no exception was
            // caught.
            if (bFinishedCalled == false && System.Windows.Application.Current != null && data != null)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action<VideoPreviewItem, string>(
                (VideoPreviewItem dispatcherData, string errorMessage) =>
                {
                    dispatcherData.finishedWorker(errorMessage);
                }
                ), data, sErrorMessage);
            }
            else if (bFinishedCalled == false)
            {
                Console.WriteLine("-> no finish");
            }
            data = null;
            m_refData = null;
        }
    }
}
