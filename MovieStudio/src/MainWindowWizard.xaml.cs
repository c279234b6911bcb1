/*
 * Runs the movie-creation flow as a main-window module. The constructor creates the output-page
 * data and burning data that every page shares, plus the editor page (MainWindowUserControl). The
 * first Loaded event builds the DefaultWizard with its navigation and title controls, links the
 * pages through their Prev and Next properties, shows the editor page and adds the wizard to
 * RootLayout. The IMainWindowModule calls are passed on to the editor page. CleanUp detaches the
 * wizard handlers, empties the layout and drops every reference, so the module cannot be used
 * after it.
 */
using MovieStudio.Classes;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Common.Wizard;
using MovieStudio.Interfaces;
using MovieStudio.Interop.ItemData;
using System.Windows.Controls.Primitives;
using MovieStudio.Controls;
using FreeImageAPI;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using MovieStudio.TimelineControls.Classes;
using Peru;
using MovieStudio.Dialogs;
using MovieStudio.Output;
using MovieStudio.Adav.classes;
using MovieStudio.Adav;
using Common;

namespace MovieStudio
{
    /// <summary>
    /// Interaktionslogik für MainWindowWizard.xaml
    /// </summary>
    public partial class MainWindowWizard   : UserControl, IMainWindowModule
    {
        #region Members

        /// <summary>
        /// Passed to the drive selection, encoder progress and finished pages; created in the
        /// constructor and set to null in CleanUp.
        /// </summary>
        private MovieStudio.Adav.classes.BurningData m_burningData;
        /// <summary>
        /// One instance is handed to every page, so a value set on one page can be read by the
        /// pages after it. It starts with an empty item list.
        /// </summary>
        private MovieStudio.Output.Classes.OutputPageData m_outputPageData;
        /// <summary>
        /// The first wizard page. It is also the target of all IMainWindowModule calls, so those
        /// calls need CleanUp not to have run yet.
        /// </summary>
        private MainWindowUserControl m_mainWindowUserControl;
        private DefaultWizard m_wizard;
        /// <summary>
        /// Records whether the help, finish and abort handlers are attached, so CleanUp detaches
        /// them only when Loaded attached them.
        /// </summary>
        private bool m_bHandlersRegistered = false;
        /// <summary>
        /// Kept so AbortRunningProcesses can stop encoding; it is null before the first Loaded
        /// event and after CleanUp.
        /// </summary>
        private EncoderProgressPage m_EncoderProgressPage = null;
        private ImageSource m_moduleIcon = null;
        /// <summary>
        /// The mode given to the constructor; each page's help topic ends with a postfix derived
        /// from it.
        /// </summary>
        private TimelineModes m_TimelineMode;

        #endregion

        #region Acessors / Mutators

        /// <summary>
        /// Gets the module's current image.
        /// </summary>
        public System.Windows.Media.ImageSource CurrentModuleImageSource
        {
            get
            {
                return m_moduleIcon;
            }
        }

        public string CurrentHelpTopic
        {
            get
            {
                // Follows whichever page the wizard shows; before Loaded builds the wizard, or
                // after CleanUp, the topic is an empty string.
                if (m_wizard != null && m_wizard.CurrentPage != null)
                    return m_wizard.CurrentPage.HelpTopic;

                return "";
            }
        }

        public MainWindowUserControl MainWindowUserControl
        {
            get { return m_mainWindowUserControl; }
            protected set { m_mainWindowUserControl = value; }
        }
        #endregion

        #region Constructors

