/*
 * Represents one item of a theme as an entry in a preview list. The constructor builds a search
 * string from the item and theme names, picks a PNG thumbnail next to the item's URI for non-audio
 * types, and queues a preview worker on the shared library resolver. The worker reports back
 * through updatePreviewAndLabels, which stores the image and names, and then through
 * finishedWorker, which clears the worker and flags an error if no image arrived. While the worker
 * reference is set the item counts as loading, and EnsureItemInitialized or
 * EnsureItemInitializedNoProgress can force that work to finish on demand. UpdateFilter decides
 * visibility from the item type, its position or subtitle kind, and the search caption.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;


using Ash = Ash_Lang2;
using MovieStudio.Interop.ThemeXml;


using Peru;

using Common;


namespace MovieStudio.Classes.AccordionItems
{
	public class ThemeSubPreviewItem : IThemeItemBasedPreviewItem
	{
		/// <summary>
		/// Set by updatePreviewAndLabels and null until then; finishedWorker treats a null image as
		/// an error, and Icon returns null for it.
		/// </summary>
		protected BitmapSourceSerializable m_previewImage;

		/// <summary>
		/// Pending preview worker; non-null means the item is still loading. It is cleared by
		/// finishedWorker or by the timeout in EnsureItemInitializedNoProgress, and it is excluded
		/// from serialization.
		/// </summary>
		[NonSerialized]
		protected ItemPreviewResolverWorker m_worker;

		protected bool m_bSelected;

		/// <summary>
		/// Set when the worker finished without an image or the forced wait timed out; nothing in
		/// this class resets it after construction.
		/// </summary>
		protected bool m_bError;

		protected ThemeItem m_ThemeItem;

		/// <summary>
		/// Result of the last UpdateFilter call, exposed as IsItemVisible; it starts true so an
		/// unfiltered item shows.
		/// </summary>
		protected bool m_bIsItemVisible;

		protected String m_sMainThemeName;

		protected String m_sThemeItemName;

		/// <summary>
		/// Lower-case item name, a space, then the lower-case theme name; this is what the filter
		/// caption is searched in.
		/// </summary>
		protected String m_sTextForSearch;

		#region public functions

		public ThemeSubPreviewItem(ThemeItem themeItem, ThemeXml mainThemeXml)
		{
			m_sTextForSearch = "";

			m_bIsItemVisible = true;

			m_bSelected = false;

			m_ThemeItem = themeItem;

			m_bError = false;

			m_sMainThemeName = mainThemeXml.DefaultText;
			m_sThemeItemName = m_ThemeItem.DefaultText;

			// Example: item "Fade" in theme "Winter" gives "fade winter". The later match uses
			// case-sensitive Contains, so letters in the caption can only match in lower case.
			m_sTextForSearch = m_sThemeItemName.ToLower() + " " + m_sMainThemeName.ToLower();

			// Audio items keep a null thumbnail URI. Every other type uses the URI fragment with
			// ".png" appended, combined with the item's parent folder URI.
			Peru.Uri URIFromThumb = null;
			if (m_ThemeItem.ThemeType != ThemeItem.ThemeTypeEnum.tt_backgroundmusic
				&& m_ThemeItem.ThemeType != ThemeItem.ThemeTypeEnum.tt_audioeffect)
			{
				string sThumbname = m_ThemeItem.ThemeItemURI.Fragment;
				URIFromThumb = new Peru.Uri(m_ThemeItem.ThemeItemURI.ParentFolderURI,
						new Peru.Uri(sThumbname + ".png"));
			}

			m_worker = new ThemePreviewItemWorker(this, URIFromThumb,
				m_ThemeItem.TextID, m_ThemeItem.DefaultText,
			mainThemeXml.TextID, mainThemeXml.DefaultText);

			// The worker is enqueued as a library job on the shared resolver; IsLoading stays true
			// until it calls finishedWorker.
			ItemPreviewResolver.InstanceLibrary.EnqueueItem(m_worker, ItemPreviewResolver.ItemTypes.rt_Library);

			firePropertyChanged("IsLoadingActive");
		}

		#endregion

		#region Properties and Overrides

		/// <summary>
		/// Also notifies SelectedOpacity, so a binding of that name re-evaluates when the selection
		/// changes.
		/// </summary>
		public bool Selected
		{
			get { return m_bSelected; }
			set
			{
				m_bSelected = value;
				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs("Selected"));
					PropertyChanged(this, new PropertyChangedEventArgs("SelectedOpacity"));
				}
			}
		}

		public bool IsBackgroundMusicItem
		{
			get { return m_ThemeItem.ThemeType == ThemeItem.ThemeTypeEnum.tt_backgroundmusic; }
		}


		public bool IsAudioEffectItem
		{
			get { return m_ThemeItem.ThemeType == ThemeItem.ThemeTypeEnum.tt_audioeffect; }
		}

		public bool IsAnyMusicTypeItem
		{
			get { return IsAudioEffectItem || IsBackgroundMusicItem; }
		}

		public bool Error
		{
			get { return m_bError; }
		}

		/// <summary>
		/// Marks the worker aborted and removes it from the resolver queue but leaves m_worker set,
		/// so IsLoading still reads true afterwards.
		/// </summary>
		public void CancelPendingThreads()
		{
			if (m_worker != null)
			{
				m_worker.Aborted = true;
				ItemPreviewResolver.InstanceLibrary.DequeueItem(m_worker);
			}
		}

		public bool IsLoading
		{
			// Stays true until finishedWorker, or a wait that timed out, clears the worker,
			// whether loading succeeded or not.
			get { return m_worker != null; }
		}

		/// <summary>
		/// Reflects whether the shared resolver is enabled, not whether this item's own worker is
		/// pending; IsLoading covers the latter.
		/// </summary>
		public bool IsLoadingActive
		{
			get { return ItemPreviewResolver.InstanceLibrary.IsEnabled; }
		}

		/// <summary>
		/// Runs the forced initialization inside the main window's endless-progress operation. It
		/// returns at once when no worker is pending.
		/// </summary>
		public void EnsureItemInitialized()
		{
			if (m_worker == null)
				return;

			MainWindow.Instance.RunLongOperationWithEndlessProgress(delegate (System.Threading.ManualResetEvent abortSignal)
			{
				EnsureItemInitializedNoProgress();
			}, false);

			// Pumps UI events with no time limit until m_worker is cleared.
			while (m_worker != null)
				((AshApplication)(System.Windows.Application.Current)).DoEvents();

		}

		/// <summary>
		/// If the worker can still be taken off the queue, it is run right here on the calling
		/// thread. Otherwise the method polls every 250 ms for finishedWorker to clear it, up to
		/// the timeout.
		/// </summary>
		public void EnsureItemInitializedNoProgress()
		{
			if (m_worker == null)
				return;

			if (!ItemPreviewResolver.InstanceLibrary.DequeueItem(m_worker))
			{
				int nLoops = 0;
				while (m_worker != null)
				{
					nLoops++;
					// 120 loops of 250 ms give up after about 30 seconds, flag an error and
					// clear m_worker, so the wait in EnsureItemInitialized ends too.
					if (nLoops > 120)
					{
						m_bError = true;
						m_worker = null;
						return;
					}

					if (m_worker != null && System.Windows.Application.Current != null)
						((AshApplication)(System.Windows.Application.Current)).DoEvents();

					System.Threading.Thread.Sleep(250);
				}
			}
			else
			{
				if (m_worker == null)
					return;

				if (m_worker is VideoPreviewItemWorker)
					((VideoPreviewItemWorker)m_worker).UsePriorityTesting = true;

				m_worker.doWork();
			}

			// After the inline run, UI events are pumped until the worker's callback clears
			// m_worker; with no current Application this loop is skipped.
			while (m_worker != null && System.Windows.Application.Current != null)
			{
				((AshApplication)(System.Windows.Application.Current)).DoEvents();
			}
		}

		/// <summary>
		/// Called when the worker ends. The error flag is decided from the image before the worker
		/// is cleared, then Error and IsLoading are both announced so the view leaves its loading
		/// state.
		/// </summary>
		internal void finishedWorker()
		{
			if (m_previewImage == null)
			{
				m_bError = true;
			}

			m_worker = null;

			firePropertyChanged("Error");
			firePropertyChanged("IsLoading");
		}

		/// <summary>
		/// Stores the rendered preview and replaces both names, then rebuilds the search text so
		/// later filtering matches the new names. The three notifications refresh the bound icon
		/// and labels.
		/// </summary>
		internal void updatePreviewAndLabels(BitmapSource preview, String sMainThemename, String sThemeItemName)
		{
			m_previewImage = new BitmapSourceSerializable(preview);

			m_sMainThemeName = sMainThemename;
			m_sThemeItemName = sThemeItemName;

			m_sTextForSearch = m_sThemeItemName.ToLower() + " " + m_sMainThemeName.ToLower();

			firePropertyChanged("Icon");
			firePropertyChanged("Label");
			firePropertyChanged("SubLabel");
		}

		public ImageSource Icon
		{
			get
			{
				if (m_previewImage == null)
					return null;
				return m_previewImage.Source;
			}
		}

		public string Label
		{
			get
			{
				// Background items show the theme name as the label and the item name as the sub-label.
				// Every other type packs both into a two-line label.
				if (m_ThemeItem.ThemeType == ThemeItem.ThemeTypeEnum.tt_background)
					return m_sMainThemeName;

				return m_sMainThemeName + "\n" + m_sThemeItemName;
			}
		}

		public string SubLabel
		{
			get
			{
				if (m_ThemeItem.ThemeType == ThemeItem.ThemeTypeEnum.tt_background)
					return m_sThemeItemName;

				return "";
			}
		}

		public double ImageWidth
		{
			get
			{
				return MainWindow.Instance.GetThemeSubListItemScaleValue();
			}
		}

		/// <summary>
		/// Height is always 1.2 times the width, and both come from the main window's current scale
		/// value; for example, 100 gives 100 by 120.
		/// </summary>
		public double ImageHeight
		{
			get
			{
				return MainWindow.Instance.GetThemeSubListItemScaleValue() * 1.2;
			}
		}

		/// <summary>
		/// Announces both dimensions so bindings re-read them from the main window after the list
		/// scale changes.
		/// </summary>
		public void RefreshSize()
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs("ImageWidth"));
				PropertyChanged(this, new PropertyChangedEventArgs("ImageHeight"));
			}
		}

		public void ReloadThumbnail()
		{ //not needed because image is static, use refresh size instead
			RefreshSize();
		}

		public ThemeItem Item
		{
			get { return m_ThemeItem; }
		}

		#endregion

		#region IPreviewItem Member

		internal void firePropertyChanged(string name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}

		public bool DoDisplayItemActionContainer
		{
			get { return false; }
		}

		public PreviewItemType getItemType
		{
			get { return PreviewItemType.pit_themesub; }
		}

		public void AddContextMenuEntry(MainCommands command)
		{
		}

		/// <summary>
		/// Visibility is decided in two stages: the item type picks which filter switch applies,
		/// and only an item that passes is then checked against the search caption. Example: a
		/// background at tp_begin uses the Intros switch and any other position uses the Credits
		/// switch; overlays and unknown types always pass the type stage.
		/// </summary>
		public void UpdateFilter(PreviewItemFilter filter)
		{
			switch (m_ThemeItem.ThemeType)
			{
				case ThemeItem.ThemeTypeEnum.tt_background:
					if (m_ThemeItem.ThemePosition == ThemeItem.ThemePositionEnum.tp_begin)
					{
						m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Intros];
					}
					else
					{
						m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Credits];
					}
					break;
				case ThemeItem.ThemeTypeEnum.tt_subtitle:
					if (m_ThemeItem.ThemeSubTitleType == ThemeItem.ThemeSubtitleTypeEnum.tst_FullScreen)
					{
						m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Fullscreen];
					}
					else
					{
						m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Subtitle];
					}
					break;
				case ThemeItem.ThemeTypeEnum.tt_overlay:
					m_bIsItemVisible = true;
					break;
				case ThemeItem.ThemeTypeEnum.tt_audioeffect:
					m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Audio_Effects];
					break;
				case ThemeItem.ThemeTypeEnum.tt_backgroundmusic:
					m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_Audio_Background];
					break;
				default:
					m_bIsItemVisible = true;
					break;
			}

			// An empty caption keeps the type result; a non-empty one must appear as a substring
			// of the lower-case search text.
			if (m_bIsItemVisible && filter.FilterCaption.Length > 0)
			{
				m_bIsItemVisible = m_sTextForSearch.Contains(filter.FilterCaption);
			}

			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs("IsItemVisible"));
		}

		public Visibility IsItemVisible
		{
			get
			{
				if (m_bIsItemVisible)
					return Visibility.Visible;

				return Visibility.Collapsed;
			}
		}

		#endregion

		#region INotifyPropertyChanged Member

		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		#endregion
	}
}
