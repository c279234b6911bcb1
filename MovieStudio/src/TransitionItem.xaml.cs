/*
 * Timeline control for a transition, holding transition data with a URI and duration plus a
 * localized name and a size-96 icon URI for display. One constructor reads these from effect XML;
 * the other restores them from saved data through the main window's transition detail provider.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for TransitionItem.xaml
    /// </summary>
    public partial class TransitionItem : UserControl, Interfaces.ITimelineVisualItem
    {
        private String m_sName;
        private Peru.Uri m_iconURI;
        private Interop.ItemData.TransitionItemData m_data = new Interop.ItemData.TransitionItemData();

        public TransitionItem(double fDuration, Interop.EffectXml.EffectXml effectXml)
        {
            InitializeComponent();

            this.DataContext = this;

            m_data.URI = effectXml.GetEffectUri();

            m_iconURI = effectXml.GetIconURIForSize(96);
            // The name is resolved through the language manager from the effect's text id and its
            // default text.
            m_sName = Ash_Lang2.AshLangManager.GetLocalString(effectXml.GetTextID(), effectXml.GetDefaultText());
            m_data.Duration = fDuration;
            this.Height = Classes.GlobalDefines.timeline_transitionitem_height;
        }       


        public TransitionItem(Interop.ItemData.TransitionItemData data)
        {
            InitializeComponent();

            this.DataContext = this;

            m_data = data;

            MovieStudio.Controls.TransitionDetailProvider tdp = MainWindow.Instance.GetTransitionDetailProvider();

            // Icon and name are rederived from the stored URI rather than held in the data.
            m_iconURI = tdp.GetIconUri96(m_data.URI);
            m_sName = tdp.GetLocalizedName(m_data.URI);
            this.Height = Classes.GlobalDefines.timeline_transitionitem_height;
        }

        public string TransitionItemname
        {
            get { return m_sName; }
        }
        public ImageSource TransitionItemIcon
        {
            get
            {
                // A new bitmap is built on every read; freezing makes it read-only and usable from
                // other threads. With no icon URI the property gives null.
                if (null != m_iconURI)
                {
                    BitmapImage img = new BitmapImage(new Uri(m_iconURI.ToString()));
                    if (img.CanFreeze)
                        img.Freeze();
                    return img as ImageSource;
                }
                return null;
            }
        }

        public Interop.ItemData.ItemData Data
        {
            get
            {
                return m_data;
            }
        }
    }
}
