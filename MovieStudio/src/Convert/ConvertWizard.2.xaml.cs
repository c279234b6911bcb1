/*
 * Hosts a file-conversion wizard as a main-window module: the constructor chains six pages (input
 * files, media format, encode quality, output folder, conversion progress, finished output) and
 * shows the first. The pages share one ConverterPageData holding the file list and one
 * OutputPageData holding the output settings and item data. Any file-list change other than a
 * reorder marks the module as having unsaved changes. LoadProject and SaveProject store the file
 * list under "data/files" as numbered keys and clear that flag. CleanUp tears the page chain down
 * and detaches the file-list handler, after which the loading and abort members have no pages or
 * data to work with.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using MovieStudio.Interfaces;
using Ash_Lang2.Interop;
using MovieStudio.Dialogs;
using Common;
using Common.Wizard;
using MovieStudio.Adav.classes;
using MovieStudio.Convert.Classes;
using System.Collections.Specialized;
using MovieStudio.Interop.ItemData;
using MovieStudio.Output.Classes;
using MovieStudio.Convert.Pages;
using MovieStudio.Classes;

namespace MovieStudio.Convert
{
    /// <summary>
    /// Interaction logic for ConvertWizard.xaml
    /// </summary>
    public partial class ConvertWizard : UserControl, IMainWindowModule
    {
        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Dirty flag behind HasUnsavedChanges; Files_CollectionChanged sets it, and LoadProject
        /// and SaveProject clear it.
        /// </summary>
        private bool m_bHasUnsavedChanges;

        /// <summary>
        /// Used only by the finished output page, which receives it in the constructor.
        /// </summary>
        private BurningData m_burningData;
        /// <summary>
        /// Holds the list of input files shared with the input files page and the progress page;
        /// SaveProject writes its Files in list order.
        /// </summary>
        private ConverterPageData m_data;

        /// <summary>
        /// Shared by every output page; it starts with an empty item list, which LoadProject
        /// replaces.
        /// </summary>
        private OutputPageData m_outputPageData;
        private InputFilesPage m_inputFilesPage;
        private ConverterProgressPage m_ConverterProgressPage;

        private ImageSource m_moduleIcon = null;

        public ImageSource CurrentModuleImageSource
        {
            // Returns null after CleanUp.
            get { return m_moduleIcon; }
        }

        public string CurrentHelpTopic { get; protected set; }






        /// <summary>
        /// Ctor.
        /// </summary>
        public ConvertWizard()
        {
            InitializeComponent();

            m_bHasUnsavedChanges = false;
            m_burningData = new BurningData();

            m_data = new ConverterPageData();
            // CleanUp removes this handler before it clears the files.
            m_data.Files.CollectionChanged += Files_CollectionChanged;

            m_outputPageData = new OutputPageData(new List<ItemData>(), false);
            // FindResource throws if the key is missing; the "as" cast yields null if the resource
            // is not an ImageSource.
            m_moduleIcon = FindResource("MainMenuIcons.Convert") as ImageSource;

            MovieStudio.Controls.WizardNavigationControl navigationControl = new MovieStudio.Controls.WizardNavigationControl();
            Controls.WizardTitle wizardTitle = new Controls.WizardTitle();

            DefaultWizard wizard = new DefaultWizard();
            wizard.PageChanged += wizard_PageChanged;
            wizard.NavigationControl = navigationControl;
            wizard.Title = wizardTitle;
            wizard.HelpClick += wizard_HelpClick;
            wizard.FinishClick += wizard_FinishClick;
            wizard.AbortClick += wizard_AbortClick;

            m_inputFilesPage = new InputFilesPage(m_data, m_outputPageData, wizardTitle.Data, GlobalDefines.HelpIDConverterSelectFilesPage, GlobalDefines.REG_LASTFOLDER_CONVERTSELECTFILES, false, false);

            var selectMediaFormatPage = new MovieStudio.Output.SelectMediaFormatPage(m_outputPageData, wizardTitle.Data, navigationControl);
            var selectQualityPage = new MovieStudio.Output.SelectEncodeQualityPage(m_outputPageData, wizardTitle.Data);
            selectQualityPage.EnableMultiFileDisplay = true;
            var selectOutputFilePage = new MovieStudio.Output.SelectOutputFilePage(m_outputPageData, wizardTitle.Data);
            selectOutputFilePage.OnlyOutputFolder = true;
            m_ConverterProgressPage = new ConverterProgressPage(m_data, m_outputPageData, wizard, m_inputFilesPage);
            var finishedOutputPage = new MovieStudio.Output.FinishedOutputPage(m_outputPageData, m_burningData, wizard, m_inputFilesPage, "");
            finishedOutputPage.ShowOpenProjectButton(false);

            // link pages
            m_inputFilesPage.Next = selectMediaFormatPage;
            selectMediaFormatPage.Prev = m_inputFilesPage;
            selectMediaFormatPage.Next = selectQualityPage;
            selectQualityPage.Prev = selectMediaFormatPage;
            selectQualityPage.Next = selectOutputFilePage;
            selectOutputFilePage.Prev = selectQualityPage;
            selectOutputFilePage.Next = m_ConverterProgressPage;
            m_ConverterProgressPage.Next = finishedOutputPage;

            // The help topic is seeded from the first page here; after that wizard_PageChanged
            // keeps it in step with the current page.
            wizard.CurrentPage = m_inputFilesPage;
            CurrentHelpTopic = m_inputFilesPage.HelpTopic;
            m_inputFilesPage.OnEntered(true);

            this.layoutRoot.Children.Add(wizard);
        }

        /// <summary>
        /// clean up to free memory
        /// </summary>
        public void CleanUp()
        {
            // Invoke runs the clear on the thread that owns the control and waits for it, so the
            // wizard leaves the visual tree before its pages are torn down.
            Dispatcher.Invoke(new Action(() =>
            {
                this.layoutRoot.Children.Clear();
            }), null);

            // Walks the chain from the input files page through the Next links set in the
            // constructor.
            utils.CleanUpWizardPageSequence(m_inputFilesPage);
            m_ConverterProgressPage = null;
            m_inputFilesPage = null;
            m_moduleIcon = null;
            m_outputPageData = null;
            // The null check lets a repeated call skip the unsubscribe and file clearing once
            // m_data has been released.
            if (m_data != null)
            {
                m_data.Files.CollectionChanged -= Files_CollectionChanged;
                m_data.ClearFiles(true);
            }
            m_data = null;
            m_burningData = null;
        }

        /// <summary>
        /// files changed in the list
        /// </summary>
        void Files_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Move is skipped, so adding, removing, replacing or resetting files all count as
            // changes.
            if (e.Action == NotifyCollectionChangedAction.Move) return; // don't regard changes in the order of files a modify action
            m_bHasUnsavedChanges = true;
        }

        /// <summary>
        /// page changed in wizard
        /// </summary>
        private void wizard_PageChanged(object sender, IWizardPage page)
        {
            // The handler is only attached to a DefaultWizard whose NavigationControl is a
            // WizardNavigationControl, which is why these casts are not null-checked.
            DefaultWizard wizard = sender as DefaultWizard;
            Controls.WizardNavigationControl navigationControl = wizard.NavigationControl as Controls.WizardNavigationControl;
            navigationControl.UpdateWizardNavigation(page);

            CurrentHelpTopic = page.HelpTopic;
        }

        /// <summary>
        /// abort wizard
        /// </summary>
        private void wizard_AbortClick(object sender, IWizardPage currentPage)
        {
            String sTitle = Lang._("MovieStudio.ConvertWizard.Abort.Title", "Abort the process?");
            String sMessage = null;

            // The short message is shown only when nothing is unsaved and either there are no
            // files or the project is stored in a user project file; for example, two files with
            // the flag cleared but no stored project file still get the warning about unsaved
            // data.
            if (!HasUnsavedChanges() && ((m_data.Files.Count < 1) || (MainWindow.Instance.IsStoredToUserProjectFile == true)))
            {
                sMessage = Lang._("MovieStudio.ConvertWizard.Abort.Message", "Abort the process and go back to the start page?");
            }
            else
            {
                sMessage = Lang._("MovieStudio.ConvertWizard.AbortWithUnsavedData.Message", "Abort the process and go back to the start page? Any unsaved data will be lost.");
            }

            // Only Yes leaves the wizard; No keeps the current page and data unchanged.
            if (MessageDialog.Show(sMessage, sTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                MainWindow.Instance.ShowStartupWindow();
            }
        }

        /// <summary>
        /// help window should open
        /// </summary>
        private void wizard_HelpClick(object sender, string sHelpTopic)
        {
            // Forwards the topic supplied by the wizard, which for each page is that page's
            // HelpTopic.
            MainWindow.Instance.ShowHelp(sHelpTopic);
        }

        /// <summary>
        /// wizard finished
        /// </summary>
        void wizard_FinishClick(object sender, RoutedEventArgs e)
        {
            // Finishing returns to the start page without a prompt, unlike abort.
            MainWindow.Instance.ShowStartupWindow();
        }






        #region module stuff

        /// <summary>
        /// load data
        /// </summary>
        public void LoadProject(List<ItemData> aItemDatas, Peru.ValueStore valueStore)
        {
            // The supplied item list replaces the current one; it is not merged.
            m_outputPageData.ItemDatas = aItemDatas;

            // ReadWrite does not create the sub stores, unlike the ReadWriteCreate used by
            // SaveProject.
            using (Peru.ValueStore outValueStoreProject = valueStore.OpenSubStore("data", Peru.ValueStore.Access.ReadWrite))
            {
                using (Peru.ValueStore outValueStoreFiles = outValueStoreProject.OpenSubStore("files", Peru.ValueStore.Access.ReadWrite))
                {
                    int i = 0;
                    // The current files are cleared first, so the loaded list replaces them rather
                    // than adding to them.
                    m_data.ClearFiles(true);

                    // load files
                    while (true)
                    {
                        // Keys are read as file_0, file_1 and so on until the first missing or
                        // empty entry; for example, with file_0 and file_1 present and file_2
                        // absent, two files are loaded.
                        string sFileName = outValueStoreFiles.LoadString("file_" + i.ToString(), String.Empty);
                        if (String.IsNullOrEmpty(sFileName)) break;

                        log.Info("ConverWizard.LoadProject: adding uri: " + sFileName);

                        // Files are added through the input files page rather than directly to
                        // m_data; any change flag raised in this loop is cleared right after it.
                        m_inputFilesPage.AddURI(new Peru.Uri(sFileName));
                        ++i;
                    }

                    // no unsaved changes
                    m_bHasUnsavedChanges = false;
                }
            }
        }

        /// <summary>
        /// store data
        /// </summary>
        public void SaveProject(out List<ItemData> aItemDatas, out Peru.ValueStore valueStore)
        {
            aItemDatas = m_outputPageData.ItemDatas;
            // Each save starts from a new empty XML store, so no keys from an earlier save carry
            // over.
            valueStore = Peru.ValueStore.CreateEmptyXmlValueStore();

            // store project type
            valueStore.StoreString(MovieStudio.Classes.GlobalDefines.ProjectTypeKey, MovieStudio.Classes.GlobalDefines.ProjectType_Convert);

            // store project specific data
            using (Peru.ValueStore outValueStoreProject = valueStore.OpenSubStore("data", Peru.ValueStore.Access.ReadWriteCreate))
            {
                using (Peru.ValueStore outValueStoreFiles = outValueStoreProject.OpenSubStore("files", Peru.ValueStore.Access.ReadWriteCreate))
                {
                    // Keys run without gaps from file_0, which matches LoadProject stopping at the
                    // first missing index; an empty list writes no file keys.
                    for (int i = 0; i < m_data.Files.Count; ++i)
                    {
                        outValueStoreFiles.StoreString("file_" + i.ToString(), m_data.Files[i].Uri.ToString());
                    }
                }
            }

            // there are no unsaved changes
            m_bHasUnsavedChanges = false;
        }

        /// <summary>
        /// handle commands like save etc.
        /// </summary>
        public void HandleMainCommand(MovieStudio.Classes.MainCommands command)
        {
        }

        /// <summary>
        /// returns whether the module has unsaved changes
        /// </summary>
        public bool HasUnsavedChanges()
        {
            return m_bHasUnsavedChanges;
        }

        /// <summary>
        /// aborts any process running in the module.
        /// returns false if the process could not be stopped.
        /// </summary>
        public bool AbortRunningProcesses()
        {
            // Once CleanUp has released the progress page there is nothing to stop, so true is
            // returned.
            if (m_ConverterProgressPage == null) return true;
            // The progress page's own Abort result is passed back unchanged.
            return m_ConverterProgressPage.Abort();
        }

        #endregion
    }
}
