/*
 * Builds a preview for a still picture represented by a VideoPreviewItem, in a one-shot doWork
 * call. The item is held only through a WeakReference, so a collected item ends the work early.
 * The picture is loaded, drawn into a frozen 250 by 250 bitmap, and handed to the item on the
 * application's dispatcher, together with its size and the default picture length. If that handoff
 * isn't posted, the item still gets finishedWorker. Every exit drops the reference, so later calls
 * return at once.
 */
using System;
using Peru;
using MovieStudio.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Imaging;


using Amf2_Mediainfo.Interop;
using Common.Logging.Interfaces;
using Common.Logging.Classes;


namespace MovieStudio.Classes.AccordionItems
{
    public class PicturePreviewItemWorker : ItemPreviewResolverWorker
    {
        static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Weak so that a queued worker doesn't keep its preview item alive.
        /// </summary>
        private WeakReference m_refData;

        /// <summary>
        /// Snapshot of the results passed to the dispatcher. FrameRateNum and FrameRateDen are
        /// never set and stay 0.
        /// </summary>
        class DispatcherData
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

        /// <summary>
        /// Checked at entry and before loading, then copied into DispatcherData just before
        /// posting. Setting it after that point doesn't stop an update already posted.
        /// </summary>
        public bool Aborted
        {
            get;
            set;
        }

        public PicturePreviewItemWorker(VideoPreviewItem data)
        {
            m_refData  = new WeakReference(data);
            this.Aborted = false;
        }
        public void doWork()
        {
            bool bSucess = false;
            // Without a running Application, there is no dispatcher to report to.
            if ((System.Windows.Application.Current == null) || (m_refData == null) || (Aborted == true))
            {
                m_refData = null;
                return;
            }
            VideoPreviewItem data = (m_refData.Target as VideoPreviewItem);
            if (data == null)
            {
                m_refData = null;
                return;
            }

            if (Aborted == true)
                {
                    m_refData = null;
                    return;
                }

                try
                {
                    if (Aborted == false)
                    {
                        int nw = 0, nh = 0;
                        // nw and nh receive the picture's dimensions from the loader. These, not
                        // the 250-pixel preview size, are reported to the item.
                        BitmapSource thumb = utils.LoadImageWithFreeImage(data.Uri, true, ref nw, ref nh);

                        DispatcherData Ddata = new DispatcherData();
                        Ddata.Data = data;
                        Ddata.Duration = MainWindow.Instance.DefaultPictureItemLength;
                        Ddata.Width = nw;
                        Ddata.Height = nh;

                        Image imgBitmap = new Image();
                        imgBitmap.Source = thumb;

                        // Fixed at 250 by 250 pixels and 96 DPI. The Image is measured and
                        // arranged at that size so it has a layout before Render draws it.
                        RenderTargetBitmap rtb = new RenderTargetBitmap(250, 250, 96d, 96d, PixelFormats.Pbgra32);

                        Size size = new Size(rtb.PixelWidth, rtb.PixelHeight);
                        imgBitmap.Measure(size);
                        imgBitmap.Arrange(new Rect(size));

                        rtb.Render(imgBitmap);

                        Ddata.PreviewImage = rtb as BitmapSource;
                        // Frozen so the bitmap created on this thread can be used on the
                        // dispatcher's thread.
                        if (Ddata.PreviewImage.CanFreeze)
                        {
                            Ddata.PreviewImage.Freeze();
                        }

                        Ddata.Aborted = Aborted;

                        if (System.Windows.Application.Current != null)
                        {
                            bSucess = true;
                            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action<DispatcherData>)((DispatcherData dispatcherData) =>
                            {
                                // Reads the snapshot flag, so an item aborted before posting gets
                                // neither the update nor finishedWorker.
                                if (Ddata.Aborted == false)
                                {
                                    // Width and height are each passed twice, and the trailing
                                    // three arguments are 0.
                                    dispatcherData.Data.updatePreviewAndDuration(dispatcherData.PreviewImage,
                                        dispatcherData.Duration,
                                        dispatcherData.FrameRateNum,
                                        dispatcherData.FrameRateDen,
                                        dispatcherData.Width,
                                        dispatcherData.Height,
                                        dispatcherData.Width,
                                        dispatcherData.Height, 0, 0, 0);
                                    dispatcherData.Data.finishedWorker();
                                }
                            }), Ddata);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Exception(ex);
                }
                // Reached after an exception, or when no Application existed at posting time. The
                // item is still told that the worker has finished.
                if (bSucess == false)
                {
                    if ((System.Windows.Application.Current != null) && (data != null))
                    {
                        System.Windows.Application.Current.Dispatcher.BeginInvoke((Action<VideoPreviewItem>)((VideoPreviewItem dispatcherData) =>
                        {
                            dispatcherData.finishedWorker();
                        }), data);
                    }
                    else
                    {
                        System.Console.WriteLine("-> no finish");
                    }
                }
                // Clearing the reference makes any later doWork call return at the first check.
                data = null;
                m_refData = null;
        }
    }
}
