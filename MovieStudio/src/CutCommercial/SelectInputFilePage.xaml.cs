/*
 * Wizard page where the user picks the video to cut, from a folder tree and file list, by sending
 * a list item, or by dropping a file from outside the application. The choice is kept in
 * m_SourceFileName and is copied into the shared CutCommercialsPageData only in CanLeavePage. On
 * forward navigation, CanLeavePage runs checkVideo under an endless progress operation to open the
 * file, record its duration and pick output settings. OnEnter clears the validation flag, and
 * OnEntered moves a file already in the shared data back into the pending selection. OnLeave
 * stores the selected folder and seeds the output filename. The Loaded handler registers the event
 * handlers once, and CleanUp removes them.
 */
using System;
using System.Collections.Specialized;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ash_Lang2.Interop;
using Common.FilesystemTreeview;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Common.Wizard.Interfaces;
using MovieStudio.CutCommercial.Classes;
using MovieStudio.Classes;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Classes.AccordionListbox;
using MovieStudio.Classes.TransferItems;
using MovieStudio.Controls;
using static MovieStudio.Controls.WizardTitle;
using MovieStudio.Dialogs;
using MovieStudio.Interop;
using MovieStudio.Output.Classes;
using Peru;
using Uri = Peru.Uri;

namespace MovieStudio.CutCommercial
{
    /// <summary>
    /// Interaction logic for SelectInputFilePage.xaml
    /// </summary>
    public partial class SelectInputFilePage : BaseWizardPage
    {
        static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
		CutCommercialsPageData m_data;
		FolderTreeControl m_FolderTreeControl;
		Treeview_FileList_EventBridge m_VideoItemsbridge;
		DragDropFileListbox m_FileListBox;
		/// <summary>
		/// Set only by checkVideo. OnEnter sets it back to false, so the file is checked again the
		/// first time the user moves forward after each entry.
		/// </summary>
		bool m_bVideoValid;
        /// <summary>
        /// Re-entrancy guard: a nested CanLeavePage call made while the message dialogs or the
        /// progress operation are running returns false at once.
        /// </summary>
        bool m_bInCanLeavePage;
		System.WeakReference m_wizard;
        OutputPageData m_outputPageData;
		/// <summary>
		/// True once a drag that entered the page carried a file GuessCanHandleFile accepts as a
		/// movie. It decides whether the drag shows Copy or None, and ResetState clears it.
		/// </summary>
		bool m_bIsExternalDragging;
        /// <summary>
        /// Cleared when a file is sent from the list, so checkVideo skips the Dolby trial message
        /// for that path. OnEnter sets it back to true.
        /// </summary>
        bool m_bDisplayDolbyWarning;

        bool m_bHandlersRegistered = false;

		/// <summary>
		/// Pending selection. It is only written into m_data.SourceFilename when CanLeavePage runs.
		/// </summary>
		private Uri m_SourceFileName = null;

        private string m_sHelpTopic;

        public SelectInputFilePage( IWizard wizard, CutCommercialsPageData data, OutputPageData outputPageData, WizardTitleData wizardTitleData, string sHelpTopic )
            : base( wizardTitleData )
        {
            InitializeComponent();

            m_sHelpTopic = sHelpTopic;

            m_data = data;
            this.DataContext = data;

            m_outputPageData = outputPageData;

            // Weak reference, so the page does not keep the wizard alive. Wizard returns null once
            // the target has been collected.
            m_wizard = new System.WeakReference( wizard );

			m_bVideoValid = false;

			this.AllowDrop = true;
			m_bIsExternalDragging = false;
            m_bInCanLeavePage = false;
            m_bDisplayDolbyWarning = true;

			m_SourceFileName = null;

			this.Loaded += new System.Windows.RoutedEventHandler( SelectInputFilePage_Loaded );
        }

		private IWizard Wizard
		{
			get
			{
				if( m_wizard == null )
					return null;

				return (IWizard)m_wizard.Target;
			}
		}

