/*
 * Loads the preview image and localized labels for one ThemeSubPreviewItem on a resolver thread
 * and hands them to the UI thread. doWork reads the image from the given URI, freezes it so the UI
 * thread can use a bitmap created elsewhere, and resolves both names through the language manager.
 * It then posts updatePreviewAndLabels followed by finishedWorker through the application
 * dispatcher. When the result cannot be posted because of an exception or an abort, a fallback
 * still posts finishedWorker so the item leaves its loading state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Peru;
using Common;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Windows.Media.Animation;

namespace MovieStudio.Classes.AccordionItems
{
    public class ThemePreviewItemWorker : ItemPreviewResolverWorker
    {
        /// <summary>
        /// Weak, so a worker still in the resolver queue does not keep a discarded item alive; if
        /// the item has been collected, doWork returns without posting anything.
        /// </summary>
        WeakReference m_refDataItem;
        string m_sMainThemeItemTextId;
        string m_sMainThemeItemTextDefault;
        string m_sThemeItemTextId;
        string m_sThemeItemTextDefault;
        Peru.Uri m_sThemeItemUri;

        /// <summary>
        /// May be set from another thread while doWork runs; it is checked at several points and
        /// copied into DispatcherData before posting.
        /// </summary>
        public bool Aborted { get; set; }

        public ThemePreviewItemWorker(ThemeSubPreviewItem data, Peru.Uri themeItemUri, 
                                        string sThemeItemTextId, string sThemeItemDefaultText, 
                                      string sMainThemeItemTextId, string sMainThemeItemDefaultText)
        {
            m_refDataItem = new WeakReference(data);
            m_sMainThemeItemTextId = sMainThemeItemTextId;
            m_sMainThemeItemTextDefault = sMainThemeItemDefaultText;
            m_sThemeItemTextId = sThemeItemTextId;
            m_sThemeItemTextDefault = sThemeItemDefaultText;
            m_sThemeItemUri = themeItemUri;

            Aborted = false;
        }

        #region IPreviewItemResolverWorker

        public void doWork()
        {
            bool bDelivered = false;
            // These early returns post nothing, so the item's finishedWorker is not called.
            if (Application.Current == null || m_refDataItem == null || Aborted)
            {
                m_refDataItem = null;
                return;
            }

            ThemeSubPreviewItem data = m_refDataItem.Target as ThemeSubPreviewItem;
            if ((data == null) || Aborted)
            {
                m_refDataItem = null;
                return;
            }

            try
            {
                if (!Aborted)
                {
                    BitmapSource previewImage = null;
                    // A missing file or a failed load leaves the image null; the labels are still
                    // delivered, so updatePreviewAndLabels can receive a null image.
                    if (Peru.System.FileExists(m_sThemeItemUri))
                    {
                        try
                        {
                            previewImage = utils.LoadImageUnscaled(m_sThemeItemUri);
                        }
                        catch (Exception)
                        {
                            previewImage = null;
                        }
                     }

                    ThemePreviewItemWorker.DispatcherData dispatcherData = new ThemePreviewItemWorker.DispatcherData();
                    dispatcherData.Data = data;
                    dispatcherData.LocalizedMainThemeName = Ash_Lang2.AshLangManager.GetLocalString(m_sMainThemeItemTextId, m_sMainThemeItemTextDefault);
                    dispatcherData.LocalizedLabel = Ash_Lang2.AshLangManager.GetLocalString(m_sThemeItemTextId, m_sThemeItemTextDefault);
                    dispatcherData.PreviewImage = previewImage;
                    // A frozen Freezable can be read from any thread; without this, the UI thread
                    // could not use a bitmap created on this thread.
                    if ((dispatcherData.PreviewImage != null) && (dispatcherData.PreviewImage.CanFreeze))
                        dispatcherData.PreviewImage.Freeze();

                    // Snapshot: an abort set after this line does not stop the posted update, and
                    // finishedWorker runs either way.
                    dispatcherData.Aborted = Aborted;
                    if (Application.Current != null)            // Might be null at AppExit Case
                    {
                        // Set before the post so the fallback below does not post a second
                        // finishedWorker.
                        bDelivered = true;
                        Application.Current.Dispatcher.BeginInvoke(new Action<ThemePreviewItemWorker.DispatcherData>((deliveredData) =>
                        {
                            if (dispatcherData.Aborted == false) { 
                                deliveredData.Data.updatePreviewAndLabels(deliveredData.PreviewImage, deliveredData.LocalizedMainThemeName, deliveredData.LocalizedLabel);
                            }
                            deliveredData.Data.finishedWorker();
                        }), dispatcherData);
                    }
                }
            }
            catch (Exception e)
            {
                log.Exception(e);
            }

            // Fallback for an exception or for an abort seen at the inner check; when the
            // application is gone, only a console line is written.
            if (!bDelivered && (Application.Current != null) && (data != null))
            {
                Application.Current.Dispatcher.BeginInvoke(new Action<ThemeSubPreviewItem>((dispatcherData) =>
                {
                    dispatcherData.finishedWorker();
                }), data);
            }
            else if (!bDelivered)
            {
                System.Console.WriteLine("-> no finish");
            }

            // Drops both references; a repeated doWork call exits at the first check.
            data = null;
            m_refDataItem = null;
        }

        #endregion IPreviewItemResolverWorker

        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        #region .... DispatcherData ....

        /// <summary>
        /// Carries the image and labels from the worker thread to the dispatcher callback as one
        /// object.
        /// </summary>
        class DispatcherData
        {
            public ThemeSubPreviewItem Data { get; set; }
            public BitmapSource PreviewImage { get; set; }
            public string LocalizedMainThemeName { get; set; }
            public string LocalizedLabel { get; set; }
            public bool Aborted { get; set; }
        }

        #endregion .... DispatcherData ....
    }
}
