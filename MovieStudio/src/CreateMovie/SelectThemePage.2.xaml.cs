/*
 * Runs the wizard page where a movie theme is picked and its intro and outro backgrounds are
 * previewed and edited. Once the page has loaded it builds the theme list box and a 500 ms
 * one-shot timer. Selecting a theme rebuilds the start and end background items, carrying over
 * duration and text from the previous ones. Every change goes through triggerPreviewUpdate, which
 * restarts the timer so doUpdatePreview runs once after changes settle. The preview control is
 * created on the first update and torn down by Abort. OnEntered takes the start and end items from
 * the shared ThemePageData, and OnLeave writes them back with the selected theme when one is
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Ash_Lang2.Interop;
using Peru;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Controls;
using MovieStudio.CreateMovie.Classes;
using MovieStudio.Dialogs;
using MovieStudio.Interop;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.ThemeXml;
using MovieStudio.Interop.EffectXml;
using MovieStudio.Classes.AccordionListbox;
using MovieStudio.Classes;

namespace MovieStudio.CreateMovie
{
    public partial class SelectThemePage : BaseWizardPage, ItemEditControlListener
    {
        private static readonly ILog Log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Created in the Loaded handler, not the constructor, so CanLeavePage, OnLeave and
        /// SelectedTheme, which use it without a null check, need the page to have loaded first.
        /// </summary>
        private MovieStudio.Classes.AccordionItems.MainThemeItemFileListbox m_ThemesMainItemsListBox = null;
        private ThemePageData m_ThemePageData;
        private EffectManager m_EffectManager = null;
        /// <summary>
        /// Only records that the effects folder scan was attempted; it is set even when no effect
        /// manager exists, so a later call never scans.
        /// </summary>
        private bool m_bHandlersRegistered = false;
        /// <summary>
        /// Set by triggerPreviewUpdate(true) and cleared by the next doUpdatePreview, which then
        /// rebinds the text edit control to the shown item; while it is set, duration changes from
        /// that control are ignored.
        /// </summary>
        private bool m_bUpdateTimes = false;

        /// <summary>
        /// Start (intro) and end (outro) background items of the selected theme; the preview and
        /// the settings dialog run only when both are non-null.
        /// </summary>
        private ThemeBackgroundItem m_startThemeData = null;
        private ThemeBackgroundItem m_endThemeData = null;
        private VideoPreviewEx m_videoPreview = null;
        /// <summary>
        /// Debounce timer: each trigger restarts it and its tick stops it before updating, so a
        /// burst of changes within 500 ms gives one preview refresh.
        /// </summary>
        private DispatcherTimer m_updatePreviewTimer = null;

        public SelectThemePage(ThemePageData themePageData, WizardTitle.WizardTitleData wizardTitleData, EffectManager effectManager)
            : base(wizardTitleData)
        {
            InitializeComponent();

            DataContext = this;

            m_ThemePageData = themePageData;
            m_EffectManager = effectManager;

            m_videoPreview = null;

            // The list box, the timer and the effect scan are set up in the Loaded handler, so
            // they stay null until the page has loaded.
            Loaded += new RoutedEventHandler(SelectThemePage_Loaded);
        }

        private void SelectThemePage_Loaded(object sender, RoutedEventArgs e)
        {
            m_ThemesMainItemsListBox = new MovieStudio.Classes.AccordionItems.MainThemeItemFileListbox(
                ThemesMainListbox,
                null,
                new MovieStudio.Classes.AccordionItems.ThemesDirParser(),
                new Filetypes[] { Filetypes.FILETYPE_THEME },
                GlobalDefines.PREVIEWITEMTYPE_MAINTHEME);

            // Lists the themes base folder; the OnItemSelected handler then rebuilds the intro and
            // outro items for the chosen theme.
            m_ThemesMainItemsListBox.SetCurrentFolderUri(MainWindow.Instance.GetThemesBaseFolder());
            m_ThemesMainItemsListBox.OnItemSelected += new MovieStudio.Classes.AccordionItems.MainThemeItemFileListbox.ItemSelectedHandler(m_ThemesMainItemsListBox_OnItemSelected);
            // Created disabled, so no tick happens until the first triggerPreviewUpdate starts it.
            m_updatePreviewTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(500), IsEnabled = false };
            m_updatePreviewTimer.Tick += new EventHandler(m_updatePreviewTimer_Tick);

            EnsureEffectManagerIsInitialized();
        }

        public void EnsureEffectManagerIsInitialized()
        {
            // The scan runs at most once, and only if a manager is present at the first call.
            if (!m_bHandlersRegistered && m_EffectManager != null)
            {
                m_EffectManager.ScanPath(MainWindow.Instance.GetEffectsBaseFolder());
            }

            m_bHandlersRegistered = true;
        }

        #region ========== Interface ========== 

        public override MovieStudio.Controls.BaseWizardPage CleanUp()
        {
            // Stops the timer and the preview and empties the preview grid before the references
            // are dropped.
            Abort();
            m_updatePreviewTimer = null;
            
            DataContext = null;
            m_ThemePageData = null;
            m_EffectManager = null;

            if (m_ThemesMainItemsListBox != null)
            {
                m_ThemesMainItemsListBox.Dispose();
            }
            m_ThemesMainItemsListBox = null;

            m_startThemeData = null;
            m_endThemeData = null;

            return base.CleanUp();
        }

        public override bool CanLeavePage(bool nextPage)
        {
            // A null text id means no theme is selected; only moving forward is blocked, and going
            // back is always allowed.
            string selectedTheme = m_ThemesMainItemsListBox.SelectedThemeTextId;

            if (nextPage && selectedTheme == null)
            {
                string caption = Lang._("MovieStudio.CreateMovie.SelectThemePage.NoThemeSelected.Caption", "No theme selected");
                string text = Lang._("MovieStudio.CreateMovie.SelectThemePage.NoThemeSelected.Message", "Please select a theme.");
                MessageDialog.Show(text, caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies Duration whenever both items exist, and copies text, plus font colour, name and
        /// size when asked, only when both items carry text. Returns true only in that text case.
        /// Example: moving from a text item to a plain background copies Duration and returns
        /// false, and a null item copies nothing.
        /// </summary>
        private static bool moveThemeItemProperties(ThemeItemData fromItem, ThemeItemData toItem, bool bMoveFontSettings)
        {
            if (fromItem == null || toItem == null)
            {
                return false;
            }

            toItem.Duration = fromItem.Duration;

            ThemeItemDataBackgroundWithText fromTextItem = fromItem as ThemeItemDataBackgroundWithText;
            ThemeItemDataBackgroundWithText toTextItem = toItem as ThemeItemDataBackgroundWithText;

            if (toTextItem != null && fromTextItem != null)
            {
                if (bMoveFontSettings)
                {
                    toTextItem.FontColor = fromTextItem.FontColor;
                    toTextItem.FontName = fromTextItem.FontName;
                    toTextItem.FontSize = fromTextItem.FontSize;
                }

                toTextItem.Text = fromTextItem.Text;

                return true;
            }

            return false;
        }

        public override string HelpTopic
        {
            get
            {
                return GlobalDefines.HelpIDCreateMovieSelectThemePage;
            }
        }

        public override void OnEntered(bool nextPage)
        {
            MainWindow.Instance.AutoSaveAllowed = true;

            // Reselects the theme stored in the shared page data when the page is entered again;
            // blank ids are skipped.
            string currentThemeFile = m_ThemePageData.ThemeTextId;
            if (!String.IsNullOrWhiteSpace(currentThemeFile) && m_ThemesMainItemsListBox != null)
            {
                m_ThemesMainItemsListBox.SelectedThemeTextId = currentThemeFile;
            }

            // Stored items replace the page's own only when present, so values the page already
            // holds survive when the page data has none.
            if (m_ThemePageData.StartThemeData != null)
            {
                m_startThemeData = m_ThemePageData.StartThemeData;
            }
            if (m_ThemePageData.EndThemeData != null)
            {
                m_endThemeData = m_ThemePageData.EndThemeData;
            }

            // Resets the end item's start time to 0 in place; when the item came from the page
            // data, that shared object changes too.
            if(m_endThemeData != null && m_endThemeData.Data != null)
            {
                m_endThemeData.Data.StartTime = 0;
            }
    
            // true makes the next preview update rebind the text edit control.
            triggerPreviewUpdate(true);
        }

        public override void OnLeave(bool nextPage)
        {
            base.OnLeave(nextPage);

            // Playback stops whichever way the page is left, before anything is saved.
            Abort();

            MainWindow.Instance.AutoSaveAllowed = false;

            ThemeXml selectedTheme = m_ThemesMainItemsListBox.SelectedItem;

            // With no theme selected nothing is written back and the page data keeps its previous
            // values.
            if (selectedTheme != null)
            {
                m_ThemePageData.Theme = selectedTheme;
                m_ThemePageData.StartThemeData = m_startThemeData;
                m_ThemePageData.EndThemeData = m_endThemeData;

                if (nextPage)
                {
                    Log.Info("selected theme: " + m_ThemePageData.ThemeTextId);
                }
            }
        }

        void m_updatePreviewTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the timer one-shot; it runs again only after the next trigger.
            m_updatePreviewTimer.Stop();
            doUpdatePreview();
        }

        private void doUpdatePreview()
        {
            // Without a selected theme or either background item the preview is stopped, not
            // rebuilt, and the control stays in the grid.
            if( m_ThemesMainItemsListBox == null  || 
                m_ThemesMainItemsListBox.SelectedThemeTextId == null || 
                m_startThemeData == null || 
                m_endThemeData == null)
            {
                if (m_videoPreview != null)
                {
                    m_videoPreview.Stop();
                }
                
                return;
            }

            // The preview control is built on first use and added to the grid; Abort removes it
            // and nulls the field, so the next update builds a new one.
            if (m_videoPreview == null)
            {
                m_videoPreview = new VideoPreviewEx();
                m_videoPreview.ClipToBounds = true;
                m_videoPreview.Init(MainWindow.Instance.GetPreviewSkinPathUri(), 
                                    MainWindow.Instance.GetEffectsBaseFolder(), 
                                    null, false);
                m_videoPreview.LoopContent = true;

                m_videoPreview.InvalidateVisual();

                PreviewGrid.Children.Add(m_videoPreview);
                PreviewGrid.InvalidateVisual();
            }

            // A checked Intro radio button picks the start item; otherwise, including an unset
            // IsChecked, the end item is shown.
            ThemeItemData selectedThemeData = IntroRadioButton.IsChecked.GetValueOrDefault() ? m_startThemeData.Data : m_endThemeData.Data;
            if (m_bUpdateTimes)
            {
                m_bUpdateTimes = false;
                ThemeItemDataBackgroundWithText selectedItemWithText = selectedThemeData as ThemeItemDataBackgroundWithText;
                if (selectedItemWithText != null)
                {
                    TextItemEditControl.SetItemDataAndListener(selectedItemWithText, this);
                    TextItemEditControl.Init(selectedItemWithText.Duration);
                }
            }

            // The play position is kept across updates so edits don't restart playback, unless it
            // is past one second before the end. Example: with Duration 5 and play time 4.5, 4.5 >
            // 4 so playback restarts at 0; at 3.0 it continues from 3.0.
            double currentPlayTime = m_videoPreview.GetPlayTime();
            m_videoPreview.SetDisplayAspect(MainWindow.Instance.Settings.Is169);
            // A clone is played so that zeroing StartTime and raising Duration to at least 1
            // second leave the edited item unchanged; a Duration of 0.2 plays as 1.0.
            ThemeItemDataBackground previewItemData = (ThemeItemDataBackground)selectedThemeData.Clone(false);
            previewItemData.StartTime = 0;
            previewItemData.Duration = Math.Max(1.0, previewItemData.Duration);

            if (currentPlayTime > previewItemData.Duration - 1)
            {
                currentPlayTime = 0;
            }

            m_videoPreview.PlayItemDatas(new List<ItemData>() { previewItemData }, currentPlayTime);
        }

        /// <summary>
        /// A false argument never clears a pending rebind request; only doUpdatePreview resets the
        /// flag.
        /// </summary>
        private void triggerPreviewUpdate(bool bUpdateTimes)
        {
            if (bUpdateTimes)
            {
                m_bUpdateTimes = true;
            }

            if (m_updatePreviewTimer != null)
            {
                m_updatePreviewTimer.Stop();
                m_updatePreviewTimer.Start();
            }
        }

        /// <summary>
        /// Does nothing, not even stopping the timer, when no preview exists yet.
        /// </summary>
        private void stopVideoPreview()
        {
            if (m_videoPreview == null)
            {
                return;
            }

            if (m_updatePreviewTimer != null)
            {
                m_updatePreviewTimer.Stop();
            }

            m_videoPreview.Stop();
        }

        /// <summary>
        /// Stops the timer itself because stopVideoPreview skips the timer when no preview exists,
        /// then drops the preview control and clears the grid.
        /// </summary>
        internal void Abort()
        {
            if (m_updatePreviewTimer != null)
            {
                m_updatePreviewTimer.Stop();
            }
            stopVideoPreview();

            m_videoPreview = null;
            PreviewGrid.Children.Clear();
        }

        public ThemeXml SelectedTheme
        {
            get
            {
                return m_ThemesMainItemsListBox.SelectedItem;
            }
        }
        public override string WizardTitle
        {
            get
            {
                return Lang._("MovieStudio.CreateMovie.SelectTheme.Wizard.Title", "Select Theme");
            }
        }

        public override string WizardDescription
        {
            get
            {
                return Lang._("MovieStudio.CreateMovie.SelectTheme.Wizard.Description", "Please select the theme.");
            }
        }
        
        #endregion ========== Interface ========== 

        #region ========== Event-Handling ========== 
        /// <summary>
        /// Builds a fresh item from the new theme's template and carries over only duration and
        /// text from the old one, so fonts come from the new theme.
        /// </summary>
        private ThemeBackgroundItem createNewThemeItemWithPreviousValues(ThemeItem newBaseItem, ThemeBackgroundItem oldItem)
        {
            ThemeBackgroundItem retValue = new ThemeBackgroundItem(newBaseItem);

            if (oldItem != null && oldItem.Data != null)
            {
                moveThemeItemProperties(oldItem.Data, retValue.Data, false);
            }

            return retValue;
        }

            void m_ThemesMainItemsListBox_OnItemSelected(ThemeXml theme)
        {
             // A deselection keeps the current items and only refreshes the preview.
             if (theme == null)
            {
                triggerPreviewUpdate(false);
                return;
            }
            
            ThemeBackgroundItem oldStart = m_startThemeData;
            ThemeBackgroundItem oldEnd = m_endThemeData;

            // Cleared first so that a theme without a start or end background leaves that item
            // null, which stops the preview and makes the settings button do nothing.
            m_startThemeData = null;
            m_endThemeData = null;

            // Only background items count. A later START item found before any END replaces the
            // earlier one, and the scan stops once both are set.
            foreach (ThemeItem item in theme)
            {
                if (item.ThemeType == ThemeItem.ThemeTypeEnum.BACKGROUND)
                {
                    if (item.ThemePosition == ThemeItem.ThemePositionEnum.START)
                    {
                        m_startThemeData = createNewThemeItemWithPreviousValues(item, oldStart);
                    }
                    else if (item.ThemePosition == ThemeItem.ThemePositionEnum.END)
                    {
                        m_endThemeData = createNewThemeItemWithPreviousValues(item, oldEnd);
                    }
                    if (m_startThemeData != null && m_endThemeData != null)
                    {
                        break;
                    }
                }
            }

            triggerPreviewUpdate(true);
        }

        private void switchIntroOutro(object sender, RoutedEventArgs e)
        {
            triggerPreviewUpdate(true);
        }

        public void EndEdit(bool bEditOk)
        {
         
        }

        public void ItemChanged()
        {
            triggerPreviewUpdate(false);
        }

        private void MoreSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog edits both items, so it needs both.
            if (m_startThemeData == null || m_endThemeData == null)
            {
                return;
            }
            // Playback halts while the modal dialog is open, and either outcome starts the preview
            // again.
            stopVideoPreview();
            ThemeSettingsDialog dialog = new ThemeSettingsDialog();
            if (dialog.executeDialog(MainWindow.Instance,
                                m_startThemeData.Data, m_endThemeData.Data, OutroRadioButton.IsChecked.GetValueOrDefault()))
            {
                // Accepted values, fonts included, are copied into the existing item objects
                // rather than replacing them.
                moveThemeItemProperties(dialog.StartThemeData, m_startThemeData.Data, true);
                moveThemeItemProperties(dialog.EndThemeData, m_endThemeData.Data, true);

                // true rebinds the text edit control so it shows the new duration and text.
                triggerPreviewUpdate(true);
            }
            else
            {
                triggerPreviewUpdate(false);
            }
        }

        /// <summary>
        /// When the grid narrows, the first column is capped so the second keeps at least its
        /// minimum width; widening lifts the cap. Example: new width 800 with a second-column
        /// minimum of 300 caps the first column at 500.
        /// </summary>
        private void baseGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!e.WidthChanged)
            {
                return;
            }
            if(e.PreviousSize.Width > e.NewSize.Width)
            {
                baseGrid.ColumnDefinitions[0].MaxWidth = e.NewSize.Width - baseGrid.ColumnDefinitions[1].MinWidth;
            }
            else
            {
                baseGrid.ColumnDefinitions[0].MaxWidth = double.PositiveInfinity;
            }
        }

        private void TextItemEditControl_OnDurationChanged(object sender, double fNewDuration)
        {
            // Ignored while a rebind is pending, so the control, which may still be bound to the
            // previously shown item, does not write into the newly selected one.
            if (m_bUpdateTimes == true)
            {
                return;
            }

            ThemeItemData mydata = IntroRadioButton.IsChecked.GetValueOrDefault() ? m_startThemeData.Data : m_endThemeData.Data;

            // The new duration is raised to at least GlobalDefines.MinItemLength and goes to the
            // item picked by the radio buttons.
            mydata.Duration = Math.Max(GlobalDefines.MinItemLength, fNewDuration);

            triggerPreviewUpdate(false);
        }

        #endregion ========== Event-Handling ========== 
    }
}