        public MainWindowWizard(TimelineModes mode)
        {
            this.InitializeComponent();

            m_TimelineMode = mode;

            m_burningData = new BurningData();
            m_outputPageData = new Output.Classes.OutputPageData(
                    new List<ItemData>(), true);

            // Looked up after InitializeComponent, so the control's own XAML resources are
            // searched as well; the as cast gives null when the resource is not an ImageSource.
            m_moduleIcon = FindResource("MainMenuIcons.CreateMovie") as ImageSource;

            // Each help topic is built as page ID, then the wizard postfix, then the mode postfix;
            // every page constructed in the Loaded handler follows the same pattern.
            this.MainWindowUserControl = new MainWindowUserControl(m_outputPageData, mode, GlobalDefines.HelpIDMainEditorPage, GlobalDefines.HelpIDPostfixMovieWizard + GlobalDefines.TimelineModeToHelpTopicPostfix(mode));

            // The wizard and the rest of the pages are built only when the control is loaded, not
            // here.
            this.Loaded += new RoutedEventHandler(MainWindowWizard_Loaded);
        }

        #endregion

        #region Public Methods

        public void CleanUp()
        {
            // Invoke runs the clear on the UI thread and waits for it, so the wizard leaves the
            // visual tree before the references below are dropped.
            Dispatcher.Invoke
            (
                new Action
                (
                    () =>
                    {
                        RootLayout.Children.Clear();
                    }
                )
            );

            if (m_bHandlersRegistered == true)
            {
                // Removing a new delegate instance works because delegates compare equal when they
                // share target and method.
                m_wizard.HelpClick -= new Delegates.HelpClickHandler(wizard_HelpClick);
                m_wizard.FinishClick -= new RoutedEventHandler(wizard_FinishClick);
                m_wizard.AbortClick -= new Delegates.AbortClickHandler(wizard_AbortClick);
                m_bHandlersRegistered = false;
            }

            // Must run while m_mainWindowUserControl is still set, because the page sequence is
            // reached through it.
            utils.CleanUpWizardPageSequence(m_mainWindowUserControl);

            m_EncoderProgressPage = null;

            m_mainWindowUserControl = null;
            m_wizard = null;
            m_moduleIcon = null;
            m_outputPageData = null;
            m_burningData = null;
        }

        #endregion

