/*
 * Describes one text overlay style as a list entry. The label comes from utils.OverlayTypeToA, the
 * icon from a resource named after the enum value, and both image sizes from the main window's
 * overlay scale. Because the sizes are computed on each read, RefreshSize only has to raise change
 * notifications. There is no background loading, so CancelPendingThreads does nothing and
 * IsLoading is always false.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Amf2_Mediainfo.Interop;
using MovieStudio.Interop.ThemeXml;
using MovieStudio.Interop;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using Ash_Lang2.Interop;

namespace MovieStudio.Classes.AccordionItems
{
    // Data class for item support overlay text of user selected Overlay type.
    public class OverlayPreviewItem : IPreviewItem
    {
        /// <summary>
        /// The names combine text size and colour. They are used verbatim in icon resource paths,
        /// and OverlayFactory creates one item per value in this order.
        /// </summary>
        public enum OverlayType
        {
            ot_SmallWhiteText,
            ot_MidsizeWhiteText,
            ot_BigWhiteText,
            ot_SmallBlackText,
            ot_MidsizeBlackText,
            ot_BigBlackText,
        }
        protected string m_sLabel;
        protected string m_sDefaultText;
        protected bool m_bSelected;
        protected OverlayType m_Type;

        public OverlayPreviewItem(OverlayType type)
        {
            m_bSelected = false;
            // The prompt text is looked up through Lang._, with a built-in English fallback.
            m_sDefaultText = Lang._("MovieStudio.OverlayPreviewItem.Defaulttext", "Please enter your text.");
            m_sLabel = utils.OverlayTypeToA(type);
            m_Type = type;
        }

        public string DefaultText
        {
            get { return m_sDefaultText; }
        }

        public bool Selected
        {
            get
            {
                return m_bSelected;
            }
            // Notifications are raised on every set, even when the value doesn't change.
            // SelectedOpacity is announced alongside Selected, although no such property is
            // declared here.
            set
            {
                m_bSelected = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("Selected"));
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("SelectedOpacity"));
                }
 
            }
        }
        #region IPreviewItem Members

        public ImageSource Icon
        {
            get
            {
                // The path is built from the enum name; for example, ot_BigBlackText gives
                // /Resources/textoverlayicon_ot_BigBlackText.png. A new image source is requested
                // on every read.
                return utils.getImageSourceFromResourceFile("/Resources/textoverlayicon_" + m_Type.ToString() + ".png", false);
            }
        }

        public string Label
        {
            get
            {
                return m_sLabel;
            }
        }

        public double ImageWidth
        {
            get
            {
                return MainWindow.Instance.GetOverlayFileListItemScaleValue();
            }
        }

        public double ImageHeight
        {
            get
            {
                // Height is 1.2 times the width, so a scale value of 100 gives 100 by 120.
                return MainWindow.Instance.GetOverlayFileListItemScaleValue() * 1.2;
            }
        }
        public OverlayType Type
        {
            get { return m_Type; }
        }

        /// <summary>
        /// There is nothing to reload, so only the size notifications are raised.
        /// </summary>
        public void ReloadThumbnail()
        {
            RefreshSize();
        }

        private void firePropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
        public void RefreshSize()
        {
            firePropertyChanged("ImageWidth");
            firePropertyChanged("ImageHeight");
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void CancelPendingThreads()
        {
        }

        public bool IsLoading
        {
            get { return false; }
        }
        #endregion
    }
}
