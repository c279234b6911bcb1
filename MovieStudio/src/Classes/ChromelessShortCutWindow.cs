/*
 * A chromeless shortcut window that registers key gestures through the base class and handles
 * "Help" itself. The description-taking overloads accept a description but drop it, passing only
 * the target, gesture, command and callback on. When "Help" arrives, the window opens m_Helptopic
 * through MainWindow.
 */
using MovieStudio.Interop;
using Common.Logging.Classes;
using MovieStudio.Classes;

namespace MovieStudio.Classes {
    public class ChromelessShortCutWindow : Common.ChromelessShortCutWindow {
        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Empty by default. While it stays empty, "Help" is not handled here and doExecuteShortCut
        /// returns false.
        /// </summary>
        protected string m_Helptopic = "";

        public ChromelessShortCutWindow() { }

        /// <summary>
        /// Forms with a description text; the description is not kept.
        /// </summary>
        protected bool AddShortCut( System.Windows.Input.KeyGesture gesture, string sCommand, string sDescription ) {
            // Registers on this window itself, with no callback.
            return AddShortCut( this, gesture, sCommand, sDescription, null );
        }

        protected bool AddShortCut( object regForObject, System.Windows.Input.KeyGesture gesture, string sCommand, string sDescription ) {
            return AddShortCut( regForObject, gesture, sCommand, sDescription, null );
        }

        public bool AddShortCut( object regForObject, System.Windows.Input.KeyGesture gesture, string sCommand, string sDescription, ShortCutHandler callback ) {
            // Calls the overload without a description, so sDescription is discarded here.
            return AddShortCut( regForObject, gesture, sCommand, callback );
        }

        protected override bool doExecuteShortCut( string sCommand ) {
            if ( sCommand == "Help" && !string.IsNullOrEmpty( m_Helptopic ) ) {
                MainWindow.Instance.ShowHelp( System.IntPtr.Zero, m_Helptopic );
                return true;
            }
            return false;
        }

    }
}
