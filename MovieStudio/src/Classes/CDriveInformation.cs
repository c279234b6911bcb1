/*
 * Writes one log entry for each drive that DriveInfo reports, as a record of which drives this
 * session can reach.
 */
using System;
using System.IO;
using Common.Logging.Interfaces;
using Common.Logging.Classes;


namespace MovieStudio.Classes
{
    public class CDriveInformation
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /* debug info: what drives are accessible in this session */

        public static void LogDrivesInformation ()
        {
            DriveInfo[] arrDrives = DriveInfo.GetDrives();

            foreach (DriveInfo drive in arrDrives)
            {
                try
                {
                    // Label, format and sizes are read only for ready drives, because DriveInfo
                    // throws on those properties for drives that are not ready; the other drives
                    // log only name and type.
                    if (drive.IsReady)
                    {
                        // Byte counts become whole megabytes by integer division, e.g.
                        // 5,368,709,120 bytes gives 5120.
                        log.Info ( 
                                 "Name: " + drive.Name + "\n"
                               + "Label: " + drive.VolumeLabel + "\n"
                               + "Type: " + drive.DriveType.ToString() + "\n"
                               + "Format: " + drive.DriveFormat + "\n"
                               + "Total size (MB): " + (drive.TotalSize / 1024 / 1024) + "\n"
                               + "Free space (MB): " + (drive.AvailableFreeSpace / 1024 / 1024));
                    }
                    else
                    {
                        log.Info ( 
                                 "Name: " + drive.Name + "\n"
                               + "Type: " + drive.DriveType.ToString()
                               );
                    }
                }
                catch( Exception e )
                {
                    // Each drive has its own try block, so a failing drive is logged and the loop
                    // goes on with the next one.
                    log.Exception(e);
                }
            }
        }
    }
}
