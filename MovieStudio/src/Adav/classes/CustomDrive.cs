using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using Adav2.Interop;
using Adav2.Interop.Types;

using Ash_Lang2.Interop;
using Common.Logging.Classes;
using Common.Logging.Interfaces;

using MovieStudio.Classes;

namespace MovieStudio.Adav.classes
{
    /// <summary>
    /// Represents a drive with neccessary data for user interface.
    /// Includes an ADAV.Drive object.
    /// </summary>
    public class CustomDrive :
        INotifyPropertyChanged
    {
        #region private data

        /// <summary>
        /// Trace output option to log file.
        /// </summary>
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Drive speeds
        /// </summary>
        private ObservableCollection<DriveSpeed> m_driveSpeeds;

        /// <summary>
        /// Worker thread reading out disc status.
        /// </summary>
        private BackgroundWorker reloadWorker;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="sPath"></param>
        /// <param name="sName"></param>
        /// <param name="nCapacityBytes"></param>
        /// <param name="sMediumTitle"></param>
        /// <param name="bIsLoading"></param>
        public CustomDrive(
            string sPath, string sName,
            Int64 nCapacityBytes, string sMediumTitle,
            Boolean bIsLoading = false)
        {
            m_sPath = sPath;
            m_sName = sName;
            m_nCapacityBytes = nCapacityBytes;
            // A negative capacity marks a drive without a disc; -1 is the value this class uses
            // for that.
            if (nCapacityBytes >= 0) { m_bHasDisc = true; }
            m_sMediumTitle = sMediumTitle;
            m_bIsLoading = bIsLoading;

            // Created in both constructors, so DriveSpeeds stays non-null until the instance is
            // disposed.
            m_driveSpeeds = new ObservableCollection<DriveSpeed>();
        }

        /// <summary>
        /// Constructor that takes an ADAV drive object and its serial number.
        /// If onDriveOkCheckCallback isn't null: The call back used to validate that the
        /// drive contains a valid disc.
        /// </summary>
        /// <param name="drive"></param>
        /// <param name="onDriveOkCheckCallback"></param>
        /// <param name="bMakeFullReload"></param>
        public CustomDrive(Drive drive, DriveOkHandler onDriveOkCheckCallback, Boolean bMakeFullReload = false)
        {
            // This instance owns its own copy of the drive and disposes it in DisposeInstance.
            m_drive = (Drive) drive.Clone();
            m_driveSpeeds = new ObservableCollection<DriveSpeed>();
            if (m_drive == null) {return;}

            this.Path = m_drive.Path;
            this.Name = m_drive.Name;

            if (onDriveOkCheckCallback != null) {
                // Kept so DisposeInstance can unsubscribe exactly this callback.
                m_onDriveOkCheckCallback = onDriveOkCheckCallback;
                this.OnDriveOkCheck += m_onDriveOkCheckCallback;
            }

            // Without bMakeFullReload the worker skips drive.Reload and reads the state as the
            // copy holds it. TriggerReload's own default is true.
            TriggerReload(bMakeFullReload);
        }

        #endregion

        #region event handling

        /// <summary>
        /// The drive's path (e.g. "D:\").
        /// </summary>
        public String Path
        {
            get {return m_sPath;}
            // DriveLetter is derived from the path, so it is notified too.
            set {m_sPath = value;firePropertyChanged("Path");firePropertyChanged("DriveLetter");}
        }

        /// <summary>
        /// Name of drive.
        /// </summary>
        public String Name
        {
            get {return m_sName;}
            set {m_sName = value;firePropertyChanged("Name");}
        }

        /// <summary>
        /// The Drive's letter.
        /// </summary>
        public String DriveLetter
        {
            // The first character of the path, e.g. "D:\" gives "D".
            get {if (m_sPath != null) {return m_sPath.Substring(0, 1);} return null;}
        }

        /// <summary>
        /// Tells whether drive has a disc.
        /// </summary>
        public Boolean HasDisc
        {
            get {return m_bHasDisc;}
            // Disc and DriveIcon both depend on the disc flag.
            set {m_bHasDisc = value;firePropertyChanged("HasDisc");firePropertyChanged("Disc");firePropertyChanged("DriveIcon");}
        }

        /// <summary>
        /// The drive's free capacity in bytes.
        /// </summary>
        public Int64 CapacityBytesValue
        {
            // Write-only. A value below zero makes the capacity strings show a status text instead
            // of a size.
            set {m_nCapacityBytes = value;firePropertyChanged("CapacityBytesTitleString");firePropertyChanged("CapacityBytesValueString");}
        }

        /// <summary>
        /// The drive's capacity in bytes.
        /// </summary>
        public String CapacityBytesTitleString
        {
            // With no size to show, the label reads as a state, matching the status text of
            // CapacityBytesValueString.
            get {if (m_nCapacityBytes < 0) {return Lang._("MovieStudio.CustomDrive.CapacityState", "State:");} return Lang._("MovieStudio.CustomDrive.Capacity", "Capacity:");}
        }

        /// <summary>
        /// The drive's capacity in bytes.
        /// </summary>
        public String CapacityBytesValueString
        {
            get {
                if (m_nCapacityBytes < 0) {
                    // Loading takes precedence over "No disc." because the capacity is also -1
                    // while loading.
                    if (IsLoading) {return Lang._("MovieStudio.CustomDrive.CapacityIsLoading", "Loading...");}
                    return Lang._("MovieStudio.CustomDrive.CapacityNoDisc", "No disc.");
                }
                string sResult = "%SIZE%";
                sResult = sResult.Replace("%SIZE%", utils.signedBytesToString(m_nCapacityBytes));
                return sResult;
            }
        }

        /// <summary>
        /// The drive's capacity in bytes.
        /// </summary>
        public String CapacityBytesString
        {
            get {
                if (m_nCapacityBytes < 0) {
                    if (IsLoading) {return Lang._("MovieStudio.CustomDrive.CapacityIsLoading", "Loading...");}
                    return Lang._("MovieStudio.CustomDrive.CapacityNoDisc", "No disc.");
                }
                string sResult = Lang._("MovieStudio.CustomDrive.Capacity.String", "Capacity: %SIZE%");
                sResult = sResult.Replace("%SIZE%", utils.signedBytesToString(m_nCapacityBytes));
                return sResult;
            }
        }

        /// <summary>
        /// Telst whether drive speeds are selectable.
        /// </summary>
        public Boolean AreDriveSpeedsSelectable
        {
            // The null check covers a disposed instance, where the speed list is set to null.
            get {return !IsLoading && m_driveSpeeds != null && m_driveSpeeds.Count > 0;}
        }

        /// <summary>
        /// Drive speeds.
        /// </summary>
        public ObservableCollection<DriveSpeed> DriveSpeeds
        {
            get {return m_driveSpeeds;}
        }

        /// <summary>
        /// A weak reference that  points to this instance.
        /// </summary>
        public WeakReference DriveRefence
        {
            // Each read returns a new WeakReference, and holding it does not keep this drive
            // alive.
            get {return new WeakReference(this);}
        }

        /// <summary>
        /// Selected drive speed.
        /// </summary>
        public Int32 SelectedDriveSpeedIndex
        {
            get {return m_nSelectedDriveSpeedIndex;}
            set {
                m_nSelectedDriveSpeedIndex = value;
                // Any index outside the list, including the usual -1, clears the selected speed.
                // The stored index keeps the given value.
                if (m_nSelectedDriveSpeedIndex >= 0 && m_nSelectedDriveSpeedIndex < m_driveSpeeds.Count) {
                    m_selectedDriveSpeed = m_driveSpeeds[m_nSelectedDriveSpeedIndex];
                }
                else {
                    m_selectedDriveSpeed = null;
                }
                firePropertyChanged("SelectedDriveSpeedIndex");
                firePropertyChanged("SelectedDriveSpeed");
            }
        }
        private Int32 m_nSelectedDriveSpeedIndex = -1;

        /// <summary>
        /// Selected drive speed.
        /// </summary>
        public DriveSpeed SelectedDriveSpeed
        {
            get {return m_selectedDriveSpeed;}
        }

        /// <summary>
        /// Tells whether drive is loading.
        /// </summary>
        public Boolean IsLoading
        {
            get {return m_bIsLoading;}
            set {
                // Repeated sets with the same value raise no events.
                if (value == m_bIsLoading) {return;}
                m_bIsLoading = value;

                if (m_bIsLoading) {
                    // Entering the loading state clears the disc, capacity and selected speed, so
                    // stale values are not shown while the worker runs.
                    HasDisc = false;
                    CapacityBytesValue = -1;
                    m_selectedDriveSpeed = null;
                    // Raised after the state is cleared, so handlers see the loading values.
                    if (loadingStartHandler != null) { loadingStartHandler(this, new System.EventArgs()); }
                }

                if (!m_bIsLoading) {
                    // Raised before the property notifications below.
                    if (loadingDoneHandler != null) { loadingDoneHandler(this, new System.EventArgs()); }
                }

                this.firePropertyChanged("IsLoading");
                this.firePropertyChanged("AreDriveSpeedsSelectable");
                this.firePropertyChanged("DriveIcon");
                this.firePropertyChanged("CapacityBytesTitleString");
                this.firePropertyChanged("CapacityBytesValueString");
            }
        }
        /// <summary>
        /// Starts at -1, so a new instance shows no disc until the first reload completes.
        /// </summary>
        private Int64 m_nCapacityBytes = -1;

        /// <summary>
        /// The encapsulated drive object.
        /// </summary>
        public Drive BaseDrive
        {
            get {return m_drive;}
        }

        /// <summary>
        /// Event handler that is fired if app needs to know whether this is ok for video recording.
        /// </summary>
        public event DriveOkHandler OnDriveOkCheck
        {
            // Multicast: when several handlers are attached, invoking the delegate returns only
            // the last handler's result.
            add { this.driveOkCheckHandler += value; }
            remove { this.driveOkCheckHandler -= value; }
        }
        private DriveOkHandler driveOkCheckHandler;

        /// <summary>
        /// The disc of this drive.
        /// Disc might be null.
        /// </summary>
        public Disc Disc
        {
            get {
                // Null in the designer, without a drive, and when the drive holds no disc.
                if (IsInDesignMode || m_drive == null || !m_drive.HasDisc) { return null; }
                return m_drive.Disc;
            }
        }

        /// <summary>
        /// Tells whether drive is selected.
        /// </summary>
        public Boolean IsSelected
        {
            get {return m_bIsSelected;}
            set {
                if (value != m_bIsSelected) {
                    m_bIsSelected = value;
                    firePropertyChanged("IsSelected");
                    firePropertyChanged("DriveIcon");
                }
            }
        }
        private Boolean m_bIsSelected;

        /// <summary>
        /// True if the current disc may be used for video recording.
        /// False if not.
        /// </summary>
        public Boolean IsDiscOk
        {
            get { return m_bIsDiscOk; }
            protected set
            {
                if (m_bIsDiscOk == value) {return;}
                m_bIsDiscOk = value;
                firePropertyChanged("IsDiscOk");
                firePropertyChanged("DriveIcon");
            }
        }
        private Boolean m_bIsDiscOk;

        /// <summary>
        /// The drive Icon.
        /// </summary>
        public ImageSource DriveIcon
        {
            get {
                string sResource = null;

                // Order matters: loading wins over no disc, which wins over the ok check.
                if (IsLoading) {
                    sResource = "DriveSelectionPage.Drive.Loading";
                }
                else if (!this.HasDisc) {
                    sResource = "DriveSelectionPage.Drive.NoDisc";
                }
                else if (IsDiscOk) {
                    sResource = "DriveSelectionPage.Drive.Ok";
                }
                else {
                    sResource = "DriveSelectionPage.Drive.NotOk";
                }

                if (sResource != null && sResource.Length > 0) {
                    // Keys are looked up in the application resources, and a missing key yields
                    // null.
                    return (ImageSource) Application.Current.Resources[sResource];
                }

                return null;
            }
        }

        /// <summary>
        /// Telss whether drive is locked.
        /// </summary>
        public Boolean IsLocked
        {
            get {return m_bIsLocked;}
            protected set {
                // Nothing happens without a drive or when the state is unchanged.
                if (m_drive == null) {return;}
                if (m_bIsLocked == value) {return;}
                try {
                    if (value) {
                        // The flag changes only after Lock or Unlock returns. If either throws,
                        // the error is swallowed and the flag stays as it was.
                        m_drive.Lock();
                        m_bIsLocked = true;
                    }
                    else {
                        m_drive.Unlock();
                        m_bIsLocked = false;
                    }
                }
                catch (Exception) {
                }
            }
        }
        private Boolean m_bIsLocked;

        #endregion

        #region Operations

        /// <summary>
        /// Locks the drive for usage.
        /// </summary>
        public Boolean Lock()
        {
            this.IsLocked = true;
            // Reports the resulting state, so false means the lock call failed.
            return this.IsLocked;
        }

        /// <summary>
        /// Unlocks the drive for usage.
        /// </summary>
        /// <returns></returns>
        public Boolean UnLock()
        {
            this.IsLocked = false;
            // True when the drive ended up unlocked.
            return !this.IsLocked;
        }

        /// <summary>
        /// Opens the drive's tray.
        /// </summary>
        /// <returns></returns>
        public Boolean OpenTray()
        {
            Drive drive = this.m_drive;
            // With no drive there is nothing to open, which counts as success.
            if (drive == null) {return true;} 

            // Set before unlocking so the UI shows loading while the tray moves.
            this.IsLoading = true;
            Boolean bRes = false;
            try {
                // The tray is unlocked before it is opened.
                this.UnLock();
                drive.Open();
                bRes = true;
            }
            catch(ADAVException e) {
                log.Exception(e);
                bRes = false;
            }
            catch(Exception e) {
                log.Exception(e);
                bRes = false;
            }
            finally {
                drive = null;
            }

            if (bRes) {
                // Reads the drive state without asking the drive to reload. The worker clears
                // IsLoading when done.
                this.TriggerReload(false);
            }
            else {
                // Nothing else clears loading on failure, so it is cleared here.
                this.IsLoading = false;
            }

            return bRes;
        }

        /// <summary>
        /// Triggers reload for drive from BaseDrive.
        /// </summary>
        public void TriggerReload(Boolean bReloadDrive = true)
        {
            Drive drive = this.m_drive;
            if (drive == null) {return;}

            ReloadWorkerParameter workerParams = new ReloadWorkerParameter();
            workerParams.DoReloadDrive = bReloadDrive;
            workerParams.Drive = drive;

            // A new worker is created on each call. The worker clears this field again when DoWork
            // ends.
            reloadWorker = new BackgroundWorker();
            reloadWorker.DoWork += new DoWorkEventHandler(worker_ReloadWorkerDoWork);
            reloadWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_ReloadWorkerCompleted);
            // Set before the worker starts, so the completion handler, which clears it, always
            // runs after it.
            this.IsLoading = true;
            reloadWorker.RunWorkerAsync(workerParams);
        }

