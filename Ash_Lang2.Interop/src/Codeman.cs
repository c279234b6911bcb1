/*
 * Keeps the assembly's identity strings in one internal static class: names, short and long
 * version numbers, Windows registry key paths and display text, all as public static fields that
 * are not readonly.
 */
namespace ash_lang
{
	internal static class Codeman
	{
		public static string ProductNumber = "0000";
		public static string ObjectName = "Ash_Lang2.Interop";
		public static string ModuleName = "ash_lang";
		/// <summary>
		/// Short versions have three parts and long versions four.
		/// </summary>
		public static string VersionShort = "2.0.0";
		public static string VersionLong = "2.0.0.2";
		public static string UpdateVersionShort = "2.0.0";
		public static string DisplayVersionShort = "2.0.0";
		public static string DisplayVersionLong = "2.0.0.2";
		/// <summary>
		/// The next field holds this same path without the leading Software segment.
		/// </summary>
		public static string WindowsRegistryKey = @"Software\Pelmerel\Pelmerel AshLang 2 API";
		public static string WindowsRegistryKeyNoSoftware = @"Pelmerel\Pelmerel AshLang 2 API";
		public static string ApplicationName = "Pelmerel AshLang 2 API";
		public static string ApplicationNameNoSpace = "PelmerelAshLang2API";
		public static string ApplicationCompany = "Pelmerel";
		public static string ApplicationCopyright = "Copyright (C) 2008-2019 Pelmerel Technology GmbH Co. KG";
	}
}
