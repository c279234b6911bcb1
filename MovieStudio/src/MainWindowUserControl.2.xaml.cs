/*
 * Runs the wizard page where the movie is edited: a storyboard or expert timeline panel, browsers
 * for video, audio, transitions, overlays and themes, a preview with play controls, and an
 * undo/redo history of timeline snapshots. The constructor picks the panel type from the mode and
 * adjusts the layout. The first Loaded builds the browsers, the preview bridge and the panel's
 * event wiring, and CleanUp tears them down so a later Loaded can rebuild them. Every timeline
 * change pushes a cloned snapshot and recomputes the output settings. Item commands from the panel
 * become replace or delete lists, applied in one batched update. OnEnter and OnLeave move items
 * between the page data and the panel and save browser folders.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Common.Wizard;
using Common.Wizard.Interfaces;
using MovieStudio.Output;
using MovieStudio.Classes;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.TimelinePanel;
using MovieStudio.Interop;
using MovieStudio.Interop.ItemData;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using Common.FilesystemTreeview;
using MovieStudio.Classes.TimelineBridges;
using MovieStudio.Dialogs;
using MovieStudio.Classes.AccordionListbox;
using MovieStudio.Interfaces;
using System.ComponentModel;
using System.Windows.Media.Animation;
using System.Windows.Media;
using Microsoft.Expression.Interactivity.Layout;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MovieStudio.Controls;
using MovieStudio.StoryboardPanel;
using System.Linq;
using MovieStudio.TimelinePanel.Events;
using MovieStudio.TimelineControls.Services;
using MovieStudio.Controls.EffectPropertyControls.Classes;
using MovieStudio.TimelineControls.Classes;
using MovieStudio.VideoItemsToolbox;
using System.Windows.Documents;
using Ash_Lang2.Interop;


namespace MovieStudio
{
    public partial class MainWindowUserControl : BaseWizardPage
    {
        #region enum
        /// <summary>
        /// Selects the panel built for the page: Storyboard creates a StoryboardPanel and Expert a
        /// TimelinePanel. The mode also changes the row layout and the project type that
        /// SaveProject writes.
        /// </summary>
        public enum TimelineModes
        {
            TimelineMode_Storyboard,
            TimelineMode_Expert
        };
        #endregion

        /// <summary>
        /// Updated from the bridge's OnSkippingAllowedChanged event; while false, the skip buttons
        /// and the Goto button do nothing. It starts true, so skipping works before the bridge
        /// first reports.
        /// </summary>
        bool m_bSkippingAllowed = true;

        #region Members
        #region unsaved data
        /// <summary>
        /// Set by LoadProject so the next InitProjectState keeps the loaded items and history
        /// instead of rebuilding them from m_data. InitProjectState resets it after each use.
        /// </summary>
        private bool m_bProjectLoaded = false;
        /// <summary>
        /// Set on every timeline item change. Cleared by Loaded, LoadProject and SaveProject, and
        /// read through HasUnsavedChanges.
        /// </summary>
        private bool m_bHasUsavedChanges = false;
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        /// <summary>
        /// The browser components below are created in createAccordionItems and disposed and nulled
        /// in CleanUp. The action-handler fields are the same folder tree objects seen through
        /// another interface.
        /// </summary>
        IFolderTreeControl m_FolderTreeControlVideo = null;
        IFolderTreeControl m_FolderTreeControlAudio = null;
        IFileListBox m_FileListBoxVideo = null;
        IFileListBox m_FileListBoxAudio = null;
        IFileListBox m_TransitionsListBox = null;
        IFileListBox m_OverlaysListBox = null;
        MainThemeItemFileListbox m_ThemesMainItemsListBox = null;
        DragDropSubThemesListBox m_ThemesSubItemsListBox = null;
        ITreeviewActionHandler m_VideoFolderTreeControlActionHandler = null;
        ITreeviewActionHandler m_AudioFolderTreeControlActionHandler = null;
        /// <summary>
        /// Bridges that forward folder selections from a tree control to its file list.
        /// </summary>
        Treeview_FileList_EventBridge m_VideoItemsbridge = null;
        Treeview_FileList_EventBridge m_AudioItemsbridge = null;
        /// <summary>
        /// Couples the timeline panel with the preview, play controls, volume and zoom sliders.
        /// CleanUp calls ReleaseEvents on it whenever m_bHandlersRegistered is true, so both must
        /// be set together.
        /// </summary>
        TimelinePreviewEditorBridge m_TimelineBridge = null;
        ITimelinePanel m_timelinePanel = null;
        /// <summary>
        /// Held weakly so this page does not keep the wizard alive. Wizard must be assigned before
        /// any member that reads it runs, and it returns null once the wizard has been collected.
        /// </summary>
        WeakReference m_wizard;
        /// <summary>
        /// Page data shared with the wizard: InitProjectState reads ItemDatas into the timeline,
        /// and a forward OnLeave writes the timeline back into it.
        /// </summary>
        MovieStudio.Output.Classes.OutputPageData m_data;
        /// <summary>
        /// True only while Undo or Redo replays a snapshot, so the item-change events raised by
        /// that replay do not push new snapshots.
        /// </summary>
        bool m_bInUndoRedoAction = false;
        /// <summary>
        /// Node of the snapshot currently shown; the nodes after it are the redo states that the
        /// next pushState discards.
        /// </summary>
        LinkedListNode<ItemData.ItemData[]> m_aUndoStackPosition = null;
        /// <summary>
        /// Each entry is an array of cloned items, holding the whole timeline at one point in time,
        /// oldest first.
        /// </summary>
        LinkedList<ItemData.ItemData[]> m_aUndoStack = null;
        /// <summary>
        /// Guards the one-time setup in Loaded and the teardown in CleanUp. CleanUp resets it, so a
        /// later Loaded repeats the setup.
        /// </summary>
        bool m_bHandlersRegistered = false;

        /// <summary>
        /// The command popup currently open. HandleCommandPopupClose restores the background only
        /// for this popup.
        /// </summary>
        Popup m_currentPopup = null;
        #endregion
        #endregion

        #region properties
        public TimelineModes TimelineMode { get; protected set; }

        /// <summary>
        /// Passed to the main theme list both when it is created and on each forward entry into the
        /// page.
        /// </summary>
        public string PreSelectedThemeTextId { get; set; }

        #endregion

        #region c'tor
        /// <summary>
        /// The panel is created here but only inserted into TimelineGrid in Loaded. Loaded
        /// recreates it if CleanUp has nulled it.
        /// </summary>
        public MainWindowUserControl(MovieStudio.Output.Classes.OutputPageData data, TimelineModes mode) : base(null)
        {
            this.InitializeComponent();

            m_aUndoStack = new LinkedList<ItemData.ItemData[]>();
            this.TimelineMode = mode;
            m_data = data;
            m_bInUndoRedoAction = false;
            if (mode == TimelineModes.TimelineMode_Storyboard)
            {
                m_timelinePanel = new StoryboardPanel.StoryboardPanel();
            }
            else
            {
                m_timelinePanel = new TimelinePanel.TimelinePanel();
            }
            m_timelinePanel.Background = Brushes.Transparent;

            // Feature lookups and layout changes are skipped in the designer.
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this) == false)
            {
                if(Moviestudio.Instance.GetFeatures().EnableMultipleTimelines && mode == TimelineModes.TimelineMode_Expert)
                {
                    timelineScalePanel.Margin = new Thickness(0, 5, 0, 0);
                    timelineSplitter.Visibility = System.Windows.Visibility.Visible;
                    // With multiple timelines the preview row takes 55% and the timeline row 45%
                    // of the height, and the timeline row never drops below 100 px.
                    fadeInGrid.RowDefinitions[0].Height = new System.Windows.GridLength(0.55, GridUnitType.Star);
                    fadeInGrid.RowDefinitions[1].Height = new System.Windows.GridLength(0.45, GridUnitType.Star);
                    fadeInGrid.RowDefinitions[1].MinHeight = 100.0;
                }
                else
                {
                    if (mode == TimelineModes.TimelineMode_Storyboard)
                    {
                        // The storyboard layout reserves 70 px more for the preview row than the
                        // XAML minimum.
                        fadeInGrid.RowDefinitions[0].MinHeight += 70;
                    }
                }
            }
            // WPF can raise Loaded more than once, for example when the control is re-added to the
            // tree; the handler uses m_bHandlersRegistered to do its setup only once.
            this.Loaded += new RoutedEventHandler(MainWindowUserControl_Loaded);
            this.SizeChanged += new SizeChangedEventHandler(MainWindowUserControl_SizeChanged);
        }

        /// <summary>
        /// Places the play control 5 px to the right of the volume slider's right edge. The first
        /// point is the control's position with its own margin taken out. Example: slider edge plus
        /// 5 lands at X 205 and the unmargined control starts at 120, so the margin becomes 85. A
        /// negative result, where the slider sits to the right, is clamped to 0.
        /// </summary>
        void UpdatePlaySkipControlMargin()
        {
            // update margins of playcontrol
            Point playGridActualOffset = playSkipCtrl.TranslatePoint(new Point(-playSkipCtrl.Margin.Left, 0), this);
            Point volumeSliderActualOffset = volumeSlider.TranslatePoint(new Point(volumeSlider.ActualWidth + 5, 0), this);
            double playMargin = volumeSliderActualOffset.X - playGridActualOffset.X;
            if (playMargin >= 0)
                playSkipCtrl.Margin = new Thickness(playMargin, 0, 0, 0);
            else
                playSkipCtrl.Margin = new Thickness(0, 0, 0, 0);
        }


        void MainWindowUserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Deferred to Background priority, which the dispatcher runs after layout, so
            // ActualHeight and TranslatePoint see the new sizes.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action<SizeChangedEventArgs>((_e) =>
            {
                if (_e.HeightChanged)
                {
                    // With the splitter shown, row 1 may grow only to the timeline's natural
                    // height plus the splitter. When the window shrinks, it is also capped so row
                    // 0 keeps its minimum. Example: new height 600, row 0 minimum 300, timeline
                    // height 400 gives MaxHeight 300.
                    if (timelineSplitter.Visibility == System.Windows.Visibility.Visible)
                    {
                        double timelineHeight = timelineScalePanel.GetUnscaledHeight() + timelineSplitter.ActualHeight;
                        if (_e.PreviousSize.Height > _e.NewSize.Height)
                        {
                            fadeInGrid.RowDefinitions[1].MaxHeight = Math.Min(timelineHeight, _e.NewSize.Height - fadeInGrid.RowDefinitions[0].MinHeight);
                        }
                        else
                        {
                            fadeInGrid.RowDefinitions[1].MaxHeight = timelineHeight;
                        }

                        // Forces the timeline to re-measure against the new cap at once.
                        timelineScalePanel.InvalidateMeasure();
                        timelineScalePanel.InvalidateArrange();
                    }
                    else
                    {
                        // Without the splitter, row 1 stays Auto until the window is too small for
                        // it. availHeight is never below row 1's minimum. Example: height 500, row
                        // 0 minimum 350, row 1 minimum 100 and unscaled height 200 give 150 < 200,
                        // so row 1 is fixed at 150 px. A height of 700 gives 350, so row 1 goes
                        // back to Auto.
                        double unscaled = timelineScalePanel.GetUnscaledHeight();
                        double availHeight = Math.Max(_e.NewSize.Height - fadeInGrid.RowDefinitions[0].MinHeight, fadeInGrid.RowDefinitions[1].MinHeight);
                        if (availHeight < unscaled)
                        {
                            fadeInGrid.RowDefinitions[1].Height = new System.Windows.GridLength(availHeight, GridUnitType.Pixel);
                        }
                        else
                        {
                            fadeInGrid.RowDefinitions[1].Height = System.Windows.GridLength.Auto;
                        }
                    }
                }

                UpdatePlaySkipControlMargin();

                if (_e.WidthChanged)
                {
                    // On shrinking, column 0 may take only what is left after column 1's minimum.
                    // Example: width 1000 and a column 1 minimum of 300 cap column 0 at 700.
                    // Growing lifts the cap.
                    if (_e.PreviousSize.Width > _e.NewSize.Width)
                    {
                        // make sure that right column min width is always displayed
                        // when MainWindow is resizing
                        colGrid.ColumnDefinitions[0].MaxWidth = _e.NewSize.Width - colGrid.ColumnDefinitions[1].MinWidth;
                    }
                    else
                        colGrid.ColumnDefinitions[0].MaxWidth = double.PositiveInfinity;
                }
            }), e);
        }
        #endregion
        #region methods

        /// <summary>
        /// Does the one-time setup. The panel must exist before createAccordionItems, which
        /// subscribes every browser's OnSendingItem to it. createPreviewItems then builds the
        /// bridge that CleanUp releases. The panel goes in at index 0 of TimelineGrid, so it sits
        /// behind the grid's other children.
        /// </summary>
        void MainWindowUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!m_bHandlersRegistered)
            {
                if (m_timelinePanel == null)
                {
                    if (TimelineMode == TimelineModes.TimelineMode_Storyboard)
                        m_timelinePanel = new StoryboardPanel.StoryboardPanel();
                    else
                        m_timelinePanel = new TimelinePanel.TimelinePanel();
                    m_timelinePanel.Background = Brushes.Transparent;
                }
                this.createAccordionItems();
                this.createPreviewItems();

                if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this) && !Moviestudio.Instance.GetFeatures().ShowMainWindowSplitter)
                {
                    mainSplitter.Visibility = System.Windows.Visibility.Collapsed;
                }
                m_timelinePanel.OnItemsChanged += new EventHandler(timelineCtrl_OnItemChanged);
                TimelineGrid.Children.Insert(0, (UIElement)m_timelinePanel);

                //--- init switch panel ---
                var VideoDataContext = new SwitchListboxViewDataContext();
                // The handler is attached before the first style is assigned, so a change
                // notification from that assignment can apply the matching item template and
                // panel.
                VideoDataContext.PropertyChanged += videoListboxDataContext_PropertyChanged;
                switchVideoViewListBox.DataContext = VideoDataContext;
                VideoDataContext.SelectedStyle = VideoDataContext.Styles[0];
                //--- audio switch panel ---
                var AudioDataContext = new SwitchListboxViewDataContext();
                AudioDataContext.PropertyChanged += audioListboxDataContext_PropertyChanged;
                switchAudioViewListBox.DataContext = AudioDataContext;
                AudioDataContext.SelectedStyle = AudioDataContext.Styles[0];

                // A freshly loaded page starts with no unsaved changes.
                m_bHasUsavedChanges = false;

                //Limit size of timeline
                double timelineHeight = timelineScalePanel.GetUnscaledHeight() + timelineSplitter.ActualHeight;
                fadeInGrid.RowDefinitions[1].MaxHeight = timelineHeight;
                fadeInGrid.RowDefinitions[1].MinHeight = timelineHeight / 2;

                m_FolderTreeControlVideo.ScrollToSelectedFolder();

                // The grid starts almost invisible. A timer that stops itself on its first tick
                // starts the fade-in storyboard once, one second later.
                this.fadeInGrid.Opacity = 0.01;
                DispatcherTimer t = new DispatcherTimer();
                t.Interval = TimeSpan.FromSeconds(1);
                t.Tick += (s2, e2) =>
                {
                    ((DispatcherTimer)s2).Stop();
                    this.fadeInGrid.BeginStoryboard(MainWindow.Instance.DefaultFadeInStoryboard);
                };
                t.Start();
            }
            this.m_bHandlersRegistered = true;

            // Runs on every Loaded, outside the guard, so the labels are set again each time.
            TimestampStackPanel.Label = Lang._("MovieStudio.AdvCuttigUserControl.PositionLabel", "Position:");
            TimestampStackPanel.GotoButtonToolTip = Lang._("MovieStudio.AdvCuttigUserControl.SkipToTime", "Skip to timestamp");
        }


        /// <summary>
        /// Runs the teardown only after a matching setup: it clears the switch data contexts on the
        /// UI thread, releases the bridge's events, and disposes and nulls every browser. The
        /// folder tree controls are disposed through a cast to IDisposable. TimelineGrid is always
        /// cleared and the panel dropped, so the next Loaded builds a new one.
        /// </summary>
        public override BaseWizardPage CleanUp()
        {
            if (this.m_bHandlersRegistered)
            {
                Dispatcher.Invoke((Action)delegate()
                {
                    this.switchAudioViewListBox.DataContext = null;
                    this.switchVideoViewListBox.DataContext = null;
                });

                
                this.m_TimelineBridge.ReleaseEvents();
                this.m_TimelineBridge = null;

                if (m_ThemesMainItemsListBox != null)
                    m_ThemesMainItemsListBox.Dispose();
                m_ThemesMainItemsListBox = null;
                
                if (m_ThemesSubItemsListBox != null)
                    m_ThemesSubItemsListBox.Dispose();
                m_ThemesSubItemsListBox = null;

                if (m_OverlaysListBox != null)
                    m_OverlaysListBox.Dispose();
                m_OverlaysListBox = null;

                if (m_TransitionsListBox != null)
                    m_TransitionsListBox.Dispose();
                m_TransitionsListBox = null;

                this.m_AudioFolderTreeControlActionHandler = null;
                if(m_FolderTreeControlAudio != null)
                    ((IDisposable)m_FolderTreeControlAudio).Dispose();
                this.m_FolderTreeControlAudio = null;

                this.m_AudioItemsbridge = null;
                if (m_FileListBoxAudio != null)
                    m_FileListBoxAudio.Dispose();
                this.m_FileListBoxAudio = null;

                this.m_VideoFolderTreeControlActionHandler = null;
                if(m_FolderTreeControlVideo != null)
                    ((IDisposable)m_FolderTreeControlVideo).Dispose();
                this.m_FolderTreeControlVideo = null;

                this.m_VideoItemsbridge = null;
                if (m_FileListBoxVideo != null)
                    m_FileListBoxVideo.Dispose();
                this.m_FileListBoxVideo = null;

                m_bHandlersRegistered = false;
            }

            // Dispatcher.Invoke runs the clear synchronously on the UI thread, whichever thread
            // called CleanUp.
            this.Dispatcher.Invoke((Action)delegate()
            {
                this.TimelineGrid.Children.Clear();
            });
            this.m_timelinePanel = null;

            return base.CleanUp();
        }
        #region Refactored Code

        /// <summary>
        /// Called only on forward entry into the page. Unless LoadProject has just filled the
        /// timeline, it rebuilds the timeline from m_data, or empty, and restarts the history. With
        /// the stack cleared and the position null, any pushState started by item-change events
        /// during setState first finds nothing to keep, then appends. Moving the position to First
        /// afterwards makes the loaded state the oldest undo point.
        /// </summary>
        private void InitProjectState()
        {
            if(m_ThemesMainItemsListBox != null)
                m_ThemesMainItemsListBox.SelectedThemeTextId = PreSelectedThemeTextId;

            if (m_bProjectLoaded == false)
            {
                m_aUndoStack.Clear();
                m_aUndoStackPosition = null;

                if (m_data.ItemDatas != null && m_data.ItemDatas.Count > 0)
                {
                    setState(m_data.ItemDatas.ToArray(), true);
                }
                else
                {
                    setState(new ItemData.ItemData[] { }, true);
                }
                m_aUndoStackPosition = m_aUndoStack.First;
            }
            // Only the first entry after a LoadProject is skipped; later forward entries rebuild
            // from m_data again.
            m_bProjectLoaded = false;
        }

        /// <summary>
        /// Gathers a preview item for every video, picture and audio item, from the cache when
        /// present or else newly created and initialized without progress. Picture items count as
        /// video. Items of any other kind, such as transitions, are ignored. The result of
        /// GetOptimalSettings replaces MainWindow.Settings, which KenBurnsPicture later reads for
        /// the aspect flag.
        /// </summary>
        void updateDisplaySettings()
        {
            List<ItemData.ItemData> aAllItems = m_timelinePanel.GetAllItems();
            List<VideoPreviewItem> aAllVideoItems = new List<VideoPreviewItem>();
            List<AudioPreviewItem> aAllAudioItems = new List<AudioPreviewItem>();
            foreach (ItemData.ItemData item in aAllItems)
            {
                VideoItemData videoItemData = (item as VideoItemData);
                if (videoItemData != null)
                {
                    VideoPreviewItem aVideoPreviewItem = Classes.VideoPreviewItemCache.Instance.GetCachedItem(videoItemData.URI);
                    if (aVideoPreviewItem == null)
                    {
                        aVideoPreviewItem = new VideoPreviewItem(videoItemData.URI);
                        aVideoPreviewItem.EnsureItemInitializedNoProgress();
                    }
                    aAllVideoItems.Add(aVideoPreviewItem);
                    continue;
                }

                PictureItemData pictureItemData = (item as PictureItemData);
                if (pictureItemData != null)
                {
                    VideoPreviewItem aVideoPreviewItem = Classes.VideoPreviewItemCache.Instance.GetCachedItem(pictureItemData.URI);
                    if (aVideoPreviewItem == null)
                    {
                        aVideoPreviewItem = new VideoPreviewItem(pictureItemData.URI);
                        aVideoPreviewItem.EnsureItemInitializedNoProgress();
                    }
                    aAllVideoItems.Add(aVideoPreviewItem);
                    continue;
                }

                AudioItemData audioItemData = (item as AudioItemData);
                if (audioItemData != null)
                {
                    AudioPreviewItem aAudioPreviewItem = Classes.VideoPreviewItemCache.Instance.GetCachedAudioItem(audioItemData.URI);
                    if (aAudioPreviewItem == null)
                    {
                        aAudioPreviewItem = new AudioPreviewItem(audioItemData.URI);
                        aAudioPreviewItem.EnsureItemInitializedNoProgress();
                    }
                    aAllAudioItems.Add(aAudioPreviewItem);
                    continue;
                }
            }
            MainWindow.Instance.Settings = Classes.utils.GetOptimalSettings(aAllVideoItems.ToArray(), aAllAudioItems.ToArray());
        }

        /// <summary>
        /// Raised by the panel for every item change. It records a snapshot unless the change comes
        /// from an undo/redo replay, and it refreshes the output settings in both cases.
        /// </summary>
        void timelineCtrl_OnItemChanged(object sender, EventArgs e)
        {
            m_bHasUsavedChanges = true;

            if (m_bInUndoRedoAction == false)
                pushState();

            updateDisplaySettings();
        }

        /// <summary>
        /// Only SelectedStyle changes matter; the other properties of the data context are ignored.
        /// </summary>
        void audioListboxDataContext_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("SelectedStyle"))
            {
                updateFileListboxStyle(sender, AudiofilesListbox);
            }
        }

        void videoListboxDataContext_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("SelectedStyle"))
            {
                updateFileListboxStyle(sender, VideofilesListbox);
            }
        }

        /// <summary>
        /// Stylename names the item DataTemplate and PanelStyleName the ItemsPanelTemplate.
        /// FindResource throws if either key cannot be found. UpdateLayout relays the list out at
        /// once with the new templates.
        /// </summary>
        private void updateFileListboxStyle(object sender, ListBox listBox)
        {
            var dataContext = (SwitchListboxViewDataContext)sender;
            if (dataContext.SelectedStyle != null && !string.IsNullOrWhiteSpace(dataContext.SelectedStyle.Stylename))
            {
                listBox.ItemTemplate = (DataTemplate)this.FindResource(dataContext.SelectedStyle.Stylename);
                listBox.ItemsPanel = (ItemsPanelTemplate)this.FindResource(dataContext.SelectedStyle.PanelStyleName);
                listBox.UpdateLayout();
            }
        }

        /// <summary>
        /// Makes the item editor behave like a modal panel. It disables all four wizard buttons and
        /// the timeline's hit testing, and hooks the main window so clicks outside the editor flash
        /// it. Every call must be paired with HideEditorPanel, which removes the hook again.
        /// </summary>
        public void ShowEditorPanel()
        {
            Wizard.NavigationControl.PreviousButtonEnabled = false;
            Wizard.NavigationControl.NextButtonEnabled = false;
            Wizard.NavigationControl.AbortButtonEnabled = false;
            Wizard.NavigationControl.HelpButtonEnabled = false;
            MainWindow.Instance.HandleOnPreviewMouseDown += handleMainWindowOnPreviewMouseDown;
            ((UIElement)m_timelinePanel).IsHitTestVisible = false;
            this.BeginStoryboard((Storyboard)this.Resources["ShowEditorPanel"]);
        }

        public void HideEditorPanel()
        {
            // Previous and Next come back only if the wizard has a page in that direction.
            Wizard.NavigationControl.PreviousButtonEnabled = Prev != null;
            Wizard.NavigationControl.NextButtonEnabled = Next != null;
            Wizard.NavigationControl.AbortButtonEnabled = true;
            Wizard.NavigationControl.HelpButtonEnabled = true;
            MainWindow.Instance.HandleOnPreviewMouseDown -= handleMainWindowOnPreviewMouseDown;
            ((UIElement)m_timelinePanel).IsHitTestVisible = true;
            this.BeginStoryboard((Storyboard)this.Resources["HideEditorPanel"]);
        }

        /// <summary>
        /// A click outside both the editor grid and the preview plays the highlight storyboard. The
        /// click is not marked handled, so it still reaches its target.
        /// </summary>
        void handleMainWindowOnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ItemEditorGrid.IsVisible)
            {
                Point p = e.GetPosition(ItemEditorGrid);
                if (p.X < 0
                || p.Y < 0
                || p.X > ItemEditorGrid.ActualWidth
                || p.Y > ItemEditorGrid.ActualHeight)
                {
                    p = e.GetPosition(Preview);
                    if (p.X < 0
                    || p.Y < 0
                    || p.X > Preview.ActualWidth
                    || p.Y > Preview.ActualHeight)
                    {
                        this.BeginStoryboard((Storyboard)this.Resources["HighlightEditorPanel"]);
                    }
                }
            }
        }
        #endregion // refactored code
        #region Create Accordion Items
        /// <summary>
        /// Hands the preview its skin, the effects folder and the grid that hosts the editor, then
        /// builds the bridge that ties the panel to the preview and controls. The cursor is set to
        /// its own position only after the handlers are attached, so any notification this raises
        /// reaches them.
        /// </summary>
        private void createPreviewItems()
        {
            this.Preview.Init(MainWindow.Instance.GetPreviewSkinPathUri(),
                              MainWindow.Instance.GetEffectsBaseFolder(),
                              this.innerItemEditorGrid,
                              true);
            m_TimelineBridge = new TimelinePreviewEditorBridge(m_timelinePanel, this.Preview, playSkipCtrl, volumeSlider, zoomSlider);
            m_TimelineBridge.OnPlayTimeChanged += new TimelinePreviewEditorBridge.PlayTimeChanged(m_TimelineBridge_OnPlayTimeChanged);
            m_TimelineBridge.OnSkippingAllowedChanged += new TimelinePreviewEditorBridge.SkippingAllowedChanged(m_TimelineBridge_OnSkippingAllowedChanged);
            m_timelinePanel.OnItemAction += new EventHandler<ItemActionEventArgs>(m_timelinePanel_OnItemAction);
            m_timelinePanel.OnCursorPositionChanged += new EventHandler<PositionChangedEventArgs>(m_timelinePanel_OnCursorPositionChanged);
            m_timelinePanel.SetCursorPosition(m_timelinePanel.GetCursorPosition(), true);
        }

        /// <summary>
        /// Every position is accepted; the handler only mirrors it into the timestamp field.
        /// </summary>
        void m_timelinePanel_OnCursorPositionChanged(object sender, PositionChangedEventArgs e)
        {
            TimestampStackPanel.HandleUpdateTimes(e.Position, false);
            e.IsPositionOk = true;
        }

        /// <summary>
        /// Builds each browser and subscribes its OnSendingItem to the panel's
        /// AddItemAtNearestCursorPosition, so m_timelinePanel must already exist. The video list
        /// accepts pictures and videos, and the audio list only audio. Each tree control feeds its
        /// list through a bridge. The tree controls are also kept as ITreeviewActionHandler.
        /// </summary>
        private void createAccordionItems()
        {
        #region videos

            this.m_FileListBoxVideo = new DragDropFileListbox(this.VideofilesListbox, 
                                               new SimpleDirParser(), 
                                               new Filetypes[]{Filetypes.Picture, Filetypes.Video},
                                               GlobalDefines.PREVIEWITEMTYPE_VIDEO,
                                               GlobalDefines.REG_LASTFOLDER_VIDEOITEMTREEVIEW);
            m_VideoItemsbridge = new Treeview_FileList_EventBridge(m_FileListBoxVideo);
            m_FolderTreeControlVideo = new FolderTreeControl(this.FileSystemTreeviewVideo,
                                                             m_VideoItemsbridge, Peru.System.UserFilesFolderTypes.Videos);
            m_VideoFolderTreeControlActionHandler = (ITreeviewActionHandler)m_FolderTreeControlVideo;
            m_FileListBoxVideo.OnSendingItem += m_timelinePanel.AddItemAtNearestCursorPosition;
            
        #endregion

        #region audio


            this.m_FileListBoxAudio = new DragDropFileListbox(this.AudiofilesListbox,
                                                                new SimpleDirParser(), 
                                                                new Filetypes[]{Filetypes.Audio},
                                                                GlobalDefines.PREVIEWITEMTYPE_AUDIO,
                                                                GlobalDefines.REG_LASTFOLDER_AUDIOITEMTREEVIEW);
            m_AudioItemsbridge = new Treeview_FileList_EventBridge(m_FileListBoxAudio);
            m_FolderTreeControlAudio = new FolderTreeControl(this.FileSystemTreeviewMusic,
                                                                m_AudioItemsbridge, Peru.System.UserFilesFolderTypes.Audio);

            m_AudioFolderTreeControlActionHandler = (ITreeviewActionHandler)m_FolderTreeControlAudio;
            m_FileListBoxAudio.OnSendingItem += m_timelinePanel.AddItemAtNearestCursorPosition;
            #region InitTreeview Paths
            // Deferred through the dispatcher. Each tree's folder is selected while its tab is the
            // selected one: audio first on tab 1, then video on tab 0, which leaves the video tab
            // showing.
            this.Dispatcher.BeginInvoke(new Action<MainWindowUserControl>(
                (_self) =>
                {
                    _self.tabControl.SelectedIndex = 1;
                    this.InitTreeviewPath(_self.m_FolderTreeControlAudio, GlobalDefines.REG_LASTFOLDER_AUDIOITEMTREEVIEW, Peru.System.UserFilesFolderTypes.Audio);
                    _self.tabControl.SelectedIndex = 0;
                    this.InitTreeviewPath(_self.m_FolderTreeControlVideo, GlobalDefines.REG_LASTFOLDER_VIDEOITEMTREEVIEW, Peru.System.UserFilesFolderTypes.Videos);
                }),
            this);
            #endregion
        #endregion

        #region transitions/overlays

            // Transitions come from a fixed effects folder, and their empty last-folder key means
            // no folder is remembered for them.
            IDirParser transitionsParser = new EffectsDirParser(EffectsDirParser.EffectType.et_Transition);
            this.m_TransitionsListBox = new DragDropFileListbox(this.TransitionsListbox, 
                                                               transitionsParser, 
                                                               new Filetypes[]{ Filetypes.Transition },
                                                               GlobalDefines.PREVIEWITEMTYPE_EFFECT, "");
            m_TransitionsListBox.SetCurrentFolderUri(MainWindow.Instance.GetEffectsBaseFolder());
            m_TransitionsListBox.OnSendingItem += m_timelinePanel.AddItemAtNearestCursorPosition;

            // Overlays come from a factory rather than a folder. CreateItems runs after the list
            // and its subscription exist.
            OverlayFactory myOverlayFactory = new OverlayFactory();
            this.m_OverlaysListBox = new DragDropFileListbox(this.OverlaysListbox,
                                                              myOverlayFactory,
                                                              new Filetypes[]{ Filetypes.Overlay },
                                                              GlobalDefines.PREVIEWITEMTYPE_OVERLAY, "");
            m_OverlaysListBox.OnSendingItem += m_timelinePanel.AddItemAtNearestCursorPosition;
            myOverlayFactory.CreateItems();
        #endregion

        #region themes
            // The sub-theme list is created first because the main theme list takes it. The
            // preselection is set before the folder, which fills the main list.
            m_ThemesSubItemsListBox = new DragDropSubThemesListBox(this.ThemesSubItemsListbox, GlobalDefines.PREVIEWITEMTYPE_THEMEITEM);
            IDirParser aThemesParser = new ThemesDirParser();
            this.m_ThemesMainItemsListBox = new MainThemeItemFileListbox(this.ThemesMainListbox, 
                                                                         m_ThemesSubItemsListBox, 
                                                                         aThemesParser, 
                                                                         new Filetypes[]{ Filetypes.Theme },
                                                                         GlobalDefines.PREVIEWITEMTYPE_MAINTHEME);
            m_ThemesMainItemsListBox.PreSelectedItemId = PreSelectedThemeTextId;
            m_ThemesMainItemsListBox.SetCurrentFolderUri(MainWindow.Instance.GetThemesBaseFolder());
            
            m_ThemesSubItemsListBox.OnSendingItem += m_timelinePanel.AddItemAtNearestCursorPosition;
        #endregion
        }
        /// <summary>
        /// A relative theme URI is resolved against the application's themes base URI before
        /// lookup. An empty string comes back while the theme list does not exist, that is before
        /// Loaded or after CleanUp.
        /// </summary>
        public string GetThemeDisplayNameFromThemeItemDataSubtitle(ThemeItemDataSubtitle themeItem)
        {
            if (m_ThemesMainItemsListBox != null)
            {
                Peru.Uri themeUri = themeItem.URI;
                if(themeUri.IsRelative)
                {
                    themeUri = new Peru.Uri(((App)(Application.Current)).ThemesBaseUri, themeUri);
                }
                return m_ThemesMainItemsListBox.GetThemeDisplayNameFromThemeItemUri(themeUri);
            }
            return "";
        }
        /// <summary>
        /// Same lookup without resolving the URI, so ThemeItemURI is passed on as it is.
        /// </summary>
        public string GetThemeDisplayNameFromThemeItem(Interop.ThemeXml.ThemeItem themeItem)
        {
            if (m_ThemesMainItemsListBox != null)
            {
                return m_ThemesMainItemsListBox.GetThemeDisplayNameFromThemeItemUri(themeItem.ThemeItemURI);
            }
            return "";
        }
        #region private functions
        /// <summary>
        /// Starts from the user's default folder of the given type. Unless the previous run
        /// crashed, the stored folder string replaces it, with the default as fallback in the
        /// conversion. A selection that throws or returns false is only logged, and the tree keeps
        /// whatever it shows.
        /// </summary>
        private void InitTreeviewPath(IFolderTreeControl treeControl, string sLastFolderKey, Peru.System.UserFilesFolderTypes defaultFolderType)
        {
            Peru.Uri folderUri = Peru.System.GetUserFilesFolder(defaultFolderType);
            if(MainWindow.Instance.HadCrashLastTime == false)
            { 
                string folder = MainWindow.Instance.LoadString(sLastFolderKey, "");
                folderUri = Classes.utils.ConvertStringToFolderUri(folder, folderUri, true, true, true);
            }
            bool bFolderSelected = false;
            try
            {
                bFolderSelected = treeControl.SelectFolder(folderUri);
            }
            catch (Exception ex)
            {
                log.Exception(ex);
            }

            if (!bFolderSelected)
            {
                log.Warning("Could not select folder in FolterTreeControl: " + folderUri.ToString());
            }
        }

        /// <summary>
        /// Central handler for item commands from the panel, from HandleMainCommand and from
        /// CanLeavePage. Each command fills ItemsToReplace or aItemsToDelete. It also clears
        /// selectedItemData, so the editor mode is then set without an item. Commands without a
        /// case, such as none or itemaddeffect, keep e.Item and open the editor on it. If the
        /// bridge refuses the action, e.Error tells the caller it did not happen.
        /// </summary>
        void m_timelinePanel_OnItemAction(object sender, ItemActionEventArgs e)
        {
            ItemData.ItemData selectedItemData = e.Item;
            VideoPreviewEx.VideoEditorMode editorMode = VideoPreviewEx.VideoEditorMode.vem_Normal;
            if (e.Command == MainCommands.itemaddeffect)
                editorMode = VideoPreviewEx.VideoEditorMode.vem_VideoEffect;

            if (!m_TimelineBridge.CheckForItemActionAllowed(editorMode, e.Item, e.TimeOnItem))
            {
                // finish actual action
                e.Error = true;
                return;
            }

            bool bSwitchedEditorMode = false;

            TimelineUtils.ReplaceItem ItemsToReplace = null;
            List<ItemData.ItemData> aItemsToDelete = null;
            switch (e.Command)
            {
                case MainCommands.itemstartend:
                    changeItemStartEnd(selectedItemData, e.TimeOnItem, ref ItemsToReplace);
                    selectedItemData = null;
                    break;
                case MainCommands.itemnormalize:
                    NormalizeItem(e.Item);
                    selectedItemData = null;
                    break;
                case MainCommands.itemsplitting:
                    splitItem(selectedItemData, e.TimeOnItem, ref ItemsToReplace);
                    selectedItemData = null;
                    break;
                case MainCommands.itemSplitAtCurrentPosition:
                    // Splits at the clicked time on the item without asking; doSplitItemAtPosition
                    // ignores times at or beyond the item's ends.
                    doSplitItemAtPosition(e.Item, e.TimeOnItem, ref ItemsToReplace);
                    selectedItemData = null;
                    break;
                case MainCommands.itemdelete:
                    // A delete from HandleMainCommand carries a null item, so the panel is asked
                    // for the selection with a null reference item.
                    aItemsToDelete = deleteItem(selectedItemData);
                    selectedItemData = null;
                    break;
                case MainCommands.itemKenBurns:
                    KenBurnsPicture(e.Item, ref ItemsToReplace);
                    selectedItemData = null;
                    break;
                case MainCommands.itemDurationDlg:
                    bSwitchedEditorMode = SetItemDuration(e.Item);
                    selectedItemData = null;
                    break;

            }

            // Set Editor Mode
            // requires the timeline and the preview to be initialized... so make sure you have called MainWindowUserControl_Loaded!
            if (m_TimelineBridge.SetEditorMode(editorMode, selectedItemData))
            {
                // Changes are applied only after the editor mode switch succeeds, and all of them
                // go into a single BeginUpdate/EndUpdate batch.
                if (ItemsToReplace != null || aItemsToDelete != null || bSwitchedEditorMode)
                {
                    m_timelinePanel.BeginUpdate();
                    if (ItemsToReplace != null)
                    {
                        m_timelinePanel.ReplaceItem(ItemsToReplace, true);
                    }
                    if (aItemsToDelete != null)
                    {
                        m_timelinePanel.DeleteItems(aItemsToDelete);
                    }
                    if (bSwitchedEditorMode)
                    {
                        m_timelinePanel.UpdateItemData(e.Item);
                    }
                    m_timelinePanel.EndUpdate();
                }
            }
        }

        /// <summary>
        /// Only one command popup is open at a time: an open one is closed before the new one
        /// becomes current, the background is darkened and the new popup opens.
        /// </summary>
        private void OpenCommandPopup(Popup popup)
        {
            if (m_currentPopup != null && m_currentPopup.IsOpen)
                m_currentPopup.IsOpen = false;
            m_currentPopup = popup;
            MainWindow.Instance.DarkenBackground();
            popup.IsOpen = true;
        }

        /// <summary>
        /// A popup that was replaced before it closed does not restore the background, because the
        /// current popup still needs it.
        /// </summary>
        private void HandleCommandPopupClose(object closedPopup)
        {
            if (m_currentPopup == closedPopup)
            {
                MainWindow.Instance.RevertBackground();
                m_currentPopup = null;
            }
        }

        /// <summary>
        /// Non-blocking: the popup opens and false returns at once, so the calling batch changes
        /// nothing. The edited duration is applied later in durationPopup_Closed.
        /// </summary>
        internal bool SetItemDuration(ItemData.ItemData data)
        {
            DurationPopup popup = new DurationPopup();
            popup.Closed += durationPopup_Closed;
            popup.Item = data;
            OpenCommandPopup(popup);

            return false;
        }

        /// <summary>
        /// Unsubscribes so the closed popup holds no reference to this page. The item is refreshed
        /// only if the popup reports success and the switch to the normal editor mode succeeds.
        /// </summary>
        void durationPopup_Closed(object sender, EventArgs e)
        {
            HandleCommandPopupClose(sender);
            var durationPopup = sender as DurationPopup;
            if (durationPopup == null)
                return;
            durationPopup.Closed -= durationPopup_Closed;

            if (durationPopup.Result)
            {
                if (m_TimelineBridge.SetEditorMode(VideoPreviewEx.VideoEditorMode.vem_Normal, null))
                {
                    m_timelinePanel.BeginUpdate();
                    m_timelinePanel.UpdateItemData(durationPopup.Item);
                    m_timelinePanel.EndUpdate();
                }
            }
        }

        /// <summary>
        /// The dialog edits newData, a clone. Only when it returns true is the original scheduled
        /// to be replaced by the edited clone; a cancel leaves ItemsToReplace null. Non-picture
        /// items return without a dialog.
        /// </summary>
        internal void KenBurnsPicture(ItemData.ItemData item, ref TimelineUtils.ReplaceItem ItemsToReplace)
        {
            var data = item as ItemData.PictureItemData;
            if (data == null || item == null)
                return;
            var newData = (PictureItemData)data.Clone(true);
            KenBurnsDialog DlgKenBurns = new KenBurnsDialog();
            bool result = DlgKenBurns.executeDialog(MainWindow.Instance, newData, MainWindow.Instance.Settings.Is169);
            if (result)
            {
                ItemsToReplace = new TimelineUtils.ReplaceItem(data);
                ItemsToReplace.NewItems.Add(newData);
            }
        }

        /// <summary>
        /// Only video items whose data context exists and whose analyzer progress is 0 get a
        /// normalize worker. A repeat request once progress is above 0 does nothing.
        /// </summary>
        internal void NormalizeItem(ItemData.ItemData item)
        {
            var data = item as ItemData.VideoItemData;
            if (data == null)
                return;
            var dataContext = m_timelinePanel.GetDataContextFromItemData(item) as VideoItemDataDataContext;
            if(dataContext != null && dataContext.NormalizeAnalyzerProgress == 0)
            {
                VideoItemDataNormalizeWorker worker = new VideoItemDataNormalizeWorker(dataContext);
                ItemPreviewResolver.Instance.EnqueueItem(worker);
            }
        }

        /// <summary>
        /// Modal dialog on a clone of the item, owned by the main window. On OK the original is
        /// scheduled to be replaced by the edited clone.
        /// </summary>
        private void changeItemStartEnd(ItemData.ItemData item, double fTimeOnItem, ref TimelineUtils.ReplaceItem ItemsToReplace)
        {
            ItemCuttingStartEndDialog dlg = new ItemCuttingStartEndDialog();
            dlg.Owner = MainWindow.Instance;
            var newItem = item.Clone(true);
            bool result = dlg.HandleShowModal(newItem, fTimeOnItem);
            if (result)
            {
                ItemsToReplace = new TimelineUtils.ReplaceItem(item);
                ItemsToReplace.NewItems.Add(newItem);
            }
        }

        /// <summary>
        /// Asks for confirmation and returns the selected items of the same type as the given item.
        /// It returns null on No, and also when there is nothing to delete, in which case no dialog
        /// is shown.
        /// </summary>
        private List<ItemData.ItemData> deleteItem(ItemData.ItemData selectedItem)
        {
            List<ItemData.ItemData> aItemsToDelete = m_timelinePanel.GetSelectedItemsOfSameType(selectedItem);
            if(aItemsToDelete != null && aItemsToDelete.Count > 0)
            {
                string sWindowTitle = Lang._("MovieStudio.MainWindowUserControl.DeleteItem.Title", "Remove items");
                string sMessage = Lang._("MovieStudio.MainWindowUserControl.DeleteItem.Message", "Remove the selected items from the timeline?");
                MessageBoxResult msgRes = MessageDialog.Show(sMessage, sWindowTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if(msgRes == MessageBoxResult.Yes)
                {
                    return aItemsToDelete;
                }
            }
            return null;
        }

        /// <summary>
        /// Whatever time the dialog returns goes to doSplitItemAtPosition, which ignores times
        /// outside the item.
        /// </summary>
        private void splitItem(ItemData.ItemData item, double fTimeOnItem, ref TimelineUtils.ReplaceItem ReplaceItems)
        {
            ItemSplittingDialog oDlg = new ItemSplittingDialog();
            oDlg.Owner = MainWindow.Instance;
            double fSplittingTimeOnItem = oDlg.HandleShowModal(item, fTimeOnItem);
            doSplitItemAtPosition(item, fSplittingTimeOnItem, ref ReplaceItems);
        }

        /// <summary>
        /// Splits only strictly inside the item. Example: on a 10 s item a time of 4 replaces it
        /// with two items from ItemSplitter, while 0, 10 or a negative time leaves ReplaceItems
        /// unchanged.
        /// </summary>
        private static void doSplitItemAtPosition(ItemData.ItemData item, double fSplittingTimeOnItem, ref TimelineUtils.ReplaceItem ReplaceItems)
        {
            if (item == null || fSplittingTimeOnItem <= 0 || fSplittingTimeOnItem >= item.Duration)
                return;
            ReplaceItems = new TimelineUtils.ReplaceItem(item);
            Classes.TimelineBridges.ItemProcessor.ItemSplitter oSplitter = new Classes.TimelineBridges.ItemProcessor.ItemSplitter(fSplittingTimeOnItem);
            oSplitter.process(item);

            ItemData.ItemData newItem1, newItem2;
            oSplitter.getResults(out newItem1, out newItem2);
            ReplaceItems.NewItems.Add(newItem1);
            ReplaceItems.NewItems.Add(newItem2);
        }

        /// <summary>
        /// Zoom commands apply only when the panel implements IZoomableTimelinePanel; otherwise the
        /// null-conditional calls do nothing. Delete goes through the item action path with no item
        /// and time 0. Other commands are ignored here.
        /// </summary>
        public void HandleMainCommand(MainCommands command)
        {
            switch (command)
            {
                case MainCommands.panelzoomminus:
                    (m_timelinePanel as IZoomableTimelinePanel)?.ZoomMinus();
                    break;
                case MainCommands.panelzoomplus:
                    (m_timelinePanel as IZoomableTimelinePanel)?.ZoomPlus();
                    break;
                case MainCommands.panelzoomfit:
                    (m_timelinePanel as IZoomableTimelinePanel)?.ZoomFit();
                    break;
                case MainCommands.itemdelete:
                    m_timelinePanel_OnItemAction(this, new ItemActionEventArgs(null, MainCommands.itemdelete, 0));
                    break;
                case MainCommands.undo:
                    Undo();
                    break;
                case MainCommands.redo:
                    Redo();
                    break;
            }
        }

        /// <summary>
        /// Standard linear history. Example: with A, B, C stored and the position on A after two
        /// undos, a change removes C and B and appends D, leaving A, D with D current. A null
        /// position empties the whole list first. Items are cloned with Clone(false), so later
        /// edits to timeline items do not change stored snapshots. Once the stack passes
        /// MaximalUndoStackSize the oldest snapshots are dropped.
        /// </summary>
        public void pushState()
        {
            // kill all following states
            while (m_aUndoStack.Last != m_aUndoStackPosition)
                m_aUndoStack.RemoveLast();

            // insert the current state
            List<ItemData.ItemData> aAllItems = m_timelinePanel.GetAllItems();
            List<ItemData.ItemData> cloned = new List<ItemData.ItemData>();
            foreach(var item in aAllItems)
                cloned.Add(item.Clone(false));
            m_aUndoStack.AddLast(cloned.ToArray());
            while (m_aUndoStack.Count > GlobalDefines.MaximalUndoStackSize)
                m_aUndoStack.RemoveFirst();

            // make it the new current position
            m_aUndoStackPosition = m_aUndoStack.Last;
        }

        /// <summary>
        /// Does nothing with an empty history or at the newest snapshot. The flag keeps the
        /// replay's item-change events from pushing a snapshot, which would cut off the remaining
        /// redo states.
        /// </summary>
        public void Redo()
        {
            if (m_aUndoStack.Count == 0)
                return;

            if (m_aUndoStackPosition.Next == null)
                return;

            m_aUndoStackPosition = m_aUndoStackPosition.Next;
            ItemData.ItemData[] state = m_aUndoStackPosition.Value;
            m_bInUndoRedoAction = true;
            setState(state, false);
            m_bInUndoRedoAction = false;
        }

        /// <summary>
        /// Mirror of Redo: does nothing at the oldest snapshot, otherwise steps back one node and
        /// replays it without recording.
        /// </summary>
        public void Undo()
        {
            if (m_aUndoStack.Count == 0)
                return;

            if (m_aUndoStackPosition.Previous == null)
                return;

            m_aUndoStackPosition = m_aUndoStackPosition.Previous;
            ItemData.ItemData[] state = m_aUndoStackPosition.Value;
            m_bInUndoRedoAction = true;
            setState(state, false);
            m_bInUndoRedoAction = false;
        }

        /// <summary>
        /// Replaces the whole timeline in one batch. bResetToAutoScale is passed on to
        /// RemoveAllItems: true when a project is first set up, false for undo and redo.
        /// </summary>
        private void setState(ItemData.ItemData[] state, bool bResetToAutoScale)
        {
            this.m_timelinePanel.BeginUpdate();
            m_timelinePanel.RemoveAllItems(bResetToAutoScale);
            foreach(var item in state)
                m_timelinePanel.AddItem(item, false);
            this.m_timelinePanel.EndUpdate();
        #region refresh preview
            // Moving the cursor by 0.01 s (12.5 becomes 12.51) makes it a real position change, so
            // the preview redraws for the new items.
            double time = this.m_timelinePanel.GetCursorPosition() + 0.01;
            this.m_timelinePanel.SetCursorPosition(time, true);
        #endregion
        }

        #endregion
        #endregion
        #endregion

        /// <summary>
        /// Shortcut commands are logged and routed through MainWindow rather than calling
        /// HandleMainCommand directly.
        /// </summary>
        private void ExecuteMainCommand(MainCommands command)
        {
            log.Info("MainCommand : " + command);
            MainWindow.Instance.HandleMainCommand(command);
        }
        

        /// <summary>
        /// Registers the navigation, editing and file shortcuts. Zoom shortcuts are added only when
        /// the current panel is zoomable: both the main-keyboard and numpad plus and minus keys,
        /// and Ctrl+B for zoom-to-fit.
        /// </summary>
        protected override void doInitShortCuts()
        {
            // static short cuts
            base.AddShortCut(new KeyGesture(Key.Right), "Right");
            base.AddShortCut(new KeyGesture(Key.Left), "Left");
            base.AddShortCut(new KeyGesture(Key.Up), "Up");
            base.AddShortCut(new KeyGesture(Key.Down), "Down");
            base.AddShortCut(new KeyGesture(Key.Space), "Space");
            base.AddShortCut(new KeyGesture(Key.Space), "Space");
            base.AddShortCut(new KeyGesture(Key.PageUp), "PageUp");
            base.AddShortCut(new KeyGesture(Key.PageDown), "PageDown");
            base.AddShortCut(new KeyGesture(Key.End), "End");
            base.AddShortCut(new KeyGesture(Key.Home), "Home");
            base.AddShortCut(new KeyGesture(Key.Delete), "Delete");
            base.AddShortCut(new KeyGesture(Key.Z, ModifierKeys.Control), "Undo");
            base.AddShortCut(new KeyGesture(Key.Y, ModifierKeys.Control), "Redo");
            base.AddShortCut(new KeyGesture(Key.O, ModifierKeys.Control), "Open");
            base.AddShortCut(new KeyGesture(Key.S, ModifierKeys.Control), "Save");

            IZoomableTimelinePanel zoomableTimelinePanel = (m_timelinePanel as IZoomableTimelinePanel);
            if (zoomableTimelinePanel != null)
            {
                // zoom short cuts
                base.AddShortCut(new KeyGesture(Key.OemPlus, ModifierKeys.Control), "Plus");
                base.AddShortCut(new KeyGesture(Key.OemMinus, ModifierKeys.Control), "Minus");
                base.AddShortCut(new KeyGesture(Key.Add, ModifierKeys.Control), "Plus");
                base.AddShortCut(new KeyGesture(Key.Subtract, ModifierKeys.Control), "Minus");
                base.AddShortCut(new KeyGesture(Key.B, ModifierKeys.Control), "B");
            }
        }

        /// <summary>
        /// Commands not registered here are not denied, so they reach the base class. Open, Save,
        /// Undo and Redo work from anywhere on the page. Every other shortcut works only while
        /// keyboard focus is inside TimelineGrid, so arrow and Delete keys in other controls keep
        /// their usual meaning.
        /// </summary>
        private bool IsCommandCurrentlyDenied(string sCommand)
        {
            if (!isRegisteredShortCutCommand(sCommand))
                return false;
            if (sCommand == "Open" || sCommand == "Save" || sCommand == "Undo" || sCommand == "Redo")
                return false;

            // only handle if we have focus
            return (TimelineGrid.IsKeyboardFocusWithin == false);
        }

        /// <summary>
        /// Returns true only for the frame-step keys, which ask for a preview refresh. Every other
        /// handled key returns false, and denied keys also return false. Unknown commands fall
        /// through to the base class.
        /// </summary>
        protected override bool doExecuteShortCut(string sCommand)
        {
            if (IsCommandCurrentlyDenied(sCommand))
                return false;

            bool bRefreshPreview = false;
            switch (sCommand)
            {
                case "Space": // Play/Pause
                    this.playSkipCtrl.EmulateClick(PlaySkipControl.ClickActions.PlayPause);
                    break;
                case "Right": // skip one frame forward
                    this.m_timelinePanel.SkipTo(SkipPositions.Skip2Frame_Next1, true);
                    bRefreshPreview = true;
                    break;
                case "Left": // skip one frame backward
                    this.m_timelinePanel.SkipTo(SkipPositions.Skip2Frame_Prev1, true);
                    bRefreshPreview = true;
                    break;
                case "Up": // skip 15 frames forward
                    this.m_timelinePanel.SkipTo(SkipPositions.Skip2Frame_Next15, true);
                    bRefreshPreview = true;
                    break;
                case "Down": // skip 15 frames backward
                    this.m_timelinePanel.SkipTo(SkipPositions.Skip2Frame_Prev15, true);
                    bRefreshPreview = true;
                    break;
                case "PageUp": // Skip to next video
                    this.m_timelinePanel.SkipTo(SkipPositions.Skip2VideoItem_Next, true);
                    break;
                case "PageDown": // skip to previous video
                    this.m_timelinePanel.SkipTo(SkipPositions.Skip2VideoItem_Prev, true);
                    break;
                case "Home": // skip to begin
                    this.m_timelinePanel.SkipTo(SkipPositions.Skip2Start, true);
                    break;
                case "End": // skip to end
                    this.m_timelinePanel.SkipTo(SkipPositions.Skip2End, true);
                    break;
                case "Delete": // delete selected timeline item
                    this.ExecuteMainCommand(MainCommands.itemdelete); break;
                case "Open":
                    this.ExecuteMainCommand(MainCommands.loadproject); break;
                case "Save":
                    this.ExecuteMainCommand(MainCommands.saveproject); break;
                case "Plus":
                    this.ExecuteMainCommand(MainCommands.panelzoomplus); break;
                case "Minus":
                    this.ExecuteMainCommand(MainCommands.panelzoomminus); break;
                case "B":
                    this.ExecuteMainCommand(MainCommands.panelzoomfit); break;
                case "Redo":
                    this.ExecuteMainCommand(MainCommands.redo); break;
                case "Undo":
                    this.ExecuteMainCommand(MainCommands.undo); break;
                default:
                    return base.doExecuteShortCut(sCommand);
            }
            return bRefreshPreview;
        }
        #region IWizardPage Members

        /// <summary>
        /// With the none command no case in the item action handler runs, so it only asks the
        /// bridge whether leaving is allowed and then sets the normal editor mode with no item,
        /// closing any open editor. Moving forward also needs at least one timeline item, while
        /// moving back is allowed with an empty timeline.
        /// </summary>
        public override bool CanLeavePage(bool nextPage)
        {
            // object is returned in ItemActionEvent so that we can apply the changes from 
            // below ok event
            MovieStudio.TimelinePanel.Events.ItemActionEventArgs e = new MovieStudio.TimelinePanel.Events.ItemActionEventArgs(null, MainCommands.none, 0);
            m_timelinePanel_OnItemAction(this, e);
            if (e.Error)
                return false;

            if (nextPage)
            {
                List<ItemData.ItemData> aItemDatas = m_timelinePanel.GetAllItems();
                if (aItemDatas.Count == 0)
                {
                    string sWindowTitle = Lang._("MovieStudio.MainWindowUserControl.NoItems.Caption", "Timeline is empty");
                    string sMessage = Lang._("MovieStudio.MainWindowUserControl.NoItems.Message", "Please add at least one item to the timeline.");
                    MessageDialog.Show(sMessage, sWindowTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return false;
                }
            }

            return true;
        }

        public override string HelpTopic
        {
            get
            {
                return GlobalDefines.HelpIDMainEditorPage;
            }
        }

        /// <summary>
        /// Enables the file watcher and autosave-related UI state that OnLeave turns off. The
        /// project state is rebuilt only on forward entry, so coming back from a later page keeps
        /// the timeline and its history.
        /// </summary>
        public override void OnEnter(bool nextPage)
        {
            base.OnEnter(nextPage);
            ((App)Application.Current).DisableFileWatcher = false;
            Wizard.HideTitle(true);
            Wizard.ShowNavigationControl(true);
            if (nextPage)
            {
                InitProjectState();
            }
        }

        public override void OnEntered(bool nextPage)
        {
            MainWindow.Instance.AutoSaveAllowed = true;
            // Runs once the page is shown, when TranslatePoint gives real positions.
            UpdatePlaySkipControlMargin();
        }

        #region store tree
        /// <summary>
        /// Saves each tree's selected folder under the same key that InitTreeviewPath reads on the
        /// next start. Missing controls, folders or main window are skipped.
        /// </summary>
        private void StoreTreeviewFolders()
        {
            if (m_FolderTreeControlVideo != null)
            {
                Peru.Uri folderUri = m_FolderTreeControlVideo.GetSelectedFolder();
                if (folderUri != null)
                {
                    string sFolderUri = folderUri.ToString();
                    if (MainWindow.Instance != null)
                    {
                        MainWindow.Instance.StoreString(GlobalDefines.REG_LASTFOLDER_VIDEOITEMTREEVIEW, sFolderUri);
                    }
                }
            }
            if (m_FolderTreeControlAudio != null)
            {
                Peru.Uri folderUri = m_FolderTreeControlAudio.GetSelectedFolder();
                if (folderUri != null)
                {
                    string sFolderUri = folderUri.ToString();
                    if (MainWindow.Instance != null)
                    {
                        MainWindow.Instance.StoreString(GlobalDefines.REG_LASTFOLDER_AUDIOITEMTREEVIEW, sFolderUri);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Undoes OnEnter's settings and saves the browser folders in either direction. Moving
        /// forward also refreshes the output settings, copies the timeline into the page data and
        /// saves the project to the last-project location. A failed save is only logged, so the
        /// wizard still moves on. The preview is stopped in every case.
        /// </summary>
        public override void OnLeave(bool nextPage)
        {
            base.OnLeave(nextPage);
            ((App)Application.Current).DisableFileWatcher = true;
            MainWindow.Instance.AutoSaveAllowed = false;

            // store file browser folders
            StoreTreeviewFolders();

            // reset the mouse cursor - kenburns item may leave mouse in wrong state
            Mouse.OverrideCursor = null;
            Wizard.ShowTitle(true);
            // Only a forward move writes data, because only then does the next page consume
            // m_data.
            if (nextPage)
            {
                // update the checks of validity in the preview section
                updateDisplaySettings();

                //-- save data --
                m_data.ItemDatas = m_timelinePanel.GetAllItems();
                try
                {
                    MainWindow.Instance.saveProjectToURI(Moviestudio.Instance.LastProjectUri, MainWindow.ProjectSaveType.st_LastProjectStore);
                }
                catch (Exception ex)
                {
                    log.Exception(ex);
                }
            }
            Preview.Stop();
        }

        public IWizard Wizard
        {
            get
            {
                return (IWizard)m_wizard.Target;
            }
            set
            {
                m_wizard = new WeakReference(value);
            }
        }
        #endregion

        /// <summary>
        /// Sets m_bProjectLoaded first, so the next forward OnEnter does not overwrite these items
        /// from m_data. The history is reset to one snapshot of the loaded state: with a null
        /// position, pushState empties the list before appending. The unsaved flag is cleared last
        /// because adding items raises change events that set it.
        /// </summary>
        internal void LoadProject(List<ItemData.ItemData> aItemDatas, Peru.ValueStore valueStore)
        {
            m_bProjectLoaded = true;
            this.m_timelinePanel.BeginUpdate();
            m_timelinePanel.RemoveAllItems(true);
            foreach (ItemData.ItemData oItemData in aItemDatas)
            {
                m_timelinePanel.AddItem(oItemData, false);
            }
            this.m_timelinePanel.EndUpdate();

            m_aUndoStack.Clear();
            m_aUndoStackPosition = null;
            pushState();

            updateDisplaySettings();

            m_bHasUsavedChanges = false;
        }

        /// <summary>
        /// Writes the project type, storyboard by default and CreateMovie in expert mode, into a
        /// new value store. The items are returned separately and are not written to the store.
        /// Saving counts as having no unsaved changes.
        /// </summary>
        internal void SaveProject(out List<ItemData.ItemData> aItemDatas, out Peru.ValueStore valueStore)
        {
            valueStore = Peru.ValueStore.CreateEmptyXmlValueStore();

            string sProjectType = GlobalDefines.ProjectType_CreateStoryboardMovie;
            if (TimelineMode == TimelineModes.TimelineMode_Expert)
            {
                sProjectType = GlobalDefines.ProjectType_CreateMovie;
            }
            valueStore.StoreString(GlobalDefines.ProjectTypeKey, sProjectType);

            aItemDatas = m_timelinePanel.GetAllItems();
            m_bHasUsavedChanges = false;
        }

        #region WizardPage Members

        public override string WizardTitle
        {
            get { return Lang._("MovieStudio.MainWindowUserControl.Title", "Create movie"); }
        }

        public override string WizardDescription
        {
            get { return string.Empty; }
        }

        #endregion

        #region helpers
        public bool HasUnsavedChanges()
        {
            return m_bHasUsavedChanges;
        }

        #endregion

        internal void StopPreview()
        {
            this.Preview.Stop();
        }

        #region Handle Play/Skipping
        /// <summary>
        /// PlayPause clicks are not handled here. The frame-step clicks map to the same skips as
        /// the arrow keys and are ignored while the bridge disallows skipping.
        /// </summary>
        private void playSkipCtrl_Clicked(object sender, PlaySkipControl.OnClickedEventArgs e)
        {
            if (e.ClickAction == PlaySkipControl.ClickActions.PlayPause)
                return;
            if (!m_bSkippingAllowed)
                return;
            switch (e.ClickAction)
            {
                case PlaySkipControl.ClickActions.Skip1_Backward:
                    this.m_timelinePanel.SkipTo(SkipPositions.Skip2Frame_Prev1, true);
                    break;
                case PlaySkipControl.ClickActions.Skip1_Forward:
                    this.m_timelinePanel.SkipTo(SkipPositions.Skip2Frame_Next1, true);
                    break;
                case PlaySkipControl.ClickActions.Skip15_Backward:
                    this.m_timelinePanel.SkipTo(SkipPositions.Skip2Frame_Prev15, true);
                    break;
                case PlaySkipControl.ClickActions.Skip15_Forward:
                    this.m_timelinePanel.SkipTo(SkipPositions.Skip2Frame_Next15, true);
                    break;
            }
        }
        
        /// <summary>
        /// Jumps to the time typed into the timestamp field, unless skipping is currently
        /// disallowed.
        /// </summary>
        private void Goto_Click(object sender, EventArgs e)
        {
            if (!m_bSkippingAllowed)
                return;
            double fGotoTime = TimestampStackPanel.Timestamp;
            this.m_timelinePanel.GotoTime(fGotoTime);
        }
        #endregion

        /// <summary>
        /// Called by the bridge to block or allow the skip buttons and Goto, for example while it
        /// cannot follow a jump.
        /// </summary>
        void m_TimelineBridge_OnSkippingAllowedChanged(bool bAllowed)
        {
            m_bSkippingAllowed = bAllowed;
        }

        /// <summary>
        /// Keeps the timestamp field in step with playback.
        /// </summary>
        void m_TimelineBridge_OnPlayTimeChanged(double fTime)
        {
            TimestampStackPanel.HandleUpdateTimes(fTime, false);
        }

        /// <summary>
        /// Dragging the main splitter moves the volume slider, so the play control's margin is
        /// recomputed.
        /// </summary>
        private void mainSplitter_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            UpdatePlaySkipControlMargin();
        }

        public override bool EnableUndoRedoButton
        {
            get { return true; }
        }
    }
}
