/*
 * A wizard page where the user marks portions to remove from one source video. OnEntered loads the
 * stored visible range and cuts into the timeline panel, adding default cuts when nothing was set.
 * Each cuttings-changed event stores a snapshot of all cut times in an undo history, and Undo/Redo
 * move a position through that history. Leaving forward copies the panel back into m_data and
 * turns the gaps between cuts into back-to-back video segments with audio fades for the output
 * page. m_bInUndoRedoAction stops the page's own panel rewrites from being recorded as user edits.
 */
namespace MovieStudio.CutCommercial
{
    using System.Collections.Generic;
    using System.Windows.Controls;
    using Ash_Lang2.Interop;
    using Classes;
    using MovieStudio.Classes;
    using Common.Logging.Classes;
    using Common.Logging.Interfaces;
    using Common.Wizard;
    using Common.Wizard.Interfaces;
    using Controls;
    using Interfaces;
    using Interop.ItemData;
    using Peru;
    using Properties;
    using System.Windows;
    using System.Windows.Input;
    using System;
    using System.Linq;
    using TimelinePanel;

    public partial class DoCommercialCutsPage : BaseWizardPage
    {
        /// <summary>
        /// Holds the source file, its duration, the visible start and end times and the cut list;
        /// UpdateInternalData rewrites it from the panel, and OnLeave cleans it when going back.
        /// </summary>
        private CutCommercialsPageData m_data;
        private Output.Classes.OutputPageData m_outputPageData;
        /// <summary>
        /// Held weakly, so the page does not keep the wizard alive; OnEntered calls Wizard, so it
        /// must be set before the page is entered.
        /// </summary>
        private WeakReference m_wizard;
        private bool m_bHasUnsavedData;
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Set while the page itself changes the panel (loading, restoring a snapshot, clearing),
        /// so pushState ignores the change events this causes.
        /// </summary>
        private bool m_bInUndoRedoAction;
        /// <summary>
        /// Points at the snapshot currently shown in the panel; entries after it are the states
        /// Redo can reach.
        /// </summary>
        private LinkedListNode<double[]> m_aUndoStackPosition;
        /// <summary>
        /// Each entry is the full array of cut times from GetAllCutTimes, oldest first, capped at
        /// GlobalDefines.MaximalUndoStackSize entries.
        /// </summary>
        private LinkedList<double[]> m_aUndoStack;
        private string m_sHelpTopic;

        public DoCommercialCutsPage(CutCommercialsPageData data, Output.Classes.OutputPageData outputPageData, MovieStudio.Controls.WizardTitle.WizardTitleData wizardTitleData, string sHelpTopic)
            : base(wizardTitleData)
        {
            this.InitializeComponent();

            m_sHelpTopic = sHelpTopic;
            m_aUndoStack = new LinkedList<double[]>();
            m_bInUndoRedoAction = false;
            this.m_data = data;
            this.m_outputPageData = outputPageData;
            m_bHasUnsavedData = false;

            // These handlers are removed again in CleanUp.
            cuttingControl.OnCuttingsChanged += new EventHandler(cuttingControl_OnCuttingsChanged);
            cuttingControl.OnRedoButtonClicked += new EventHandler(cuttingControl_RedoButtonClicked);
            cuttingControl.OnUndoButtonClicked += new EventHandler(cuttingControl_UndoButtonClicked);
        }

        public override BaseWizardPage CleanUp()
        {
            // need to do this inside GUI thread to prevent null reference exception inside TimelineScrollViewer
            this.Dispatcher.BeginInvoke(new global::System.Action(() =>
              {
                  // Removing with a new delegate works because delegates with the same target and
                  // method compare equal.
                  cuttingControl.OnCuttingsChanged -= new EventHandler(cuttingControl_OnCuttingsChanged);
                  cuttingControl.OnRedoButtonClicked -= new EventHandler(cuttingControl_RedoButtonClicked);
                  cuttingControl.OnUndoButtonClicked -= new EventHandler(cuttingControl_UndoButtonClicked);

                  cuttingControl.RemoveShortCuts();

                  StopPreview();
                  m_aUndoStack.Clear();
                  m_aUndoStackPosition = null;
              }));

            m_data = null;
            this.m_outputPageData = null;

            return base.CleanUp();
        }

