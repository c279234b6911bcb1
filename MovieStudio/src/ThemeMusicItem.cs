/*
 * Shows theme music on the timeline, built either from a theme item or from saved music data.
 * Building from a theme item stores a theme-relative URI and takes the duration from the first
 * non-null sound layer's audio source. Building from data loads the theme item again from the URI
 * fragment and owns it. The finalizer disposes the theme item only when it is owned, and Caption
 * resolves and caches a display name from it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MovieStudio.Controls;
using MovieStudio.Interfaces;
using MovieStudio.TimelineControls.Classes;
using MovieStudio.Interop.ThemeXml;
using MovieStudio.Interop.ItemData;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for ThemeMusicItem.xaml
    /// </summary>
    public partial class ThemeMusicItem : UserControl, Interfaces.ITimelineVisualItem
    {
        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();
        
        private ThemeItemDataMusic m_data = new ThemeItemDataMusic();
        private string m_sDisplayName;
        /// <summary>
        /// Only the data constructor sets this flag; the theme-item constructor leaves it false, so
        /// the item passed in is not disposed here.
        /// </summary>
        bool m_bOwnsThemeItem;
        MovieStudio.Interop.ThemeXml.ThemeItem m_themeItem;

        public ThemeMusicItem(ThemeItem themeItem)
        {
            this.InitializeComponent();
            this.DataContext = this;

            m_themeItem = themeItem;

            m_data.ReferenceId = -1;
            m_data.StartTime = 0;
            Peru.Uri themeItemUri = themeItem.ThemeItemURI;
            themeItemUri.MakeRelative(Interop.Moviestudio.Instance.ThemeBaseURI); // transform to a theme relative uri ("index.xml#2")
            m_data.URI = themeItemUri;

            try
            {
                // Only the first non-null layer is measured because the loop breaks after it; with
                // no usable layer, Duration keeps whatever the new data object held.
                for (int index = 0; index < themeItem.SoundLayerCount; ++index)
                {
                    Interop.ThemeXml.ThemeSoundLayer layer = themeItem.GetThemeSoundLayer(index);
                    if (layer != null)
                    {
                        // Layer paths are resolved relative to the theme item's own URI.
                        Peru.Uri fullLayerUri = new Peru.Uri(themeItem.ThemeItemURI, layer.AudioSourceUri);
                        using (Interop.Audio.AudioSource soundLayer = new Interop.Audio.AudioSource(fullLayerUri))
                        {
                            // The source is opened only if it is not already open, and it is
                            // closed as soon as the duration has been read.
                            if (!soundLayer.IsOpened)
                            {
                                soundLayer.Open();
                            }
                            m_data.Duration = soundLayer.Duration;
                            // The audio source duration starts out equal to the item's duration.
                            m_data.AudioSourceDuration = m_data.Duration;
                            soundLayer.Close();
                        }
                        layer = null;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening or reading a layer leaves the item with a duration of
                // zero and is only logged.
                m_data.Duration = 0;
                log.Exception(ex);
            }

            this.Height = Classes.GlobalDefines.timeline_musicitem_height;
            m_sDisplayName = string.Empty; // will be set on first evaluation of Caption
        }

        public ThemeMusicItem(ThemeItemDataMusic data)
        {
            this.InitializeComponent();
            this.DataContext = this;

            m_data = data;
            this.Height = Classes.GlobalDefines.timeline_musicitem_height;

            Peru.Uri uriItem = data.URI;
            int nItemIndex;
            // A fragment that does not parse as an integer gives -1, and any negative index skips
            // loading, so m_themeItem stays null.
            if (!int.TryParse(uriItem.Fragment, out nItemIndex))
			{
				nItemIndex = -1;
			}

            m_bOwnsThemeItem = true;
			if (nItemIndex >= 0)
			{
				if (uriItem.IsRelative)
				{
					uriItem = new Peru.Uri(Interop.Moviestudio.Instance.ThemeBaseURI, uriItem);
				}

				try
				{
					using (MovieStudio.Interop.ThemeXml.ThemeXml themeXml = new Interop.ThemeXml.ThemeXml(uriItem))
					{
						// The ThemeXml is released when the block ends, while the item it returned
						// is kept and later disposed by the finalizer.
						MovieStudio.Interop.ThemeXml.ThemeItem item = themeXml.GetThemeItem(nItemIndex);
						m_themeItem = item;
					}
				}
				catch (System.Exception ex)
				{
					// The error is only logged; m_themeItem remains null, and Caption allows for
					// it.
					log.Exception(ex);
				}
			}
        }

        ~ThemeMusicItem()
        {
            if (m_themeItem != null && m_bOwnsThemeItem)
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
				// A blank display name triggers a lookup; a blank result falls back to
				// LocalizedName without caching, so later reads retry the lookup.
				if (String.IsNullOrWhiteSpace(m_sDisplayName) && m_themeItem != null)
				{
					m_sDisplayName = MainWindow.Instance.m_mainWindowUserControl.GetThemeDisplayNameFromThemeItem(m_themeItem);
					if (String.IsNullOrWhiteSpace(m_sDisplayName))
					{
						return m_themeItem.LocalizedName;
					}
				}
				return m_sDisplayName ?? string.Empty;
            }
        }

        public Interop.ItemData.ThemeItemData Data
        {
            get { return m_data; }
        }

		public bool DisplayResizers
        {
            set
            {
            }
        }

        #endregion
    }
}
