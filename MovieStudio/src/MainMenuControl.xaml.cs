/*
 * Drives the start-page menu. On load it fetches features and shows the menu buttons. It switches
 * the project button to OpenProject when the last project file is missing and, once per main
 * window, warns about a too-small screen. Clicking a page button makes it the checked button and,
 * if the button carries an action, disables the menu and queues that action to MainWindow on the
 * dispatcher. Clicking elsewhere, or on a different button, unchecks the previous one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ash_Lang2.Interop;
using MovieStudio.Dialogs;
using Peru;
using MovieStudio.Interop;
using MovieStudio.Controls;
using MovieStudio.Interfaces;
using MovieStudio.Classes;

namespace MovieStudio
{
    public partial class MainMenuControl : UserControl
    {
        /// <summary>
        /// The button currently shown as checked; UncheckLastMenuButton clears both its IsChecked
        /// flag and this reference.
        /// </summary>
        private IMainMenuPageButton m_checkedButton;

        /// <summary>
        /// Actions a menu button can carry; None means a click only checks the button.
        /// </summary>
        public enum MainMenuAction
        {
            None,
            CreateMovie,
            CreateMovieEx,
            OpenProject,
            CutCommercials,
            ConvertFiles,
            LoadLastProject,
            CreateStoryboardMovie,
            CreateStoryboardMovieEx,
            GoToPage
        };

        public MainMenuControl()
        {
            InitializeComponent();
        }

        private void MainMenuControl_Loaded(object sender, RoutedEventArgs e)
        {
            Moviestudio.Instance.GetFeatures();

            createMovieMainMenuButton.Visibility = Visibility.Visible;

            createMovieWithThemeMainMenuButton.Visibility = Visibility.Visible;

            // When the last project file no longer exists, the project button opens a project
            // instead of keeping its configured action.
            if (!Peru.System.FileExists(Moviestudio.Instance.LastProjectUri))
            {
                projectMainMenuButton.ButtonAction = MainMenuAction.OpenProject;
            }

            cutCommercialsMainMenuButton.Visibility = Visibility.Visible;

            convertMainMenuButton.Visibility = Visibility.Visible;

            CheckVideoResolution();
        }

        private void CheckVideoResolution()
        {
            // The flag lives on MainWindow, so the warning is checked only once even if this
            // control loads again.
            if (MainWindow.Instance.bScreenResoultionChecked == false)
            {
                MainWindow.Instance.bScreenResoultionChecked = true;
                if (!SystemInformation.CheckAvailableDisplaySize(GlobalDefines.MinimumDisplayWidth, GlobalDefines.MinimumDisplayHeight))
                {
                    string  strCaption = Lang._("MovieStudio.MainWindow.MonitorSize.Caption", "Screen resolution not supported");
                    // The %APPNAME%, %XRES%, %YRES% and %DPISCALE% placeholders are replaced
                    // below, using the DPI of monitor index 0.
                    string  strMessage = Lang._("MovieStudio.MainWindow.Caption", "%APPNAME% was designed for a minimum screen resolution of %XRES% x %YRES% at %DPISCALE% DPI. Please incease your resolution to avoid graphical problems.");
                    strMessage         = strMessage.Replace("%APPNAME%",        Codeman.ApplicationName);
                    strMessage         = strMessage.Replace("%XRES%",           GlobalDefines.MinimumDisplayWidth.ToString());
                    strMessage         = strMessage.Replace("%YRES%",           GlobalDefines.MinimumDisplayHeight.ToString());
                    strMessage         = strMessage.Replace("%DPISCALE%",       SystemInformation.GetMontiorDPI(0).ToString());
                    MessageDialog.Show(strMessage, strCaption, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private void CallMainMenuFunction(MainMenuAction menuAction)
        {
            // The control is disabled before the call is queued, which blocks further clicks;
            // BeginInvoke lets this click handler return before MainWindow runs the action.
            this.IsEnabled = false;
            UncheckLastMenuButton();
            Dispatcher.BeginInvoke(
                        new Action<MainMenuAction>((act) =>
                        {
                            MainWindow.Instance.CallMainMenuFunction(act);
                        }), menuAction);
        }

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // A click on a different button clears the old check before the new one is recorded.
            if (m_checkedButton != sender)
                UncheckLastMenuButton();

            IMainMenuPageButton btn = sender as IMainMenuPageButton;
            if (btn == null)
                return;

            m_checkedButton = btn;

            // A button without an action stays checked and triggers nothing.
            if (btn.ButtonAction == MainMenuAction.None)
                return;

            CallMainMenuFunction(btn.ButtonAction);
        }

        private void UncheckLastMenuButton()
        {
            if (m_checkedButton != null)
            {
                m_checkedButton.IsChecked = false;
                m_checkedButton = null;
            }
        }

        private void MainMenuControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Unchecks unless the sender, routed source or original source is the checked button
            // itself.
            if ((sender != m_checkedButton) && (e.Source != m_checkedButton) && (e.OriginalSource != m_checkedButton))
            {
                UncheckLastMenuButton();
            }
        }

        private void MainMenuControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Caps the button area at 75% of the control width but not below its minimum; a width
            // of 800 gives 600, and a MinWidth of 700 would give 700.
            menuButtonViewBox.MaxWidth = Math.Max(menuButtonViewBox.MinWidth, e.NewSize.Width * 0.75);
        }
    }
}
