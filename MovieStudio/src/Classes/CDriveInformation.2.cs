/*
 * Logs every drive the system reports. Ready drives show their label, type, format and sizes in MB
 * using integer division, so 5,368,709,120 bytes becomes 5120. Each drive has its own try block,
 * so one failing drive does not stop the others.
 */
using System;
using System.IO;
using Common.Logging.Classes;
using Common.Logging.Interfaces;

namespace MovieStudio.Classes
{
	public class CDriveInformation
	{
		private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

		public static void LogDrivesInformation()
		{
			DriveInfo[] allDrives = DriveInfo.GetDrives();
			
			foreach (DriveInfo d in allDrives) 
			{
				try
				{
					if (d.IsReady) 
					{ 
						log.Info(	"Name: " + d.Name + "\n" + 
							"Label: " + d.VolumeLabel + "\n" + 
							"Type: " + d.DriveType + "\n" + 
							"Format: " + d.DriveFormat + "\n" + 
							"Total size (MB): " + (d.TotalSize / 1024 / 1024) + "\n" + 
							"Free space (MB): " + (d.AvailableFreeSpace / 1024 / 1024));
					} 
					else 
					{ 
						log.Info("Name: " + d.Name + "\nType: " + d.DriveType); 
					}
				}
				catch(Exception ex)
				{
					log.Exception(ex);
				}
				
			}
		}
	}
}