        /// <summary>
        /// Callback that updates all this instance's UI elements after drive information has been refreshed.
        /// </summary>
        /// <param name="newDriveData"></param>
        protected void UpdateControls(ReloadWorkerResult newDriveData)
        {
            Drive drive = this.m_drive;
            if (drive == null) {return;}

            this.Path = drive.Path;
            this.Name = drive.Name;

            // Rebuilt from the worker result. A null result, as when no disc is present, leaves
            // the list empty and the selection cleared.
            m_driveSpeeds.Clear();

            // write Speed
            DriveSpeed driveSpeed = this.SelectedDriveSpeed;
            int nSelectedIndex = -1;
            if (newDriveData != null && newDriveData.DriveSpeeds != null) {
                for (int i = 0; i < newDriveData.DriveSpeeds.Count; i++) {
                    double speed = newDriveData.DriveSpeeds[i];
                    m_driveSpeeds.Add(new DriveSpeed(speed, DriveSpeedUnits.DRIVE_SPEED_KB_PER_SEC));

                    // Keeps the earlier choice when the same speed is reported again.
                    if (driveSpeed != null && driveSpeed.Speed == speed && driveSpeed.DriveSpeedUnits == DriveSpeedUnits.DRIVE_SPEED_KB_PER_SEC) {
                        nSelectedIndex = m_driveSpeeds.Count() - 1;
                    }
                }

                // A lone speed gets a 0 entry in front, and a kept index shifts by one. For
                // example, [4000] with 4000 chosen becomes [0, 4000] with index 1.
                if (m_driveSpeeds.Count() == 1) {
                    m_driveSpeeds.Insert(0, new DriveSpeed(0, DriveSpeedUnits.DRIVE_SPEED_KB_PER_SEC));
                    if (nSelectedIndex > -1) {nSelectedIndex++;}
                }

                // Without a match, the last entry is chosen.
                if (nSelectedIndex < 0) {nSelectedIndex = m_driveSpeeds.Count() - 1;}
            }

            firePropertyChanged("AreDriveSpeedsSelectable");
            driveSpeed = null;
            // Set after the list is rebuilt so the index resolves against the new entries.
            this.SelectedDriveSpeedIndex = nSelectedIndex;

            if (drive.HasDisc) {
                Disc discInDrive = m_drive.Disc;
                this.HasDisc = true;
                this.CapacityBytesValue = discInDrive.CapacityBytes;
            }
            else {
                this.HasDisc = false;
                this.CapacityBytesValue = -1;
            }

            // Asked last, so the handler sees the updated path, speeds and disc state. Without a
            // handler the disc is never ok.
            if (driveOkCheckHandler != null) { IsDiscOk = driveOkCheckHandler(this); } else { IsDiscOk = false; }
        }

