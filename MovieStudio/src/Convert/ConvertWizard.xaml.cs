/*
 * Runs a file conversion wizard as a main-window module. The constructor creates one
 * ConverterPageData for the input file list and one OutputPageData for output settings, hands them
 * to a chain of pages (input files, media format, encode quality, output folder, conversion
 * progress, finished) and places the wizard in layoutRoot. An unsaved-changes flag follows the
 * input list through its CollectionChanged event, and LoadProject and user-started saves reset it.
 * SaveProject writes the file list as consecutive "file_N" strings under a "data/files" sub-store,
 * and LoadProject reads them back until it reaches the first missing or empty index. CleanUp
 * clears the layout, tears down the page chain starting at the input page and releases every
 * field.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MovieStudio.Adav.classes;
using MovieStudio.Controls;
using MovieStudio.Convert.Classes;
using MovieStudio.Interfaces;
using MovieStudio.Interop.ItemData;
using MovieStudio.Output;
using MovieStudio.Output.Classes;
using MovieStudio.Interop;
using Common;
using Common.Wizard;
using Ash_Lang2.Interop;
using MovieStudio.Classes;
using System.Windows.Media;
using MovieStudio.Dialogs;
using Peru;
using Common.Logging.Interfaces;
using Common.Logging.Classes;

namespace MovieStudio.Convert
{
    /// <summary>
    /// Interaction logic for ConvertWizard.xaml
    /// </summary>
    public partial class ConvertWizard : UserControl, MovieStudio.Interfaces.IMainWindowModule
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// True while the input list holds files. The abort handler asks for confirmation only when
        /// this is set.
        /// </summary>
        private bool m_bHasUnsavedChanges;
        /// <summary>
        /// Used only by the finished page, which receives it in the constructor.
        /// </summary>
        BurningData m_burningData;
        /// <summary>
        /// Input file list, shared with the input and progress pages. Its CollectionChanged
        /// subscription keeps the unsaved flag current.
        /// </summary>
        ConverterPageData m_data;
        /// <summary>
        /// Output settings shared by every page. LoadProject replaces its ItemDatas and SaveProject
        /// hands them back.
        /// </summary>
        OutputPageData m_outputPageData;
        ImageSource m_moduleIcon;

        public ImageSource CurrentModuleImageSource
        {
            get
            {
                return m_moduleIcon;
            }
        }

        /// <summary>
        /// Head of the page chain. LoadProject adds files through it and CleanUp starts the
        /// teardown from it.
        /// </summary>
        InputFilesPage m_inputFilesPage;
        /// <summary>
        /// Kept so AbortRunningProcesses can stop a running conversion.
        /// </summary>
        ConverterProgressPage m_ConverterProgressPage;

        /// <summary>
        /// Follows the current page: wizard_PageChanged sets it on every page change.
        /// </summary>
        public string CurrentHelpTopic
        {
            get;
            protected set;
        }

        public ConvertWizard()
        {
            InitializeComponent();
            m_bHasUnsavedChanges = false;
            m_burningData = new BurningData();
            m_data = new ConverterPageData();
            // Removed again in CleanUp, before the file list is cleared.
            m_data.Files.CollectionChanged += Files_CollectionChanged;
            m_outputPageData = new OutputPageData(new List<ItemData>(), false);
            m_moduleIcon = this.FindResource("MainMenuIcons.Convert") as ImageSource;

            DefaultWizard wizard = new DefaultWizard();
            WizardTitle wizardTitle = new WizardTitle();
            WizardNavigationControl wizardControl = new WizardNavigationControl();

            // Each help ID joins a page-specific ID with the convert postfix, so the shared page
            // classes show help specific to this wizard.
            m_inputFilesPage = new InputFilesPage(m_data, m_outputPageData, wizardTitle.Data, GlobalDefines.HelpIDSelectInputFiles + GlobalDefines.HelpIDPostfixTConvertWizard, GlobalDefines.REG_LASTFOLDER_CONVERTSELECTFILES, false, false);
            SelectMediaFormatPage selectMediaFormatPage = new SelectMediaFormatPage(m_outputPageData, wizardTitle.Data, wizardControl, null, GlobalDefines.HelpIDSelectFormatPage + GlobalDefines.HelpIDPostfixTConvertWizard);
            SelectEncodeQualityPage selectEncodeQualityPage = new SelectEncodeQualityPage(m_outputPageData, wizardTitle.Data, GlobalDefines.HelpIDSelectQualityPage + GlobalDefines.HelpIDPostfixTConvertWizard);
            selectEncodeQualityPage.EnableMultiFileDisplay = true;
            SelectOutputFilePage selectOutputFilePage = new SelectOutputFilePage(m_outputPageData, wizardTitle.Data, GlobalDefines.HelpIDSelectOutputFilePage + GlobalDefines.HelpIDPostfixTConvertWizard);
            selectOutputFilePage.OnlyOutputFolder = true;

            m_ConverterProgressPage = new ConverterProgressPage(m_data, m_outputPageData, wizard, m_inputFilesPage, GlobalDefines.HelpIDConvertProgressPage + GlobalDefines.HelpIDPostfixTConvertWizard);
            FinishedOutputPage finishedPage = new FinishedOutputPage(m_outputPageData, m_burningData, wizard, m_inputFilesPage, string.Empty, GlobalDefines.HelpIDFinishedConvertPage + GlobalDefines.HelpIDPostfixTConvertWizard);
            finishedPage.ShowOpenProjectButton(false);

            // The first four pages are linked in both directions. The progress and finished pages
            // get only Next, so neither has a Prev link.
            m_inputFilesPage.Next = selectMediaFormatPage;
            selectMediaFormatPage.Prev = m_inputFilesPage;

            selectMediaFormatPage.Next = selectEncodeQualityPage;
            selectEncodeQualityPage.Prev = selectMediaFormatPage;

            selectEncodeQualityPage.Next = selectOutputFilePage;
            selectOutputFilePage.Prev = selectEncodeQualityPage;

            selectOutputFilePage.Next = m_ConverterProgressPage;
            m_ConverterProgressPage.Next = finishedPage;

            // All handlers are attached before the first page is set and before the wizard enters
            // the visual tree.
            wizard.PageChanged += wizard_PageChanged;
            wizard.NavigationControl = wizardControl;
            wizard.Title = wizardTitle;
            wizard.HelpClick += wizard_HelpClick;
            wizard.FinishClick += wizard_FinishClick;
            wizard.AbortClick += wizard_AbortClick;

            wizard.CurrentPage = m_inputFilesPage;
            // The first page's help topic and OnEntered call are set here directly. Later pages
            // get their help topic through wizard_PageChanged.
            CurrentHelpTopic = m_inputFilesPage.HelpTopic;
            m_inputFilesPage.OnEntered(true);

            layoutRoot.Children.Add(wizard);
        }

        public void CleanUp()
        {
            // Invoke runs the clear synchronously on the control's dispatcher thread, so the
            // visual tree is empty before the pages are torn down.
            Dispatcher.Invoke((Action)(() =>
                {
                    layoutRoot.Children.Clear();
                }));

            utils.CleanUpWizardPageSequence(m_inputFilesPage);

            m_ConverterProgressPage = null;
            m_inputFilesPage = null;
            m_moduleIcon = null;
            m_outputPageData = null;

            // After a first CleanUp, m_data is null, so a second call skips the unsubscribe and
            // ClearFiles.
            if (m_data != null)
            {
                m_data.Files.CollectionChanged -= Files_CollectionChanged;
                m_data.ClearFiles(true);
            }
            m_data = null;

            m_burningData = null;
        }

        private void Files_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A Move only reorders the list and leaves the count unchanged, so the flag stays as
            // it is.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Move)
            {
                return;
            }

            // Every other change sets the flag to whether any files remain. For example, removing
            // the last file clears it.
            m_bHasUnsavedChanges = m_data.Files.Count > 0;
        }

        /// <summary>
        /// The casts assume the sender is the DefaultWizard and its navigation control is the
        /// WizardNavigationControl set in the constructor.
        /// </summary>
        void wizard_PageChanged(object sender, IWizardPage page)
        {
            ((WizardNavigationControl)((DefaultWizard)sender).NavigationControl).UpdateWizardNavigation(page);
            CurrentHelpTopic = page.HelpTopic;
        }
        void wizard_AbortClick(object sender, IWizardPage currentPage)
        {
            // With unsaved changes, the user must answer Yes before the startup window is shown;
            // No keeps the wizard open. Without changes, the wizard leaves at once.
            if (HasUnsavedChanges())
            {
                string sMsgTitle = Lang._("MovieStudio.ConvertWizard.Abort.Title", "Abort the process?");
                if (MessageDialog.Show(Lang._("MovieStudio.ConvertWizard.AbortWithUnsavedData.Message", "Abort the process and go back to the start page? Any unsaved data will be lost."), sMsgTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    MainWindow.Instance.ShowStartupWindow();
                }
            }
            else
            {
                MainWindow.Instance.ShowStartupWindow();
            }
        }
        void wizard_HelpClick(object sender, string sHelpTopic)
        {
            MainWindow.Instance.ShowHelp(IntPtr.Zero, sHelpTopic);
        }

        void wizard_FinishClick(object sender, RoutedEventArgs e)
        {
            // Finishing returns to the startup window without consulting the unsaved flag.
            MainWindow.Instance.ShowStartupWindow();
        }


        /// <summary>
        /// Replaces the item datas, clears the current files, then reloads the saved file list
        /// through the input page's AddURI. The sub-stores are opened read-only and disposed by the
        /// using blocks.
        /// </summary>
        public void LoadProject(List<ItemData> aItemDatas, ValueStore valueStore)
        {
            m_outputPageData.ItemDatas = aItemDatas;

            using (ValueStore dataStore = valueStore.OpenSubStore("data", ValueStore.Access.ReadOnly))
            {
                using (ValueStore fileListStore = dataStore.OpenSubStore("files", ValueStore.Access.ReadOnly))
                {
                    m_data.ClearFiles(true);

                    int index = 0;
                    // Reads file_0, file_1 and so on until a value is empty. A store holding
                    // file_0, file_1 and file_3 loads only two files, because file_2 returns the
                    // empty default.
                    for (; ; )
                    {
                        string valueName = "file_" + index.ToString();
                        String fileUri = fileListStore.LoadString(valueName, string.Empty);
                        if (String.IsNullOrEmpty(fileUri))
                            break;
                        log.Info("ConverWizard.LoadProject: adding uri: "+fileUri);
                        m_inputFilesPage.AddURI(new Peru.Uri(fileUri));
                        index++;
                    }

                    // Each AddURI fires CollectionChanged and sets the flag, so it is reset here
                    // and a freshly loaded project counts as unmodified.
                    m_bHasUnsavedChanges = false;
                }
            }
        }

        /// <summary>
        /// Returns the output item datas through the out parameter, marks the store as a convert
        /// project and writes every input file.
        /// </summary>
        public void SaveProject(out List<ItemData> aItemDatas, ValueStore valueStore, MovieStudio.Interfaces.ProjectSaveType projectSaveType)
        {
            aItemDatas = m_outputPageData.ItemDatas;

            valueStore.StoreString(GlobalDefines.ProjectTypeKey, GlobalDefines.ProjectType_Convert);

            // save source files
            using (ValueStore dataStore = valueStore.OpenSubStore("data", ValueStore.Access.WriteOnly))
            {
                using (ValueStore fileListStore = dataStore.OpenSubStore("files", ValueStore.Access.WriteOnly))
                {
                    for (int i = 0; i < m_data.Files.Count; i++)
                    {
                        // The index i follows the same file_N scheme that LoadProject reads, and
                        // each file is stored as its Uri string.
                        fileListStore.StoreString("file_" + i.ToString(), m_data.Files[i].Uri.ToString());
                    }
                }
            }

            // Only a save the user started clears the unsaved flag. Other save types leave it unchanged.
            if (projectSaveType == ProjectSaveType.st_InitiatedByUser)
            {
                m_bHasUnsavedChanges = false;
            }
        }

        public void HandleMainCommand(MainCommands command)
        {
        }

        public bool HasUnsavedChanges()
        {
            return m_bHasUnsavedChanges;
        }

        public bool AbortRunningProcesses()
        {
            // Returns true once CleanUp has dropped the progress page. Otherwise the result of the
            // page's Abort decides.
            return m_ConverterProgressPage == null || m_ConverterProgressPage.Abort();
        }
    }
}
