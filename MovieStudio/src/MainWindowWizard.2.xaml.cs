/*
 * Hosts the movie-creation module as a wizard. The first page is the MainWindowUserControl,
 * followed by pages for media format, encode quality, output file, encoder progress and finish,
 * plus a drive selection page that leads from the format page straight to encoder progress. The
 * constructor creates the shared OutputPageData and BurningData and the first page; the wizard and
 * the other pages are built on the first Loaded event. Abort on the first page asks the user
 * before returning to the start page, while on any later page it jumps back to the first page. The
 * IMainWindowModule members forward to the first page, and CleanUp unhooks handlers and drops
 * every reference.
 */
using Ash_Lang2.Interop;
using Common.Wizard;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MovieStudio.Classes;
using MovieStudio.Interfaces;
using MovieStudio.Interop.ItemData;
using MovieStudio.Output;
using Common;
using Peru;
using MovieStudio.Output.Classes;
using MovieStudio.Adav;
using MovieStudio.Controls;
using MovieStudio.Adav.classes;
using MovieStudio.Dialogs;

namespace MovieStudio {
    /// <summary>
    /// Interaction logic for MainWindowWizard.xaml
    /// </summary>
    public partial class MainWindowWizard : UserControl, IMainWindowModule {

        /// <summary>
        /// Shared with the drive selection, encoder progress and finished pages; created in the
        /// constructor and nulled in CleanUp.
        /// </summary>
        BurningData m_burningData;
        /// <summary>
        /// The one settings object handed to the first page and to every output page, so a choice
        /// made on one page is what later pages read.
        /// </summary>
        OutputPageData m_outputPageData;

        /// <summary>
        /// Assigned in the constructor, so the forwarding module members work before Loaded; after
        /// CleanUp it is null.
        /// </summary>
        private MainWindowUserControl m_mainWindowUserControl;
        public MainWindowUserControl MainWindowUserControl {
            get {
                return m_mainWindowUserControl;
            }
            protected set {
                m_mainWindowUserControl = value;
            }
        }

        #region Variables

        DefaultWizard m_wizard; // the wizard
        /// <summary>
        /// Lets CleanUp skip unhooking when Loaded never ran and m_wizard is still null.
        /// </summary>
        bool m_bHandlersRegistered = false; //  true if the handlers have bee registered for the wizard
        /// <summary>
        /// Kept so AbortRunningProcesses can stop encoding; it is null before Loaded and after
        /// CleanUp.
        /// </summary>
        EncoderProgressPage m_EncoderProgressPage;

        #endregion


        #region Methods

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="mode"></param>
        public MainWindowWizard(MainWindowUserControl.TimelineModes mode) {
            // Loads the XAML, which creates RootLayout (used in Loaded and CleanUp) and the
            // resources FindResource searches.
            InitializeComponent();

            // Data for OutputPage
            m_burningData = new BurningData();
            m_outputPageData = new OutputPageData(new List<ItemData>(), true);
           
            // FindResource throws if the key is missing; `as` yields null if the resource is not
            // an ImageSource.
            m_moduleIcon = FindResource("MainMenuIcons.CreateMovie") as ImageSource;

            MainWindowUserControl = new MainWindowUserControl(m_outputPageData,mode);
            // Building the wizard is deferred until the control is loaded into the visual tree.
            this.Loaded += new RoutedEventHandler(MainWindowWizard_Loaded);

        }

        /// <summary>
        /// Clean Up
        /// </summary>
        public void CleanUp() {
            // Remove all controls to get rid of dangling references.
            this.Dispatcher.Invoke(new Action(() => {
                // Dispatcher.Invoke runs the clear synchronously on the thread that owns
                // RootLayout, so it finishes before the fields below are nulled, even when CleanUp
                // is called from another thread.
                RootLayout.Children.Clear();
            }));

            // m_wizard is only created in Loaded, so this flag also guards against dereferencing a
            // null wizard.
            if (m_bHandlersRegistered) {
                // Remove Handlers
                m_wizard.HelpClick -= new Delegates.HelpClickHandler(wizard_HelpClick);
                m_wizard.FinishClick -= new RoutedEventHandler(wizard_FinishClick);
                m_wizard.AbortClick -= new Delegates.AbortClickHandler(wizard_AbortClick);
                m_bHandlersRegistered = false;
            }
            // Runs while m_mainWindowUserControl is still set, because that field is nulled right
            // after.
            Classes.utils.CleanUpWizardPageSequence(m_mainWindowUserControl);
            m_EncoderProgressPage = null;
            m_mainWindowUserControl = null;
            m_wizard = null;
            m_moduleIcon = null;
            m_outputPageData = null;
            m_burningData = null;
        }

