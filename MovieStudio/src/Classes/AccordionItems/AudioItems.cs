/*
 * Builds the display texts for audio theme items in a preview list away from the UI thread. Each
 * ThemeAudioEffectPreviewItem creates a ThemeAudioEffectItemWorker and enqueues it with
 * ItemPreviewResolver.InstanceLibrary. The worker's doWork resolves the localized names and a
 * search string, then posts updateLabels and finishedWorker back through the application
 * dispatcher. While m_worker is set the item reports IsLoading, and finishedWorker clears it.
 * EnsureItemInitialized and EnsureItemInitializedNoProgress force that work to finish before the
 * caller goes on, and CancelPendingThreads aborts it. ThemeAudioBackgroundItemWorker runs the same
 * steps for ThemeAudioBackgroundPreviewItem.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Peru;
using Common;
using Microsoft.Win32;
using System.Windows.Media.Animation;

namespace MovieStudio.Classes.AccordionItems
{
    /// <summary>
    /// Holds what doWork needs to compute the labels for one ThemeAudioEffectPreviewItem. A second
    /// doWork call returns at the first check, because the first call clears m_refDataItem.
    /// </summary>
    public class ThemeAudioEffectItemWorker : ItemPreviewResolverWorker
    {
        /// <summary>
        /// Weak, so a worker still waiting in the resolver queue does not keep a discarded item
        /// alive; if the item has been collected, doWork returns without posting anything.
        /// </summary>
        WeakReference m_refDataItem;
        MovieStudio.Interop.ThemeXml.ThemeItem m_ThemeItem;
        string m_sMainThemeItemTextId;
        string m_sMainThemeItemTextDefault;

        /// <summary>
        /// Set by CancelPendingThreads, possibly while doWork is running; doWork checks it at
        /// several points and copies it into DispatcherData just before posting.
        /// </summary>
        public bool Aborted {get;set;}
   
        public ThemeAudioEffectItemWorker(ThemeAudioEffectPreviewItem data, MovieStudio.Interop.ThemeXml.ThemeItem themeItem, string sMainThemeItemTextId, string sMainThemeItemDefaultText)
        {
            m_refDataItem = new WeakReference(data);
            m_sMainThemeItemTextId = sMainThemeItemTextId;
            m_sMainThemeItemTextDefault = sMainThemeItemDefaultText;            
            m_ThemeItem = themeItem;
            
            Aborted = false;
        }

        #region IPreviewItemResolverWorker

        /// <summary>
        /// Runs on whichever thread calls it, a resolver thread or the caller of
        /// EnsureItemInitializedNoProgress. Only the string building happens here; every change to
        /// the item is posted to the dispatcher, so the item's fields and PropertyChanged are
        /// touched only on the UI thread.
        /// </summary>
        public void doWork()
        {
            bool bDelivered = false;
            // These early returns post nothing, so finishedWorker is not called and the item keeps
            // its m_worker.
            if (Application.Current == null || m_refDataItem == null || Aborted)
            {
                m_refDataItem = null;
                return;
            }

            ThemeAudioEffectPreviewItem data = m_refDataItem.Target as ThemeAudioEffectPreviewItem;
            if ((data == null) || Aborted)
            {
                m_refDataItem = null;
                return;
            }

            try
            {
                if (!Aborted)
                {
                    DispatcherData dispatcherData = new DispatcherData();
                    dispatcherData.Data = data;
                    dispatcherData.LocalizedMainThemeName = Ash_Lang2.AshLangManager.GetLocalString(m_sMainThemeItemTextId, m_sMainThemeItemTextDefault);
                    dispatcherData.LocalizedLabel = Ash_Lang2.AshLangManager.GetLocalString(m_ThemeItem.TextID, m_ThemeItem.DefaultText);

                    // Example: main theme "Nature", item "Rain", categories "Weather" and "Calm"
                    // give "Nature Rain Weather Calm"; updateLabels lowercases it later.
                    dispatcherData.TextForSearch = dispatcherData.LocalizedMainThemeName + " " + dispatcherData.LocalizedLabel;
                    for (int a = 0; a < m_ThemeItem.CategoryCount; a++)
                    {
                        dispatcherData.TextForSearch += " ";
                        dispatcherData.TextForSearch += m_ThemeItem.CategoryText(a);
                    }
                
                    // Snapshot: an abort set after this line does not stop the posted callback
                    // from updating the labels, and finishedWorker runs either way.
                    dispatcherData.Aborted = Aborted;
                    if (Application.Current != null)            // Might be null at AppExit Case
                    {
                        // Set before the post so the fallback below does not post a second
                        // finishedWorker.
                        bDelivered = true;
                        // The callback reads the abort snapshot through the captured
                        // dispatcherData, which is the same object that is passed in as
                        // deliveredData.
                        Application.Current.Dispatcher.BeginInvoke(new Action<DispatcherData>((deliveredData) =>
                        {
                            if (dispatcherData.Aborted == false)
                            {
                                deliveredData.Data.updateLabels(deliveredData.LocalizedMainThemeName, deliveredData.LocalizedLabel, deliveredData.TextForSearch);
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

            // Fallback for an exception or for an abort seen at the inner check: the item still
            // gets finishedWorker, so it leaves the loading state. When the application is gone
            // nothing is posted, and only a console line is written.
            if (!bDelivered && (Application.Current != null) && (data != null))
            {
                Application.Current.Dispatcher.BeginInvoke(new Action<ThemeAudioEffectPreviewItem>((dispatcherData) =>
                {
                    dispatcherData.finishedWorker();
                }), data);
            }
            else if (!bDelivered)
            {
                System.Console.WriteLine("-> no finish");
            }

            // Drops both references so the worker holds nothing after its single run, and a
            // repeated call exits at the first check.
            data = null;
            m_refDataItem = null;
        }

        #endregion IPreviewItemResolverWorker

        /// <summary>
        /// Used only to log exceptions caught in doWork.
        /// </summary>
        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        #region .... DispatcherData ....

        /// <summary>
        /// Carries the results from the worker thread to the dispatcher callback as one object.
        /// </summary>
        class DispatcherData
        {
            public ThemeAudioEffectPreviewItem Data { get; set; }
            public string LocalizedMainThemeName { get; set; }
            public string LocalizedLabel { get; set; }
            public string TextForSearch { get; set; }
            public bool Aborted { get; set; }
        }

        #endregion .... DispatcherData ....
    }


    /// <summary>
    /// Preview list entry for a theme audio item. Label and SubLabel start as the default texts of
    /// the theme item and of the main theme, and are replaced with localized ones when the worker's
    /// callback runs updateLabels.
    /// </summary>
    public class ThemeAudioEffectPreviewItem : IThemeItemBasedPreviewItem, IPreviewItem, INotifyPropertyChanged
    {
        /// <summary>
        /// Set from construction until finishedWorker runs on the UI thread; IsLoading and the wait
        /// loops in the Ensure methods read it.
        /// </summary>
        [NonSerialized]
        protected ItemPreviewResolverWorker m_worker = null;
        protected bool m_bSelected;
        protected MovieStudio.Interop.ThemeXml.ThemeItem m_ThemeItem;
        protected bool m_bIsItemVisible;
        protected string m_sLabel;
        protected string m_sSubLabel;
        /// <summary>
        /// Always stored lowercased; UpdateFilter tests the filter caption against it.
        /// </summary>
        protected string m_sTextForSearch;

        public ThemeAudioEffectPreviewItem(MovieStudio.Interop.ThemeXml.ThemeItem themeItem, MovieStudio.Interop.ThemeXml.ThemeXml mainThemeXml)
        {
            m_sTextForSearch = "";
            m_bIsItemVisible = true;
            m_bSelected = false;

            m_ThemeItem = themeItem;
            m_sLabel = m_ThemeItem.DefaultText;
            m_sSubLabel = mainThemeXml.DefaultText;
            // Example: "Rain" and "Nature" give "rain nature" until the worker replaces it with
            // the localized names plus the category texts.
            m_sTextForSearch = m_sLabel.ToLower() + " " + m_sSubLabel.ToLower();

            if ((m_ThemeItem.ThemeType != MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_backgroundmusic) &&
                (m_ThemeItem.ThemeType != MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_audioeffect))
            {
                string sFragment = m_ThemeItem.ThemeItemURI.Fragment;
                Peru.Uri URI_previewImage = new Peru.Uri(m_ThemeItem.ThemeItemURI.ParentFolderURI, new Peru.Uri(sFragment + ".png"));
            }

            // Enqueued here, so every instance starts loading as soon as it is built.
            m_worker = new ThemeAudioEffectItemWorker(this, m_ThemeItem, mainThemeXml.TextID, mainThemeXml.DefaultText);
            ItemPreviewResolver.InstanceLibrary.EnqueueItem(m_worker, ItemPreviewResolver.ItemTypes.rt_Library);

            // IsLoadingActive reports the resolver's IsEnabled; raising it here makes bindings
            // read its current value.
            firePropertyChanged("IsLoadingActive");
        }

        #region Selected

        /// <summary>
        /// Setting raises SelectedOpacity as well as Selected, so bindings that derive from the
        /// selection also refresh.
        /// </summary>
        public bool Selected
        {
            get { return m_bSelected; }
            set
            {
                m_bSelected = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs("Selected"));
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs("SelectedOpacity"));
                }
            }
        }

        #endregion Selected
        #region IsItemVisible

        public bool IsBackgroundMusicItem
        {
            get { return m_ThemeItem.ThemeType == MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_backgroundmusic; }
        }
        public bool IsAudioEffectItem
        {
            get { return m_ThemeItem.ThemeType == MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_audioeffect; }
        }
        public bool IsAnyMusicTypeItem
        {
            // True for either of the two audio types, false for every other ThemeType.
            get { return IsAudioEffectItem || IsBackgroundMusicItem; }
        }

        #endregion IsItemVisible

        #region CancelPendingThreads

        /// <summary>
        /// Aborted is set before the dequeue, so a worker that is already running sees it at its
        /// next check, and the wait loops in the Ensure methods stop waiting.
        /// </summary>
        public void CancelPendingThreads()
        {
            if (m_worker != null)
            {
                m_worker.Aborted = true;
                ItemPreviewResolver.InstanceLibrary.DequeueItem(m_worker);
            }
        }

        #endregion CancelPendingThreads

        #region IThemeItemBasedPreviewItem

        public bool IsLoading
        {
            // True until the posted finishedWorker clears m_worker.
            get { return (m_worker != null); }
        }

        public bool IsLoadingActive
        {
            get { return ItemPreviewResolver.InstanceLibrary.IsEnabled; }
        }

        /// <summary>
        /// Returns at once when no worker is pending; otherwise the work is forced through
        /// EnsureItemInitializedNoProgress inside the main window's endless-progress operation.
        /// </summary>
        public void EnsureItemInitialized()
        {
            if (m_worker == null)
                return;

            // don*t call DispatchDoEvents here, it leads to refresh problems with loading thumbnails and includes recursive entries into dispatcher

            MainWindow.Instance.RunLongOperationWithEndlessProgress((abortSignal) =>
            {
                EnsureItemInitializedNoProgress();
            }, false);
            // Pumps until the queued finishedWorker has cleared m_worker, or the worker was aborted.
            while ((m_worker != null) && !m_worker.Aborted)
            {
                ((AshApplication)Application.Current).DoEvents();
            }
        }

        /// <summary>
        /// If DequeueItem does not hand the worker back, this waits for the resolver to finish it.
        /// If it does, doWork runs here on the calling thread. In both cases the dispatcher is then
        /// pumped until finishedWorker has run or the worker is aborted.
        /// </summary>
        public void EnsureItemInitializedNoProgress()
        {
            if (m_worker == null)
                return;
            if (ItemPreviewResolver.InstanceLibrary.DequeueItem(m_worker) == false)
            {
                // Each pass pumps the dispatcher and sleeps 250 ms. Giving up here leaves m_worker
                // set, so the pump loop below still runs until finishedWorker or an abort.
                int iWaitCounter = 0;
                while (m_worker != null)
                {
                    iWaitCounter++;
                    if (iWaitCounter > (120))   // 120 = 30 seconds
                        break;
                    if ((m_worker != null) && (Application.Current != null))
                    {
                        ((AshApplication)Application.Current).DoEvents();
                    }
                    System.Threading.Thread.Sleep(250);
                }
            }
            else
            {
                if (m_worker != null)
                {
                    if (m_worker is VideoPreviewItemWorker)
                        ((VideoPreviewItemWorker)m_worker).UsePriorityTesting = true;
                    // Runs synchronously on this thread, but its finishedWorker is only posted, so
                    // the loop below pumps the dispatcher to let it run.
                    m_worker.doWork();
                }
            }
            while ((m_worker != null) && !m_worker.Aborted && (Application.Current != null))
            {
                ((AshApplication)Application.Current).DoEvents();
            }
        }

        /// <summary>
        /// Posted by the worker's callback or by its fallback; clearing m_worker ends IsLoading and
        /// releases the wait loops in both Ensure methods.
        /// </summary>
        internal void finishedWorker()
        {
            m_worker = null;
            firePropertyChanged("IsLoading");
        }

        /// <summary>
        /// Label takes the theme item's localized name and SubLabel the main theme's; the search
        /// text is lowercased to match how UpdateFilter compares it, and no change event is raised
        /// for it.
        /// </summary>
        internal void updateLabels(string sMainThemename, string sThemeItemName, string sTextForSearch)
        {
            m_sLabel = sThemeItemName;
            m_sSubLabel = sMainThemename;
            m_sTextForSearch = sTextForSearch.ToLower();
            firePropertyChanged("Label");
            firePropertyChanged("SubLabel");
        }

        #endregion IThemeItemBasedPreviewItem

        #region IPreviewItem

        #region Icon

        public ImageSource Icon
        {
            get 
            { 
                // The same resource image for every item of this class, whatever its ThemeType.
                return utils.getImageSourceFromResourceFile("/Resources/folder_audioeffect.png", false);
            }
        }

        #endregion Icon
        #region Label

        public string Label
        {
            get
            {
                return (m_sLabel);
            }
        }

        #endregion Label
        #region SubLabel

        public string SubLabel
        {
            get 
            {
                return (m_sSubLabel);
            }
        }

        #endregion SubLabel

        #region ImageWidth / Height

        public double ImageWidth
        {
            get { return MainWindow.Instance.GetThemeSubListItemScaleValue(); }
        }

        public double ImageHeight
        {
            // Height is always 1.2 times the width, e.g. a scale of 100 gives 120.
            get { return MainWindow.Instance.GetThemeSubListItemScaleValue() * 1.2; }
        }

        public void RefreshSize()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs("ImageWidth"));
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs("ImageHeight"));
            }
        }

        #endregion ImageWidth / Height

        #region ReloadThumbnail

        /// <summary>
        /// Only re-raises the size properties, since the icon is a fixed resource and there is no
        /// thumbnail to reload.
        /// </summary>
        public void ReloadThumbnail()
        {
            RefreshSize();
        }

        #endregion ReloadThumbnail

        #region Properties

        public MovieStudio.Interop.ThemeXml.ThemeItem Item
        {
            get { return (m_ThemeItem); }
        }

        #endregion Properties
        #region INotifyPropertyChanged

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        internal void firePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion INotifyPropertyChanged

        #region AddContextMenuEntry / UpdateItemUI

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

        #endregion AddContextMenuEntry / UpdateItemUI
        #region UpdateFilter

        /// <summary>
        /// Two stages: the item type must be enabled in the filter, then the search text must
        /// contain the caption. Intros and credits are split by ThemePosition (start means intro),
        /// subtitles by fullscreen or not. Overlays and unlisted types always pass the type
        /// stage.
        /// </summary>
        public void UpdateFilter(PreviewItemFilter filter)
        {
            switch (m_ThemeItem.ThemeType)
            {
                case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_background:
                    if (m_ThemeItem.ThemePosition == MovieStudio.Interop.ThemeXml.ThemeItem.ThemePositionEnum.tp_begin)
                        m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Intros];
                    else
                        m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Credits];
                    break;
                case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_subtitle:
                    if (m_ThemeItem.ThemeSubTitleType == MovieStudio.Interop.ThemeXml.ThemeItem.ThemeSubtitleTypeEnum.tst_FullScreen)
                        m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Fullscreen];
                    else
                        m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Subtitle];
                    break;
                case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_overlay:
                    m_bIsItemVisible = true;
                    break;
                case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_audioeffect:
                    m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Audio_Effects];
                    break;
                case MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_backgroundmusic:
                    m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Audio_Background];
                    break;
                default:
                    m_bIsItemVisible = true;
                    break;
            }
            // The caption stage runs only when the type stage passed. String.Contains is ordinal
            // and case-sensitive, so with "rain nature weather" the caption "nat" keeps the item
            // visible but "Nat" hides it.
            if (m_bIsItemVisible && (filter.FilterCaption.Length > 0))
            {
                m_bIsItemVisible = m_sTextForSearch.Contains(filter.FilterCaption);
            }
            if (PropertyChanged != null)
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs("IsItemVisible"));
        }

        public Visibility IsItemVisible
        {
            get 
            {
                // Collapsed rather than Hidden, so filtered-out items take no space in the list
                // layout.
                if (m_bIsItemVisible == false)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        #endregion UpdateFilter
        #endregion IPreviewItem

    }

    /// <summary>
    /// Same steps as ThemeAudioEffectItemWorker.doWork, with ThemeAudioBackgroundPreviewItem as the
    /// target whose updateLabels and finishedWorker the posted callback calls.
    /// </summary>
    public class ThemeAudioBackgroundItemWorker : ItemPreviewResolverWorker
    {
        WeakReference m_refDataItem;
        MovieStudio.Interop.ThemeXml.ThemeItem m_ThemeItem;
        string m_sMainThemeItemTextId;
        string m_sMainThemeItemTextDefault;

        public bool Aborted { get; set; }

        public ThemeAudioBackgroundItemWorker(ThemeAudioBackgroundPreviewItem data, MovieStudio.Interop.ThemeXml.ThemeItem themeItem, string sMainThemeItemTextId, string sMainThemeItemDefaultText)
        {
            // Weak, so a queued worker does not keep a discarded item alive.
            m_refDataItem = new WeakReference(data);
            m_sMainThemeItemTextId = sMainThemeItemTextId;
            m_sMainThemeItemTextDefault = sMainThemeItemDefaultText;
            m_ThemeItem = themeItem;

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

            ThemeAudioBackgroundPreviewItem data = m_refDataItem.Target as ThemeAudioBackgroundPreviewItem;
            if ((data == null) || Aborted)
            {
                m_refDataItem = null;
                return;
            }

            try
            {
                if (!Aborted)
                {
                    DispatcherData dispatcherData = new DispatcherData();
                    dispatcherData.Data = data;
                    dispatcherData.LocalizedMainThemeName = Ash_Lang2.AshLangManager.GetLocalString(m_sMainThemeItemTextId, m_sMainThemeItemTextDefault);
                    dispatcherData.LocalizedLabel = Ash_Lang2.AshLangManager.GetLocalString(m_ThemeItem.TextID, m_ThemeItem.DefaultText);

                    dispatcherData.TextForSearch = dispatcherData.LocalizedMainThemeName + " " + dispatcherData.LocalizedLabel;
                    for (int a = 0; a < m_ThemeItem.CategoryCount; a++)
                    {
                        dispatcherData.TextForSearch += " ";
                        dispatcherData.TextForSearch += m_ThemeItem.CategoryText(a);
                    }

                    // Snapshot: a later abort does not stop the posted label update.
                    dispatcherData.Aborted = Aborted;
                    if (Application.Current != null)            // Might be null at AppExit Case
                    {
                        bDelivered = true;
                        Application.Current.Dispatcher.BeginInvoke(new Action<DispatcherData>((deliveredData) =>
                        {
                            if (dispatcherData.Aborted == false)
                            {
                                deliveredData.Data.updateLabels(deliveredData.LocalizedMainThemeName, deliveredData.LocalizedLabel, deliveredData.TextForSearch);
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

            // Fallback for an exception or an inner abort, so the item still leaves the loading
            // state whenever the application exists.
            if (!bDelivered && (Application.Current != null) && (data != null))
            {
                Application.Current.Dispatcher.BeginInvoke(new Action<ThemeAudioBackgroundPreviewItem>((dispatcherData) =>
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
        /// Carries the worker's results to the dispatcher callback as one object.
        /// </summary>
        class DispatcherData
        {
            public ThemeAudioBackgroundPreviewItem Data { get; set; }
            public string LocalizedMainThemeName { get; set; }
            public string LocalizedLabel { get; set; }
            public string TextForSearch { get; set; }
            public bool Aborted { get; set; }
        }

        #endregion .... DispatcherData ....
    }
}
