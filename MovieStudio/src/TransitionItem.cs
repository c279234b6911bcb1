/*
 * Shows a transition on the timeline with a name and a 96-pixel icon. A new transition takes its
 * URI, icon and localized name from an EffectXml. One rebuilt from saved data asks the main
 * window's transition detail provider for the icon and name by URI. Only the URI and duration go
 * into the data; the name and icon URI are kept on the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MovieStudio.Interfaces;
using MovieStudio.Interop.EffectXml;
using MovieStudio.Interop.ItemData;
using Ash_Lang2;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for TransitionItem.xaml
    /// </summary>
    public partial class TransitionItem : UserControl, Interfaces.ITimelineVisualItem
    {
        private TransitionItemData m_data = new TransitionItemData();

        private Peru.Uri m_iconURI;
        private string m_sName;

        public TransitionItem(double fDuration, EffectXml effectXml)
        {
            this.InitializeComponent();
            this.DataContext = this;
            m_data.URI = effectXml.GetEffectUri();
            m_iconURI = effectXml.GetIconURIForSize(96);
            // The name is resolved once here from the effect's text ID and default text, and is
            // not refreshed afterwards.
            m_sName = AshLangManager.GetLocalString(effectXml.GetTextID(), effectXml.GetDefaultText());
            m_data.Duration = fDuration;
            this.Height = Classes.GlobalDefines.timeline_transitionitem_height;
        }

        public TransitionItem(TransitionItemData data)
        {
            this.InitializeComponent();
            this.DataContext = this;
            m_data = data;

            // The saved data holds only the URI, so the icon and the name are looked up from it.
            Controls.TransitionDetailProvider prov = MainWindow.Instance.GetTransitionDetailProvider();
            m_iconURI = prov.GetIconUri96(m_data.URI);
            m_sName = prov.GetLocalizedName(m_data.URI);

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
                if (m_iconURI != null)
                {
                    // Each read builds a new BitmapImage from the string form of the icon URI.
                    BitmapImage bi = new BitmapImage(new Uri(m_iconURI.ToString()));
                    if (bi.CanFreeze)
                    {
                        // Freezing makes the bitmap read-only, so WPF can share it across threads
                        // and skip change tracking.
                        bi.Freeze(); // http://create.msdn.com/en-US/education/catalog/article/Perf_Recommendations_11
                    }
                    return bi;
                }
                return null;
            }
        }

        public ItemData Data
        {
            get { return m_data; }
        }

        #region ITimelineVisualItem Members

        public bool DisplayResizers
        {
            set
            {
                // Hidden rather than Collapsed, so the resizers keep their layout space while not
                // shown.
                if (value)
                {
                    this.resizerLeft.Visibility = System.Windows.Visibility.Visible;
                    this.resizerRight.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    this.resizerLeft.Visibility = System.Windows.Visibility.Hidden;
                    this.resizerRight.Visibility = System.Windows.Visibility.Hidden;
                }
            }
        }

        #endregion
    }
}
