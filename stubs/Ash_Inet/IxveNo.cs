// Stand-in for IxveNo, a renamed copy of the Ash_Inet registration service: never a full version,
// 0 trial days left, links and menu actions do nothing.
using System;

namespace IxveNo
{
	public static class IxveNo2
	{
		public static int ainet_RegistrationManagerIsFullVersion()
		{
			return 0;
		}

		public static int ainet_RegistrationManagerGetTrialDaysLeft()
		{
			return 0;
		}

		public static int ainet_ProcessMenuItem(IntPtr hwnd, int id)
		{
			return 0;
		}
	}

	public static class IxveNoManager
	{
		public static void OpenWebTargetInBrowser2(string target, string query)
		{
		}
	}
}
