/*
 * Keeps packaging, version and registry text as public static fields rather than constants, so any
 * code in the assembly can reassign them at run time, and readers get whatever value was last
 * written.
 */
namespace Adav
{
	/// <summary>
	/// Codeman specific constants.
	/// </summary>
	internal static class Codeman
	{
		/*
		 * Product for packaging
		 */
		public static string ProductNumber = "0";
		public static string ObjectName = "Adav2.Interop";
		public static string ModuleName = "Adav";

		/*
		 * Versioning
		 */
		public static string VersionShort = "0.0.0";
		public static string VersionLong = "0.0.0.0 (0)";
		public static string UpdateVersionShort = "0.0.0";
		public static string DisplayVersionShort = "0.0.0";
		public static string DisplayVersionLong = "0.0.0.0 (0)";

		/*
		 * Windows registry keys etc...
		 */
		public static string WindowsRegistryKey = "Software\\" + @"\";
		/// <summary>
		/// WindowsRegistryKey is this same backslash with "Software\" in front, so the two values
		/// differ only by that prefix.
		/// </summary>
		public static string WindowsRegistryKeyNoSoftware = @"\";
		public static string ApplicationName = "";
		public static string ApplicationNameNoSpace = "";
		public static string ApplicationCompany = "";
		public static string ApplicationCopyright = "";
	}
}
