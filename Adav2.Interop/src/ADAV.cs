// Plain stand-in for the ADAV drive library (optical drives and discs): it reaches no device, so it
// finds no drive. Init takes no licence and judges none.
using System;
using System.Text;

namespace Adav2.Interop
{
	public static class ADAV
	{
		public enum DriveChangeStatus
		{
			DRIVECHANGE,
		}

		public delegate void DriveChangedCallback(IntPtr adavDrive, DriveChangeStatus status);

		private static readonly StringBuilder log = new StringBuilder();
		private static DriveChangedCallback driveChangedCallback;

		public static bool IsInitialized { get; private set; }

		/// <summary>The library's handle for the burn calls of the engine; there is none here.</summary>
		public static IntPtr ADAVObject
		{
			get { return IntPtr.Zero; }
		}

		public static uint DriveCount { get; private set; }

		public static string LogText
		{
			get { lock (log) return log.ToString(); }
		}

		public static string SystemInfoText
		{
			get { return "OS: " + Environment.OSVersion + ", 64 bit: " + Environment.Is64BitOperatingSystem + ", CLR: " + Environment.Version; }
		}

		public static void Init(bool extendedDriveSearch)
		{
			Log("Init (extended drive search: " + extendedDriveSearch + ")");
			IsInitialized = true;
		}

		public static void Deinit()
		{
			Log("Deinit");
			driveChangedCallback = null;
			IsInitialized = false;
		}

		/// <summary>Looks for drives: no device is reached here, so none is found.</summary>
		public static void UpdateDrives()
		{
			if (!IsInitialized) throw new ADAVException("UpdateDrives: not initialized");
			DriveCount = 0;
			Log("UpdateDrives: 0 drives");
		}

		public static Drive GetDrive(int index)
		{
			Log("GetDrive(" + index + "): no such drive");
			throw new ADAVException("GetDrive: no drive with index " + index);
		}

		/// <summary>Registers the callback for drive changes (null unregisters); no change ever comes here.</summary>
		public static bool SetDriveChangedCallback(DriveChangedCallback callback)
		{
			driveChangedCallback = callback;
			return true;
		}

		internal static void Log(string text)
		{
			lock (log) log.AppendLine(DateTime.Now.ToString("HH:mm:ss ") + text);
		}
	}

	public class ADAVException : Exception
	{
		public ADAVException(string message) : base(message)
		{
		}
	}
}
