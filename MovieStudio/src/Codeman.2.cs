/** This file was genereated by MakeLibrary. !!! Manual edits will be lost. **/ namespace MovieStudio { public static class Codeman {
/// <summary>
/// Every member is a public static field rather than a const or readonly value, so any code in the
/// process can reassign it at runtime.
/// </summary>
public static string ProductNumber  = "0382";
public static string ObjectName     = "MovieStudio";
public static string ModuleName     = "MovieStudio";
public static string VersionShort   = "2.0.15";
/// <summary>
/// The long version forms add a fourth version component and the product number in parentheses to
/// the short forms.
/// </summary>
public static string VersionLong    = "2.0.15.11 (0382)";
public static string UpdateVersionShort   = "2.0.15";
public static string DisplayVersionShort   = "2.0.15";
public static string DisplayVersionLong   = "2.0.15.11 (0382)";
public static string WindowsRegistryKey = @"Software\Pelmerel\Pelmerel Movie Studio 2";
/// <summary>
/// This is WindowsRegistryKey with its leading Software\ segment removed.
/// </summary>
public static string WindowsRegistryKeyNoSoftware = @"Pelmerel\Pelmerel Movie Studio 2";
public static string ApplicationName = "Pelmerel Movie Studio 2";
/// <summary>
/// This is ApplicationName with its spaces removed.
/// </summary>
public static string ApplicationNameNoSpace = "PelmerelMovieStudio2";
public static string ApplicationCompany = "Pelmerel";
public static string ApplicationCopyright = "Copyright (C) 2008-2017 Pelmerel Technology GmbH Co. KG";
}}
