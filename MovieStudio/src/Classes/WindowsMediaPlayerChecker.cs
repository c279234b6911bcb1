/*
 * Finds the installed Windows Media Player major version, returning 0 when it cannot be
 * determined. The Active Setup registry entry is tried first, and only a result of 0 falls back to
 * the file version of the executable listed under the App Paths key. Problems are logged or
 * swallowed instead of being thrown to the caller.
 */
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MovieStudio.Classes
{
	class WindowsMediaPlayerChecker
	{
		/// <summary>
		/// WindowsMediaPlayerChecker file log instance
		/// </summary>
		private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

		public WindowsMediaPlayerChecker()
		{

		}

		public int GetMajorVersionNumber()
		{
			int result = GetMajorVersionNumberByRegistry();
			if (result == 0)
			{
				//version num by file path
				result = GetMajorVersionNumberByPath();
			}
			return result;
		}

		private int GetMajorVersionNumberByPath()
		{
			try
			{
				string sWMPPath = GetWMPExePath();

				if (sWMPPath == null)
				{
					log.Info("could not detect mediaplayer info");
					return 0;
				}

				var fileInfo = FileVersionInfo.GetVersionInfo(sWMPPath);
				if (fileInfo == null)
				{
					log.Info("could not detect mediaplayer info");
					return 0;
				}

				log.Info(fileInfo.ToString());
				// The major part of the executable's file version resource is the result.
				return fileInfo.FileMajorPart;
			}
			catch (Exception)
			{

			}

			return 0;
		}


		private string GetWMPExePath()
		{
			try
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\wmplayer.exe");
				if (key == null)
				{
					return null;
				}
				// The key's default (unnamed) value holds the executable path; a missing or empty
				// value counts as not found.
				string sValue = (string)key.GetValue("");
				if (sValue == null || sValue.Length == 0)
				{
					return null;
				}
				return sValue;
			}
			catch (Exception)
			{

			}

			return null;
		}

		private int GetMajorVersionNumberByRegistry()
		{
			try
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Active Setup\Installed Components\{6BF52A52-394A-11d3-B153-00C04F79FAA6}");
				if (key == null)
				{
					log.Info("could not find mediaplayer registry key");
					return 0;
				}
				int nInstalled = 0;
				nInstalled = (int)key.GetValue("IsInstalled", nInstalled);
				// Anything other than 1, including a missing value, which defaults to 0, logs
				// every value of the key for diagnosis and returns 0.
				if (nInstalled != 1)
				{
					log.Info("found registry key value pairs");
					foreach (String str in key.GetValueNames())
					{
						object val = key.GetValue(str);
						if (val != null)
						{
							log.Info("    \"" + str + "\" = \"" + val.ToString() + "\"");
						}
						else
						{
							log.Info("    \"" + str + "\" = \"null\"");
						}
					}

					log.Info("mediaplayer not installed");
					return 0;
				}
				string version = (string)key.GetValue("Version");
                log.Info("Detected Media Player version: " + version);
                // The part before the first comma is the major version, e.g. "12,0,7601,17514"
                // gives 12, and a non-numeric part leaves 0. A missing Version value makes Split
                // throw, and the outer catch turns that into 0.
                List<string> versionParts = version.Split(',').ToList();
				if (versionParts.Count < 1)
				{
					return 0;
				}

				int majorVersion = 0;
				try
				{
					int.TryParse(versionParts[0], out majorVersion);
				}
				catch (Exception)
				{
					majorVersion = 0;
				}

				return majorVersion;
			}
			catch (Exception ex)
			{
				log.Exception(ex);
				return 0;
			}
		}
	}
}
