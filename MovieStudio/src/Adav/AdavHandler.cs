/*
 * Owns the process-wide connection to the ADAV disc library and decides whether a drive's disc can
 * be burned for the current project. A single lazily created instance, guarded by m_instanceLock,
 * tracks whether ADAV.Init has run. Init and Deinit flip that flag, so repeated calls do nothing.
 * UpdateDrives calls Init first, so a drive rescan never reaches an uninitialized library. The
 * static checkIsWritableDisc tests a drive's disc against the DVD or the Blu-ray medium list and
 * reports the first failing condition, also telling the caller when the disc holds data that would
 * have to be erased.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

using Common.Logging.Interfaces;
using Common.Logging.Classes;

using Adav2.Interop;
using Adav2.Interop.Types;

using MovieStudio.Interop;
using MovieStudio.Classes;

namespace MovieStudio.Adav
{    
    public partial class AdavHandler
    {
        /// <summary>
        /// Results of checkIsWritableDisc; None means the disc can be burned, possibly after
        /// erasing it.
        /// </summary>
        public enum DriveCheckErrors
        {
            None,
            NoDisc,
            NotWritable,
            NotErasable,
            WrongMediaType
        }

        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        private static AdavHandler m_instance = null; 
        private static object m_instanceLock = new object();

        public static AdavHandler Instance
        {
            get
            {
                lock (m_instanceLock)
                {
                    if (m_instance == null)
                    {
                        m_instance = new AdavHandler();
                    }

                    return m_instance;
                }
            }
        }

        private bool m_bIsInitialized = false;

        /// <summary>
        /// Locks the type as well as m_instanceLock. It only deinitializes an instance that already
        /// exists and never creates one, so calling it before Instance was ever read does nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]        
        public static void DeInitIfNeeded()
        {
            lock (m_instanceLock)
            {
                if (m_instance == null)
                {
                    return;
                }

                m_instance.Deinit();                
            }
        }

        private AdavHandler()
        {            
        }

        public bool IsInitialized { get { return m_bIsInitialized; }  }
       
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Init()
        {
            // Init is synchronized on the instance, so two concurrent callers cannot both pass
            // this check and initialize the library twice.
            if (m_bIsInitialized) return;

            // The extended drive search setting is read only here, so a changed value takes effect
            // at the next initialization, after a Deinit.
            Adav2.Interop.ADAV.Init(Moviestudio.Instance.LoadInt(GlobalDefines.REG_EXTENDED_DRIVE_SEARCH, 0) != 0);
            m_bIsInitialized = true;
        }

        public void UpdateDrives()
        {
            Init();
            log.Info("Updating drives");

            try
            {
                // Only ADAVException is caught and logged along with the library's own log text;
                // any other exception reaches the caller.
                Adav2.Interop.ADAV.UpdateDrives();
            }
            catch (ADAVException e)
            {
                log.Exception(e);
                log.Error(Adav2.Interop.ADAV.LogText);
            }

            log.Info("Updating drives (Done)");
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Deinit()
        {
            if (!m_bIsInitialized) return;

            Adav2.Interop.ADAV.Deinit();
            m_bIsInitialized = false;
        }

        private static Adav2.Interop.Types.MediumType[] GetBurnBlurayTypes()
        {
            return new Adav2.Interop.Types.MediumType[] { Adav2.Interop.Types.MediumType.BD_R, Adav2.Interop.Types.MediumType.BD_RE};

        }

        private static Adav2.Interop.Types.MediumType[] GetBurnDVDTypes()
        {
            return new Adav2.Interop.Types.MediumType[] {
                Adav2.Interop.Types.MediumType.CD_R,
                Adav2.Interop.Types.MediumType.CD_RE,
                Adav2.Interop.Types.MediumType.DVD_MINUS_R,
                Adav2.Interop.Types.MediumType.DVD_PLUS_RW,
                Adav2.Interop.Types.MediumType.DVD_MINUS_R_DL,
                Adav2.Interop.Types.MediumType.DVD_MINUS_RW,
                Adav2.Interop.Types.MediumType.DVD_PLUS_R,
                Adav2.Interop.Types.MediumType.DVD_PLUS_RW_DL,
                Adav2.Interop.Types.MediumType.DVD_RAM,
            };
        }

        public static DriveCheckErrors checkIsWritableDisc(Adav2.Interop.Drive selectedDrive, bool bIsDvd, out bool bIsWriteableDiscThatMustBeErased)
        {
            bIsWriteableDiscThatMustBeErased = false;

            if (selectedDrive == null)
            {
                return DriveCheckErrors.NoDisc;
            }

            var disc = selectedDrive.Disc;
            if (disc == null)
            {
                return DriveCheckErrors.NoDisc;
            }

            // Rejects discs that are neither writable nor erasable, and writable discs that
            // already hold data but cannot be erased. A disc that passes is either erasable, or
            // writable and empty.
            if ((!disc.IsWritable && !disc.IsErasable) || (disc.IsWritable && !disc.IsEmpty && !disc.IsErasable))
            {
                return DriveCheckErrors.NotWritable;
            }

            // The medium list is chosen by project type, and both lists are built fresh on each
            // call; the DVD list also accepts the CD-R and CD-RE types.
            if (!(bIsDvd ? GetBurnDVDTypes() : GetBurnBlurayTypes()).Contains(disc.MediumType))
            {
                return DriveCheckErrors.WrongMediaType;
            }

            // Example: a BD-RE that holds data in a Blu-ray project passes the checks above, so
            // the out flag is set and None is returned, and the caller has to ask before erasing.
            if (!disc.IsEmpty)              
            {
                if (disc.IsErasable)
                {
                    bIsWriteableDiscThatMustBeErased = true;
                }
                else
                {
                    return DriveCheckErrors.NotErasable;
                }
            }

            return DriveCheckErrors.None;
        }
    }
}
