/*
 * Hosts the commercial-cutting module: the constructor builds a wizard whose pages share one
 * CutCommercialsPageData, one OutputPageData and one BurningData, links them from file selection
 * through cutting, format, quality and output file to encoding and a finished page, and shows it.
 * LoadProject and SaveProject move the cutting data into and out of a "data" sub-store, with the
 * cut ranges under indexed "start_N"/"end_N" keys, and the two use the same layout. The
 * unsaved-changes state comes from the cutting page while it is current, and from a flag
 * otherwise. CleanUp must run last, since it detaches the wizard and nulls every field the other
 * methods use.
 */
using System.Windows.Controls;
using MovieStudio.Controls;
using Common.Wizard;
using MovieStudio.Interfaces;
using System.Windows;
using System.Collections.Generic;
using MovieStudio.Output.Classes;
using MovieStudio.Output;
using Adav2.Interop;
using MovieStudio.Adav.classes;
using MovieStudio.Classes;
using System.Windows.Media;
using MovieStudio.Dialogs;
using MovieStudio;
using Ash_Lang2.Interop;
using System.Threading;
using MovieStudio.CutCommercial.Classes;
using Peru;
using Peru.Interop;
using MovieStudio.TimelinePanel;

namespace MovieStudio.CutCommercial
{
    /// <summary>
    /// Interaction logic for CutCommercialsWizard.xaml
    /// </summary>
    public partial class CutCommercialsWizard : UserControl, IMainWindowModule
    {
        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        private BurningData m_burningData;
        private Classes.CutCommercialsPageData m_data;
        private Output.Classes.OutputPageData m_outputPageData;
        private DoCommercialCutsPage m_cutCommercialsPage;
        private DefaultWizard m_wizard;
        private EncoderProgressPage m_EncoderProgressPage;
        /// <summary>
        /// Set false after a load or save; while the cutting page is current, HasUnsavedChanges
        /// asks that page and ignores this flag.
        /// </summary>
        private bool m_bHasUnsavedChanges;
        private ImageSource m_moduleIcon;

