/*
 * Lets the user mark commercial breaks in one source video, keeps an undo/redo history of the cut
 * times, and turns the kept stretches into a list of video items with audio fades for the output
 * page. Entering the page going forward rebuilds the timeline from the shared cut data, or from
 * default cuts, and seeds the history with one base snapshot. Each cuttings-change event from the
 * cutting control records a snapshot unless a guard flag marks the change as programmatic. Leaving
 * forward writes the timeline back into the shared data and output items. Leaving backward clears
 * the timeline and the data.
 */
using Ash_Inet2.Interop;
using Ash_Lang2.Interop;
using Common.Wizard;
using Common.Wizard.Interfaces;
using MovieStudio.Classes;
using MovieStudio.Controls;
using MovieStudio.Controls.WizardTitle;
using MovieStudio.CutCommercial.Classes;
using MovieStudio.Dialogs;
using MovieStudio.Interop.ItemData;
using MovieStudio.Output.Classes;
using MovieStudio.TimelinePanel;
using Peru.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace MovieStudio.CutCommercial
{
    /// <summary>
    /// Interaction logic for DoCommercialCutsPage.xaml
    /// </summary>
    public partial class DoCommercialCutsPage : BaseWizardPage
    {
        /// <summary>
        /// Shared cut data: source file, durations, kept start and end, and the Cuttings list. It
        /// is read when entering forward and rewritten by UpdateInternalData.
        /// </summary>
        private CutCommercialsPageData m_data = null;
        private OutputPageData m_outputPageData = null;
        /// <summary>
        /// Held through a WeakReference, so this page does not keep the wizard alive.
        /// </summary>
        private WeakReference m_wizard = null;
        /// <summary>
        /// Set by every cuttings-change event and cleared only when UpdateInternalData is called
        /// with true.
        /// </summary>
        private bool m_bHasUnsavedData = false;
        /// <summary>
        /// Guard flag: while it is true, pushState returns without recording. Timeline changes made
        /// by code, such as the rebuild on enter, undo/redo replay and clearing on back, therefore
        /// add no history.
        /// </summary>
        private bool m_bInUndoRedoAction = false;
        /// <summary>
        /// Node holding the state now shown. Nodes before it are undo states and nodes after it are
        /// redo states.
        /// </summary>
        private LinkedListNode<double[]> m_aUndoStackPosition = null;
        /// <summary>
        /// Each entry is a copy of all cut times from the timeline panel, with at most
        /// MaximalUndoStackSize entries.
        /// </summary>
        private LinkedList<double[]> m_aUndoStack = new LinkedList<double[]>();

        public DoCommercialCutsPage(CutCommercialsPageData data,OutputPageData outputPageData, WizardTitleData wizardTitleData)
            : base(wizardTitleData)
        {
            InitializeComponent();
            m_bInUndoRedoAction = false;
            m_data = data;
            m_outputPageData = outputPageData;
            m_bHasUnsavedData = false;


            // Unsubscribed again in CleanUp.
            cuttingControl.OnCuttingsChanged += new EventHandler(cuttingControl_OnCuttingsChanged);
        }

        public override BaseWizardPage CleanUp()
        {
            // This teardown is queued on the dispatcher, so it runs after CleanUp returns and
            // after m_data is already null. None of the queued steps reads m_data.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Removing with a new delegate instance works because delegates compare equal by
                // target and method.
                cuttingControl.OnCuttingsChanged -= new EventHandler(cuttingControl_OnCuttingsChanged);
                cuttingControl.RemoveShortCuts();
                StopPreview();
                m_aUndoStack.Clear();
                m_aUndoStackPosition = null;
            }));

            m_data = null;
            m_outputPageData = null;
            return base.CleanUp();
        }


        public override bool CanLeavePage(bool nextPage)
        {
            if (nextPage)
            {
                // The timeline is copied into m_data before the check, so the check sees the
                // current cuts.
                UpdateInternalData(false);

                // Starts at MaxValue, so an empty item list passes. Items of 0.25 s or less are
                // already dropped, so only parts between 0.25 and 0.5 s block. For example, parts
                // of 12.0 and 0.3 s give a minimum of 0.3, and the page stays.
                double MinDuration = double.MaxValue;

                foreach (ItemData itemData in createCutCommercialItemDatasFromCuttings())
                {
                    MinDuration = Math.Min(itemData.Duration, MinDuration);
                }

                if (Math.Abs(MinDuration) < 0.5)
                {
                    string sCaption = Lang._("MovieStudio.CutCommercial.DoCommercialCutspage.tooshort.caption","Movie too short");
                    string sMessage = Lang._("MovieStudio.CutCommercial.DoCommercialCutspage.tooshort.message", "Some parts of the movie are too short. Please correct your cuts to continue.");
                    MessageDialog.Show(sMessage, sCaption,
                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;

                }
            }

            // Reached when going back and after validation passes. It clears any cursor override
            // and stops playback.
            Mouse.OverrideCursor = null;
            cuttingControl.Stop();

            return true;
        }

        public override string HelpTopic
        {
            get
            {
                return GlobalDefines.HelpIDCutCommercialsCutCommercialsPage;
            }
        }

        public override void OnEnter(bool nextPage)
        {
            base.OnEnter(nextPage);

            cuttingControl.InitShortCuts();
        }

        public Common.Wizard.Interfaces.IWizard Wizard
        {
            get
            {
                // Target is null once the wizard has been collected.
                return (IWizard)m_wizard.Target;
            }
            set
            {
                m_wizard = new WeakReference(value);
            }
        }



        public override void OnEntered(bool nextPage)
        {
            // Autosave is allowed only while this page is shown; OnLeave turns it off again.
            MainWindow.Instance.AutoSaveAllowed = true;
            Wizard.ShowNavigationControl(true);

            // The timeline is rebuilt only when arriving forward. Coming back from a later page
            // keeps the current cuts and history.
            if (nextPage)
            {
                VideoItemData itemData = new VideoItemData();
                itemData.Init(m_data.SourceFilename, m_data.SourceDuration);
                itemData.Duration = m_data.SourceDuration;

                // Suppresses history while the rebuild raises change events.
                m_bInUndoRedoAction = true;
                cuttingControl.cuttingTimelinePanel.BeginUpdate();

                cuttingControl.Init(itemData);
                cuttingControl.cuttingTimelinePanel.ClearCuts();

                cuttingControl.cuttingTimelinePanel.VideoSourceDuration = m_data.SourceDuration;
                cuttingControl.cuttingTimelinePanel.VideoStartTime = m_data.VideoStartTime;

                // An end time below 0.01 counts as unset and falls back to the full source
                // duration.
                if (Math.Abs(m_data.VideoEndTime) < 0.01)
                    cuttingControl.cuttingTimelinePanel.VideoEndTime = m_data.SourceDuration;
                else
                    cuttingControl.cuttingTimelinePanel.VideoEndTime = m_data.VideoEndTime;

                for (int i = 0; i < m_data.Cuttings.Count; i++)
                {
                    cuttingControl.cuttingTimelinePanel.AddCut(m_data.Cuttings[i]);
                }

                // Default cuts are added only to untouched data: start 0, end at the full
                // duration, and no cuts.
                if (Math.Abs(cuttingControl.cuttingTimelinePanel.VideoStartTime) < 0.001 &&
                    Math.Abs(cuttingControl.cuttingTimelinePanel.VideoEndTime - m_data.SourceDuration) < 0.001 &&
                    m_data.Cuttings.Count==0)
                    addDefaultCuts();

                cuttingControl.cuttingTimelinePanel.CorrectControlOverlayCounts();
                cuttingControl.cuttingTimelinePanel.UpdateOverlays();

                cuttingControl.cuttingTimelinePanel.EndUpdate();
                cuttingControl.cuttingTimelinePanel.ZoomToFit(1.0);

                m_bInUndoRedoAction = false;

                m_aUndoStack.Clear();
                m_aUndoStackPosition = null;

                // After Clear, First is null, so the position equals the empty list's Last.
                // pushState then trims nothing and records the rebuilt timeline as the single base
                // state.
                m_aUndoStackPosition = m_aUndoStack.First;
                pushState();
            }
        }

        private void cuttingControl_OnCuttingsChanged(object sender, EventArgs e)
        {
            m_bHasUnsavedData = true;
            pushState();
        }

        public void pushState()
        {
            if (m_bInUndoRedoAction == true)
                return;

            // A new change after undo discards the redo states. For example, with A, B, C and the
            // position at A, the next change removes C and B, then appends D, leaving A, D.
            while (m_aUndoStack.Last != m_aUndoStackPosition)
            {
                m_aUndoStack.RemoveLast();
            }

            double[] arrTimes = cuttingControl.cuttingTimelinePanel.GetAllCutTimes();
            // ToArray stores a separate copy, so later changes to the returned array cannot alter
            // history.
            m_aUndoStack.AddLast(arrTimes.ToArray());

            // The oldest states are dropped first. The position is set to Last afterwards, so
            // trimming the front never leaves it dangling.
            while (m_aUndoStack.Count > GlobalDefines.MaximalUndoStackSize)
                m_aUndoStack.RemoveFirst();


            m_aUndoStackPosition = m_aUndoStack.Last;
        }

        public void Redo()
        {
            if (m_aUndoStack.Count == 0)
                return;

            // Already at the newest state, so there is nothing to redo.
            if (m_aUndoStackPosition.Next == null)
                return;

            m_aUndoStackPosition = m_aUndoStackPosition.Next;
            double[] newState = m_aUndoStackPosition.Value;
            setState(newState, false);
        }

        public void Undo()
        {
            if (m_aUndoStack.Count == 0)
                return;

            // Already at the oldest kept state. Once the size limit trims entries, this becomes
            // the floor for undo.
            if (m_aUndoStackPosition.Previous == null)
                return;

            m_aUndoStackPosition = m_aUndoStackPosition.Previous;
            double[] newState = m_aUndoStackPosition.Value;
            setState(newState, false);
        }

        private void setState(double[] state, bool bResetToAutoScale)
        {
            // Any change notifications raised while the snapshot is applied are not recorded as
            // new history.
            m_bInUndoRedoAction = true;

            cuttingControl.cuttingTimelinePanel.BeginUpdate();
            cuttingControl.cuttingTimelinePanel.SetCutTimeList(state, false);
            cuttingControl.cuttingTimelinePanel.EndUpdate();

            m_bInUndoRedoAction = false;
            // The cursor is nudged forward by 0.01 s after the guard is cleared.
            cuttingControl.cuttingTimelinePanel.SetCursorPosition(cuttingControl.cuttingTimelinePanel.GetCursorPosition() + 0.01,true);
        }

        public void HandleMainCommand(MainCommands command)
        {
            // Only undo and redo are handled; other commands are ignored.
            switch (command)
            {
                case MainCommands.undo:
                    Undo();
                    break;
                case MainCommands.redo:
                    Redo();
                    break;
            }
        }

        protected override void doInitShortCuts()
        {
            // These command strings are matched in doExecuteShortCut.
            AddShortCut(new KeyGesture(Key.Z, ModifierKeys.Control), "Undo");
            AddShortCut(new KeyGesture(Key.Y, ModifierKeys.Control), "Redo");
        }

        protected override bool doExecuteShortCut(string sCommand)
        {
            // Returns true for Undo and Redo; any other string is passed to the base page.
            switch (sCommand)
            {
                case "Redo":
                    this.Redo();
                    break;
                case "Undo":
                    this.Undo();
                    break;
                default:
                    return base.doExecuteShortCut(sCommand);
            }
            return true;
        }

        public override bool EnableUndoRedoButton
        {
            get
            {
                return true;
            }
        }

        private void addDefaultCuts()
        {
            // For a 3-hour source of 10800 s: border is 540, so the kept range is 540 to 10260,
            // and cutDuration is 720. Three cuts are centred at 2700, 5400 and 8100, giving
            // 1980–3420, 4680–6120 and 7380–8820.
            double border = m_data.SourceDuration / 20.0;
            cuttingControl.cuttingTimelinePanel.VideoStartTime = border;
            cuttingControl.cuttingTimelinePanel.VideoEndTime = m_data.SourceDuration - border;
            double cutDuration = m_data.SourceDuration / 15;

            if (m_data.SourceDuration>(60 * 60 * 2)) // Longer than 2 hours.
            {
                for (int i = 1; i <= 3; i++)
                {
                    AdvCuttingTimelinePanel.Cutting cut = new AdvCuttingTimelinePanel.Cutting();
                    cut.fStartTime = m_data.SourceDuration * i / 4 - cutDuration;

                    cut.fEndTime = m_data.SourceDuration * i / 4 + cutDuration;
                    cuttingControl.cuttingTimelinePanel.AddCut(cut);
                }
            }
            else if (m_data.SourceDuration > (60 * 60)) // Longer than 60 minutes.
            {
                for (int i = 1; i <= 2; i++)
                {
                    AdvCuttingTimelinePanel.Cutting cut = new AdvCuttingTimelinePanel.Cutting();
                    cut.fStartTime = m_data.SourceDuration * i / 3 - cutDuration;

                    cut.fEndTime = m_data.SourceDuration * i / 3 + cutDuration;
                    cuttingControl.cuttingTimelinePanel.AddCut(cut);
                }
            }
            else if(m_data.SourceDuration > (60*20)) // Longer than 20 minutes.
            {
                AdvCuttingTimelinePanel.Cutting cut = new AdvCuttingTimelinePanel.Cutting();
                cut.fStartTime = m_data.SourceDuration / 2 - cutDuration;

                cut.fEndTime = m_data.SourceDuration / 2 + cutDuration;
                cuttingControl.cuttingTimelinePanel.AddCut(cut);
            }
        
            
        }

        public void StopPreview()
        {
            // Returns quietly when the control or its preview is absent, as during queued
            // teardown.
            if (cuttingControl == null)
                return;

            if (cuttingControl.VideoPreview == null)
                return;

            cuttingControl.VideoPreview.Stop();
        }

        public override void OnLeave(bool nextPage)
        {

            base.OnLeave(nextPage);

            MainWindow.Instance.AutoSaveAllowed = false;

            cuttingControl.RemoveShortCuts();

            if (nextPage)
            {
                // Going forward saves the cuts so later pages receive them.
                UpdateInternalData(false);
            }

            if (nextPage == false)
            {

                // Going back clears the timeline, items and shared data, with history recording
                // suppressed, then deinitialises the control.
                m_bInUndoRedoAction = true;

                cuttingControl.cuttingTimelinePanel.ClearCuts();
                cuttingControl.cuttingTimelinePanel.RemoveAllItems();
                m_data.Clean();
                m_bInUndoRedoAction = false;
                cuttingControl.DeInit();
            }
        }

        internal void UpdateInternalData(bool bResetUnsavedDataValue)
        {
            // Rebuilt from scratch on each call, in the timeline panel's index order.
            m_data.Cuttings.Clear();

            m_data.VideoStartTime = cuttingControl.cuttingTimelinePanel.VideoStartTime;

            m_data.VideoEndTime = cuttingControl.cuttingTimelinePanel.VideoEndTime;

            for (int i = 0; i < cuttingControl.cuttingTimelinePanel.CuttingCounts; i++)
            {
                m_data.Cuttings.Add(cuttingControl.cuttingTimelinePanel.GetCut(i));
            }

            // Output items are recomputed from the just-saved cuts on each call.
            m_outputPageData.ItemDatas = createCutCommercialItemDatasFromCuttings();

            if (bResetUnsavedDataValue)
                m_bHasUnsavedData = false;
        }

        private List<ItemData> createCutCommercialItemDatasFromCuttings()
        {
            // Each kept part runs from the previous cut's end, or from VideoStartTime, to the next
            // cut's start. The last part runs to VideoEndTime. For example, a start of 10, cuts at
            // 100–200 and 300–400, and an end of 500 give source ranges 10–100, 200–300 and
            // 400–500.
            List<ItemData> movieItemDatas = new List<ItemData>();

            // With no source file the list is empty, so CanLeavePage lets the user continue.
            if (m_data.SourceFilename == null)
                return movieItemDatas;

            double duration = 0;

            VideoItemData itemData = new VideoItemData();
            itemData.Init(m_data.SourceFilename, m_data.SourceDuration);
            itemData.StartTime = duration;

            itemData.VideoStartTime = m_data.VideoStartTime;

            // iterate the cuttings and create based on the cutting start and end values
            // the duration and update the starttime.

            for (int i = 0; i < m_data.Cuttings.Count; i++)
            {
                AdvCuttingTimelinePanel.Cutting currentCutting = m_data.Cuttings[i];

                itemData.Duration = currentCutting.fStartTime - itemData.VideoStartTime;

                // The next part's StartTime comes from this part's EndTime, even when this part is
                // dropped below.
                duration = itemData.EndTime;


                addFadeEffects(itemData);

                // Parts of 0.25 s or shorter are left out of the output.
                if (itemData.Duration > 0.25)         
                    movieItemDatas.Add(itemData);

                itemData = new VideoItemData();
                itemData.Init(m_data.SourceFilename, m_data.SourceDuration);
                itemData.StartTime = duration;
                itemData.VideoStartTime = currentCutting.fEndTime;
            }

            // Add the rest of the movie
            itemData.Duration = m_data.VideoEndTime- itemData.VideoStartTime;
            // The last part gets the same fades and the same length filter as the others.
            addFadeEffects(itemData);
            if (itemData.Duration > 0.25)
                movieItemDatas.Add(itemData);

            return movieItemDatas;
        }

        /// <summary>
        /// Each part fades its audio in from silence over the cut fade duration. It fades out to
        /// silence over the same span, ending at the part's end.
        /// </summary>
        private void addFadeEffects(VideoItemData data)
        {
            // Start times are relative to the item, so the fade-in begins at the item's first
            // frame.
            AudioFadeEffect startFade = new AudioFadeEffect();
            startFade.FromVolume = 0.0;
            startFade.ToVolume = 1.0;
            startFade.StartTime = 0;
            startFade.Duration = GlobalDefines.CutCommercialsAudioFadeDurationOnCut;

            data.AddAudioEffect(startFade);
            AudioFadeEffect endFade = new AudioFadeEffect();
            endFade.FromVolume = 1.0;
            endFade.ToVolume = 0.0;
            // Placed so that the fade-out finishes exactly at the item's Duration.
            endFade.StartTime = data.Duration- GlobalDefines.CutCommercialsAudioFadeDurationOnCut;
            endFade.Duration = GlobalDefines.CutCommercialsAudioFadeDurationOnCut;

            data.AddAudioEffect(endFade);
        }

        public bool HasUnsavedData()
        {
            // True after any cut change until UpdateInternalData is called with true.
            return m_bHasUnsavedData;
        }

        public override string WizardTitle
        {
            get
            {
                return Lang._("MovieStudio.CutCommercial.DoCommercialCutspPage.Wizard.Title", "Cut commercials");
            }
        }

        public override string WizardDescription
        {
            get
            {
                return Lang._("MovieStudio.CutCommercial.DoCommercialCutspPage.Wizard.Description", "Please cut the commercials in your video file.");
            }
        }
    }
}