        #endregion

        #region Events

        #region Eventhandlers

        /// <summary>
        /// Create the wizard 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void MainWindowWizard_Loaded(object sender, RoutedEventArgs e) {
            // The wizard is built once; later Loaded events keep the existing one.
            if (m_wizard != null)
                return;
            m_wizard = new DefaultWizard();
            m_wizard.PageChanged += new Common.Wizard.PageController.PageChangedEventHandler(m_wizard_PageChanged);
            WizardNavigationControl navigationControl = new WizardNavigationControl();
            m_wizard.NavigationControl = navigationControl;
            WizardTitle title = new WizardTitle();
            m_wizard.Title = title;

            // These subscriptions are the ones CleanUp removes under the same flag.
            if (!m_bHandlersRegistered) {
                m_wizard.HelpClick += new Delegates.HelpClickHandler(wizard_HelpClick);
                m_wizard.FinishClick += new RoutedEventHandler(wizard_FinishClick);
                m_wizard.AbortClick += new Delegates.AbortClickHandler(wizard_AbortClick);
            }
            m_bHandlersRegistered = true;

            // set the wizard
            MainWindowUserControl.Wizard = m_wizard;

            //
            // Creating Wizard-Pages
            //
            DriveSelectionPage driveSelectionPage = new DriveSelectionPage(m_outputPageData, m_burningData, title.Data);
            // The format page receives the navigation control and the drive selection page, which
            // is linked back to it.
            SelectMediaFormatPage selectMediaFormatPage = new SelectMediaFormatPage(m_outputPageData, title.Data, navigationControl, driveSelectionPage);
            driveSelectionPage.Prev = selectMediaFormatPage;
            // Count is checked only after the format page exists; with zero or several formats the
            // selection is left as it is.
            if (m_outputPageData.MediaFormatList.Count == 1) {
                // Preselect the format if we have only one choice left
                m_outputPageData.SelectedMediaFormat = m_outputPageData.MediaFormatList[0];
            }
            SelectEncodeQualityPage selectEncodeQualityPage = new SelectEncodeQualityPage(m_outputPageData, title.Data);
            SelectOutputFilePage selectOutputFile = new SelectOutputFilePage(m_outputPageData, title.Data);
            m_EncoderProgressPage = new EncoderProgressPage(m_outputPageData, m_burningData, m_wizard, m_mainWindowUserControl);
            // Drive selection skips the quality and output file pages and goes straight to
            // encoding.
            driveSelectionPage.Next = m_EncoderProgressPage;
            // The finish page is the end of the chain and gets no Next.
            FinishedOutputPage finishOutput = new FinishedOutputPage(m_outputPageData, m_burningData, m_wizard, m_mainWindowUserControl, "");


            // Set sequence between pages.
            m_mainWindowUserControl.Next = selectMediaFormatPage;
            selectMediaFormatPage.Prev = m_mainWindowUserControl;
            selectMediaFormatPage.Next = selectEncodeQualityPage;
            selectEncodeQualityPage.Prev = selectMediaFormatPage;
            selectEncodeQualityPage.Next = selectOutputFile;
            selectOutputFile.Prev = selectEncodeQualityPage;
            selectOutputFile.Next = m_EncoderProgressPage;
            m_EncoderProgressPage.Next = finishOutput;
            
            // The wizard starts on the timeline page, and OnEntered(true) tells that page it is
            // now showing.
            m_wizard.CurrentPage = m_mainWindowUserControl;
            m_mainWindowUserControl.OnEntered(true);
            
            // The wizard is added to the tree last, after every page is linked.
            RootLayout.Children.Add(m_wizard);

        }

        /// <summary>
        /// Keeps the navigation bar in step with the page now shown; the casts rely on the wizard
        /// and the bar built in Loaded.
        /// </summary>
        void m_wizard_PageChanged(object sender, IWizardPage page) {
            DefaultWizard wizard = (DefaultWizard)sender;
            WizardNavigationControl bar = (WizardNavigationControl)wizard.NavigationControl;
            bar.UpdateWizardNavigation(page);
        }

