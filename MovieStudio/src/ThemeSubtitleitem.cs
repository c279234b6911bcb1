/*
 * Shows a theme subtitle on the timeline, built from a theme item through the item-data factory or
 * from saved subtitle data. The caption is fixed at construction. It is the theme display name or,
 * for subtitles that carry text, that text instead.
 */
using System.Windows;
using System.Windows.Controls;
using MovieStudio.Controls;
using MovieStudio.Interfaces;
using MovieStudio.TimelineControls.Classes;
using MovieStudio.Interop.ItemData;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for ThemeSubtitleItem.xaml
    /// </summary>
    public partial class ThemeSubtitleItem : UserControl, Interfaces.ITimelineVisualItem
    {
		private string m_sDisplayName;
		private ThemeItemDataSubtitle m_data;

        public ThemeSubtitleItem(Interop.ThemeXml.ThemeItem themeItem)
        {
            this.InitializeComponent();
            this.DataContext = this;

            m_sDisplayName = "";
            // The lookup is skipped while the main window's user control is not yet set, which
            // leaves the caption empty.
            if (MainWindow.Instance.m_mainWindowUserControl != null)
				m_sDisplayName = MainWindow.Instance.m_mainWindowUserControl.GetThemeDisplayNameFromThemeItem(themeItem);

            m_data = ItemDataFactory.CreateThemeItemDataSubtitleFromTheme(themeItem);
            this.Height = Classes.GlobalDefines.timeline_subtitleitem_height;
        }

        public ThemeSubtitleItem(ThemeItemDataSubtitle data)
        {
            this.InitializeComponent();
            this.DataContext = this;

            m_data = data;
            this.Height = Classes.GlobalDefines.timeline_subtitleitem_height;

			m_sDisplayName = MainWindow.Instance.m_mainWindowUserControl.GetThemeDisplayNameFromThemeItemDataSubtitle(data);

            // A subtitle that carries text shows the text itself, replacing the display name
            // looked up above.
            ThemeItemDataSubtitleWithText dataTextSubtitle = data as ThemeItemDataSubtitleWithText;
            if (dataTextSubtitle != null)
                m_sDisplayName = dataTextSubtitle.Text;
        }
        #region ITimelineVisualItem Members

        public string Caption
        {
            get
            {
                // The caption is never recomputed, so later changes to the data do not change it.
                return m_sDisplayName;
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
