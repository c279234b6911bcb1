/*
 * Builds the preview items for theme elements, each showing a PNG frame, localized labels and
 * visibility under a type and text filter. Each item creates a ThemeAnimationOverlayItemWorker in
 * its constructor and queues it on the library ItemPreviewResolver. When run, the worker loads the
 * image and localized strings, freezes the image and posts updatePreviewAndLabels and
 * finishedWorker to the application dispatcher. The worker reaches the item only through a
 * WeakReference, and the item counts as loading while m_worker is non-null. EnsureItemInitialized
 * and EnsureItemInitializedNoProgress force the load at once or wait for a queued worker, pumping
 * events so the dispatcher callbacks can run.
 */
using MovieStudio.Interop.ThemeXml;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Threading;
using Peru;
using Ash_Lang2;
using System.Windows.Media.Imaging;
using Common.Logging;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Common;

namespace MovieStudio.Classes.AccordionItems
{
    /// <summary>
    /// Produces the preview frame and both localized labels for one preview item and hands them to
    /// the UI dispatcher.
    /// </summary>
    public class ThemeAnimationOverlayItemWorker : ItemPreviewResolverWorker
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Bundle passed to the dispatcher callback, carrying the item, the frozen image, both
        /// labels and the abort state as it was when the callback was queued.
        /// </summary>
        private class DispatcherData
        {
            public ThemeAnimationOverlayPreviewItem Data { get;  set; }

            public BitmapSource PreviewImage { get;  set; }

            public string LocalizedMainThemeName { get; set; }

            public string LocalizedLabel { get; set; }

            public bool Aborted { get; set; }
        }

        /// <summary>
        /// Weak so that a queued worker doesn't keep a discarded item alive; doWork nulls it on
        /// every path.
        /// </summary>
        private WeakReference m_refDataItem;
        private string m_sMainThemeItemTextId;
        private string m_sMainThemeItemTextDefault;
        private string m_sThemeItemTextId;
        private string m_sThemeItemTextDefault;
        /// <summary>
        /// PNG to load; the item constructor passes null for background-music and audio-effect
        /// items.
        /// </summary>
        private Peru.Uri m_sThemeItemUri;

        /// <summary>
        /// Set by the item's CancelPendingThreads; read at several points in doWork and copied into
        /// DispatcherData.
        /// </summary>
        public bool Aborted { get; set; }        

        public ThemeAnimationOverlayItemWorker(ThemeAnimationOverlayPreviewItem data, Peru.Uri themeItemUri, string sThemeItemTextId, string sThemeItemDefaultText, string sMainThemeItemTextId, string sMainThemeItemDefaultText)
        {
            m_refDataItem = new WeakReference(data);
            m_sMainThemeItemTextId = sMainThemeItemTextId;
            m_sMainThemeItemTextDefault = sMainThemeItemDefaultText;
            m_sThemeItemTextId = sThemeItemTextId;
            m_sThemeItemTextDefault = sThemeItemDefaultText;
            m_sThemeItemUri = themeItemUri;
            Aborted = false;
        }

