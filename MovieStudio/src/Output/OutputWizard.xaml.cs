/*
 * Shows the output wizard in a fixed-size window: the constructor fills one OutputPageData with
 * starting values and binds it, and the first Loaded event builds the wizard, its title and
 * navigation control, and five pages around that object. Because every page gets the same data
 * object, choices made on earlier pages reach the encoding and finished pages. Finish and abort
 * both close the window, and help requests go to the main window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Common;
using Common.Wizard;
using static Common.Wizard.Delegates;
using MovieStudio.Controls;
using MovieStudio.Output.Classes;

namespace MovieStudio.Output
{
    /// <summary>
    /// Interaktionslogik für OutputWizard.xaml
    /// </summary>
    public partial class OutputWizard : AshWindowBase
    {
        /// <summary>
        /// Created in the constructor before any page exists, so every page and the window's
        /// bindings share this one instance.
        /// </summary>
        private OutputPageData data = null;

        public OutputWizard(System.Collections.Generic.List<MovieStudio.Interop.ItemData.ItemData> 
            itemDatas)
        {
            InitializeComponent();

            // no resizing allowed
            this.ResizeMode = ResizeMode.NoResize;

            // create output page data object
            this.data = new OutputPageData(itemDatas, true);
            // Starting values the pages begin with until the user changes them.
            data.Filename = "out.avi";
            data.SelectedQuality = 50.0;
            data.TargetDirectoryURI = new Peru.Uri("file:///C:/temp/");

            this.DataContext = data;

            this.Loaded += new RoutedEventHandler(OutputWizard_Loaded);
        }

        /// <summary>
        /// Loaded can fire again if the window is re-added to the visual tree; this flag stops a
        /// second wizard from being built.
        /// </summary>
        private bool m_bHandlersRegistered = false;
        void OutputWizard_Loaded(object sender, RoutedEventArgs e)
        {
            if (m_bHandlersRegistered)
            {
                return;
            }
            DefaultWizard wizard = new DefaultWizard();
            MovieStudio.Controls.WizardTitle title = new MovieStudio.Controls.WizardTitle();
            MovieStudio.Controls.WizardNavigationControl navControl = new MovieStudio.Controls.WizardNavigationControl();

            wizard.NavigationControl = navControl;
            wizard.Title = title;

            if (m_bHandlersRegistered == false)
            {
                wizard.HelpClick += new HelpClickHandler(wizard_HelpClick);
                wizard.FinishClick += new RoutedEventHandler(wizard_FinishClick);
                wizard.AbortClick += new AbortClickHandler(wizard_AbortClick);
            }


            SelectMediaFormatPage selectMediaFormatPage = new SelectMediaFormatPage(data, title.Data, navControl, null, MovieStudio.Classes.GlobalDefines.HelpIDSelectFormatPage);
            // With exactly one format available it is preselected; for example, a list of count 1
            // sets SelectedMediaFormat to element 0, while empty or longer lists leave the
            // selection alone.
            if (data.MediaFormatList.Count == 1)
            {
                data.SelectedMediaFormat = data.MediaFormatList[0];
            }
            SelectEncodeQualityPage selectEncodeQuality = new SelectEncodeQualityPage(data, title.Data, MovieStudio.Classes.GlobalDefines.HelpIDSelectQualityPage);
            SelectOutputFilePage outputFile = new SelectOutputFilePage(data, title.Data, MovieStudio.Classes.GlobalDefines.HelpIDSelectOutputFilePage);
            EncoderProgressPage outputProgress = new EncoderProgressPage(data, null, wizard, null, MovieStudio.Classes.GlobalDefines.HelpIDEncoderProgressPage);
            // A new, empty BurningData is passed because the finished page reads
            // IsSaveToTargetChecked from it when the format is a burn format.
            FinishedOutputPage finished = new FinishedOutputPage(data, new MovieStudio.Adav.classes.BurningData(), wizard, null, null, MovieStudio.Classes.GlobalDefines.HelpIDFinishedEncoderPage);
            // The pages are linked in order: format, quality, output file, progress, finished.
            selectMediaFormatPage.Next = selectEncodeQuality;
            selectEncodeQuality.Prev = selectMediaFormatPage;
            selectEncodeQuality.Next = outputFile;
            outputFile.Prev = selectEncodeQuality;
            outputFile.Next = outputProgress;
            outputProgress.Next = finished;

            wizard.CurrentPage = selectMediaFormatPage;
            // Called directly with true so the first page starts as if it had been reached with
            // the Next button.
            selectMediaFormatPage.OnEntered(true);

            this.RootLayout.Children.Add(wizard);


            // Set last, so a repeated Loaded event returns early.
            m_bHandlersRegistered = true;
        }

        void wizard_AbortClick(object sender, IWizardPage currentPage)
        {
            this.Close();
        }

        void wizard_FinishClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        void wizard_HelpClick(object sender, string sHelpTopic)
        {
            MainWindow.Instance.ShowHelp(IntPtr.Zero, sHelpTopic);
        }
    }
}
