/*
 * Settings dialog that loads the autosave options, the timeline-replacement notice flag and the
 * default picture and transition durations from the main window. It exposes them as bindable
 * properties, validates them on a confirmed close and writes them back. HandleShowModal fixes the
 * order: load, bind, show, and store only when the dialog returns true. The durations are held as
 * doubles but bound as strings, formatted to one decimal place. The cache-cleanup option starts
 * unchecked on every load and is acted on only when the settings are stored.
 */
using MovieStudio.Classes;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Ash_Lang2.Interop;

namespace MovieStudio.Dialogs
{
    public partial class SettingsDialog : BaseWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Hides the inherited member of the same name; this is the event that firePropertyChanged
        /// raises for the bindings.
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged;
        
        #region private members
        private int m_nAutoSaveEveryXMinutes;
        /// <summary>
        /// The flags are nullable to match their bool? properties; StoreSettings compares them with
        /// true, so null is stored like false.
        /// </summary>
        private bool? m_bAutoSaveEnabled;
        private bool? m_bCleanupCacheData;
        private bool? m_bDisplayTimelineItemReplaced;
        private double m_fDefaultPictureDuration;
        private double m_fDefaultTransitionDuration;
        #endregion

        public SettingsDialog()
        {
            InitializeComponent();
            HelpTopic = GlobalDefines.HelpIDSettings;

            Owner = MainWindow.Instance;
            Loaded += SettingsDialog_Loaded;
            CanClose += SettingsDialog_CanClose;
        }

        /// <summary>
        /// An aborted close is always allowed; a confirmed close depends on CheckSettings.
        /// </summary>
        private bool SettingsDialog_CanClose(bool bIsAbort)
        {
            if (bIsAbort)
                return true;

            return CheckSettings();
        }

        private void SettingsDialog_Loaded(object sender, RoutedEventArgs e)
        {
            string sTitle = Lang._("MovieStudio.Settingsdialog.Title", "Settings");
            this.Title = sTitle;
            wizardtitle.Data.Title = sTitle;
            wizardtitle.Data.Description = Lang._("MovieStudio.Settingsdialog.Description", "You can set common %PROGRAMNAME% settings in this dialog.").Replace("%PROGRAMNAME%", Codeman.ApplicationName);
        }

        /// <summary>
        /// LoadSettings runs before DataContext is set, so the bindings read the loaded values when
        /// they first attach. Nothing is written back unless ShowDialog returns true.
        /// </summary>
        public override bool HandleShowModal()
        {
            LoadSettings();
            DataContext = this;
            bool bRetVal = ShowDialog() == true;
            if (bRetVal)
                StoreSettings();
            return bRetVal;
        }

        private bool CheckValues()
        {
            // Returns true in every case; the checks that can block closing are in CheckSettings.
            return true;
        }

        private void LoadSettings()
        {
            // Reset on every load, so clearing the cache is a one-off action for a single
            // confirmed close.
            CleanupCacheData = false;
            // The stored interval is clamped to 1..30 minutes, with 5 as the default: a stored 0
            // loads as 1 and a stored 45 loads as 30.
            AutosaveEveryXMinutes = Math.Max(1, Math.Min(MainWindow.Instance.LoadInt(GlobalDefines.REG_AUTOSAVE_EVERY_X_MINUTE, 5), 30));
            AutosaveEnabled = MainWindow.Instance.LoadInt(GlobalDefines.REG_AUTOSAVE_ENABLED, 1) !=0;
            // The stored value means "hide", so it is inverted: the default 0 loads as
            // DisplayTimelineItemReplaced = true.
            DisplayTimelineItemReplaced = MainWindow.Instance.LoadInt(GlobalDefines.REG_HIDE_DIALOG_TIMELINE_ITEM_REPLACED, 0) == 0;
            // The fields are set directly and the change is raised by hand, because the public
            // setters of the durations take strings.
            m_fDefaultPictureDuration = MainWindow.Instance.DefaultPictureItemLength;
            firePropertyChanged("DefaultPictureDuration");
            m_fDefaultTransitionDuration = MainWindow.Instance.DefaultTransitionItemLength;
            firePropertyChanged("DefaultTransitionDuration");
        }

        private void StoreSettings()
        {
            // Clamped again to 1..30, and stored even when autosave is disabled.
            MainWindow.Instance.StoreInt(GlobalDefines.REG_AUTOSAVE_EVERY_X_MINUTE, Math.Min(30, Math.Max(1, AutosaveEveryXMinutes)));
            MainWindow.Instance.StoreInt(GlobalDefines.REG_AUTOSAVE_ENABLED, AutosaveEnabled == true ? 1 : 0);
            // Inverted back to a "hide" flag; false and null are both stored as 1.
            MainWindow.Instance.StoreInt(GlobalDefines.REG_HIDE_DIALOG_TIMELINE_ITEM_REPLACED, DisplayTimelineItemReplaced != true ? 1 : 0);
            MainWindow.Instance.DefaultPictureItemLength = m_fDefaultPictureDuration;
            MainWindow.Instance.DefaultTransitionItemLength = m_fDefaultTransitionDuration;
            // Called after both autosave values have been stored.
            MainWindow.Instance.UpdateProjectAutoSave();
            if (CleanupCacheData==true)
            {
                VideoPreviewItemCache.Instance.CleanupCache();
            }
        }

