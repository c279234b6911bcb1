/*
 * Handles the "Help" shortcut by opening m_Helptopic in the main window, but only when a topic is
 * set; any other command returns false.
 */
using System.Windows;
using Common.Logging.Classes;
using Common.Logging.Interfaces;

namespace MovieStudio.Classes
{
	public class ChromelessShortCutWindow : Common.ChromelessShortCutWindow
	{
		private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

		protected string m_Helptopic = "";

		public ChromelessShortCutWindow() : base()
		{
		}

		protected override bool doExecuteShortCut(string sCommand)
		{
			if(sCommand == "Help" && !string.IsNullOrEmpty(m_Helptopic))
			{
				MainWindow.Instance.ShowHelp(m_Helptopic);
				return true;
			}
			return false;
		}
	}
}
