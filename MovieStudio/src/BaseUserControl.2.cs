/*
 * Base for user controls that register keyboard shortcuts with the main window. InitShortCuts runs
 * the subclass's doInitShortCuts once, until RemoveShortCuts clears the flag again. AddShortCut
 * registers a gesture and command name with the parent window and hands it doExecuteShortCut to
 * call for that command.
 */
using System;
using System.Windows.Controls;
using MovieStudio.Classes;
using System.Windows.Input;

namespace MovieStudio
{
    public class BaseUserControl : UserControl
    {
        private bool m_bShortCutsRegistered;

        public BaseUserControl()
        {
            ParentWindow = MainWindow.Instance;
            m_bShortCutsRegistered = false;
        }

        ~BaseUserControl() {
            RemoveShortCuts();
            ParentWindow = null;
            m_bShortCutsRegistered = false;
        }

        public ChromelessShortCutWindow ParentWindow { 
            get;
            set;
        }

        public void InitShortCuts() {
            // Prevents the same shortcuts from being registered twice when InitShortCuts is called
            // again without a RemoveShortCuts in between.
            if (m_bShortCutsRegistered)
            {
                return;
            }
            doInitShortCuts();
            m_bShortCutsRegistered = true;
        }
        /// <summary>
        /// Override point where subclasses call AddShortCut for each gesture they handle.
        /// </summary>
        protected virtual void doInitShortCuts() { }

        public void RemoveShortCuts() {
            var parent = ParentWindow;
            if (parent != null) {
                parent.RemoveShortCutsOfObject(this);
            }
            m_bShortCutsRegistered = false;
        }

        /// <summary>
        /// Returns false without touching the window for a null gesture, an empty command or a
        /// missing parent. Otherwise it returns the window's result.
        /// </summary>
        protected Boolean AddShortCut(KeyGesture Gesture, string sCommand) {
            if (Gesture == null || String.IsNullOrEmpty(sCommand))
            {
                return false;
            }
            var parent = ParentWindow;
            if (parent != null) {
                return parent.AddShortCut(this, Gesture, sCommand, doExecuteShortCut);
            }
            return false;
        }

        protected Boolean isRegisteredShortCutCommand(string sCommand)
        {
            var parent = ParentWindow;
            if (parent != null)
            {
                return parent.IsRegisteredShortCut(sCommand);
            }
            return false;
        }

        protected virtual Boolean doExecuteShortCut(string sCommand)
        {
            return false;
        }
    }
}
