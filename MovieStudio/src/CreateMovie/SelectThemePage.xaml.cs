/*
 * Wizard page where the user picks a theme from a list filled from the primary and secondary theme
 * folders, then views and edits its intro and outro items in a looping preview. Selecting a theme
 * builds new start and end background items from the theme's begin and end entries, carrying over
 * the duration and text of the previous ones. OnLeave writes these items to the shared
 * ThemePageData, and OnEntered reads them back. Every change calls triggerPreviewUpdate, which
 * restarts a 500 ms DispatcherTimer, so only its tick rebuilds the preview, from a clone of the
 * current item. The list box, timer and effect scan are created in the Loaded handler;
 * CanLeavePage, OnLeave and SelectedTheme use the list box without a null check, so they expect
 * Loaded to have run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MovieStudio.CreateMovie.Classes;
using MovieStudio.Dialogs;
using MovieStudio.Interfaces;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop;
using MovieStudio.Interop.ThemeXml;
using MovieStudio.Interop.EffectXml;
using MovieStudio.Interop.MediaInfo;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Ash_Lang2.Interop;
using static MovieStudio.Controls.WizardTitle;
using MovieStudio.Classes;
using MovieStudio.Controls;
using MovieStudio.Classes.AccordionListbox;
using MovieStudio.Classes.AccordionItems;
using Common.Logging.Interfaces;
using Common.Logging.Classes;

namespace MovieStudio.CreateMovie
{
    /// <summary>
    /// Interaction logic for SelectThemePage.xaml
    /// </summary>
    public partial class SelectThemePage : BaseWizardPage, ItemEditControlListener
    {
        private static readonly ILog Log = LogfileManager.Instance.GetCurrentClassLogger();

        private MainThemeItemFileListbox m_ThemesMainItemsListBox;
        private ThemePageData m_ThemePageData;
        private EffectManager m_EffectManager;
        /// <summary>
        /// Set by the first EnsureEffectManagerIsInitialized call, so the effect folders are
        /// scanned at most once.
        /// </summary>
        private bool m_bHandlersRegistered;
        /// <summary>
        /// Set by triggerPreviewUpdate(true) and cleared by doUpdatePreview, which then rebinds the
        /// text edit control. While it is set, duration changes from the edit control are ignored.
        /// </summary>
        private bool m_bUpdateTimes;
        /// <summary>
        /// Working copies of the intro and outro items. They are copied to m_ThemePageData only
        /// when the page is left with a theme selected.
        /// </summary>
        private ThemeBackgroundItem m_startThemeData;
        private ThemeBackgroundItem m_endThemeData;
        private VideoPreviewEx m_videoPreview;
        private DispatcherTimer m_updatePreviewTimer;
        private string m_sHelpTopic;
        private string m_sHelpTopicThemeSettings;

        public SelectThemePage(ThemePageData themePageData, WizardTitleData wizardTitleData, EffectManager effectManager, string sHelpTopic, string sHelpTopicThemeSettings)
            : base(wizardTitleData)
        {
            InitializeComponent();
            m_sHelpTopic = sHelpTopic;
            m_sHelpTopicThemeSettings = sHelpTopicThemeSettings;

            // The page is its own binding source, so the XAML binds to members declared here.
            DataContext = this;
            m_ThemePageData = themePageData;
            m_EffectManager = effectManager;
            m_videoPreview = null;

            // The list box, timer and effect scan need the loaded XAML controls and MainWindow, so
            // they are created on Loaded rather than here.
            Loaded += SelectThemePage_Loaded;
        }

        void SelectThemePage_Loaded(object sender, RoutedEventArgs e)
        {
            // create main listbox
            m_ThemesMainItemsListBox = new MainThemeItemFileListbox(ThemesMainListbox, null, new ThemesEffectsOverlayParser(), new[] { Filetypes.ftMainThemes }, GlobalDefines.PREVIEWITEMTYPE_MAINTHEME);
            m_ThemesMainItemsListBox.OnItemSelected += new MainThemeItemFileListbox.ItemSelectedHandler(m_ThemesMainItemsListBox_OnItemSelected);

            // add theme folders
            m_ThemesMainItemsListBox.addUriPair(MainWindow.Instance.GetThemesPrimaryFolder(), MainWindow.Instance.GetThemesSecondaryFolder(), ThemesEffectsOverlayParser.ParserType.pt_Themes);

            // create preview timer
            m_updatePreviewTimer = new DispatcherTimer();
            // Every trigger restarts the timer. Rapid edits, such as typing, therefore cause a
            // single rebuild 500 ms after the last change.
            m_updatePreviewTimer.Interval = TimeSpan.FromMilliseconds(500);
            m_updatePreviewTimer.IsEnabled = false;
            m_updatePreviewTimer.Tick += m_updatePreviewTimer_Tick;

            EnsureEffectManagerIsInitialized();
        }

        public void EnsureEffectManagerIsInitialized()
        {
            // The flag is set even when there is no manager, so calls after the first never scan.
            if (!m_bHandlersRegistered && m_EffectManager != null)
            {
                m_EffectManager.ScanPathes(MainWindow.Instance.GetEffectsPrimaryFolder(), MainWindow.Instance.GetEffectsSecondaryFolder());
            }
            m_bHandlersRegistered = true;
        }

        override public BaseWizardPage CleanUp()
        {
            // Abort runs first, while PreviewGrid can still be cleared; the references are dropped
            // afterwards.
            Abort();
            m_updatePreviewTimer = null;
            this.DataContext = null;
            m_ThemePageData = null;
            m_EffectManager = null;

            // The list box exists only if Loaded has run.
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
            // A null text ID means no theme is chosen. This blocks only forward navigation; going
            // back is always allowed.
            string themeTextId = m_ThemesMainItemsListBox.SelectedThemeTextId;
            if (nextPage && themeTextId == null)
            {
                string message = Lang._("MovieStudio.CreateMovie.SelectThemePage.NoThemeSelected.Caption", "No theme selected");
                MessageDialog.Show(Lang._("MovieStudio.CreateMovie.SelectThemePage.NoThemeSelected.Message", "Please select a theme."), message, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the duration whenever both items exist. Text, and the font when bMoveFontSettings
        /// is set, are copied only if both items are ThemeItemDataBackgroundWithText. Returns true
        /// only in that case, so a false result can still mean the duration was copied.
        /// </summary>
        static private bool moveThemeItemProperties(ThemeItemData fromItem, ThemeItemData toItem, bool bMoveFontSettings)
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

        public override String HelpTopic
        {
            get { return m_sHelpTopic; }
        }
        public override void OnEntered(bool nextPage)
        {
            MainWindow.Instance.AutoSaveAllowed = true;

            //select theme if defined
            string themeTextId = m_ThemePageData.ThemeTextId;
            // Restores the list selection from the stored text ID. The list box is null if the
            // page has not loaded yet.
            if (!string.IsNullOrWhiteSpace(themeTextId) && m_ThemesMainItemsListBox != null)
            {
                m_ThemesMainItemsListBox.SelectedThemeTextId = themeTextId;
            }
            // Only non-null page data replaces the working copies, so the page's own items survive
            // when the page data has none.
            if (m_ThemePageData.StartThemeData != null)
            {
                m_startThemeData = m_ThemePageData.StartThemeData;
            }
            if (m_ThemePageData.EndThemeData != null)
            {
                m_endThemeData = m_ThemePageData.EndThemeData;
            }

            if (m_endThemeData != null && m_endThemeData.Data != null)
            {
                m_endThemeData.Data.StartTime = 0;
            }

            // Passing true rebinds the text edit control on the next preview update.
            triggerPreviewUpdate(true);
        }

        /// <summary>
        /// Stops the preview and turns autosave back off after OnEntered enabled it. The results
        /// are written only if a theme is selected.
        /// </summary>
        public override void OnLeave(bool nextPage)
        {
            base.OnLeave(nextPage);
            Abort();

            MainWindow.Instance.AutoSaveAllowed = false;

            ThemeXml theme = m_ThemesMainItemsListBox.SelectedItem;
            if (theme != null)
            {
                // Setting Theme also updates ThemeTextId, which the log line below reads.
                m_ThemePageData.Theme = theme;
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
            // Stopping on the first tick makes the timer fire once per trigger.
            m_updatePreviewTimer.Stop();
            doUpdatePreview();
        }

        void doUpdatePreview()
        {
            //validate
            if (m_ThemesMainItemsListBox == null ||
                m_ThemesMainItemsListBox.SelectedThemeTextId == null ||
                m_startThemeData == null ||
                m_endThemeData == null)
            {
                // The preview is stopped but kept, so a later valid update reuses it.
                if (m_videoPreview != null)
                    m_videoPreview.Stop();

                return;
            }

            //create preview
            if (m_videoPreview == null)
            {
                // Created lazily on the first valid update and again after Abort has dropped it.
                m_videoPreview = new VideoPreviewEx();
                m_videoPreview.ClipToBounds = true;
                m_videoPreview.Init(MainWindow.Instance.GetPreviewSkinPathUri(),
                                    MainWindow.Instance.GetEffectsPrimaryFolder(),
                                    MainWindow.Instance.GetEffectsSecondaryFolder(),
                                    null,
                                    false);
                m_videoPreview.LoopContent = true;
                m_videoPreview.InvalidateVisual();

                PreviewGrid.Children.Add(m_videoPreview);
                PreviewGrid.InvalidateVisual();
            }

            //get edit data
            ThemeItemData themeItemData = (IntroRadioButton.IsChecked == true ? m_startThemeData.Data : m_endThemeData.Data);

            //init edit control
            if (m_bUpdateTimes)
            {
                // The edit control is rebound only after triggerPreviewUpdate(true): on entering
                // the page, on a theme selection, on an intro/outro switch or after the settings
                // dialog's OK.
                m_bUpdateTimes = false;
                ThemeItemDataBackgroundWithText txtdata = themeItemData as ThemeItemDataBackgroundWithText;
                if (txtdata != null)
                {
                    TextItemEditControl.SetItemDataAndListener(txtdata, this);
                    TextItemEditControl.Init(txtdata.Duration);
                }
            }

            // backup video preview playtime
            double fPlayTime = m_videoPreview.GetPlayTime();

            // set aspect
            m_videoPreview.SetDisplayAspect(MainWindow.Instance.Settings.Is169);

            // clone item and reuse it in the video preview
            ThemeItemDataBackground previewItemData = (ThemeItemDataBackground)themeItemData.Clone(false);

            // remove full frame duration
            previewItemData.StartTime = 0;
            // The clone plays alone from time 0 and lasts at least 1, so the play-position check
            // below has a usable length.
            previewItemData.Duration = Math.Max(1, previewItemData.Duration);

            // Keeps the play position across edits unless it is within the last second. For
            // example, with duration 5, a position of 4.5 restarts at 0, while 3 continues from 3.
            if (fPlayTime > previewItemData.Duration - 1)
            {
                fPlayTime = 0.0;
            }

            // Only the clone is played, so the page's own items are never changed by the preview.
            m_videoPreview.PlayItemDatas(new List<ItemData>() { previewItemData }, fPlayTime);
        }

        private void triggerPreviewUpdate(bool bUpdateTimes)
        {
            // The flag is only set here. A pending true therefore survives a later false trigger
            // until the tick consumes it.
            if (bUpdateTimes)
                m_bUpdateTimes = true;

            // The timer is null before Loaded and after CleanUp; no update is then scheduled.
            if (m_updatePreviewTimer != null)
            {
                m_updatePreviewTimer.Stop();
                m_updatePreviewTimer.Start();
            }
        }

        private void stopVideoPreview()
        {
            if (m_videoPreview == null)
                return;

            if (m_updatePreviewTimer != null)
            {
                m_updatePreviewTimer.Stop();
            }

            // The instance is kept for reuse; only Abort drops it.
            m_videoPreview.Stop();
        }

        internal void Abort()
        {
            if (m_updatePreviewTimer != null)
            {
                m_updatePreviewTimer.Stop();
            }
            stopVideoPreview();
            m_videoPreview = null;

            // An emptied grid together with a null m_videoPreview makes the next doUpdatePreview
            // create and add a fresh preview.
            PreviewGrid.Children.Clear();
        }

        public ThemeXml SelectedTheme
        {
            get { return m_ThemesMainItemsListBox.SelectedItem; }
        }

        public override string WizardTitle
        {
            get { return Lang._("MovieStudio.CreateMovie.SelectTheme.Wizard.Title", "Select Theme"); }
        }

        public override string WizardDescription
        {
            get { return Lang._("MovieStudio.CreateMovie.SelectTheme.Wizard.Description", "Please select a theme."); }
        }

        /// <summary>
        /// Builds the item from the new theme's entry and carries over the old duration and text,
        /// but not the font. The user's text therefore survives a theme change while the new
        /// theme's font applies.
        /// </summary>
        ThemeBackgroundItem createNewThemeItemWithPreviousValues(ThemeItem newBaseItem, ThemeBackgroundItem oldItem)
        {
            ThemeBackgroundItem newItem = new ThemeBackgroundItem(newBaseItem);
            if (oldItem != null && oldItem.Data != null)
            {
                moveThemeItemProperties(oldItem.Data, newItem.Data, false);
            }
            return newItem;
        }

        void m_ThemesMainItemsListBox_OnItemSelected(ThemeXml theme)
        {
            if (theme == null)
            {
                // A null selection keeps the current items and only schedules a preview update.
                triggerPreviewUpdate(false);
                return;
            }


            ThemeBackgroundItem oldIntroItem = m_startThemeData;
            ThemeBackgroundItem oldOutroItem = m_endThemeData;

            m_startThemeData = null;
            m_endThemeData = null;

            // Only background items count: the first begin and the first end entry are used, and
            // the loop stops once both are found. If the theme lacks one, that field stays null,
            // and the preview and settings dialog do nothing.
            foreach (ThemeItem item in theme)
            {
                if (item.ThemeType == ThemeItem.ThemeTypeEnum.tt_background)
                {
                    if (item.ThemePosition == ThemeItem.ThemePositionEnum.tp_begin)
                    {
                        m_startThemeData = createNewThemeItemWithPreviousValues(item, oldIntroItem);
                    }
                    else if (item.ThemePosition == ThemeItem.ThemePositionEnum.tp_end)
                    {
                        m_endThemeData = createNewThemeItemWithPreviousValues(item, oldOutroItem);
                    }

                    if (m_startThemeData != null && m_endThemeData != null)
                        break;
                }
            }

            triggerPreviewUpdate(true);
        }

        private void switchIntroOutro(object sender, RoutedEventArgs e)
        {
            // Switching between intro and outro rebinds the edit control to the other item.
            triggerPreviewUpdate(true);
        }


        #region ItemEditControlListener Members

        public void EndEdit(bool bEditOk)
        {
        }

        public void ItemChanged(bool bForceNewItemDatas)
        {
            // Edits refresh only the preview. The edit control stays bound to the item it already
            // edits.
            triggerPreviewUpdate(false);
        }

        #endregion

        private void MoreSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The preview is stopped while the dialog is open. Both branches below reschedule it.
            stopVideoPreview();

            if (m_startThemeData == null || m_startThemeData.Data == null ||
                m_endThemeData == null || m_endThemeData.Data == null)
            {
                return;
            }

            ThemeSettingsDialog dlg = new ThemeSettingsDialog(m_sHelpTopicThemeSettings);

            // On OK the dialog's start and end items are copied back, fonts included.
            if(dlg.executeDialog(MainWindow.Instance, m_startThemeData.Data, m_endThemeData.Data, OutroRadioButton.IsChecked == true))
            {
                // user pressed ok
                moveThemeItemProperties(dlg.StartThemeData, m_startThemeData.Data, true);
                moveThemeItemProperties(dlg.EndThemeData, m_endThemeData.Data, true);
                triggerPreviewUpdate(true);
            }
            else
            {
                triggerPreviewUpdate(false);
            }
        }

        private void baseGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!e.WidthChanged)
                return;

            // Shrinking caps column 0 so column 1 keeps its MinWidth. For example, a width of 800
            // and a MinWidth of 200 give a cap of 600. Growing removes the cap.
            if (e.PreviousSize.Width > e.NewSize.Width)
            {
                // size decreased
                // restrict to resized value
                baseGrid.ColumnDefinitions[0].MaxWidth = e.NewSize.Width - baseGrid.ColumnDefinitions[1].MinWidth;
            }
            else
            {
                // size increased
                // remove restriction
                baseGrid.ColumnDefinitions[0].MaxWidth = double.PositiveInfinity;
            }
        }

        private void TextItemEditControl_OnDurationChanged(object sender, double fNewDuration)
        {
            // The new duration is clamped to at least GlobalDefines.MinItemLength and applied to
            // the item chosen by the intro radio button.
            if (m_bUpdateTimes == true)
                return;

            (IntroRadioButton.IsChecked == true ? m_startThemeData.Data : m_endThemeData.Data).Duration = Math.Max(GlobalDefines.MinItemLength, fNewDuration);

            triggerPreviewUpdate(false);
        }

    }
}
