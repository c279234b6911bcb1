// Stand-in for Ash_Inet, the online registration/trial service (buy-now links, in-app messages,
// analytics, problem reports). Here it is never a full version, has 0 trial days, and its links and
// reports do nothing.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Ash_Inet
{
	public static class AshInetManager
	{
		public static bool RegistrationManagerIsFullVersion()
		{
			return false;
		}

		public static void OpenWebTargetInBrowser(string target)
		{
		}

		public static void OpenWebTargetInBrowser2(string target, string query)
		{
		}

		public static string MenuItemsGetText(Ash_Inet2.AinetMenuID id)
		{
			return Ash_Inet2.MenuText(id);
		}

		public static int GetInAppMessageCount()
		{
			return 0;
		}

		public static Ash_Inet2.InAppMessageType GetInAppMessageType(int index)
		{
			throw new ArgumentOutOfRangeException("index");
		}

		public static string GetInAppMessageText(int index)
		{
			throw new ArgumentOutOfRangeException("index");
		}

		public static string GetInAppMessageName(int index)
		{
			throw new ArgumentOutOfRangeException("index");
		}

		public static bool ChannelsGetEnabled(string channel)
		{
			return false;
		}

		public static void AnalyticsManagerEndFeature(string featureModuleId)
		{
		}

		/// <summary>A writable log folder: the temp folder plus the program's name plus "Logs".</summary>
		public static string GetLogPath()
		{
			string path = Path.Combine(Path.Combine(Path.GetTempPath(), Process.GetCurrentProcess().ProcessName), "Logs") + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(path);
			return path;
		}
	}

	public static class Ash_Inet2
	{
		public enum AinetMenuID
		{
			AinetMenuID_Nothing = 0,
			AINET_MENU_PLACEHOLDER_SEPERATOR = 1,
			AINET_MENUID_BUYNOW = 2,
			AINET_MENU_BUYNOW = AINET_MENUID_BUYNOW,
			BuyNow = AINET_MENUID_BUYNOW,
			AINET_MENUTEXTID_BUYNOW = 3,
			AINET_MENUID_MARKETPLACE = 4,
			ainetMenuIDMarketplace = AINET_MENUID_MARKETPLACE,
			AINET_MENUID_MOREDOWNLOADS = 5,
			AINET_MENUID_CHECKUPDATE = 6,
		}

		public enum AinetMenuType
		{
			AINET_WHOLE_MENU,
			AINET_MY_PELMEREL,
			AINET_MENU_HELP,
		}

		public enum AinetResult
		{
			AINET_RESULT_OK = 0,
			InternalError,
			AppRestart,
			AINET_RESULT_SHUTDOWN,
		}

		public enum InAppMessageType
		{
			INAPPMESSAGETYPE_UPDATE,
			INAPPMESSAGETYPE_UPGRADE,
			INAPPMESSAGETYPE_CROSSOFFER,
		}

		public enum AinetSharewarType
		{
			AINET_TYPE_STANDARD = 0,
			AINET_TYPE_VDD,
			AINET_TYPE_VDD_UNREGISTERED,
			AINET_TYPE_VNR,
			AINET_TYPE_VNR_UNREGISTERED,
			eSW_VNR,
			eSW_VNR_PLUS_DOWNLOADER,
			eSW_VNR_with_Add_On_DVD,
			eSW_VNR_with_Add_On_ISO,
		}

		public enum ainet_marketingmenu_id
		{
			eMMENU_NEW_VERSION_AVAILABLE = 1,
		}

		internal static string MenuText(AinetMenuID id)
		{
			switch (id)
			{
			case AinetMenuID.AINET_MENUID_BUYNOW:
			case AinetMenuID.AINET_MENUTEXTID_BUYNOW:
				return "Buy now";
			case AinetMenuID.AINET_MENUID_MARKETPLACE:
				return "Marketplace";
			case AinetMenuID.AINET_MENUID_MOREDOWNLOADS:
				return "More downloads";
			case AinetMenuID.AINET_MENUID_CHECKUPDATE:
				return "Check for updates";
			}
			return "";
		}

		/// <summary>1 means full version; never here.</summary>
		public static int ainet_RegistrationManagerIsFullVersion()
		{
			return 0;
		}

		/// <summary>The plain (not bundled) edition.</summary>
		public static AinetSharewarType ainet_RegistrationManagerGetSharewareType()
		{
			return AinetSharewarType.AINET_TYPE_STANDARD;
		}

		/// <summary>No menu entries come from the service here.</summary>
		public static int ainet_GetMenuItemsCount(AinetMenuType type)
		{
			return 0;
		}

		public static AinetMenuID ainet_GetMenuItemsID(AinetMenuType type, int index)
		{
			throw new ArgumentOutOfRangeException("index");
		}

		public static IntPtr ainet_GetMenuItemsText(AinetMenuType type, int index)
		{
			throw new ArgumentOutOfRangeException("index");
		}

		public static IntPtr ainet_GetMenuItemsImagePNG(AinetMenuType type, int index)
		{
			throw new ArgumentOutOfRangeException("index");
		}

		/// <summary>A native wide string, to be freed with ainet_FreeWideString.</summary>
		public static IntPtr ainet_GetMenuItemsTextByMenuID(int id)
		{
			return Marshal.StringToHGlobalUni(MenuText((AinetMenuID)id));
		}

		public static void ainet_FreeWideString(IntPtr str)
		{
			if (str != IntPtr.Zero) Marshal.FreeHGlobal(str);
		}

		public static AinetResult ainet_ProcessMenuItem(IntPtr hwnd, int id)
		{
			return AinetResult.AINET_RESULT_OK;
		}

		public static AinetResult ainet_ProcessInAppMessage(IntPtr hwnd, int index)
		{
			return AinetResult.AINET_RESULT_OK;
		}

		public static void ainet_ProblemReportClearFiles()
		{
		}

		public static void ainet_ProblemReportAddFile(string path)
		{
		}

		public static void ainet_ProblemReportSend(IntPtr hwnd)
		{
		}

		public static void ainet_SetProductLang(string langId)
		{
		}
	}
}
