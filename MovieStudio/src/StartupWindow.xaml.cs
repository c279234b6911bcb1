/*
 * Modal start dialog in which the user picks what the application does next. Execute shows only
 * the module buttons the feature set enables, runs ShowDialog and returns the chosen
 * StartupWindowAction. Each choice handler stores its action in m_Action before setting
 * DialogResult to true, which closes the window. Execute reads m_Action only after that true
 * result, and any other close returns None. On load the window sets its title and marketplace text
 * and runs a screen size check once per MainWindow instance.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;

using Common;
using Ash_Inet;

using MovieStudio.Interop;
using MovieStudio.Dialogs;
using MovieStudio.Classes;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for StartupWindow.xaml
    /// </summary>
    public partial class StartupWindow : AshWindowBase
    {
        /// <summary>
        /// Written by the choice handlers just before DialogResult closes the window; read by
        /// Execute only when ShowDialog returned true.
        /// </summary>
        StartupWindowAction m_Action;
        public enum StartupWindowAction
        {
            /// <summary>
            /// Returned by Execute whenever the dialog closes without a true result.
            /// </summary>
            None,
            CreateMovie,
            CreateMovieEx,
            OpenProject,
            CutCommercials,
            ConvertFiles,
            LoadLastProject
        }
        public StartupWindow()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(StartupWindow_Loaded);
        }
        void StartupWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = Codeman.ApplicationName;
            MarketplaceButton.Content = AshInetManager.MenuItemsGetText(Ash_Inet2.AinetMenuID.ainetMenuIDMarketplace);
            CheckVideoResolution();
        }
        /// <summary>
        /// Warns when the available display area is below the configured minimum.
        /// </summary>
        private void CheckVideoResolution()
        {
            // Screen resolution
            if (MainWindow.Instance.bScreenResoultionChecked == false)
            {
                // The flag is set before the check, so even when the warning appears, later
                // startup windows skip the check and do not repeat it.
                MainWindow.Instance.bScreenResoultionChecked = true;
                if (Peru.SystemInformation.CheckAvailableDisplaySize(GlobalDefines.MinimumDisplayWidth, GlobalDefines.MinimumDisplayHeight) == false)
                {
                    String sCaption = Ash_Lang2.Interop.Lang._("MovieStudio.MainWindow.MonitorSize.Caption", "Screen resolution not supported");
                    // The placeholders are replaced after translation, so translated texts must
                    // keep the %APPNAME%, %XRES%, %YRES% and %DPISCALE% tokens.
                    String sMessage =
                        Ash_Lang2.Interop.Lang._("MovieStudio.MainWindow.Caption", "%APPNAME% is designed for a minimum screen resolution of %XRES% x %YRES% at a scaling of %DPISCALE% DPI. To avoid graphical problems please switch to a higher resolution.")
                        .Replace("%APPNAME%", Codeman.ApplicationName)
                        .Replace("%XRES%", GlobalDefines.MinimumDisplayWidth.ToString())
                        .Replace("%YRES%", GlobalDefines.MinimumDisplayHeight.ToString())
                        .Replace("%DPISCALE%", Peru.SystemInformation.GetMontiorDPI(0).ToString())
                        ;
                    MessageDialog.Show(sMessage, sCaption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }

        /// <summary>
        /// The owner is set and the window centred on it before ShowDialog.
        /// </summary>
        public StartupWindowAction Execute(Window owner)
        {
            this.Owner = owner;
            this.CenterOnParent(owner);

            // determine which functionalities are to be displayed
            Features features = Moviestudio.Instance.GetFeatures();
            // Disabled modules are Collapsed rather than Hidden, so they take no layout space.
            createMovieButton.Visibility = features.EnableCreateMovieModule == true ? Visibility.Visible : Visibility.Collapsed;
            cutCommercialsButton.Visibility = features.EnableCutCommercialsModule == true ? Visibility.Visible : Visibility.Collapsed;
            convertButton.Visibility = features.EnableConverterModule == true ? Visibility.Visible : Visibility.Collapsed;

            // Blocks until a handler sets DialogResult or the window is closed; closing via the
            // title bar yields false, so None is returned.
            bool? result = ShowDialog();
            if (result.HasValue && result.Value == true)
            {
                return m_Action;
            }
            else
            {
                return StartupWindowAction.None;
            }
        }

        /// <summary>
        /// Uses "SeparatorStyle" from the main window's resources when it is found; otherwise the
        /// separator keeps its default look.
        /// </summary>
        private void addSeparator(MenuItem parent)
        {
            Separator Separator = new Separator();
            Style SeparatorStyle = (Style)MainWindow.Instance.loadResource("SeparatorStyle");
            if (SeparatorStyle != null)
                Separator.Style = SeparatorStyle;
            parent.Items.Add(Separator);
        }

        /// <summary>
        /// With the theme wizard enabled, a context menu centred on the button offers an empty or a
        /// themed project. A "load last project" entry is added only when the file at
        /// LastProjectUri exists. The menu items set the action; without the wizard the click
        /// behaves like choosing the empty project.
        /// </summary>
        private void createMovie_Click(object sender, RoutedEventArgs e)
        {
            if (Moviestudio.Instance.GetFeatures().EnableThemeCreationWizard)
            {
                ContextMenu ctxMenu = new ContextMenu();

                MenuItem CreateEmptyProject = new MenuItem();
                CreateEmptyProject.Header = Ash_Lang2.Interop.Lang._("MovieStudio.StartupWindow.CreateEmptyProject", "Create empty project");
                CreateEmptyProject.Click += createMovieMenuItemClick;
                ctxMenu.Items.Add(CreateEmptyProject);

                MenuItem CreateThemedProject = new MenuItem();
                CreateThemedProject.Header = Ash_Lang2.Interop.Lang._("MovieStudio.StartupWindow.CreateThemedProject", "Create project using the theme wizard");
                CreateThemedProject.Click += createMovieExMenuItemClick;
                ctxMenu.Items.Add(CreateThemedProject);

                // The separator and the load entry appear only together, and only when the last
                // project file exists.
                if (Peru.System.FileExists(Moviestudio.Instance.LastProjectUri))
                {
                    Separator separator = new Separator();
                    Style separatorStyle = (Style)MainWindow.Instance.loadResource("SeparatorStyle");
                    if (separatorStyle != null)
                        separator.Style = separatorStyle;
                    ctxMenu.Items.Add(separator);

                    MenuItem loadLastProject = new MenuItem();
                    loadLastProject.Header = Ash_Lang2.Interop.Lang._("MovieStudio.StartupWindow.LoadLastProject", "Load last project");
                    loadLastProject.Click += LoadLastProjectMenuItemClick;
                    ctxMenu.Items.Add(loadLastProject);
                }

                ctxMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;
                ctxMenu.PlacementTarget = createMovieButton;
                // Opening the menu does not close the dialog; it stays open until a menu item is
                // clicked.
                ctxMenu.IsOpen = true;
            }
            else
            {
                createMovieMenuItemClick(sender, e);
            }
        }
        private void createMovieMenuItemClick(object sender, RoutedEventArgs e)
        {
            m_Action = StartupWindowAction.CreateMovie;
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return this value.
            this.DialogResult = true;
        }
        private void LoadLastProjectMenuItemClick(object sender, RoutedEventArgs e)
        {
            m_Action = StartupWindowAction.LoadLastProject;
            this.DialogResult = true;
        }
        private void createMovieExMenuItemClick(object sender, RoutedEventArgs e)
        {
            m_Action = StartupWindowAction.CreateMovieEx;
            this.DialogResult = true;
        }
        private void openProject_Click(object sender, RoutedEventArgs e)
        {
            m_Action = StartupWindowAction.OpenProject;
            this.DialogResult = true;
        }
        private void cutCommercials_Click(object sender, RoutedEventArgs e)
        {
            m_Action = StartupWindowAction.CutCommercials;
            this.DialogResult = true;
        }
        private void convertFiles_Click(object sender, RoutedEventArgs e)
        {
            m_Action = StartupWindowAction.ConvertFiles;
            this.DialogResult = true;
        }
        private void closeProgram_Click(object sender, RoutedEventArgs e)
        {
            // A false result makes Execute return None whatever m_Action holds.
            this.DialogResult = false;
        }
        private void upgrade_Click(object sender, RoutedEventArgs e)
        {
        }

        private void upgrade_Click(object sender, MouseButtonEventArgs e)
        {
        }

        private void MarketplaceButton_Click(object sender, RoutedEventArgs e)
        {
            // The marketplace target is opened with "x-pos=startup"; the dialog stays open.
            AshInetManager.OpenWebTargetInBrowser2("marketplace", "x-pos=startup");
        }
    }
}