        #region Private Methods
        private void MainWindowWizard_Loaded(object sender, RoutedEventArgs e)
        {
            // The wizard is built once; later Loaded events keep the existing one.
            if (m_wizard != null)
                return;

            // A second Loaded event returns before this point, so pages and handlers are never
            // created twice.
            m_wizard = new DefaultWizard();

            // Register the PageChanged event handler.
            m_wizard.PageChanged += new Common.Wizard.PageController.PageChangedEventHandler(m_wizard_PageChanged);

            // Create a new navigation control.            
            WizardNavigationControl navigationControl = new WizardNavigationControl();
            m_wizard.NavigationControl = navigationControl;

            // Create the title control.
            WizardTitle title = new WizardTitle();
            // title.Data is passed to every page constructor below.
            m_wizard.Title = title;

            //register help button
            if (!m_bHandlersRegistered)
            {
                m_wizard.HelpClick += new Delegates.HelpClickHandler(wizard_HelpClick);
                m_wizard.FinishClick += new RoutedEventHandler(wizard_FinishClick);
                m_wizard.AbortClick += new Delegates.AbortClickHandler(wizard_AbortClick);
            }
            // Set after attaching, so CleanUp knows there are handlers to remove.
            m_bHandlersRegistered = true;

            // The editor page gets the wizard before the later pages are built; the encoder and
            // finished pages take the wizard as well.
            m_mainWindowUserControl.Wizard = m_wizard;

            //create sequence of pages
            DriveSelectionPage driveSelectionPage = new DriveSelectionPage(m_outputPageData, m_burningData, title.Data, GlobalDefines.HelpIDDriveSelectionPage + GlobalDefines.HelpIDPostfixMovieWizard + GlobalDefines.TimelineModeToHelpTopicPostfix(m_TimelineMode));

            // The format page receives the drive selection page and the navigation control; how it
            // moves to the drive page is decided inside the format page.
            SelectMediaFormatPage selectFormatPage = new SelectMediaFormatPage(m_outputPageData, title.Data, navigationControl, driveSelectionPage, GlobalDefines.HelpIDSelectFormatPage + GlobalDefines.HelpIDPostfixMovieWizard + GlobalDefines.TimelineModeToHelpTopicPostfix(m_TimelineMode));
            // The drive page is outside the main Next chain: back leads to the format page, and
            // forward leads straight to encoding, skipping the quality and output-file pages.
            driveSelectionPage.Prev = selectFormatPage;


            SelectEncodeQualityPage selectEncodeQualityPage = new SelectEncodeQualityPage(m_outputPageData, title.Data, GlobalDefines.HelpIDSelectQualityPage + GlobalDefines.HelpIDPostfixMovieWizard + GlobalDefines.TimelineModeToHelpTopicPostfix(m_TimelineMode));

            SelectOutputFilePage selectOutputFilePage = new SelectOutputFilePage(m_outputPageData, title.Data, GlobalDefines.HelpIDSelectOutputFilePage + GlobalDefines.HelpIDPostfixMovieWizard + GlobalDefines.TimelineModeToHelpTopicPostfix(m_TimelineMode));
            m_EncoderProgressPage = new EncoderProgressPage(m_outputPageData, m_burningData, m_wizard, m_mainWindowUserControl, GlobalDefines.HelpIDEncoderProgressPage + GlobalDefines.HelpIDPostfixMovieWizard + GlobalDefines.TimelineModeToHelpTopicPostfix(m_TimelineMode));
            // The encoder page has to exist before it can be the drive page's successor.
            driveSelectionPage.Next = m_EncoderProgressPage;

            FinishedOutputPage finishedPage = new FinishedOutputPage(m_outputPageData, m_burningData, m_wizard, m_mainWindowUserControl, "", GlobalDefines.HelpIDFinishedEncoderPage + GlobalDefines.HelpIDPostfixMovieWizard + GlobalDefines.TimelineModeToHelpTopicPostfix(m_TimelineMode));


            // Register the pages with the wizard and register their sequence
            m_mainWindowUserControl.Next = selectFormatPage;
            // Main chain: editor, format, quality, output file, encoder progress, finished. Each
            // Prev points to the page before it, so the back button walks the same chain in
            // reverse.
            selectFormatPage.Prev = m_mainWindowUserControl;
            selectFormatPage.Next = selectEncodeQualityPage;
            
            selectEncodeQualityPage.Prev = selectFormatPage;
            selectEncodeQualityPage.Next = selectOutputFilePage;
            
            selectOutputFilePage.Prev = selectEncodeQualityPage;
            selectOutputFilePage.Next = m_EncoderProgressPage;
            
            m_EncoderProgressPage.Next = finishedPage;

            // start with page 1
            m_wizard.CurrentPage = m_mainWindowUserControl;
            // The editor page is notified that it was entered before the wizard is shown.
            m_mainWindowUserControl.OnEntered(true);

            // This makes the wizard visible; CleanUp removes it by clearing RootLayout.
            RootLayout.Children.Add(m_wizard);
        }

        /// <summary>
        /// Handles the PageChanged event of the Wizard object.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="page">The newly selected page.</param>
        private void m_wizard_PageChanged(object sender, Common.IWizardPage page)
        {
              (((DefaultWizard)sender).NavigationControl as WizardNavigationControl).UpdateWizardNavigation(page);
        }

