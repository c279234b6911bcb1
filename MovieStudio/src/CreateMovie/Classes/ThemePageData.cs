/*
 * Holds the theme chosen on the theme page together with its start and end background items,
 * raising PropertyChanged after each change. Theme and ThemeTextId are kept consistent. Setting a
 * theme copies its TextID, while setting a text ID directly drops the theme object, so a text ID
 * can exist without a loaded theme.
 */
using System;
using System.ComponentModel;
using MovieStudio.Classes;
using MovieStudio.CreateMovie.Classes;
using MovieStudio.Interop;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.ThemeXml;
using Common.Logging.Interfaces;
using Common.Logging.Classes;

namespace MovieStudio.CreateMovie.Classes
{
    /// <summary>
    /// data of select theme page
    /// </summary>
    public class ThemePageData : INotifyPropertyChanged
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        private ThemeXml m_theme;
        private ThemeBackgroundItem m_startThemeData;
        private ThemeBackgroundItem m_endThemeData;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With the default null the Theme setter returns early, since m_theme is already null. The
        /// text ID stays "" and no event is raised.
        /// </summary>
        public ThemePageData(ThemeXml theme = null)
        {
            Theme = theme;
        }

        public ThemeBackgroundItem StartThemeData
        {
            get { return m_startThemeData; }
            set
            {
                m_startThemeData = value;
                firePropertyChanged("StartThemeData");
            }
        }

        public ThemeBackgroundItem EndThemeData
        {
            get { return m_endThemeData; }
            set
            {
                m_endThemeData = value;
                firePropertyChanged("EndThemeData");
            }
        }

        public ThemeXml Theme
        {
            get { return m_theme; }
            set
            {
                // Assigning the same reference, including null over null, changes nothing and
                // raises no events.
                if (m_theme == value)
                {
                    return;
                }
                m_theme = value;
                if (m_theme == null)
                {
                    m_sThemeTextId = "";
                }
                else
                {
                    m_sThemeTextId = m_theme.TextID;
                }
                firePropertyChanged("Theme");
                firePropertyChanged("ThemeTextId");
            }
        }

        /// <summary>
        /// Holds "" whenever no theme is set.
        /// </summary>
        private String m_sThemeTextId = "";
        public String ThemeTextId
        {
            get
            {
                return m_sThemeTextId;
            }
            // This setter does not compare values and always raises ThemeTextId. It raises Theme
            // only when a theme object was dropped; for example, setting "x" while a theme is set
            // leaves Theme null and raises both events.
            set
            {
                m_sThemeTextId = value;
                firePropertyChanged("ThemeTextId");
                if (m_theme != null)
                {
                    m_theme = null;
                    firePropertyChanged("Theme");
                }
            }
        }



        /// <summary>
        /// Raises the event only when a handler is attached, so setters can run safely before any
        /// binding exists.
        /// </summary>
        private void firePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }
}
