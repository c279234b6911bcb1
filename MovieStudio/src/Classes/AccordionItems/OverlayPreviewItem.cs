/*
 * Represents one text overlay preset, such as small white or big black text, as a bindable item in
 * a preview list. Its label comes from the overlay type, and a lowercase copy of it is searched by
 * UpdateFilter, whose result appears through IsItemVisible. Selection, size and visibility changes
 * are announced through PropertyChanged, and the image size follows the main window's overlay
 * scale value. The threading, loading and context-menu members here do nothing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Ash_Lang2.Interop;

namespace MovieStudio.Classes.AccordionItems
{
    public class OverlayPreviewItem : IPreviewItem, INotifyPropertyChanged
    {
        /// <summary>
        /// The enum names are built into the icon resource path, so renaming a member changes which
        /// image file is loaded.
        /// </summary>
        public enum OverlayType
        {
            ot_SmallWhiteText = 0,
            ot_MidsizeWhiteText,
            ot_BigWhiteText,
            ot_SmallBlackText,
            ot_MidsizeBlackText,
            ot_BigBlackText
        };

        protected string m_sLabel;
        protected string m_sDefaultText;

        protected bool m_bIsItemVisible;
        /// <summary>
        /// Lowercase copy of the label, computed once in the constructor and used for caption
        /// search.
        /// </summary>
        protected string m_sLabelForSearch;

        protected bool m_bSelected;

        public OverlayPreviewItem(OverlayType type)
        {
            m_bIsItemVisible = true;
            m_bSelected = false;

            m_sDefaultText = Lang._("MovieStudio.OverlayPreviewItem.Defaulttext", "Please enter your text.");
            m_sLabel = utils.OverlayTypeToA(type);
            m_sLabelForSearch = m_sLabel.ToLower();
            m_Type = type;
        }

        public string DefaultText
        {
            get
            {
                return m_sDefaultText;
            }
        }
        /// <summary>
        /// Also notifies SelectedOpacity, so bindings on that name are refreshed together with
        /// Selected.
        /// </summary>
        public bool Selected
        {
            get
            {
                return m_bSelected;
            }
            set
            {
                m_bSelected = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Selected"));
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectedOpacity"));
                }
            }
        }
        /// <summary>
        /// Example: ot_BigBlackText loads "/Resources/textoverlayicon_ot_BigBlackText.png"; the
        /// image is fetched again on every get.
        /// </summary>
        public ImageSource Icon { get { return utils.getImageSourceFromResourceFile("/Resources/textoverlayicon_" + m_Type.ToString() + ".png", false); } }
        public string Label
        {
            get
            {
                return m_sLabel;
            }
        }
        public String SubLabel
        {
            get
            {
                return "";
            }
        }

        public double ImageWidth
        {
            get { return MainWindow.Instance.GetOverlayFileListItemScaleValue(); }
        }

        /// <summary>
        /// The height is always 1.2 times the width; a scale value of 100 gives 100 by 120.
        /// </summary>
        public double ImageHeight
        {
            get { return (MainWindow.Instance.GetOverlayFileListItemScaleValue() * 1.2); }
        }
        protected OverlayType m_Type;
        public OverlayType Type
        {
            get { return m_Type;}
        }
        public PreviewItemType getItemType { get { return PreviewItemType.pit_ovelay; } }
        /// <summary>
        /// Nothing is reloaded; the size properties are only announced again.
        /// </summary>
        public void ReloadThumbnail()
        {
            RefreshSize();
        }

        // Declare the event
        public event PropertyChangedEventHandler PropertyChanged;

        void firePropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }

        }
        public void RefreshSize()
        {
            firePropertyChanged("ImageWidth");
            firePropertyChanged("ImageHeight");
        }

        public void CancelPendingThreads()
        {
            return;
        }


        public bool IsLoading
        {
            get
            {
                return false;
            }
        }
        public bool DoDisplayItemActionContainer
        {
            get { return false; }
        }

        public void AddContextMenuEntry(MainCommands command)
        {
            return;
        }

        /// <summary>
        /// The type switch for pure text sets visibility first, then a non-empty caption replaces
        /// that result, so a hidden text item becomes visible again when its label matches.
        /// </summary>
        public void UpdateFilter(PreviewItemFilter filter)
        {
            m_bIsItemVisible = filter.EnabledItemTypes[PreviewItemFilter.FilterItemTypes.it_PureText];
            if (filter.FilterCaption.Length > 0)
            {
                // The lowercase label is searched with an ordinal, case-sensitive Contains, so
                // only a caption in lowercase letters can match.
                m_bIsItemVisible = m_sLabelForSearch.Contains(filter.FilterCaption) == true;
            }
            firePropertyChanged("IsItemVisible");
        }

        public Visibility IsItemVisible
        {
            get
            {
                if (m_bIsItemVisible == false)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
    }
}
