/*
 * Runs a modal dialog that cuts several clips out of one video. HandleShowModal clones the passed
 * item and loads it into the preview player. It builds a bridge that ties the cutting timeline to
 * the preview, play/skip, volume and zoom controls, wires the timeline events and then shows the
 * window. Each add-cut click stores the timeline's current start time and length as a preview item
 * in the library list box, which is created in the Loaded handler. If the dialog closes with a
 * true result, those items are transferred into the caller's preview list, and then the player,
 * bridge and list box are released.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MovieStudio.Classes;
using System.Windows.Threading;
using MovieStudio.Interop.ItemData;
using MovieStudio.Dialogs;
using MovieStudio.Controls;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.TimelinePanel;
using Ash_Lang2.Interop;
using System.Windows.Resources;
using System.Windows.Media.Animation;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for ItemMultipleCuttingDialog.xaml
    /// </summary>
    public partial class ItemMultipleCuttingDialog : BaseWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Cloned copy of the item passed to HandleShowModal; the preview, timeline, bridge and
        /// every added cut use this copy rather than the caller's object.
        /// </summary>
        private MovieStudio.Interop.ItemData.VideoItemData m_BaseItem;
        /// <summary>
        /// Holds the cut clips the user adds; created in the Loaded handler, then disposed and set
        /// to null at the end of HandleShowModal.
        /// </summary>
        private MovieStudio.Classes.AccordionItems.MultipleCuttingLibraryListbox m_LibraryListBox;
        /// <summary>
        /// Connects the timeline with the preview and control widgets; created per HandleShowModal
        /// call and has its events released after the dialog closes.
        /// </summary>
        private MovieStudio.Classes.TimelineBridges.TimelinePreviewCuttingBridge m_TimelineBridge;
        /// <summary>
        /// Cached from OnCuttingEnabledChanged so the two read-only properties below can be bound
        /// and refreshed through PropertyChanged.
        /// </summary>
        private bool m_bStartCutMoveIsPossible;
        private bool m_bEndCutMoveIsPossible; 

        /// <summary>
        /// Sets only the BaseWindow chrome (movable top area, resizing, border size); the setup
        /// that needs the XAML controls runs in the Loaded handler.
        /// </summary>
        public ItemMultipleCuttingDialog(string sHelpTopic)
        {          	
            InitializeComponent();
            HelpTopic   = sHelpTopic;
           
            TopMovableArea = 50;
            Resizable = true;
            ResizeBorderSize = 8;
            this.Loaded += new RoutedEventHandler(ItemMultipleCuttingDialog_Loaded);

        }

        /// <summary>
        /// Builds the library list box that btnAddCut_Click and HandleShowModal rely on, hooks view
        /// switching, and starts the list in the detailed style.
        /// </summary>
        void ItemMultipleCuttingDialog_Loaded(object sender, RoutedEventArgs e)
        {
            title.Data.CloseButtonVisibility = Visibility.Visible;
            title.OnCloseClicked += new WizardTitle.OnCloseClickedHandler(HandleOnCloseClicked);
            title.Data.Title = Lang._("MovieStudio.ExtractVideoClips.Header.Title", "Extract video clips");
            title.Data.Description = Lang._("MovieStudio.ItemMultipleCuttingDialog.Header.Description", "Please select the start and end of your clips by dragging the markings");
            CuttingTimelinePanel.ZoomToFit(1.0);
            TimestampStackPanel.Label = "";
            TimestampStackPanel.GotoButtonToolTip = Lang._("MovieStudio.ItemSplittingDialog.SkipToTime", "Skip to timestamp");
            m_LibraryListBox = new MultipleCuttingLibraryListbox(ContentListbox, HelperOverlay);
            m_LibraryListBox.OnItemAction +=new Classes.AccordionItems.ItemActionHandler(m_LibraryListBox_OnItemAction);
            ListBoxViewSwitch.OnViewStyleChanged += new ViewSelectorControl.ViewChangedHandler(OnViewChanged);
            updateFileListboxStyle(ContentListbox, ViewSelectorControl.ViewStyle.vs_detailed);
         }    
        
        //-----------------------------------------------------------------------
        public bool HandleShowModal( Interop.ItemData.ItemData _itemData, IPreviewItemList previewList)
        {
            // The `as` cast yields null when the clone is not a VideoItemData; the dialog then
            // returns false without ever being shown.
            m_BaseItem = _itemData.Clone(true) as VideoItemData;

            if (m_BaseItem == null)
            {
                return false;
            }
            
            // The preview loads the clone's URI together with the main window's skin and effect
            // folders before the bridge and the timeline receive the item.
            VideoPreview.Init(m_BaseItem.URI, MainWindow.Instance.GetPreviewSkinPathUri(), MainWindow.Instance.GetEffectsPrimaryFolder(), MainWindow.Instance.GetEffectsSecondaryFolder());
             m_TimelineBridge = new MovieStudio.Classes.TimelineBridges.TimelinePreviewCuttingBridge(m_BaseItem, CuttingTimelinePanel, VideoPreview, playSkipCtrl, volumeSlider, zoomSlider); //Bridge

            // The multiple-cuts mode is set before the item is placed on the timeline, positioned
            // at the clone's VideoStartTime.
            CuttingTimelinePanel.SetMode(AdvCuttingTimelinePanel.CuttingMode.md_MultipleCuts);
            CuttingTimelinePanel.SetItem(TimelineItemFactory.CreateItemFromItemData(m_BaseItem, false), m_BaseItem.VideoStartTime);
            CuttingTimelinePanel.OnSkipToTime += new EventHandler<TimelinePanel.Events.SkipToTimeEventArgs>(cuttingTimelinePanel_OnSkipToTime);
            CuttingTimelinePanel.OnCursorPositionChanged += new EventHandler<TimelinePanel.Events.CuttingPositionChangedEventArgs>(cuttingTimelinePanel_OnCursorPositionChanged);
            CuttingTimelinePanel.OnSelectedControlChanged += new EventHandler<TimelinePanel.Events.SelectedCutControlChangedEventArgs>(CuttingTimelinePanel_OnSelectedControlChanged);
            CuttingTimelinePanel.OnCuttingControlEnabledChanged += new EventHandler<TimelinePanel.Events.CuttingEnabledChangedEventArgs>(CuttingTimelinePanel_OnCuttingEnabledChanged);

            InitShortCuts();

            // Opens the dialog over the main window at 800x600; the code below reads DialogResult,
            // so it runs after the window has closed.
            ShowModalFitToParent(MainWindow.Instance, new Size(800, 600));
            VideoPreview.Stop();

            // DialogResult is a nullable bool, so only an explicit true transfers the cuts; false
            // or null discards them.
            if (DialogResult == true)
            {
                m_LibraryListBox.transferItems(previewList, "MultipleCuttingDialog", true);
            }
            // Removing with a new delegate instance works because C# delegates compare equal by
            // target and method, so this detaches the handler added in Loaded.
            title.OnCloseClicked -= new WizardTitle.OnCloseClickedHandler(HandleOnCloseClicked);
            VideoPreview.Deinit();
            m_TimelineBridge.ReleaseEvents();
            m_TimelineBridge = null;
            // Guarded because the list box exists only if the Loaded handler ran.
            if (m_LibraryListBox != null)
                m_LibraryListBox.Dispose();
            m_LibraryListBox = null;
            return DialogResult == true;
        }

        private void OnViewChanged(ViewSelectorControl.ViewStyle viewStyle)
        {
            updateFileListboxStyle(ContentListbox, viewStyle);
        }

        /// <summary>
        /// Picks the item template and panel template resource names for the view style;
        /// FindResource throws if either resource is missing.
        /// </summary>
        private void updateFileListboxStyle(System.Windows.Controls.ListBox listBox, ViewSelectorControl.ViewStyle viewStyle)
        {
            string sItemTEmplateName  = ViewSelectorControl.ViewStyleToStyleName(viewStyle);
            string sPanelTEmplateName = ViewSelectorControl.ViewStyleToPanelStyleName(viewStyle);
            listBox.ItemTemplate = (DataTemplate)this.FindResource(sItemTEmplateName);
            listBox.ItemsPanel = (ItemsPanelTemplate)this.FindResource(sPanelTEmplateName);
            listBox.UpdateLayout();
        }   

        /// <summary>
        /// Adds one cut from the start marker to the end marker; for example, a start of 12 and an
        /// end of 20.5 give a length of 8.5.
        /// </summary>
        private void btnAddCut_Click(object sender, RoutedEventArgs e)
        {
            m_LibraryListBox.createAndAddUriBasedPreviewItem(
                m_BaseItem.URI,
                CuttingTimelinePanel.VideoStartTime,
                CuttingTimelinePanel.VideoEndTime - CuttingTimelinePanel.VideoStartTime);
        }

        /// <summary>
        /// The start button passes true and the end button passes false to the same panel method.
        /// </summary>
        private void MoveToStart_Click(object sender, RoutedEventArgs e)
        {
            CuttingTimelinePanel.MoveCutToCursor(true);
        }

        private void MoveToEnd_Click(object sender, RoutedEventArgs e)
        {
            CuttingTimelinePanel.MoveCutToCursor(false);
        }

        public bool StartMoveCuttingEnabled
        {
            get
            {
                return m_bStartCutMoveIsPossible;
            }
        }

        public bool EndMoveCuttingEnabled
        {
            get { return m_bEndCutMoveIsPossible; }
        }

        /// <summary>
        /// Both properties are notified together so controls bound to them re-evaluate their
        /// enabled state.
        /// </summary>
        void CuttingTimelinePanel_OnCuttingEnabledChanged(object sender, TimelinePanel.Events.CuttingEnabledChangedEventArgs e)
        {
            m_bStartCutMoveIsPossible = e.StartCursorEnabled;
            m_bEndCutMoveIsPossible = e.EndCursorEnabled;
            firePropertyChanged("StartMoveCuttingEnabled");
            firePropertyChanged("EndMoveCuttingEnabled");
        }

        void CuttingTimelinePanel_OnSelectedControlChanged(object sender, TimelinePanel.Events.SelectedCutControlChangedEventArgs e)
        {
            this.TimestampStackPanel.HandleUpdateTimes(e.Time, false);
        }

        /// <summary>
        /// Each gesture maps to the command string that doExecuteShortCut switches on; the third
        /// argument is left empty.
        /// </summary>
        private void InitShortCuts()
        {
            AddShortCut(new KeyGesture(Key.Right), "Right", "");
            AddShortCut(new KeyGesture(Key.Left), "Left", "");
            AddShortCut(new KeyGesture(Key.Space), "Space", "");
            AddShortCut(new KeyGesture(Key.Up), "Up", "");
            AddShortCut(new KeyGesture(Key.Down), "Down", "");
            AddShortCut(new KeyGesture(Key.NumPad1), "NumPad1", "");
            AddShortCut(new KeyGesture(Key.NumPad3), "NumPad3", "");
            AddShortCut(new KeyGesture(Key.NumPad4), "NumPad4", "");
            AddShortCut(new KeyGesture(Key.NumPad6), "NumPad6", "");
            AddShortCut(new KeyGesture(Key.NumPad7), "NumPad7", "");
            AddShortCut(new KeyGesture(Key.NumPad9), "NumPad9", "");
            AddShortCut(new KeyGesture(Key.Tab), "Tab", "");
        }

        /// <summary>
        /// Returns true when a command is handled and hands unknown commands to the base class.
        /// Arrow keys step frames through the bridge (Right/Left ±1, Up/Down ±15). Numpad keys step
        /// seconds (1/3 ±1, 4/6 ±15, 7/9 ±60). Tab cycles the timeline cursor, and Space emulates
        /// the play/pause button.
        /// </summary>
        protected override bool doExecuteShortCut(string sCommand)
        {
            switch (sCommand)
            {
                case "Right":
                    m_TimelineBridge.SkipXFrames(1);
                    break;
                case "Left":
                    m_TimelineBridge.SkipXFrames(-1);
                    break;
                case "Tab" :
                    CuttingTimelinePanel.SelectNextCursor();
                    break;

                case "Space":
                    playSkipCtrl.EmulateClick(Controls.PlaySkipControl.ClickActions.PlayPause);
                    break;

                case "Up":
                    m_TimelineBridge.SkipXFrames(15);
                    break;

                case "Down":
                    m_TimelineBridge.SkipXFrames(-15);
                    break;

                case "NumPad1":
                    m_TimelineBridge.SkipXSeconds(-1);
                    break;

                case "NumPad3":
                    m_TimelineBridge.SkipXSeconds(1);
                    break;

                case "NumPad4":
                    m_TimelineBridge.SkipXSeconds(-15);
                    break;

                case "NumPad6":
                    m_TimelineBridge.SkipXSeconds(15);
                    break;

                case "NumPad7":
                    m_TimelineBridge.SkipXSeconds(-60);
                    break;

                case "NumPad9":
                    m_TimelineBridge.SkipXSeconds(60);
                    break;

                default:
                    return base.doExecuteShortCut(sCommand);
            }
            return true;
        }

        /// <summary>
        /// Skip buttons call the timeline panel directly, with true as the second argument, rather
        /// than going through the bridge; other actions, including play/pause, are ignored here.
        /// </summary>
        private void playSkipCtrl_Clicked(object sender, Controls.PlaySkipControl.OnClickedEventArgs e)
        {
            switch (e.ClickAction)
            {
                case Controls.PlaySkipControl.ClickActions.Skip1_Backward:
                    CuttingTimelinePanel.SkipXFrames(-1, true);
                    break;
                case Controls.PlaySkipControl.ClickActions.Skip1_Forward:
                    CuttingTimelinePanel.SkipXFrames(1, true);
                    break;
                case Controls.PlaySkipControl.ClickActions.Skip15_Backward:
                    CuttingTimelinePanel.SkipXFrames(-15, true);
                    break;
                case Controls.PlaySkipControl.ClickActions.Skip15_Forward:
                    CuttingTimelinePanel.SkipXFrames(15, true);
                    break;
                default:
                    break;
            }
        }

        private void Goto_Click(object sender, EventArgs e)
        {
            // Jumps the timeline to the value typed into the timestamp panel.
            double timestamp = TimestampStackPanel.Timestamp;
            CuttingTimelinePanel.GotoTime(timestamp);                
        }

        private void cuttingTimelinePanel_OnSkipToTime(object sender, MovieStudio.TimelinePanel.Events.SkipToTimeEventArgs e)
        {
            this.TimestampStackPanel.HandleUpdateTimes(e.Time, false);
        }

        /// <summary>
        /// Copies nothing; raises PropertyChanged only when at least one handler is attached.
        /// </summary>
        private void firePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Besides the timestamp, the play/pause button is enabled or disabled according to whether
        /// playback is possible at the new position.
        /// </summary>
        void cuttingTimelinePanel_OnCursorPositionChanged(object sender, TimelinePanel.Events.CuttingPositionChangedEventArgs e)
        {
            this.TimestampStackPanel.HandleUpdateTimes(e.Position, false);
            playSkipCtrl.SetPlayPauseEnabled(e.CanPlay);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Below 780 pixels the play control is shifted left by the shortfall, so a width of
            // 700 gives a translation of -80; the label is shown only from 820 pixels.
            if (e.NewSize.Width < 780)
                playSkipCtrl.RenderTransform = new TranslateTransform(e.NewSize.Width - 780, 0);
            else
                playSkipCtrl.RenderTransform = new TranslateTransform(0, 0);

            this.TimestampStackPanel.DisplayLabel = e.NewSize.Width >= 820;
        }

        private void m_LibraryListBox_OnItemAction(Classes.TransferItems.TransferObject ddo, MainCommands command)
        {
            // Objects from which TimelineItemFactory cannot build a timeline item are ignored
            // before the command is examined.
            if (TimelineItemFactory.CreateItemFromTransferredObject(ddo) == null)
            {
                return;
            }

            // Each listed command only reaches break, so none of them triggers an action here.
            switch (command)
            {
                case MainCommands.itemstartend:
                case MainCommands.itemcutcommercials:
                case MainCommands.itemmultiplecuttingtool:
                case MainCommands.itemNormalizeAudio:
                case MainCommands.itemchangepicturedlg:
                case MainCommands.itemchangeVideoClipImportDurationDlg:
                case MainCommands.itemDuplicate:
                    break;

            }
        }       
    }
}
