/*
 * Timeline control for a theme subtitle item, holding subtitle data and a caption fixed when the
 * control is built.
 */
using System.Windows;
using System.Windows.Controls;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for ThemeSubtitleItem.xaml
    /// </summary>
    public partial class ThemeSubtitleItem : UserControl, Interfaces.ITimelineVisualItem
    {
        private string m_sDisplayName;
        private MovieStudio.Interop.ItemData.ThemeItemDataSubtitle m_data;

        public ThemeSubtitleItem(MovieStudio.Interop.ThemeXml.ThemeItem themeItem)
        {
            InitializeComponent();

            this.DataContext = this;

            // The display name is looked up only when the main window control exists; otherwise
            // the caption stays empty.
            m_sDisplayName = "";
            if (null != MainWindow.Instance.m_mainWindowUserControl)
                m_sDisplayName = MainWindow.Instance.m_mainWindowUserControl.GetThemeDisplayNameFromThemeBackgroundItem(themeItem);

            // The subtitle data is built by the factory from the same theme item.
            m_data = TimelineControls.Classes.ItemDataFactory.CreateThemeItemDataSubtitleFromTheme(themeItem);

            this.Height = Classes.GlobalDefines.timeline_subtitleitem_height;
        }


        public ThemeSubtitleItem(MovieStudio.Interop.ItemData.ThemeItemDataSubtitle data)
        {
            InitializeComponent();

            this.DataContext = this;

            m_data = data;

            this.Height = Classes.GlobalDefines.timeline_subtitleitem_height;

            // For a subtitle carrying its own text, that text replaces the looked-up name, so the
            // caption shows the subtitle's words instead of the theme name.
            m_sDisplayName = MainWindow.Instance.m_mainWindowUserControl.GetThemeDisplayNameFromThemeItemDataSubtitle(data);

            Interop.ItemData.ThemeItemDataSubtitleWithText dataWithText = data as Interop.ItemData.ThemeItemDataSubtitleWithText;
            if (null != dataWithText)
                m_sDisplayName = dataWithText.Text;
        }

        #region ITimelineVisualItem Members

        public string Caption
        {
            get
            {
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
    }
}
