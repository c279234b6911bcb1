/*
 * A button for a service menu page, built either for an in-app message identified by type and
 * index, or for an Ainet menu entry identified by ID. Each constructor sets the text, icon and the
 * caller's click handler, and records ButtonType. It also collapses the sub text when that text is
 * empty. Identifiers not used by a button's kind stay -1. Dependency properties for the icon and
 * for the visibility of the sub text and news count sit alongside these.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MovieStudio.Controls
{
    public class ServiceMenuPageButton : Button
    {
        #region Dependency Properties
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(ImageSource), typeof(ServiceMenuPageButton),
            new PropertyMetadata(null));
        #endregion

        #region Properties
        [System.ComponentModel.Description("Gets or sets the type enum of the button.")]
        [System.ComponentModel.Category("Layout")]
        public ServiceMenuPageButtonTypeEnum ButtonType { get; set; }

        public bool? IsChecked
        {
            get
            {
                return false;
            }
            set
            {
            }
        }


        [System.ComponentModel.Description("Gets or sets the icon of the button.")]
        [System.ComponentModel.Category("Appearance")]
        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
        #endregion

        #region Dependency Properties
        /// <summary>
        /// Both visibilities default to Visible.
        /// </summary>
        public static readonly DependencyProperty NewsCountVisibilityProperty = DependencyProperty.Register("NewsCountVisibility", typeof(Visibility), typeof(ServiceMenuPageButton),
            new PropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty SubTextVisibilityProperty = DependencyProperty.Register("SubTextVisibility", typeof(Visibility), typeof(ServiceMenuPageButton),
            new PropertyMetadata(Visibility.Visible));
        #endregion

        #region Properties
        [System.ComponentModel.Description("Gets or sets the visibility of newsCount.")]
        [System.ComponentModel.Category("Appearance")]
        public Visibility NewsCountVisibility
        {
            get { return (Visibility)GetValue(NewsCountVisibilityProperty); }
            set { SetValue(NewsCountVisibilityProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets the visibility of subtext.")]
        [System.ComponentModel.Category("Appearance")]
        public Visibility SubTextVisibility
        {
            get { return (Visibility)GetValue(SubTextVisibilityProperty); }
            set { SetValue(SubTextVisibilityProperty, value); }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// subText must not be null, since its Length is read. It is kept in ToolTip while tooltip
        /// display is turned off for this button.
        /// </summary>
        public ServiceMenuPageButton(int inAppMessageType,int indexOfMessage, string menuText, string subText, ImageSource image, RoutedEventHandler ServiceEvent)
            : base()
        {
            ToolTipService.SetIsEnabled(this, false);

            // AinetMenuID stays -1 for buttons made here.
            ButtonType = ServiceMenuPageButtonTypeEnum.InAppMessage;
            m_inAppMessageType = inAppMessageType;
            m_indexOfMessage = indexOfMessage;

            this.Content = menuText;
            this.ToolTip = subText;
            this.Icon = image;
            this.Click += ServiceEvent;
            // An empty sub text collapses SubTextVisibility, which otherwise stays at its default
            // of Visible.
            if (subText.Length <= 0)
                this.SubTextVisibility = Visibility.Collapsed;
        }

        public ServiceMenuPageButton(int ainetID, string menuText, string subText, ImageSource image, RoutedEventHandler ServiceEvent)
            : base()
        {
            ToolTipService.SetIsEnabled(this, false);

            // InAppMessageType and IndexOfMessage stay -1 for buttons made here.
            ButtonType = ServiceMenuPageButtonTypeEnum.AinetMenu;
            m_ainetMenuID = ainetID;
            this.Content = menuText;
            this.ToolTip = subText;
            this.Icon = image;
            this.Click += ServiceEvent;
            if (subText.Length <= 0)
                this.SubTextVisibility = Visibility.Collapsed;
        }
        #endregion

        #region Properties
        /// <summary>
        /// These IDs are read-only from outside and set only by the constructors; -1 marks each
        /// kind of ID a button does not carry.
        /// </summary>
        private int m_ainetMenuID = -1;
        public int AinetMenuID
        {
            get { return m_ainetMenuID; }
        }

        private int m_inAppMessageType = -1;
        public int InAppMessageType
        {
            get { return m_inAppMessageType; }
        }

        private int m_indexOfMessage = -1;
        public int IndexOfMessage
        {
            get { return m_indexOfMessage; }
        }

        #endregion

        #region public methods
        /// <summary>
        /// Hides the news count; setting NewsCountVisibility directly shows it again.
        /// </summary>
        public void SetNewsCountCollapsed()
        {
            this.NewsCountVisibility = Visibility.Collapsed;
        }
        #endregion
    }
}
