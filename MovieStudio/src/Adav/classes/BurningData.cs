/*
 * Holds the settings a disc burn is set up with (disc title, whether and where to save to a target
 * folder, the chosen drive and its write speed) as bindable properties. The constructor seeds the
 * title from a localized default and the target path from the last folder stored under a
 * MainWindow setting. Each setter then raises PropertyChanged through firePropertyChanged, also
 * for the derived read-only properties, so bindings on those refresh too.
 */
using System;
using System.ComponentModel;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Classes;
using Peru;

namespace MovieStudio.Adav.classes
{
    public class BurningData : INotifyPropertyChanged
    {
        #region INofityPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Constructors
        public BurningData()
        {
            m_sTitle = Ash_Lang2.Interop.Lang._("MovieStudio.Adav.BurningData.DefaultDiscTitle", "My Disc");

            //Get last usedroot output folder
            string sFolderUri = MainWindow.Instance.LoadString(GlobalDefines.REG_LASTFOLDER_SELECTDISCOUTPUTFOLDER, "");
            // Skipped when nothing was stored, so the path keeps its field initializer value
            // instead of converting an empty URI.
            if (!string.IsNullOrEmpty(sFolderUri))
            {
                m_sSaveToTargetNativePath = Pathes.UriToNativePath(new Peru.Uri(sFolderUri));
            }
        }
        #endregion

        #region Properties

        public string SaveToTargetNativePath { 
            get { return m_sSaveToTargetNativePath; }
            // Like every setter here, this raises PropertyChanged even when the new value equals
            // the old one.
            set { m_sSaveToTargetNativePath = value; firePropertyChanged("SaveToTargetNativePath"); }
        }

        private string m_sSaveToTargetNativePath = "";

        public bool IsNotSaveToTargetChecked
        {
            get
            {return !m_bSaveToTarget;}
        }

        public bool IsSaveToTargetChecked
        {
            get { return m_bSaveToTarget; }
            // IsNotSaveToTargetChecked has no field or setter of its own, so its change is
            // announced here along with the flag it inverts.
            set { m_bSaveToTarget = value; firePropertyChanged("IsSaveToTargetChecked"); firePropertyChanged("IsNotSaveToTargetChecked"); }
        }

        public CustomDrive SelectedDrive
        {
            get { return m_selectedDrive; }
            // SelectedWriteSpeed is computed from the drive, so bindings to it are told to re-read
            // when the drive changes.
            set { m_selectedDrive = value; firePropertyChanged("SelectedDrive"); firePropertyChanged("SelectedWriteSpeed"); }
        }

        public double SelectedWriteSpeed
        {
            get
            {
                // Yields 0 when there is no drive, when the drive has no selected speed, or when
                // reading throws (the exception is logged).
                try
                {
                    if(null == m_selectedDrive)
                        return 0.0;

                    if (m_selectedDrive.SelectedDriveSpeed == null)
                        return 0.0;

                    return m_selectedDrive.SelectedDriveSpeed.Speed;
                }
                catch (Exception exc)
                {
                    log.Exception(exc);
                    return 0;
                }
            }
        }
        #endregion

        #region Private methods

        void firePropertyChanged(string sName)
        {
            // With no subscribers, nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(sName));
            }
        }
        #endregion

        #region Private member
        //Variable for Log handling
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        private string m_sTitle = string.Empty;

        private bool m_bSaveToTarget;
        private CustomDrive m_selectedDrive;
        #endregion


        public string DiscTitle
        {
            get { return m_sTitle; }
            set { m_sTitle = value; firePropertyChanged("DiscTitle"); }
        }
    }
}
