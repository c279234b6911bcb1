/*
 * Keeps a shared static list of help windows and shows, hides or forgets all of them together.
 */
using System.Collections.Generic;
using System.Windows;

namespace Common
{
    public class ShowHelpManager
    {
        /// <summary>
        /// Shared by all callers and replaceable as a whole through the ShowWindows setter.
        /// </summary>
        static List<HelpWindow> showWindows = new List<HelpWindow>();

        public static void ShowHelp()
        {
            foreach(HelpWindow hw in showWindows)
            {
                // show and start animation
                hw.Show();
                hw.ShowHelp();
            }
        }

        public static void AbortHelp()
        {
            if( showWindows.Count > 0)
                foreach(HelpWindow hw in showWindows)
                {
                    hw.HideHelp();
                }
        }

        /// <summary>
        /// Hides the windows before clearing the list, because after Clear they can no longer be
        /// reached.
        /// </summary>
        public static void CleanHelpWindow()
        {
            // first abort help
            AbortHelp();
            // then remove windows
            showWindows.Clear();
        }

        public static List<HelpWindow> ShowWindows { get { return showWindows; } set { showWindows = value; }  }

    }
}
