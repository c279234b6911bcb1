/*
 * Presents a modal language picker that lists the language files registered for an application id,
 * sorted by English name, and shows the selected language's flag. Selecting a row switches
 * AshLangManager.CurrentLanguage at once as a preview, while the language active at construction
 * is kept in CurrentLanguage. HandleShowModal re-translates the help link on language changes
 * while the dialog is open, and restores the saved language unless the dialog ends with OK. The
 * list item class turns a LanguageFile into the strings and flag URI shown per row.
 */
using System.Collections.Generic;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Diagnostics;

namespace Common {
	using Ash_Lang2;
	using Ash_Lang2.Interop;
	using LangID2.Interop;

	
	/// <summary>
	/// Interaction logic for LanguageDialog.xaml
	/// </summary>
	public partial class LanguageDialog : AshWindowBase {
		public static readonly DependencyProperty HeaderProperty =
			DependencyProperty.Register("Header", typeof(UserControl), typeof(LanguageDialog));
		public static readonly DependencyProperty ColumnHeaderStyleProperty =
			DependencyProperty.Register("ColumnHeaderStyle", typeof(Style), typeof(LanguageDialog));
		public static readonly DependencyProperty ListViewStyleProperty =
			DependencyProperty.Register("ListViewStyle", typeof(Style), typeof(LanguageDialog));
		public static readonly DependencyProperty BackgroundBrushProperty =
			DependencyProperty.Register("BackgroundBrush", typeof(Brush), typeof(LanguageDialog));
		public static readonly DependencyProperty ButtonGridStyleProperty =
			DependencyProperty.Register("ButtonGridStyle", typeof(Style), typeof(LanguageDialog));

		/// <summary>
		/// Language active when the dialog was built; HandleShowModal writes it back to
		/// AshLangManager when the dialog is not confirmed.
		/// </summary>
		public LanguageID CurrentLanguage {
			get;
			set;
		}
		
		private string appId;
		private string skinpathUri;
		private System.Uri navigationUri;
		private EventHandler languageChangedEventHandler;

		public LanguageDialog(string appId, string skinpathUri, string otherLanguagesLinkUrl) {
			InitializeComponent();
			
			this.appId = appId;
			this.skinpathUri = skinpathUri;
			// Normalizes to a trailing slash, so "skins/blue" becomes "skins/blue/".
			if (!this.skinpathUri.EndsWith("/")) this.skinpathUri += "/";
			
			// With no link URL the link line is collapsed and navigationUri stays null; otherwise
			// the string must parse as an absolute URI or the Uri constructor throws.
			if (otherLanguagesLinkUrl == null || otherLanguagesLinkUrl == "") {
				LinkOtherLanguagesTextBlock.Visibility = Visibility.Collapsed;
			}
			else {
				navigationUri = new System.Uri(otherLanguagesLinkUrl);
				updateHyperlinkTranslation();
			}
			
			
			// Captured before a row is selected, because selection changes the manager's current
			// language.
			CurrentLanguage = AshLangManager.CurrentLanguage;
			
			DataContext = this;
			InitLanguageList();
			InitCurrentLanguage();
		}
		
		public Style ColumnHeaderStyle {
			get { return (Style)GetValue(ColumnHeaderStyleProperty); }
			set { SetValue(ColumnHeaderStyleProperty, value); }
		}
		
		public Brush BackgroundBrush {
			get { return (Brush)GetValue(BackgroundBrushProperty); }
			set { SetValue(BackgroundBrushProperty, value); }
		}
		
		public Style ListViewStyle {
			get { return (Style)GetValue(ListViewStyleProperty); }
			set { SetValue(ListViewStyleProperty, value); }
		}
		
		public new Brush Foreground {
			get { return (Brush)GetValue(ForegroundProperty); }
			set { SetValue(ForegroundProperty, value); }
		}

		public Style ButtonGridStyle {
			get { return (Style)GetValue(ButtonGridStyleProperty); }
			set { SetValue(ButtonGridStyleProperty, value); }
		}
		
		/// <summary>
		/// Builds a new link so its text is looked up again in the current language, with the
		/// second argument as fallback text; clearing the inlines first keeps exactly one link in
		/// the text block.
		/// </summary>
		private void updateHyperlinkTranslation() {
			var hypertext = Lang._("Common.LanguageDialog.LanguageNotAvailiableQuestion", "Is your language not available? Click here!");
			var link = new Hyperlink( new Run( hypertext ));
			link.RequestNavigate += onHyperlinkNavigate;
			link.NavigateUri = navigationUri;
			LinkOtherLanguagesTextBlock.Inlines.Clear();
			LinkOtherLanguagesTextBlock.Inlines.Add(link);
		}
		