        /// <summary>
        /// Called when worker thread for reloading drive information has finished.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void worker_ReloadWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (this.m_bIsDisposed) {return;}
            // Controls are updated before IsLoading turns false, so OnLoadingDone handlers see the
            // new data.
            this.UpdateControls(e.Result as ReloadWorkerResult);
            this.IsLoading = false;
        }

        /// <summary>
        /// Gets exact speed index.
        /// </summary>
        /// <returns></returns>
        private int GetSpeedIndex(System.Collections.ObjectModel.ReadOnlyCollection<double> input, double fValue, int nStartIndex)
        {
            for (int i = nStartIndex; i < input.Count; i++) {
                // Speeds are doubles, so equality uses a small tolerance. Returns -1 when no entry
                // from nStartIndex on matches.
                if (Math.Abs(input[Math.Max(i, 0)] - fValue) < 0.00001) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Cleans up too many values so that only the most interesting one's are left.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private List<double> CleanUpSpeedValues(System.Collections.ObjectModel.ReadOnlyCollection<double> input)
        {
            List<double> result = new List<double>();
            double d = 1;

            int nIndex = -1;
            // Looks for 1, 2, 4, 8, 16 and 32 in turn, each search starting after the last hit. A
            // miss resets the start to the beginning. For example, [1,2,4,8,16,32,40,48] gives
            // [1,2,4,8,16,32,48].
            for (int i = 0; i < 6; i++) {
                nIndex = GetSpeedIndex(input, d, nIndex + 1);
                if (nIndex >= 0) {
                    result.Add(input[nIndex]);
                }
                d *= 2f;
            }

            // Appends the last input value unless the final search matched it.
            if ((nIndex + 1) < input.Count) {
                result.Add(input[input.Count - 1]);
            }

            return result;
        }

        /// <summary>
        /// Reloads drive information in background thread.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void worker_ReloadWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            ReloadWorkerParameter workerParams = e.Argument as ReloadWorkerParameter;
            e.Result = null;

            if (workerParams != null && workerParams.Drive != null) {
                Drive drive = workerParams.Drive;
                ReloadWorkerResult result = new ReloadWorkerResult(drive.Path);

                // Runs on a pool thread, which keeps the blocking reload off the UI thread.
                if (workerParams.DoReloadDrive) {drive.Reload();}

                if (drive.HasDisc) {
                    // disc status
                    System.Collections.ObjectModel.ReadOnlyCollection<double> speeds = null;
                    // Speeds are read only for discs that can be written or erased. Other discs
                    // get an empty list.
                    if (drive.Disc.IsWritable || drive.Disc.IsErasable) {
                        speeds = drive.Disc.GetWriteSpeeds(DriveSpeedUnits.DRIVE_SPEED_KB_PER_SEC);
                    }
                    if (speeds != null && speeds.Count > 0) {
                        // Short lists are kept as they are. Lists of eight or more are thinned by
                        // CleanUpSpeedValues.
                        if (speeds.Count < 8) {
                            result.DriveSpeeds.AddRange(speeds);
                        }
                        else {
                            result.DriveSpeeds.AddRange(this.CleanUpSpeedValues(speeds));
                        }
                    }

                    // Set only when a disc is present; otherwise the result stays null.
                    e.Result = result;
                }
            }
            else {
                if (workerParams == null) {
                    log.Warning("AdavDrive.worker_DoWork: workerParams==null");
                }
                if (workerParams != null && workerParams.Drive == null) {
                    log.Warning("AdavDrive.worker_DoWork: workerParams.Drive = null");
                }
            }

            // DisposeInstance polls for this field to become null before it goes on.
            reloadWorker = null;
        }

        /// <summary>
        /// True if this object is displayed within visual studios designer.
        /// </summary>
        public static readonly Boolean IsInDesignMode = System.ComponentModel.DesignerProperties.GetIsInDesignMode(new DependencyObject());

        #region INotifyPropertyChanged implementation

        /// <summary>
        /// PropertyChanged event handler
        /// </summary>
        private PropertyChangedEventHandler propertyChangedHandler;

        /// <summary>
        /// Event that is triggered if a property of this instance has changed.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add { this.propertyChangedHandler += value; }
            remove { this.propertyChangedHandler -= value; }
        }

        /// <summary>
        /// Fires the PropertyChanged event.
        /// </summary>
        /// <param name="info"></param>
        public void firePropertyChanged(String info)
        {
            if (propertyChangedHandler != null) {propertyChangedHandler(this , new PropertyChangedEventArgs(info));}
        }

        /// <summary>
        /// Event that is triggered when the drive starts loading.
        /// </summary>
        public event EventHandler OnLoadingStart
        {
            add { loadingStartHandler += value; }
            remove { loadingStartHandler -= value; }
        }
        private EventHandler loadingStartHandler;

        /// <summary>
        /// Event that is triggered when the drive has finished loading.
        /// </summary>
        public event EventHandler OnLoadingDone
        {
            add { loadingDoneHandler += value; }
            remove { loadingDoneHandler -= value; }
        }
        private EventHandler loadingDoneHandler;

        #endregion

        /// <summary>
        /// Parameters for that are passed to DoWork handler of worker thread.
        /// </summary>
        protected class ReloadWorkerParameter
        {
            /// <summary>
            /// Tells whether to request a reload of drive.
            /// </summary>
            public Boolean DoReloadDrive {get; set;}

            /// <summary>
            /// The drive to be checked.
            /// </summary>
            public Drive Drive {get; set;}
        }

        /// <summary>
        /// Result data for that thread's DoWork function creates.
        /// </summary>
        protected class ReloadWorkerResult
        {
            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="sDrivePath"></param>
            public ReloadWorkerResult(String sDrivePath)
            {
                this.DrivePath = sDrivePath;
                // Created here so the worker can add speeds without a null check.
                this.DriveSpeeds = new List<double>();
            }
            /// <summary>
            /// Drive's path, eg. "d:"
            /// </summary>
            public String DrivePath {get; set; }

            /// <summary>
            /// Write speeds.
            /// </summary>
            public List<double> DriveSpeeds {get; protected set; }
        }

        /// <summary>
        /// Signature of an event handler that gets called when app needs to know whether this drive's
        /// disc may be used to record a video.
        /// </summary>
        /// <returns></returns>
        public delegate Boolean DriveOkHandler(Object driveToCheck);

        /// <summary>
        /// Selected drive speed.
        /// </summary>
        private DriveSpeed m_selectedDriveSpeed = null;

        /// <summary>
        /// Title of the medium.
        /// </summary>
        private String m_sMediumTitle;

        /// <summary>
        /// Drive's path, e.g. "d:"
        /// </summary>
        private String m_sPath;

        /// <summary>
        /// Drive's name.
        /// </summary>
        private String m_sName;

        /// <summary>
        /// Tells whether drive has a disc or not.
        /// </summary>
        private Boolean m_bHasDisc;

        /// <summary>
        /// Tells whether drive is currently loading..
        /// </summary>
        private Boolean m_bIsLoading;

        /// <summary>
        /// Callback that checks whether the current disc may be used for recording a video.
        /// </summary>
        private DriveOkHandler m_onDriveOkCheckCallback;

        private Drive m_drive;

        #endregion

        /// <summary>
        /// True if this instance has been disposed.
        /// </summary>
        private bool m_bIsDisposed;

        /// <summary>
        /// Disposes and resets content of this instance.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected void DisposeInstance()
        {
            if (!m_bIsDisposed) {
                if (m_bIsLoading) {
                    if (this.reloadWorker != null) {
                        // Blocks in 50 ms steps until the running worker's DoWork has cleared the
                        // field.
                        while (this.reloadWorker != null) {System.Threading.Thread.Sleep(50);}
                    }
                    m_bIsLoading = false;
                }

                Drive drive = this.m_drive;
                // Unlocked before the drive is disposed, since unlocking goes through the drive.
                if (drive != null) {this.UnLock();}
                if (m_onDriveOkCheckCallback!=null) {this.OnDriveOkCheck-=m_onDriveOkCheckCallback;}
                m_onDriveOkCheckCallback = null;
                if (drive!=null) {drive.Dispose();}
                this.m_drive = null;
                // After this, DriveSpeeds returns null.
                this.m_driveSpeeds = null;
            }
        }

        /// <summary>
        /// Disposes and resets content of this instance.
        /// </summary>
        public void Dispose()
        {
            this.DisposeInstance();
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~CustomDrive()
        {
            this.Dispose();
        }

        /// <summary>
        /// ToString routine.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // No separator is added: path "D:\" and name "X" give "D:\X".
            return this.m_sPath + this.m_sName;
        }
    }
}