        /// <summary>
        /// Loaded can fire more than once. The first time it builds the file list, bridge and
        /// folder tree. Later times it only resets the tree to its first folder. In both cases it
        /// then selects the last folder stored under the cut-commercials key, or an empty string if
        /// none was stored.
        /// </summary>
        void SelectInputFilePage_Loaded( object sender, System.Windows.RoutedEventArgs e )
        {
            if( !m_bHandlersRegistered )
            {
				m_FileListBox = new DragDropFileListbox( filelistbox, new SimpleDirParser(), new Filetypes[] { Filetypes.ftMovie }, GlobalDefines.PREVIEWITEMTYPE_VIDEO, GlobalDefines.REG_LASTFOLDER_VIDEOITEMTREEVIEW_CUTCOMMERCIALS );
				m_VideoItemsbridge = new Treeview_FileList_EventBridge( m_FileListBox );
				m_FolderTreeControl = new FolderTreeControl( treeview, m_VideoItemsbridge, Peru.System.UserFilesFolderTypes.VIDEOS );

				m_FileListBox.OnSendingItem += new ItemTransferHandler( m_FileListBox_OnSendingItem );

                filelistbox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler( filelistbox_SelectionChanged );
            }
            else
            {
                m_FolderTreeControl.SelectFirstFolder();
            }

			string sLastFolder = MainWindow.Instance.LoadString( GlobalDefines.REG_LASTFOLDER_VIDEOITEMTREEVIEW_CUTCOMMERCIALS, "" );
			selectFolderInTreeview( sLastFolder );

            if( !m_bHandlersRegistered )
            {
                this.MouseLeave += new System.Windows.Input.MouseEventHandler( Page_MouseLeave );

                this.PreviewDrop += new System.Windows.DragEventHandler( Page_PreviewDrop );
                this.PreviewQueryContinueDrag += new System.Windows.QueryContinueDragEventHandler( Page_PreviewQueryContinueDrag );

                this.PreviewDragEnter += new System.Windows.DragEventHandler( Page_PreviewDragEnter );
                this.PreviewDragOver += new System.Windows.DragEventHandler( Page_PreviewDragOver );
                this.PreviewDragLeave += new System.Windows.DragEventHandler( Page_PreviewDragLeave );
            }
            m_bHandlersRegistered = true;
        }

        /// <summary>
        /// Removing a freshly created delegate works because delegates with the same target and
        /// method compare equal. After this the page holds no data and must not be entered again.
        /// </summary>
        public override BaseWizardPage CleanUp()
        {
            if( m_bHandlersRegistered )
            {
				if( filelistbox != null )
					filelistbox.SelectionChanged -= new System.Windows.Controls.SelectionChangedEventHandler( filelistbox_SelectionChanged );

				if( m_FolderTreeControl != null )
					m_FolderTreeControl.Dispose();

				m_FolderTreeControl = null;
				m_VideoItemsbridge = null;

				if( m_FileListBox != null )
				{
					m_FileListBox.OnSendingItem -= new ItemTransferHandler( m_FileListBox_OnSendingItem );
					m_FileListBox.Dispose();
				}
				m_FileListBox = null;

                m_bHandlersRegistered = false;
            }

            m_outputPageData = null;

            this.DataContext = null;

            m_data = null;

            return base.CleanUp();
        }

        /// <summary>
        /// The drag data is inspected only on the first enter of a drag. The result holds until
        /// ResetState clears it, so re-entering the page during the same drag does not re-check the
        /// file.
        /// </summary>
        void Page_PreviewDragEnter( object sender, System.Windows.DragEventArgs e )
        {
			if( m_bIsExternalDragging == false )
			{
				m_bIsExternalDragging = StartExternalDragging( e );
			}

			e.Effects = m_bIsExternalDragging ? DragDropEffects.Copy : DragDropEffects.None;
			e.Handled = true;
        }

        /// <summary>
        /// Keeps the effect decided on enter, so leaving a child element does not switch the
        /// cursor.
        /// </summary>
        void Page_PreviewDragLeave( object sender, System.Windows.DragEventArgs e )
        {
			e.Effects = m_bIsExternalDragging ? DragDropEffects.Copy : DragDropEffects.None;
			e.Handled = true;
        }

        void Page_PreviewDragOver( object sender, System.Windows.DragEventArgs e )
        {
			e.Effects = m_bIsExternalDragging ? DragDropEffects.Copy : DragDropEffects.None;
			e.Handled = true;
        }

		/// <summary>
		/// Only video transfer objects are handled, and any other kind is ignored. The Uri becomes
		/// the pending selection and the wizard is asked to advance straight away, with the Dolby
		/// warning turned off for this path.
		/// </summary>
		void m_FileListBox_OnSendingItem( TransferObject ddo )
		{
			if( ddo is VideoItemTransferObject )
			{
				Uri sourceFilename = ( (VideoItemTransferObject)ddo ).videoUri;

				m_SourceFileName = sourceFilename;

                m_bDisplayDolbyWarning = false;
				Wizard.NextPage();
			}
			return;
		}

        void Page_PreviewQueryContinueDrag( object sender, System.Windows.QueryContinueDragEventArgs e )
        {
            // Escape cancels the drag and clears the external-drag state so the next drag is
            // evaluated fresh.
            if( e.EscapePressed )
            {
                e.Action = System.Windows.DragAction.Cancel;
                ResetState();
                e.Handled = true;
            }
        }

