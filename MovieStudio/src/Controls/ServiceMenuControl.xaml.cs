/*
 * Tracks how many service-menu entries are pending: the in-app messages reported by
 * AshInetManager, plus one extra entry when a buy-now offer applies. It shows the InAppMessage
 * element only while that total is above zero. The message list is built lazily, once, either when
 * the control loads or when Contains is first called, whichever comes first. Buy-now is offered
 * unless CMainMenuFactory reports VNR or the FULL feature set. The service button opens
 * ServiceMenuDialog with this control as an argument, and Contains and Remove let callers query or
 * drop entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using Ash_Inet;
using static Ash_Inet.Ash_Inet2;
using MovieStudio.Interop;
using MovieStudio.Interop.ItemData;
using MovieStudio.Classes;
using MovieStudio.Dialogs;

namespace MovieStudio.Controls
{
    public partial class ServiceMenuControl : NotifyPropertyChangedUserControl
    {
        public ServiceMenuControl()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this control's own properties, such as
            // InAppMessageCount.
            this.DataContext = this;

            // initialize the list of in app messages and the buynow state
            m_bShowBuyNow = false;
            // A null list marks "not yet initialized"; Loaded and both Contains overloads test for
            // null so InitAppMessages runs only once.
            m_aInAppMessages = null;
            // Goes through the setter so the visibility logic runs at construction; it needs
            // InAppMessage, which exists only after InitializeComponent. With buy-now off and a
            // count of 0, the element starts collapsed.
            InAppMessageCount = 0;
        }

        public int InAppMessageCount
        {
            get { return m_inAppMessageCount; }
            protected set 
            { 
                // The stored value is the given count clamped at 0, plus one if buy-now is shown.
                // For example, 2 with buy-now gives 3, and -1 with buy-now gives 1.
                m_inAppMessageCount = value;
                
                // min/max handling
                if (m_inAppMessageCount < 0)
                    m_inAppMessageCount = 0;

                // add the buynow if it should be showed
                if (m_bShowBuyNow)
                    m_inAppMessageCount++;

                // Visibility is written only when it actually changes.
                if (m_inAppMessageCount == 0)
                {
                    if (InAppMessage.Visibility != Visibility.Collapsed)
                        InAppMessage.Visibility = Visibility.Collapsed;
                }
                else
                {
                    if (InAppMessage.Visibility != Visibility.Visible)
                        InAppMessage.Visibility = Visibility.Visible;
                }
                
                firePropertyChanged("InAppMessageCount"); 
            }
        }

        private void InitAppMessages()
        {
            m_aInAppMessages = new List<InAppMessageType>();

            // Design-time
            // Since the Ash_Inet.dll is loaded, the AshInetManager does some HTML polling and this blocks the UI thread!
            // Therefore don't load this informations in design-time.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                // In design mode the list stays empty and buy-now is turned on, but the method
                // returns before InAppMessageCount is reassigned, so the displayed count is left
                // as it was.
                m_bShowBuyNow = true;
                return;
            }

            // Types are fetched by index, from 0 to count-1.
            int count = AshInetManager.GetInAppMessageCount();
            for (int i = 0; i < count; i++)
                m_aInAppMessages.Add(AshInetManager.GetInAppMessageType(i));


            // buy now available?
            if (!CMainMenuFactory.IsVNR() && CMainMenuFactory.GetVersionFeatures() != CMainMenuFactory.VersionFeatures.FULL)
                m_bShowBuyNow = true;
            else
                m_bShowBuyNow = false;

            // Raises IsBuyNowShown so bindings re-read it after the flag is recomputed above.
            firePropertyChanged("IsBuyNowShown");


            // Must come after m_bShowBuyNow is decided, because the setter adds one for the
            // buy-now entry.
            InAppMessageCount = count;

            
        }


        /// <summary>
        /// Loaded can fire more than once, and the list may already have been built by Contains, so
        /// the null check keeps initialization to a single run.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Init are network checks that update for new in-app and info messages
            // This could take a second.
            if (m_aInAppMessages == null)
                InitAppMessages();
            
        }

        private void ServiceButton_Click(object sender, RoutedEventArgs e)
        {
            ServiceMenuDialog dlg = new ServiceMenuDialog();
            // The dialog is opened over MainWindow.Instance and is given this control.
            dlg.executeDialog(MainWindow.Instance, this);
        }

        public bool Contains(Ash_Inet.Ash_Inet2.InAppMessageType type)
        {
            // Initializes on demand, so this query works even before the control has loaded.
            if (m_aInAppMessages == null)
                InitAppMessages();

            return m_aInAppMessages.Contains(type);
        }

        public bool Contains(Ash_Inet.Ash_Inet2.AinetMenuID menuId)
        {
            // Only the buy-now menu ID can be contained; any other ID returns false without
            // triggering initialization.
            if (menuId != AinetMenuID.AINET_MENU_BUYNOW)
                return false;

            if (m_aInAppMessages == null)
                InitAppMessages();

            return m_bShowBuyNow;
        }

        /// <summary>
        /// Recomputes the flag with the same rule as InitAppMessages, then raises both
        /// notifications so bindings re-read the flag and the count.
        /// </summary>
        public void UpdateBuyNowShown()
        {
            if (!CMainMenuFactory.IsVNR() && CMainMenuFactory.GetVersionFeatures() != CMainMenuFactory.VersionFeatures.FULL)
                m_bShowBuyNow = true;
            else
                m_bShowBuyNow = false;

            firePropertyChanged("IsBuyNowShown");
            firePropertyChanged("InAppMessageCount"); 
        }

        public void Remove(Ash_Inet.Ash_Inet2.InAppMessageType type)
        {
            // Before initialization there is nothing to remove. List.Remove drops only the first
            // matching occurrence.
            if (m_aInAppMessages != null)
            {
                m_aInAppMessages.Remove(type);
                firePropertyChanged("InAppMessageCount"); 
            }
        }



        /// <summary>
        /// Decides whether the count setter adds one for the buy-now entry.
        /// </summary>
        private bool m_bShowBuyNow;
        private int m_inAppMessageCount;

        /// <summary>
        /// Null until InitAppMessages runs, then holds one entry per reported in-app message type.
        /// </summary>
        private List<InAppMessageType> m_aInAppMessages;
    }
}
