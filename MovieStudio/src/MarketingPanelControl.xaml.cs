/*
 * A marketing banner that starts hidden at runtime and becomes visible on load only when the
 * feature set enables marketing buttons, or in the designer. Any mouse press on it opens the
 * "upgrade" web target. SmallState swaps it to its compact layout.
 */
using Ash_Inet;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

using MovieStudio.Interop;
using System.ComponentModel;

namespace MovieStudio
{
    /// <summary>
    /// Logik für MarketingPanelControl.xaml
    /// </summary>
    public partial class MarketingPanelControl : UserControl
    {
        /// <summary>
        /// Sent as "x-pos=" plus this value when the banner is clicked; null or empty sends an
        /// empty parameter string instead.
        /// </summary>
        public string XPos { get; set; }
        public MarketingPanelControl()
        {
            InitializeComponent();
            if (!(DesignerProperties.GetIsInDesignMode(this)))
            {
                // Stays hidden until the Loaded handler has checked the feature flags.
                this.Visibility = Visibility.Hidden;
            }

            this.Loaded += new RoutedEventHandler(MarketingPanelControl_Loaded);
            // Preview (tunnelling) event, so a press anywhere over the banner, including its child
            // elements, opens the browser.
            this.PreviewMouseDown += new MouseButtonEventHandler(MarketingPanelControl_PreviewMouseDown);
            this.marketingPanelSmall.Visibility = Visibility.Hidden;

        }
        private void MarketingPanelControl_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            string strPos = string.Empty;
            if (string.IsNullOrEmpty(XPos))
            {
                AshInetManager.OpenWebTargetInBrowser2("upgrade", "");
            }
            else
            {
                AshInetManager.OpenWebTargetInBrowser2("upgrade", "x-pos=" + XPos);
            }
        }
        /// <summary>
        /// Setting true hides the full panel, shows the small one and fixes the height at 65.
        /// Setting false changes nothing, and the getter returns false in every case.
        /// </summary>
        public bool SmallState
        {
            set
            {
                if (value == true)
                {
                    this.marketingPanel.Visibility = Visibility.Hidden;
                    this.marketingPanelSmall.Visibility = Visibility.Visible;
                    this.Height = 65;
                }
            }
            get
            {
                return false;
            }
        }
        private void MarketingPanelControl_Loaded(object sender, RoutedEventArgs e)
        {
            Moviestudio instance = Moviestudio.Instance;
            Features features = instance.GetFeatures();

            if ((features.EnableMarketingButtons == true) || (DesignerProperties.GetIsInDesignMode(this)))
            {
                this.Visibility = Visibility.Visible;
            }
        }
    }
}
