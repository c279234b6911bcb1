using System;
using System.Collections.Generic;
using System.Linq;

using Adav2.Interop;
using Adav2.Interop.Types;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Classes;

namespace MovieStudio.Adav
{
    /// <summary>
    /// This singleton wrappes ADAV and adds additional functionality.
    /// </summary>
    public class AdavHandler
    {
        /// <summary>
        /// Enumeration of verification possibilities to check whether errors occured while verifying the current drive.
        /// </summary>
        public enum DriveCheckErrors {None, NoDisc, NotWritable, NotErasable, WrongMediaType};

        /// <summary>
        /// Trace output option to log file.
        /// </summary>
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        #region Singleton implementation

        /// <summary>
        /// Singleton instance.
        /// </summary>
        private static AdavHandler m_instance;

        /// <summary>
        /// Locking object for singleton handling.
        /// </summary>
        private static object m_instanceLock = new object();

        /// <summary>
        /// Getter for only existing instance of class.
        /// </summary>
        /// <returns></returns>
        public static AdavHandler Instance
        {
            get
            {
                // Creation happens inside the lock, so concurrent first calls from several threads
                // end up sharing one instance.
                lock (m_instanceLock) {
                    if (m_instance == null) {m_instance = new AdavHandler();}
                    return m_instance;
                }
            }
        }

        /// <summary>
        /// Only deinits the handler if singleton instance exists.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void DeInitIfNeeded()
        {
            // Reads the field rather than Instance, so shutdown never creates a handler just to
            // tear it down. The instance is kept and can be initialized again.
            lock (m_instanceLock) {
                if (m_instance == null) {return;}
                m_instance.Deinit();
            }
        }

        #endregion

        /// <summary>
        /// Tells whether the handler is initialized.
        /// </summary>
        private bool m_bIsInitialized;

        /// <summary>
        /// private Singleton constructor.
        /// </summary>
        private AdavHandler() { }

        /// <summary>
        /// Tells whether the handler is initialized or not.
        /// </summary>
        public bool IsInitialized {get {return m_bIsInitialized;}}

        /// <summary>
        /// Initializes the handler.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void Init()
        {
            if (m_bIsInitialized) {return;}
            // Any nonzero stored value turns on extended drive search. A missing value defaults to
            // 0, which means off.
            Boolean bExtendedDriveSearch = (Interop.Moviestudio.Instance.LoadInt(GlobalDefines.REG_EXTENDED_DRIVE_SEARCH, 0) != 0);
            ADAV.Init(Interop.Moviestudio.Instance.License, bExtendedDriveSearch);
            // Set only after ADAV.Init returns, so an Init that throws leaves the handler
            // uninitialized and the next call tries again.
            m_bIsInitialized = true;
        }

        /// <summary>
        /// Updates all available drives.
        /// </summary>
        public void UpdateDrives()
        {
            // Init returns at once when already initialized, so callers may call UpdateDrives
            // without initializing first.
            this.Init();

            log.Info("Updating drives");

            try {
                ADAV.UpdateDrives();
            }
            catch (ADAVException e) {
                // ADAV failures are logged together with the library's own log text and are not
                // rethrown, so callers get no failure signal.
                log.Exception(e);
                log.Error(ADAV.LogText);
            }

            log.Info("Updating drives (Done)");
        }

        /// <summary>
        /// Deinitializes the handler.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void Deinit()
        {
            if (!m_bIsInitialized) {return;}
            ADAV.Deinit();
            // Cleared only after ADAV.Deinit returns, so a Deinit that throws leaves the flag set.
            m_bIsInitialized = false;
        }

        #region Disc verification

        /// <summary>
        /// Returns a List of all possible Blu-ray burning media.
        /// </summary>
        /// <returns></returns>
        private static MediumType[] GetBurnBlurayTypes()
        {
            // Blu-ray output accepts the single-layer and dual-layer types listed here.
            return new MediumType[] {
                MediumType.BD_R,
                MediumType.BD_RE,
                MediumType.BD_R_DL,
                MediumType.BD_RE_DL,
            };
        }

        /// <summary>
        /// Returns a List of all possible DVD burning media.
        /// </summary>
        /// <returns></returns>
        private static MediumType[] GetBurnDVDTypes()
        {
            // DVD output also accepts the CD types in this list.
            return new MediumType[] {
                MediumType.CD_R,
                MediumType.CD_RE,
                MediumType.DVD_MINUS_R,
                MediumType.DVD_PLUS_RW,
                MediumType.DVD_MINUS_R_DL,
                MediumType.DVD_MINUS_RW,
                MediumType.DVD_PLUS_R,
                MediumType.DVD_PLUS_RW_DL,
                MediumType.DVD_RAM,
            };
        }

        /// <summary>
        ///  Checks whether the specified disc in drive is a valid disc for creating a new Blu-ray or DVD image.
        /// </summary>
        /// <param name="selectedDrive"></param>
        /// <param name="bIsDvd"></param>
        /// <returns></returns>
        public static DriveCheckErrors checkIsWritableDisc(
            Drive selectedDrive, bool bIsDvd, out Boolean bIsWriteableDiscThatMustBeErased
        ) {
            // Cleared up front so every early return reports false.
            bIsWriteableDiscThatMustBeErased = false;

            // Verify only valid selections
            if (selectedDrive == null) {return DriveCheckErrors.NoDisc;}

            Disc currentDrivesDisc = selectedDrive.Disc;
            if (currentDrivesDisc == null) {return DriveCheckErrors.NoDisc;}

            // Verify that the disc in drive is writeable (or erasable)
            if (
                (!currentDrivesDisc.IsWritable && !currentDrivesDisc.IsErasable) ||
                (currentDrivesDisc.IsWritable && !currentDrivesDisc.IsEmpty && !currentDrivesDisc.IsErasable)
            ) {
                // Passes only discs that are erasable, or writable and empty. A non-empty disc
                // that cannot be erased fails here.
                return DriveCheckErrors.NotWritable;
            }

            // Verify that the selected media type fits the one in the selected drive
            MediumType[] possibleBurnTypes = bIsDvd ? GetBurnDVDTypes() : GetBurnBlurayTypes();
            // Checked after writability, so an unusable disc reports NotWritable even if its type
            // is also wrong.
            if (!possibleBurnTypes.Contains(currentDrivesDisc.MediumType)) {return DriveCheckErrors.WrongMediaType;}

            // Disc must be erasable if not empty
            if (!currentDrivesDisc.IsEmpty) {
                if (currentDrivesDisc.IsErasable) {
                    // When the disc is not empty, the caller has to erase it before burning.
                    bIsWriteableDiscThatMustBeErased = true;
                }
                else {
                    return DriveCheckErrors.NotErasable;
                }
            }

            return DriveCheckErrors.None;
        }

        #endregion
    }
}
