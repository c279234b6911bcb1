/*
 * Runs the application's main menu. On load it shows or collapses each module button according to
 * the feature flags and, only the first time (guarded by a flag on the main window), warns when
 * the display is below the minimum size. A click on a menu button records it as the checked button
 * and clears any earlier one. Unless the button's action is None, the click then disables the
 * control and queues that action to the main window through the dispatcher. A mouse press
 * elsewhere clears the checked button, and resizing limits the width of the button view box.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Controls;
using MovieStudio.Interfaces;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Expression.Interactivity.Media;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for MainMenuControl.xaml
    /// </summary>
    public partial class MainMenuControl : UserControl
    {
        #region MainMenuButton actions
        /// <summary>
        /// Actions a menu button can request; None means a click only checks the button and starts
        /// nothing.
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
            CreateStoryboardMovieEx
        }
        #endregion MainMenuButton actions

        /// <summary>
        /// Menu button currently shown as checked, or null when none is; UncheckLastMenuButton is
        /// what resets it.
        /// </summary>
        private IMainMenuPageButton m_checkedButton;

        public MainMenuControl()
        {
            this.InitializeComponent();
        }

        private void MainMenuControl_Loaded(object sender, RoutedEventArgs e)
        {
            var features = Interop.Moviestudio.Instance.GetFeatures();
            createMovieMainMenuButton.Visibility = features.EnableCreateMovieModule ? Visibility.Visible : Visibility.Collapsed;
            createMovieWithThemeMainMenuButton.Visibility = features.EnableCreateMovieModule && features.EnableThemeCreationWizard ? Visibility.Visible : Visibility.Collapsed;
            // When no file exists at the stored last project path, the project button's action
            // becomes OpenProject; otherwise it keeps the action it already had.
            if (!Peru.System.FileExists(Interop.Moviestudio.Instance.LastProjectUri))
                projectMainMenuButton.ButtonAction = MainMenuAction.OpenProject;


            cutCommercialsMainMenuButton.Visibility = features.EnableCutCommercialsModule ? Visibility.Visible : Visibility.Collapsed;
            convertMainMenuButton.Visibility = features.EnableConverterModule ? Visibility.Visible : Visibility.Collapsed;

            CheckVideoResolution();
        }

        private void CheckVideoResolution()
        {
            if (!MainWindow.Instance.bScreenResoultionChecked)
            {
                // The flag is set before the size check, so the warning is shown at most once even
                // if the control loads again.
                MainWindow.Instance.bScreenResoultionChecked = true;

                if (!Peru.SystemInformation.CheckAvailableDisplaySize(Classes.GlobalDefines.MinimumDisplayWidth, Classes.GlobalDefines.MinimumDisplayHeight))
                {
                    var title = Ash_Lang2.Interop.Lang._(@"MovieStudio.MainWindow.MonitorSize.Caption", @"Screen resolution not supported");
                    // Each placeholder in the localized text is replaced in turn, and the DPI
                    // value is read from monitor 0.
                    var strMsg = Ash_Lang2.Interop.Lang._(@"MovieStudio.MainWindow.Caption", @"%APPNAME% is designed for a minimum screen resolution of %XRES% x %YRES% at a scaling of %DPISCALE% DPI. To avoid graphical problems please switch to a higher resolution.")
                                                              .Replace("%APPNAME%", Codeman.ApplicationName)
                                                              .Replace("%XRES%",
                                                                       Classes.GlobalDefines.MinimumDisplayWidth.ToString())
                                                              .Replace("%YRES%",
                                                                       Classes.GlobalDefines.MinimumDisplayHeight.ToString())
                                                              .Replace("%DPISCALE%",
                                                                       Peru.SystemInformation.GetMontiorDPI(0).ToString());
                    Dialogs.MessageDialog.Show(strMsg, title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
        #region MainMenu_Click

        private void CallMainMenuFunction(MainMenuAction menuAction)
        {
            // Disabling the whole control blocks further clicks while the queued action is
            // pending.
            IsEnabled = false;
            UncheckLastMenuButton();

            // BeginInvoke queues the call, so the main window runs the action after this click
            // handler has returned, not inside it.
            Dispatcher.BeginInvoke(new Action<MainMenuAction>(act => MainWindow.Instance.CallMainMenuFunction(act)), menuAction);
        }
        #endregion MainMenu_Click

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // Marking the event handled stops the routed click from bubbling to outer elements.
            e.Handled = true;

            // Clicking the already checked button keeps it checked; any other sender clears the
            // old one first.
            if (m_checkedButton != sender)
                UncheckLastMenuButton();

            if (!(sender is IMainMenuPageButton)) return;
            var button = (IMainMenuPageButton) sender;
            m_checkedButton = button;

            // CallMainMenuFunction unchecks again, so a button with a real action ends up
            // unchecked and m_checkedButton null; only None-action buttons stay checked.
            if (button.ButtonAction != MainMenuAction.None)
                CallMainMenuFunction(button.ButtonAction);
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
            // The press keeps the check only if the sender, the source or the original source is
            // the checked button itself.
            if (!ReferenceEquals(sender, m_checkedButton) && !ReferenceEquals(e.Source, m_checkedButton) && !ReferenceEquals(e.OriginalSource, m_checkedButton))
                UncheckLastMenuButton();

        }

        private void MainMenuControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A new width of 800 gives a limit of 600, unless MinWidth is larger, e.g. 700, which
            // then wins.
            menuButtonViewBox.MaxWidth = Math.Max(menuButtonViewBox.MinWidth, e.NewSize.Width*.75);
        }
    }
}
