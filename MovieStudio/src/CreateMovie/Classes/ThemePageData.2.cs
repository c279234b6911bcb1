/*
 * Holds the theme choice for the create-movie pages as bindable state: the selected theme object,
 * its text id, and the start and end background items. Theme and ThemeTextId are kept so that at
 * most one source wins. Setting Theme derives the text id from it, and setting the text id
 * directly drops the theme. Each setter raises PropertyChanged for every property it changes.
 */
using System.ComponentModel;
using MovieStudio.Interop.ThemeXml;
using System.Xml.Serialization;
using Common.Logging;
using Common.Logging.Classes;
using Common.Logging.Interfaces;

namespace MovieStudio.CreateMovie.Classes
{
    public class ThemePageData : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region intialisation
        public ThemePageData(ThemeXml theme = null)
        {
            Theme = theme;
        }
        #endregion

        #region private data members
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        private ThemeXml m_theme;
        private string m_sThemeTextId = "";
        private ThemeBackgroundItem m_startThemeData;
        private ThemeBackgroundItem m_endThemeData;
        #endregion

        public ThemeBackgroundItem StartThemeData
        {
            get
            {
                return m_startThemeData;
            }
            set
            {
                m_startThemeData = value;
                firePropertyChanged("StartThemeData");
            }
        }

        /// <summary>
        /// Like StartThemeData, it raises a notification on every set, even when the value is
        /// unchanged.
        /// </summary>
        public ThemeBackgroundItem EndThemeData
        {
            get
            {
                return m_endThemeData;
            }
            set
            {
                m_endThemeData = value;
                firePropertyChanged("EndThemeData");
            }
        }

        public ThemeXml Theme
        {
            get
            {
                return m_theme;
            }
            set
            {
                // Assigning the same reference raises no notifications.
                if (m_theme == value)
                {
                    return;
                }
                m_theme = value;
                if (null == m_theme)
                {
                    // A null theme gives an empty text id instead of null.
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

        public string ThemeTextId
        {
            get
            {
                return m_sThemeTextId;
            }
            // An id set directly no longer matches any theme object, so the theme is cleared.
            // Theme is notified only when it was non-null before.
            set
            {
                m_sThemeTextId = value;
                firePropertyChanged("ThemeTextId");
                if (null != m_theme)
                {
                    m_theme = null;
                    firePropertyChanged("Theme");
                }
            }
        }

        #region private methods
        private void firePropertyChanged(string propertyName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
