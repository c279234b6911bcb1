/*
 * Fills an accordion list box with preview items for themes, effects and overlays, and lets the
 * user drag those items out or double-click them to send them on. A folder parser reports each
 * definition through the listener methods AddThemeXmlbasedItem, AddEffectXmlbasedItem,
 * AddOverlaybasedItem and OnParserCompleted. Each call prepares its data on the calling thread and
 * posts the list change through the list box's Dispatcher at Background priority. The theme-name
 * table is shared with the parser's thread under a lock. Mouse handlers form a small drag state
 * machine, selection is kept in step both ways between list box and items, and EffectPreviewItem
 * and FileExtensionDirParser supply one item type and one parser variant.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Ash_Lang2;
using Common.Logging.Classes;
using MovieStudio.Classes.AccordionListbox;
using MovieStudio.Classes.TransferItems;
using MovieStudio.TimelinePanel.Events;
using Peru;
using MovieStudio.Interop;
using EffectXml = MovieStudio.Interop.EffectXml;
using ThemeXml = MovieStudio.Interop.ThemeXml;
using Uri = Peru.Uri;

namespace MovieStudio.Classes.AccordionItems
{
    /// <summary>
    /// Acts as the parser's listener and holds event subscriptions on the supplied list box from
    /// construction until DisposeInstance removes them.
    /// </summary>
    public class DragDropThemesListBox : IMixedThemeEffectOverlayParserListener, IDisposable
	{
		/// <summary>
		/// Localisation keys and default texts for one theme and its sub-items; both lists get one
		/// entry per non-null theme item, so they always have the same length.
		/// </summary>
		private struct ThemeXmlName
		{
			public string sID;

			public string sText;

			public List<string> aThemeItemIDs;

			public List<string> aThemeItemTexts;
		}

		public delegate void OnListFilledHandler();

		protected AccordionListbox.AccordionListbox m_ThemeItemListBox;

		/// <summary>
		/// Keyed by the theme URI string; written in AddThemeXmlbasedItem, read in
		/// GetThemeDisplayNameFromThemeItemUri and emptied by ClearFileList.
		/// </summary>
		private Dictionary<string, ThemeXmlName> m_ThemeNames = new Dictionary<string, ThemeXmlName>();

		/// <summary>
		/// Bound as the list box's ItemsSource; set to null in DisposeInstance, which is why the
		/// dispatched add actions test it for null.
		/// </summary>
		private ObservableCollection<IPreviewItem> ThemeListBoxItems;

		private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

		/// <summary>
		/// Set only when the left button goes down on an item with content; PreviewMouseMove needs
		/// it before a drag can start.
		/// </summary>
		private bool m_bIsMouseDown;

		private IPreviewItem m_DraggedObject;

		/// <summary>
		/// True while DoDragDrop runs, so mouse moves during the drag do not start a second one.
		/// </summary>
		private bool m_bIsDragging;

		/// <summary>
		/// Press position relative to the list box, used to measure how far the pointer has moved
		/// toward the drag threshold.
		/// </summary>
		private Point m_ptEventStartPosition;

		/// <summary>
		/// Holds the selected, unselected and double-click handlers at indexes 0, 1 and 2, so
		/// DisposeInstance removes the same delegate instances it added.
		/// </summary>
		private List<RoutedEventHandler> m_aListDelegates;

		private IMultipleFolderDirParser m_MultipleFolderDirParser;

		private Filetypes[] m_AllowedFiletypes;

		private ThemeTypes m_AllowedThemetypes;

		/// <summary>
		/// Filter caption reapplied by DoManualFilter after parsing completes and on
		/// ForceSetFilter.
		/// </summary>
		private string m_sInitialFilter;

		private bool m_bDisposed;

		public event ItemTransferHandler OnSendingItem;

		public event OnListFilledHandler OnFileListFilled;

		/// <summary>
		/// The list box is used at once and must not be null; the parser may be null, and then the
		/// parsing methods do nothing.
		/// </summary>
		public DragDropThemesListBox(AccordionListbox.AccordionListbox listBox, IMultipleFolderDirParser parser, ThemeTypes allowedThemetype)
		{
			m_sInitialFilter = "";
			m_aListDelegates = new List<RoutedEventHandler>();
			ThemeListBoxItems = new ObservableCollection<IPreviewItem>();
			m_MultipleFolderDirParser = parser;
			if (m_MultipleFolderDirParser != null)
			{
				m_MultipleFolderDirParser.SetListener(this);
			}
			m_AllowedFiletypes = new Filetypes[3]
			{
				Filetypes.ftMovie,
				Filetypes.ftAudio,
				Filetypes.ftPicture
			};
			m_AllowedThemetypes = allowedThemetype;
			m_bIsDragging = false;
			m_ThemeItemListBox = listBox;
			m_ThemeItemListBox.ItemsSource = ThemeListBoxItems;
			m_ThemeItemListBox.PreviewMouseMove += m_ListBox_PreviewMouseMove;
			m_ThemeItemListBox.PreviewMouseLeftButtonDown += m_ListBox_PreviewMouseLeftButtonDown;
			m_ThemeItemListBox.PreviewMouseLeftButtonUp += m_ListBox_PreviewMouseLeftButtonUp;
			m_ThemeItemListBox.PreviewQueryContinueDrag += m_ListBox_PreviewQueryContinueDrag;
			m_ThemeItemListBox.PreviewDragEnter += m_ListBox_PreviewDragEnter;
			m_ThemeItemListBox.PreviewDragLeave += m_ListBox_PreviewDragLeave;
			m_aListDelegates.Add(ListBoxItemSelected);
			m_aListDelegates.Add(ListBoxItemUnSelected);
			m_aListDelegates.Add(ListBoxItemDoubleClicked);
			// Registered with handledEventsToo set to true, so selection and double-click still
			// reach these handlers when a child element already marked the routed event handled.
			m_ThemeItemListBox.AddHandler(ListBoxItem.SelectedEvent, m_aListDelegates[0], true);
			m_ThemeItemListBox.AddHandler(ListBoxItem.UnselectedEvent, m_aListDelegates[1], true);
			m_ThemeItemListBox.AddHandler(Control.MouseDoubleClickEvent, m_aListDelegates[2], true);
			m_ThemeItemListBox.OnItemTransfer += m_ListBox_OnItemTransfer;
		}

		~DragDropThemesListBox()
		{
			Dispose();
		}

		/// <summary>
		/// Turns a list item's content into a TransferObject and raises OnSendingItem. Nothing
		/// happens without subscribers, when the sender is not a ListBoxItem, or when its content
		/// is not a preview item. A failed Dolby trial check only shows an error; the transfer
		/// still goes ahead.
		/// </summary>
		private void m_ListBox_OnItemTransfer(object sender)
		{
			log.Info("DragDropThemesListBox - prepare item trasfer");
			if (this.OnSendingItem != null)
			{
				ListBoxItem listBoxItem = sender as ListBoxItem;
				if (listBoxItem != null)
				{
					IPreviewItem previewItem = listBoxItem.Content as IPreviewItem;
					if (previewItem != null)
					{
						if (!TransferObjectFactory.checkPreviewItemForDolbyInTrial(previewItem))
						{
							MainWindow.Instance.ShowDolbyTrialErrorDecoder();
						}
						TransferObject transferObject = TransferObjectFactory.createFromPreviewItem(this, previewItem);
						if (transferObject != null)
						{
							this.OnSendingItem(transferObject);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the drag state machine to idle; called on button-up, on Escape and after
		/// DoDragDrop returns.
		/// </summary>
		private void ResetState()
		{
			m_bIsMouseDown = false;
			m_DraggedObject = null;
			m_bIsDragging = false;
		}

		private void DeinitializeAdorners()
		{
		}

		/// <summary>
		/// Marking drag-leave handled stops it from routing on to the list box's children.
		/// </summary>
		private void m_ListBox_PreviewDragLeave(object sender, DragEventArgs e)
		{
			e.Handled = true;
		}

		/// <summary>
		/// Marking drag-enter handled stops it from routing on to the list box's children.
		/// </summary>
		private void m_ListBox_PreviewDragEnter(object sender, DragEventArgs e)
		{
			e.Handled = true;
		}

		/// <summary>
		/// Escape cancels the running drag and clears the press state so the next press starts
		/// fresh.
		/// </summary>
		private void m_ListBox_PreviewQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
		{
			if (e.EscapePressed)
			{
				e.Action = DragAction.Cancel;
				ResetState();
				DeinitializeAdorners();
				e.Handled = true;
			}
		}

		private void m_ListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			ResetState();
		}

		/// <summary>
		/// Hit-tests at the press point and walks up to the owning ListBoxItem, so a press on an
		/// image or text inside an item still finds it. A press on empty space leaves
		/// m_DraggedObject null and no drag can start.
		/// </summary>
		private void m_ListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (sender is ListBox && m_ThemeItemListBox != null)
			{
				m_DraggedObject = null;
				Point position = e.GetPosition((ListBox)sender);
				HitTestResult hitTestResult = VisualTreeHelper.HitTest(m_ThemeItemListBox, position);
				if (hitTestResult != null)
				{
					ListBoxItem listBoxItem = utils.FindParentItem<ListBoxItem>(hitTestResult.VisualHit, m_ThemeItemListBox);
					if (listBoxItem != null)
					{
						IPreviewItem previewItem = (IPreviewItem)listBoxItem.Content;
						if (previewItem != null)
						{
							m_bIsMouseDown = true;
							m_DraggedObject = previewItem;
							m_ptEventStartPosition = position;
						}
					}
				}
			}
		}

		/// <summary>
		/// Starts a drag once the pointer moves farther than the system minimum on either axis;
		/// with a 4-pixel minimum, a press at (10,10) followed by a move to (15,10) gives 5 &gt; 4
		/// and starts it.
		/// </summary>
		private void m_ListBox_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (sender is ListBox && m_bIsMouseDown && m_DraggedObject != null)
			{
				Point position = e.GetPosition((ListBox)sender);
				if (!m_bIsDragging && (Math.Abs(position.X - m_ptEventStartPosition.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(position.Y - m_ptEventStartPosition.Y) > SystemParameters.MinimumVerticalDragDistance))
				{
					DragStarted();
				}
			}
		}

		/// <summary>
		/// DoDragDrop blocks until the drop ends or is cancelled, so the ResetState after it runs
		/// once the drag is over. Exceptions from the drag are logged, not rethrown. If no
		/// TransferObject can be made, no drag starts and the press state stays until button-up.
		/// </summary>
		private void DragStarted()
		{
			TransferObject transferObject = TransferObjectFactory.createFromPreviewItem(this, m_DraggedObject);
			if (transferObject != null)
			{
				m_bIsDragging = true;
				// The payload is stored under TransferObject.DraggingId, the format key that drop
				// targets look up.
				DataObject dataObject = new DataObject(TransferObject.DraggingId, transferObject);
				try
				{
					DragDrop.DoDragDrop(m_ThemeItemListBox, dataObject, DragDropEffects.Copy);
				}
				catch (Exception e)
				{
					log.Exception(e);
				}
				ResetState();
			}
		}

		/// <summary>
		/// Pushes an item's Selected change into the list box; ListBoxItemSelected and
		/// ListBoxItemUnSelected push the other way. In multiple or extended mode the item is added
		/// to or removed from SelectedItems; in single mode it is assigned as SelectedItem.
		/// </summary>
		private void previewItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName.Equals("Selected") && m_ThemeItemListBox != null)
			{
				IPreviewItem previewItem = sender as IPreviewItem;
				if (m_ThemeItemListBox.SelectionMode != SelectionMode.Single)
				{
					if (previewItem.Selected)
					{
						m_ThemeItemListBox.SelectedItems.Add(previewItem);
					}
					else
					{
						m_ThemeItemListBox.SelectedItems.Remove(previewItem);
					}
				}
				else
				{
					m_ThemeItemListBox.SelectedItem = previewItem;
				}
			}
		}

		private void ListBoxItemSelected(object sender, RoutedEventArgs e)
		{
			// OriginalSource is the ListBoxItem that raised the event, because the handler sits on
			// the list box rather than on each item.
			ListBoxItem listBoxItem = e.OriginalSource as ListBoxItem;
			if (listBoxItem != null)
			{
				IPreviewItem previewItem = listBoxItem.Content as IPreviewItem;
				if (previewItem != null)
				{
					previewItem.Selected = true;
				}
			}
		}

		private void ListBoxItemUnSelected(object sender, RoutedEventArgs e)
		{
			ListBoxItem listBoxItem = e.OriginalSource as ListBoxItem;
			if (listBoxItem != null)
			{
				IPreviewItem previewItem = listBoxItem.Content as IPreviewItem;
				if (previewItem != null)
				{
					previewItem.Selected = false;
				}
			}
		}

		private void ListBoxItemDoubleClicked(object sender, RoutedEventArgs e)
		{
			// Walks up from the clicked element to its ListBoxItem and hands it to the same
			// transfer path as the list box's own OnItemTransfer event.
			m_ListBox_OnItemTransfer(utils.FindParentItem<ListBoxItem>(e.OriginalSource, m_ThemeItemListBox));
		}

		private void SelectItem(int nIndex, bool bEnsureItemVisible)
		{
			// Clearing the selection first when the index is already selected forces a real
			// selection change, so Selected events fire again.
			if (m_ThemeItemListBox.SelectedIndex == nIndex && nIndex >= 0)
			{
				m_ThemeItemListBox.SelectedIndex = -1;
			}
			m_ThemeItemListBox.SelectedIndex = nIndex;
			if (m_ThemeItemListBox.SelectedItem != null)
			{
				// ScrollIntoView runs through synchronous Invoke, and only when the index produced
				// a selected item.
				m_ThemeItemListBox.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
				{
					m_ThemeItemListBox.ScrollIntoView(m_ThemeItemListBox.SelectedItem);
				}));
			}
		}

		public void OnFilterChanged(object sender, FilterChangedEventArgs e)
		{
			// Runs later on the UI thread at Background priority. The caption is lowercased in
			// place before use, so "Fade" becomes "fade" and matches the lowercased search labels
			// the items keep.
			m_ThemeItemListBox.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action<PreviewItemFilter>(delegate(PreviewItemFilter filter)
			{
				filter.FilterCaption = filter.FilterCaption.ToLower();
				foreach (IPreviewItem ThemeListBoxItem in ThemeListBoxItems)
				{
					ThemeListBoxItem.UpdateFilter(filter);
				}
			}), e.ItemFilter);
		}

		public void ForceSetFilter(string sFilter)
		{
			// Storing the caption means it is also reapplied when OnParserCompleted runs.
			m_sInitialFilter = sFilter;
			DoManualFilter();
		}

		public string GetThemeDisplayNameFromThemeItemUri(Uri ThemeItemUri)
		{
			// Cuts the URI at its last '#': the part before it keys m_ThemeNames and the fragment
			// is parsed as the sub-item index. An index that fails to parse or is out of range
			// becomes 0; with three items, index 5 falls back to 0. A URI with no '#' makes
			// Substring throw, which is logged, and an empty string is returned, as for an unknown
			// theme.
			try
			{
				string uriString = ThemeItemUri.ToString();
				uriString = uriString.Substring(0, uriString.LastIndexOf("#"));
				int.TryParse(ThemeItemUri.Fragment, out int result);
				// The parser's worker thread writes m_ThemeNames, so it is read under its lock.
				lock (m_ThemeNames)
				{
					if (m_ThemeNames.ContainsKey(uriString))
					{
						if (result < 0 || result >= m_ThemeNames[uriString].aThemeItemIDs.Count)
						{
							result = 0;
						}
						string localString = AshLangManager.GetLocalString(m_ThemeNames[uriString].sID, m_ThemeNames[uriString].sText);
						string localString2 = AshLangManager.GetLocalString(m_ThemeNames[uriString].aThemeItemIDs[result], m_ThemeNames[uriString].aThemeItemTexts[result]);
						// The result has the form "<theme name> - <item name>", with both parts
						// localised.
						return localString + " - " + localString2;
					}
				}
			}
			catch (Exception e)
			{
				log.Exception(e);
			}
			return "";
		}

		public void addUriPair(Uri primaryUri, Uri secondaryUri, ThemesEffectsOverlayParser.ParserType type)
		{
			// Queues a URI pair on the parser; without a parser this does nothing.
			if (m_MultipleFolderDirParser != null)
			{
				m_MultipleFolderDirParser.addUriPair(primaryUri, secondaryUri, type);
			}
		}

		public void StartParsing()
		{
			// Starts the parser, whose results come back through the Add... callbacks and
			// OnParserCompleted.
			if (m_MultipleFolderDirParser != null)
			{
				m_MultipleFolderDirParser.Start();
			}
		}

		protected void ListBoxInitInitial()
		{
			if (m_MultipleFolderDirParser != null)
			{
				m_MultipleFolderDirParser.ParserInitInitial();
			}
		}

		public void ClearFileList()
		{
			// Emptying the name table as well means display names of themes parsed before this
			// call come back empty afterwards.
			ThemeListBoxItems.Clear();
			m_ThemeNames.Clear();
		}

		public bool GuessCanHandleFile(Uri uri)
		{
			// Only movie, audio and picture files are offered to the main window's check.
			return MainWindow.Instance.GuessCanHandleFile(uri, m_AllowedFiletypes);
		}

		public bool CanHandleThemetype(ThemeXml.ThemeItem.ThemeTypeEnum themeType)
		{
			// Background music and audio effects both map to the audio flag, and any unlisted type
			// is rejected. With allowed = tt_Audio | tt_sticker, backgroundmusic, audioeffect and
			// sticker items pass and subtitle items fail.
			switch (themeType)
			{
			case ThemeXml.ThemeItem.ThemeTypeEnum.tt_background:
				// A theme type is accepted when masking the allowed types with its flag leaves a
				// value above zero.
				return (m_AllowedThemetypes & ThemeTypes.tt_IntrosCredits) > 0;
			case ThemeXml.ThemeItem.ThemeTypeEnum.tt_subtitle:
				return (m_AllowedThemetypes & ThemeTypes.tt_TextOverlay) > 0;
			case ThemeXml.ThemeItem.ThemeTypeEnum.tt_backgroundmusic:
				return (m_AllowedThemetypes & ThemeTypes.tt_Audio) > 0;
			case ThemeXml.ThemeItem.ThemeTypeEnum.tt_overlay:
				return (m_AllowedThemetypes & ThemeTypes.tt_overlay) > 0;
			case ThemeXml.ThemeItem.ThemeTypeEnum.tt_audioeffect:
				return (m_AllowedThemetypes & ThemeTypes.tt_Audio) > 0;
			case ThemeXml.ThemeItem.ThemeTypeEnum.tt_sticker:
				return (m_AllowedThemetypes & ThemeTypes.tt_sticker) > 0;
			default:
				return false;
			}
		}

		public void AddEffectXmlbasedItem(EffectXml.EffectXml xml, BackgroundWorker w)
		{
			try
			{
				// The preview item is built on the calling thread; only adding it to the
				// collection is posted to the UI thread.
				IEffectXmlBasedPreviewItem effectXmlBasedPreviewItem = createEffectXmlBasedPreviewItem(xml);
				if (w.CancellationPending)
				{
					return;
				}
				m_ThemeItemListBox.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
				{
					// Checked again inside the posted action, because disposal or cancellation can
					// happen between posting and running.
					if (!m_bDisposed && ThemeListBoxItems != null && !w.CancellationPending && effectXmlBasedPreviewItem != null)
					{
						effectXmlBasedPreviewItem.PropertyChanged += previewItem_PropertyChanged;
						ThemeListBoxItems.Add(effectXmlBasedPreviewItem);
						// A count of one means this is the first item, so the list starts with a
						// selection.
						if (m_ThemeItemListBox.Items.Count == 1)
						{
							SelectItem(0, bEnsureItemVisible: true);
						}
					}
				}));
			}
			catch (Exception e)
			{
				log.Exception(e);
			}
		}

		/// <summary>
		/// Works in three passes: collect the indexes of items this list accepts, record name keys
		/// for display names, then on the UI thread build one preview item per accepted index. A
		/// theme with no accepted items is skipped entirely and gets no name entry.
		/// </summary>
		public void AddThemeXmlbasedItem(ThemeXml.ThemeXml xml, BackgroundWorker w)
		{
			try
			{
				if (w.CancellationPending)
				{
					return;
				}
				List<int> list = new List<int>();
				for (int i = 0; i < xml.ThemeItemCount; i++)
				{
					ThemeXml.ThemeItem themeItem = xml.GetThemeItem(i);
					if (themeItem != null)
					{
						ThemeXml.ThemeItem.ThemeTypeEnum themeType = themeItem.ThemeType;
						if (CanHandleThemetype(themeType))
						{
							list.Add(i);
						}
					}
				}
				if (list.Count < 1)
				{
					return;
				}
				ThemeXmlName value = default(ThemeXmlName);
				value.sID = xml.TextID;
				value.sText = xml.DefaultText;
				// Names are recorded for every item, not just the accepted ones, so a fragment
				// index refers to the theme's full item list.
				value.aThemeItemIDs = new List<string>(xml.ThemeItemCount);
				value.aThemeItemTexts = new List<string>(xml.ThemeItemCount);
				for (int j = 0; j < xml.ThemeItemCount; j++)
				{
					ThemeXml.ThemeItem themeItem2 = xml.GetThemeItem(j);
					if (themeItem2 != null)
					{
						value.aThemeItemIDs.Add(themeItem2.TextID);
						value.aThemeItemTexts.Add(themeItem2.DefaultText);
						// Items are disposed here only when the theme does not dispose them
						// itself; the UI-thread pass fetches them again by index through
						// GetThemeItem.
						if (!xml.IsDisposingThemeItems)
						{
							themeItem2.Dispose();
						}
					}
				}
				try
				{
					lock (m_ThemeNames)
					{
						// Assigning through the indexer replaces an earlier entry for the same
						// theme URI instead of throwing on the duplicate key.
						m_ThemeNames[xml.ThemeURI.ToString()] = value;
					}
				}
				catch (Exception e)
				{
					log.Exception(e);
				}
				if (w.CancellationPending)
				{
					return;
				}
				try
				{
					m_ThemeItemListBox.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
					{
						for (int k = 0; k < list.Count; k++)
						{
							int index = list[k];
							ThemeXml.ThemeItem subThemeItem = xml.GetThemeItem(index);
							IThemeItemBasedPreviewItem themeItemBasedPreviewItem = createThemeBasedPreviewItem(subThemeItem, xml);
							if (themeItemBasedPreviewItem == null)
							{
								// An item whose preview could not be created is skipped, so one
								// failure does not stop the remaining items.
								continue;
							}
							themeItemBasedPreviewItem.PropertyChanged += previewItem_PropertyChanged;
							ObservableCollection<IPreviewItem> themeListBoxItems = ThemeListBoxItems;
							if (themeListBoxItems != null)
							{
								themeListBoxItems.Add(themeItemBasedPreviewItem);
								if (m_ThemeItemListBox.Items.Count == 1)
								{
									SelectItem(0, bEnsureItemVisible: true);
								}
							}
						}
					}));
				}
				catch (Exception e2)
				{
					log.Exception(e2);
				}
			}
			catch (Exception e3)
			{
				log.Exception(e3);
			}
		}

		/// <summary>
		/// Unlike the effect path, the preview item is created inside the UI-thread action, and no
		/// worker is involved to check for cancellation.
		/// </summary>
		public void AddOverlaybasedItem(OverlayPreviewItem.OverlayType type)
		{
			try
			{
				m_ThemeItemListBox.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
				{
					if (m_bDisposed || ThemeListBoxItems == null)
					{
						return;
					}
					OverlayPreviewItem overlayPreviewItem = createOverlayPreviewItem(type);
					if (overlayPreviewItem == null)
					{
						return;
					}
					overlayPreviewItem.PropertyChanged += previewItem_PropertyChanged;
					ThemeListBoxItems.Add(overlayPreviewItem);
					if (m_ThemeItemListBox.Items.Count == 1)
					{
						SelectItem(0, bEnsureItemVisible: true);
					}
				}));
			}
			catch (Exception e)
			{
				log.Exception(e);
			}
		}

		/// <summary>
		/// Chooses the preview type by item type: audio effect, background music, overlay or
		/// sticker (both use the animation-overlay type), and otherwise the generic sub-item type.
		/// Each is built by reflection with (item, theme) arguments. A throwing constructor, or a
		/// result not implementing the interface, gives null.
		/// </summary>
		private IThemeItemBasedPreviewItem createThemeBasedPreviewItem(ThemeXml.ThemeItem subThemeItem, ThemeXml.ThemeXml mainThemeXml)
		{
			object obj = null;
			try
			{
				obj = ((subThemeItem.ThemeType == ThemeXml.ThemeItem.ThemeTypeEnum.tt_audioeffect)
					? Activator.CreateInstance(GlobalDefines.PREVIEWITEMTYPE_THEMEAUDIOEFFECTITEM, subThemeItem, mainThemeXml)
					: ((subThemeItem.ThemeType == ThemeXml.ThemeItem.ThemeTypeEnum.tt_backgroundmusic)
						? Activator.CreateInstance(GlobalDefines.PREVIEWITEMTYPE_THEMEAUDIOBACKGROUNDITEM, subThemeItem, mainThemeXml)
						: ((subThemeItem.ThemeType == ThemeXml.ThemeItem.ThemeTypeEnum.tt_overlay || subThemeItem.ThemeType == ThemeXml.ThemeItem.ThemeTypeEnum.tt_sticker)
							? Activator.CreateInstance(GlobalDefines.PREVIEWITEMTYPE_THEMEANIMATIONOVERLAYITEM, subThemeItem, mainThemeXml)
							: Activator.CreateInstance(GlobalDefines.PREVIEWITEMTYPE_THEMESUBITEM, subThemeItem, mainThemeXml))));
			}
			catch (Exception e)
			{
				log.Exception(e);
				obj = null;
			}
			return obj as IThemeItemBasedPreviewItem;
		}

		/// <summary>
		/// Transitions always become effect items. Other effects become overlay items only when the
		/// allowed mask equals exactly tt_TextOverlay or tt_IntrosCredits, and video effects
		/// otherwise; it is an equality test, so a mask of tt_TextOverlay | tt_Audio picks the
		/// video-effect type.
		/// </summary>
		private IEffectXmlBasedPreviewItem createEffectXmlBasedPreviewItem(EffectXml.EffectXml xml)
		{
			object obj = null;
			try
			{
				if (xml.GetEffectType == EffectXml.EffectXml.EffectType.et_transition)
				{
					obj = Activator.CreateInstance(GlobalDefines.PREVIEWITEMTYPE_EFFECT, xml);
				}
				else if (m_AllowedThemetypes == ThemeTypes.tt_TextOverlay)
				{
					obj = Activator.CreateInstance(GlobalDefines.PREVIEWITEMTYPE_OVERLAY, xml);
				}
				else if (m_AllowedThemetypes == ThemeTypes.tt_IntrosCredits)
				{
					obj = Activator.CreateInstance(GlobalDefines.PREVIEWITEMTYPE_OVERLAY, xml);
				}
				else
				{
					obj = Activator.CreateInstance(GlobalDefines.PREVIEWITEMTYPE_VIDEOEFFECT, xml);
				}
			}
			catch (Exception e)
			{
				xml.GetDefaultText();
				xml.GetEffectUri();
				log.Exception(e);
				obj = null;
			}
			return obj as IEffectXmlBasedPreviewItem;
		}

		/// <summary>
		/// Builds an overlay preview item by reflection from the overlay type; failure is logged
		/// and returns null.
		/// </summary>
		private OverlayPreviewItem createOverlayPreviewItem(OverlayPreviewItem.OverlayType type)
		{
			object obj = null;
			try
			{
				obj = Activator.CreateInstance(GlobalDefines.PREVIEWITEMTYPE_OVERLAY, type);
			}
			catch (Exception e)
			{
				log.Exception(e);
				obj = null;
			}
			return obj as OverlayPreviewItem;
		}

		/// <summary>
		/// Reapplies the stored filter to the filled list, then raises OnFileListFilled; the filter
		/// itself is posted to the dispatcher, so it may run after the subscribers.
		/// </summary>
		public void OnParserCompleted()
		{
			DoManualFilter();
			this.OnFileListFilled?.Invoke();
		}

		private void DoManualFilter()
		{
			PreviewItemFilter filter = new PreviewItemFilter();
			filter.FilterCaption = m_sInitialFilter;
			OnFilterChanged(this, new FilterChangedEventArgs(filter));
		}

		public virtual void Dispose()
		{
			DisposeInstance();
			// SuppressFinalize stops the finalizer from running a second teardown once Dispose has
			// completed.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Synchronized takes a lock on the instance, so a Dispose call and the finalizer run one
		/// at a time; m_bDisposed then turns later calls into no-ops.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		protected void DisposeInstance()
		{
			if (!m_bDisposed)
			{
				if (m_MultipleFolderDirParser != null)
				{
					// The listener is cleared before the parser is disposed, so no further
					// callbacks reach this object.
					m_MultipleFolderDirParser.SetListener(null);
					m_MultipleFolderDirParser.Dispose();
				}
				m_MultipleFolderDirParser = null;
				if (m_ThemeItemListBox != null)
				{
					m_ThemeItemListBox.PreviewMouseMove -= m_ListBox_PreviewMouseMove;
					m_ThemeItemListBox.PreviewMouseLeftButtonDown -= m_ListBox_PreviewMouseLeftButtonDown;
					m_ThemeItemListBox.PreviewMouseLeftButtonUp -= m_ListBox_PreviewMouseLeftButtonUp;
					m_ThemeItemListBox.PreviewQueryContinueDrag -= m_ListBox_PreviewQueryContinueDrag;
					m_ThemeItemListBox.PreviewDragEnter -= m_ListBox_PreviewDragEnter;
					m_ThemeItemListBox.PreviewDragLeave -= m_ListBox_PreviewDragLeave;
					m_ThemeItemListBox.RemoveHandler(ListBoxItem.SelectedEvent, m_aListDelegates[0]);
					m_ThemeItemListBox.RemoveHandler(ListBoxItem.UnselectedEvent, m_aListDelegates[1]);
					m_ThemeItemListBox.RemoveHandler(Control.MouseDoubleClickEvent, m_aListDelegates[2]);
					m_ThemeItemListBox.OnItemTransfer -= m_ListBox_OnItemTransfer;
					// ItemsSource is detached through the dispatcher because this can run off the
					// UI thread, for example from the finalizer.
					m_ThemeItemListBox.Dispatcher.BeginInvoke(new Action<ListBox>(delegate(ListBox _list)
					{
						_list.ItemsSource = null;
					}), m_ThemeItemListBox);
				}
				m_ThemeItemListBox = null;
				if (m_aListDelegates != null)
				{
					m_aListDelegates.Clear();
				}
				m_aListDelegates = null;
				m_AllowedFiletypes = null;
				// Dropping the collection makes add actions still queued on the dispatcher find
				// null and add nothing.
				ThemeListBoxItems = null;
			}
			m_bDisposed = true;
		}
	}
    /// <summary>
    /// Wraps one effect description as a list entry: the label comes from the effect's text ID, the
    /// icon from its 96-pixel icon URI, and visibility from UpdateFilter.
    /// </summary>
    public class EffectPreviewItem : IEffectXmlBasedPreviewItem, IPreviewItem, INotifyPropertyChanged
	{
		protected bool m_bSelected;

		protected EffectXml.EffectXml m_Effectxml;

		protected bool m_bIsItemVisible;

		protected string m_sLabelForSearch;

		public event PropertyChangedEventHandler PropertyChanged;

		EffectXml.EffectXml IEffectXmlBasedPreviewItem.Xml
		{
			get
			{
				return m_Effectxml;
			}
		}

		public bool Selected
		{
			get
			{
				return m_bSelected;
			}
			set
			{
				// Setting the same value again still raises both notifications.
				// DragDropThemesListBox listens for "Selected" to update the list box, and
				// "SelectedOpacity" refreshes bindings on that property.
				m_bSelected = value;
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs("Selected"));
					this.PropertyChanged(this, new PropertyChangedEventArgs("SelectedOpacity"));
				}
			}
		}

		public System.Windows.Media.ImageSource Icon
		{
			get
			{
				// A new frozen BitmapImage is built on every read. Freezing lets it be used across
				// threads; the result is null when GetIconURIForSize returns no URI.
				Uri iconURIForSize = m_Effectxml.GetIconURIForSize(96);
				if (iconURIForSize != null)
				{
					System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(iconURIForSize.ToString()));
					if (bitmapImage.CanFreeze)
					{
						bitmapImage.Freeze();
					}
					return bitmapImage;
				}
				return null;
			}
		}

		public string Label
		{
			get
			{
				return AshLangManager.GetLocalString(m_Effectxml.GetTextID(), m_Effectxml.GetDefaultText());
			}
		}

		public string SubLabel
		{
			get
			{
				return "";
			}
		}

		public double ImageWidth
		{
			get
			{
				return MainWindow.Instance.GetEffectListItemScaleValue();
			}
		}

		public double ImageHeight
		{
			get
			{
				// Height is 1.2 times the width scale, so a scale of 100 gives 120.
				return MainWindow.Instance.GetEffectListItemScaleValue() * 1.2;
			}
		}

		/// <summary>
		/// Raises change notifications for both size properties so bindings read the current scale
		/// from MainWindow again.
		/// </summary>
		public void RefreshSize()
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs("ImageWidth"));
				this.PropertyChanged(this, new PropertyChangedEventArgs("ImageHeight"));
			}
		}

		public void ReloadThumbnail()
		{
			this.RefreshSize();
		}

		public PreviewItemType getItemType
		{
			get
			{
				return PreviewItemType.pit_effect;
			}
		}

		public void CancelPendingThreads()
		{
		}

		public bool IsLoading
		{
			get
			{
				return false;
			}
		}

		public bool DoDisplayItemActionContainer
		{
			get
			{
				return false;
			}
		}

		public void AddContextMenuEntry(MainCommands command)
		{
		}

		internal void firePropertyChanged(string name)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

		public void UpdateFilter(PreviewItemFilter filter)
		{
			// An empty caption shows the item. Otherwise the item is shown only when its
			// lowercased label contains the caption, which OnFilterChanged already lowercased: a
			// label of "Fade In" is stored as "fade in" and matches "fade".
			m_bIsItemVisible = true;
			if (filter.FilterCaption.Length > 0)
			{
				m_bIsItemVisible = m_sLabelForSearch.Contains(filter.FilterCaption);
			}
			firePropertyChanged("IsItemVisible");
		}

		public System.Windows.Visibility IsItemVisible
		{
			get
			{
				if (!m_bIsItemVisible)
				{
					return System.Windows.Visibility.Collapsed;
				}
				return System.Windows.Visibility.Visible;
			}
		}

		public EffectPreviewItem(EffectXml.EffectXml effectxml)
		{
			m_bIsItemVisible = true;
			m_bSelected = false;
			m_Effectxml = effectxml;
			// The search label is computed once, here, while Label is localised again on every
			// read.
			m_sLabelForSearch = AshLangManager.GetLocalString(m_Effectxml.GetTextID(), m_Effectxml.GetDefaultText()).ToLower();
		}
	}

	/// <summary>
	/// Directory parser that accepts only files with one extension and can also require the base
	/// class check.
	/// </summary>
	public class FileExtensionDirParser : SimpleDirParser
	{
		private bool m_bCallFallbackGuessCanHandleFile;

		private string m_sAllowedExtension = "";

		public string AllowedExtension
		{
			get
			{
				return m_sAllowedExtension;
			}
			set
			{
				// Normalises to a leading dot, so "xml" and ".xml" both become ".xml"; a null
				// value throws on StartsWith.
				m_sAllowedExtension = value;
				if (!m_sAllowedExtension.StartsWith("."))
				{
					m_sAllowedExtension = "." + m_sAllowedExtension;
				}
			}
		}

		public FileExtensionDirParser(string sAllowedExtension, bool bCallFallbackGuessCanHandleFile)
		{
			AllowedExtension = sAllowedExtension;
			m_bCallFallbackGuessCanHandleFile = bCallFallbackGuessCanHandleFile;
		}

		protected override bool doGuessCanHandleFile(Uri uri, IMainDirParserListener parserListener)
		{
			// The base class check runs only when the extension matched and the fallback flag is
			// set; a file without an extension is always rejected.
			return uri.HasFileExtension && uri.FileExtension == m_sAllowedExtension && (!m_bCallFallbackGuessCanHandleFile || base.doGuessCanHandleFile(uri, parserListener));
		}
	}
}
