/*
 * Hosts a wizard for cutting commercials out of a video as a main-window module. The constructor
 * creates the shared data objects, builds and links the page chain (input file, commercial cuts,
 * encode format, quality, output file, encoder progress, finished), and adds the wizard to the
 * layout root. Every page gets the same CutCommercialsPageData and OutputPageData instances, so
 * pages exchange state through them rather than through each other. LoadProject and SaveProject
 * move the source file, time range and numbered cut list between that shared data and a
 * ValueStore, and LoadProject jumps straight to the cuts page. Abort handling, unsaved-change
 * checks and main commands are forwarded to the cuts page.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using Common.Logging.Interfaces;
using Common.Wizard;
using MovieStudio.Adav.classes;
using MovieStudio.Adav;
using MovieStudio.CutCommercial.Classes;
using MovieStudio.Classes;
using MovieStudio.Controls;
using MovieStudio.Dialogs;
using MovieStudio.Interfaces;
using MovieStudio.Output;
using MovieStudio.Output.Classes;
using static Common.Wizard.Delegates;
using Common;
using MovieStudio.Interop.ItemData;
using Peru;
using Common.Logging.Classes;
using Ash_Lang2.Interop;
using MovieStudio.TimelinePanel;

namespace MovieStudio.CutCommercial
{
    /// <summary>
    /// Interaction logic for CutCommercialsWizard.xaml
    /// </summary>
    public partial class CutCommercialsWizard : UserControl, IMainWindowModule
    {
        static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Shared by the drive selection, encoder progress and finished pages.
        /// </summary>
        BurningData m_burningData;
        CutCommercialsPageData m_data;
        OutputPageData m_outputPageData;
        /// <summary>
        /// Kept as a field because loading, saving, aborting, command handling and CleanUp all
        /// address the cuts page directly.
        /// </summary>
        DoCommercialCutsPage m_cutCommercialsPage;
        DefaultWizard m_wizard;
        EncoderProgressPage m_EncoderProgressPage;
        ImageSource m_moduleIcon;

        public System.Windows.Media.ImageSource CurrentModuleImageSource
        {
            get
            {
                return m_moduleIcon;
            }
        }
        /// <summary>
        /// Returns an empty string before a page is current or after CleanUp has nulled the wizard.
        /// </summary>
        public string CurrentHelpTopic
        {
            get
            {
                if ( m_wizard != null &&
                     m_wizard.CurrentPage != null )
                {
                    return m_wizard.CurrentPage.HelpTopic;
                }
                return "";
            }
        }

        public CutCommercialsWizard()
        {
            InitializeComponent();

            m_burningData = new BurningData();

            // create shared wizard data and wizard
            m_data = new CutCommercialsPageData();
            // Starts with an empty item list; LoadProject replaces it with the project's items.
            m_outputPageData = new OutputPageData( new List<MovieStudio.Interop.ItemData.ItemData>(), true );
            m_moduleIcon = this.FindResource( "MainMenuIcons.CutCommercials" ) as ImageSource;

            m_wizard = new DefaultWizard();
            m_wizard.PageChanged += new PageController.PageChangedEventHandler(m_wizard_PageChanged);

            // add navigation control to wizard
            WizardNavigationControl navigationControl = new WizardNavigationControl(); 
            m_wizard.NavigationControl = navigationControl;
                                    
            // add pages to wizard
            WizardTitle title = new WizardTitle();
            // Each help ID combines the page's base ID with this wizard's postfix, so shared page
            // types get help topics specific to this wizard.
            var selectInputFilePage = new SelectInputFilePage(m_wizard, m_data, m_outputPageData, title.Data, GlobalDefines.HelpIDSelectInputFiles + GlobalDefines.HelpIDPostfixTCutCommercialsWizard);
            m_cutCommercialsPage = new DoCommercialCutsPage(m_data, m_outputPageData, title.Data, GlobalDefines.HelpIDCutCommercialsPage + GlobalDefines.HelpIDPostfixTCutCommercialsWizard);
            m_cutCommercialsPage.Wizard = m_wizard;
            // The drive selection page is handed to the format page instead of being linked into
            // the main Next chain. Its Prev leads back to the format page and its Next to the
            // encoder progress page, so that route does not pass the quality and output-file
            // pages.
            var driveSelectionPage = new MovieStudio.Adav.DriveSelectionPage(m_outputPageData, m_burningData, title.Data, GlobalDefines.HelpIDDriveSelectionPage + GlobalDefines.HelpIDPostfixTCutCommercialsWizard);
            var selectEncodeFormatPage = new SelectMediaFormatPage(m_outputPageData, title.Data, navigationControl, driveSelectionPage, GlobalDefines.HelpIDSelectFormatPage + GlobalDefines.HelpIDPostfixTCutCommercialsWizard);
            driveSelectionPage.Prev = selectEncodeFormatPage;
            var selectEncodeQualityPage = new SelectEncodeQualityPage(m_outputPageData, title.Data, GlobalDefines.HelpIDSelectQualityPage + GlobalDefines.HelpIDPostfixTCutCommercialsWizard);
            var selectOutputFilePage = new SelectOutputFilePage(m_outputPageData, title.Data, GlobalDefines.HelpIDSelectOutputFilePage + GlobalDefines.HelpIDPostfixTCutCommercialsWizard);
            m_EncoderProgressPage = new EncoderProgressPage(m_outputPageData, m_burningData, m_wizard, m_cutCommercialsPage, GlobalDefines.HelpIDEncoderProgressPage + GlobalDefines.HelpIDPostfixTCutCommercialsWizard);
            driveSelectionPage.Next = m_EncoderProgressPage;
            var finishedPage = new FinishedOutputPage(m_outputPageData, m_burningData, m_wizard, m_cutCommercialsPage, "", GlobalDefines.HelpIDFinishedEncoderPage + GlobalDefines.HelpIDPostfixTCutCommercialsWizard);

            // link pages
            selectInputFilePage.Next = m_cutCommercialsPage;                                    
            m_cutCommercialsPage.Prev = selectInputFilePage;
            m_cutCommercialsPage.Next = selectEncodeFormatPage;
            selectEncodeFormatPage.Prev = m_cutCommercialsPage;
            selectEncodeFormatPage.Next = selectEncodeQualityPage;
            selectEncodeQualityPage.Prev = selectEncodeFormatPage;
            selectEncodeQualityPage.Next = selectOutputFilePage;
            selectOutputFilePage.Prev = selectEncodeQualityPage;
            selectOutputFilePage.Next = m_EncoderProgressPage;
            m_EncoderProgressPage.Next = finishedPage;
            
            // set central event handlers and properties
            m_wizard.Title = title;
            m_wizard.HelpClick += new HelpClickHandler( wizard_HelpClick );
            m_wizard.FinishClick += new RoutedEventHandler( wizard_FinishClick );
            m_wizard.AbortClick += new AbortClickHandler( wizard_AbortClick );

            // go to first page
            m_wizard.CurrentPage = selectInputFilePage;
            // OnEntered is called by hand here because setting CurrentPage directly does not go
            // through normal navigation.
            selectInputFilePage.OnEntered(true);

            // add to content control
            layoutRoot.Children.Add(m_wizard);
        }

        /// <summary>
        /// The visual tree is cleared through Dispatcher.Invoke so the call also works from a
        /// non-UI thread. The page sequence is then torn down from the cuts page's Prev, the head
        /// of the chain, which is why this runs before m_cutCommercialsPage is nulled. The null
        /// checks in HandleMainCommand and HasUnsavedChanges turn those calls into no-ops
        /// afterwards.
        /// </summary>
        public void CleanUp()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                layoutRoot.Children.Clear();
            }));
            utils.CleanUpWizardPageSequence(m_cutCommercialsPage.Prev as BaseWizardPage);
            m_EncoderProgressPage = null;
            m_cutCommercialsPage = null;
            m_wizard = null;
            m_moduleIcon = null;
            m_outputPageData = null;
            m_data = null;
            m_burningData = null;
        }

        /// <summary>
        /// Keeps the navigation buttons in step with each page change. It relies on the sender
        /// being the DefaultWizard whose navigation control was set to a WizardNavigationControl in
        /// the constructor.
        /// </summary>
        void m_wizard_PageChanged(object sender, IWizardPage page)
        {
            (((DefaultWizard)sender).NavigationControl as WizardNavigationControl).UpdateWizardNavigation(page);
        }

        /// <summary>
        /// Asks for confirmation only when the cuts page reports unsaved data. Answering No leaves
        /// the wizard where it is; answering Yes stops the preview before returning to the startup
        /// window.
        /// </summary>
        void wizard_AbortClick(object sender, IWizardPage currentPage)
        {
            if (HasUnsavedChanges())
            {
                string Title = Lang._("MovieStudio.CutCommercialsWizard.Abort.Title", "Abort the process?");
                if (MessageDialog.Show(Lang._("MovieStudio.CutCommercialsWizard.AbortWithUnsavedData.Message", "Abort the process and go back to the start page? Any unsaved data will be lost."),
                                        Title,
                                        MessageBoxButton.YesNo,
                                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    if (m_cutCommercialsPage != null)
                    {
                        m_cutCommercialsPage.StopPreview();
                    }
                    MainWindow.Instance.ShowStartupWindow();
                }
            }
            else
            {
                MainWindow.Instance.ShowStartupWindow();
            }
        }

        void wizard_FinishClick(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance.ShowStartupWindow();
        }

        void wizard_HelpClick(object sender, String sHelpTopic)
        {
            MainWindow.Instance.ShowHelp(System.IntPtr.Zero, sHelpTopic);
        }

        /// <summary>
        /// Reads the "data" sub-store and its "cuttings" sub-store in the layout SaveProject
        /// writes. Missing times and duration fall back to 0, and a missing source name falls back
        /// to a fixed file URI.
        /// </summary>
        public void LoadProject( List<MovieStudio.Interop.ItemData.ItemData> aItemDatas, ValueStore valueStore )
        {
            m_outputPageData.ItemDatas = aItemDatas;

            using ( ValueStore globalVS = valueStore.OpenSubStore( "data", ValueStore.Access.Read ) )
            {
                m_data.VideoStartTime = globalVS.LoadDouble( "VideoStartTime", 0 );
                m_data.VideoEndTime = globalVS.LoadDouble( "VideoEndTime", 0 );
                m_data.SourceFilename = new Peru.Uri(globalVS.LoadString( "SourceFilename", "file:///c:/" ));
                m_data.SourceDuration = globalVS.LoadDouble( "SourceDuration", 0 );

                log.Info("CutCommercialsWizard.LoadProject: adding source: " + m_data.SourceFilename);

                using ( ValueStore cuttingsVS = globalVS.OpenSubStore( "cuttings", ValueStore.Access.Read ) )
                {
                    // Cuts are stored as start_0/end_0, start_1/end_1 and so on. Reading stops at
                    // the first index whose start or end is missing (default -1) or negative. For
                    // example, if only start_0, end_0 and start_1 exist, exactly one cut is
                    // loaded.
                    int nStoreIndex = 0;
                    // Clearing first makes loading replace any existing cuts instead of appending
                    // to them.
                    m_data.Cuttings.Clear();
                    while ( true )
                    {
                        double fStartTime = cuttingsVS.LoadDouble( "start_" + nStoreIndex, -1 );
                        double fEndTime = cuttingsVS.LoadDouble( "end_" + nStoreIndex, -1 );
                        if ( fStartTime < 0 )
                        {
                            break;
                        }

                        if ( fEndTime < 0 )
                        {
                            break;
                        }

                        AdvCuttingTimelinePanel.Cutting cutting = new AdvCuttingTimelinePanel.Cutting();
                        cutting.fStartTime = fStartTime;
                        cutting.fEndTime = fEndTime;

                        m_data.Cuttings.Add( cutting );
                        ++nStoreIndex;
                    }
                }
            }

            // Skips the input page and enters the cuts page directly, calling OnEnter before
            // making it current and OnEntered after, so the page sees the freshly loaded m_data.
            m_cutCommercialsPage.OnEnter(true);
            m_wizard.CurrentPage = m_cutCommercialsPage;
            m_cutCommercialsPage.OnEntered(true);
        }

        public void SaveProject( out List<MovieStudio.Interop.ItemData.ItemData> aItemDatas, ValueStore valueStore, ProjectSaveType projectSaveType )
        {
            // Without a source file there is nothing to save, so the method returns an empty item
            // list and writes no keys.
            if ( m_data.SourceFilename == null )
            {
                aItemDatas = new List<MovieStudio.Interop.ItemData.ItemData>();
                return;
            }

            // When the cuts page is showing, its edits are flushed into m_data first so the stored
            // cuts match what the user sees.
            if ( m_wizard.CurrentPage == m_cutCommercialsPage )
                m_cutCommercialsPage.UpdateInternalData(true, false);

            aItemDatas = m_outputPageData.ItemDatas;

            // Tags the store as a cut-commercials project.
            valueStore.StoreString( GlobalDefines.ProjectTypeKey, GlobalDefines.ProjectType_CutCommercials );
            using ( ValueStore globalDataVS = valueStore.OpenSubStore( "data", ValueStore.Access.Write ) )
            {
                globalDataVS.StoreDouble( "VideoStartTime", m_data.VideoStartTime );
                globalDataVS.StoreDouble( "VideoEndTime", m_data.VideoEndTime );
                globalDataVS.StoreString( "SourceFilename", m_data.SourceFilename.ToString() );
                globalDataVS.StoreDouble("SourceDuration", m_data.SourceDuration);

                using ( ValueStore cuttingsVS = globalDataVS.OpenSubStore( "cuttings", ValueStore.Access.Write ) )
                {
                    // Indexes are written contiguously from 0, which is the form LoadProject's
                    // loop needs. Zero cuts writes no keys and loads back as an empty list.
                    for ( int i = 0; i < m_data.Cuttings.Count; ++i )
                    {
                        cuttingsVS.StoreDouble( "start_" + i, m_data.Cuttings[i].fStartTime );
                        cuttingsVS.StoreDouble( "end_" + i, m_data.Cuttings[i].fEndTime );
                    }
                }
            }

            if (m_cutCommercialsPage != null)
                m_cutCommercialsPage.NotifyProjectSave(projectSaveType);
        }

        public void HandleMainCommand( MainCommands command )
        {
            if ( m_cutCommercialsPage != null )
                m_cutCommercialsPage.HandleMainCommand( command );
        }

        /// <summary>
        /// Only the cuts page is treated as holding unsaved data; on any other page, or after
        /// CleanUp, this returns false.
        /// </summary>
        public bool HasUnsavedChanges()
        {
            if ( m_wizard != null && m_wizard.CurrentPage == m_cutCommercialsPage)
                return m_cutCommercialsPage.HasUnsavedData();
            return false;
        }

        /// <summary>
        /// Stops the preview first, then reports whether the encoder progress page's Abort
        /// succeeded.
        /// </summary>
        public bool AbortRunningProcesses()
        {
            if ( m_cutCommercialsPage != null )
            {
                m_cutCommercialsPage.StopPreview();
            }
            return m_EncoderProgressPage.Abort();
        }
    }
}
