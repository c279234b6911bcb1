/*
 * Shows a modal list of service actions built when the dialog opens, from a supplied
 * ServiceMenuControl and the Ash_Inet2 and AshInetManager interop calls. executeDialog stores the
 * control, fills the panel through InitServiceMenu and then shows the window modally, while the
 * plain HandleShowModal and ShowDialog entry points throw. Each button carries either a menu id or
 * an in-app message index. Its click handler opens a web target, forwards a main-window command or
 * passes the message to the native layer. The control's Contains checks decide which in-app
 * buttons keep a visible news count, and clicks update or remove those entries.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using Ash_Inet;
using AinetMenuID = Ash_Inet.Ash_Inet2.AinetMenuID;
using AinetResult = Ash_Inet.Ash_Inet2.AinetResult;
using InAppMessageType = Ash_Inet.Ash_Inet2.InAppMessageType;
using Ash_Lang2.Interop;
using MovieStudio.Controls;
using MovieStudio.Classes;

namespace MovieStudio.Dialogs
{
    public partial class ServiceMenuDialog : BaseWindow
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Set by executeDialog before the panel is filled; InitServiceMenu and both click handlers
        /// read it, and clicks update it.
        /// </summary>
        private ServiceMenuControl m_serviceMenu = null;

        public ServiceMenuDialog()
        {
            this.InitializeComponent();

            // Only an OK button; the menu acts through its own buttons.
            DialogButtons = MessageBoxButton.OK;
            HelpTopic = GlobalDefines.HelpIDServiceMenuDialog;

            Loaded += ServiceMenuDialog_Loaded;
        }

        #region ========== Event-Handling ========== 

        void ServiceMenuDialog_Loaded(object sender, RoutedEventArgs e)
        {
            string title = Lang._("MovieStudio.ServiceMenuDialog.Title", "Service Menu");
            Title = title;
            wizardtitle.Data.Title = title;
            wizardtitle.Data.DisplayDescription = false;
        }

        #endregion ========== Event-Handling ========== 

        #region ========== BaseWindow ========== 

        /// <summary>
        /// The generic show paths refuse, since executeDialog fills the panel before it calls
        /// ShowModal.
        /// </summary>
        public override bool HandleShowModal()
        {
            throw new NotImplementedException("use \"executeDialog\" instead");
        }


        /// <summary>
        /// Hides the inherited Window.ShowDialog for calls made through this type, with the same
        /// refusal.
        /// </summary>
        public bool ShowDialog()
        {
            throw new NotImplementedException("use \"executeDialog\" instead");
        }


        #endregion ========== BaseWindow ========== 

        #region ========== Methoden ========== 

        public bool executeDialog(Window parent, ServiceMenuControl serviceMenuControl)
        {
            // Without a control nothing is shown and false is returned.
            if (serviceMenuControl == null)
            {
                return false;
            }

            m_serviceMenu = serviceMenuControl;

            InitServiceMenu();

            return ShowModal(parent);
        }

        /// <summary>
        /// Buttons are appended in a fixed order: buy now only if the control contains it, then
        /// marketplace and more downloads. When any of the three channels is enabled, one button
        /// follows for each usable in-app message, and check-for-update is added last if no update
        /// message exists.
        /// </summary>
        private void InitServiceMenu()
        {
            int menuID = -1;
            IntPtr valueNative = IntPtr.Zero;
            string text = string.Empty;

            ServiceMenuPageButton serviceMenuButton = null;

            if (m_serviceMenu != null && m_serviceMenu.Contains(AinetMenuID.AINET_MENUID_BUYNOW))
            {
                menuID = (int)AinetMenuID.AINET_MENUID_BUYNOW;

                // The label comes from the buy-now text id. The native wide string is copied with
                // PtrToStringUni before ainet_FreeWideString releases it, so these two calls must
                // keep this order.
                valueNative = Ash_Inet2.ainet_GetMenuItemsTextByMenuID((int)AinetMenuID.AINET_MENUTEXTID_BUYNOW);

                text = Marshal.PtrToStringUni(valueNative);

                Ash_Inet2.ainet_FreeWideString(valueNative);

                // The buy-now button keeps its news count visible, while the fixed buttons below
                // collapse theirs.
                serviceMenuButton = new ServiceMenuPageButton(menuID, text, String.Empty, GetIconForMenuID((int)AinetMenuID.AINET_MENUTEXTID_BUYNOW), ServiceMenuButton_OnClick);

                this.ServiceMenuPanel.Children.Add(serviceMenuButton);
            }

            // marketplace page always displayed
            menuID = (int)AinetMenuID.AINET_MENUID_MARKETPLACE;

            valueNative = Ash_Inet2.ainet_GetMenuItemsTextByMenuID(menuID);

            text = Marshal.PtrToStringUni(valueNative);

            Ash_Inet2.ainet_FreeWideString(valueNative);

            serviceMenuButton = new ServiceMenuPageButton(menuID, text, String.Empty, GetIconForMenuID(menuID), ServiceMenuButton_OnClick);

            this.ServiceMenuPanel.Children.Add(serviceMenuButton);

            serviceMenuButton.SetNewsCountCollapsed();

            // more downloads page always displayed
            menuID = (int)AinetMenuID.AINET_MENUID_MOREDOWNLOADS;

            valueNative = Ash_Inet2.ainet_GetMenuItemsTextByMenuID(menuID);

            text = Marshal.PtrToStringUni(valueNative);

            Ash_Inet2.ainet_FreeWideString(valueNative);

            serviceMenuButton = new ServiceMenuPageButton(menuID, text, String.Empty, GetIconForMenuID(menuID), ServiceMenuButton_OnClick);

            this.ServiceMenuPanel.Children.Add(serviceMenuButton);

            serviceMenuButton.SetNewsCountCollapsed();

            // in app messages and check for update page, only if the channels are enabled
            try
            {
                if (AshInetManager.ChannelsGetEnabled("-updates-") ||
                    AshInetManager.ChannelsGetEnabled("-upgrades-") ||
                    AshInetManager.ChannelsGetEnabled("-cross-"))
                {
                    int numInAppMessages = AshInetManager.GetInAppMessageCount();
                    bool updateMessageAvailable = false;

                    // Messages are addressed by index from 0 to count minus 1, and each button
                    // keeps its index for ainet_ProcessInAppMessage. Types other than update,
                    // upgrade and cross-offer get no button.
                    for (int index = 0; index < numInAppMessages; index++)
                    {
                        InAppMessageType type = AshInetManager.GetInAppMessageType(index);

                        if (type == InAppMessageType.INAPPMESSAGETYPE_UPDATE)
                        {
                            // Set for any update message, even one that gets no button because its
                            // text or name is empty, and so it suppresses check-for-update.
                            updateMessageAvailable = true;

                            string messageText = AshInetManager.GetInAppMessageText(index);
                            string messageName = AshInetManager.GetInAppMessageName(index);

                            // Messages missing text or name get no button. The news count stays
                            // visible only when the control still lists this message type.
                            if (messageText.Length > 0 && messageName.Length > 0)
                            {
                                serviceMenuButton = new ServiceMenuPageButton((int) type, index, messageText, messageName, GetIconForInAppMessage(type), ServiceInAppMessageButton_OnClick);
                            
                                this.ServiceMenuPanel.Children.Add(serviceMenuButton);
                            
                                if (m_serviceMenu == null || !m_serviceMenu.Contains(type))
                                {
                                    serviceMenuButton.SetNewsCountCollapsed();
                                }
                            }
                        }
                        else if(type == InAppMessageType.INAPPMESSAGETYPE_UPGRADE)
                        {
                            string messageText = AshInetManager.GetInAppMessageText(index);
                            string messageName = AshInetManager.GetInAppMessageName(index);
                            
                            if (messageText.Length > 0 && messageName.Length > 0)
                            {
                                serviceMenuButton = new ServiceMenuPageButton((int)type, index, messageText, messageName, GetIconForInAppMessage(type), ServiceInAppMessageButton_OnClick);
                            
                                this.ServiceMenuPanel.Children.Add(serviceMenuButton);
                            
                                if (m_serviceMenu == null || !m_serviceMenu.Contains(type))
                                {
                                    serviceMenuButton.SetNewsCountCollapsed();
                                }
                            }
                        }
                        else if (type == InAppMessageType.INAPPMESSAGETYPE_CROSSOFFER)
                        {
                            string messageText = AshInetManager.GetInAppMessageText(index);
                            string messageName = AshInetManager.GetInAppMessageName(index);

                            if (messageText.Length > 0 && messageName.Length > 0)
                            {
                                serviceMenuButton = new ServiceMenuPageButton((int)type, index, messageText, messageName, GetIconForInAppMessage(type), ServiceInAppMessageButton_OnClick);

                                this.ServiceMenuPanel.Children.Add(serviceMenuButton);

                                if (m_serviceMenu == null || !m_serviceMenu.Contains(type))
                                {
                                    serviceMenuButton.SetNewsCountCollapsed();
                                }
                            }
                        }
                    }

                    // Check-for-update is offered only when no update message was found.
                    if (!updateMessageAvailable)
                    {
                        menuID = (int)AinetMenuID.AINET_MENUID_CHECKUPDATE;

                        valueNative = Ash_Inet2.ainet_GetMenuItemsTextByMenuID(menuID);

                        text = Marshal.PtrToStringUni(valueNative);

                        Ash_Inet2.ainet_FreeWideString(valueNative);

                        serviceMenuButton = new ServiceMenuPageButton(menuID, text, String.Empty, GetIconForMenuID(menuID), ServiceMenuButton_OnClick);

                        this.ServiceMenuPanel.Children.Add(serviceMenuButton);

                        serviceMenuButton.SetNewsCountCollapsed();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Exception(ex);
            }
        }

        /// <summary>
        /// Maps a menu id to a resource key; the buy-now case matches the text id that
        /// InitServiceMenu passes for that button. Unknown ids return null, and FindResource throws
        /// if a key is missing from the resource lookup.
        /// </summary>
        private ImageSource GetIconForMenuID(int id)
        {
            string resourceKey = null;

            if (id == (int)AinetMenuID.AINET_MENUID_MARKETPLACE)
            {
                resourceKey = "ServiceMenuStyle.Icon.Marketplace";
            }
            if (id == (int)AinetMenuID.AINET_MENUTEXTID_BUYNOW)
            {
                resourceKey = "ServiceMenuStyle.Icon.BuyNow";
            }
            if (id == (int)AinetMenuID.AINET_MENUID_MOREDOWNLOADS)
            {
                resourceKey = "ServiceMenuStyle.Icon.MoreDownloads";
            }
            if (id == (int)AinetMenuID.AINET_MENUID_CHECKUPDATE)
            {
                resourceKey = "ServiceMenuStyle.Icon.CheckUpdate";
            }

            if (!String.IsNullOrEmpty(resourceKey))
            {
                return (ImageSource)this.FindResource(resourceKey);
            }

            return null;
        }

        /// <summary>
        /// Same mapping for in-app message types; any other type returns null.
        /// </summary>
        private ImageSource GetIconForInAppMessage(InAppMessageType type)
        {
            string resourceKey = null;

            if (type == InAppMessageType.INAPPMESSAGETYPE_UPDATE)
            {
                resourceKey = "ServiceMenuStyle.Icon.Update";
            }
            if (type == InAppMessageType.INAPPMESSAGETYPE_UPGRADE)
            {
                resourceKey = "ServiceMenuStyle.Icon.Upgrade";
            }
            if (type == InAppMessageType.INAPPMESSAGETYPE_CROSSOFFER)
            {
                resourceKey = "ServiceMenuStyle.Icon.Crossoffer";
            }

            if (!String.IsNullOrEmpty(resourceKey))
            {
                return (ImageSource)this.FindResource(resourceKey);
            }

            return null;
        }

        #endregion ========== Methoden ========== 

        #region ========== Event-Handling ========== 

        private void ServiceMenuButton_OnClick(object sender, RoutedEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            ServiceMenuPageButton smpb = (ServiceMenuPageButton)fe;

            AinetMenuID type = (AinetMenuID)smpb.AinetMenuID;
            
            // More downloads only opens its web target and returns before any main command or
            // news-count handling.
            if (type == AinetMenuID.AINET_MENUID_MOREDOWNLOADS)
            {
                AshInetManager.OpenWebTargetInBrowser2("moredownloads", "x-pos=service_menu");
                return;
            }

            // Buy now opens its web target and then also goes on to the main command below.
            if (type == AinetMenuID.AINET_MENUID_BUYNOW)
            {
                AshInetManager.OpenWebTargetInBrowser2("buynow", "x-pos=service_menu");
            }

            // The menu id plus GlobalDefines.ainetprefix forms the MainCommands value that the
            // main window handles.
            MainCommands command = (MainCommands)(GlobalDefines.ainetprefix + (uint)type);
            
            MainWindow.Instance.HandleMainCommand(command);

            // Only in the full version is the control's buy-now state refreshed and the button's
            // news count collapsed.
            if (CMainMenuFactory.GetVersionFeatures() == CMainMenuFactory.VersionFeatures.FULL)
            {
                if (m_serviceMenu != null)
                {
                    m_serviceMenu.UpdateBuyNowShown();
                }

                smpb.SetNewsCountCollapsed();
            }
        }

        private void ServiceInAppMessageButton_OnClick(object sender, RoutedEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            ServiceMenuPageButton smpb = (ServiceMenuPageButton)fe;

            // The count is collapsed and the type removed from the control before processing, so a
            // later InitServiceMenu shows this type's buttons without a news count.
            smpb.SetNewsCountCollapsed();

            if (m_serviceMenu != null)
            {
                m_serviceMenu.Remove((InAppMessageType)smpb.InAppMessageType);
            }

            // The native call gets the handle from AshInetInteropWindow.EnsureHandle and the
            // stored message index; a shutdown result ends the application.
            AinetResult result = Ash_Inet2.ainet_ProcessInAppMessage(MainWindow.Instance.AshInetInteropWindow.EnsureHandle(), smpb.IndexOfMessage);

            if (result == AinetResult.AINET_RESULT_SHUTDOWN)
            {
                Application.Current.Shutdown();
            }
        }

        #endregion ========== Event-Handling ========== 
    }
}
