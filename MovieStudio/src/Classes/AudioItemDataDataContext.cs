/*
 * Bindable view model for one audio item: it holds the AudioItemData, a normalize-analyzer
 * progress value and a cached display name exposed as Caption, and raises PropertyChanged so
 * bindings refresh. Caption is not computed when read; it changes only when updateDisplayName
 * runs, so callers set AudioItemData first and then call updateDisplayName.
 */
using System.Windows;
using System.Windows.Controls;
using MovieStudio.Interop.ItemData;
using Common.Logging.Interfaces;
using Common.Logging.Classes;


namespace MovieStudio.Classes
{
    public class AudioItemDataDataContext : System.ComponentModel.INotifyPropertyChanged
    {

        public double NormalizeAnalyzerProgress
        {
            get
            {
                return m_fNormalizeAnalyzerProgress;
            }
            // Every assignment raises the notification, even when the value is unchanged.
            set
            {
                m_fNormalizeAnalyzerProgress = value;
                firePropertyChanged("NormalizeAnalyzerProgress");
            }
        }

        public AudioItemData AudioItemData
        {
            get
            {
                return m_audioItemData;
            }
            // No notification is raised here and Caption is not refreshed; updateDisplayName must
            // follow.
            set
            {
                m_audioItemData = value;
            }
        }

        public string Caption
        {
            get
            {
                 return m_sDisplayName;
            }
        }
        /// <summary>
        /// With no item or no URI the caption becomes an empty string, otherwise the URI's
        /// Filename; Caption listeners are notified in both cases.
        /// </summary>
        public void updateDisplayName()
        {
            if (m_audioItemData == null || m_audioItemData.URI == null)
            {
                m_sDisplayName = string.Empty;
            }
            else
            {
                m_sDisplayName = m_audioItemData.URI.Filename;
            }

            firePropertyChanged("Caption");
        }

        AudioItemData m_audioItemData;
        double m_fNormalizeAnalyzerProgress;
        string m_sDisplayName;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        protected void firePropertyChanged( string name )
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
    }
}