		private void InitCurrentLanguage() {
			LanguageID currentLang = AshLangManager.CurrentLanguage;
			// An invalid current language leaves the list unselected and no flag shown.
			if (!currentLang.IsOk) return;

			LanguageDialogListItem eqItem = null;
			for (int i = 0; i < LanguageListView.Items.Count; i++) {
				LanguageDialogListItem item = (LanguageDialogListItem)LanguageListView.Items[i];
				// Matches on FullID; the first match is selected, scrolled into view and gets its
				// flag shown, then the search stops.
				if (item.LanguageID.FullID.Equals(currentLang.FullID)) {
					LanguageListView.SelectedIndex = i;
					LanguageListView.ScrollIntoView(item);
					eqItem = item;
					break;
				}
			}
			
			if (eqItem != null) setLanguageFlag(eqItem);
		}
		
		public UserControl Header {
			get { return (UserControl)GetValue(HeaderProperty); }
			set { SetValue(HeaderProperty, value); }
		}

		private void onHyperlinkNavigate(object sender, RoutedEventArgs e) {
			// Opens the URI with the shell's default handler and marks the event handled so the
			// hyperlink does not navigate a second time.
			Process.Start(new ProcessStartInfo(navigationUri.ToString()));
			e.Handled = true;
		}
		
		/// <summary>
		/// Orders rows by their English display string, so "German - Austria" sorts before "German
		/// - Germany".
		/// </summary>
		private static int CompareLanguageListItem(LanguageDialogListItem a, LanguageDialogListItem b) {
			return a.Language.CompareTo(b.Language);
		}
		
		private void InitLanguageList() {
			List<LanguageDialogListItem> items = new List<LanguageDialogListItem>();
			for (int i = 0; i < AshLangManager.GetLanguageCount(appId); i++) {
				var langFile = AshLangManager.GetLanguageFile(appId, i);
				var item = new LanguageDialogListItem(langFile, skinpathUri);
				items.Add(item);
			}
			items.Sort(CompareLanguageListItem);
			for (int i = 0; i < items.Count; i++) {
				LanguageListView.Items.Add(items[i]);
			}
		}

		void OkButton_Click(object sender, RoutedEventArgs e) {
			this.DialogResult = true;
		}

		void AbortButton_Click(object sender, RoutedEventArgs e) {
			this.DialogResult = false;
		}

		void LanguageListView_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// Only the first newly selected item counts; a change with no added items leaves the
			// language as it is.
			if (e.AddedItems.Count > 0) {
				LanguageDialogListItem item = (LanguageDialogListItem)e.AddedItems[0];
				// Applies the language immediately as a preview; HandleShowModal restores the
				// saved one if the dialog is not confirmed.
				AshLangManager.CurrentLanguage = item.LanguageID;
				setLanguageFlag(item);
			}
		}
		
		private void setLanguageFlag(LanguageDialogListItem listItem) {
			// BitmapImage accepts UriSource only between BeginInit and EndInit.
			BitmapImage langImg = new BitmapImage();
			langImg.BeginInit();
			langImg.UriSource = listItem.LanguageFlagSource;
			langImg.EndInit();
			CurrentLanguageImage.Source = langImg;
		}
		
		/// <summary>
		/// Returns true only for OK. The LanguageChanged handler is attached just for the duration
		/// of ShowDialog, and a result of false or null restores CurrentLanguage.
		/// </summary>
		public bool HandleShowModal() {
			languageChangedEventHandler = new System.EventHandler(AshLangManager_LanguageChanged);
			AshLangManager.LanguageChanged += languageChangedEventHandler;
			bool? res = this.ShowDialog();
			AshLangManager.LanguageChanged -= languageChangedEventHandler;
			if (res != true) AshLangManager.CurrentLanguage = CurrentLanguage;
			
			return res == true;
		}
		
		void AshLangManager_LanguageChanged(object sender, System.EventArgs e) {
			updateHyperlinkTranslation();
		}
	}
	
	internal class LanguageDialogListItem {
		private LanguageFile langFile;
		private string skinpathUri;
		
		public LanguageDialogListItem(LanguageFile langFile, string skinpathUri) {
			this.skinpathUri = skinpathUri;
			this.langFile = langFile;
		}
		
		public Uri LanguageFlagSource {
			get {
				return langFile.LanguageID.FlagResourceURI;
			}
		}
		
		public LanguageID LanguageID {
			get { return langFile.LanguageID; }
			set { /* do nothing */ }
		}
		
		/// <summary>
		/// English language and country names joined by " - ", which is also the key the dialog
		/// sorts on.
		/// </summary>
		public String Language {
			get { return langFile.LanguageID.EnglishLanguageName + " - " + langFile.LanguageID.EnglishCountryName; }
		}
		
		public String NativeName {
			get { return langFile.NativeName + " - " + langFile.NativeSubName; }
		}
		
		public String Comment {
			get { return langFile.Comment; }
		}
	}
}
