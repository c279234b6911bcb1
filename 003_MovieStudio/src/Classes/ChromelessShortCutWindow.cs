using MovieStudio.Interop;
using Common.Logging.Classes;
using MovieStudio.Classes;

namespace MovieStudio.Classes {
    public class ChromelessShortCutWindow : Common.ChromelessShortCutWindow {
        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        protected string m_Helptopic = "";

        public ChromelessShortCutWindow() { }

        /// <summary>
        /// Only "Help" is handled, and only when a topic is set. Returning false leaves every other
        /// command unhandled here.
        /// </summary>
        protected override bool doExecuteShortCut( string sCommand ) {
            if ( sCommand == "Help" && !string.IsNullOrEmpty( m_Helptopic ) ) {
                MainWindow.Instance.ShowHelp( System.IntPtr.Zero, m_Helptopic );
                return true;
            }
            return false;
        }

    }
}
