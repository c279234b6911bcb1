/*
 * Hosts the main editing page of the wizard. It builds either a storyboard or an expert timeline
 * panel, a media library tab and several theme tabs whose items are sent to the timeline, and a
 * bridge that connects the timeline to the preview player. Commands from the timeline, the library
 * and the keyboard lead to dialogs or workers; their results are applied to the timeline in one
 * update batch. Every timeline change that is not itself an undo or redo pushes a cloned snapshot
 * onto a bounded linked-list undo stack. The lifecycle runs in this order: the constructor, the
 * first Loaded (handlers, bridge, tab parsing), OnEnter (project state), OnLeave (saving the last
 * project) and CleanUp (release).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.Specialized;
using Microsoft.Win32;
using MovieStudio.Classes;
using MovieStudio.Classes.AccordionItems;
using Ash_Lang2.Interop;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using MovieStudio.Controls;
using Common.Wizard.Interfaces;
using MovieStudio.Output.Classes;
using MovieStudio.Interop;
using MovieStudio.StoryboardPanel;
using MovieStudio.TimelinePanel;
using MovieStudio.Classes.TimelineBridges;
using MovieStudio.Interfaces;
using MovieStudio.TimelinePanel.Events;
using MovieStudio.TimelineControls.Classes;
using System.Windows.Threading;
using MovieStudio.Classes.TimelineBridges.ItemProcessor;

namespace MovieStudio
{
    /// <summary>
    /// Main timeline class that is displayed on first start up
    /// </summary>
    public partial class MainWindowUserControl : Controls.BaseWizardPage
    {
        /// <summary>
        /// Timeline mode (Story board/Expert)
        /// </summary>
        public TimelineModes TimelineMode { get; protected set; }
        /// <summary>
        /// Set by LoadProject and cleared at the end of the next InitProjectState, so exactly one
        /// forward entry keeps the loaded project instead of rebuilding the timeline from m_data.
        /// Example: after a project is loaded, OnEnter(true) skips the rebuild and clears the flag,
        /// and a later OnEnter(true) rebuilds from m_data again.
        /// </summary>
        private bool  m_bProjectLoaded;
          
        /// <summary>
        /// Shared by all instances. It records the chosen cut operations, splits, the switch to
        /// expert mode, shortcut commands and exceptions raised while the last project is stored.
        /// </summary>
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Returned by HasUnsavedChanges. OnItemsChanged and InitProjectState set it to true
        /// whenever the undo stack holds a state or the timeline holds an item. LoadProject clears
        /// it, and so does SaveProject for every save type except autosave.
        /// </summary>
        private bool m_bHasUsavedChanges;
        /// <summary>
        /// Media library tab, created in createAccordionItems. Its item actions go to
        /// m_MediaLibraryListBox_OnItemAction, its selection changes go to the action panel, and
        /// its sent items go to the timeline. CleanUp disposes it and sets it to null.
        /// </summary>
        private MediaLibraryListbox m_MediaLibraryListBox;
        /// <summary>
        /// Theme-based tabs, each built with one ThemeTypes value. Each sends items to the timeline
        /// at the nearest cursor position and is filled from its folder pairs only on the first
        /// Loaded. CleanUp disposes each one and sets it to null, after which the display-name
        /// lookups skip that tab.
        /// </summary>
        private DragDropThemesListBox m_TransitionListBox;
        private DragDropThemesListBox m_TextListBox;
        private DragDropThemesListBox m_IntrosCreditsListBox;
        private DragDropThemesListBox m_EffectListBox;
        private DragDropThemesListBox m_AudioListBox;
        private DragDropThemesListBox m_AnimationListBox;
        private DragDropThemesListBox m_StickerListBox;

        /// <summary>
        /// Timeline -> Preview video binding class
        /// </summary>
        private TimelinePreviewEditorBridge m_TimelineBridge;

        /// <summary>
        /// Timeline instance that was created depending on timeline mode
        /// </summary>
        private ITimelinePanel m_timelinePanel;

        /// <summary>
        /// Mirrors the bridge's permission through m_TimelineBridge_OnSkippingAllowedChanged. While
        /// it is false, the play/skip buttons and the Goto button do nothing; the keyboard skip
        /// shortcuts in doExecuteShortCut do not consult it.
        /// </summary>
        bool m_bSkippingAllowed = true;

        /// <summary>
        /// Dismissable wizard class
        /// </summary>
        private WeakReference m_wizard;

        /// <summary>
        /// Current state that is saved by output formate chooser and given to next page on moving forward
        /// Also used to save project settings when loading and saving projects ui specific settings
        /// Contains project "version"
        /// </summary>
        private OutputPageData m_data;

        /// <summary>
        /// Used to disable saving UI states to unde/redo stack when performing undo/redo 
        /// </summary>
        private bool m_bInUndoRedoAction;

        /// <summary>
        /// Current undo position 
        /// </summary>
        private LinkedListNode<MovieStudio.Interop.ItemData.ItemData[]> m_aUndoStackPosition;

        /// <summary>
        /// Contains a list of timeline ui states for undo/redo operations.
        /// Oldest states are removed when the maximum undo stack size is reached.
        /// </summary>
        private LinkedList<MovieStudio.Interop.ItemData.ItemData[]> m_aUndoStack;

        /// <summary>
        /// Flag that controls whether handlers are registered. Deregistered in order to close foreign resources.
        /// </summary>
        private bool  m_bHandlersRegistered;

        /// <summary>
        /// The currently opened popup dialog. Remember it to be able to close it when a new popup is opened.
        /// </summary>
        private Popup m_currentPopup;

        /// <summary>
        /// Help topic for this panel
        /// </summary>
        private string m_sMainHelpTopic;

        /// <summary>
        /// Helptopic suffix dependent on running app version
        /// </summary>
        private string m_sPostHelpTopicString;

        /// <summary>
        /// Constructor. Loads and binds all UI components.
        /// </summary>
        /// <param name="data">Current output page settings. Contains project "version"</param>
        /// <param name="mode">Timeline edit mode</param>
        /// <param name="sHelpTopic">Help topic for this panel</param>
        /// <param name="sPostHelpTopicString">Helptopic suffix dependent on running app vresion</param>
        public MainWindowUserControl(OutputPageData data, TimelineModes mode, string sHelpTopic, string sPostHelpTopicString)
            : base(null)
        {
            // The help fields are set before anything else. The unsaved flag starts false and
            // stays so until InitProjectState or the first items change.
            m_sMainHelpTopic = sHelpTopic;
            m_sPostHelpTopicString = sPostHelpTopicString;
            m_bHasUsavedChanges = false;

            // InitializeComponent creates the named elements, so it must run before any of them,
            // such as GotoExpertButton, HeaderParentColumn or fadeInGrid, is used below.
            InitializeComponent();

            // The undo stack is created once here and never replaced; InitProjectState and
            // LoadProject only empty it with Clear.
            m_aUndoStack = new LinkedList<MovieStudio.Interop.ItemData.ItemData[]>();
            this.TimelineMode = mode;
            m_data = data;
            m_bInUndoRedoAction = false;

            // Storyboard mode hides the track header column and shows the button for switching to
            // expert mode. Expert mode sizes the header column from a window resource and hands
            // the header scroll viewer to the panel. In both modes m_timelinePanel must exist
            // before createAccordionItems, because the tab handlers are bound to this panel
            // instance.
            if (mode == TimelineModes.TimelineMode_Storyboard)
            {
                GotoExpertButton.Visibility = Visibility.Visible;
                HeaderParentColumn.Width = new GridLength(0);
                HeaderParent.Visibility = Visibility.Collapsed;


                m_timelinePanel = new StoryboardPanel.StoryboardPanel();
            }
            else
            {
                GotoExpertButton.Visibility = Visibility.Collapsed;
                // The resource value is unboxed to GridLength, so a resource with this key must
                // exist in the main window's scope.
                HeaderParentColumn.Width = (GridLength)MainWindow.Instance.TryFindResource(@"TimelinePanel.Dimensions.Header.GridWidth");
                HeaderParent.Visibility = Visibility.Visible;

                m_timelinePanel = new TimelinePanel.TimelinePanel(headerScrollViewer);
            }

            // A transparent brush, unlike a null background, lets WPF hit-test the panel's empty
            // areas.
            m_timelinePanel.Background = Brushes.Transparent;

            // set height of horizontal scrollbar frame to size of keep empty.
            // this enables the scrolltest content buttons to be visible even when they expand below visible screen area
            headerSpacer.Height = new GridLength(System.Windows.Forms.SystemInformation.HorizontalScrollBarHeight + 2);

            // Row sizing is skipped in the designer. In expert mode the first two rows of
            // fadeInGrid share the height in the ratio 0.55 to 0.45; with 1000 px shared only by
            // these two rows that gives 550 and 450, and the second row never goes below 100 px.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                if (mode == TimelineModes.TimelineMode_Expert)
                {
                    //media library
                    //override required max height to prevent stretching over other grid rows
                    fadeInGrid.RowDefinitions[0].Height = new GridLength(0.55, GridUnitType.Star);
                    //items viewer
                    fadeInGrid.RowDefinitions[1].Height = new GridLength(0.45, GridUnitType.Star);
                    fadeInGrid.RowDefinitions[1].MinHeight = 100;
                }
                else if(mode == TimelineModes.TimelineMode_Storyboard)
                {
                    // The existing minimum height of the first row is raised rather than replaced,
                    // so a minimum of 200 becomes 270.
                    this.fadeInGrid.RowDefinitions[0].MinHeight += 70;
                }
            }

            // The tab listboxes are created here but stay empty; filling them and wiring their
            // filters happen only in the Loaded handler.
            createAccordionItems();

            // Loaded can fire again whenever the control re-enters the visual tree; the handler
            // guards its one-time work with m_bHandlersRegistered.
            this.Loaded += new System.Windows.RoutedEventHandler(MainWindowUserControl_Loaded);
        }

        /// <summary>
        /// Gets or sets the preselected theme.
        /// </summary>
        /// <value>
        /// The preselected theme text id.
        /// </value>
        public string PreSelectedThemeTextId { get; set; }

        #region logic

        /// <summary>
        /// Create and bind ui data tabs
        /// </summary>
        private void createAccordionItems()
        {
            // Commands from the action panel and item actions from the library share one handler,
            // which turns the transferred object into a timeline item before acting on it.
            ActionControlPanel.OnItemAction += new MovieStudio.Classes.AccordionItems.ItemActionHandler(m_MediaLibraryListBox_OnItemAction);

            // create drag&drop listboxes
            m_MediaLibraryListBox = new MediaLibraryListbox(ContentListbox, MediaLibDragDropItemsInHere);
            // OnSendingItem hands a library item to the timeline, which inserts it at the cursor
            // position nearest to the target. Every theme tab below is connected to the same panel
            // method.
            m_MediaLibraryListBox.OnSendingItem +=
                new ItemTransferHandler(
                    m_timelinePanel.AddItemAtNearestCursorPosition);
            m_MediaLibraryListBox.OnItemAction += new MovieStudio.Classes.AccordionItems.ItemActionHandler(m_MediaLibraryListBox_OnItemAction);
            // Selection changes in the library are forwarded to the action panel's own handler.
            m_MediaLibraryListBox.OnItemSelectionChanged += new MovieStudio.Classes.AccordionItems.ItemSelectionChangedHandler(ActionControlPanel.OnItemSelectionChanged);


            // Each theme tab gets its own parser instance and the ThemeTypes value of its content.
            // The text tab and the intros/credits tab are separate listboxes, although both are
            // later fed from the themes folders.
            m_TransitionListBox = new DragDropThemesListBox(TransitionListbox,
                new ThemesEffectsOverlayParser(),
                ThemeTypes.tt_Transition);
            m_TransitionListBox.OnSendingItem +=
                new ItemTransferHandler(
                    m_timelinePanel.AddItemAtNearestCursorPosition);

            m_TextListBox = new DragDropThemesListBox(TextListbox, 
                new ThemesEffectsOverlayParser(),
                ThemeTypes.tt_TextOverlay);
            m_TextListBox.OnSendingItem +=
                new ItemTransferHandler(
                    m_timelinePanel.AddItemAtNearestCursorPosition);

            m_IntrosCreditsListBox = new DragDropThemesListBox(TextIntrosCreditsListbox, 
                new ThemesEffectsOverlayParser(),
                ThemeTypes.tt_IntrosCredits);
            m_IntrosCreditsListBox.OnSendingItem +=
                new ItemTransferHandler(
                    m_timelinePanel.AddItemAtNearestCursorPosition);


            m_EffectListBox = new DragDropThemesListBox(EffectListbox, 
                new ThemesEffectsOverlayParser(),
                ThemeTypes.tt_VideoEffects);
            m_EffectListBox.OnSendingItem +=
                new ItemTransferHandler(
                    m_timelinePanel.AddItemAtNearestCursorPosition);

            m_AudioListBox = new DragDropThemesListBox(AudioListbox,
                new ThemesEffectsOverlayParser(),
                ThemeTypes.tt_Audio);
            m_AudioListBox.OnSendingItem +=
                new ItemTransferHandler(
                    m_timelinePanel.AddItemAtNearestCursorPosition);

            m_AnimationListBox = new DragDropThemesListBox(AnimationListbox,
                new ThemesEffectsOverlayParser(),
                ThemeTypes.tt_overlay);
            m_AnimationListBox.OnSendingItem +=
                new ItemTransferHandler(
                m_timelinePanel.AddItemAtNearestCursorPosition);

            m_StickerListBox = new DragDropThemesListBox(StickerListbox,
                new ThemesEffectsOverlayParser(),
                ThemeTypes.tt_sticker);
            m_StickerListBox.OnSendingItem +=
                new ItemTransferHandler(
                    m_timelinePanel.AddItemAtNearestCursorPosition);
        }

        /// <summary>
        /// Registers the handlers, places the timeline and starts parsing the content of the tabs on first load
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainWindowUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The guard makes the setup run only on the first Loaded after construction or after
            // CleanUp: creating the preview and bridge, attaching the panel, wiring the filters
            // and starting the parsers. Without it a second Loaded would subscribe every handler
            // twice and parse all folders again.
            if (!m_bHandlersRegistered)
            {
                // The bridge created here must exist before CleanUp runs, because CleanUp calls
                // ReleaseEvents on it under the same flag.
                createPreviewItems();

                // Every change of the timeline items pushes an undo state and recomputes the
                // display settings, see m_timelinePanel_OnItemsChanged.
                m_timelinePanel.OnItemsChanged += new EventHandler(m_timelinePanel_OnItemsChanged);
                TimelineParentBorder.Child = (UIElement)m_timelinePanel;

                ListBoxViewSwitch.OnViewStyleChanged += new ViewSelectorControl.ViewChangedHandler(OnViewChanged);
                // The media library starts in the detailed view; later changes come through the
                // view switch and OnViewChanged.
                updateFileListboxStyle(ContentListbox, ViewSelectorControl.ViewStyle.vs_detailed);

                // Each filter control feeds exactly one listbox, the one on its own tab.
                MediaLibFilterControl.OnFilterChanged += new EventHandler<FilterChangedEventArgs>(m_MediaLibraryListBox.OnFilterChanged);
                TransitionsFilterControl.OnFilterChanged += new EventHandler<FilterChangedEventArgs>(m_TransitionListBox.OnFilterChanged);
                IntrosCreditsFilterControl.OnFilterChanged += new EventHandler<FilterChangedEventArgs>(m_IntrosCreditsListBox.OnFilterChanged);
                TextFilterControl.OnFilterChanged += new EventHandler<FilterChangedEventArgs>(m_TextListBox.OnFilterChanged);
                VideoEffectFilterControl.OnFilterChanged += new EventHandler<FilterChangedEventArgs>(m_EffectListBox.OnFilterChanged);
                AudioFilterControl.OnFilterChanged += new EventHandler<FilterChangedEventArgs>(m_AudioListBox.OnFilterChanged);
                AnimationFilterControl.OnFilterChanged += new EventHandler<FilterChangedEventArgs>(m_AnimationListBox.OnFilterChanged);
                StickerFilterControl.OnFilterChanged += new EventHandler<FilterChangedEventArgs>(m_StickerListBox.OnFilterChanged);

                // fade in the page content after a short delay
                fadeInGrid.Opacity = 0.01;
                // The timer stops itself in its first tick, so the fade-in storyboard starts once,
                // about one second after loading. Until then the grid stays at opacity 0.01.
                DispatcherTimer fadeInTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(1) };
                fadeInTimer.Tick += (s2, e2) =>
                {
                    ((DispatcherTimer)s2).Stop();
                    fadeInGrid.BeginStoryboard(MainWindow.Instance.DefaultFadeInStoryboard);
                };
                fadeInTimer.Start();

                // fill the tabs
                m_TransitionListBox.addUriPair(MainWindow.Instance.GetEffectsPrimaryFolder(),
                    MainWindow.Instance.GetEffectsSecondaryFolder(),
                    ThemesEffectsOverlayParser.ParserType.pt_Effects_Transitions);
                // Each listbox receives all of its folder pairs through addUriPair before its
                // StartParsing call.
                m_TransitionListBox.StartParsing();

                m_EffectListBox.addUriPair(MainWindow.Instance.GetEffectsPrimaryFolder(),
                    MainWindow.Instance.GetEffectsSecondaryFolder(),
                    ThemesEffectsOverlayParser.ParserType.pt_Effects_Filter);
                m_EffectListBox.StartParsing();

                // The text tab first gets a pair without folders and the overlay parser type, then
                // the animation and theme folders with the theme parser type.
                m_TextListBox.addUriPair(null, null, ThemesEffectsOverlayParser.ParserType.pt_Overlays);
                m_TextListBox.addUriPair(MainWindow.Instance.GetAnimationsPrimaryFolder(),
                    MainWindow.Instance.GetAnimationsSecondaryFolder(),
                    ThemesEffectsOverlayParser.ParserType.pt_Themes);
                m_TextListBox.addUriPair(MainWindow.Instance.GetThemesPrimaryFolder(),
                    MainWindow.Instance.GetThemesSecondaryFolder(),
                    ThemesEffectsOverlayParser.ParserType.pt_Themes);
                m_TextListBox.StartParsing();

                // The intros/credits tab reads the same theme and animation folders as the text
                // tab, with the theme parser type, but in the opposite order.
                m_IntrosCreditsListBox.addUriPair(MainWindow.Instance.GetThemesPrimaryFolder(),
                    MainWindow.Instance.GetThemesSecondaryFolder(),
                    ThemesEffectsOverlayParser.ParserType.pt_Themes);
                m_IntrosCreditsListBox.addUriPair(MainWindow.Instance.GetAnimationsPrimaryFolder(),
                    MainWindow.Instance.GetAnimationsSecondaryFolder(),
                    ThemesEffectsOverlayParser.ParserType.pt_Themes);
                m_IntrosCreditsListBox.StartParsing();

                // The audio tab combines the audio effect folders, which get their own parser
                // type, with the theme folders.
                m_AudioListBox.addUriPair(MainWindow.Instance.GetAmfAudioEffectsPrimaryFolder(),
                    MainWindow.Instance.GetAmfAudioEffectsSecondaryFolder(),
                    ThemesEffectsOverlayParser.ParserType.pt_AudioEffects_SurpriseMe);
                m_AudioListBox.addUriPair(MainWindow.Instance.GetThemesPrimaryFolder(),
                    MainWindow.Instance.GetThemesSecondaryFolder(),
                    ThemesEffectsOverlayParser.ParserType.pt_Themes);
                m_AudioListBox.StartParsing();

                m_AnimationListBox.addUriPair(MainWindow.Instance.GetAnimationsPrimaryFolder(),
                    MainWindow.Instance.GetAnimationsSecondaryFolder(),
                    ThemesEffectsOverlayParser.ParserType.pt_Themes);
                m_AnimationListBox.addUriPair(MainWindow.Instance.GetThemesPrimaryFolder(),
                    MainWindow.Instance.GetThemesSecondaryFolder(),
                    ThemesEffectsOverlayParser.ParserType.pt_Themes);
                m_AnimationListBox.StartParsing();

                m_StickerListBox.addUriPair(MainWindow.Instance.GetStickersPrimaryFolder(),
                    MainWindow.Instance.GetStickersSecondaryFolder(),
                    ThemesEffectsOverlayParser.ParserType.pt_Themes);
                m_StickerListBox.addUriPair(MainWindow.Instance.GetThemesPrimaryFolder(),
                    MainWindow.Instance.GetThemesSecondaryFolder(),
                    ThemesEffectsOverlayParser.ParserType.pt_Themes);
                m_StickerListBox.StartParsing();
            }
            // This line is outside the guard, so the flag stays true through later Loaded events
            // until CleanUp clears it.
            m_bHandlersRegistered = true;

            // The tooltip is assigned on every Loaded, not only on the first one.
            TimestampStackPanel.GotoButtonToolTip = Lang._("MovieStudio.AdvCuttigUserControl.SkipToTime", "Skip to timestamp");
        }

        private void OnViewChanged(ViewSelectorControl.ViewStyle viewStyle)
        {
            // Only the media library listbox is restyled when the view switch changes.
            updateFileListboxStyle(ContentListbox, viewStyle);
        }

        /// <summary>
        /// Apply the item template and items panel of the given view style to the listbox
        /// </summary>
        /// <param name="listBox"></param>
        /// <param name="viewStyle"></param>
        private void updateFileListboxStyle(ListBox listBox, ViewSelectorControl.ViewStyle viewStyle)
        {
            // A view style maps to two resource keys, one for the item template and one for the
            // items panel. FindResource throws when a key is missing, so every ViewStyle value
            // needs both resources.
            string sStyleName = ViewSelectorControl.ViewStyleToStyleName(viewStyle);
            string sPanelStyleName = ViewSelectorControl.ViewStyleToPanelStyleName(viewStyle);

            listBox.ItemTemplate = (DataTemplate)this.FindResource(sStyleName);
            listBox.ItemsPanel = (ItemsPanelTemplate)this.FindResource(sPanelStyleName);
            // UpdateLayout measures and arranges the listbox with the new template and panel
            // before the method returns.
            listBox.UpdateLayout();
        }

        /// <summary>
        /// Release events and listboxes and detach the timeline
        /// </summary>
        /// <returns></returns>
        public override Controls.BaseWizardPage CleanUp()
        {
            // The bridge and the listboxes exist only after the first Loaded, so a page cleaned up
            // before it was ever loaded goes straight to detaching the panel.
            if (m_bHandlersRegistered)
            {
                // The bridge's event subscriptions are released before any listbox is disposed.
                m_TimelineBridge.ReleaseEvents();
                m_TimelineBridge = null;

                if (m_TransitionListBox != null)
                    m_TransitionListBox.Dispose();
                m_TransitionListBox = null;

                if (m_TextListBox != null)
                    m_TextListBox.Dispose();
                m_TextListBox = null;

                if (m_EffectListBox != null)
                    m_EffectListBox.Dispose();
                m_EffectListBox = null;

                if (m_AudioListBox != null)
                    m_AudioListBox.Dispose();
                m_AudioListBox = null;

                if (m_AnimationListBox != null)
                    m_AnimationListBox.Dispose();
                m_AnimationListBox = null;

                if (m_IntrosCreditsListBox != null)
                    m_IntrosCreditsListBox.Dispose();
                m_IntrosCreditsListBox = null;

                if (m_StickerListBox != null)
                    m_StickerListBox.Dispose();
                m_StickerListBox = null;

                if (m_MediaLibraryListBox != null)
                    m_MediaLibraryListBox.Dispose();
                m_MediaLibraryListBox = null;

                // Clearing the flag means a later Loaded would run the one-time setup again.
                m_bHandlersRegistered = false;
            }

            // Dispatcher.Invoke runs the detach synchronously on the control's thread, so the
            // panel reference below is dropped only after the border no longer holds the panel.
            this.Dispatcher.Invoke(new Action(() =>
            {
                TimelineParentBorder.Child = null;
            }));
            m_timelinePanel = null;

            return base.CleanUp();
        }

        /// <summary>
        /// Initialize the timeline and undo stack from the page data unless a project was loaded
        /// </summary>
        private void InitProjectState()
        {
            if (!m_bProjectLoaded)
            {
                // A loaded project keeps the undo stack and the unsaved flag set by LoadProject.
                m_aUndoStack.Clear();
                m_aUndoStackPosition = null;

                // The library is loaded from the page data without a value store. The timeline is
                // then filled through setState, whose clones keep the items in m_data apart from
                // the ones being edited. A null or empty list still goes through setState, as an
                // empty array, so the timeline is cleared and the scaling flag is passed.
                m_MediaLibraryListBox.LoadProject(m_data.ItemDatas, null);
                if (m_data.ItemDatas != null && m_data.ItemDatas.Count != 0)
                    setState(m_data.ItemDatas.ToArray(), true);
                else
                    setState(new MovieStudio.Interop.ItemData.ItemData[0], true);

                // The position is set to the oldest stored state, or to null if nothing was
                // pushed. Undo and Redo test the count first, so a null position together with an
                // empty stack is never followed.
                m_aUndoStackPosition = m_aUndoStack.First;

                // Example: an empty item list with no pushed state leaves the flag false, and any
                // item in the timeline makes it true.
                m_bHasUsavedChanges = (m_aUndoStack.Count > 0 || m_timelinePanel.GetItemCount() > 0);
            }
            // The flag is cleared in both branches, so a loaded project is skipped only once.
            m_bProjectLoaded = false;
        }

        /// <summary>
        /// Create aux ui items and add to column specific ui overlay (video, audio)
        /// </summary>
        private void createPreviewItems()
        {
            // The preview receives the skin and effect folders and the grid that hosts its item
            // editors. The bridge below then ties the panel to the preview, the play/skip control
            // and the volume and zoom sliders.
            Preview.Init(MainWindow.Instance.GetPreviewSkinPathUri(),
                MainWindow.Instance.GetEffectsPrimaryFolder(),
                MainWindow.Instance.GetEffectsSecondaryFolder(),
                innerItemEditorGrid, true);


            // customize player
            m_TimelineBridge = new TimelinePreviewEditorBridge(m_timelinePanel, Preview, playSkipCtrl, volumeSlider, zoomSlider);
            // The bridge reports play time changes and whether skipping is currently allowed; both
            // handlers are defined further down.
            m_TimelineBridge.OnPlayTimeChanged += new TimelinePreviewEditorBridge.PlayTimeChanged(m_TimelineBridge_OnPlayTimeChanged);
            m_TimelineBridge.OnSkippingAllowedChanged += 
                new TimelinePreviewEditorBridge.SkippingAllowedChanged(m_TimelineBridge_OnSkippingAllowedChanged);

            // Timeline commands go to m_timelinePanel_OnItemAction, URIs dropped onto the timeline
            // are also added to the media library, and cursor moves update the timestamp display.
            m_timelinePanel.OnItemAction += new EventHandler<ItemActionEventArgs>(m_timelinePanel_OnItemAction);
            m_timelinePanel.OnUriItemDropped += new EventHandler<UriItemDroppedEventArgs>(m_timelinePanel_OnUriItemDropped);
            m_timelinePanel.OnCursorPositionChanged +=
                new EventHandler<PositionChangedEventArgs>(m_timelinePanel_OnCursorPositionChanged);


            // The cursor is set again to its own position after all handlers above are attached,
            // so any notification this raises reaches them.
            m_timelinePanel.SetCursorPosition(
                m_timelinePanel.GetCursorPosition(), true);

        }


        private void m_timelinePanel_OnCursorPositionChanged(object sender, PositionChangedEventArgs e)
        {
            // Every cursor position is accepted through IsPositionOk after the timestamp display
            // is updated.
            TimestampStackPanel.HandleUpdateTimes(e.Position, false);
            e.IsPositionOk = true;
        }

        /// <summary>
        /// Swtich the accordion view to the given track type
        /// </summary>
        /// <param name="trackType"></param>
        public void switchAccordionView(TrackType trackType)
        {
            // Only six track types select a tab; other values leave the selection unchanged, and
            // the intros/credits and sticker tabs cannot be reached this way.
            switch (trackType)
            {
                case TrackType.VideoPicture:
                    tabControl.SelectedItem = MediaLibTab;
                    break;

                case TrackType.VideoEffects:
                    tabControl.SelectedItem = VideoEffectTab;
                    break;

                case TrackType.Transition:
                    tabControl.SelectedItem = TransitionsTab;
                    break;

                case TrackType.AnimatedOverlay:
                    tabControl.SelectedItem = AnimationTab;
                    break;

                case TrackType.TextOverlays:
                    tabControl.SelectedItem = TextTab;
                    break;

                case TrackType.Music:
                    tabControl.SelectedItem = AudioTab;
                    break;
            }
        }


        public string GetThemeDisplayNameFromThemeItemDataSubtitle(MovieStudio.Interop.ItemData.ThemeItemDataSubtitle themeItem)
        {
            // A relative theme URI is resolved against the primary themes folder, or against the
            // secondary folder when no file exists in the primary one. Absolute URIs are used as
            // given. Example: a relative name missing from the primary folder resolves into the
            // secondary folder, whether or not the file exists there.
            Peru.Uri URI = themeItem.URI;
            if (URI.IsRelative == true)
            {
                Peru.Uri relUri = URI;
                URI = new Peru.Uri(((App)App.Current).ThemesPrimaryUri, relUri);
                if (Peru.System.FileExists(URI) == false)
                    URI = new Peru.Uri(((App)App.Current).ThemesSecondaryUri, relUri);
            }
            return GetThemeDisplayNameByUriFormListboxes(URI);

        }

        public string GetThemeDisplayNameFromThemeBackgroundItem(MovieStudio.Interop.ThemeXml.ThemeItem themeItem)
        {
            // Background items are looked up with their URI as given, without the relative
            // resolution used for subtitles.
            return GetThemeDisplayNameByUriFormListboxes(themeItem.ThemeItemURI);
        }

        public string GetThemeDisplayNameFromThemeMusicItem(MovieStudio.Interop.ThemeXml.ThemeItem themeItem)
        {
            // Music names come only from the audio tab; the result is the empty string once that
            // tab is disposed or when no item is given.
            if (m_AudioListBox != null && themeItem != null)
                return m_AudioListBox.GetThemeDisplayNameFromThemeItemUri(themeItem.ThemeItemURI);
            return "";
        }

        public string GetThemeDisplayNameByUriFormListboxes(Peru.Uri ThemeItemUri)
        {
            // The tabs are searched in the order text, animation, effect, sticker, and the first
            // non-empty name wins; a URI known to both the animation and the sticker tab gets the
            // animation name. Disposed tabs are skipped, and the sticker lookup's result is
            // returned as it is, or the empty string if that tab is gone.
            string theme = "";
            if (m_TextListBox != null)
                theme = m_TextListBox.GetThemeDisplayNameFromThemeItemUri(ThemeItemUri);
            if (theme.Length > 0)
                return theme;

            if (m_AnimationListBox != null)
                theme = m_AnimationListBox.GetThemeDisplayNameFromThemeItemUri(ThemeItemUri);
            if (theme.Length > 0)
                return theme;

            if (m_EffectListBox != null)
                theme = m_EffectListBox.GetThemeDisplayNameFromThemeItemUri(ThemeItemUri);
            if (theme.Length > 0)
                return theme;

            if (m_StickerListBox != null)
                theme = m_StickerListBox.GetThemeDisplayNameFromThemeItemUri(ThemeItemUri);
            return theme;
        }

        #endregion




        #region events

        /// <summary>
        /// Update time display when play cursor moves
        /// </summary>
        /// <param name="fTime"></param>
        void m_TimelineBridge_OnPlayTimeChanged(double fTime)
        {
            // Play time changes update the timestamp display in the same way as cursor moves.
            TimestampStackPanel.HandleUpdateTimes(fTime, false);
        }



        /// <summary>
        /// Handle commands triggered on media library items
        /// </summary>
        /// <param name="ddo"></param>
        /// <param name="command"></param>
        void m_MediaLibraryListBox_OnItemAction(MovieStudio.Classes.TransferItems.TransferObject ddo, MainCommands command)
        {
            // Library and action panel items arrive as transfer objects. The factory turns them
            // into timeline items so that the operations below can work on item.Data; an object it
            // cannot convert produces the not-supported message and no action.
            TimelineBaseItem item = TimelineItemFactory.CreateItemFromTransferredObject(ddo);
            if (item == null)
            {
                MovieStudio.TimelinePanel.TimelineUtils.HandleTimelinePanelMessage(
                    MainWindow.Instance, MovieStudio.TimelinePanel.InnerItems.ItemResults.ir_not_supported);
                return;
            }

            // These operations work on the library entry's data: cuts and duplicates add new
            // library entries, and normalization queues workers. Any other command shows a plain
            // not-implemented message.
            switch (command)
            {
                case MainCommands.itemmultiplecuttingtool:
                    doMultipleCuttingsOnMediaListboxItem(item.Data);
                    break;

                case MainCommands.itemcutcommercials:
                    doCutCommercialsOnMediaListboxItem(item.Data);
                    break;

                case MainCommands.itemstartend:
                    doCutStartEndOnMediaListboxItem(item.Data);
                    break;

                case MainCommands.itemDuplicate:
                    doDuplicateMediaListboxItem(item.Data);
                    break;

                case MainCommands.itemNormalizeAudio:
                    doNormalizeAudioOnMediaListboxItem(item.Data);

                    break;

                default:
                    MovieStudio.Dialogs.MessageDialog.Show("not implemented: " + command.ToString(),
                        "not implemented", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
            }
        }

        void m_timelinePanel_OnUriItemDropped(object sender, UriItemDroppedEventArgs e)
        {
            // The library creates a preview entry for the dropped URI, so files dropped onto the
            // timeline also appear in the media library.
            m_MediaLibraryListBox.createAndAddUriBasedPreviewItem(e.Uri);
        }

        /// <summary>
        /// Start dialogs and handle actions triggered by the timeline
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void m_timelinePanel_OnItemAction(object sender, ItemActionEventArgs e)
        {
            // A timeline command is handled in three steps: the first switch picks the editor mode
            // for edit commands, the bridge checks the action and picks the play mode, and the
            // second switch runs the operation. Results are applied only if the bridge accepts the
            // final editor mode. Commands in neither switch, such as none from CanLeavePage, only
            // run the check and the mode change.
            VideoPreviewEx.VideoEditorMode vem = VideoPreviewEx.VideoEditorMode.vem_Normal;
            VideoPreviewEx.VideoPlayMode vpm;
            bool bItemDataUpdated = false;
            TimelineUtils.ReplaceItem ItemsToReplace = null;
            List<MovieStudio.Interop.ItemData.ItemData> ItemsToDelete = null;
            // Edit commands open the editor on this item. Each operation in the second switch
            // clears it, so the editor returns to normal mode with no item.
            MovieStudio.Interop.ItemData.ItemData pItemToEditorMode = e.Item;

            switch (e.Command)
            {
                case MainCommands.itemeditvideoeffects:
                    vem = VideoPreviewEx.VideoEditorMode.vem_AllVideoEffects;
                    break;

                case MainCommands.itemeditcoloreffect:
                    vem = VideoPreviewEx.VideoEditorMode.vem_VideoColor;
                    break;

                case MainCommands.itemeditsharpeneffect:
                    vem = VideoPreviewEx.VideoEditorMode.vem_VideoSharpen;
                    break;

                case MainCommands.itemeditaudioeffect:
                    vem = VideoPreviewEx.VideoEditorMode.vem_AudioEffects;
                    break;

                case MainCommands.itemeditsubtitle:
                    vem = VideoPreviewEx.VideoEditorMode.vem_Subtitles;
                    break;

                default: break;
            }

            // vpm_DontCare is the starting value; the bridge may replace it through the ref
            // parameter.
            vpm = VideoPreviewEx.VideoPlayMode.vpm_DontCare;
            // A refused action sets e.Error so callers such as CanLeavePage can react, and nothing
            // else runs.
            if (!m_TimelineBridge.CheckForItemActionAllowedAndPreparePlayMode(vem, e.Item, e.TimeOnItem, ref vpm))
            {
                e.Error = true;
                return;
            }

            switch (e.Command)
            {
                case MainCommands.itemdelete:
                    // deleteItem returns the confirmed selection, or null when nothing is selected
                    // or the user declines, in which case nothing is deleted.
                    ItemsToDelete = deleteItem(pItemToEditorMode);
                    pItemToEditorMode = null;
                    break;

                case MainCommands.itemSplitAtCurrentPosition:
                    doSplitItemAtPosition(e.Item, e.TimeOnItem, ref ItemsToReplace);
                    pItemToEditorMode = null;
                    break;

                case MainCommands.itemstartend:
                    changeItemStartEnd(e.Item, e.TimeOnItem, ref ItemsToReplace);
                    pItemToEditorMode = null;
                    break;

                case MainCommands.itemnormalize :
                    NormalizeItem(e.Item);
                    pItemToEditorMode = null;
                    break;

                case MainCommands.itemKenBurns:
                    KenBurnsPicture(e.Item, ref ItemsToReplace);
                    pItemToEditorMode = null;
                    break;

                case MainCommands.itemDurationDlg:
                    // SetItemDuration returns false at once, so nothing is refreshed here; the
                    // duration popup's Closed handler updates the item if the user confirms.
                    bItemDataUpdated = SetItemDuration(e.Item);
                    pItemToEditorMode = null;
                    break;

                case MainCommands.itemchangepicturedlg:
                    // Popup commands return before the user answers; the popup's Closed handler
                    // applies the change later, so no result is collected here.
                    bItemDataUpdated = false;
                    ChangePictureItem(e.Item);
                    pItemToEditorMode = null;
                    break;

                case MainCommands.itemcutcommercials:
                    changeItemCutCommercials(e.Item, e.TimeOnItem, ref ItemsToReplace);
                    pItemToEditorMode = null;
                    break;

                case MainCommands.itemchangetransitiondlg:
                    bItemDataUpdated = false;
                    ChangeTabContentBasedItem(e.Item);
                    pItemToEditorMode = null;
                    break;
            }

            // All changes from one command go into one BeginUpdate/EndUpdate batch: the
            // replacement first, then the deletions, then the item data refresh. If the bridge
            // refuses the mode, the dialog results are dropped.
            if (m_TimelineBridge.SetEditorMode(vem, pItemToEditorMode, vpm))
            {
                if (ItemsToReplace != null || ItemsToDelete != null || bItemDataUpdated)
                {
                    m_timelinePanel.BeginUpdate();
                    if (ItemsToReplace != null)
                        m_timelinePanel.ReplaceItem(ItemsToReplace, true);
                    if (ItemsToDelete != null)
                        m_timelinePanel.DeleteItems(ItemsToDelete);
                    if (bItemDataUpdated)
                        m_timelinePanel.UpdateItemData(e.Item);

                    m_timelinePanel.EndUpdate();
                }
            }
        }

        /// <summary>
        /// Open a popup command dialog.
        /// Now only one popup dialog is opened at a time.
        /// </summary>
        /// <param name="popup"></param>
        private void OpenCommandPopup(Popup popup)
        {
            // Only one command popup is tracked. An open previous popup is closed before the new
            // one is tracked; the background is darkened for each popup and reverted only when the
            // tracked popup closes.
            if (m_currentPopup != null && m_currentPopup.IsOpen)
            {
                m_currentPopup.IsOpen = false;
            }

            m_currentPopup = popup;
            MainWindow.Instance.DarkenBackground();
            popup.IsOpen = true;
        }

        /// <summary>
        /// Handles the closing popup.
        /// </summary>
        /// <param name="closedPopup">The closed popup.</param>
        private void HandleCommandPopupClose(object closedPopup)
        {
            // edit box may have opened another one. Then we don't close the edit box in foreground.
            if (m_currentPopup == closedPopup)
            {
                // Example: popup A is replaced by popup B and A's Closed handler runs afterwards.
                // m_currentPopup is then B, so the background stays dark and B stays tracked.
                MainWindow.Instance.RevertBackground();
                m_currentPopup = null;
            }
        }

        /// <summary>
        /// Executes the change picture dialog.
        /// </summary>
        /// <param name="data">The data.</param>
        internal void ChangePictureItem(MovieStudio.Interop.ItemData.ItemData data)
        {
            // The picture dialog offers pictures from the library only; with none there, an error
            // message appears and no popup opens.
            List<Peru.Uri> aValidPictureUris = m_MediaLibraryListBox.GetPictureItemUris();
            if (aValidPictureUris.Count < 1)
            {
                String caption = Lang._("MovieStudio.MessageBox.Error", "Error");
                MovieStudio.Dialogs.MessageDialog.Show(
                    Lang._("MovieStudio.medialibrary.NoPictures.Message",
                    "Please add at least one picture to the media library."),
                    caption,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var changePictureItem = new MovieStudio.Dialogs.PictureChangePopup(data, aValidPictureUris);
            // The handler is removed again in pictureChangePopup_Closed, so each popup instance
            // updates the timeline at most once.
            changePictureItem.Closed += pictureChangePopup_Closed;
            OpenCommandPopup(changePictureItem);
        }


        private void pictureChangePopup_Closed(object sender, EventArgs e)
        {
            // Tracking is released before the sender's type is checked, so the background is
            // restored even when the sender is not a PictureChangePopup.
            HandleCommandPopupClose(sender);
            var thePopup = sender as MovieStudio.Dialogs.PictureChangePopup;
            if (thePopup == null)
            {
                return;
            }

            thePopup.Closed -= pictureChangePopup_Closed;

            // Only a Result of true counts; any other value leaves the timeline unchanged. The
            // bridge must also accept normal mode before the edited item data is refreshed in one
            // update batch.
            if (thePopup.Result == true &&
                m_TimelineBridge.SetEditorMode(VideoPreviewEx.VideoEditorMode.vem_Normal, null,
                    VideoPreviewEx.VideoPlayMode.vpm_DontCare))
            {
                m_timelinePanel.BeginUpdate();
                m_timelinePanel.UpdateItemData(thePopup.Item);
                m_timelinePanel.EndUpdate();
            }
        }

        /// <summary>
        /// Executes the change text/subtitle dialog.
        /// </summary>
        /// <param name="data">The data.</param>
        internal void ChangeTabContentBasedItem(MovieStudio.Interop.ItemData.ItemData data)
        {
            var changeTabContentItem = new MovieStudio.Dialogs.TabContentChangePopup(data);
            changeTabContentItem.Closed += tabContentChangePopup_Closed;
            OpenCommandPopup(changeTabContentItem);
        }

        private void tabContentChangePopup_Closed(object sender, EventArgs e)
        {
            // Same handling as for the picture popup: release tracking, unsubscribe, and refresh
            // the item only on a true result that the bridge accepts.
            HandleCommandPopupClose(sender);
            var thePopup = sender as MovieStudio.Dialogs.TabContentChangePopup;
            if (thePopup == null)
            {
                return;
            }

            thePopup.Closed -= tabContentChangePopup_Closed;

            if (thePopup.Result == true &&
                m_TimelineBridge.SetEditorMode(VideoPreviewEx.VideoEditorMode.vem_Normal, null,
                    VideoPreviewEx.VideoPlayMode.vpm_DontCare))
            {
                m_timelinePanel.BeginUpdate();
                m_timelinePanel.UpdateItemData(thePopup.Item);
                m_timelinePanel.EndUpdate();
            }
        }

        /// <summary>
        /// Executes the duration popup dialog.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        internal bool SetItemDuration(MovieStudio.Interop.ItemData.ItemData item)
        {
            var durationPopup = new MovieStudio.Dialogs.DurationPopup();
            // Closed is attached and the item is set before the popup opens. The method returns
            // false at once, so the caller does not refresh the item; durationPopup_Closed does
            // that after confirmation.
            durationPopup.Closed += durationPopup_Closed;
            durationPopup.Item = item;
            OpenCommandPopup(durationPopup);

            return false;
        }

        private void durationPopup_Closed(object sender, EventArgs e)
        {
            HandleCommandPopupClose(sender);
            var thePopup = sender as MovieStudio.Dialogs.DurationPopup;
            if (thePopup == null)
            {
                return;
            }

            // Unsubscribing here keeps one popup instance from updating the timeline twice.
            thePopup.Closed -= durationPopup_Closed;

            if (thePopup.Result == true &&
                m_TimelineBridge.SetEditorMode(VideoPreviewEx.VideoEditorMode.vem_Normal, null,
                    VideoPreviewEx.VideoPlayMode.vpm_DontCare))
            {
                m_timelinePanel.BeginUpdate();
                m_timelinePanel.UpdateItemData(thePopup.Item);
                m_timelinePanel.EndUpdate();
            }
        }

        #endregion

        #region item handling


        /// <summary>
        /// Executes the Ken Burns dialog for a given picture item.
        /// </summary>
        /// <param name="item">The item.</param>
        internal void KenBurnsPicture(MovieStudio.Interop.ItemData.ItemData item, ref TimelineUtils.ReplaceItem ItemsToReplace)
        {
            // Only picture items are handled; other types and null return without setting
            // ItemsToReplace. The dialog edits a clone made with Clone(true), so cancelling leaves
            // the timeline item untouched, and on OK the clone replaces the original. The dialog
            // also receives the 16:9 flag from the current display settings.
            MovieStudio.Interop.ItemData.PictureItemData slideShowItem = item as MovieStudio.Interop.ItemData.PictureItemData;
            if (slideShowItem == null || item == null)
                return;


            MovieStudio.Interop.ItemData.PictureItemData copiedItem =
                (MovieStudio.Interop.ItemData.PictureItemData)slideShowItem.Clone(true);

            MovieStudio.Dialogs.KenBurnsDialog dialog = new MovieStudio.Dialogs.KenBurnsDialog() {
                HelpTopic = GlobalDefines.HelpIDKenBurnsDialog + m_sPostHelpTopicString };
            if (dialog.executeDialog(MainWindow.Instance, copiedItem,
                MainWindow.Instance.Settings.Is169) == true)
            {
                ItemsToReplace = new TimelineUtils.ReplaceItem(slideShowItem);
                ItemsToReplace.NewItems.Add(copiedItem);
            }
        }


        /// <summary>
        /// Normalizes the audio volume for the given item.
        /// </summary>
        /// <param name="item">The item.</param>
        internal void NormalizeItem(MovieStudio.Interop.ItemData.ItemData item)
        {
            {
                // Normalization runs as a worker on the priority resolver queue. A worker is
                // queued only while the item's data context reports NormalizeAnalyzerProgress 0,
                // so a second request for an item whose analysis has already started is ignored.
                // Items the panel has no matching data context for are skipped.
                MovieStudio.Interop.ItemData.VideoItemData video_item = item as MovieStudio.Interop.ItemData.VideoItemData;
                if (video_item != null)
                {
                    VideoItemDataDataContext videoStateBasedUserData = m_timelinePanel.GetDataContextFromItemData(item) as VideoItemDataDataContext;
                    if (videoStateBasedUserData != null)
                    {
                        if (videoStateBasedUserData.NormalizeAnalyzerProgress == 0)
                        {
                            VideoItemDataNormalizeWorker worker = new VideoItemDataNormalizeWorker(videoStateBasedUserData);
                            ItemPreviewResolver.InstancePriority.EnqueueItem(
                                worker, ItemPreviewResolver.ItemTypes.rt_UserMedia);
                        }
                    }
                }
            }
            {
                MovieStudio.Interop.ItemData.AudioItemData audio_item = item as MovieStudio.Interop.ItemData.AudioItemData;
                if (audio_item != null)
                {
                    AudioItemDataDataContext audioStateBasedUserData = m_timelinePanel.GetDataContextFromItemData(item) as AudioItemDataDataContext;
                    if (audioStateBasedUserData != null)
                    {
                        if (audioStateBasedUserData.NormalizeAnalyzerProgress == 0)
                        {
                            AudioItemDataNormalizeWorker worker = new AudioItemDataNormalizeWorker(audioStateBasedUserData);
                            ItemPreviewResolver.InstancePriority.EnqueueItem(
                                worker, ItemPreviewResolver.ItemTypes.rt_UserMedia);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Executes the cut commercials dialog for the given item from the timeline.
        /// </summary>
        /// <param name="item">The item.</param>
        private void changeItemCutCommercials(MovieStudio.Interop.ItemData.ItemData item, double fTimeOnItem, ref TimelineUtils.ReplaceItem ItemsToReplace)
        {
            // The dialog edits a clone, starting at fTimeOnItem. All returned items replace the
            // original together, so a cut into three segments becomes three timeline items; a null
            // or empty result leaves the item in place.
            log.Info("doing cut commercials on item");

            MainWindow.Instance.DoAnalytics(GlobalDefines.AnalyticsItemCutCommercials);

            ItemCutCommercialsDialog cutDialog = new
                ItemCutCommercialsDialog(GlobalDefines.HelpIDCutCommercialsDialog + m_sPostHelpTopicString);
            cutDialog.Owner = MainWindow.Instance;

            MovieStudio.Interop.ItemData.ItemData itemToEdit = item.Clone(true);

            List<MovieStudio.Interop.ItemData.ItemData> rItems = new List<MovieStudio.Interop.ItemData.ItemData>();
            rItems = cutDialog.HandleShowModal(itemToEdit, fTimeOnItem, true);

            if (rItems != null && rItems.Count > 0)
            {
                ItemsToReplace = new TimelineUtils.ReplaceItem(item);
                ItemsToReplace.NewItems.AddRange(rItems);
            }
        }

        /// <summary>
        /// Executes the cut start/end dialog for the media listbox item.
        /// </summary>
        /// <param name="item">The item.</param>
        private void doCutStartEndOnMediaListboxItem(MovieStudio.Interop.ItemData.ItemData item)
        {
            // The library entry is cut on a clone starting at time 0. On confirmation the clone is
            // added to the library as a new entry, and the original entry stays.
            log.Info("doing cut start/end on item");

            MainWindow.Instance.DoAnalytics(GlobalDefines.AnalyticsItemCutStartEnd);

            ItemCuttingStartEndDialog cutDialog = new
                ItemCuttingStartEndDialog(GlobalDefines.HelpIDCutStartEndDialog + m_sPostHelpTopicString);
            cutDialog.Owner = MainWindow.Instance;

            MovieStudio.Interop.ItemData.ItemData itemToAdd = item.Clone(true);

            if (cutDialog.HandleShowModal(itemToAdd, 0))
            {
                // add the cut item to the media list
                m_MediaLibraryListBox.addItemDataItem(itemToAdd, false);
            }
        }

        private void doNormalizeAudioOnMediaListboxItem(MovieStudio.Interop.ItemData.ItemData item)
        {
            // Same workers as NormalizeItem; the library item has no display element, so each gets
            // its own data context around the item.
            MovieStudio.Interop.ItemData.VideoItemData video_item = item as MovieStudio.Interop.ItemData.VideoItemData;
            if (video_item != null)
            {
                VideoItemDataDataContext videoStateBasedUserData = new VideoItemDataDataContext();
                videoStateBasedUserData.VideoItemData = video_item;
                ItemPreviewResolver.InstancePriority.EnqueueItem(
                    new VideoItemDataNormalizeWorker(videoStateBasedUserData), ItemPreviewResolver.ItemTypes.rt_UserMedia);
            }
            MovieStudio.Interop.ItemData.AudioItemData audio_item = item as MovieStudio.Interop.ItemData.AudioItemData;
            if (audio_item != null)
            {
                AudioItemDataDataContext audioStateBasedUserData = new AudioItemDataDataContext();
                audioStateBasedUserData.AudioItemData = audio_item;
                ItemPreviewResolver.InstancePriority.EnqueueItem(
                    new AudioItemDataNormalizeWorker(audioStateBasedUserData), ItemPreviewResolver.ItemTypes.rt_UserMedia);
            }
        }

        /// <summary>
        /// Duplicates the media listbox item.
        /// </summary>
        /// <param name="item"></param>
        private void doDuplicateMediaListboxItem(MovieStudio.Interop.ItemData.ItemData item)
        {
            // The clone becomes a new library entry; the true passed here differs from the false
            // passed by the cut operations.
            MovieStudio.Interop.ItemData.ItemData pItemToAdd = item.Clone(true);

            m_MediaLibraryListBox.addItemDataItem(pItemToAdd, true);
        }

        /// <summary>
        /// Executes the cut commercials for media listbox item.
        /// </summary>
        /// <param name="item"></param>
        private void doCutCommercialsOnMediaListboxItem(MovieStudio.Interop.ItemData.ItemData item)
        {
            // Each segment returned by the dialog becomes its own library entry, in the returned
            // order, and the source entry remains.
            log.Info("doing cut commercials on media listbox item");

            MainWindow.Instance.DoAnalytics(GlobalDefines.AnalyticsItemCutCommercialsMedialListbox);

            ItemCutCommercialsDialog cutDialog = new
                ItemCutCommercialsDialog(GlobalDefines.HelpIDCutCommercialsDialog + m_sPostHelpTopicString);
            cutDialog.Owner = MainWindow.Instance;

            MovieStudio.Interop.ItemData.ItemData itemToEdit = item.Clone(true);

            List<MovieStudio.Interop.ItemData.ItemData> rItems = new List<MovieStudio.Interop.ItemData.ItemData>();
            rItems = cutDialog.HandleShowModal(itemToEdit, 0, false);

            if (rItems != null && rItems.Count > 0)
            {
                foreach (MovieStudio.Interop.ItemData.ItemData pItem in rItems)
                {
                    m_MediaLibraryListBox.addItemDataItem(pItem, false);
                }
            }
        }

        /// <summary>
        /// Executes the cut multiple dialog for media listbox item.
        /// </summary>
        /// <param name="item">The item.</param>
        private void doMultipleCuttingsOnMediaListboxItem(MovieStudio.Interop.ItemData.ItemData item)
        {
            // Unlike the other cut dialogs, this one receives the library entry itself together
            // with the library listbox, and no result is handled here.
            log.Info("doing multiple cut on media list item");

            MainWindow.Instance.DoAnalytics(GlobalDefines.AnalyticsItemMultipleCuttingMediaListbox);

            ItemMultipleCuttingDialog cutDialog = new
                ItemMultipleCuttingDialog(GlobalDefines.HelpIDCuttingMultipleCuttingDialog + m_sPostHelpTopicString);
            cutDialog.Owner = MainWindow.Instance;

            cutDialog.HandleShowModal(item, m_MediaLibraryListBox);
        }

        /// <summary>
        /// Executes the cut start/end dialog for the given item from the timeline.
        /// </summary>
        /// <param name="item">The item.</param>
        private void changeItemStartEnd(MovieStudio.Interop.ItemData.ItemData item, double fTimeOnItem, ref TimelineUtils.ReplaceItem ItemsToReplace)
        {
            // The dialog opens on a clone at fTimeOnItem. On confirmation the clone replaces the
            // timeline item; on cancel ItemsToReplace stays null.
            log.Info("doing cut start/end on media list item");

            MainWindow.Instance.DoAnalytics(GlobalDefines.AnalyticsItemChangeStartEnd);

            // open cut dialog with a copy of the timeline item
            ItemCuttingStartEndDialog cutDialog = new
                ItemCuttingStartEndDialog(GlobalDefines.HelpIDCutStartEndDialog + m_sPostHelpTopicString);
            cutDialog.Owner = MainWindow.Instance;

            MovieStudio.Interop.ItemData.ItemData itemToEdit = item.Clone(true);
            if (cutDialog.HandleShowModal(itemToEdit, fTimeOnItem))
            {
                ItemsToReplace = new TimelineUtils.ReplaceItem(item);
                ItemsToReplace.NewItems.Add(itemToEdit);
            }
        }


        /// <summary>
        /// Deletes an item from the timeline
        /// </summary>
        /// <param name="selectedItem">The selected item</param>
        private List<MovieStudio.Interop.ItemData.ItemData> deleteItem(MovieStudio.Interop.ItemData.ItemData selectedItem)
        {
            // The panel widens the request to all selected items of the same type as selectedItem.
            // The question can be suppressed through the setting key passed to ShowIfNotIgnored,
            // with Yes as the default answer here.
            List<MovieStudio.Interop.ItemData.ItemData> items = m_timelinePanel.GetSelectedItemsOfSameType(selectedItem);

            if (items != null && items.Count > 0)
            {
                string Title = Lang._("MovieStudio.MainWindowUserControl.DeleteItem.Title",
                    "Remove items");
                if (MovieStudio.Dialogs.MessageDialog.ShowIfNotIgnored(
                        Lang._("MovieStudio.MainWindowUserControl.DeleteItem.Message",
                            "Remove the selected items from the timeline?"),
                        Title,
                        MessageBoxButton.YesNo, MessageBoxImage.Question,
                        GlobalDefines.REG_HIDE_DIALOG_TIMELINE_ITEM_ASKFORDELETE,
                        MessageBoxResult.Yes                            ) == MessageBoxResult.Yes)
                    return items;
            }
            return null;
        }

        /// <summary>
        /// Split the item at the given time on the item
        /// </summary>
        /// <param name="item"></param>
        /// <param name="fSplittingTimeOnItem"></param>
        /// <param name="ReplaceItems"></param>
        private static void doSplitItemAtPosition(MovieStudio.Interop.ItemData.ItemData item, double fSplittingTimeOnItem, ref TimelineUtils.ReplaceItem ReplaceItems)
        {
            // A split needs a time strictly inside the item. With a duration of 10, a time of 0 or
            // 10 returns without a replacement, while 4 proceeds.
            if (item == null ||
                fSplittingTimeOnItem <= 0 ||
                fSplittingTimeOnItem >= item.Duration)
                return;

            MainWindow.Instance.DoAnalytics(GlobalDefines.AnalyticsItemSplitAtCurrentPosition);

            log.Info("Splitting item at position : " + fSplittingTimeOnItem.ToString());

            // The original is replaced by the two parts, first then second, in a single
            // replacement.
            ReplaceItems = new TimelineUtils.ReplaceItem(item);
            ItemSplitter cSplitter = new ItemSplitter(fSplittingTimeOnItem);
            cSplitter.process(item);
            MovieStudio.Interop.ItemData.ItemData firstItem, secondItem;
            cSplitter.getResults(out firstItem, out secondItem);
            ReplaceItems.NewItems.Add(firstItem);
            ReplaceItems.NewItems.Add(secondItem);
        }

        #endregion



        #region commands

        public void HandleMainCommand(MainCommands command)
        {
            // Delete goes through the normal item action path, the zoom commands act only on a
            // panel that implements IZoomableTimelinePanel, and commands not listed here are
            // ignored.
            switch (command)
            {
                case MainCommands.itemdelete:
                    // A null item with time 0 makes deleteItem ask the panel for the selected
                    // items; the bridge check runs as it does for any timeline command.
                    m_timelinePanel_OnItemAction(this, 
                        new ItemActionEventArgs(null, MainCommands.itemdelete, 0));
                    break;

                case MainCommands.panelzoomminus:
                    IZoomableTimelinePanel panelZoomMinusTimeline = m_timelinePanel as IZoomableTimelinePanel;
                    if (panelZoomMinusTimeline != null)
                        panelZoomMinusTimeline.ZoomMinus();
                    break;

                case MainCommands.panelzoomplus:
                    IZoomableTimelinePanel panelZoomPlusTimeline = m_timelinePanel as IZoomableTimelinePanel;
                    if (panelZoomPlusTimeline != null)
                        panelZoomPlusTimeline.ZoomPlus();
                    break;

                case MainCommands.panelzoomfit:
                    IZoomableTimelinePanel panelZoomFitTimeline = m_timelinePanel as IZoomableTimelinePanel;
                    if (panelZoomFitTimeline != null)
                        panelZoomFitTimeline.ZoomFit();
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
        /// Push the current submission state to the undo stack
        /// </summary>
        public void pushState()
        {
            // Any states after the current position, the redo branch, are discarded first.
            // Example: with [A, B, C] and the position on A after two undos, a push removes C and
            // B and appends D. If the position is null while states exist, the loop empties the
            // whole stack.
            while (m_aUndoStack.Last != m_aUndoStackPosition)
            {
                m_aUndoStack.RemoveLast();
            }

            // The snapshot stores clones made with Clone(false), so later edits to the timeline
            // items do not change a stored state.
            List<MovieStudio.Interop.ItemData.ItemData> curallItems = m_timelinePanel.GetAllItems();
            List<MovieStudio.Interop.ItemData.ItemData> allItems = new List<MovieStudio.Interop.ItemData.ItemData>();
            foreach (MovieStudio.Interop.ItemData.ItemData data in curallItems)
            {
                allItems.Add(data.Clone(false));
            }
            m_aUndoStack.AddLast(allItems.ToArray());

            //Delete old entries
            while(this.m_aUndoStack.Count > GlobalDefines.MaximalUndoStackSize)
            {
                this.m_aUndoStack.RemoveFirst();
            }

            // The position always ends on the newest state, so Redo has nothing to restore right
            // after a push.
            m_aUndoStackPosition = m_aUndoStack.Last;

        }

        /// <summary>
        /// Restore the next pushed state
        /// </summary>
        public void Redo()
        {
            // Redo moves one node toward the newest state and restores it; with an empty stack or
            // at the newest state it does nothing. The flag around setState keeps an items-changed
            // notification raised during the restore from pushing a new state.
            if (m_aUndoStack.Count == 0)
                return;

            if (m_aUndoStackPosition.Next == null)
                return;

            m_aUndoStackPosition = m_aUndoStackPosition.Next;
            MovieStudio.Interop.ItemData.ItemData[] state = m_aUndoStackPosition.Value;

            m_bInUndoRedoAction = true;
            setState(state, false);
            m_bInUndoRedoAction = false;
        }

        /// <summary>
        /// Restore the pushed state
        /// </summary>
        public void Undo()
        {
            // Undo moves one node toward the oldest state. The oldest stored state is the limit,
            // so edits trimmed off by pushState can no longer be undone.
            if (m_aUndoStack.Count == 0)
                return;

            if (m_aUndoStackPosition.Previous == null)
                return;
            m_aUndoStackPosition = m_aUndoStackPosition.Previous;
            MovieStudio.Interop.ItemData.ItemData[] state = m_aUndoStackPosition.Value;

            m_bInUndoRedoAction = true;
            setState(state, false);
            m_bInUndoRedoAction = false;
        }


        private void setState(MovieStudio.Interop.ItemData.ItemData[] state, bool bResetToAutoScale)
        {
            // The timeline is rebuilt from a snapshot in one update batch. bResetToAutoScale is
            // passed on to RemoveAllItems; InitProjectState passes true, Undo and Redo pass false.
            m_timelinePanel.BeginUpdate();
            m_timelinePanel.RemoveAllItems(bResetToAutoScale);

            // The timeline gets copies, so later edits cannot change the stored state. Picture,
            // text, transition, effect and theme items keep the object they are given.
            foreach (MovieStudio.Interop.ItemData.ItemData data in state)
            {
                m_timelinePanel.AddItem(data.Clone(false), false);
            }
            m_timelinePanel.EndUpdate();
            // The cursor is set again 0.01 past its current position, so 12.5 becomes 12.51.
            m_timelinePanel.SetCursorPosition(m_timelinePanel.GetCursorPosition() + 0.01, true);
        }

        /// <summary>
        /// Execute a command using keyboard shortcuts
        /// </summary>
        /// <param name="command"></param>
        private void ExecuteMainCommand(MainCommands command)
        {
            // Keyboard commands are routed through the main window's command handling instead of
            // being handled here directly.
            log.Info("MainCommand : " + command.ToString());

            MainWindow.Instance.HandleMainCommand(command);
        }
        #endregion


        #region shortcuts

        protected override void doInitShortCuts()
        {
            // Each gesture is registered under the command name that doExecuteShortCut switches
            // on.
            AddShortCut(new KeyGesture(Key.Right), "Right");
            AddShortCut(new KeyGesture(Key.Left), "Left");
            AddShortCut(new KeyGesture(Key.Up), "Up");
            AddShortCut(new KeyGesture(Key.Down), "Down");
            AddShortCut(new KeyGesture(Key.NumPad1), "NumPad1");
            AddShortCut(new KeyGesture(Key.NumPad3), "NumPad3");
            AddShortCut(new KeyGesture(Key.NumPad4), "NumPad4");
            AddShortCut(new KeyGesture(Key.NumPad6), "NumPad6");
            AddShortCut(new KeyGesture(Key.NumPad7), "NumPad7");
            AddShortCut(new KeyGesture(Key.NumPad9), "NumPad9");

            AddShortCut(new KeyGesture(Key.Space), "Space");
            AddShortCut(new KeyGesture(Key.Space), "Space");
            AddShortCut(new KeyGesture(Key.PageUp), "PageUp");
            AddShortCut(new KeyGesture(Key.PageDown), "PageDown");
            AddShortCut(new KeyGesture(Key.End), "End");
            AddShortCut(new KeyGesture(Key.Home), "Home");

            AddShortCut(new KeyGesture(Key.Delete), "Delete");
            AddShortCut(new KeyGesture(Key.Z, ModifierKeys.Control), "Undo");
            AddShortCut(new KeyGesture(Key.Y, ModifierKeys.Control), "Redo");
            AddShortCut(new KeyGesture(Key.O, ModifierKeys.Control), "Open");
            AddShortCut(new KeyGesture(Key.S, ModifierKeys.Control), "Save");
            // The zoom shortcuts exist only when the panel can zoom. Plus and Minus are each bound
            // to both the main keyboard key and the numpad key, and Ctrl+B fits the zoom.
            if (m_timelinePanel is IZoomableTimelinePanel)
            {
                AddShortCut(new KeyGesture(Key.OemPlus, ModifierKeys.Control), "Plus");
                AddShortCut(new KeyGesture(Key.OemMinus, ModifierKeys.Control), "Minus");
                AddShortCut(new KeyGesture(Key.Add, ModifierKeys.Control), "Plus");
                AddShortCut(new KeyGesture(Key.Subtract, ModifierKeys.Control), "Minus");
                AddShortCut(new KeyGesture(Key.B, ModifierKeys.Control), "B");
            }
        }

        private bool IsCommandCurrentlyDenied(string sCommand)
        {
            // pass root windows commands
            if (isRegisteredShortCutCommand(sCommand) == false ||
                sCommand == "Open" || sCommand == "Save" ||
                sCommand == "Undo" || sCommand == "Redo")
                return false;

            // block timeline item commands in case there is no focus within the timeline panel
            if (TimelineParentBorder.IsKeyboardFocusWithin == false)
                return true;

            return false;
        }

        protected override bool doExecuteShortCut(string sCommand)
        {
            // A denied command returns false without running.
            if (IsCommandCurrentlyDenied(sCommand) == true)
                return false;


            // The return value is true only for the arrow and numpad skip commands; Space, the
            // page and home/end skips and the routed commands return false, and unknown names go
            // to the base class.
            bool bItemDataUpdated = false;

            switch (sCommand)
            {
                case "Space":
                    // Space acts as if the play/pause button had been clicked, so it follows the
                    // control's own play state.
                    playSkipCtrl.EmulateClick(PlaySkipControl.ClickActions.PlayPause);
                    break;

                case "Right":
                    // The arrow keys skip by frames (1 or 15), the numpad keys by time (1, 15 or
                    // 60 steps), and the page keys move between video items.
                    m_timelinePanel.SkipTo(SkipPositions.Skip2Frame_Next1, true);
                    bItemDataUpdated = true;
                    break;

                case "Left":
                    m_timelinePanel.SkipTo(SkipPositions.Skip2Frame_Prev1, true);
                    bItemDataUpdated = true;
                    break;

                case "Up":
                    m_timelinePanel.SkipTo(SkipPositions.Skip2Frame_Next15, true);
                    bItemDataUpdated = true;
                    break;

                case "Down":
                    m_timelinePanel.SkipTo(SkipPositions.Skip2Frame_Prev15, true);
                    bItemDataUpdated = true;
                    break;

                case "PageUp":
                    m_timelinePanel.SkipTo(SkipPositions.Skip2VideoItem_Next, true);
                    break;

                case "PageDown":
                    m_timelinePanel.SkipTo(SkipPositions.Skip2VideoItem_Prev, true);
                    break;

                case "Home":
                    m_timelinePanel.SkipTo(SkipPositions.Skip2Start, true);
                    break;

                case "End":
                    m_timelinePanel.SkipTo(SkipPositions.Skip2End, true);
                    break;

                case "Delete":
                    ExecuteMainCommand(MainCommands.itemdelete);
                    break;

                case "Open":
                    ExecuteMainCommand(MainCommands.loadproject);
                    break;

                case "Save":
                    ExecuteMainCommand(MainCommands.saveproject);
                    break;

                case "Plus":
                    ExecuteMainCommand(MainCommands.panelzoomplus);
                    break;

                case "Minus":
                    ExecuteMainCommand(MainCommands.panelzoomminus);
                    break;

                case "B":
                    ExecuteMainCommand(MainCommands.panelzoomfit);
                    break;

                case "Redo":
                    ExecuteMainCommand(MainCommands.redo);
                    break;

                case "Undo":
                    ExecuteMainCommand(MainCommands.undo);
                    break;

                case "NumPad1":
                    m_timelinePanel.SkipTo(SkipPositions.Skip2Time_Prev1, true);
                    bItemDataUpdated = true;
                    break;

                case "NumPad3":
                    m_timelinePanel.SkipTo(SkipPositions.Skip2Time_Next1, true);
                    bItemDataUpdated = true;
                    break;

                case "NumPad4":
                    m_timelinePanel.SkipTo(SkipPositions.Skip2Time_Prev15, true);
                    bItemDataUpdated = true;
                    break;

                case "NumPad6":
                    m_timelinePanel.SkipTo(SkipPositions.Skip2Time_Next15, true);
                    bItemDataUpdated = true;
                    break;

                case "NumPad7":
                    m_timelinePanel.SkipTo(SkipPositions.Skip2Time_Prev60, true);
                    bItemDataUpdated = true;
                    break;

                case "NumPad9":
                    m_timelinePanel.SkipTo(SkipPositions.Skip2Time_Next60, true);
                    bItemDataUpdated = true;
                    break;

                default:
                    return base.doExecuteShortCut(sCommand);
            }
            return bItemDataUpdated;
        }

        #endregion




        #region overridden methods 

        public override bool CanLeavePage(bool nextPage)
        {
            // do all checks

            ItemActionEventArgs mediasActionEvent = new ItemActionEventArgs(null,
                MainCommands.none, 0);
            m_timelinePanel_OnItemAction(this, mediasActionEvent);
            if (mediasActionEvent.Error == true)
                return false;

            if (nextPage == true)
            {
                // there must be items in the timeline when leaving to next page!
                List<MovieStudio.Interop.ItemData.ItemData> aTimelineItems = m_timelinePanel.GetAllItems();
                // Moving forward requires at least one timeline item; moving back does not.
                if (aTimelineItems.Count == 0)
                {
                    String caption = Lang._("MovieStudio.MainWindowUserControl.NoItems.Caption",
                        "Timeline is empty");
                    MovieStudio.Dialogs.MessageDialog.Show(
                        Lang._("MovieStudio.MainWindowUserControl.NoItems.Message",
                            "Please add at least one item to the timeline."),
                        caption,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }

                // warn when there are gaps in the timeline
                double fGapPosition = TimelineUtils.GetFirst200msGapInRelevantItemList(aTimelineItems);
                if (fGapPosition > 0)
                {
                    string caption = Lang._("MovieStudio.MainWindowUserControl.TimelineHasGaps.Caption", "Timeline has gaps");
                    if (MovieStudio.Dialogs.MessageDialog.Show(
                            Lang._("MovieStudio.MainWindowUserControl.TimelineHasGaps.Message",
                                "There are one or more time periods without picture content in the timeline.\n\nContinue anyway?"),
                            caption,
                            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        m_timelinePanel.SetCursorPosition(fGapPosition, true);
                        return false;
                    }
                }
            }

            return true;
        }

        public override string HelpTopic
        {
            get
            {
                // The main topic and the suffix are concatenated, so topic "Main" with suffix
                // "_Plus" gives "Main_Plus".
                return m_sMainHelpTopic + m_sPostHelpTopicString;
            }
        }

        public override void OnEnter(bool nextPage)
        {
            // On entry the autosave file is watched again and the wizard title is hidden. Project
            // state is initialised only when the page is entered moving forward; coming back from
            // a later page keeps the timeline as it was.
            base.OnEnter(nextPage);

            // monitor the autosave file 
            (App.Current as App).DisableFileWatcher = false;

            // hide wizard title
            Wizard.HideTitle(true);
            Wizard.ShowNavigationControl(true);

            // load project data
            if (nextPage == true)
                InitProjectState();
        }

        public override void OnEntered(bool nextPage)
        {
            // Autosave is allowed only once the page has fully been entered, and OnLeave forbids
            // it again.
            MainWindow.Instance.AutoSaveAllowed = true;
        }

        public override void OnLeave(bool nextPage)
        {
            // On leaving, file watching and autosave stop, any cursor override is removed and the
            // title comes back. Only forward leaving stores settings, items and the last-project
            // copy, while the preview is stopped in both directions.
            base.OnLeave(nextPage);

            // no need to monitor the autosave file 
            (App.Current as App).DisableFileWatcher = true;

            MainWindow.Instance.AutoSaveAllowed = false;

            // reset wizard cursors
            System.Windows.Input.Mouse.OverrideCursor = null;

            // show wizard title
            Wizard.ShowTitle(true);

            // save project data
            if (nextPage == true)
            {
                updateDisplaySettings();

                // m_data receives the current timeline items, which InitProjectState reuses on the
                // next forward entry.
                m_data.ItemDatas = m_timelinePanel.GetAllItems();

                // save last project data to standardized path
                try
                {
                    // A failed save of the last-project copy is only logged and does not stop the
                    // page change.
                    MainWindow.Instance.saveProjectToURI(Moviestudio.Instance.LastProjectUri, ProjectSaveType.st_LastProjectStore, true);
                }
                catch (Exception ex)
                {
                    log.Exception(ex);
                }
            }

            // always stop preview, even in next page
            Preview.Stop();
        }


        private void updateDisplaySettings()
        {
            // The display settings are derived from the media on the timeline. Video and picture
            // items feed the video list and audio items the audio list; text, transition and
            // effect items are not considered. The result replaces MainWindow.Instance.Settings,
            // which the Ken Burns dialog reads.
            List<MovieStudio.Interop.ItemData.ItemData> allItems = m_timelinePanel.GetAllItems();
            List<VideoPreviewItem> VideoItemList = new List<VideoPreviewItem>();
            List<AudioPreviewItem> AudioItemList = new List<AudioPreviewItem>();

            foreach (MovieStudio.Interop.ItemData.ItemData itemData in allItems)
            {
                // build preview item list
                MovieStudio.Interop.ItemData.VideoItemData vitem = itemData as MovieStudio.Interop.ItemData.VideoItemData;
                if (vitem != null)
                {
                    // Video entries are looked up by URI, start time and duration; on a miss a new
                    // preview item is created and initialised synchronously.
                    VideoPreviewItem mpi = VideoPreviewItemCache.Instance.GetCachedItem(vitem.URI,
                            vitem.VideoStartTime, vitem.Duration);
                    if (mpi == null)
                    {
                        mpi = new VideoPreviewItem(vitem.URI);
                        mpi.EnsureItemInitializedNoProgress();
                    }
                    VideoItemList.Add(mpi);
                }
                else
                {
                    MovieStudio.Interop.ItemData.PictureItemData pitem = itemData as MovieStudio.Interop.ItemData.PictureItemData;
                    if (pitem != null)
                    {
                        // Pictures are looked up with -1 for both start and duration.
                        VideoPreviewItem mpi = VideoPreviewItemCache.Instance.GetCachedItem(pitem.URI, -1, -1);
                        if (mpi == null)
                        {
                            mpi = new VideoPreviewItem(pitem.URI);
                            mpi.EnsureItemInitializedNoProgress();
                        }
                        VideoItemList.Add(mpi);
                    }
                    else
                    {
                        MovieStudio.Interop.ItemData.AudioItemData aitem = itemData as MovieStudio.Interop.ItemData.AudioItemData;
                        if (aitem != null)
                        {
                            // Audio entries are looked up by URI only, with the same creation on a
                            // cache miss.
                            AudioPreviewItem api = VideoPreviewItemCache.Instance.GetCachedAudioItem(aitem. URI);
                            if (api == null)
                            {
                                api = new AudioPreviewItem(aitem.URI);
                                api.EnsureItemInitializedNoProgress();
                            }

                            AudioItemList.Add(api);
                        }
                    }
                }
            }
            MainWindow.Instance.Settings =
                utils.GetOptimalSettings(VideoItemList.ToArray(), AudioItemList.ToArray());
        }


        #endregion



        #region dragDrop

        void m_timelinePanel_OnItemsChanged(object sender, EventArgs e)
        {
            // Changes made by Undo or Redo are not pushed, otherwise restoring a state would erase
            // the redo branch.
            if (!m_bInUndoRedoAction)
            {
                pushState();
            }

            // Since a push leaves the stack non-empty, any change, including an undo, sets the
            // flag true; it is false only with an empty stack and an empty timeline.
            m_bHasUsavedChanges = (m_aUndoStack.Count > 0 || m_timelinePanel.GetItemCount() > 0);
            updateDisplaySettings();
        }
        #endregion



        #region messages


        /// <summary>
        /// When the editor is opened the controls of this page should be disabled. 
        /// </summary>
        public void ShowEditorPanel()
        {
            // While the editor is open, all navigation buttons are disabled, the timeline ignores
            // mouse input and clicks anywhere in the main window are watched. Each call adds one
            // subscription, which one HideEditorPanel call removes.
            Wizard.NavigationControl.PreviousButtonEnabled = false;
            Wizard.NavigationControl.NextButtonEnabled = false;
            Wizard.NavigationControl.AbortButtonEnabled = false;
            Wizard.NavigationControl.HelpButtonEnabled = false;


            MainWindow.Instance.HandleOnPreviewMouseDown += handleMainWindowOnPreviewMouseDown;
            ((UIElement)m_timelinePanel).IsHitTestVisible = false;

            this.BeginStoryboard(this.Resources["ShowEditorPanel"] as Storyboard);
        }

        public void HideEditorPanel()
        {
            // Previous and Next are re-enabled only when the wizard has a page in that direction.
            Wizard.NavigationControl.PreviousButtonEnabled = (Prev != null);
            Wizard.NavigationControl.NextButtonEnabled = (Next != null);
            Wizard.NavigationControl.AbortButtonEnabled = true;
            Wizard.NavigationControl.HelpButtonEnabled = true;

            MainWindow.Instance.HandleOnPreviewMouseDown -= handleMainWindowOnPreviewMouseDown;
            ((UIElement)m_timelinePanel).IsHitTestVisible = true;

            this.BeginStoryboard(this.Resources["HideEditorPanel"] as Storyboard);
        }

        private void handleMainWindowOnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click outside both the editor grid and the preview plays the highlight animation;
            // clicks inside either do nothing. A point counts as outside when a local coordinate
            // is negative or beyond the element's actual size.
            if (ItemEditorGrid.IsVisible)
            {
                Point thePoint = e.GetPosition(ItemEditorGrid);
                if (thePoint.X < 0 ||
                    thePoint.Y < 0 ||
                    thePoint.X > ItemEditorGrid.ActualWidth ||
                    thePoint.Y > ItemEditorGrid.ActualHeight)
                {
                    thePoint = e.GetPosition(Preview);
                    if (thePoint.X < 0 ||
                        thePoint.Y < 0 ||
                        thePoint.X > Preview.ActualWidth ||
                        thePoint.Y > Preview.ActualHeight)
                    {
                        this.BeginStoryboard(this.Resources["HighlightEditorPanel"] as Storyboard);
                    }
                }
            }
        }

        #endregion



        #region properties

        /// <summary>
        /// Gets/sets wizard object
        /// </summary>
        public IWizard Wizard
        {
            // Only a weak reference is kept, so the getter returns null once the wizard has been
            // collected.
            get { return m_wizard.Target as IWizard; }
            set { m_wizard = new WeakReference(value); }
        }

        /// <summary>
        /// Restore project state
        /// </summary>
        /// <param name="aItemDatas"></param>
        /// <param name="valueStore"></param>
        internal void LoadProject(List<MovieStudio.Interop.ItemData.ItemData> aItemDatas, Peru.ValueStore valueStore)
        {
            // The flag makes the next forward entry skip InitProjectState, so the loaded items are
            // not overwritten from m_data. The library is loaded only if it still exists.
            m_bProjectLoaded = true;
            if(m_MediaLibraryListBox != null)
                m_MediaLibraryListBox.LoadProject(aItemDatas, valueStore);

            m_timelinePanel.BeginUpdate();
            m_timelinePanel.RemoveAllItems(true);
            foreach (MovieStudio.Interop.ItemData.ItemData data in aItemDatas)
            {
                // The given objects themselves go into the timeline, unlike setState, which adds
                // clones.
                m_timelinePanel.AddItem(data, false);
            }
            m_timelinePanel.EndUpdate();

            // The undo history starts over with a single state holding the loaded items; anything
            // pushed while they were added is discarded by the Clear.
            m_aUndoStack.Clear();
            m_aUndoStackPosition = null;
            pushState();

            // store settings for preview engine so that it can do techical checks
            updateDisplaySettings();

            // The flag is cleared last, after pushState and updateDisplaySettings.
            m_bHasUsavedChanges = false;
        }

        /// <summary>
        /// Save project settings to the valueStore
        /// </summary>
        /// <param name="aItemDatas"></param>
        /// <param name="valueStore"></param>
        /// <returns></returns>
        internal void SaveProject(out List<MovieStudio.Interop.ItemData.ItemData> aItemDatas, 
            Peru.ValueStore valueStore, ProjectSaveType projectSaveType)
        {
            // The panel's item list goes back to the caller, and the library writes its own
            // settings into the value store.
            aItemDatas = m_timelinePanel.GetAllItems();
            m_MediaLibraryListBox.SaveProject(valueStore, projectSaveType);

            // An autosave leaves the flag set, as it does not write the user's project file. The
            // next OnItemsChanged sets the flag again, since the stack is non-empty after any push.
            if (projectSaveType != ProjectSaveType.st_AutoStore)
                m_bHasUsavedChanges = false;
        }

        public override string WizardTitle
        {
            get { return Lang._("MovieStudio.MainWindowUserControl.Title", "Create movie"); }
        }

        public override string WizardDescription
        {
            // The page shows no description under the title.
            get { return string.Empty; }
        }



        #endregion


        /// <summary>
        /// Are there unsaved changes?
        /// </summary>
        /// <returns></returns>
        public bool HasUnsavedChanges()
        {
            return m_bHasUsavedChanges;
        }

        #region easy access methods

        internal void StopPreview()
        {
            // Lets other classes stop playback without reaching into the preview control.
            Preview.Stop();
        }
        #endregion



        #region events

        private void playSkipCtrl_Clicked(object sender, PlaySkipControl.OnClickedEventArgs e)
        {
            // Skip clicks are ignored while the bridge forbids skipping; the four skip actions map
            // to one- and fifteen-frame skips, and other click actions are not handled here.
            if (m_bSkippingAllowed == false)
                return;

            switch (e.ClickAction)
            {
                case PlaySkipControl.ClickActions.Skip1_Backward:
                    m_timelinePanel.SkipTo(SkipPositions.Skip2Frame_Prev1, true);
                    break;

                case PlaySkipControl.ClickActions.Skip1_Forward:
                    m_timelinePanel.SkipTo(SkipPositions.Skip2Frame_Next1, true);
                    break;

                case PlaySkipControl.ClickActions.Skip15_Backward:
                    m_timelinePanel.SkipTo(SkipPositions.Skip2Frame_Prev15, true);
                    break;

                case PlaySkipControl.ClickActions.Skip15_Forward:
                    m_timelinePanel.SkipTo(SkipPositions.Skip2Frame_Next15, true);
                    break;
            }
        }

        private void Goto_Click(object sender, EventArgs e)
        {
            if (!m_bSkippingAllowed)
            {
                return;
            }
            // The time typed into the timestamp panel is passed to the timeline as is.
            double time = TimestampStackPanel.Timestamp;


            m_timelinePanel.GotoTime(time);

        }

        void m_TimelineBridge_OnSkippingAllowedChanged(bool bAllowed)
        {
            // Updated by the bridge; read by the skip and Goto buttons.
            m_bSkippingAllowed = bAllowed;
        }

        #region timelineuc ui events

        /// <summary>
        /// Adds the media files chosen by the user to the media library
        /// </summary>
        /// <param name="sender">The add files button</param>
        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            // Several existing files can be picked. The dialog opens in the last multimedia folder
            // stored under the registry key, with the user's video folder as the fallback.
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Multiselect = true;
            ofd.CheckFileExists = true;

  
            String sFolder = MainWindow.Instance.LoadLastFolder(
                GlobalDefines.REG_LAST_FOLDER_OPENMULTIMEDIA,
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
            if (Peru.System.FileExists(Peru.Pathes.NativePathToUri(sFolder)))
                ofd.InitialDirectory = sFolder;

            // The filter string is built for audio, picture and movie types in this order.
            Filetypes[] filetypeOder = {
                Filetypes.ftAudio, Filetypes.ftPicture, Filetypes.ftMovie};

            ofd.Filter = utils.GetFilterStringForFileTypes(filetypeOder);
            ofd.FilterIndex = 0;
          
            if (ofd.ShowDialog() == true)
            {
                if (ofd.FileNames.Count() > 0)
                {
                    // The first selected path is stored under the last-folder key for the next
                    // dialog.
                    MainWindow.Instance.StoreLastFolder(GlobalDefines.REG_LAST_FOLDER_OPENMULTIMEDIA,
                        ofd.FileNames[0]);
                }
                // add using a stringlist. 
                System.Collections.Specialized.StringCollection strings =
                    new StringCollection();
                strings.AddRange(ofd.FileNames);
                // The chosen paths go to the library as one string collection.
                m_MediaLibraryListBox.addFilesByStringUriList(strings);
            }
        }

        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            // The toolbar buttons call Undo and Redo directly, whereas Ctrl+Z and Ctrl+Y go
            // through the main window's command handling.
            Redo();
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            Undo();
        }

        #endregion

        #region timelinehandler ui events

        private void AddTrackButton_Click(object sender, RoutedEventArgs e)
        {
            // The panel decides what kind of track is added.
            m_timelinePanel.AddTrack();
        }

        #endregion


        #endregion

        private void GotoExpertButton_Click(object sender, RoutedEventArgs e)
        {
            log.Info("switching to expert mode");
            // The main window performs the switch; this page only requests it.
            MainWindow.Instance.SwitchToExpertMode();
        }

        private void Preview_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The preview control columns copy the widths of the main column grid only while its
            // second column is wider than 600 px; below that they keep their last widths.
            if (colGrid.ColumnDefinitions[1].ActualWidth > 600)
            {
                PreviewControlsGrid.ColumnDefinitions[0].Width = colGrid.ColumnDefinitions[0].Width;
                PreviewControlsGrid.ColumnDefinitions[1].Width = colGrid.ColumnDefinitions[1].Width;
            }
        }


    }
}