        /// <summary>
        /// Posts finishedWorker exactly once when the item is alive and an application exists,
        /// either together with the label update or alone. If the application, the reference or the
        /// item is gone, or Aborted is already set on entry, it returns without posting, and the
        /// item's m_worker stays set.
        /// </summary>
        public void doWork()
        {
            bool bDispatchStarted = false;

            if (Application.Current == null || m_refDataItem == null || Aborted)
            {
                m_refDataItem = null;
                return;
            }

            ThemeAnimationOverlayPreviewItem data = m_refDataItem.Target as ThemeAnimationOverlayPreviewItem;
            if (data == null || Aborted)
            {
                m_refDataItem = null;
                return;
            }

            try
            {
                if (!Aborted)
                {
                    BitmapSource frame = null;
                    // A missing or unreadable file leaves frame null; it is still passed on, and
                    // updatePreviewAndLabels wraps it in a new BitmapSourceSerializable either
                    // way.
                    if (Peru.System.FileExists(m_sThemeItemUri))
                    {
                        try
                        {
                            frame = utils.LoadImageUnscaled(m_sThemeItemUri);
                        }
                        catch (Exception)
                        {
                            frame = null;
                        }
                    }

                    DispatcherData dispatcherData = new DispatcherData();
                    dispatcherData.Data = data;
                    dispatcherData.LocalizedMainThemeName = AshLangManager.GetLocalString(m_sMainThemeItemTextId, m_sMainThemeItemTextDefault);
                    dispatcherData.LocalizedLabel = AshLangManager.GetLocalString(m_sThemeItemTextId, m_sThemeItemTextDefault);
                    dispatcherData.PreviewImage = frame;
                    // Freezing lets the bitmap be used on the dispatcher thread although it was
                    // created here; bitmaps that can't be frozen are passed unchanged.
                    if (dispatcherData.PreviewImage != null && dispatcherData.PreviewImage.CanFreeze)
                        dispatcherData.PreviewImage.Freeze();
                    // Aborted is captured at this point; an abort set after this line still lets
                    // the update run.
                    dispatcherData.Aborted = Aborted;

                    if (Application.Current != null)
                    {
                        // Set before posting, so the fallback below doesn't post a second
                        // finishedWorker.
                        bDispatchStarted = true;
                        Application.Current.Dispatcher.BeginInvoke((Action<DispatcherData>)(dispatched =>
                        {
                            // The update is skipped when the worker was aborted before the callback was queued.
                            if (!dispatched.Aborted)
                            {
                                dispatched.Data.updatePreviewAndLabels(dispatched.PreviewImage, dispatched.LocalizedMainThemeName, dispatched.LocalizedLabel);
                            }
                            dispatched.Data.finishedWorker();
                        }), dispatcherData);
                    }
                    
                }
            }
            catch (Exception ex)
            {
                log.Exception(ex);
            }

            // When loading threw or nothing was posted, finishedWorker is still posted on its own
            // so the item leaves its loading state; with no preview set, it then marks the item as
            // failed.
            if (!bDispatchStarted && Application.Current != null && data != null)
            {
                Application.Current.Dispatcher.BeginInvoke((Action<ThemeAnimationOverlayPreviewItem>)(dispatcherData =>
                {
                    dispatcherData.finishedWorker();
                }), data);
            }
            else if (!bDispatchStarted)
            {
                System.Console.WriteLine("-> no finish");
            }

            data = null;
            // Both references are dropped, so after a run the worker no longer reaches the item.
            m_refDataItem = null;
        }

    }

    /// <summary>
    /// Preview entry for one theme element, bound to the UI through PropertyChanged; it shows
    /// default labels at once and replaces them with the worker's localized labels and frame when
    /// the dispatcher callback runs.
    /// </summary>
    public class ThemeAnimationOverlayPreviewItem : IThemeItemBasedPreviewItem, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Stays null until updatePreviewAndLabels runs; finishedWorker flags Error when it is
        /// still null.
        /// </summary>
        protected BitmapSourceSerializable m_previewImage;

        [NonSerialized]
        protected ItemPreviewResolverWorker m_worker;

        protected bool m_bSelected;
        protected bool m_bError;

        protected ThemeItem m_ThemeItem;
        protected bool m_bIsItemVisible;
        protected string m_sLabel;
        protected string m_sSubLabel;
        /// <summary>
        /// Lower-cased "label sublabel" text that UpdateFilter searches for the filter caption.
        /// </summary>
        protected string m_sTextForSearch;

        [field: NonSerialized]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public ThemeAnimationOverlayPreviewItem(ThemeItem themeItem, ThemeXml mainThemeXml)
        {
            m_sTextForSearch = "";
            m_bIsItemVisible = true;
            m_bSelected = false;
            m_ThemeItem = themeItem;
            m_bError = false;

            m_sLabel = m_ThemeItem.DefaultText;
            m_sSubLabel = mainThemeXml.DefaultText;
            // For example label "Fade" with sub-label "Classic" gives "fade classic".
            m_sTextForSearch = m_sLabel.ToLower() + " " + m_sSubLabel.ToLower();

            Peru.Uri themeItemUri = null;
            // Music and audio-effect items get no image URI; all other types point at a PNG named
            // after the theme item URI's fragment, in the same parent folder.
            if (m_ThemeItem.ThemeType != ThemeItem.ThemeTypeEnum.tt_backgroundmusic
                && m_ThemeItem.ThemeType != ThemeItem.ThemeTypeEnum.tt_audioeffect)
            {

                string id = m_ThemeItem.ThemeItemURI.Fragment;
                themeItemUri = new Peru.Uri(m_ThemeItem.ThemeItemURI.ParentFolderURI, new Peru.Uri(id + ".png"));
            }
            // The worker gets the text ids and defaults for both labels, and its localized results
            // replace the defaults set above.
            m_worker = new ThemeAnimationOverlayItemWorker(this, themeItemUri,m_ThemeItem.TextID, m_ThemeItem.DefaultText, mainThemeXml.TextID, mainThemeXml.DefaultText);
            // IsLoading stays true from here until finishedWorker, or a wait that timed out,
            // clears m_worker.
            ItemPreviewResolver.InstanceLibrary.EnqueueItem(m_worker, ItemPreviewResolver.ItemTypes.rt_Library);
            firePropertyChanged("IsLoadingActive");
        }

        public bool Selected
        {
            get { return m_bSelected; }
            set
            {
                m_bSelected = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Selected"));
                    // A change also raises SelectedOpacity, so anything bound under that name
                    // re-reads it.
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectedOpacity"));
                }
            }
        }

        public bool IsBackgroundMusicItem
        {
            get
            {
                return m_ThemeItem.ThemeType == ThemeItem.ThemeTypeEnum.tt_backgroundmusic;
            }
        }

        public bool IsAudioEffectItem
        {
            get
            {
                return m_ThemeItem.ThemeType == ThemeItem.ThemeTypeEnum.tt_audioeffect;
            }
        }

        public bool IsAnyMusicTypeItem
        {
            get
            {
                return IsAudioEffectItem || IsBackgroundMusicItem;
            }
        }

        public bool Error { get { return m_bError; } }

        /// <summary>
        /// Marks the worker aborted and takes it out of the queue; m_worker itself is left set, so
        /// IsLoading stays true.
        /// </summary>
        public void CancelPendingThreads()
        {
            if (m_worker != null)
            {
                m_worker.Aborted = true;
                ItemPreviewResolver.InstanceLibrary.DequeueItem(m_worker);
            }
        }

        public bool IsLoading { get { return m_worker != null; } }

        public bool IsLoadingActive { get { return ItemPreviewResolver.InstanceLibrary.IsEnabled; } }

        /// <summary>
        /// Blocks the caller: runs EnsureItemInitializedNoProgress under the endless progress
        /// display, then pumps events until m_worker is cleared by finishedWorker or by the timeout
        /// below.
        /// </summary>
        public void EnsureItemInitialized()
        {
            if (m_worker == null) return;

            MainWindow.Instance.RunLongOperationWithEndlessProgress((abortSignal =>
            {
                    EnsureItemInitializedNoProgress();
            }), false);

            while (m_worker != null)
            {
                ((AshApplication)Application.Current).DoEvents();
            }
        }

        public void EnsureItemInitializedNoProgress()
        {
            if (m_worker == null) return;
            // True means the worker was still queued, so it runs right here on the calling thread;
            // false means it isn't in the queue any more, so m_worker is polled instead.
            if (ItemPreviewResolver.InstanceLibrary.DequeueItem(m_worker))
            {
                if (m_worker != null)
                {
                    if (m_worker is VideoPreviewItemWorker)
                    {
                        ((VideoPreviewItemWorker)m_worker).UsePriorityTesting = true;
                    }
                    // doWork posts finishedWorker through the dispatcher, so m_worker is still set
                    // after this call; the loop at the end pumps events until that callback runs.
                    m_worker.doWork();
                }
            }
            else
            {
                int count = 0;
                while (m_worker != null)
                {
                    count++;
                    // 120 rounds of 250 ms: gives up after about 30 seconds, marks the item as
                    // failed and clears m_worker, so the wait in EnsureItemInitialized ends too.
                    if (count > 120)
                    {
                        m_bError = true;
                        m_worker = null;
                        return;
                    }

                    if (m_worker != null && Application.Current != null)
                    {
                        ((AshApplication)Application.Current).DoEvents();
                    }
                    Thread.Sleep(250);
                }
            }
            while (m_worker != null && Application.Current != null)
            {
                ((AshApplication)Application.Current).DoEvents();
            }
        }

        /// <summary>
        /// Runs on the dispatcher after a worker run; a missing preview marks the item as failed,
        /// and clearing m_worker ends IsLoading and the waits in both Ensure methods.
        /// </summary>
        internal void finishedWorker()
        {
            if (m_previewImage == null)
            {
                m_bError = true;
            }
            m_worker = null;
            firePropertyChanged("Error");
            firePropertyChanged("IsLoading");
        }

        /// <summary>
        /// Called on the dispatcher with the worker's results; the search text is rebuilt the same
        /// way as in the constructor.
        /// </summary>
        internal void updatePreviewAndLabels(BitmapSource preview, string sMainThemename, string sThemeItemName)
        {
            m_previewImage = new BitmapSourceSerializable(preview);
            m_sLabel = sThemeItemName;
            m_sSubLabel = sMainThemename;
            m_sTextForSearch = m_sLabel.ToLower() + " " + m_sSubLabel.ToLower();

            firePropertyChanged("Icon");
            firePropertyChanged("Label");
            firePropertyChanged("SubLabel");
        }

        public System.Windows.Media.ImageSource Icon
        {
            get
            {
                if (m_previewImage == null) return null;
                return m_previewImage.Source;
            }
        }

        public string Label
        {
            get
            {
                return m_sLabel;
            }
        }

        public string SubLabel
        {
            get
            {
               return m_sSubLabel;
            }
        }

        public double ImageWidth
        {
            get
            {
                
                return MainWindow.Instance.GetThemeSubListItemScaleValue();
            }
        }

        public double ImageHeight
        {
            get
            {
                // Height is 1.2 times the width, so a scale value of 100 gives a 100 by 120 image
                // area.
                return MainWindow.Instance.GetThemeSubListItemScaleValue() * 1.2;
            }
        }

        public void RefreshSize()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ImageWidth"));
                PropertyChanged(this, new PropertyChangedEventArgs("ImageHeight"));
            }
        }

        #region IItemBasedPreviewItem Members

        public void ReloadThumbnail()
        {
            // Only the size bindings are refreshed; the image itself isn't reloaded.
            RefreshSize();
        }

        public ThemeItem Item
        {
            get { return m_ThemeItem; }
        }

        #endregion IItemBasedPreviewItem Members

        internal void firePropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public bool DoDisplayItemActionContainer
        {
            get { return false; }
        }

        public PreviewItemType getItemType
        {
            get { return PreviewItemType.pit_themesub; }
        }

        public void AddContextMenuEntry(MainCommands command)
        {
        }

        /// <summary>
        /// First sets visibility by item type from filter.EnabledItemTypes, then, if the item is
        /// still visible and a caption is set, also requires the caption in the search text;
        /// IsItemVisible is raised afterwards in every case.
        /// </summary>
        public void UpdateFilter(PreviewItemFilter filter)
        {
            switch (m_ThemeItem.ThemeType)
            {
                default:
                // Unlisted types and tt_unknown always pass the type stage.
                case ThemeItem.ThemeTypeEnum.tt_unknown:
                    m_bIsItemVisible = true;
                    break;
                case ThemeItem.ThemeTypeEnum.tt_background:
                    // Backgrounds at the start position count as intros, all other positions as
                    // credits.
                    if (m_ThemeItem.ThemePosition == ThemeItem.ThemePositionEnum.tp_begin)
                    {
                        m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Intros];
                    }
                    else
                    {
                        m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Credits];
                    }
                    break;
                case ThemeItem.ThemeTypeEnum.tt_subtitle:
                    // Fullscreen subtitles are filed under fullscreen, all others under subtitle.
                    if (m_ThemeItem.ThemeSubTitleType == ThemeItem.ThemeSubtitleTypeEnum.tst_FullScreen)
                    {
                        m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Fullscreen];
                    }
                    else
                    {
                        m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Subtitle];
                    }
                    break;
                case ThemeItem.ThemeTypeEnum.tt_overlay:
                    // Overlays always pass the type stage, whatever EnabledItemTypes holds.
                    m_bIsItemVisible = true;
                    break;
                case ThemeItem.ThemeTypeEnum.tt_audioeffect:
                    m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Audio_Effects];
                    break;
                case ThemeItem.ThemeTypeEnum.tt_backgroundmusic:
                    m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Audio_Background];
                    break;
            }

            if (m_bIsItemVisible && filter.FilterCaption.Length > 0)
            {
                // Contains is case-sensitive against the lower-cased search text: with "fade
                // classic", the caption "classic" keeps the item visible while "Classic" hides it.
                m_bIsItemVisible = m_sTextForSearch.Contains(filter.FilterCaption);
            }

            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("IsItemVisible"));
            }
        }

        public Visibility IsItemVisible
        {
            get
            {
                // Hidden items are collapsed, so they take no space in the list.
                if (!m_bIsItemVisible) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
    }
}
