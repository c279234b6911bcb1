/*
 * Timeline control for a theme background item, built either from a live theme item or from saved
 * background data. The data path reads the item id from the URI fragment, resolves a relative URI
 * against the themes root and then the effects root, and loads the theme item from that theme XML.
 * The finalizer disposes the theme item only on that data path. Caption resolves the display name
 * lazily from the main window, and GetPreferredInsertPosition reports the theme item's position;
 * both fall back when no theme item was loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for ThemeBackgroundItem.xaml
    /// </summary>
    public partial class ThemeBackgroundItem : UserControl, Interfaces.ITimelineVisualItem
    {
        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        private MovieStudio.Interop.ItemData.ThemeItemDataBackground m_data;
        string m_sDisplayName;
        private bool m_bOwnsThemeItem;
        private MovieStudio.Interop.ThemeXml.ThemeItem  m_themeItem;

        /// <summary>
        /// Keeps the caller's theme item without setting m_bOwnsThemeItem, so the finalizer leaves
        /// its disposal to the caller.
        /// </summary>
        public ThemeBackgroundItem(MovieStudio.Interop.ThemeXml.ThemeItem themeItem)
        {
            InitializeComponent();

            // Binding to itself lets the XAML read Caption straight from this control.
            this.DataContext = this;

            m_data = TimelineControls.Classes.ItemDataFactory.CreateThemeItemDataBackgroundFromTheme(themeItem);

            this.Height = Classes.GlobalDefines.timeline_backgrounditem_height;

   
            m_sDisplayName = string.Empty; // Important!!! Postpone retrieval of display name within thread!!!

            m_themeItem = themeItem;
        }


        public ThemeBackgroundItem(MovieStudio.Interop.ItemData.ThemeItemDataBackground data)
        {
            InitializeComponent();

            this.DataContext = this;

            m_data = data;

            this.Height = Classes.GlobalDefines.timeline_backgrounditem_height;

            Peru.Uri uri = data.URI;
            int nItemId;

            // Only a numeric fragment selects an item; an empty or non-numeric fragment leaves -1,
            // so no theme XML is opened and m_themeItem stays null.
            if (!int.TryParse(uri.Fragment, out nItemId))
                nItemId = -1;

            m_bOwnsThemeItem = true;

            if (nItemId >= 0)
            {
                // Tries the themes root first and falls back to the effects root when no file
                // exists there; the fallback path itself is not checked.
                if (uri.IsRelative)
                {
                    // Relative uri...
                    Peru.Uri relativetUri = uri;
                    uri = new Peru.Uri(Interop.Moviestudio.Instance.GetThemeOrEffectURI(Interop.Moviestudio.ThemesUriType.MS_TUT_ThemesPrimary), relativetUri);
                    if (!Peru.System.FileExists(uri))
                        uri = new Peru.Uri(Interop.Moviestudio.Instance.GetThemeOrEffectURI(Interop.Moviestudio.ThemesUriType.MS_TUT_EffectsPrimary), relativetUri);
                }

                try
                {
                    using (MovieStudio.Interop.ThemeXml.ThemeXml themeXml = new MovieStudio.Interop.ThemeXml.ThemeXml(uri))
                    {
                        // The ThemeXml is disposed on leaving the using block, but the item it
                        // returned is kept here and disposed later by the finalizer.
                        MovieStudio.Interop.ThemeXml.ThemeItem themeItem = themeXml.GetThemeItem(nItemId);

                        m_themeItem = themeItem;
                    }
                }
                catch (Exception exc)
                {
                    log.Exception(exc);
                }
            }
        }


        ~ThemeBackgroundItem()
        {
            if(null != m_themeItem && m_bOwnsThemeItem)
            {
                m_themeItem.Dispose();
            }
            m_themeItem = null;
        }

        #region ITimelineVisualItem Members

        public string Caption
        {
            get
            {
                // The name is fetched once and then cached; if the lookup yields blank, the
                // localized name is returned without caching, so the lookup repeats on the next
                // read.
                if (string.IsNullOrWhiteSpace(m_sDisplayName))
                {
                    // Need to retrieve - background created by recovery file session...
                    if (null == m_themeItem)
                        return "";
                    m_sDisplayName = MainWindow.Instance.m_mainWindowUserControl.GetThemeDisplayNameFromThemeBackgroundItem(m_themeItem);
                    if (string.IsNullOrWhiteSpace(m_sDisplayName))
                        return m_themeItem.LocalizedName;
                }
                
                return m_sDisplayName;
            }
        }
        #endregion

        public MovieStudio.Interop.ItemData.ThemeItemData Data
        {
            get
            {
                return m_data;
            }
        }

      
        public MovieStudio.Interop.ThemeXml.ThemeItem.ThemePositionEnum GetPreferredInsertPosition()
        {
            if (null == m_themeItem)
                return default(MovieStudio.Interop.ThemeXml.ThemeItem.ThemePositionEnum);
            return m_themeItem.ThemePosition;
        }
    }
}