        void Page_PreviewDrop( object sender, System.Windows.DragEventArgs e )
        {
			// Drops showing no effect are marked handled and otherwise ignored.
			if( e.Effects == DragDropEffects.None )
			{
				e.Handled = true;
				return;
			}

            if( m_bIsExternalDragging )
            {
				// As in StartExternalDragging, only the first path of the drop list is used.
				// Dropping a.mkv and b.mkv picks a.mkv.
				if( e.Data is System.Windows.DataObject && ((System.Windows.DataObject)e.Data).ContainsFileDropList() )
				{
					System.Collections.Specialized.StringCollection result = ((System.Windows.DataObject)e.Data).GetFileDropList();

					if( result.Count > 0 )
					{
						Uri sourceFilename = Pathes.NativePathToUri( result[ 0 ] );

						m_SourceFileName = sourceFilename;
						Wizard.NextPage();
					}
				}

                // Runs whether or not a file was found, ending the external drag after every drop.
                ResetState();
            }

            e.Handled = true;
        }

        void Page_MouseLeave( object sender, System.Windows.Input.MouseEventArgs e )
        {
			// Leaving the page with the left button up means no drag is in progress, so any stale
			// external-drag state is dropped.
			if( e.LeftButton == MouseButtonState.Released )
				ResetState();

        }

        void ResetState()
        {
            // Releases any mouse capture held by this application.
            System.Windows.Input.Mouse.Capture( null );

            m_bIsExternalDragging = false;
        }

		/// <summary>
		/// Accepts a drag only when its data is a DataObject with a non-empty file drop list whose
		/// first entry GuessCanHandleFile accepts as a movie. The other files in the list are not
		/// examined.
		/// </summary>
		private bool StartExternalDragging( System.Windows.DragEventArgs e )
		{
			if( e.Data is System.Windows.DataObject && ((System.Windows.DataObject)e.Data).ContainsFileDropList() )
			{
				System.Collections.Specialized.StringCollection result = ((System.Windows.DataObject)e.Data).GetFileDropList();

				if( result.Count > 0 )
				{
					Uri sourceFilename = Pathes.NativePathToUri( result[ 0 ] );

					if( MainWindow.Instance.GuessCanHandleFile( sourceFilename, new Filetypes[] { Filetypes.ftMovie } ) )
					{
						return true;
					}
				}
			}

			return false;
		}

		private void selectFolderInTreeview( string sLastFolder )
		{
			try
			{
				// The user's videos folder is passed as the second argument to
				// ConvertStringToFolderUri, together with the stored string.
				Uri folder = Peru.System.GetUserFilesFolder( Peru.System.UserFilesFolderTypes.VIDEOS );

				folder = MovieStudio.Classes.utils.ConvertStringToFolderUri( sLastFolder, folder, true, true, true );

				m_FolderTreeControl.SelectFolder( folder );
			}
			catch( Exception e )
			{
				// Failures are logged and swallowed, so a bad stored folder does not stop the page
				// from loading.
				log.Exception( e );
			}
		}

        void filelistbox_SelectionChanged( object sender, System.Windows.Controls.SelectionChangedEventArgs e )
        {
            // Only the first newly added item counts. Clearing the selection leaves no pending
            // file. The cast assumes every list item implements IUriBasedPreviewItem.
            if( e.AddedItems.Count > 0 )
            {
                IUriBasedPreviewItem item = (IUriBasedPreviewItem)e.AddedItems[ 0 ];

                m_SourceFileName = item.Uri;
            }
            else
                m_SourceFileName = null;
        }