        public ImageSource CurrentModuleImageSource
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
                if (m_wizard != null && m_wizard.CurrentPage != null)
                {
                    return m_wizard.CurrentPage.HelpTopic;
                }
                else
                {
                    // Empty string when no wizard or page is current.
                    return "";
                }
            }
        }

        public CutCommercialsWizard()
        {
            InitializeComponent();

            m_bHasUnsavedChanges = false;

            m_burningData = new BurningData();
            m_data = new Classes.CutCommercialsPageData();

            // Starts with an empty item list; LoadProject replaces it with the project's items.
            m_outputPageData = new OutputPageData(new List<MovieStudio.Interop.ItemData.ItemData>(), true);

            m_moduleIcon = this.FindResource("MainMenuIcons.CutCommercials") as ImageSource;

            // create the wizard
            m_wizard = new DefaultWizard();
            m_wizard.PageChanged += new Common.Wizard.PageController.PageChangedEventHandler(m_wizard_PageChanged);

            WizardNavigationControl WizNav = new WizardNavigationControl();
            m_wizard.NavigationControl = WizNav;

            WizardTitle wizTitle = new WizardTitle();

            // create the pages
            SelectInputFilePage getFilePage   = new SelectInputFilePage(m_wizard, m_data, m_outputPageData, wizTitle.Data);
            m_cutCommercialsPage = new DoCommercialCutsPage(m_data, m_outputPageData, wizTitle.Data);
            m_cutCommercialsPage.Wizard = m_wizard;
            // The drive selection page is not reached through the outputFilePage Next link. It is
            // passed to the media format page, and its own links point back to that page and
            // forward to the encoder progress page.
            DriveSelectionPage driveSelectPage = new DriveSelectionPage(m_outputPageData, m_burningData, wizTitle.Data);

            SelectMediaFormatPage selectMediaFormatPage = new SelectMediaFormatPage(
               m_outputPageData,
               wizTitle.Data,
               WizNav,
               driveSelectPage);
            driveSelectPage.Prev = selectMediaFormatPage;

            // if we have just a single media format available, 
            // we select it by default
            if(m_outputPageData.MediaFormatList.Count == 1)
            {
                // With exactly one format there is nothing to choose, so it is preselected; with
                // zero or several, nothing is selected.
                m_outputPageData.SelectedMediaFormat = m_outputPageData.MediaFormatList[0];
            }

            SelectEncodeQualityPage selectEncodeQualityPage = new SelectEncodeQualityPage(
               m_outputPageData,
               wizTitle.Data);

            SelectOutputFilePage outputFilePage = new SelectOutputFilePage(
               m_outputPageData,
               wizTitle.Data);

            m_EncoderProgressPage = new EncoderProgressPage(m_outputPageData,
                                                            m_burningData,
                                                            m_wizard,
                                                            m_cutCommercialsPage);
            driveSelectPage.Next = m_EncoderProgressPage;


            // Passed an empty help topic so that no topic comes from this page.
            FinishedOutputPage finishedPage = new FinishedOutputPage(
               m_outputPageData,
               m_burningData,
               m_wizard,
                m_cutCommercialsPage,
               "");    // empty help topic string -> don't use this pages help topic

            // Make the Page Chain
            getFilePage.Next              = m_cutCommercialsPage;
            // Each page gets Prev and Next links by hand. The first page has no Prev and the
            // finished page has no Next; the encoder progress page gets no Prev here.
            m_cutCommercialsPage.Prev     = getFilePage;
            m_cutCommercialsPage.Next     = selectMediaFormatPage;
            selectMediaFormatPage.Prev    = m_cutCommercialsPage;
            selectMediaFormatPage.Next    = selectEncodeQualityPage;
            selectEncodeQualityPage.Prev  = selectMediaFormatPage;
            selectEncodeQualityPage.Next  = outputFilePage;
            outputFilePage.Prev           = selectEncodeQualityPage;
            outputFilePage.Next           = m_EncoderProgressPage;
            m_EncoderProgressPage.Next    = finishedPage;


            // add the controls to the wizard
            m_wizard.Title                 = wizTitle;
            m_wizard.HelpClick            += new Common.Wizard.Delegates.HelpClickHandler(wizard_HelpClick);
            m_wizard.FinishClick          += new RoutedEventHandler(wizard_FinishClick);
            m_wizard.AbortClick           += new Common.Wizard.Delegates.AbortClickHandler(wizard_AbortClick);
            // The first page is made current and told it was entered, so it sets itself up before
            // the wizard is added to the layout.
            m_wizard.CurrentPage           = getFilePage;
            getFilePage.OnEntered(true);

            layoutRoot.Children.Add(m_wizard);
        }

        public void CleanUp()
        {
            // we have to remove this control from its visual tree before
            // we touch anything else,
            // otherwise this remains part of the main windows visual tree
            // and we raise an exception when exiting the app
            this.Dispatcher.Invoke((ThreadStart)delegate
            {
                // Dispatcher.Invoke runs synchronously on the UI thread, so the wizard is out of
                // the visual tree before the pages are cleaned up below.
                layoutRoot.Children.Clear();
            });

            // now, call CleanUp for all the pages
            MovieStudio.Classes.utils.CleanUpWizardPageSequence(
                m_cutCommercialsPage.Prev as BaseWizardPage);

            m_EncoderProgressPage = null;
            m_cutCommercialsPage = null;
            m_wizard = null;
            m_moduleIcon = null;
            m_outputPageData = null;
            m_data = null;
            m_burningData = null;
        }

        void m_wizard_PageChanged(object sender, Common.IWizardPage page)
        {
            Common.Wizard.DefaultWizard defaultWizard = (Common.Wizard.DefaultWizard)sender;
            // Assumes the sender is the DefaultWizard built in the constructor, carrying the
            // WizardNavigationControl assigned there.
            WizardNavigationControl WizNav = (WizardNavigationControl)defaultWizard.NavigationControl;
            WizNav.UpdateWizardNavigation(page);
        }

        void wizard_AbortClick(object sender, Common.IWizardPage currentPage)
        {
            string sTitle = Ash_Lang2.Interop.Lang._("MovieStudio.CutCommercialsWizard.Abort.Title",
                       "Abort the process?");
            string sText = null;
            
            // The milder message is shown only when nothing is unsaved and the project is stored
            // to a user project file; otherwise the user is warned that data will be lost.
            if (HasUnsavedChanges() == false &&
                MainWindow.Instance.IsStoredToUserProjectFile)
            {
                sText = Ash_Lang2.Interop.Lang._("MovieStudio.CutCommercialsWizard.Abort.Message",
                             "Abort the process and go back to the start page?");
            }
            else
            {
                sText = Ash_Lang2.Interop.Lang._("MovieStudio.CutCommercialsWizard.AbortWithUnsavedData.Message",
                             "Abort the process and go back to the start page? Any unsaved data will be lost.");
            }

            if (MessageDialog.Show(sText,
                               sTitle,
                               MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Preview is stopped before leaving, and only when the user confirms.
                if (m_cutCommercialsPage != null)
                {
                    m_cutCommercialsPage.StopPreview();
                }

                MainWindow.Instance.ShowStartupWindow();
            }
        }

        private void wizard_FinishClick(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance.ShowStartupWindow();
        }

        private void wizard_HelpClick(object sender, string sHelpTopic)
        {
            MainWindow.Instance.ShowHelp(sHelpTopic);
        }

        public void LoadProject(List<MovieStudio.Interop.ItemData.ItemData> aItemDatas,
                                ValueStore valueStore)
        {
            m_outputPageData.ItemDatas = aItemDatas;

            using (ValueStore data1Store = valueStore.OpenSubStore("data", ValueStore.Access.ReadOnly))
            {
                m_data.VideoStartTime = data1Store.LoadDouble("VideoStartTime", 0);
                m_data.VideoEndTime = data1Store.LoadDouble("VideoEndTime", 0);

                m_data.SourceFilename = new Peru.Uri(data1Store.LoadString("SourceFilename",
                                                        "file:///c:/"));

                m_data.SourceDuration = data1Store.LoadDouble("SourceDuration", 0);
                log.Info("CutCommercialsWizard.LoadProject: adding source: " + m_data.SourceFilename);

                using (ValueStore cuttingStore = data1Store.OpenSubStore("cuttings", ValueStore.Access.ReadOnly))
                {
                    uint uiIndex = 0;

                    // Reads indexed pairs until the first index whose start or end is missing
                    // (defaulting to -1) or negative. For example, a store with start_0, end_0,
                    // start_1 and end_1 yields two cuttings, and the loop stops at index 2. A gap
                    // in the indices ends loading there.
                    m_data.Cuttings.Clear();
                    while (true)
                    {
                        double fStartTime = cuttingStore.LoadDouble("start_" + uiIndex, -1);
                        double fEndTime = cuttingStore.LoadDouble("end_" + uiIndex, -1);

                        if (fStartTime >= 0 && fEndTime >= 0)
                        {
                            AdvCuttingTimelinePanel.Cutting cutting = default(AdvCuttingTimelinePanel.Cutting);

                            cutting.fStartTime = fStartTime;
                            cutting.fEndTime = fEndTime;
                            m_data.Cuttings.Add(cutting);
                        }
                        else
                        {
                            break;
                        }

                        uiIndex++;
                    }

                }
            }

            // The page is given OnEnter, then made current, then OnEntered, so it sees the loaded
            // data as it becomes current.
            m_cutCommercialsPage.OnEnter(true);
            m_wizard.CurrentPage = m_cutCommercialsPage;
            m_cutCommercialsPage.OnEntered(true);

            m_bHasUnsavedChanges = false;
        }

        public void SaveProject(out List<MovieStudio.Interop.ItemData.ItemData> aItemDatas,
                                               out ValueStore valueStore)
        {
            // With no source file, an empty item list and an empty store are returned, and the
            // unsaved flag is left as it was.
            if (m_data.SourceFilename == null)
            {
                aItemDatas = new List<MovieStudio.Interop.ItemData.ItemData>();
                valueStore = ValueStore.CreateEmptyXmlValueStore();
                return;
            }

            // When the cutting page is current, its edits are pushed into m_data first; otherwise
            // the last stored data is saved.
            if (m_wizard.CurrentPage == m_cutCommercialsPage)
            {
                m_cutCommercialsPage.UpdateInternalData(true);
            }

            // create output data
            aItemDatas = m_outputPageData.ItemDatas;

            valueStore = ValueStore.CreateEmptyXmlValueStore();
            valueStore.StoreString(GlobalDefines.ProjectTypeKey,
                GlobalDefines.ProjectType_CutCommercials);

            using (ValueStore dataStore = valueStore.OpenSubStore("data", ValueStore.Access.CreateOrAccess))
            {
                dataStore.StoreDouble("VideoStartTime", m_data.VideoStartTime);
                dataStore.StoreDouble("VideoEndTime", m_data.VideoEndTime);
                // The URI is written as its string form, which LoadProject parses back into a
                // Peru.Uri.
                dataStore.StoreString("SourceFilename", "" + m_data.SourceFilename);
                dataStore.StoreDouble("SourceDuration", m_data.SourceDuration);
                using (ValueStore cuttingsStore = dataStore.OpenSubStore("cuttings", ValueStore.Access.CreateOrAccess))
                {
                    // Keys start at 0 with no gaps, which is the layout LoadProject's loop needs
                    // to read every cutting back.
                    for (int i = 0; i < m_data.Cuttings.Count; i++)
                    {
                        cuttingsStore.StoreDouble("start_" + i,
                            m_data.Cuttings[i].fStartTime);
                        cuttingsStore.StoreDouble("end_" + i,
                            m_data.Cuttings[i].fEndTime);
                    }
                }
            }

            m_bHasUnsavedChanges = false;
        }

        public void HandleMainCommand(MainCommands command)
        {
            if (m_cutCommercialsPage != null)
            {
                m_cutCommercialsPage.HandleMainCommand(command);
            }
        }

        public bool HasUnsavedChanges()
        {
            if (m_wizard != null && m_wizard.CurrentPage == m_cutCommercialsPage)
            {
                return m_cutCommercialsPage.HasUnsavedData();
            }
            return m_bHasUnsavedChanges;
        }

        public bool AbortRunningProcesses()
        {
            if (m_cutCommercialsPage != null)
            {
                m_cutCommercialsPage.StopPreview();
            }

            // The result is whatever the encoder progress page's Abort returns; this field is null
            // after CleanUp.
            return m_EncoderProgressPage.Abort();
        }
    }
}
