/*
 * Wraps calls into Ash_Inet2 for the rest of the app. It sorts the registration state into FULL,
 * TRIAL or Unknown, and it checks whether the shareware type is one of four eSW_VNR variants. It
 * also opens the "feedback" web target and runs the new-version marketing menu item against a
 * handle taken from the main window. All members are static and keep no state beyond the shared
 * logger.
 */
using System;
using Ash_Inet;
using static Ash_Inet.Ash_Inet2;

namespace MovieStudio.Classes
{
	/// <summary>
	/// Description of AshInetHelper.
	/// </summary>
	public static class AshInetHelper
	{
        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Unknown is returned only when the registration query throws.
        /// </summary>
        public enum VersionFeatures
        {
            Unknown = 0,
            TRIAL = 1,
            FULL = 2
        }

        public static VersionFeatures GetVersionFeatures()
        {
            VersionFeatures feature = VersionFeatures.Unknown;

            try
            {
				// Only a return value of exactly 1 counts as full; every other value gives TRIAL.
				if(Ash_Inet2.ainet_RegistrationManagerIsFullVersion() == 1)
				{
                    feature = VersionFeatures.FULL;
                }
                else
                {
                    feature = VersionFeatures.TRIAL;
                }
            }
            catch (Exception e)
            {
                // The failure is logged at Info level with its message and stack trace and is not
                // rethrown, so callers see Unknown instead of an exception.
                log.Info("WARNING: Can not get Version features\n" + e.Message + "\n" + e.StackTrace);
                feature = VersionFeatures.Unknown;
            }

            return feature;
        }
		
		public static bool IsVNR()
		{
			// This method has no catch, unlike GetVersionFeatures, so any exception from this call
			// reaches the caller.
			AinetSharewarType sharewareType = Ash_Inet2.ainet_RegistrationManagerGetSharewareType();
			
			// All of these modifications should only be aktivated for the VNR
			if(	sharewareType == AinetSharewarType.eSW_VNR
			 || sharewareType == AinetSharewarType.eSW_VNR_PLUS_DOWNLOADER
			 || sharewareType == AinetSharewarType.eSW_VNR_with_Add_On_DVD
			 || sharewareType == AinetSharewarType.eSW_VNR_with_Add_On_ISO)
			{
				return true;
			}	
			
			return false;
		}

        public static void ExecuteAshInetFeedbackFunction()
        {
            AshInetManager.OpenWebTargetInBrowser("feedback");
		}

        public static AinetResult ExecuteAshInetProcessUpgrades()
        {
            // Needs MainWindow.Instance and its AshInetInteropWindow to exist. The handle from
            // EnsureHandle and the eMMENU_NEW_VERSION_AVAILABLE id, cast to int, go to
            // ainet_ProcessMenuItem, and its result is returned unchanged.
            return Ash_Inet2.ainet_ProcessMenuItem(MainWindow.Instance.AshInetInteropWindow.EnsureHandle(), (int)ainet_marketingmenu_id.eMMENU_NEW_VERSION_AVAILABLE);
        }
        
    }
}
