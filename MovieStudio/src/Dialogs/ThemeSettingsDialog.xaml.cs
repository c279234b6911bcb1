/*
 * Edits an intro and an outro theme item while showing a live preview. executeDialog clones both
 * items, selects the intro or outro radio button, shows the window modally, then stops the timer
 * and preview. The caller reads the edited clones from StartThemeData and EndThemeData. Edits and
 * radio switches do not redraw at once: each restarts a 500 ms timer, so a burst of changes
 * produces one doUpdatePreview after the last one. A flag defers rebinding the text editor to the
 * newly selected item until that update runs.
 */
using System.Collections.Generic;
using Ash_Lang2.Interop;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MovieStudio.Interop.ItemData;
using MovieStudio.Controls;
using System;
using Common;
using MovieStudio.Classes;
using MovieStudio.Interfaces;

namespace MovieStudio.Dialogs
{
	/// <summary>
	/// Interaction logic for ThemeSettingsDialog.xaml
	/// </summary>
	public partial class ThemeSettingsDialog : BaseWindow, ItemEditControlListener
	{
		public ThemeSettingsDialog( string sHelpTopic )
		{
			InitializeComponent();

			// the size is set in a configuration file -> resizeable
			this.Resizable = true;
			this.ResizeBorderSize = 5;
            this.TopMovableArea = 95;

			this.HelpTopic = sHelpTopic;

			// set events
			this.Loaded += new RoutedEventHandler( ThemeSettingsDialog_Loaded );
			// create the "m_updatePreviewTimer"
			m_updatePreviewTimer = new DispatcherTimer( );
			m_updatePreviewTimer.Interval = TimeSpan.FromMilliseconds( 500 );
			m_updatePreviewTimer.IsEnabled = false;
			m_updatePreviewTimer.Tick += new EventHandler(m_updatePreviewTimer_Tick);

			// set the DataContext of the form
			DataContext = this;
		}
		
		/// <summary>
		/// Set on an intro/outro switch and cleared once the editor is rebound. While it is set,
		/// duration and item-change callbacks from the editor are ignored, so rebinding does not
		/// write back into the data.
		/// </summary>
		bool					m_bUpdateTimes = false;
		readonly DispatcherTimer m_updatePreviewTimer = null;
		
		void ThemeSettingsDialog_Loaded( object sender, RoutedEventArgs e )
		{
			this.ThemePreview.Init( MainWindow.Instance.GetPreviewSkinPathUri(),
									MainWindow.Instance.GetEffectsPrimaryFolder(), MainWindow.Instance.GetEffectsSecondaryFolder(),
									null, false );
			ThemePreview.LoopContent = true;
			
			title.Data.Title = Lang._("MovieStudio.CreateMovie.SelectThemePage.MoreSettings", "More settings");
			title.Data.DisplayDescription = true;
            title.Data.Description = Lang._("MovieStudio.ThemeSettingsDialog.header.Description", "Set text and style the intro and credits.");
		}
		void m_updatePreviewTimer_Tick( object sender, EventArgs e )
		{
			m_updatePreviewTimer.Stop();
			doUpdatePreview( );
		}
		
		/// <summary>
		/// Plays a clone of the selected item from time 0, with a duration of at least one second.
		/// Playback resumes at the current position unless that position is within the last second.
		/// For example, with a 5 s item a position of 4.5 s (&gt; 4) restarts at 0, while 3 s
		/// continues.
		/// </summary>
		void doUpdatePreview( )
		{
			if ( StartThemeData == null ||
				 EndThemeData == null )
			{
				// With either item missing, the preview is stopped instead of played.
				this.ThemePreview.Stop();
				return;
			}

			ThemeItemData currentData = IntroRadioButton.IsChecked == true ? StartThemeData : EndThemeData;
			if ( m_bUpdateTimes )
			{
				ThemeItemDataBackgroundWithText asWithTextData = currentData as ThemeItemDataBackgroundWithText;
				if ( asWithTextData != null )
				{
					TextItemEditControl.SetItemDataAndListener( asWithTextData, this );
					TextItemEditControl.Init( asWithTextData.Duration );
				}
				m_bUpdateTimes = false;
			}

			double fPlayTime = this.ThemePreview.GetPlayTime( );
			ThemePreview.SetDisplayAspect(MainWindow.Instance.Settings.Is169);

			// Playing a clone lets StartTime be reset and Duration be clamped without altering the
			// item being edited.
			ThemeItemDataBackground previewData = (ThemeItemDataBackground)currentData.Clone( false );
			previewData.StartTime = 0;
			previewData.Duration = Math.Max( 1, previewData.Duration );

			// check if we need to reset the play time
			if ( fPlayTime > previewData.Duration - 1 )
			{
				fPlayTime = 0;
			}

			this.ThemePreview.PlayItemDatas( new List<ItemData>( ) { previewData }, fPlayTime );
		}

