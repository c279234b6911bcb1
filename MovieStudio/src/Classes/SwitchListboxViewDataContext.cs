/*
 * Supplies the list of view styles for the video list box along with the current choice. It raises
 * PropertyChanged when the choice changes so bound views can switch templates.
 */
using System.ComponentModel;
using System.Collections.Generic;

namespace MovieStudio.Classes
{
    public class SwitchListboxViewDataContext : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        private List<VideoDataViewStyle> m_aStyles = new List<VideoDataViewStyle>();
        private VideoDataViewStyle m_selectedStyle = null;

        public SwitchListboxViewDataContext()
        {
            // The detailed style is listed only when the codec-information feature is on.
            // Otherwise the list starts with the small-item style, and index 0 becomes the initial
            // selection either way.
            if (MovieStudio.Interop.Moviestudio.Instance.GetFeatures().EnableCodecInformation)
                m_aStyles.Add(new VideoDataViewStyle(VideoDataViewStyle.ViewStyle.vs_detailed, "VideoItemdataTemplateDetailed", "VideoListboxItemPanelTemplateWidth"));
            m_aStyles.Add(new VideoDataViewStyle(VideoDataViewStyle.ViewStyle.vs_smallitem,"VideoItemdataTemplateSmall","VideoListboxItemPanelTemplateWidth"));
            m_aStyles.Add(new VideoDataViewStyle(VideoDataViewStyle.ViewStyle.vs_largeitem, "VideoItemdataTemplate", "VideoListboxItemPanelTemplateWidth"));
            // The list style refers to a height resource key, while the other styles use the width
            // key.
            m_aStyles.Add(new VideoDataViewStyle(VideoDataViewStyle.ViewStyle.vs_list, "VideoItemdataListTemplate", "VideoListboxItemPanelTemplateHeight"));
            m_selectedStyle = m_aStyles[0];
        }

        public List<VideoDataViewStyle> Styles
        {
            get { return m_aStyles; }
        }

        public VideoDataViewStyle SelectedStyle
        {
            get { return m_selectedStyle; }
            set
            {
                // The event fires on every assignment, even when the same style is set again, and
                // null is stored as given.
                m_selectedStyle = value;
                firePropertyChanged("SelectedStyle");
            }
        }

        private void firePropertyChanged(string s)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(s));
            }
        }


    }
}
