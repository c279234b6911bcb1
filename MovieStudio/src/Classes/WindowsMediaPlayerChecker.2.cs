/*
 * Finds the installed Windows Media Player major version, returning 0 when none can be found. It
 * first reads the Active Setup installed-components registry entry; if that gives 0, it reads the
 * file version of the player executable named in the App Paths registry key. Every failure is
 * caught and becomes 0, so callers never see an exception.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;
using Common.Logging.Interfaces;
using Common.Logging.Classes;

namespace MovieStudio.Classes
{
    class WindowsMediaPlayerChecker
    {
        static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// CTOR
        /// </summary>
        public WindowsMediaPlayerChecker()
        {
        }
        public int GetMajorVersionNumber()
        {
            // A result of 0 from the registry method means "unknown", and only then is the
            // executable's file version tried.
            int error = GetMajorVersionNumberByRegistry();
            if( error == 0 )
                error = GetMajorVersionNumberByPath();
            return error;

        }
        int GetMajorVersionNumberByPath()
        {
            try
            {
                String exePath = GetWMPExePath();
                if (exePath == null)
                {
                    log.Info("could not detect mediaplayer info");
                    return 0;
                }
                else
                {
                    // FileMajorPart is the first field of the executable's file version.
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(exePath);
                    if (info == null)
                    {

                        log.Info("could not detect mediaplayer info");
                        return 0;
                    }
                    else
                    {
                        log.Info(info.ToString());
                        return info.FileMajorPart;
                    }
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }
        String GetWMPExePath()
        {
            try
            {
                // The default (unnamed) value of the App Paths key holds the executable path, and
                // a missing key or empty value gives null.
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\wmplayer.exe");
                if (key == null)
                {
                    return null;
                }

                String value = (String)key.GetValue("");
                if (value == null || value.Length == 0)
                {
                    return null;
                }

                return value;
            }
            catch (Exception)
            {
            }
            return null;
        }
        int GetMajorVersionNumberByRegistry()
        {
            try
            {
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Active Setup\Installed Components\{6BF52A52-394A-11d3-B153-00C04F79FAA6}");
                if (key == null)
                {
                    log.Info("could not find mediaplayer registry key");
                    return 0;
                }
                int isInstalled = 0;
                // The cast expects a DWORD; any other value type throws, and the outer catch then
                // returns 0.
                isInstalled = (int)key.GetValue("IsInstalled", isInstalled);

                // Anything other than 1 counts as not installed, and all values under the key are
                // logged to help diagnose the result.
                if (isInstalled != 1)
                {
                    log.Info("found registry key value pairs");
                    string[] valueNames = key.GetValueNames();
                    foreach (String s in valueNames)
                    {
                        Object o = key.GetValue(s);
                        if (o != null)
                        {
                            log.Info("    \"" + s + "\" = \""
                                + o.ToString() + "\"");
                        }
                        else
                        {
                            log.Info("    \"" + s + "\" = \""
                                + "null" + "\"");
                        }
                    }
                    log.Info("mediaplayer not installed");
                    return 0;
                }
                else
                {
                    String version = (String)key.GetValue("Version");
                    log.Info("Detected Media Player version: " + version);
                    // The version is a comma-separated string and only its first field is used;
                    // for example "12,0,1,2" gives 12, and a first field that does not parse stays
                    // 0.
                    var versionparts = version.Split(',').ToList();
                    if (versionparts.Count < 1)
                    {
                        return 0;
                    }
                    else
                    {
                        int majorVersion = 0;
                        try
                        {
                            int.TryParse(versionparts[0], out majorVersion);
                        }
                        catch (Exception)
                        {
                            majorVersion = 0;
                        }
                        return majorVersion;
                    }
                }
            }
            catch (Exception e)
            {
                // This also covers a missing Version value, because Split on null throws here.
                log.Exception(e);
                return 0;
            }
        }
    }
}