        public override bool CanLeavePage(bool nextPage)
        {
            if (nextPage)
            {
                // Copies the panel into m_data and rebuilds the output item data, without logging
                // and without clearing the unsaved flag.
                UpdateInternalData(false, false);

                // Starts at MaxValue, so when no segments are produced the minimum stays huge and
                // the check below lets the user continue.
                double minPartDuration = double.MaxValue;
                List<ItemData> cutCommercialItemDatas = createCutCommercialItemDatasFromCuttings();
                foreach (ItemData id in cutCommercialItemDatas)
                    minPartDuration = Math.Min(id.Duration, minPartDuration);
                // Segments of 0.25 s or less are already dropped when the item data is built, so
                // only a kept part between 0.25 and 0.5 s triggers this warning.
                if (Math.Abs(minPartDuration) < 0.5)
                {
                    // sometimes the item data durations are zero - handled here instead of forbidding such inputs as it doesn't confuse the user.
                    var caption = Lang._("MovieStudio.CutCommercial.DoCommercialCutspage.tooshort.caption", "Movie too short");
                    MovieStudio.Dialogs.MessageDialog.Show(Lang._("MovieStudio.CutCommercial.DoCommercialCutspage.tooshort.message", "Some parts of the movie are too short. Please correct your cuts to continue."), caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }
            else // aborting process
            {
                var caption = Lang._("MovieStudio.CutCommercialsWizard.Abort.Title", "Abort the process?");
                // Anything but Yes keeps the user on the page.
                if ((MovieStudio.Dialogs.MessageDialog.Show(Lang._("MovieStudio.CutCommercialsWizard.AbortWithUnsavedData.Message", "Abort the process and go back to the start page? Any unsaved data will be lost."), caption, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes))
                    return false;
            }

            // Reached after a valid forward move or a confirmed abort; clears any cursor override
            // and stops playback before the page changes.
            Mouse.OverrideCursor = null;
            cuttingControl.Stop();
            return true;
        }

        public override string HelpTopic
        {
            get { return m_sHelpTopic; }
        }

        public override void OnEnter(bool nextPage)
        {
            base.OnEnter(nextPage);
            // Shortcuts are installed on every entry and removed in OnLeave and CleanUp.
            cuttingControl.InitShortCuts();
        }

        public IWizard Wizard
        {
            get { return (IWizard)m_wizard.Target; }
            set { m_wizard = new WeakReference(value); }
        }

        public override bool DisplayDescription
        {
            get { return true; }
        }

        public override void OnEntered(bool nextPage)
        {
            // Autosave is allowed only while this page is shown; OnLeave turns it off again.
            MainWindow.Instance.AutoSaveAllowed = true;
            Wizard.ShowNavigationControl(true);

            // The panel is rebuilt only when arriving forward; coming back from a later page keeps
            // the panel as it was.
            if (nextPage)
            {
                VideoItemData videoItemData = new VideoItemData();
                videoItemData.Init(m_data.SourceFilename, m_data.SourceDuration);

                // Suppresses snapshots during loading; the history is started afresh once the
                // panel is complete.
                m_bInUndoRedoAction = true;
                cuttingControl.cuttingTimelinePanel.BeginUpdate();
                cuttingControl.Init(videoItemData, true); // update cutting control menu states (zoom buttons, etc).

                cuttingControl.cuttingTimelinePanel.ClearCuts();
                cuttingControl.cuttingTimelinePanel.VideoSourceDuration = m_data.SourceDuration;
                cuttingControl.cuttingTimelinePanel.VideoStartTime = m_data.VideoStartTime;
                // An end time below 0.01 s is treated as not set, so the whole source duration is
                // shown.
                if (Math.Abs(m_data.VideoEndTime) < 0.01)
                    cuttingControl.cuttingTimelinePanel.VideoEndTime = m_data.SourceDuration;
                else
                    cuttingControl.cuttingTimelinePanel.VideoEndTime = m_data.VideoEndTime;

                for (var i = 0; i < m_data.Cuttings.Count; i++)
                    cuttingControl.cuttingTimelinePanel.AddCut(m_data.Cuttings[i]);

                // add default cuttings on start if no valid data has been set yet
                if (Math.Abs(cuttingControl.cuttingTimelinePanel.VideoStartTime) < 0.001 && Math.Abs(cuttingControl.cuttingTimelinePanel.VideoEndTime - m_data.SourceDuration) < 0.001
                    && m_data.Cuttings.Count == 0)
                    addDefaultCuts();

                // Overlay counts and overlays are brought in line with the loaded cuts before
                // EndUpdate.
                cuttingControl.cuttingTimelinePanel.CorrectControlOverlayCounts();
                cuttingControl.cuttingTimelinePanel.UpdateOverlays();
                cuttingControl.cuttingTimelinePanel.EndUpdate();

                cuttingControl.cuttingTimelinePanel.ZoomToFit(1.0);

                m_bInUndoRedoAction = false;
                m_aUndoStack.Clear();
                // With the list just cleared, Last and the position are both null, so pushState
                // removes nothing and stores the loaded state as the single base entry that Undo
                // cannot go past.
                m_aUndoStackPosition = null;
                m_aUndoStackPosition = m_aUndoStack.First;
                pushState();
            }
        }

        private void cuttingControl_RedoButtonClicked(object sender, EventArgs e)
        {
            this.HandleMainCommand(MovieStudio.Classes.MainCommands.redo);
        }

        private void cuttingControl_UndoButtonClicked(object sender, EventArgs e)
        {
            this.HandleMainCommand(MovieStudio.Classes.MainCommands.undo);
        }

        private void cuttingControl_OnCuttingsChanged(object sender, EventArgs e)
        {
            m_bHasUnsavedData = true;
            pushState();
        }

        /// <summary>
        /// Drops every entry after the current position, appends the current cut times, trims the
        /// oldest entries beyond the cap and points the position at the new entry. For example,
        /// with [A, B, C] and the position at A after two undos, a new edit D leaves [A, D].
        /// </summary>
        public void pushState()
        {
            if (m_bInUndoRedoAction)
                return;

            while (m_aUndoStack.Last != m_aUndoStackPosition)
                m_aUndoStack.RemoveLast();

            var newUndoEntry = cuttingControl.cuttingTimelinePanel.GetAllCutTimes();
            m_aUndoStack.AddLast(newUndoEntry.ToArray());
            while (m_aUndoStack.Count > GlobalDefines.MaximalUndoStackSize)
                m_aUndoStack.RemoveFirst();
            m_aUndoStackPosition = m_aUndoStack.Last;
        }

        /// <summary>
        /// Does nothing when the history is empty or the position is already at the newest entry.
        /// </summary>
        public void Redo()
        {
            if (m_aUndoStack.Count == 0)
                return;
            if (m_aUndoStackPosition.Next == null)
                return;
            m_aUndoStackPosition = m_aUndoStackPosition.Next;
            setState(m_aUndoStackPosition.Value, false);
        }

        /// <summary>
        /// Does nothing when the history is empty or the position is at the first entry, so the
        /// state stored on entry is the earliest one reachable.
        /// </summary>
        public void Undo()
        {
            if (m_aUndoStack.Count == 0)
                return;
            if (m_aUndoStackPosition.Previous == null)
                return;
            m_aUndoStackPosition = m_aUndoStackPosition.Previous;
            setState(m_aUndoStackPosition.Value, false);
        }

        /// <summary>
        /// Restores a snapshot inside BeginUpdate/EndUpdate with the guard flag set, so the restore
        /// is not itself pushed as a new entry that would discard the redo states.
        /// </summary>
        private void setState(double[] state, bool bResetToAutoScale)
        {
            m_bInUndoRedoAction = true;
            cuttingControl.cuttingTimelinePanel.BeginUpdate();

            cuttingControl.cuttingTimelinePanel.SetCutTimeList(state, false);
            cuttingControl.cuttingTimelinePanel.EndUpdate();
            m_bInUndoRedoAction = false;
            // Moves the cursor 0.01 s past its current position after the cut times have been
            // replaced.
            cuttingControl.cuttingTimelinePanel.SetCursorPosition(cuttingControl.cuttingTimelinePanel.GetCursorPosition() + 0.01, true);
        }

        /// <summary>
        /// Only undo and redo are handled; other commands are ignored.
        /// </summary>
        public void HandleMainCommand(MovieStudio.Classes.MainCommands command)
        {
            switch (command)
            {
                case MovieStudio.Classes.MainCommands.undo:
                    this.Undo();
                    break;
                case MovieStudio.Classes.MainCommands.redo:
                    this.Redo();
                    break;
            }
        }

        protected override void doInitShortCuts()
        {
            AddShortCut(new KeyGesture(Key.Z, ModifierKeys.Control), "Undo");
            AddShortCut(new KeyGesture(Key.Y, ModifierKeys.Control), "Redo");
        }

        /// <summary>
        /// Returns true when this page handled the command; null and unknown commands go to the
        /// base class.
        /// </summary>
        protected override bool doExecuteShortCut(string sCommand)
        {
            if (sCommand == null)
                return base.doExecuteShortCut(sCommand);

            switch (sCommand)
            {
                case "Redo": Redo(); break;
                case "Undo": Undo(); break;
                default: return base.doExecuteShortCut(sCommand);
            }

            return true;
        }

        /// <summary>
        /// Trims 1/20 of the duration from each end and places cuts 2/15 of the duration wide,
        /// centred at equal fractions of the video. For 90 min (5400 s) the visible range is 270 to
        /// 5130 s, and the over-60-min branch adds cuts 1440 to 2160 s and 3240 to 3960 s. Videos
        /// of 20 min or less get only the trimmed ends.
        /// </summary>
        private void addDefaultCuts()
        {
            log.Info("Adding default cuts");
            // change visible values
            var defaultCuttingRange = m_data.SourceDuration / 20.0;
            cuttingControl.cuttingTimelinePanel.VideoStartTime = defaultCuttingRange;
            cuttingControl.cuttingTimelinePanel.VideoEndTime = m_data.SourceDuration - defaultCuttingRange;

            double defaultFirstCutting = m_data.SourceDuration / 15.0;

            // Three cuts centred at quarters of the duration.
            if (m_data.SourceDuration > 120.0 * 60.0) // bigger than 120 min -> 4 cuttings
            {
                log.Info("Adding default cuts for video > 120min");
                for (var i = 1; i <= 3; i++)
                {
                    AdvCuttingTimelinePanel.Cutting newCutting = new AdvCuttingTimelinePanel.Cutting();
                    newCutting.fStartTime = m_data.SourceDuration * i / 4.0 - defaultFirstCutting;
                    newCutting.fEndTime = m_data.SourceDuration * i / 4.0 + defaultFirstCutting;
                    cuttingControl.cuttingTimelinePanel.AddCut(newCutting);
                }
            }
            else if (m_data.SourceDuration > 20.0 * 3 * 60.0) // bigger than 60 min -> 3 cuttings
            {
                log.Info("Adding default cuts for video > 60min");
                for (var i = 1; i <= 2; i++)
                {
                    AdvCuttingTimelinePanel.Cutting newCutting = new AdvCuttingTimelinePanel.Cutting();
                    newCutting.fStartTime = m_data.SourceDuration * i / 3.0 - defaultFirstCutting;
                    newCutting.fEndTime = m_data.SourceDuration * i / 3.0 + defaultFirstCutting;
                    cuttingControl.cuttingTimelinePanel.AddCut(newCutting);
                }
            }
            else if (m_data.SourceDuration > 20.0 * 60.0) // bigger than 20 min -> 1 cutting
            {
                log.Info("Adding default cuts for video > 20min");
                AdvCuttingTimelinePanel.Cutting newCutting = new AdvCuttingTimelinePanel.Cutting();
                newCutting.fStartTime = m_data.SourceDuration / 2.0 - defaultFirstCutting;
                newCutting.fEndTime = m_data.SourceDuration / 2.0 + defaultFirstCutting;
                cuttingControl.cuttingTimelinePanel.AddCut(newCutting);
            }
        }

        public void StopPreview()
        {
            // Does nothing when the control or its preview is absent.
            if (cuttingControl != null && cuttingControl.VideoPreview != null)
                cuttingControl.VideoPreview.Stop();
        }

        /// <summary>
        /// Going forward saves the panel with logging and logs each cut; going back empties the
        /// panel, cleans m_data and de-initialises the cutting control.
        /// </summary>
        public override void OnLeave(bool nextPage)
        {
            base.OnLeave(nextPage);
            MainWindow.Instance.AutoSaveAllowed = false;
            cuttingControl.RemoveShortCuts();

            if (nextPage)
                UpdateInternalData(false, true);

            if (nextPage)
                for (var i = 0; i < m_data.Cuttings.Count; i++)
                {
                    AdvCuttingTimelinePanel.Cutting thisCut = m_data.Cuttings[i];
                    log.Info("DoCommercialCutsPage - added cut: " + thisCut.fStartTime + " - " + thisCut.fEndTime);
                }

            if (!nextPage) // unload content
            {
                // Guard set so clearing the panel does not push a snapshot.
                m_bInUndoRedoAction = true;
                cuttingControl.cuttingTimelinePanel.ClearCuts();
                cuttingControl.cuttingTimelinePanel.RemoveAllItems();
                m_data.Clean();
                m_bInUndoRedoAction = false;
                cuttingControl.DeInit();
            }
        }

        /// <summary>
        /// Cuttings are rebuilt in the panel's index order, and the output page's ItemDatas list is
        /// replaced on every call.
        /// </summary>
        internal void UpdateInternalData(bool bResetUnsavedDataValue, bool bLogValues)
        {
            m_data.Cuttings.Clear();
            m_data.VideoStartTime = cuttingControl.cuttingTimelinePanel.VideoStartTime;
            m_data.VideoEndTime = cuttingControl.cuttingTimelinePanel.VideoEndTime;
            for (var i = 0; i < cuttingControl.cuttingTimelinePanel.CuttingCounts; i++)
                m_data.Cuttings.Add(cuttingControl.cuttingTimelinePanel.GetCut(i));

            if (bLogValues)
            {
                // Calls ToString on SourceFilename, so logging expects it to be set.
                log.Info("CutsPage movie: " + m_data.SourceFilename.ToString());
                log.Info("CutsPage movie Source duration: " + m_data.SourceDuration);
                log.Info("CutsPage VideoStartTime: " + m_data.VideoStartTime);
                log.Info("CutsPage VideoEndTime: " + m_data.VideoEndTime);
                for (var i = 0; i < m_data.Cuttings.Count; i++)
                {
                    log.Info("CutsPage - cutting " + i + " StartTime: " + m_data.Cuttings[i].fStartTime);
                    log.Info("CutsPage - cutting " + i + " EndTime: " + m_data.Cuttings[i].fEndTime);
                }
            }

            // update output page data
            m_outputPageData.ItemDatas = createCutCommercialItemDatasFromCuttings();

            if (bResetUnsavedDataValue)
                m_bHasUnsavedData = false;
        }

        /// <summary>
        /// Builds the parts that are kept, working through the cuts in stored order. Each part runs
        /// from the end of the previous cut (or VideoStartTime) to the start of the next cut, and
        /// the last part ends at VideoEndTime. For example, with a range of 10 to 100 s and cuts
        /// 30–40 and 60–70, the parts are 10–30, 40–60 and 70–100 s. Returns an empty list when no
        /// source file is set.
        /// </summary>
        private List<ItemData> createCutCommercialItemDatasFromCuttings()
        {
            List<ItemData> resultList = new List<ItemData>();

            if (m_data.SourceFilename == null)
                return resultList;

            double itemDataStartTime = 0.0;

            // getting C++ objects
            VideoItemData nextData = new VideoItemData();
            nextData.Init(m_data.SourceFilename, m_data.SourceDuration);
            // Parts are laid end to end on the output timeline, each starting at the previous
            // part's EndTime.
            nextData.StartTime = itemDataStartTime;
            nextData.VideoStartTime = m_data.VideoStartTime;

            for (var i = 0; i < m_data.Cuttings.Count; i++)
            {
                AdvCuttingTimelinePanel.Cutting nextCutting = m_data.Cuttings[i];

                // A cut that starts before the current part begins gives a zero or negative
                // duration, and such a part is dropped by the 0.25 s check below.
                nextData.Duration = nextCutting.fStartTime - nextData.VideoStartTime;
                // Taken before the keep check, so the next part starts at this part's EndTime even
                // when this part is dropped.
                itemDataStartTime = nextData.EndTime;
                addFadeEffects(nextData);
                if (nextData.Duration > 0.25)
                    resultList.Add(nextData);

                // A fresh object is needed for each part because the previous one may already be
                // in resultList.
                nextData = new VideoItemData();
                nextData.Init(m_data.SourceFilename, m_data.SourceDuration);
                nextData.StartTime = itemDataStartTime;
                nextData.VideoStartTime = nextCutting.fEndTime;
            }

            // last piece
            nextData.Duration = m_data.VideoEndTime - nextData.VideoStartTime;
            addFadeEffects(nextData);
            if (nextData.Duration > 0.25)
                resultList.Add(nextData);

            return resultList;
        }

        /// <summary>
        /// Adds an audio fade-in from silence at the start of the part and a fade-out to silence
        /// that ends at the part's end, each lasting
        /// GlobalDefines.CutCommercialsAudioFadeDurationOnCut.
        /// </summary>
        private void addFadeEffects(VideoItemData data)
        {
            AudioFadeEffect fadeInEffect = new AudioFadeEffect();
            fadeInEffect.FromVolume = 0.0;
            fadeInEffect.ToVolume = 1.0;
            fadeInEffect.StartTime = 0.0;
            fadeInEffect.Duration = GlobalDefines.CutCommercialsAudioFadeDurationOnCut;
            data.AddAudioEffect(fadeInEffect);

            AudioFadeEffect fadeOutEffect = new AudioFadeEffect();
            fadeOutEffect.FromVolume = 1.0;
            fadeOutEffect.ToVolume = 0.0;
            // Placed so the fade-out finishes exactly at the part's duration.
            fadeOutEffect.StartTime = data.Duration - GlobalDefines.CutCommercialsAudioFadeDurationOnCut;
            fadeOutEffect.Duration = GlobalDefines.CutCommercialsAudioFadeDurationOnCut;
            data.AddAudioEffect(fadeOutEffect);
        }

        public void NotifyProjectSave(Interfaces.ProjectSaveType projectSaveType)
        {
            // Only saves started by the user clear the unsaved flag; other save types leave it
            // set.
            if (projectSaveType == ProjectSaveType.st_InitiatedByUser)
                m_bHasUnsavedData = false;
        }

        public bool HasUnsavedData()
        {
            return m_bHasUnsavedData;
        }

        #region Page Overrides
        public override string WizardTitle
        {
            get
            {
                return Lang._("MovieStudio.CutCommercial.DoCommercialCutspPage.MarkCuts.Wizard.Title", "Mark cuts");
            }
        }

        public override string WizardDescription
        {
            get
            {
                return Lang._("MovieStudio.CutCommercial.DoCommercialCutspPage.MarkCuts.Wizard.Description",
                    "Please mark the portions to be cut from your video.");
            }
        }

        /// <summary>
        /// The attribute marks this property as the caption for the wizard's Next button on this
        /// page.
        /// </summary>
        [PageButtonCaptionOverride(PageButtonCaptionOverride.PageButtonTypeEnum.ButtonNext)]
        public string NextButtonOverrideText
        {
            get
            {
                return Lang._("MovieStudio.DoCommercialCutsPage.removePortions", "Remove portions");
            }
        }
        #endregion
    }
}
