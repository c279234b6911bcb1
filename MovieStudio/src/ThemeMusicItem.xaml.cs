/*
 * Timeline control for a theme music or audio-effect item, created either from a live theme item
 * or from saved music data. Both constructors take the first non-null sound layer of the theme
 * item, open its audio relative to the theme item's URI and read the duration from it. The
 * theme-item path stores the item URI relative to the themes or effects root, and the data path
 * resolves it against the same roots when it reloads the item from theme XML. The audio-effect
 * flag is copied into the data and selects the border style.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for ThemeMusicItem.xaml
    /// </summary>
    public partial class ThemeMusicItem : UserControl, Interfaces.ITimelineVisualItem
    {
        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        string m_sDisplayName;
        private bool m_bOwnsThemeItem;
        /// <summary>
        /// Filled here for the theme-item constructor; the data constructor replaces it with the
        /// caller's object.
        /// </summary>
        private MovieStudio.Interop.ItemData.ThemeItemDataMusic m_data = new MovieStudio.Interop.ItemData.ThemeItemDataMusic();
        private bool m_bIsAudioEffect;
        private MovieStudio.Interop.ThemeXml.ThemeItem m_themeItem;

        /// <summary>
        /// The passed theme item is not marked as owned, so the finalizer does not dispose it; the
        /// item is dereferenced at once and must not be null.
        /// </summary>
        public ThemeMusicItem(MovieStudio.Interop.ThemeXml.ThemeItem themeItem)
        {
            InitializeComponent();

            this.DataContext = this;

            m_themeItem = themeItem;

            m_bIsAudioEffect = m_themeItem.ThemeType == Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_audioeffect;

            // -1 marks that no reference has been assigned yet.
            m_data.ReferenceId = -1; // unknown
            m_data.StartTime = 0;
            m_data.IsAudioEffect = m_bIsAudioEffect;
       
            Peru.Uri adjustedUri = themeItem.ThemeItemURI;
            // Stores the URI relative to the themes root when the item sits directly under it and
            // relative to the effects root otherwise; the data constructor resolves it against the
            // themes root first and the effects root second.
            if (TimelineControls.Classes.ItemDataFactory.isDirectChild(themeItem.ThemeItemURI.ToString(), Interop.Moviestudio.Instance.GetThemeOrEffectURI(Interop.Moviestudio.ThemesUriType.MS_TUT_ThemesPrimary).ToString()))
                adjustedUri.MakeRelative(Interop.Moviestudio.Instance.GetThemeOrEffectURI(Interop.Moviestudio.ThemesUriType.MS_TUT_ThemesPrimary));
            else
                adjustedUri.MakeRelative(Interop.Moviestudio.Instance.GetThemeOrEffectURI(Interop.Moviestudio.ThemesUriType.MS_TUT_EffectsPrimary));

            m_data.URI = adjustedUri;


            // get duration - only from sound layers found!!!
            try
            {
                // Only the first non-null sound layer counts: the break ends the loop once its
                // duration is read, and with no sound layer the duration keeps its default.
                for (int i = 0; i < themeItem.SoundLayerCount; i++)
                {
                    MovieStudio.Interop.ThemeXml.ThemeSoundLayer soundLayer = themeItem.GetThemeSoundLayer(i);
                    if (null != soundLayer)
                    {
                        using (MovieStudio.Interop.Audio.AudioSource audio = new MovieStudio.Interop.Audio.AudioSource(new Peru.Uri(themeItem.ThemeItemURI, soundLayer.AudioSourceUri)))
                        {
                            if (!audio.IsOpened)
                                audio.Open();
                            // Here Duration and AudioSourceDuration start equal, both the full
                            // length of the audio.
                            m_data.Duration = audio.Duration;
                            m_data.AudioSourceDuration = m_data.Duration;
                            audio.Close();
                        }
                        soundLayer = null;
                        break;
                    }
                }
            }
            catch (Exception exc)
            {
                // Any failure reading the audio leaves the item with zero duration and is only
                // logged; AudioSourceDuration keeps whatever was set before the failure.
                m_data.Duration = 0;
                log.Exception(exc);
            }
            
            this.Height = Classes.GlobalDefines.timeline_musicitem_minimized_height;
            m_sDisplayName = string.Empty; // Important!!! Postpone retrieval of display name within thread!!!
         }


        public ThemeMusicItem(MovieStudio.Interop.ItemData.ThemeItemDataMusic data)
        {
            InitializeComponent();

            this.DataContext = this;

            m_data = data;

            // Reset here and set from the theme item once it loads, so if loading fails the item
            // is styled as music.
            m_bIsAudioEffect = false;
            this.Height = Classes.GlobalDefines.timeline_musicitem_minimized_height;

            Peru.Uri uri = data.URI;
            int nItemId;

            // Same rule as for backgrounds: a missing or non-numeric fragment skips loading,
            // leaving m_themeItem null and the duration as saved.
            if (!int.TryParse(uri.Fragment, out nItemId))
                nItemId = -1;

            m_bOwnsThemeItem = true;

            if (nItemId >= 0)
            {
                if (uri.IsRelative)
                {
                    // Relative uri...
                    Peru.Uri relativetUri = uri;
                    // Resolves against the themes root first and falls back to the effects root if
                    // no file exists there.
                    uri = new Peru.Uri(Interop.Moviestudio.Instance.GetThemeOrEffectURI(Interop.Moviestudio.ThemesUriType.MS_TUT_ThemesPrimary), relativetUri);
                    if (!Peru.System.FileExists(uri))
                        uri = new Peru.Uri(Interop.Moviestudio.Instance.GetThemeOrEffectURI(Interop.Moviestudio.ThemesUriType.MS_TUT_EffectsPrimary), relativetUri);
                }

                try
                {
                    using (MovieStudio.Interop.ThemeXml.ThemeXml themeXml = new MovieStudio.Interop.ThemeXml.ThemeXml(uri))
                    {
                        MovieStudio.Interop.ThemeXml.ThemeItem themeItem = themeXml.GetThemeItem(nItemId);

                        m_themeItem = themeItem;

                        m_bIsAudioEffect = m_themeItem.ThemeType == Interop.ThemeXml.ThemeItem.ThemeTypeEnum.tt_audioeffect;
                
                        m_data.IsAudioEffect = m_bIsAudioEffect;
                    
                        for (int i = 0; i < m_themeItem.SoundLayerCount; i++)
                        {
                            MovieStudio.Interop.ThemeXml.ThemeSoundLayer soundLayer = m_themeItem.GetThemeSoundLayer(i);
                            if (null != soundLayer)
                            {
                                using (MovieStudio.Interop.Audio.AudioSource audio = new MovieStudio.Interop.Audio.AudioSource(new Peru.Uri(m_themeItem.ThemeItemURI, soundLayer.AudioSourceUri)))
                                {
                                    if (!audio.IsOpened)
                                        audio.Open();
                                    // The source length is always refreshed, but a saved positive
                                    // Duration is kept: saved 8 with audio of 12.5 stays 8, while
                                    // saved 0 becomes 12.5.
                                    m_data.AudioSourceDuration = audio.Duration;

                                    if (m_data.Duration <= 0)
                                        m_data.Duration = m_data.AudioSourceDuration;

                                    audio.Close();
                                }
                                soundLayer = null;
                                break;
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    log.Exception(exc);
                }
            }
        }


        ~ThemeMusicItem()
        {
            if (null != m_themeItem && m_bOwnsThemeItem)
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
                if (string.IsNullOrWhiteSpace(m_sDisplayName))
                {
                    // Need to retrieve - music item created by recovery file session...
                    if (null == m_themeItem)
                        return ""; // Will initialize in the thread

                    // Cached once found; a blank result falls back to the localized name without
                    // caching, so the lookup runs again on the next read.
                    m_sDisplayName = MainWindow.Instance.m_mainWindowUserControl.GetThemeDisplayNameFromThemeMusicItem(m_themeItem);
                    if (string.IsNullOrWhiteSpace(m_sDisplayName))
                        return m_themeItem.LocalizedName;
                }
                return m_sDisplayName;
            }
        }
        #endregion

        public Style ThisBorderStyle
        {
            get
            {
                // Both styles are looked up by key in the application resources; a missing key
                // gives null.
                if (m_bIsAudioEffect)
                    return  Application.Current.TryFindResource("TimelineItemStyle.AudioEffectsItemBorder") as Style;
                return Application.Current.TryFindResource("TimelineItemStyle.MusicItemBorder") as Style;
            }
        }
        public MovieStudio.Interop.ItemData.ThemeItemData Data
        {
            get
            {
                return m_data;
            }
        }
    }
}
