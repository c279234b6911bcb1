/*
 * Defines a Button for one entry on a service menu page, which is either an in-app message or an
 * Ainet menu item depending on the constructor used. Each constructor records its IDs and puts the
 * menu text in Content and the subtext in ToolTip, with the tooltip popup disabled. It also sets
 * the icon and wires up the caller's click handler. Icon, NewsCountVisibility and
 * SubTextVisibility are dependency properties, so they can be set from bindings and styles. Fields
 * that do not apply to the chosen kind stay at -1.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Drawing;


namespace MovieStudio.Controls
{
    public class ServiceMenuPageButton : Button
    {
        /// <summary>
        /// Defaults are no icon and both visibilities Visible, until a constructor or caller
        /// changes them.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(ImageSource), typeof(ServiceMenuPageButton), new PropertyMetadata(null));
        public static readonly DependencyProperty NewsCountVisibilityProperty = DependencyProperty.Register("NewsCountVisibility", typeof(Visibility), typeof(ServiceMenuPageButton), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty SubTextVisibilityProperty = DependencyProperty.Register("SubTextVisibility", typeof(Visibility), typeof(ServiceMenuPageButton), new PropertyMetadata(Visibility.Visible));

        [System.ComponentModel.Category("Layout"),
        System.ComponentModel.Description("Gets or sets the type enum of the button.")]
        public ServiceMenuPageButtonTypeEnum ButtonType
        {
            // A plain auto-property rather than a dependency property, so it cannot be the target
            // of a binding; each constructor sets it once.
            get; 
            set;
        }

        /// <summary>
        /// Always reports false and ignores any value written to it.
        /// </summary>
        public bool? IsChecked
        {
            get { return false; }
            set { }
        }

        [System.ComponentModel.Category("Appearance"),
         System.ComponentModel.Description("Gets or sets the icon of the button.")]
        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        [System.ComponentModel.Category("Appearance"),
         System.ComponentModel.Description("Gets or sets the visibility of newsCount.")]
        public Visibility NewsCountVisibility
        {
            get { return (Visibility)GetValue(NewsCountVisibilityProperty); }
            set { SetValue(NewsCountVisibilityProperty, value); }
        }

        [System.ComponentModel.Category("Appearance"),
         System.ComponentModel.Description("Gets or sets the visibility of subtext.")]
        public Visibility SubTextVisibility
        {
            get { return (Visibility)GetValue(SubTextVisibilityProperty); }
            set { SetValue(SubTextVisibilityProperty, value); }
        }

        /// <summary>
        /// -1 means "not applicable": the in-app constructor fills only the type and index, and the
        /// Ainet constructor fills only the menu ID.
        /// </summary>
        private int m_ainetMenuID = -1;
        private int m_inAppMessageType = -1;
        private int m_indexOfMessage = -1;







        public ServiceMenuPageButton(int inAppMessageType, int indexOfMessage, string menuText, string subText, ImageSource image, RoutedEventHandler ServiceEvent)
        {
            // The subtext is stored in ToolTip, but with the tooltip service disabled it never
            // shows as a hover popup.
            ToolTipService.SetIsEnabled(this, false);

            ButtonType = ServiceMenuPageButtonTypeEnum.InAppMessage;

            m_inAppMessageType = inAppMessageType;
            m_indexOfMessage = indexOfMessage;
            Content = menuText;
            ToolTip = subText;
            Icon = image;
            // The caller's handler receives the clicks; it can tell entries apart through
            // ButtonType and the ID properties.
            this.Click += ServiceEvent;

            // An empty subtext collapses the subtext area. subText must be non-null, because its
            // Length is read here.
            if (subText.Length <= 0)
                SubTextVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Ainet-menu variant: InAppMessageType and IndexOfMessage keep their -1 defaults.
        /// </summary>
        public ServiceMenuPageButton(int ainetID, string menuText, string subText, ImageSource image, RoutedEventHandler ServiceEvent)
        {
            ToolTipService.SetIsEnabled(this, false);

            ButtonType = ServiceMenuPageButtonTypeEnum.AinetMenu;

            m_ainetMenuID = ainetID;
            Content = menuText;
            ToolTip = subText;
            Icon = image;
            this.Click += ServiceEvent;

            if (subText.Length <= 0)
                SubTextVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns -1 for buttons built with the in-app message constructor.
        /// </summary>
        public int AinetMenuID
        {
            get 
            {
                return m_ainetMenuID;
            }
        }

        /// <summary>
        /// Returns -1 for buttons built with the Ainet constructor.
        /// </summary>
        public int InAppMessageType
        {
            get
            {
                return m_inAppMessageType;
            }
        }

        public int IndexOfMessage
        {
            get
            {
                return m_indexOfMessage;
            }
        }



        public void SetNewsCountCollapsed()
        {
            // Hides the news counter through its dependency property.
            NewsCountVisibility = Visibility.Collapsed;
        }


    }
}
