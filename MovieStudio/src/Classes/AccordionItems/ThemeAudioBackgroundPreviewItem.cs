/*
 * Preview entry for a theme item that shows a fixed music icon, the main theme name as Label and
 * the item name as SubLabel. The constructor builds default labels and search text, then queues a
 * ThemeAudioBackgroundItemWorker on the library ItemPreviewResolver. The item counts as loading
 * while m_worker is non-null; the internal updateLabels replaces labels and search text, and
 * finishedWorker clears m_worker. EnsureItemInitialized and EnsureItemInitializedNoProgress run a
 * still-queued worker at once or wait for it, pumping events so dispatcher callbacks get through.
 * UpdateFilter applies the same type and caption rules as the other theme preview items.
 */
using MovieStudio.Interop.ThemeXml;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Threading;
using Ash_Lang2;
using System.Drawing;
using Peru;

namespace MovieStudio.Classes.AccordionItems
{
    public class ThemeAudioBackgroundPreviewItem : IThemeItemBasedPreviewItem, System.ComponentModel.INotifyPropertyChanged
    {
        [NonSerialized]
        protected ItemPreviewResolverWorker m_worker;

        protected bool m_bSelected;

        protected ThemeItem m_ThemeItem;
        protected bool m_bIsItemVisible;
        protected string m_sMainThemeName;
        protected string m_sThemeItemName;
        /// <summary>
        /// Lower-cased text that UpdateFilter searches for the filter caption.
        /// </summary>
        protected string m_sTextForSearch;

        [field: NonSerialized]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public ThemeAudioBackgroundPreviewItem(ThemeItem themeItem, ThemeXml mainThemeXml)
        {
            m_sTextForSearch = "";
            m_bIsItemVisible = true;
            m_bSelected = false;
            m_ThemeItem = themeItem;

            m_sMainThemeName = mainThemeXml.DefaultText;
            m_sThemeItemName = m_ThemeItem.DefaultText;
            // For example item "Rain" in theme "Nature" gives "rain nature".
            m_sTextForSearch = m_sThemeItemName.ToLower() + " " + m_sMainThemeName.ToLower();

            Peru.Uri themeItemUri = null;
            if (m_ThemeItem.ThemeType != ThemeItem.ThemeTypeEnum.tt_backgroundmusic
                && m_ThemeItem.ThemeType != ThemeItem.ThemeTypeEnum.tt_audioeffect)
            {
                string id = m_ThemeItem.ThemeItemURI.Fragment;
                themeItemUri = new Peru.Uri(m_ThemeItem.ThemeItemURI.ParentFolderURI, new Peru.Uri(id+".png"));
            }
            // The worker receives the whole ThemeItem plus the main theme's text id and default
            // text.
            m_worker = new ThemeAudioBackgroundItemWorker(this, m_ThemeItem, mainThemeXml.TextID, mainThemeXml.DefaultText);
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

        /// <summary>
        /// Marks the worker aborted and removes it from the queue; m_worker stays set, and the
        /// Ensure loops stop waiting because they check Aborted.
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

        public void EnsureItemInitialized()
        {
            if (m_worker == null) return;

            // Blocks the caller: runs the load under the endless progress display, then pumps
            // events until the worker is gone or was aborted.
            MainWindow.Instance.RunLongOperationWithEndlessProgress((abortSignal =>
            {
                EnsureItemInitializedNoProgress();
            }), false);

            while (m_worker != null && !m_worker.Aborted)
            {
                ((Common.AshApplication)Application.Current).DoEvents();
            }
        }

        public void EnsureItemInitializedNoProgress()
        {
            if (m_worker == null) return;
            // True means the worker was still queued, so it runs here on the calling thread;
            // otherwise m_worker is polled every 250 ms.
            if (ItemPreviewResolver.InstanceLibrary.DequeueItem(m_worker))
            {
                if (m_worker != null)
                {
                    if (m_worker is VideoPreviewItemWorker)
                    {
                        ((VideoPreviewItemWorker)m_worker).UsePriorityTesting = true;
                    }
                    m_worker.doWork();
                }
            }
            else
            {
                int count = 0;
                while (m_worker != null)
                {
                    count++;
                    // After 120 rounds, about 30 seconds, only this polling loop ends; m_worker
                    // stays set and no error is recorded, and the loop below takes over.
                    if (count > 120)
                    {
                        break;
                    }

                    if (m_worker != null && Application.Current != null)
                    {
                        ((Common.AshApplication)Application.Current).DoEvents();
                    }
                    Thread.Sleep(250);   // check every 250ms if worker finished
                }
            }
            // finishedWorker runs through the dispatcher, so events are pumped until m_worker is
            // cleared or the worker was aborted.
            while (m_worker != null && !m_worker.Aborted && Application.Current != null)
            {
                ((Common.AshApplication)Application.Current).DoEvents();
            }
        }

        /// <summary>
        /// Clearing m_worker ends IsLoading and the waits in both Ensure methods; this class keeps
        /// no error state.
        /// </summary>
        internal void finishedWorker()
        {
            m_worker = null;
            firePropertyChanged("IsLoading");
        }

        /// <summary>
        /// The search text is taken as given and only lower-cased, unlike the constructor, which
        /// builds it from the two names: "Rain Nature" becomes "rain nature".
        /// </summary>
        internal void updateLabels(string sMainThemename, string sThemeItemName, string sTextForSearch)
        {
            m_sMainThemeName = sMainThemename;
            m_sThemeItemName = sThemeItemName;
            m_sTextForSearch = sTextForSearch.ToLower();
            firePropertyChanged("Label");
            firePropertyChanged("SubLabel");
        }

        public System.Windows.Media.ImageSource Icon
        {
            get
            {
                // here music icon from themereader icon resource file
                return utils.getImageSourceFromResourceFile("/Resources/folder_music.png", false);
            }
        }

        public string Label
        {
            get
            {
                // Label shows the main theme name and SubLabel the item name.
                return m_sMainThemeName;
            }
        }

        public string SubLabel
        {
            get
            {
                return m_sThemeItemName;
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
            // Only the size bindings are refreshed; the icon is fixed and isn't reloaded.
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
                // Contains is case-sensitive against the lower-cased search text: with "rain
                // nature", the caption "rain" keeps the item visible while "Rain" hides it.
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
                if (!m_bIsItemVisible) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
    }
}
