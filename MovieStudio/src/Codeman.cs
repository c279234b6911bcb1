namespace MovieStudio
{
    internal static class Codeman
    {
        public static string ProductNumber = "0682";
        public static string ObjectName = "MovieStudio";
        public static string ModuleName = "MovieStudio";
        public static string VersionShort = "3.0.3";
        /// <summary>
        /// The long forms add the fourth version part and then ProductNumber in parentheses after
        /// the short version.
        /// </summary>
        public static string VersionLong = "3.0.3.5 (0682)";
        public static string UpdateVersionShort = "3.0.3";
        public static string DisplayVersionShort = "3.0.3";
        public static string DisplayVersionLong = "3.0.3.5 (0682)";
        /// <summary>
        /// The same key path is kept in two forms, with and without the leading Software segment.
        /// </summary>
        public static string WindowsRegistryKey = "Software\\Pelmerel\\Pelmerel Movie Studio Pro 3";
        public static string WindowsRegistryKeyNoSoftware = "Pelmerel\\Pelmerel Movie Studio Pro 3";
        public static string ApplicationName = "Pelmerel Movie Studio Pro 3";
        public static string ApplicationNameNoSpace = "PelmerelMovieStudioPro3";
        public static string ApplicationCompany = "Pelmerel";
        public static string ApplicationCopyright = "Copyright (C) 2008-2019 Pelmerel Technology GmbH Co. KG";
    }
}
