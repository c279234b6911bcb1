/*
 * Runs a modal settings dialog that reads saved values through MainWindow.Instance.LoadInt,
 * exposes them as properties that raise PropertyChanged, checks them when the dialog tries to
 * close, and writes them back with StoreInt only when the dialog returns true. HandleShowModal
 * drives the whole sequence. It calls LoadSettings, makes the dialog its own DataContext, and sets
 * up the hardware-encoding check box from the engine's feature flags. It then shows the dialog,
 * stores the settings on OK, and finally updates the preview resolver. The CanClose hook routes
 * every close that is not an abort through CheckSettings, so an invalid value keeps the dialog
 * open. Flags are kept as nullable bools, and durations are exposed to the UI as text.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Ash_Lang2.Interop;
using MovieStudio.Classes;
using MovieStudio.Controls;

namespace MovieStudio.Dialogs
{
    public partial class SettingsDialog : BaseWindow, INotifyPropertyChanged
    {
        private int m_nAutoSaveEveryXMinutes;
        private int m_nEffectLoopSeconds;
        /// <summary>
        /// Durations in seconds, kept as doubles and exposed only through the string properties
        /// DefaultPictureDuration, DefaultTransitionDuration and DefaultOverlayDuration.
        /// </summary>
        private double m_fDefaultPictureDuration;
        private double m_fDefaultTransitionDuration;
        private double m_fDefaultOverlayDuration;

        /// <summary>
        /// Nullable flags; every test on them below uses == true, so null is treated the same as
        /// off.
        /// </summary>
        private bool? m_bAutoSaveEnabled;
        private bool? m_bEffectLoopingEnabled;
        private bool? m_bReverseMouseWheel;
        private bool? m_bCleanupCacheData;
        private bool? m_bDisableBackgroundWorkerThreadsTreeview;

        private bool? m_bDisplayTimelineItemReplaced;
        private bool? m_bDisplayTimelineItemAutoDeleted;
        private bool? m_bDisplayTimelineItemDelete;

        private bool? m_bIntelMediaNvEncEnabled;
        /// <summary>
        /// Snapshot of the hardware-encoding flag as loaded; CheckSettings compares the edited
        /// value against it to tell whether the user changed it.
        /// </summary>
        private bool? m_bIntelMediaNvEncEnabledOnShowDialog;
        public SettingsDialog()
        {
            // LoadSettings overwrites this when HandleShowModal runs.
            m_bReverseMouseWheel = false;

            InitializeComponent();

            HelpTopic = GlobalDefines.HelpIDSettings;

            Owner = MainWindow.Instance;

            Loaded += SettingsDialog_Loaded;
            // Validation runs as the dialog closes rather than as each field is edited.
            CanClose += SettingsDialog_CanClose;
        }

        /// <summary>
        /// An abort always closes without validation; any other close is allowed only when
        /// CheckSettings accepts every value.
        /// </summary>
        private bool SettingsDialog_CanClose(bool bIsAbort)
        {
            if (bIsAbort)
                return true;

            return CheckSettings();
        }

        private void SettingsDialog_Loaded(object sender, RoutedEventArgs e)
        {
            string sTitle = Lang._(
                "MovieStudio.Settingsdialog.Title",
                "Settings");

            Title = sTitle;

            wizardtitle.Data.Title = sTitle;
            wizardtitle.Data.Description = Lang._(
                "MovieStudio.Settingsdialog.Description",
                "You can set common %PROGRAMNAME% settings in this dialog.")
                .Replace("%PROGRAMNAME%", Codeman.ApplicationName);
        }

        /// <summary>
        /// Entry point for showing the dialog; returns true only when the user accepted and the
        /// settings were stored.
        /// </summary>
        public override bool HandleShowModal()
        {
            LoadSettings();

            // Set after LoadSettings so the bindings first read already-loaded values.
            DataContext = this;
            string sCaption = Lang._(
                    "MovieStudio.App.Settings.IntelMediaSettings.Message",
                    "Enable %HARDWARE% hardware encoding");
            // The caption placeholder takes the same hardware name that getIntelMediaNvEncCaption
            // picks from the feature flags.
            sCaption = sCaption.Replace("%HARDWARE%", getIntelMediaNvEncCaption());
            IntelMediaNvEncCheckbox.Content = sCaption;

            // The check box is shown when either the X264 or the Mpeg2 feature is enabled, and
            // collapsed otherwise.
            bool bShowIntelMediaCheckbox =
                    Interop.Moviestudio.Instance.GetFeatures().X264Enabled
                    || Interop.Moviestudio.Instance.GetFeatures().Mpeg2Enabled;
            IntelMediaNvEncCheckbox.Visibility = bShowIntelMediaCheckbox ? Visibility.Visible : Visibility.Collapsed;

            bool? bRet = ShowDialog();

            if (bRet == true)
                StoreSettings();

            // Runs whether or not the dialog was accepted, using the property's current in-dialog
            // value.
            if (DisableBackgroundWorkerThreadsTreeview == true)
                ItemPreviewResolver.Instance.ShutDown();
            else
                ItemPreviewResolver.Instance.PowerUp();

            return (bRet == true);
        }

        /// <summary>
        /// Picks the hardware name from the feature flags, with X264 taking priority: X264 gives
        /// "IntelMedia and NVEnc", Mpeg2 alone gives "NVEnc", and neither gives an empty string.
        /// </summary>
        private string getIntelMediaNvEncCaption()
        {
            if (Interop.Moviestudio.Instance.GetFeatures().X264Enabled)
            {
                return Lang._(
                        "MovieStudio.IntelMediaNvEnc",
                        "IntelMedia and NVEnc");
            }
            else if (Interop.Moviestudio.Instance.GetFeatures().Mpeg2Enabled)
            {
                return Lang._(
                        "MovieStudio.NvEnc",
                        "NVEnc");
            }
            return "";
        }


        private bool CheckValues()
        {
            return true;
        }

        private void LoadSettings()
        {
            // Reset on every load, so a cache cleanup happens only when the box is checked during
            // that showing and the dialog is accepted.
            CleanupCacheData = false;

            // Clamped into 1..30 with a default of 5; for example, a stored 45 loads as 30 and a
            // stored 0 loads as 1.
            AutosaveEveryXMinutes = Math.Max(1, Math.Min(MainWindow.Instance.LoadInt(
                GlobalDefines.REG_AUTOSAVE_EVERY_X_MINUTE,
                5), 30));
            // Any nonzero stored value means enabled; a missing value defaults to 1.
            AutosaveEnabled = MainWindow.Instance.LoadInt(
                GlobalDefines.REG_AUTOSAVE_ENABLED,
                1) != 0;

            EffectLoopingEnabled = MainWindow.Instance.LoadInt(
                GlobalDefines.REG_EFFECTLOOPING_ENABLED,
                1) != 0;
            // Clamped into 5..30 with a default of 10; for example, a stored 3 loads as 5.
            EffectLoopSeconds = Math.Max(5, Math.Min(MainWindow.Instance.LoadInt(
                GlobalDefines.REG_AUTOSAVE_EFFECTLOOPING_SECONDS,
                10), 30));

            ReverseMouseWheel = MainWindow.Instance.LoadInt(
                GlobalDefines.REG_REVERSE_MOUSEWHEEL,
                0) != 0;

            // Stored as -2 to show the prompt and -1 to hide it, and a missing entry defaults to
            // -2 (shown). Any value below -1 counts as shown: -2 gives true, while -1 and 0 both
            // give false.
            DisplayTimelineItemReplaced =
                MainWindow.Instance.LoadInt(
                    GlobalDefines.REG_HIDE_DIALOG_TIMELINE_ITEM_REPLACED,
                    -2) < -1;
            DisplayTimelineItemAutoDeleted =
                MainWindow.Instance.LoadInt(
                    GlobalDefines.REG_HIDE_DIALOG_TIMELINE_ITEM_AUTODELETED,
                    -2) < -1;
            DisplayTimelineItemDelete =
                MainWindow.Instance.LoadInt(
                    GlobalDefines.REG_HIDE_DIALOG_TIMELINE_ITEM_ASKFORDELETE,
                    -2) < -1;

            DisableBackgroundWorkerThreadsTreeview = MainWindow.Instance.LoadInt(
                GlobalDefines.REG_DISABLE_THREADS_TREEVIEW,
                0) != 0;

            // Only an exact 1 counts as enabled here, unlike the other flags, which accept any
            // nonzero value; the default is 1.
            m_bIntelMediaNvEncEnabledOnShowDialog = MainWindow.Instance.LoadInt(
                GlobalDefines.REG_LOAD_INTELMEDIA_NVENC,
                1) == 1;
            // The property starts out equal to the snapshot, so CheckSettings reports a change
            // only after the user edits it.
            IntelMediaNvEncEnabled = m_bIntelMediaNvEncEnabledOnShowDialog;


            // The fields are written directly, bypassing the string setters and their parsing, so
            // each change is announced by hand to refresh the bindings.
            m_fDefaultPictureDuration = MainWindow.Instance.DefaultPictureItemLength;
            firePropertyChanged("DefaultPictureDuration");
            m_fDefaultTransitionDuration = MainWindow.Instance.DefaultTransitionItemLength;
            firePropertyChanged("DefaultTransitionDuration");
            m_fDefaultOverlayDuration = MainWindow.Instance.DefaultOverlayItemLength;
            firePropertyChanged("DefaultOverlayDuration");
        }

        /// <summary>
        /// Called only after the dialog returned true, by which point CheckSettings has passed.
        /// </summary>
        private void StoreSettings()
        {
            // Clamped again before storing, because CheckSettings checks the minutes only while
            // autosave is enabled; for example, 0 with autosave off is stored as 1.
            MainWindow.Instance.StoreInt(
                GlobalDefines.REG_AUTOSAVE_EVERY_X_MINUTE,
                Math.Min(30, Math.Max(1, AutosaveEveryXMinutes)));
            // Clamped into 5..30 for the same reason, since the loop seconds are checked only
            // while looping is enabled.
            MainWindow.Instance.StoreInt(
                GlobalDefines.REG_AUTOSAVE_EFFECTLOOPING_SECONDS,
                Math.Min(30, Math.Max(5, EffectLoopSeconds)));
            MainWindow.Instance.StoreInt(
                GlobalDefines.REG_DISABLE_THREADS_TREEVIEW,
                (DisableBackgroundWorkerThreadsTreeview == true) ? 1 : 0);
            MainWindow.Instance.StoreInt(
                GlobalDefines.REG_AUTOSAVE_ENABLED,
                (AutosaveEnabled == true) ? 1 : 0);
            MainWindow.Instance.StoreInt(
                GlobalDefines.REG_EFFECTLOOPING_ENABLED,
                (EffectLoopingEnabled == true) ? 1 : 0);
            MainWindow.Instance.StoreInt(
                GlobalDefines.REG_REVERSE_MOUSEWHEEL,
                (ReverseMouseWheel == true) ? 1 : 0);
            // Inverse of the encoding in LoadSettings: true is stored as -2 (show) and false as -1
            // (hide).
            MainWindow.Instance.StoreInt(
                GlobalDefines.REG_HIDE_DIALOG_TIMELINE_ITEM_REPLACED,
                (DisplayTimelineItemReplaced == true) ? -2 : -1);
            MainWindow.Instance.StoreInt(
                GlobalDefines.REG_HIDE_DIALOG_TIMELINE_ITEM_AUTODELETED,
                (DisplayTimelineItemAutoDeleted == true) ? -2 : -1);
            MainWindow.Instance.StoreInt(
                GlobalDefines.REG_HIDE_DIALOG_TIMELINE_ITEM_ASKFORDELETE,
                (DisplayTimelineItemDelete == true) ? -2 : -1);
            // Stored as 1 or 0, matching the exact == 1 test in LoadSettings.
            MainWindow.Instance.StoreInt(
                GlobalDefines.REG_LOAD_INTELMEDIA_NVENC,
                (IntelMediaNvEncEnabled == true) ? 1 : 0);

            // Durations are written without clamping; their ranges were enforced by CheckSettings
            // before the dialog could close.
            MainWindow.Instance.DefaultPictureItemLength = m_fDefaultPictureDuration;
            MainWindow.Instance.DefaultTransitionItemLength = m_fDefaultTransitionDuration;
            MainWindow.Instance.DefaultOverlayItemLength = m_fDefaultOverlayDuration;
            // Called after the autosave values have been stored.
            MainWindow.Instance.UpdateProjectAutoSave();

            // Clears the preview cache once, only on an accepted dialog with the box checked.
            if (CleanupCacheData == true)
                VideoPreviewItemCache.Instance.CleanupCache();
        }

        /// <summary>
        /// Each bindable property below just stores the value and raises PropertyChanged under its
        /// own name. None of them checks ranges; CheckSettings and the clamps in LoadSettings and
        /// StoreSettings do that.
        /// </summary>
        public bool? CleanupCacheData
        {
            get
            {
                return m_bCleanupCacheData;
            }
            set
            {
                m_bCleanupCacheData = value;
                firePropertyChanged("CleanupCacheData");
            }
        }
        public bool? ReverseMouseWheel
        {
            get
            {
                return m_bReverseMouseWheel;
            }
            set
            {
                m_bReverseMouseWheel = value;
                firePropertyChanged("ReverseMouseWheel");
            }
        }
        public bool? EffectLoopingEnabled
        {
            get
            {
                return m_bEffectLoopingEnabled;
            }
            set
            {
                m_bEffectLoopingEnabled = value;
                firePropertyChanged("EffectLoopingEnabled");
            }
        }
        public int EffectLoopSeconds
        {
            get
            {
                return m_nEffectLoopSeconds;
            }
            set
            {
                m_nEffectLoopSeconds = value;
                firePropertyChanged("EffectLoopSeconds");
            }
        }

        public bool? DisableBackgroundWorkerThreadsTreeview
        {
            get
            {
                return m_bDisableBackgroundWorkerThreadsTreeview;
            }
            set
            {
                m_bDisableBackgroundWorkerThreadsTreeview = value;
                firePropertyChanged("DisableBackgroundWorkerThreadsTreeview");
            }
        }
        public bool? AutosaveEnabled
        {
            get
            {
                return m_bAutoSaveEnabled;
            }
            set
            {
                m_bAutoSaveEnabled = value;
                firePropertyChanged("AutosaveEnabled");
            }
        }
        public int AutosaveEveryXMinutes
        {
            get
            {
                return m_nAutoSaveEveryXMinutes;
            }
            set
            {
                m_nAutoSaveEveryXMinutes = value;
                firePropertyChanged("AutosaveEveryXMinutes");
            }
        }
        public bool? IntelMediaNvEncEnabled
        {
            get
            {
                return m_bIntelMediaNvEncEnabled;
            }
            set
            {
                m_bIntelMediaNvEncEnabled = value;
                firePropertyChanged("IntelMediaNvEncEnabled");
            }
        }

        public bool? DisplayTimelineItemDelete
        {
            get
            {
                return m_bDisplayTimelineItemDelete;
            }
            set
            {
                m_bDisplayTimelineItemDelete = value;
                firePropertyChanged("DisplayTimelineItemDelete");
            }
        }
        public bool? DisplayTimelineItemAutoDeleted
        {
            get
            {
                return m_bDisplayTimelineItemAutoDeleted;
            }
            set
            {
                m_bDisplayTimelineItemAutoDeleted = value;
                firePropertyChanged("DisplayTimelineItemAutoDeleted");
            }
        }
        public bool? DisplayTimelineItemReplaced
        {
            get
            {
                return m_bDisplayTimelineItemReplaced;
            }
            set
            {
                m_bDisplayTimelineItemReplaced = value;
                firePropertyChanged("DisplayTimelineItemReplaced");
            }
        }

        /// <summary>
        /// The getter formats with "N1" (one decimal) in the current culture, so 5 shows as "5.0".
        /// The setter turns commas into dots and parses with the invariant culture, so "2,5" and
        /// "2.5" both give 2.5. An empty or unparseable text gives 0.0.
        /// </summary>
        public String DefaultPictureDuration
        {
            get
            {
                return m_fDefaultPictureDuration.ToString("N1");
            }
            set
            {
                String sTmp = value;

                if (String.IsNullOrEmpty(sTmp))
                    m_fDefaultPictureDuration = 0.0;
                else if (double.TryParse(sTmp.Replace(",","."), NumberStyles.Any, CultureInfo.InvariantCulture, out m_fDefaultPictureDuration) == false)
                    m_fDefaultPictureDuration = 0.0;

                firePropertyChanged("DefaultPictureDuration");
            }
        }
        /// <summary>
        /// Same formatting and parsing rules as DefaultPictureDuration.
        /// </summary>
        public String DefaultTransitionDuration
        {
            get
            {
                return m_fDefaultTransitionDuration.ToString("N1");
            }
            set
            {
                String sTmp = value;

                if (String.IsNullOrEmpty(sTmp))
                    m_fDefaultTransitionDuration = 0.0;
                else if (double.TryParse(sTmp.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out m_fDefaultTransitionDuration) == false)
                    m_fDefaultTransitionDuration = 0.0;

                firePropertyChanged("DefaultTransitionDuration");
            }
        }
        /// <summary>
        /// Same formatting and parsing rules as DefaultPictureDuration.
        /// </summary>
        public String DefaultOverlayDuration
        {
            get
            {
                return m_fDefaultOverlayDuration.ToString("N1");
            }
            set
            {
                String sTmp = value;

                if (String.IsNullOrEmpty(sTmp))
                    m_fDefaultOverlayDuration = 0.0;
                else if (double.TryParse(sTmp.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out m_fDefaultOverlayDuration) == false)
                    m_fDefaultOverlayDuration = 0.0;

                firePropertyChanged("DefaultOverlayDuration");
            }
        }

        private void firePropertyChanged(string sName)
        {
            // Checked for null because the event has no subscribers until a binding attaches.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(sName));
        }

        /// <summary>
        /// Checks the values in a fixed order and stops at the first bad one, showing an error and
        /// returning false. The autosave minutes must be 1..30 and the loop seconds 5..30, each
        /// checked only while its feature is enabled. The picture duration must be from
        /// MinItemLength to MaxItemLengthNew, and the transition and overlay durations from
        /// MinItemLength to half of MaxItemLengthNew.
        /// </summary>
        private bool CheckSettings()
        {

            if (AutosaveEnabled == true)
            {
                if (AutosaveEveryXMinutes < 1 || AutosaveEveryXMinutes > 30)
                {
                    string sCaption1 = Lang._(
                        "MovieStudio.App.Settings.AutoSaveValue.Caption",
                        "Invalid time value");
                    string sMsg1 = Lang._(
                        "MovieStudio.App.Settings.AutoSaveValue.Message",
                        "Please select a value between %MIN% and %MAX% minutes for the autosave intervall.")
                        .Replace("%MIN%", "1")
                        .Replace("%MAX%", "30");

                    MessageDialog.Show(sMsg1, sCaption1, MessageBoxButton.OK, MessageBoxImage.Hand);

                    return false;
                }
            }

            // The effect-looping message shares its caption key with the autosave message.
            if (EffectLoopingEnabled == true)
            {
                if (EffectLoopSeconds < 5 || EffectLoopSeconds > 30)
                {
                    string sCaption1 = Lang._(
                        "MovieStudio.App.Settings.AutoSaveValue.Caption",
                        "Invalid time value");
                    string sMsg1 = Lang._(
                        "MovieStudio.App.Settings.EffectLoopingEnabled.Message",
                        "Please select a value between %MIN% and %MAX% seconds for the looping interval.")
                        .Replace("%MIN%", "5")
                        .Replace("%MAX%", "30");

                    MessageDialog.Show(sMsg1, sCaption1, MessageBoxButton.OK, MessageBoxImage.Hand);

                    return false;
                }
            }

            if (m_fDefaultPictureDuration < GlobalDefines.MinItemLength || m_fDefaultPictureDuration > GlobalDefines.MaxItemLengthNew)
            {
                string sCaption1 = Lang._(
                    "MovieStudio.App.Settings.DefaultPictureDuration.Caption",
                    "Invalid picture duration");
                string sMsg1 = Lang._(
                    "MovieStudio.App.Settings.DefaultPictureDuration.Message",
                    "Please select a value between %MIN% and %MAX% seconds as default picture display duration.")
                    .Replace("%MIN%", GlobalDefines.MinItemLength.ToString("N1"))
                    .Replace("%MAX%", GlobalDefines.MaxItemLengthNew.ToString("N1"));

                MessageDialog.Show(sMsg1, sCaption1, MessageBoxButton.OK, MessageBoxImage.Hand);

                return false;
            }
            // Transitions may be at most half as long as the picture limit, and the limit shown in
            // the message is computed the same way.
            if (m_fDefaultTransitionDuration < GlobalDefines.MinItemLength || m_fDefaultTransitionDuration > (GlobalDefines.MaxItemLengthNew / 2.0))
            {
                string sCaption1 = Lang._(
                    "MovieStudio.App.Settings.DefaultTransitionDuration.Caption",
                    "Invalid transition duration");
                string sMsg1 = Lang._(
                    "MovieStudio.App.Settings.DefaultTransitionDuration.Message",
                    "Please select a value between %MIN% and %MAX% seconds for the default duration of transitions.")
                    .Replace("%MIN%", GlobalDefines.MinItemLength.ToString("N1"))
                    .Replace("%MAX%", (GlobalDefines.MaxItemLengthNew / 2.0).ToString("N1"));

                MessageDialog.Show(sMsg1, sCaption1, MessageBoxButton.OK, MessageBoxImage.Hand);

                return false;
            }
            if (m_fDefaultOverlayDuration < GlobalDefines.MinItemLength || m_fDefaultOverlayDuration > (GlobalDefines.MaxItemLengthNew / 2.0))
            {
                string sCaption1 = Lang._(
                    "MovieStudio.App.Settings.DefaultOverlayDuration.Caption",
                    "Invalid text + overlay duration");
                string sMsg1 = Lang._(
                    "MovieStudio.App.Settings.DefaultOverlayDuration.Message",
                    "Please select a value between %MIN% and %MAX% seconds as default display duration for text and overlay items.")
                    .Replace("%MIN%", GlobalDefines.MinItemLength.ToString("N1"))
                    .Replace("%MAX%", (GlobalDefines.MaxItemLengthNew / 2.0).ToString("N1"));

                MessageDialog.Show(sMsg1, sCaption1, MessageBoxButton.OK, MessageBoxImage.Hand);

                return false;
            }

            // A nullable comparison, so any difference from the snapshot counts as a change. The
            // message only informs the user and never blocks the close; the method still returns
            // true.
            if (m_bIntelMediaNvEncEnabledOnShowDialog != IntelMediaNvEncEnabled)
            {
                string sCaption = Lang._(
                    "MovieStudio.App.Settings.IntelMediaSettingsChanged.Caption",
                    "Invalid transition duration");
                string sMsg = Lang._(
                    "MovieStudio.App.Settings.IntelMediaSettingsChanged.Message",
                    "You've %ENABLED_OR_DISABLED% the %HARDWARE% support.\nThese changes only take effect after you restart %APPNAME%");
                sMsg = sMsg.Replace("%HARDWARE%", getIntelMediaNvEncCaption());
                sMsg = sMsg.Replace("%APPNAME%", Codeman.ApplicationName);
                // Fills the placeholder with the localized word "enabled" or "disabled", depending
                // on the new value.
                if (IntelMediaNvEncEnabled == true)
                    sMsg = sMsg.Replace("%ENABLED_OR_DISABLED%", Lang._(
                        "MovieStudio.App.Enabled",
                        "enabled"));
                else
                    sMsg = sMsg.Replace("%ENABLED_OR_DISABLED%", Lang._(
                        "MovieStudio.App.Disabled",
                        "disabled"));

                MessageDialog.Show(sMsg, sCaption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }

            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
