/*
 * Hosts a movie wizard that builds a timeline from a chosen theme and a set of input files, then
 * hands it to the editor and the output pages. The constructor creates the shared data objects and
 * the pages, chains the pages together and starts on theme selection. The same `OutputPageData`
 * instance is shared by the input, editor and output pages. Input files are held in
 * `ConverterPageData` and theme choices in `ThemePageData`. When the input files page is left
 * forwards, `CreateOutputDatas` turns these into item data. `LoadProject` and `SaveProject` store
 * the file list and theme id in a "data"/"movies" sub-store and pass the rest to the editor
 * control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using MovieStudio.Interfaces;
using MovieStudio.Classes;
using Common.Logging.Classes;
using MovieStudio.Interop.ItemData;
using Peru;
using MovieStudio.Interop.ThemeXml;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Interop.EffectXml;
using Common;
using MovieStudio.Interop;
using Common.Logging.Interfaces;
using MovieStudio.Output.Classes;
using MovieStudio.Convert;
using Common.Wizard;
using MovieStudio.Controls;
using MovieStudio.Convert.Classes;
using MovieStudio.Dialogs;
using Ash_Lang2.Interop;
using MovieStudio.Adav;
using MovieStudio.Adav.classes;
using MovieStudio.Output;
using MovieStudio.Interop.MediaInfo;

namespace MovieStudio.CreateMovie
{
    /// <summary>
    /// Interaction logic for CreateMovieWizard.xaml
    /// </summary>
	public partial class CreateMovieWizard : UserControl, IMainWindowModule
	{
		#region Locals
		
		/// <summary>
		/// Shared by the drive selection, encoder progress and finished pages.
		/// </summary>
		private BurningData m_burningData = null;
		/// <summary>
		/// Filled by the theme page and read when the timeline is built. `LoadProject` sets it and
		/// `SaveProject` writes its theme id.
		/// </summary>
		private CreateMovie.Classes.ThemePageData m_ThemePageData = null;
		/// <summary>
		/// Holds the input file list. `LoadProject` refills it, `SaveProject` writes it back as
		/// `file_N` keys, and `CleanUp` clears its files.
		/// </summary>
		private ConverterPageData m_ConverterPageData = null;
		/// <summary>
		/// One instance shared by the input, editor, format, quality, output file, progress and
		/// finished pages. Its `ItemDatas` list is replaced by `CreateOutputDatas` and by
		/// `LoadProject`.
		/// </summary>
		private OutputPageData m_outputPageData = null;
		private InputFilesPage m_InputFilePage = null;
		private SelectThemePage m_SelectThemePage = null;
		private MainWindowUserControl m_MainWindowUserControl = null;
		private DefaultWizard m_wizard = null;
		private EncoderProgressPage m_EncoderProgressPage = null;
		private ImageSource m_moduleIcon = null;
		private EffectManager m_EffectManager = null;

		#endregion

		#region Properties
		private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
		
		#endregion

		#region IMainWindowModule Members

		public ImageSource CurrentModuleImageSource
		{
			get { return m_moduleIcon; }
		}

		/// <summary>
		/// Returns an empty string when there is no wizard, for example after `CleanUp`, or when
		/// the wizard has no current page.
		/// </summary>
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
					return "";
				}
			}
		}

		#endregion

		/// <summary>
		/// Every page is created before any `Prev`/`Next` link is set. The wizard is added to
		/// `layoutRoot` only as the last step. The mode only adds a help topic postfix and is
		/// passed on to the editor control.
		/// </summary>
		public CreateMovieWizard(MovieStudio.Classes.TimelineModes mode)
		{
			InitializeComponent();


			m_burningData = new BurningData();
			m_ThemePageData = new MovieStudio.CreateMovie.Classes.ThemePageData(null);
			m_ConverterPageData = new ConverterPageData();
			m_outputPageData = new OutputPageData(new List<ItemData>(), true);
			m_EffectManager = EffectManager.CreateInstance();
			
			// The `as` cast leaves the icon null if the resource is not an `ImageSource`.
			m_moduleIcon = this.FindResource("MainMenuIcons.CreateMovieWithTheme") as ImageSource;

			m_wizard = new DefaultWizard();
			// Each page change refreshes the navigation buttons for the new page.
			m_wizard.PageChanged += new PageController.PageChangedEventHandler(m_wizard_PageChanged);

			// define general wizard controls
			WizardTitle wzTitle = new WizardTitle();
			WizardNavigationControl wzNavigation = new WizardNavigationControl();
			m_wizard.NavigationControl = wzNavigation;


			// create wizard pages
			m_InputFilePage = new InputFilesPage(m_ConverterPageData,
												 m_outputPageData,
												 wzTitle.Data,
												 GlobalDefines.HelpIDSelectInputFiles + GlobalDefines.HelpIDPostfixThemedMovieWizard + MovieStudio.Classes.GlobalDefines.TimelineModeToHelpTopicPostfix(mode),
												 GlobalDefines.REG_LASTFOLDER_THEMESSELECTFILES,
												 true,
												 true);

			// Leaving this page forwards is what builds the timeline items from the chosen theme
			// and files.
			m_InputFilePage.OnEndLeavePage += new EventHandler<InputFilesPage.LeavePageEventArgs>(m_InputFilePage_OnEndLeavePage);


			m_SelectThemePage = new SelectThemePage(m_ThemePageData,
													wzTitle.Data, m_EffectManager,
													GlobalDefines.HelpIDSelectThemes +
													GlobalDefines.HelpIDPostfixThemedMovieWizard + GlobalDefines.TimelineModeToHelpTopicPostfix(mode),
													GlobalDefines.HelpIDThemeSettings +
													GlobalDefines.HelpIDPostfixThemedMovieWizard + GlobalDefines.TimelineModeToHelpTopicPostfix(mode));
			
			// The editor gets the same output data the input page fills. It also gets the wizard
			// so it can be driven as a wizard page.
			m_MainWindowUserControl = new MainWindowUserControl(
				m_outputPageData, mode, GlobalDefines.HelpIDMainEditorPage, GlobalDefines.HelpIDPostfixThemedMovieWizard + GlobalDefines.TimelineModeToHelpTopicPostfix(mode));
			m_MainWindowUserControl.Wizard = m_wizard;

			// burning page
#pragma warning disable 168
            DriveSelectionPage driveSeletionPage = new DriveSelectionPage(
				m_outputPageData,
                m_burningData,
                wzTitle.Data,
				GlobalDefines.HelpIDDriveSelectionPage +
				GlobalDefines.HelpIDPostfixThemedMovieWizard + GlobalDefines.TimelineModeToHelpTopicPostfix(mode));
#pragma warning restore 168

			// output page
			SelectMediaFormatPage selectMediaFormatPage = new SelectMediaFormatPage(m_outputPageData,
													 wzTitle.Data, wzNavigation, driveSeletionPage,
													  GlobalDefines.HelpIDSelectFormatPage + 
													  GlobalDefines.HelpIDPostfixThemedMovieWizard + GlobalDefines.TimelineModeToHelpTopicPostfix(mode));

#pragma warning disable 168
            SelectEncodeQualityPage selectEncodeQualityPage =
                new SelectEncodeQualityPage(m_outputPageData, wzTitle.Data,
				GlobalDefines.HelpIDSelectQualityPage +
				GlobalDefines.HelpIDPostfixThemedMovieWizard + GlobalDefines.TimelineModeToHelpTopicPostfix(mode));
#pragma warning restore 168

#pragma warning disable 168
            SelectOutputFilePage selectOutputFilePage =
                new SelectOutputFilePage(m_outputPageData, wzTitle.Data,
				GlobalDefines.HelpIDSelectOutputFilePage +
				GlobalDefines.HelpIDPostfixThemedMovieWizard + GlobalDefines.TimelineModeToHelpTopicPostfix(mode));
#pragma warning restore 168

			// The progress page receives the wizard and the editor control, and the finished page
			// below does the same.
			m_EncoderProgressPage =
                new EncoderProgressPage(m_outputPageData, m_burningData, m_wizard, m_MainWindowUserControl,
				GlobalDefines.HelpIDEncoderProgressPage +
				GlobalDefines.HelpIDPostfixThemedMovieWizard + GlobalDefines.TimelineModeToHelpTopicPostfix(mode));

            // output page
			FinishedOutputPage finishedOutputPage = new FinishedOutputPage(m_outputPageData,
													 m_burningData,
													 m_wizard,
													 m_MainWindowUserControl, "",
													 GlobalDefines.HelpIDFinishedEncoderPage +
													 GlobalDefines.HelpIDPostfixThemedMovieWizard + GlobalDefines.TimelineModeToHelpTopicPostfix(mode));



			// tell wizard that which pages are to come
			m_SelectThemePage.Next = m_InputFilePage;
			// The main chain runs theme → input files → editor → media format → quality → output
			// file → encoder progress → finished.
			m_InputFilePage.Prev = m_SelectThemePage;
			m_InputFilePage.Next = m_MainWindowUserControl;
			m_MainWindowUserControl.Prev = m_InputFilePage;
			m_MainWindowUserControl.Next = selectMediaFormatPage;
			selectMediaFormatPage.Prev = m_MainWindowUserControl;
			selectMediaFormatPage.Next = selectEncodeQualityPage;
			// No `Next` in the chain points to the drive selection page. It is passed to the
			// format page's constructor instead, and it leads to the same progress page as the
			// file route.
			driveSeletionPage.Prev = selectMediaFormatPage;
			driveSeletionPage.Next = m_EncoderProgressPage;
			selectEncodeQualityPage.Prev = selectMediaFormatPage;
			selectEncodeQualityPage.Next = selectOutputFilePage;
			selectOutputFilePage.Prev = selectEncodeQualityPage;
			selectOutputFilePage.Next = m_EncoderProgressPage;
			m_EncoderProgressPage.Next = finishedOutputPage;

			// set wizard to be main control of the window
			m_wizard.Title = wzTitle;
			m_wizard.HelpClick += new Common.Wizard.Delegates.HelpClickHandler(wizard_HelpClick);
			m_wizard.FinishClick += new RoutedEventHandler(wizard_FinishClick);
			m_wizard.AbortClick += new Common.Wizard.Delegates.AbortClickHandler(wizard_AbortClick);
			// The theme page is the first page. `OnEntered` is then called on it explicitly after
			// it becomes current.
			m_wizard.CurrentPage = m_SelectThemePage;

			m_SelectThemePage.OnEntered(true);

			layoutRoot.Children.Add(m_wizard);
		}





		#region Destructor


		/// <summary>
		/// Cleans up resources used.
		/// </summary>
		public void CleanUp()
		{
			// `Invoke` runs synchronously on the UI thread, so the wizard is removed from the
			// visual tree before the fields below are dropped.
			Dispatcher.Invoke(new Action(() =>
			{
				layoutRoot.Children.Clear();

			}));


            // Starts from the theme page because it is the head of the `Prev`/`Next` chain.
            MovieStudio.Classes.utils.CleanUpWizardPageSequence(m_SelectThemePage);

			m_EncoderProgressPage = null;
			m_MainWindowUserControl = null;
			m_InputFilePage = null;
			m_SelectThemePage = null;
			m_wizard = null;
			m_moduleIcon = null;
			m_EffectManager = null;
			m_outputPageData = null;

			// The converter files are cleared before the reference is dropped.
			if (m_ConverterPageData != null)
			{
				m_ConverterPageData.ClearFiles(true);
			}

			m_ConverterPageData = null;

			m_ThemePageData = null;

			m_burningData = null;
		}
		#endregion

		#region public properties

		public MovieStudio.MainWindowUserControl MainWindowUserControl
		{
			get { return m_MainWindowUserControl; }
		}
		#endregion


		/// <summary>
		/// The casts hold because the constructor attaches this handler only to a `DefaultWizard`
		/// whose navigation control is a `WizardNavigationControl`.
		/// </summary>
		private void m_wizard_PageChanged(object sender, IWizardPage page)
		{
			((WizardNavigationControl)((DefaultWizard)sender).NavigationControl)
				.UpdateWizardNavigation(page);
		}

		/// <summary>
		/// With no editor control, abort returns straight to the startup window. With unsaved
		/// changes, a Yes/No dialog decides. Answering No leaves the wizard as it is.
		/// </summary>
		private void wizard_AbortClick(object sender, IWizardPage currentPage)
		{
			if (m_MainWindowUserControl == null)
			{
				MainWindow.Instance.ShowStartupWindow();
			}
			else
			{
				if (m_MainWindowUserControl.HasUnsavedChanges())
				{
					string sMessage = Lang._("MovieStudio.CutCommercialsWizard.Abort.Message", "Abort the process and go back to the start page?");
					string sTitle = Lang._("MovieStudio.CutCommercialsWizard.Abort.Title", "Abort the process?");

					if (MessageDialog.Show(Lang._("MovieStudio.CutCommercialsWizard.AbortWithUnsavedData.Message", "Abort the process and go back to the start page? Any unsaved data will be lost."),
						sTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
					{

                        if (m_MainWindowUserControl != null)
                        {
                            // The editor is told to leave before the startup window replaces this
                            // module.
                            m_MainWindowUserControl.OnLeave(false);
                        }

						MainWindow.Instance.ShowStartupWindow();
					}
				}
				else
				{
					MainWindow.Instance.ShowStartupWindow();
				}
			}
		}

		private void wizard_FinishClick(object sender, RoutedEventArgs e)
		{
            MainWindow.Instance.ShowStartupWindow();
		}




        void wizard_HelpClick(object sender, string sHelpTopic)
        {
            MainWindow.Instance.ShowHelp(IntPtr.Zero, sHelpTopic);
        }

        /// <summary>
        /// Runs only when the input files page is left towards the next page. Building the items
        /// runs as a long operation with an endless progress display.
        /// </summary>
        void m_InputFilePage_OnEndLeavePage(object sender, InputFilesPage.LeavePageEventArgs e)
        {
            if (e.NextPage)
            {
				MainWindow.Instance.RunLongOperationWithEndlessProgress((abortSignal) =>
				{
					// The editor receives the theme text id before the item list is replaced.
					m_MainWindowUserControl.PreSelectedThemeTextId = m_ThemePageData.ThemeTextId;
					CreateOutputDatas(m_ThemePageData.Theme, m_ThemePageData.StartThemeData, m_ThemePageData.EndThemeData);
				}, false);
            }
        }



		/// <summary>
		/// Builds the timeline in this order: start item, its music pieces, the clips with
		/// transitions, end item, its music pieces. For example, with a start item, two usable
		/// files and at least one transition, the order is start, music…, T, F0, T, F1, T, end,
		/// music…. A file that reports an error, or throws while being added, gets no item and no
		/// trailing transition.
		/// </summary>
		private void CreateOutputDatas(ThemeXml theme, ThemeBackgroundItem startItem, ThemeBackgroundItem endItem)
		{
			Random r = new Random();
			List<ItemData> itemDatas = new List<ItemData>();
            List<ThemeItem> videoTmp = new List<ThemeItem>();
            List<ThemeItem> musicTmp = new List<ThemeItem>();

			// The effect manager is initialised before the transition count is read below.
			if (m_SelectThemePage != null)
			{
				m_SelectThemePage.EnsureEffectManagerIsInitialized();
			}

			if (theme != null)
			{
				// Only background and background-music theme items are collected, and all other
				// types are skipped. The music list supplies the loops for the start and end
				// items.
				foreach (ThemeItem themeItem in theme)
				{
                    switch (themeItem.ThemeType)
                    {
                        case ThemeItem.ThemeTypeEnum.tt_background:
                            themeItem.IgnoreDefaultDestructorWarnings = true;
                            videoTmp.Add(themeItem);
                            break;

                        case ThemeItem.ThemeTypeEnum.tt_backgroundmusic:
                            themeItem.IgnoreDefaultDestructorWarnings = true;
                            musicTmp.Add(themeItem);
                            break;

                        default:
                            break;
                    }
				}
			}


            if (startItem != null)
            {
                itemDatas.Add(startItem.Data);

                createMusicLoop(startItem, musicTmp, itemDatas);
            }

			// Transitions are placed only when the effect manager reports at least one.
			for (int i = 0; i<m_ConverterPageData.Files.Count; i++)
			{
				if (i == 0)
				{
					// add transition, ein transition wird grundsaetzlich verwendet
					if (m_EffectManager.GetTransitionCount() > 0)
					{
						// `Random.Next(max)` excludes `max`, and the result is clamped to
						// 0…count−1. With 5 transitions, `Next(4)` yields 0 to 3. With 1
						// transition, `Next(0)` returns 0.
						int iTransition = Math.Min( Math.Max( 0, r.Next( m_EffectManager.GetTransitionCount() - 1 )), m_EffectManager.GetTransitionCount()-1 );
						// The `using` block disposes the effect once its URI has been copied into
						// the transition item.
						using(EffectXml effect = m_EffectManager.GetTransition(iTransition))
						{
							TransitionItemData item = new TransitionItemData();
							item.URI = effect.GetEffectUri();
                            item.Duration = MainWindow.Instance.DefaultTransitionItemLength;
							itemDatas.Add(item);
						}
					}
				}

				VideoPreviewItem currentItem = m_ConverterPageData.Files[i];
				// The item is initialised before its `Error` flag and durations are read.
				currentItem.EnsureItemInitialized();
				if (!currentItem.Error)
				{
					try
					{
						// Files not guessed to be pictures become video items, with source
						// duration, start time and duration. Pictures keep only their duration and
						// URI.
						if (!MainWindow.Instance.GuessCanHandleFile(currentItem.Uri, new Filetypes[] { Filetypes.ftPicture }))
						{
							VideoItemData item = new VideoItemData();
							item.Init( currentItem.Uri, currentItem.VideoSourceDuration, currentItem.VideoStartTime, currentItem.Duration );
							itemDatas.Add(item);
						}
						else
						{
							PictureItemData pictureItem = new PictureItemData();
							pictureItem.Duration = currentItem.Duration;
							pictureItem.URI = currentItem.Uri;
							itemDatas.Add(pictureItem);
						}
					}
					catch (Exception)
					{
						continue;
					}

					// Inside the loop this check always holds, so a transition follows every file
					// that was added.
					if (i < m_ConverterPageData.Files.Count)
					{
						// add transition, ein transition wird grundsaetzlich verwendet
						if (m_EffectManager.GetTransitionCount() > 0)
						{
							int iTransition = Math.Min( Math.Max( 0, r.Next(m_EffectManager.GetTransitionCount()-1) ), m_EffectManager.GetTransitionCount()-1 );
							using (EffectXml effect = m_EffectManager.GetTransition(iTransition))
							{
								TransitionItemData item = new TransitionItemData();
								item.URI = effect.GetEffectUri();
					            item.Duration = MainWindow.Instance.DefaultTransitionItemLength;
								itemDatas.Add(item);
							}
						}
					}
				}
			}

            if (endItem != null)
            {
                itemDatas.Add(endItem.Data);

                createMusicLoop(endItem, musicTmp, itemDatas);
            }


			// The full list, including the music items, is organised before it is handed to the
			// output data.
			OverlayItemOrganizer.Organize(itemDatas, null, null, true);

			// Preview loading is switched off while the new list is assigned and turned back on
			// afterwards. `LoadProject` does the same.
			m_outputPageData.DisablePreviewLoading = true;
			m_outputPageData.ItemDatas = itemDatas;
			m_outputPageData.DisablePreviewLoading = false;
		}

        /// <summary>
        /// Covers the item's span with back-to-back copies of the first music entry only, each tied
        /// to the item and the last one cut short. For example, a start of 2, a duration of 10 and
        /// music 4 long give pieces at 2 (4), 6 (4) and 10 (2). The loop stops when the span is
        /// used up, when the clone is not a `ThemeItemDataMusic`, or when the music length is near
        /// zero.
        /// </summary>
        private static void createMusicLoop(ThemeBackgroundItem item, List<ThemeItem> aAudio, List<ItemData> aItems)
        {
            double iModuleDuration;
            double iModuleStartTime;
            bool bAbort;

            iModuleDuration = item.Data.Duration;
            iModuleStartTime = item.Data.StartTime;

            bAbort = false;
            if (aAudio.Count <= 0)
            {
                // should never happen
                return;
            }

            ThemeItemDataMusic musicRefItem = null;
            ThemeMusicItem musicItem = new ThemeMusicItem(aAudio[0]);

            musicRefItem = musicItem.Data.Clone(false) as ThemeItemDataMusic;

            while (!bAbort && iModuleDuration > 0 && (musicRefItem != null))
            {
                // A near-zero length would never shrink the remaining span, so it ends the loop
                // instead.
                bAbort = (musicRefItem.Duration < 0.00001);

                if (!bAbort)
                {
                    // Ties each music piece to the background item through the item's `UniqueId`.
                    musicRefItem.ReferenceId = item.Data.UniqueId;

                    double iMusicDuration = Math.Min(iModuleDuration, musicRefItem.Duration);
                    musicRefItem.Duration = iMusicDuration;
                    musicRefItem.StartTime = iModuleStartTime;

                    aItems.Add(musicRefItem);

                    iModuleStartTime += iMusicDuration;
                    iModuleDuration -= iMusicDuration;

                    // The next piece is cloned from the one just added, so the added piece keeps
                    // its own start and duration.
                    musicRefItem = musicRefItem.Clone(true) as ThemeItemDataMusic;
                }
            }
        }

		#region IMainWindowModule Members

		/// <summary>
		/// Restores the items, input files and theme, then jumps straight to the editor page and
		/// skips the theme and input pages.
		/// </summary>
		public void LoadProject(List<MovieStudio.Interop.ItemData.ItemData> aItemDatas, Peru.ValueStore valueStore)
		{
			m_outputPageData.DisablePreviewLoading = true;
			m_outputPageData.ItemDatas = aItemDatas;
			m_outputPageData.DisablePreviewLoading = false;

			string themeId = "";

			using (Peru.ValueStore vsData = valueStore.OpenSubStore("data", ValueStore.Access.st_READ))
			{
				using (Peru.ValueStore vsMovies = vsData.OpenSubStore("movies", ValueStore.Access.st_READ))
				{
					// read all conversion files
					m_ConverterPageData.ClearFiles(true);

					int iNum = 0;
					while (true)
					{
						// Keys are read as `file_0`, `file_1`, … and reading stops at the first
						// missing or empty entry.
						string sFile = vsMovies.LoadString("file_" + iNum.ToString(), string.Empty);
						if (string.IsNullOrEmpty(sFile))
							break;

                        log.Info("CreateMovieWizard.LoadProject: adding uri: " + sFile);

						Peru.Uri uri = new Peru.Uri( sFile );
						m_InputFilePage.AddURI(uri);
						iNum++;
					}
				}

				themeId = vsData.LoadString("Theme", "");
			}


			// Chooses the stored theme, or theme 0 as a fallback. For example, with id "B" and
			// themes A, B, C: A is set at i=0 and the search goes on, then B matches and the
			// search stops. If the id is not found, A stays. If the id is empty, the search stops
			// after A.
			ThemeManager themeManager = ThemeManager.Get(MainWindow.Instance.GetThemesPrimaryFolder(), MainWindow.Instance.GetThemesSecondaryFolder());
			if (themeManager != null)
			{
				for (int i = 0; i < themeManager.ThemeCount; i++)
				{
					ThemeXml xml = themeManager.GetTheme(i);
					if (xml != null)
					{


						bool bValidThemeId = (xml.TextID == themeId);

						if (bValidThemeId || i == 0)
						{
							m_ThemePageData.ThemeTextId = xml.TextID;
							m_ThemePageData.Theme = xml;
							// Start and end are reset, so the start and end items of a fallback
							// theme do not remain when a later theme is chosen.
							m_ThemePageData.StartThemeData = null;
							m_ThemePageData.EndThemeData = null;

							foreach (ThemeItem item in xml)
							{
								if (item.ThemeType == ThemeItem.ThemeTypeEnum.tt_background)
								{
									if (item.ThemePosition == ThemeItem.ThemePositionEnum.tp_begin)
									{
										m_ThemePageData.StartThemeData = new ThemeBackgroundItem(item);
									}
									else if (item.ThemePosition == ThemeItem.ThemePositionEnum.tp_end)
									{
										m_ThemePageData.EndThemeData = new ThemeBackgroundItem(item);
									}


									// The scan stops once both a begin and an end background have
									// been found.
									if (m_ThemePageData.StartThemeData != null &&
										m_ThemePageData.EndThemeData != null)
									{
										break;
									}
								}
							}

							if (bValidThemeId || string.IsNullOrEmpty(themeId))
								break;
						}
					}
				}
				themeManager = null;
			}
			else
			{
				// Without a theme manager only the id is cleared, and the theme data keeps its
				// other values.
				m_ThemePageData.ThemeTextId = "";
			}

            // The editor loads after the theme data has been set. Then `OnEnter`, switching the
            // current page and `OnEntered` run in that order.
            m_MainWindowUserControl.LoadProject(aItemDatas, valueStore);


			m_MainWindowUserControl.OnEnter(true);
            m_wizard.CurrentPage = m_MainWindowUserControl;
			m_MainWindowUserControl.OnEntered(true);
		}

		/// <summary>
		/// The project type defaults to the storyboard variant and becomes `CreateMovieEx` in
		/// expert mode. Switching to expert mode overrides both with `CreateMovie`.
		/// </summary>
		public void SaveProject(out List<MovieStudio.Interop.ItemData.ItemData> aItemDatas, Peru.ValueStore valueStore, ProjectSaveType projectSaveType)
		{

			string projectType = GlobalDefines.ProjectType_CreateStoryboardMovieEx;
			if (m_MainWindowUserControl.TimelineMode == TimelineModes.TimelineMode_Expert)
			{
				projectType = GlobalDefines.ProjectType_CreateMovieEx;
			}
			if (projectSaveType == ProjectSaveType.st_SwitchToExpertMode)
			{
				projectType = GlobalDefines.ProjectType_CreateMovie;
			}

			valueStore.StoreString(GlobalDefines.ProjectTypeKey, projectType);


			// The editor saves its part first and fills `aItemDatas`.
			m_MainWindowUserControl.SaveProject(out aItemDatas, valueStore, projectSaveType);

			using (Peru.ValueStore vsData = valueStore.OpenSubStore("data", Peru.ValueStore.Access.st_WRITE))
			{
				using (Peru.ValueStore vsMovies = vsData.OpenSubStore("movies", Peru.ValueStore.Access.st_WRITE))
				{
					// store all conversion files
					for (int i = 0; i < m_ConverterPageData.Files.Count; i++)
					{
						string sFile = "file_" + i.ToString();
						// Key names match what `LoadProject` reads. String concatenation turns a
						// null `Uri` into an empty string, and an empty entry ends the list when
						// it is loaded.
						vsMovies.StoreString(sFile, "" + m_ConverterPageData.Files[i].Uri);
					}
				}

				vsData.StoreString("Theme", m_ThemePageData.ThemeTextId);
			}
		}

		/// <summary>
		/// Commands are forwarded to the editor and ignored when there is none.
		/// </summary>
		public void HandleMainCommand(MainCommands command)
		{
			if (m_MainWindowUserControl != null)
			{
				m_MainWindowUserControl.HandleMainCommand(command);
			}
		}

		/// <summary>
		/// Returns false when there is no editor control.
		/// </summary>
		public bool HasUnsavedChanges()
		{
			return ( m_MainWindowUserControl != null && m_MainWindowUserControl.HasUnsavedChanges());
		}

		/// <summary>
		/// The editor leaves and the theme page aborts first. The result comes from the encoder
		/// progress page's `Abort`.
		/// </summary>
		public bool AbortRunningProcesses()
		{
            if (m_MainWindowUserControl != null)
            {
                m_MainWindowUserControl.OnLeave(false);
            }

			if (m_SelectThemePage != null)
			{
				m_SelectThemePage.Abort();
			}

			return m_EncoderProgressPage.Abort();
		}

		#endregion
	}
}
