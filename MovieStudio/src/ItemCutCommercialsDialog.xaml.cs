/*
 * A modal dialog that lets the user mark commercial breaks in one video item and returns the parts
 * between them as new video items. HandleShowModal copies the item's source file, duration and
 * trim range into m_data and shows the window. On Loaded, InitData loads that data into the
 * cutting timeline panel and seeds the undo history. Each edit reported by the cutting control
 * stores a snapshot of all cut times in a linked list, and Undo and Redo step through it. When the
 * user confirms, the close check rejects parts shorter than 0.5, and the kept parts are returned
 * with audio fades at both ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Common.Logging.Classes;
using Common.Logging.Interfaces;

using Ash_Lang2.Interop;

using Peru;

using MovieStudio.Classes;
using MovieStudio.CutCommercial.Classes;
using MovieStudio.Dialogs;
using MovieStudio.Interop.ItemData;
using MovieStudio.TimelinePanel;

namespace MovieStudio
{
    public partial class ItemCutCommercialsDialog : BaseWindow
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Holds the source and cut data for one modal session. HandleShowModal creates it before
        /// showing and sets it to null after closing, so every method reading it only works while
        /// the dialog is open.
        /// </summary>
        private CutCommercialsPageData m_data;
        /// <summary>
        /// While true, pushState records nothing. InitData and setState set it so that their own
        /// changes to the timeline are not stored as user edits.
        /// </summary>
        private bool m_bInUndoRedoAction;
        /// <summary>
        /// Node of the undo history whose snapshot matches what the timeline currently shows. Undo
        /// and Redo move it, and pushState discards everything after it.
        /// </summary>
        private LinkedListNode<double[]> m_aUndoStackPosition;
        /// <summary>
        /// Cut-time snapshots, oldest first, capped at GlobalDefines.MaximalUndoStackSize entries.
        /// </summary>
        private LinkedList<double[]> m_aUndoStack;


        public ItemCutCommercialsDialog(string sHelpTopic)
            : base()
        {
            InitializeComponent();
            this.m_aUndoStack = new LinkedList<double[]>();
            this.m_bInUndoRedoAction = false;
            this.HelpTopic = sHelpTopic;

            this.TopMovableArea = 50;
            this.Resizable = true;
            this.ResizeBorderSize = 8;
            // The timeline is filled only on Loaded, because HandleShowModal sets m_data just
            // before showing the window.
            this.Loaded += this.ItemCutCommercialsDialog_Loaded;
            this.CanClose += this.ItemCutCommercialsDialog_CanClose;
        }


        private void ItemCutCommercialsDialog_Loaded(object sender, RoutedEventArgs e)
        {
            this.title.Data.CloseButtonVisibility = Visibility.Visible;
            this.title.OnCloseClicked += this.HandleOnCloseClicked;
            this.title.Data.Title = Lang._("MovieStudio.CutCommercial.DoCommercialCutspPage.Wizard.Title", "Cut commercials");
            this.title.Data.Description = Lang._("MovieStudio.CutCommercial.DoCommercialCutspPage.Wizard.Description", "Please cut out the commercials in your video file.");
            this.cuttingControl.cuttingTimelinePanel.ZoomToFit(1);

            this.InitData();
        }


        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The OK button reuses the title's text key, so it reads the same as the title.
            if (this.m_okButton != null) m_okButton.Content = Lang._("MovieStudio.CutCommercial.DoCommercialCutspPage.Wizard.Title", "Cut commercials");
            if (this.m_cancelButton != null) m_cancelButton.Content = Lang._("MovieStudio.ItemCutingStartEndDialog.Abort", "Abort");
        }


        /// <summary>
        /// Returns the kept parts, or an empty list when the item is not a VideoItemData or the
        /// dialog was not confirmed. With bKeepOldStartTile the first part is placed at the item's
        /// StartTime, otherwise at 0.
        /// </summary>
        public List<ItemData> HandleShowModal(ItemData itemData, double fTimeOnItem, bool bKeepOldStartTile)
        {
            List<ItemData> aRet = new List<ItemData>();
            if (itemData as VideoItemData == null) return aRet;

            double fPlaceItemsAtTIme = 0;
            if (bKeepOldStartTile) fPlaceItemsAtTIme = itemData.StartTime;

            VideoItemData videoItemData = itemData as VideoItemData;
            if (videoItemData != null)
            {
                this.m_data = new CutCommercialsPageData();
                this.m_data.SourceFilename = videoItemData.URI;
                this.m_data.SourceDuration = videoItemData.VideoSourceDuration;
                this.m_data.VideoStartTime = videoItemData.VideoStartTime;
                this.m_data.VideoEndTime = videoItemData.VideoEndTime;
            }

            this.cuttingControl.InitShortCuts();
            // Blocks until the dialog closes, and DialogResult is read after that. The Loaded
            // handler, and so InitData, runs while the window is being shown.
            this.ShowModalFitToParent(MainWindow.Instance, new Size(800, 600));

            if (this.DialogResult == true)
            {
                // Reads the final panel state into m_data, with logging, before the parts are
                // built from it.
                this.UpdateInternalData(true);
                aRet = this.createCutCommercialItemDatasFromCuttings(fPlaceItemsAtTIme);
            }

            // Tears down the session so the next HandleShowModal starts from scratch: unhooks the
            // close handler, empties the undo history, releases the cutting control and drops
            // m_data.
            this.title.OnCloseClicked -= this.HandleOnCloseClicked;
            this.m_aUndoStack.Clear();
            this.m_aUndoStackPosition = null;
            this.cuttingControl.DeInit();
            this.cuttingControl.Stop();
            this.m_data = null;

            return aRet;
        }


        /// <summary>
        /// The preview item spans the whole source, so the panel shows the full file with the trim
        /// range and cuts laid over it.
        /// </summary>
        private void InitData()
        {
            VideoItemData previewItem = new VideoItemData();
            previewItem.Init(this.m_data.SourceFilename, this.m_data.SourceDuration);
            previewItem.Duration = this.m_data.SourceDuration;

            // Suppresses undo recording until the panel holds the complete initial state.
            this.m_bInUndoRedoAction = true;
            this.cuttingControl.cuttingTimelinePanel.BeginUpdate();
            this.cuttingControl.Init(previewItem, false);
            this.cuttingControl.cuttingTimelinePanel.ClearCuts();
            this.cuttingControl.cuttingTimelinePanel.VideoSourceDuration = this.m_data.SourceDuration;
            this.cuttingControl.cuttingTimelinePanel.VideoStartTime = this.m_data.VideoStartTime;
            // An end time within 0.01 of zero is treated as unset, so the trim range ends at the
            // full source duration.
            if (Math.Abs(this.m_data.VideoEndTime) < 0.01) this.cuttingControl.cuttingTimelinePanel.VideoEndTime = this.m_data.SourceDuration;
            else this.cuttingControl.cuttingTimelinePanel.VideoEndTime = this.m_data.VideoEndTime;

            for (int i=0; i<this.m_data.Cuttings.Count; i++)
                this.cuttingControl.cuttingTimelinePanel.AddCut(this.m_data.Cuttings[i]);
            // Default cuts are added only for an untouched source, with start at 0, end at the
            // full duration and no cuts yet. A trimmed or already cut item keeps its own values.
            if (    Math.Abs(this.cuttingControl.cuttingTimelinePanel.VideoStartTime) < 0.001
                &&  Math.Abs(this.cuttingControl.cuttingTimelinePanel.VideoEndTime - this.m_data.SourceDuration) < 0.001
                &&  this.m_data.Cuttings.Count == 0)
            {
                this.addDefaultCuts();
            }

            this.cuttingControl.cuttingTimelinePanel.CorrectControlOverlayCounts();
            this.cuttingControl.cuttingTimelinePanel.UpdateOverlays();
            this.cuttingControl.cuttingTimelinePanel.EndUpdate();
            this.cuttingControl.cuttingTimelinePanel.ZoomToFit(1);

            this.m_bInUndoRedoAction = false;

            // The history is rebuilt, so undo cannot go back past the loaded state.
            this.m_aUndoStack.Clear();
            this.m_aUndoStackPosition = null;

            // With the list empty, First is null, which equals Last. pushState then removes
            // nothing and stores the loaded state as the only entry.
            this.m_aUndoStackPosition = this.m_aUndoStack.First;
            this.pushState();
        }


        /// <summary>
        /// Replaces m_data's cuts and trim range with the panel's current values. With bLogValues
        /// it writes each value to the log.
        /// </summary>
        internal void UpdateInternalData(bool bLogValues)
        {
            this.m_data.Cuttings.Clear();
            this.m_data.VideoStartTime = this.cuttingControl.cuttingTimelinePanel.VideoStartTime;
            this.m_data.VideoEndTime = this.cuttingControl.cuttingTimelinePanel.VideoEndTime;
            for (int i=0; i<this.cuttingControl.cuttingTimelinePanel.CuttingCounts; i++)
                this.m_data.Cuttings.Add(this.cuttingControl.cuttingTimelinePanel.GetCut(i));

            if (bLogValues)
            {
                log.Info("CutCommercialDialog movie: " + this.m_data.SourceFilename);
                log.Info("CutCommercialDialog movie Source duration: " + this.m_data.SourceDuration);
                log.Info("CutCommercialDialog VideoStartTime: " + this.m_data.VideoStartTime);
                log.Info("CutCommercialDialog VideoEndTime: " + this.m_data.VideoEndTime);
                for (int i = 0; i < this.m_data.Cuttings.Count; i++)
                {
                    log.Info("CutCommercialDialog - cutting " + i.ToString() + " StartTime: " + this.m_data.Cuttings[i].fStartTime);
                    log.Info("CutCommercialDialog - cutting " + i.ToString() + " EndTime: " + this.m_data.Cuttings[i].fEndTime);
                }
            }
        }


        private void cuttingControl_OnCuttingsChanged(object sender, EventArgs e)
        {
            this.pushState();
        }


        public void pushState()
        {
            if (this.m_bInUndoRedoAction == true) return;

            // Drops the redo branch. After two undos, a new edit removes the two newer snapshots
            // before it is appended.
            while (this.m_aUndoStack.Last != this.m_aUndoStackPosition)
                this.m_aUndoStack.RemoveLast();

            double[] fState = this.cuttingControl.cuttingTimelinePanel.GetAllCutTimes();
            // ToArray stores a separate copy, so later changes to the array the panel returned do
            // not alter the history.
            this.m_aUndoStack.AddLast(fState.ToArray());

            // When the cap is exceeded, the oldest snapshots are discarded first.
            while (this.m_aUndoStack.Count > MovieStudio.Classes.GlobalDefines.MaximalUndoStackSize)
                this.m_aUndoStack.RemoveFirst();

            this.m_aUndoStackPosition = this.m_aUndoStack.Last;
        }


        public void Redo()
        {
            if (this.m_aUndoStack.Count == 0) return;
            // At the newest snapshot there is nothing to redo.
            if (this.m_aUndoStackPosition.Next == null) return;

            this.m_aUndoStackPosition = this.m_aUndoStackPosition.Next;
            // setState raises the suppression flag, so replaying a snapshot does not push a new
            // one.
            this.setState(this.m_aUndoStackPosition.Value, false);
        }


        public void Undo()
        {
            if (this.m_aUndoStack.Count == 0) return;
            // At the oldest snapshot, the state from InitData or the oldest one kept under the
            // cap, there is nothing to undo.
            if (this.m_aUndoStackPosition.Previous == null) return;

            this.m_aUndoStackPosition = this.m_aUndoStackPosition.Previous;
            this.setState(this.m_aUndoStackPosition.Value, false);
        }


        private void setState(double[] state, bool bResetToAutoScale)
        {
            this.m_bInUndoRedoAction = true;
            this.cuttingControl.cuttingTimelinePanel.BeginUpdate();
            this.cuttingControl.cuttingTimelinePanel.SetCutTimeList(state, false);
            this.cuttingControl.cuttingTimelinePanel.EndUpdate();
            this.m_bInUndoRedoAction = false;
            // Moves the cursor forward by 0.01 after the update, with recording enabled again.
            this.cuttingControl.cuttingTimelinePanel.SetCursorPosition(this.cuttingControl.cuttingTimelinePanel.GetCursorPosition() + 0.01, true);
        }


        /// <summary>
        /// Trims a twentieth of the source from each end and adds one to three cuts, each 2/15 of
        /// the source long. Sources of 1200 or less get only the trimming.
        /// </summary>
        private void addDefaultCuts()
        {
            double fHalfMaxCutLength = this.m_data.SourceDuration / 20;
            this.cuttingControl.cuttingTimelinePanel.VideoStartTime = fHalfMaxCutLength;
            this.cuttingControl.cuttingTimelinePanel.VideoEndTime = this.m_data.SourceDuration - fHalfMaxCutLength;
            double fHalfDefaultCutLength = this.m_data.SourceDuration / 15;

            // Example for duration 9000: the trim is 450 at each end, leaving 450 to 8550. The
            // half-length is 600, so the cuts are 1650–2850, 3900–5100 and 6150–7350.
            if (this.m_data.SourceDuration > 7200)
            {
                // do three cuts
                for (int i = 1; i <= 3; i++)
                {
                    AdvCuttingTimelinePanel.Cutting cut = new AdvCuttingTimelinePanel.Cutting();
                    cut.fStartTime = this.m_data.SourceDuration * i / 4 - fHalfDefaultCutLength;
                    cut.fEndTime = this.m_data.SourceDuration * i / 4 + fHalfDefaultCutLength;
                    this.cuttingControl.cuttingTimelinePanel.AddCut(cut);
                }
            }
            else if (this.m_data.SourceDuration > 3600)
            {
                // do two cuts
                for (int i = 1; i <= 2; i++)
                {
                    AdvCuttingTimelinePanel.Cutting cut = new AdvCuttingTimelinePanel.Cutting();
                    cut.fStartTime = this.m_data.SourceDuration * i / 3 - fHalfDefaultCutLength;
                    cut.fEndTime = this.m_data.SourceDuration * i / 3 + fHalfDefaultCutLength;
                    this.cuttingControl.cuttingTimelinePanel.AddCut(cut);
                }
            }
            else if (this.m_data.SourceDuration > 1200)
            {
                // do one cut
                {
                    AdvCuttingTimelinePanel.Cutting cut = new AdvCuttingTimelinePanel.Cutting();
                    cut.fStartTime = this.m_data.SourceDuration / 2 - fHalfDefaultCutLength;
                    cut.fEndTime = this.m_data.SourceDuration / 2 + fHalfDefaultCutLength;
                    this.cuttingControl.cuttingTimelinePanel.AddCut(cut);
                }
            }
        }


        /// <summary>
        /// Only undo and redo are handled, and any other command is ignored.
        /// </summary>
        public void HandleMainCommand(MainCommands command)
        {
            switch (command)
            {
                case MainCommands.undo: this.Undo(); break;
                case MainCommands.redo: this.Redo(); break;
            }
        }


        private bool ItemCutCommercialsDialog_CanClose(bool bIsAborted)
        {
            // abort closing is always okay
            if (bIsAborted) return true;

            // ok, check if all is consisten
            this.UpdateInternalData(false);
            // Builds the parts from the current panel state and finds the shortest one. Parts of
            // 0.25 or less are already dropped by the builder, so in practice this rejects parts
            // longer than 0.25 and shorter than 0.5. If every part is dropped, the minimum stays
            // double.MaxValue and closing is allowed.
            double fMinimalDuration = double.MaxValue;
            List<ItemData> aItemDataDuration = this.createCutCommercialItemDatasFromCuttings(0);
            foreach (ItemData data in aItemDataDuration)
                fMinimalDuration = Math.Min(data.Duration, fMinimalDuration);

            if (Math.Abs(fMinimalDuration) < 0.5)
            {
                string caption = Lang._("MovieStudio.CutCommercial.DoCommercialCutspage.tooshort.caption", "Movie too short");
                MovieStudio.Dialogs.MessageDialog.Show(Lang._("MovieStudio.CutCommercial.DoCommercialCutspage.tooshort.message", "Some parts of the movie are too short. Please correct your cuts to continue."), caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Walks the cuts in list order. Each part runs from the previous cut's end (or
        /// VideoStartTime) to the next cut's start, and the last part runs to VideoEndTime. Each
        /// part is placed on the timeline at the previous part's EndTime, starting at fStartTime.
        /// Example: with a trim range of 10–100 and one cut of 40–50, the durations are 30 and 50.
        /// </summary>
        private List<ItemData> createCutCommercialItemDatasFromCuttings(double fStartTime)
        {
            List<ItemData> aRet = new List<ItemData>();
            // Without a source file no parts are produced.
            if (this.m_data.SourceFilename == null) return aRet;

            double fCurrentStartTime = fStartTime;

            VideoItemData data = new VideoItemData();
            data.Init(this.m_data.SourceFilename, this.m_data.SourceDuration);
            data.StartTime = fCurrentStartTime;
            data.VideoStartTime = this.m_data.VideoStartTime;
            for (int i = 0; i < this.m_data.Cuttings.Count; i++)
            {
                AdvCuttingTimelinePanel.Cutting cut = this.m_data.Cuttings[i];
                // Duration must be set before addFadeEffects, because the closing fade's start is
                // computed from it.
                data.Duration = cut.fStartTime - data.VideoStartTime;
                fCurrentStartTime = data.EndTime;
                this.addFadeEffects(data);
                // Parts of 0.25 or less are not returned.
                if (data.Duration > 0.25) aRet.Add(data);

                data = new VideoItemData();
                data.Init(this.m_data.SourceFilename, this.m_data.SourceDuration);
                data.StartTime = fCurrentStartTime;
                data.VideoStartTime = cut.fEndTime;
            }
            // Closes the final part at the trim end, after the last cut or from VideoStartTime
            // when there are no cuts.
            data.Duration = this.m_data.VideoEndTime - data.VideoStartTime;

            this.addFadeEffects(data);
            if (data.Duration > 0.25) aRet.Add(data);
            return aRet;
        }
        

        /// <summary>
        /// Fades audio in from 0 to 1 at the start. At the end it fades from 1 to 0 over the same
        /// length, finishing at the part's end. With a duration of 100, the second fade starts at
        /// 100 minus the fade length.
        /// </summary>
        private void addFadeEffects(VideoItemData data)
        {
            AudioFadeEffect effect = new AudioFadeEffect();
            effect.FromVolume = 0;
            effect.ToVolume = 1;
            effect.StartTime = 0;
            effect.Duration = MovieStudio.Classes.GlobalDefines.CutCommercialsAudioFadeDurationOnCut;
            data.AddAudioEffect(effect);

            AudioFadeEffect effect2 = new AudioFadeEffect();
            effect2.FromVolume = 1;
            effect2.ToVolume = 0;
            effect2.StartTime = data.Duration - MovieStudio.Classes.GlobalDefines.CutCommercialsAudioFadeDurationOnCut;
            effect2.Duration = MovieStudio.Classes.GlobalDefines.CutCommercialsAudioFadeDurationOnCut;
            data.AddAudioEffect(effect2);
        }
    }
}
