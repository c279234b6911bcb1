/*
 * Lets user controls register keyboard shortcuts with a host window, which is set to
 * MainWindow.Instance on construction. InitShortCuts runs the overridable doInitShortCuts once,
 * and only runs it again after RemoveShortCuts resets the flag. Each AddShortCut passes
 * doExecuteShortCut to the window as the callback, so subclasses override that method to act on
 * their command names. A null gesture or empty command name is rejected with false, and the
 * finalizer removes this control's shortcuts from the window.
 */
namespace MovieStudio
{
    public class BaseUserControl : System.Windows.Controls.UserControl
    {
        public Classes.ChromelessShortCutWindow ParentWindow { get; set; }

        public BaseUserControl()
        {
            ParentWindow = MainWindow.Instance;
            m_bShortCutsRegistered = false;
        }
        ~BaseUserControl()
        {
            RemoveShortCuts();
            ParentWindow = null;
            m_bShortCutsRegistered = false;
        }

        bool m_bShortCutsRegistered;
        public void InitShortCuts()
        {
            if (m_bShortCutsRegistered)
                return;

            doInitShortCuts();
            m_bShortCutsRegistered = true;
        }
        protected virtual void doInitShortCuts()
        {

        }
        public void RemoveShortCuts()
        {
            var w = ParentWindow;
            if (w != null)
                w.RemoveShortCutsOfObject(this);
            m_bShortCutsRegistered = false;
        }
        protected bool AddShortCut(System.Windows.Input.KeyGesture Gesture, string sCommand)
        {
            if (Gesture == null || string.IsNullOrEmpty(sCommand))
                return false;

            var w = ParentWindow;
            return (w != null) && w.AddShortCut(this, Gesture, sCommand, "", doExecuteShortCut);
        }

        protected bool isRegisteredShortCutCommand(string sCommand)
        {
            var w = ParentWindow;
            return (w != null) && w.IsRegisteredShortCut(sCommand);
        }
        protected virtual bool doExecuteShortCut(string sCommand)
        {
            return false;
        }
    }
}