        /// <summary>
        /// Abort button is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="currentPage"></param>
        private void wizard_AbortClick(object sender, IWizardPage currentPage)
        {
            // On the editor page, abort asks for confirmation only when there are unsaved changes.
            // Answering No keeps the editor open and changes nothing.
            if (currentPage == m_mainWindowUserControl)
            {
                //abort button pressed on first wizard page 
                if (m_mainWindowUserControl.HasUnsavedChanges())
                {
                    string dialogCaptionText = Ash_Lang2.Interop.Lang._("MovieStudio.MainWindowWizard.Abort.Title", "Abort the process?");
                    MessageBoxResult result = MessageDialog.Show(Ash_Lang2.Interop.Lang._("MovieStudio.MainWindowWizard.AbortWithUnsavedData.Message", "Abort the process and go back to the start page? Any unsaved data will be lost."), dialogCaptionText, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        // The editor page is left with false before the startup window replaces
                        // it.
                        if (m_mainWindowUserControl != null)
                            m_mainWindowUserControl.OnLeave(false);
                        MainWindow.Instance.ShowStartupWindow();
                    }
                }
                else
                {
                    MainWindow.Instance.ShowStartupWindow();
                }
            }
            else
            {
                //abort button pressed on any but the first wizard page
                IWizardPage oldPrevPage = currentPage;
                // On a later page, abort goes back to the editor by pointing the current page's
                // Prev at the editor for one PreviousPage call, then restoring it. Example: on the
                // quality page Prev is the format page; it becomes the editor, the wizard steps
                // back to the editor, and Prev is set to the format page again, so the next pass
                // keeps the usual back links.
                IWizardPage oldNextPage = currentPage.Prev;
                currentPage.Prev = m_mainWindowUserControl;
                m_wizard.PreviousPage();
                oldPrevPage.Prev = oldNextPage;
            }
        }

        private void wizard_HelpClick(object sender, string sHelpTopic)
        {
            // The topic comes from the wizard's help event, which normally carries the current
            // page's help topic.
            MainWindow.Instance.ShowHelp(IntPtr.Zero, sHelpTopic);
        }
        
        /// <summary>
        /// Finish button was clicked. Go back to startup window.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void wizard_FinishClick(object sender, RoutedEventArgs e)
        {
            // Finishing ends the flow and shows the startup window again.
            MainWindow.Instance.ShowStartupWindow();    
        }

        #endregion

        #region IMainWindowModule interface

        public void HandleMainCommand(MainCommands command)
        {
            // Forwarded unchanged; this needs the editor page to exist, so CleanUp must not have
            // run.
            m_mainWindowUserControl.HandleMainCommand(command);
        }

        public void LoadProject(List<ItemData> aItemDatas, Peru.ValueStore valueStore)
        {
            m_mainWindowUserControl.LoadProject(aItemDatas, valueStore);
        }
        public void SaveProject(out List<ItemData> aItemDatas, Peru.ValueStore valueStore, ProjectSaveType projectSaveType)
        {
            // Storyboard is the default project type. Expert timeline mode, or a save that
            // switches to expert mode, stores the full movie type instead. Example: storyboard
            // mode with st_SwitchToExpertMode is saved as CreateMovie.
            string projecttype = GlobalDefines.ProjectType_CreateStoryboardMovie;
            if (m_mainWindowUserControl.TimelineMode == TimelineModes.TimelineMode_Expert)
            {
                projecttype = GlobalDefines.ProjectType_CreateMovie;
            }
            if (projectSaveType == ProjectSaveType.st_SwitchToExpertMode)
            {
                projecttype = GlobalDefines.ProjectType_CreateMovie;
            }
            // The type is written to the value store before the editor page adds its own data.
            valueStore.StoreString(GlobalDefines.ProjectTypeKey, projecttype);
            m_mainWindowUserControl.SaveProject(out aItemDatas, valueStore, projectSaveType);
        }
        public bool HasUnsavedChanges()
        {
            return m_mainWindowUserControl.HasUnsavedChanges();
        }

        public bool AbortRunningProcesses()
        {
            // The editor page is left even if encoding then refuses to stop.
            if (m_mainWindowUserControl != null)
                m_mainWindowUserControl.OnLeave(false);

            // Returns true when no encoder page was ever built; otherwise the result of Abort
            // decides, and Abort is called only in that case.
            return m_EncoderProgressPage == null || m_EncoderProgressPage.Abort();
        }

        #endregion
    }
}