		/// <summary>
		/// Stopping and then starting restarts the full interval, which gives the debounce.
		/// </summary>
		void triggerPreviewUpdate( bool bUpdateTimes )
		{
			if ( bUpdateTimes )
				m_bUpdateTimes = true;
			
			if ( m_updatePreviewTimer != null )
			{
				m_updatePreviewTimer.Stop();
				m_updatePreviewTimer.Start();
			}
		}

		internal void Abort()
		{
			if ( m_updatePreviewTimer != null )
				m_updatePreviewTimer.Stop();
			ThemePreview.Stop();
		}

		protected override void OnStateChanged( EventArgs e )
		{
			// NOTE: the following preview update is necessary because the initialization logic for the different style
			//       editors is done in the "StateChanged" triggered by WPF on mouse double click.
			base.OnStateChanged( e );
			{
				// Each state change creates a one-shot 250 ms timer that stops itself before
				// refreshing the preview.
				DispatcherTimer timer = new DispatcherTimer( );
				timer.Interval = TimeSpan.FromMilliseconds( 250 );
				timer.Tick += (sender, args) =>
				{
					DispatcherTimer senderTimer= sender as DispatcherTimer;
					if ( senderTimer != null )
						senderTimer.Stop( );
					doUpdatePreview( );
				};
				timer.Start( );
			}
		}
		
		public override bool HandleShowModal()
		{
			// Direct modal display is blocked; executeDialog is the entry point because it
			// prepares the cloned items first.
			throw new NotImplementedException( "use \"executeDialog\" instead" );
		}
		
		public bool ShowDialog()
		{
			throw new NotImplementedException( "use \"executeDialog\" instead" );
		}

		public ThemeItemData StartThemeData { get; protected set; }
		public ThemeItemData EndThemeData { get; protected set; }

		/// <summary>
		/// Returns false without showing anything when either item is null, and returns true only
		/// when DialogResult is true. The passed items are cloned, so the caller must read the
		/// edited results from the properties.
		/// </summary>
		public bool executeDialog(Window parent, ThemeItemData startItem, ThemeItemData endItem, bool bShowOutro)
		{
			if (startItem == null ||
				endItem == null)
				return false;

			StartThemeData = (ThemeItemData)startItem.Clone( false );
			EndThemeData = (ThemeItemData)endItem.Clone( false );

			if ( bShowOutro )
				OutroRadioButton.IsChecked = true;
			else
				IntroRadioButton.IsChecked = true;

			ShowModal( parent );

			Abort( );
            return this.DialogResult == true;
        }

		void switchIntroOutro( object sender, RoutedEventArgs e )
		{
			triggerPreviewUpdate( true );
		}

		void TextItemEditControl_OnDurationChanged( object sender, double fNewDuration )
		{
			if ( m_bUpdateTimes )
				return;

			( IntroRadioButton.IsChecked == true ? StartThemeData : EndThemeData ).Duration = Math.Max( GlobalDefines.MinItemLength, fNewDuration );
			triggerPreviewUpdate( false );
		}

		public void EndEdit(bool bEditOk)
		{
		}

		public void ItemChanged(bool bForceNewItemDatas)
		{
			// Ignored while a rebind is pending, since that rebind already triggers its own
			// update.
			if ( !m_bUpdateTimes )
				triggerPreviewUpdate( false );
		}
	}
}
