/*
 * Shows a theme background on the timeline, built either from a loaded theme item or from saved
 * background data. The theme-item path creates the data through the item-data factory and keeps
 * the caller's theme item without taking ownership. The data path loads the theme item again from
 * the data's URI and owns it, and the finalizer disposes only an owned item. Caption and
 * GetPreferredInsertPosition both read that theme item and fall back when it is null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MovieStudio.Controls;
using MovieStudio.Interfaces;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for ThemeBackgroundItem.xaml
    /// </summary>
    public partial class ThemeBackgroundItem : UserControl, Interfaces.ITimelineVisualItem
    {
        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        MovieStudio.Interop.ItemData.ThemeItemDataBackground m_data;
        string m_sDisplayName;
        /// <summary>
        /// Only the data constructor sets this flag; the theme-item constructor leaves it false, so
        /// a caller-supplied item is not disposed here.
        /// </summary>
        bool m_bOwnsThemeItem;
        MovieStudio.Interop.ThemeXml.ThemeItem m_themeItem;
        
        public ThemeBackgroundItem(MovieStudio.Interop.ThemeXml.ThemeItem themeItem)
        {
            this.InitializeComponent();
            this.DataContext = this;

            m_data = MovieStudio.TimelineControls.Classes.ItemDataFactory.CreateThemeItemDataBackgroundFromTheme(themeItem);
            this.Height = Classes.GlobalDefines.timeline_backgrounditem_height;
            m_sDisplayName = string.Empty;

            m_themeItem = themeItem;
        }

        ~ThemeBackgroundItem()
        {
            if (m_themeItem != null && m_bOwnsThemeItem)
            {
                m_themeItem.Dispose();
            }
            m_themeItem = null;
        }

        public ThemeBackgroundItem(MovieStudio.Interop.ItemData.ThemeItemDataBackground data)
        {
            this.InitializeComponent();
            this.DataContext = this;

            m_data = data;
            this.Height = Classes.GlobalDefines.timeline_backgrounditem_height;

            Peru.Uri uriItem = data.URI;
            int nItemIndex;
            // The URI's fragment selects the item inside the theme file; a fragment that does not
            // parse as an integer gives -1, and any negative index skips loading, leaving
            // m_themeItem null.
            if (!int.TryParse(uriItem.Fragment, out nItemIndex))
			{
				nItemIndex = -1;
			}

            m_bOwnsThemeItem = true;
			if (nItemIndex >= 0)
			{
				if (uriItem.IsRelative)
				{
					// A relative URI is resolved against the theme base URI before ThemeXml opens
					// it.
					uriItem = new Peru.Uri(Interop.Moviestudio.Instance.ThemeBaseURI, uriItem);
				}

				try
				{
					using (MovieStudio.Interop.ThemeXml.ThemeXml themeXml = new Interop.ThemeXml.ThemeXml(uriItem))
					{
						MovieStudio.Interop.ThemeXml.ThemeItem item = themeXml.GetThemeItem(nItemIndex);
						// The ThemeXml is disposed when the block ends, but the item it returned
						// is kept and later disposed by the finalizer.
						m_themeItem = item;
					}
				}
				catch (System.Exception ex)
				{
					// On failure m_themeItem stays null; Caption and
					// GetPreferredInsertPosition allow for it.
					log.Exception(ex);
				}
			}

        }

        #region ITimelineVisualItem Members

        public string Caption
        {
            get
            {
				// The display name is looked up lazily and cached. When the lookup yields a blank
				// name, LocalizedName is returned without caching, so the next read tries the
				// lookup again.
				if (String.IsNullOrWhiteSpace(m_sDisplayName) && m_themeItem != null)
				{
					m_sDisplayName = MainWindow.Instance.m_mainWindowUserControl.GetThemeDisplayNameFromThemeItem(m_themeItem);
					if (String.IsNullOrWhiteSpace(m_sDisplayName))
					{
						return m_themeItem.LocalizedName;
					}
				}
				// The data constructor never sets m_sDisplayName, so with no theme item it is null
				// here and the caption becomes an empty string.
				return m_sDisplayName ?? string.Empty;
            }
        }

        public Interop.ItemData.ThemeItemData Data
        {
            get { return m_data; }
        }

        public Interop.ThemeXml.ThemeItem.ThemePositionEnum GetPreferredInsertPosition()
        {
            // Without a theme item, the enum's default value is returned.
            if (null == m_themeItem)
                return default(Interop.ThemeXml.ThemeItem.ThemePositionEnum);
            return m_themeItem.ThemePosition;
        }

        public bool DisplayResizers
        {
            set
            {
                // Hidden rather than Collapsed, so the resizers keep their layout space while not
                // shown.
                if (value)
                {
                    this.resizerLeft.Visibility = System.Windows.Visibility.Visible;
                    this.resizerRight.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    this.resizerLeft.Visibility = System.Windows.Visibility.Hidden;
                    this.resizerRight.Visibility = System.Windows.Visibility.Hidden;
                }
            }
        }

        #endregion
    }
}
