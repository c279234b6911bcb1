// Plain stand-in for the ADAV drive and disc objects: with no device reached, a drive reports no disc.
using System;
using System.Collections.ObjectModel;
using Adav2.Interop.Types;

namespace Adav2.Interop
{
	/// <summary>
	/// Wraps a drive pointer without reaching any device: only Reload changes its state, and the
	/// tray and lock calls only add a line to the ADAV log.
	/// </summary>
	public class Drive : IDisposable, ICloneable
	{
		/// <summary>Wraps the library's handle of a drive.</summary>
		public Drive(IntPtr adavDrive)
		{
			// The handle is kept as given, even IntPtr.Zero; Path and Name start empty, so
			// ToString gives " ()".
			ADAVDriveObject = adavDrive;
			Path = "";
			Name = "";
		}

		public IntPtr ADAVDriveObject { get; private set; }
		public string Path { get; private set; }
		public string Name { get; private set; }
		public Disc Disc { get; private set; }

		public bool HasDisc
		{
			// Disc is assigned only by Reload, which sets it to null, so this stays false.
			get { return Disc != null; }
		}

		/// <summary>Reads the drive and disc state again.</summary>
		public void Reload()
		{
			ADAV.Log("Reload " + this + ": no disc");
			Disc = null;
		}

		/// <summary>Opens the tray.</summary>
		public void Open()
		{
			ADAV.Log("Open " + this);
		}

		public void Lock()
		{
			ADAV.Log("Lock " + this);
		}

		public void Unlock()
		{
			ADAV.Log("Unlock " + this);
		}

		public object Clone()
		{
			// A shallow copy: the clone shares the handle and the Disc with this drive.
			return MemberwiseClone();
		}

		public void Dispose()
		{
		}

		public override string ToString()
		{
			return Name + " (" + Path + ")";
		}
	}

	public class Disc
	{
		public bool IsWritable { get; private set; }
		public bool IsErasable { get; private set; }
		public bool IsEmpty { get; private set; }
		public MediumType MediumType { get; private set; }
		public long CapacityBytes { get; private set; }

		public ReadOnlyCollection<double> GetWriteSpeeds(DriveSpeedUnits units)
		{
			// Empty for either unit, so a caller choosing a write speed from it finds none.
			return new ReadOnlyCollection<double>(new double[0]);
		}
	}

	public static class Utils
	{
		public static string MediumTypeToString(MediumType type)
		{
			// DVD_MINUS_R_DL becomes "DVD-R_DL", then "DVD-R DL"; BD_RE_DL becomes "BD_RE DL",
			// then "BD-RE DL".
			return type.ToString().Replace("_MINUS_", "-").Replace("_PLUS_", "+").Replace("_DL", " DL").Replace('_', '-');
		}
	}
}

namespace Adav2.Interop.Types
{
	public enum MediumType
	{
		CD_R,
		CD_RE,
		DVD_MINUS_R,
		DVD_MINUS_RW,
		DVD_MINUS_R_DL,
		DVD_PLUS_R,
		DVD_PLUS_RW,
		DVD_PLUS_RW_DL,
		DVD_RAM,
		BD_R,
		BD_RE,
		BD_R_DL,
		BD_RE_DL,
	}

	public enum DriveSpeedUnits
	{
		Times,
		kBps,
		DRIVE_SPEED_KB_PER_SEC = kBps,
	}
}
