/*
 * Lets the user edit an intro or outro theme item in a modal dialog with a looping live preview.
 * executeDialog clones both items, selects the intro or outro radio button, shows the window
 * modally and then calls Abort; the edited clones stay readable through StartThemeData and
 * EndThemeData. Every edit or radio switch goes through triggerPreviewUpdate, which restarts a 500
 * ms timer, so a burst of changes leads to a single doUpdatePreview call. The m_bUpdateTimes flag,
 * shared by these methods, asks the next preview update to rebind the text edit control to the
 * newly active item and mutes that control's callbacks until then.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MovieStudio.Interop.ItemData;

namespace MovieStudio.Dialogs
{
    public partial class ThemeSettingsDialog : BaseWindow, MovieStudio.Controls.ItemEditControlListener
    {
        /// <summary>
        /// Set by a radio switch and cleared by the next preview update; while it is set, duration
        /// and change callbacks from TextItemEditControl are ignored, so nothing they report in
        /// that window is written to the item or schedules another update.
        /// </summary>
        private bool m_bUpdateTimes;
        private readonly DispatcherTimer m_updatePreviewTimer;

        public ThemeSettingsDialog()
        {
            InitializeComponent();

            // so we can resize the window
            Resizable = true;
            ResizeBorderSize = 5;
            TopMovableArea = 95;

            HelpTopic = MovieStudio.Classes.GlobalDefines.HelpIDThemeSettingsDialog;

            Loaded += ThemeSettingsDialog_Loaded;

            // Debounce timer: each trigger stops and restarts it, and the tick handler stops it
            // again, so the preview is rebuilt once, 500 ms after the last change.
            m_updatePreviewTimer = new DispatcherTimer();
            m_updatePreviewTimer.Interval = TimeSpan.FromMilliseconds(500);
            m_updatePreviewTimer.IsEnabled = false;
            m_updatePreviewTimer.Tick += m_updatePreviewTimer_Tick;

            // we need this for binding our default style buttons to ShortCuts
            DataContext = this;
        }

        void ThemeSettingsDialog_Loaded(object sender, RoutedEventArgs e)
        {
            ThemePreview.Init(MainWindow.Instance.GetPreviewSkinPathUri(), MainWindow.Instance.GetEffectsBaseFolder(), null, false);
            ThemePreview.LoopContent = true;

            title.Data.Title = Ash_Lang2.Interop.Lang._("MovieStudio.CreateMovie.SelectThemePage.MoreSettings", "More settings");
            title.Data.DisplayDescription = true;
            title.Data.Description = Ash_Lang2.Interop.Lang._("MovieStudio.ThemeSettingsDialog.header.Description", "Set text and style the intro and credits.");            
        }

        private void m_updatePreviewTimer_Tick(object sender, EventArgs e)
        {
            m_updatePreviewTimer.Stop();
            doUpdatePreview();
        }
        /// <summary>
        /// Works on the intro item when IntroRadioButton is checked, otherwise on the outro item;
        /// if either item is missing it only stops the preview.
        /// </summary>
        private void doUpdatePreview ()
        {
            if ((StartThemeData == null) || (EndThemeData == null))
            {
                ThemePreview.Stop();
                return;
            }

            ThemeItemData activeItem = ((IntroRadioButton.IsChecked == true) ? StartThemeData : EndThemeData);
            // Rebinding happens here rather than in the radio handler, so it runs once on the
            // debounced tick and uses the active item's current duration.
            if (m_bUpdateTimes)
            {
                ThemeItemDataBackgroundWithText BWTData = (activeItem as ThemeItemDataBackgroundWithText);
                if (BWTData != null)
                {
                    TextItemEditControl.SetItemDataAndListener(BWTData, this);
                    TextItemEditControl.Init(BWTData.Duration);
                }
                m_bUpdateTimes = false;
            }

            // The current position is read before the new item is played so playback can resume
            // where it was instead of jumping back to the start.
            double fPlaytime = ThemePreview.GetPlayTime();

            ThemePreview.SetDisplayAspect(MainWindow.Instance.Settings.Is169);

            // The preview gets a clone starting at 0, so the edited item's own StartTime is left
            // alone; its duration is raised to at least 1 so the preview never plays an empty
            // item.
            var playItemData = (ThemeItemDataBackground)activeItem.Clone(false);
            playItemData.StartTime = 0;
            playItemData.Duration = Math.Max (1, playItemData.Duration);

            // if we are playing the background with text, we need to make sure that
            // we have a duration that is bigger, because the text might have an immense duration to play
            // so we might not reach the end of the preview...
            if (fPlaytime > playItemData.Duration-1 )
            {
                // Example: with a 5 s item, a play time of 4.2 is past 4, so playback restarts at
                // 0, while 3.9 resumes at 3.9.
                fPlaytime = 0;
            }

            ThemePreview.PlayItemDatas(new List<ItemData> {playItemData}, fPlaytime);
        }

        /// <summary>
        /// Passing true only sets the flag and never clears it, so a later call with false cannot
        /// cancel a rebind that is still pending.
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
        /// Stops both the pending debounce tick and the preview, so nothing fires on the window
        /// after executeDialog returns.
        /// </summary>
        internal void Abort()
        {
            if (m_updatePreviewTimer != null)
            {
                m_updatePreviewTimer.Stop();
            }

            ThemePreview.Stop();
        }

        /// <summary>
        /// Each state change creates its own one-shot timer that stops itself on the first tick and
        /// rebuilds the preview 250 ms later.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);

            // on OnStateChanged the internal window might be wrong (especially the size) so
            // iam forcing it here to update again, but we need to ensure that we have put it on the
            // UI dispatcher-thread using a timer
            DispatcherTimer timer =new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(250);
            timer.Tick += (object sender, EventArgs args) =>
            {
                DispatcherTimer t = sender as DispatcherTimer;
                if (t != null)
                {
                    t.Stop();
                }
                doUpdatePreview();

            };
            timer.Start();
        }

        /// <summary>
        /// Both standard modal entry points throw, because only executeDialog sets up the theme
        /// items that the preview needs.
        /// </summary>
        public override bool HandleShowModal()
        {
            throw new NotImplementedException("use \"executeDialog\" instead");
        }

        public new bool ShowDialog()
        {
            throw new NotImplementedException("use \"executeDialog\" instead");
        }

        public ThemeItemData StartThemeData { get; protected set; }
        public ThemeItemData EndThemeData { get; protected set; }

        /// <summary>
        /// Returns false without showing anything if either item is null; otherwise it returns true
        /// only when the dialog closed with DialogResult true.
        /// </summary>
        public bool executeDialog(Window parent, ThemeItemData startItem, ThemeItemData endItem, bool bShowOutro)
        {
            if ((startItem == null) || (endItem == null))
            {
                return false;
            }

            // All edits go to these clones, so callers must read the result back through
            // StartThemeData and EndThemeData.
            StartThemeData = (ThemeItemData)startItem.Clone(false);
            EndThemeData = (ThemeItemData)endItem.Clone(false);

            if (bShowOutro)
            {
                OutroRadioButton.IsChecked = true;
            }
            else
            {
                IntroRadioButton.IsChecked = true;
            }

            ShowModal(parent);

            // ShowModal blocks until the window closes, so Abort runs only after the user is done.
            Abort();

            return DialogResult == true;
        }

        // used XAML event handles to react on checking the radio-buttons
        private void switchIntroOutro(object sender, RoutedEventArgs e)
        {
            triggerPreviewUpdate(true);
        }

        /// <summary>
        /// The new duration is clamped to MinItemLength and written to the active item; a debounced
        /// preview follows without rebinding the control.
        /// </summary>
        private void TextItemEditControl_OnDurationChanged(object sender, double fNewDuration)
        {
            if (m_bUpdateTimes)
            {
                return;
            }

            ThemeItemData activeItem = ((IntroRadioButton.IsChecked == true) ? StartThemeData : EndThemeData);
            activeItem.Duration = Math.Max(MovieStudio.Classes.GlobalDefines.MinItemLength, fNewDuration);
            triggerPreviewUpdate(false);
        }

        #region -= ItemEditControlListener =-

        public void EndEdit(bool bEditOk)
        {
        }

        /// <summary>
        /// Any edit reported by the text control schedules a debounced preview, unless a rebind is
        /// still pending.
        /// </summary>
        public void ItemChanged()
        {
            if (!m_bUpdateTimes)
            {
                triggerPreviewUpdate(false);
            }
        }

        #endregion

    }
}
