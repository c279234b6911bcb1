/*
 * Represents one main theme in a preview list and takes its label straight from the theme XML's
 * LocalizedName, with no background worker, so IsLoading is always false and CancelPendingThreads
 * has nothing to stop. Its icon is read from a theme.png in the theme's folder each time Icon is
 * read. UpdateFilter hides the item when its lowercased name does not contain the filter caption.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using Peru;
using Common;
using System.Windows.Media;

namespace MovieStudio.Classes.AccordionItems
{
    public class ThemeMainPreviewItem : IThemeXmlBasedPreviewItem, IPreviewItem, INotifyPropertyChanged
    {
        protected bool m_bSelected;
        protected MovieStudio.Interop.ThemeXml.ThemeXml m_ThemeMainXml;
        protected bool m_bIsItemVisible;
        protected string m_sLabelForSearch;

        public ThemeMainPreviewItem(MovieStudio.Interop.ThemeXml.ThemeXml themeMainXml)
        {
            m_bIsItemVisible = true;
            m_bSelected = false;
            m_ThemeMainXml = themeMainXml;
            // Lowercased once here; if LocalizedName later returns something else, Label shows it
            // but the filter still tests this copy.
            m_sLabelForSearch = m_ThemeMainXml.LocalizedName.ToLower();
        }
        #region Selected

        /// <summary>
        /// Setting raises SelectedOpacity as well as Selected, so bindings that derive from the
        /// selection also refresh.
        /// </summary>
        public bool Selected
        {
            get { return m_bSelected; }
            set 
            { 
                m_bSelected = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs("Selected"));
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs("SelectedOpacity"));
                }
            }
        }

        #endregion Selected

        public string ThemeTextId
        {
            get { return m_ThemeMainXml.TextID; }
        }

        public string Label
        {
            get { return m_ThemeMainXml.LocalizedName; }
        }

        public string SubLabel
        {
            get { return ""; }
        }

        #region ImageWidth / Height

        public double ImageWidth
        {
            // Scaled by the effect list value, not by the theme sub list value that the audio
            // items use.
            get { return MainWindow.Instance.GetEffectListItemScaleValue(); }
        }


        public double ImageHeight
        {
            // Height is always 1.2 times the width, e.g. a scale of 80 gives 96.
            get { return MainWindow.Instance.GetEffectListItemScaleValue() * 1.2; }
        }

        #endregion ImageWidth / Height

        #region Icon

        public ImageSource Icon
        {
            get 
            { 
                // The path is rebuilt and the image reloaded on every read; a missing file returns
                // null at once, and a load exception also yields null.
                Peru.Uri URI_png = new Peru.Uri(m_ThemeMainXml.ThemeURI.ParentFolderURI, new Peru.Uri("theme.png"));
                ImageSource icon = null;
                if (Peru.System.FileExists(URI_png))
                {
                    try
                    {
                        icon = utils.LoadImageUnscaled(URI_png);
                    }
                    catch (Exception )
                    {
                        icon = null;
                    }
                }
                else
                {
                    return (null);
                }
                return (icon);
            }
        }

        #endregion Icon
        #region ReloadThumbnail

        public void RefreshSize()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs("ImageWidth"));
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs("ImageHeight"));
            }
        }

        public void ReloadThumbnail()
        {
            // Only re-raises the size properties; the icon is reloaded on its next read anyway.
            RefreshSize();
        }

        #endregion ReloadThumbnail

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion INotifyPropertyChanged

        #region Properties

        public MovieStudio.Interop.ThemeXml.ThemeXml Xml
        {
            get { return (m_ThemeMainXml); }
        }

        #endregion Properties

        #region CancelPendingThreads

        public void CancelPendingThreads()
        {
            // currently we do nothing here
        }

        #endregion CancelPendingThreads

        #region IPreviewItem

        public bool IsLoading
        {
            get { return false; }
        }
        public PreviewItemType getItemType
        {
            get { return PreviewItemType.pit_thememain; }
        }

        public void AddContextMenuEntry(MainCommands command)
        {
        }

        internal void firePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #region UpdateFilter

        public void UpdateFilter(PreviewItemFilter filter)
        {
            // No type stage here: an empty caption shows every main theme. Example: "Summer
            // Holiday" is stored as "summer holiday", so the caption "holi" keeps it visible.
            m_bIsItemVisible = true;
            if (filter.FilterCaption.Length > 0)
            {
                m_bIsItemVisible = m_sLabelForSearch.Contains(filter.FilterCaption);
            }

            firePropertyChanged("IsItemVisible");
        }

        public Visibility IsItemVisible
        {
            get
            {
                // Collapsed rather than Hidden, so filtered-out items take no space in the list
                // layout.
                if (m_bIsItemVisible == false)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        #endregion UpdateFilter
        #endregion IPreviewItem
    }
}
