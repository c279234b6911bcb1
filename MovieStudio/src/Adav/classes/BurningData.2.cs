using System;
using System.Linq;

using Ash_Lang2.Interop;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Peru;

namespace MovieStudio.Adav.classes
{
    /// <summary>
    /// Data container for burning wizard options.
    /// </summary>
    public class BurningData :
        System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Trace output option to log file.
        /// </summary>
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Event handler for property changed event.
        /// </summary>
        private System.ComponentModel.PropertyChangedEventHandler propertyChangedHandler;

        /// <summary>
        /// The drive to be used for burning.
        /// </summary>
        private CustomDrive m_selectedDrive;

        /// <summary>
        /// Boolean value whether content should be copied to disc.
        /// </summary>
        private bool m_bSaveToTarget;

        /// <summary>
        /// Constructor.
        /// </summary>
        public BurningData()
        {
            // The default title comes from the language table, with "My Disc" as fallback.
            m_sTitle = Lang._("MovieStudio.Adav.BurningData.DefaultDiscTitle", "My Disc");

            // retrieving last chosen folder
            string sLastFolder = MainWindow.Instance.LoadString(Classes.GlobalDefines.REG_LASTFOLDER_SELECTDISCOUTPUTFOLDER, "");
            // The last folder is stored as a URI string, and an empty value keeps the empty
            // default path. Fields are set directly because nothing can be subscribed yet during
            // construction.
            if (!String.IsNullOrEmpty(sLastFolder)) {
                m_sSaveToTargetNativePath = Pathes.UriToNativePath(new Peru.Uri(sLastFolder));
            }
        }

        /// <summary>
        /// Event that is triggered if a property of this instance has changed.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add { this.propertyChangedHandler += value; }
            remove { this.propertyChangedHandler -= value; }
        }

        /// <summary>
        /// Content folder to use in case that content should be copied to disc.
        /// </summary>
        public string SaveToTargetNativePath
        {
            get {return m_sSaveToTargetNativePath;}
            set {m_sSaveToTargetNativePath = value; firePropertyChanged("SaveToTargetNativePath");}
        }
        private string m_sSaveToTargetNativePath = "";

        /// <summary>
        /// Specifies whether the content should be copied to target folder.
        /// </summary>
        public bool IsNotSaveToTargetChecked
        {
            // Derived from m_bSaveToTarget and has no setter. Its change notice is raised by the
            // IsSaveToTargetChecked setter.
            get {return !m_bSaveToTarget;}
        }

        /// <summary>
        /// Specifies whether the content should be copied to target folder.
        /// </summary>
        public bool IsSaveToTargetChecked
        {
            get {return m_bSaveToTarget;}
            // Both flags change together, so both bindings are notified on every set, even when
            // the value is unchanged.
            set {m_bSaveToTarget = value; firePropertyChanged("IsSaveToTargetChecked"); firePropertyChanged("IsNotSaveToTargetChecked");}
        }

        /// <summary>
        /// The drive to be used for burning.
        /// </summary>
        public CustomDrive SelectedDrive
        {
            get {return m_selectedDrive;}
            // SelectedWriteSpeed is read through the drive, so it must be refreshed whenever the
            // drive changes.
            set {m_selectedDrive = value; firePropertyChanged("SelectedDrive"); firePropertyChanged("SelectedWriteSpeed");}
        }

        /// <summary>
        /// The currently selected write speed from the drive.
        /// </summary>
        public double SelectedWriteSpeed
        {
            get {
                try {
                    // 0 stands for no drive or no chosen speed. Any exception while reading also
                    // yields 0 and is only logged.
                    if ((m_selectedDrive == null) || (m_selectedDrive.SelectedDriveSpeed == null)) {return 0f;}
                    return m_selectedDrive.SelectedDriveSpeed.Speed;
                }
                catch (Exception e) {
                    log.Exception(e);
                    return 0f;
                }
            }
        }

        /// <summary>
        /// Fires the PropertyChanged event.
        /// </summary>
        /// <param name="sName"></param>
        private void firePropertyChanged(string sName)
        {
            if (propertyChangedHandler != null) {
                propertyChangedHandler(this, new System.ComponentModel.PropertyChangedEventArgs(sName));
            }
        }

        #region disc properties

        /// <summary>
        /// The title of the disc.
        /// </summary>
        public string DiscTitle
        {
            get {return m_sTitle;}
            set {m_sTitle = value; firePropertyChanged("DiscTitle");}
        }

        /// <summary>
        /// The title of the new disc
        /// </summary>
        private string m_sTitle = String.Empty;

        #endregion
    }
}