        /// <summary>
        /// Eventhandler: Abort mechanism for the wizard goes here
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="currentPage"></param>
        void wizard_AbortClick(object sender, IWizardPage currentPage) {

            // only for mainWindowUserControl (first page)
            if (currentPage == m_mainWindowUserControl) {
                string sTitle  = Lang._("MovieStudio.MainWindowWizard.Abort.Title", "Abort the process?");
                string sText = null;
                // The short message appears only when nothing is unsaved and the project is stored
                // in a user project file; otherwise the user is warned that data will be lost.
                if (!m_mainWindowUserControl.HasUnsavedChanges() && MainWindow.Instance.IsStoredToUserProjectFile) {
                    sText = Lang._("MovieStudio.MainWindowWizard.Abort.Message", "Abort the process and go back to the start page?");
                } else {
                    sText = Lang._("MovieStudio.MainWindowWizard.AbortWithUnsavedData.Message", "Abort the process and go back to the start page? Any unsaved data will be lost.");
                }
                if (MessageDialog.Show(sText, sTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                    // If the user answers No, nothing happens and the wizard stays on the first
                    // page.
                    if (m_mainWindowUserControl != null) {
                        m_mainWindowUserControl.OnLeave(false);
                    }
                    MainWindow.Instance.ShowStartupWindow();
                }
            } else {
                // swap prev pointers
                IWizardPage prevCurrent = currentPage; // save
                // Prev is pointed at the first page for a moment, so PreviousPage jumps straight
                // back to it. For example, from the output file page it goes to the timeline, not
                // to the quality page. The old Prev is then restored so Back still works. No
                // confirmation is asked here.
                IWizardPage prevPrev = currentPage.Prev;
                currentPage.Prev = m_mainWindowUserControl; // swap
                m_wizard.PreviousPage();
                prevCurrent.Prev = prevPrev; // restore
            }
        }

        /// <summary>
        /// Eventhandler: Help handling of help button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="sHelpTopic"></param>
        void wizard_HelpClick(object sender, string sHelpTopic) {
            MainWindow.Instance.ShowHelp(sHelpTopic);
        }

        /// <summary>
        /// Eventhandler: Logic after pressing finish
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void wizard_FinishClick(object sender, RoutedEventArgs e) {

            // Finishing only returns to the start page; no data is saved here.
            MainWindow.Instance.ShowStartupWindow();

        }

        #endregion

        #region Implementation of IMainWindowmodule

        /// <summary>
        /// Every module call from here on is passed to the first page.
        /// </summary>
        public void HandleMainCommand(Classes.MainCommands command) {
            MainWindowUserControl.HandleMainCommand(command);
        }

        public void LoadProject(List<Interop.ItemData.ItemData> aItemDatas, ValueStore valueStore) {
            MainWindowUserControl.LoadProject(aItemDatas, valueStore);
        }

        public void SaveProject(out List<Interop.ItemData.ItemData> aItemDatas, out ValueStore valueStore) {
            MainWindowUserControl.SaveProject(out aItemDatas, out valueStore);
        }

        public bool HasUnsavedChanges() {
            return MainWindowUserControl.HasUnsavedChanges();
        }


        private ImageSource m_moduleIcon;
        public ImageSource CurrentModuleImageSource {
            get {
                return m_moduleIcon;
            }
        }

        /// <summary>
        /// Returns an empty string until the wizard exists or while it has no current page.
        /// </summary>
        public string CurrentHelpTopic {
            get {
                // no m_wizard  can happen if help clicked before module loaded
                if (m_wizard != null && m_wizard.CurrentPage != null) {
                    return m_wizard.CurrentPage.HelpTopic;
                }
                return "";
            }
        }

        /// <summary>
        /// Leaves the first page without saving, then returns true if no progress page was built;
        /// otherwise it returns whatever its Abort reports.
        /// </summary>
        public bool AbortRunningProcesses() {
            if (MainWindowUserControl != null) {
                MainWindowUserControl.OnLeave(false);
            }
            return m_EncoderProgressPage == null || m_EncoderProgressPage.Abort();
        }

        #endregion

        #endregion


    }
}