		public override bool CanLeavePage( bool nextPage )
		{
            if( m_bInCanLeavePage )
                return false;
            m_bInCanLeavePage = true;
            // Copied on every call, including backward navigation, so the shared data always
            // reflects the list selection at the time of leaving.
            m_data.SourceFilename = m_SourceFileName;

            if( nextPage )
            {
			    if( m_data.SourceFilename == null )
			    {
                    string sCaption = Lang._( "MovieStudio.CutCommercials.SelectInputFilePage.NoFileSelected.Caption", "No valid input file selected" );
                    MessageDialog.Show(Lang._( "MovieStudio.CutCommercials.SelectInputFilePage.NoFileSelected.Message", "Please select a valid input file." ), sCaption, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    m_bInCanLeavePage = false;
                    return false;
			    }

			    // Skipped when the file already passed the check during this visit. checkVideo
			    // sets m_bVideoValid, which the next block reads.
			    if( !m_bVideoValid )
                    MainWindow.Instance.RunLongOperationWithEndlessProgress( new Action<ManualResetEvent>( checkVideo ), false );
            }

			if( nextPage && !m_bVideoValid )
			{
                string sCaption = Lang._( "MovieStudio.CutCommercials.SelectInputFilePage.VideoNotValid.Caption", "Video file could not be opened" );
                MessageDialog.Show(Lang._( "MovieStudio.CutCommercials.SelectInputFilePage.VideoNotValid.Message", "The selected video file could not be opened. Please select a different file." ), sCaption, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                m_bInCanLeavePage = false;
                return false;
			}
            m_bInCanLeavePage = false;
			// Backward navigation succeeds unless the call was re-entrant. Forward navigation
			// succeeds only with a file that opened without error.
			return !nextPage || m_bVideoValid;
		}

		/// <summary>
		/// Opens the file on the thread the progress operation uses and reads its properties. A
		/// clean open stores the duration and replaces the main window's settings with those
		/// computed for this one item. An error flag or any exception marks the video as invalid.
		/// </summary>
		private void checkVideo( ManualResetEvent abortSignal )
		{
			try
			{
				VideoPreviewItem item = new VideoPreviewItem( m_data.SourceFilename );
				item.EnsureItemInitializedNoProgress(); //shouldn't need long, we do it in a seperate thread

                // The Dolby message is shown only when the audio codec fails the trial check and
                // the file was not sent from the list.
                if( !utils.checkForDolbyInTrial( item.AudioCodecID ) && m_bDisplayDolbyWarning )
                    MainWindow.Instance.ShowDolbyTrialErrorDecoder();

				m_bVideoValid = !item.Error;
				if( m_bVideoValid )
                {
					m_data.SourceDuration = item.Duration;
                    MainWindow.Instance.Settings = MovieStudio.Classes.utils.GetOptimalSettings( new VideoPreviewItem[]{ item }, null );
				}
			}
			catch( Exception x )
			{
				log.Exception( x );
				m_bVideoValid = false;
			}
		}

        public override string HelpTopic
        {
            get
            {
                return m_sHelpTopic;
            }
        }

        public override void OnEnter( bool nextPage )
        {
            base.OnEnter( nextPage );

			m_bVideoValid = false;
            
            m_bDisplayDolbyWarning = true;
        }

        public override void OnEntered( bool nextPage )
        {
			// A file left in the shared data by an earlier visit becomes the pending selection,
			// and its parent folder is selected in the tree. The shared value is cleared until
			// CanLeavePage writes it again.
			if( m_data.SourceFilename != null )
			{
				m_SourceFileName = m_data.SourceFilename;
				m_data.SourceFilename = null;
				selectFolderInTreeview( m_SourceFileName.ParentFolderURI.ToString() );
			}
        }

		public override void OnLeave( bool nextPage )
		{
			base.OnLeave( nextPage );

			if( m_FolderTreeControl != null )
			{
				string sLastFolder = m_FolderTreeControl.GetSelectedFolder().ToString();
				MainWindow.Instance.StoreString( GlobalDefines.REG_LASTFOLDER_VIDEOITEMTREEVIEW_CUTCOMMERCIALS, sLastFolder );
			}

			// The Uri is saved before the list is cleared and written back afterwards, so
			// m_data.SourceFilename ends with the value it had before the clear.
			Uri uri = m_data.SourceFilename;
			if( m_FileListBox != null )
				m_FileListBox.ClearFileList();
			m_data.SourceFilename = uri;

            if( nextPage )
				log.Info( "SelectInputFilePage - file: " + m_data.SourceFilename );

			if( m_data.SourceFilename != null )
			{
				//We want the outputpage to display the default filename.
				string filename = m_data.SourceFilename.Filename;
				// Removes as many trailing characters as FileExtension has. If FileExtension is
				// ".mp4", "clip.mp4" becomes "clip" and then "clip_cut".
				string withoutExtension = filename.Substring( 0, filename.Length - m_data.SourceFilename.FileExtension.Length );
                withoutExtension += "_cut";
				m_outputPageData.Filename = withoutExtension;
			}
		}

        public override string WizardTitle
        {
            get
            {
                return Lang._( "MovieStudio.CutCommercial.SelectInputFilePage.Wizard.Title", "Select input file" );
            }
        }

        public override string WizardDescription
        {
            get
            {
                return Lang._( "MovieStudio.CutCommercial.SelectInputFilePage.Wizard.Description", "Please select the input file on which you want to cut the commercials." );
            }
        }
    }
}