        /// <summary>
        /// property for cleanup cache preview images
        /// </summary>
        public bool? CleanupCacheData
        {
            get { return m_bCleanupCacheData; }
            set
            {
                m_bCleanupCacheData = value;
                firePropertyChanged("CleanupCacheData");
            }
        }

        /// <summary>
        /// property for autosave enabled
        /// </summary>
        public bool? AutosaveEnabled
        {
            get { return m_bAutoSaveEnabled; }
            set
            {
                m_bAutoSaveEnabled = value;
                firePropertyChanged("AutosaveEnabled");
            }
        }

        /// <summary>
        /// property for autosave every x minutes
        /// </summary>
        public int AutosaveEveryXMinutes
        {
            get { return m_nAutoSaveEveryXMinutes; }
            set
            {
                m_nAutoSaveEveryXMinutes = value;
                firePropertyChanged("AutosaveEveryXMinutes");
            }
        }

        /// <summary>
        /// property for displaying the notice when a timeline item was replaced
        /// </summary>
        public bool? DisplayTimelineItemReplaced
        {
            get { return m_bDisplayTimelineItemReplaced; }
            set
            {
                m_bDisplayTimelineItemReplaced = value;
                firePropertyChanged("DisplayTimelineItemReplaced");
            }
        }

        public string DefaultPictureDuration
        {
            get
            {
                // "N1" formats in the current culture, so 5 shows as "5.0" or "5,0" depending on
                // the culture.
                return m_fDefaultPictureDuration.ToString("N1");
            }
            set
            {
                string sVal=value;
                if (string.IsNullOrEmpty(sVal))
                {
                    m_fDefaultPictureDuration = 0;
                }
                else if (!double.TryParse(sVal.Replace(",", "."), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out m_fDefaultPictureDuration))
                    m_fDefaultPictureDuration = 0;
                firePropertyChanged("DefaultPictureDuration");
            }
        }

        public string DefaultTransitionDuration
        {
            get
            {
                return m_fDefaultTransitionDuration.ToString("N1");
            }
            set
            {
                string sVal = value;
                if (string.IsNullOrEmpty(sVal))
                {
                    m_fDefaultTransitionDuration = 0;
                }
                else if (!double.TryParse(sVal.Replace(",", "."), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out m_fDefaultTransitionDuration))
                    m_fDefaultTransitionDuration = 0;
                firePropertyChanged("DefaultTransitionDuration");
            }
        }

        private void firePropertyChanged(string sName)
        {
            if (PropertyChanged!=null)
                PropertyChanged(this, new PropertyChangedEventArgs(sName));
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, which shows a message and returns
        /// false. The interval is only checked while autosave is enabled.
        /// </summary>
        private bool CheckSettings()
        {
            if (AutosaveEnabled==true)
            {
                if (AutosaveEveryXMinutes < 1 || AutosaveEveryXMinutes > 30)
                {
                    string sInfo = Lang._("MovieStudio.App.Settings.AutoSaveValue.Caption", "Invalid time value");
                    string sWarning = Lang._("MovieStudio.App.Settings.AutoSaveValue.Message", "Please select a value between %MIN% and %MAX% minutes for the autosave intervall.").Replace("%MIN%", "1").Replace("%MAX%", "30");
                    MessageDialog.Show(sWarning, sInfo, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
            }

            // The picture duration must lie within GlobalDefines.MinItemLength and MaxItemLength
            // inclusive, and the message quotes both bounds to one decimal place.
            if (m_fDefaultPictureDuration < GlobalDefines.MinItemLength || m_fDefaultPictureDuration > GlobalDefines.MaxItemLength )
            {
                string sInfo = Lang._("MovieStudio.App.Settings.DefaultPictureDuration.Caption", "Invalid picture duration");
                string sWarning = Lang._("MovieStudio.App.Settings.DefaultPictureDuration.Message", "Please select a value between %MIN% and %MAX% seconds for the default duration of pictures.").Replace("%MIN%", GlobalDefines.MinItemLength.ToString("N1")).Replace("%MAX%", GlobalDefines.MaxItemLength.ToString("N1"));
                MessageDialog.Show(sWarning, sInfo, MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            // Transitions are capped at half of MaxItemLength; if MaxItemLength were 60, the
            // largest accepted value would be 30.0.
            if (m_fDefaultTransitionDuration < GlobalDefines.MinItemLength || m_fDefaultTransitionDuration > GlobalDefines.MaxItemLength/2.0)
            {
                string sInfo = Lang._("MovieStudio.App.Settings.DefaultTransitionDuration.Caption", "Invalid transition duration");
                string sWarning = Lang._("MovieStudio.App.Settings.DefaultTransitionDuration.Message", "Please select a value between %MIN% and %MAX% seconds for the default duration of transitions.").Replace("%MIN%", GlobalDefines.MinItemLength.ToString("N1")).Replace("%MAX%", (GlobalDefines.MaxItemLength/2.0).ToString("N1"));
                MessageDialog.Show(sWarning, sInfo, MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            return true;
        }
    }
}
