/*
 * A trial banner with a buy button. Update asks the native registration call whether this is a
 * trial, shows or collapses the bar, and rebuilds the days-left label from localized text in which
 * asterisks mark bold runs. In the designer both checks return fixed values, trial with 8 days
 * left, so the bar previews as visible with plural text. The button handler calls the web target
 * helper and a native menu command, then runs Update again.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using IxveNo;
using MovieStudio.Classes;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for BuyNowBar.xaml
    /// </summary>
    public partial class BuyNowBar : System.Windows.Controls.UserControl
    {

        /// <summary>
        /// Evaluated once when the type is initialized, so a throwaway DependencyObject is asked
        /// instead of an instance.
        /// </summary>
        public static readonly bool IsInDesignMode = DesignerProperties.GetIsInDesignMode(new DependencyObject());

        public BuyNowBar()
        {
            InitializeComponent();
        }

        private static bool isTrial()
        {
            if (IsInDesignMode)
                return true;

            // A result of 0 is treated as trial and any other value as full version.
            int nResult = IxveNo.IxveNo2.ainet_RegistrationManagerIsFullVersion();
            return nResult == 0;
        }

        private static int getTrialDaysLeft()
        {
            if (IsInDesignMode)
                return 8;
            return IxveNo.IxveNo2.ainet_RegistrationManagerGetTrialDaysLeft();
        }

        /// <summary>
        /// Sets visibility before building the label, and the label is only rebuilt while the bar
        /// is shown.
        /// </summary>
        public void Update()
        {
            if (isTrial())
            {
                Visibility = Visibility.Visible; // this control is collapsed when it is not the Trial version.
                updateBuyNowLabelText();
            }
            else
            {
                Visibility = Visibility.Collapsed;
            }
        }

        private void updateBuyNowLabelText()
        {
            // Cleared first so repeated Update calls don't pile up runs; if the trial check now
            // fails, the label stays empty.
            BuyNowDaysLeftLabel.Children.Clear();

            if (isTrial())
            {
                int nDaysLeft = getTrialDaysLeft();
                // Picks the text by days left: 0 or less gives the expired text, exactly 1 the
                // singular text, otherwise the count replaces %DAYS%, so 5 gives "*5 days* left of
                // your trial period.".
                string sBuyNowTextToUse = nDaysLeft <= 0
                                              ? EvmeNex2.Interop.Lang._("BuyNowBar.Trial.Expired", "Your trial period has expired.")
                                              : nDaysLeft == 1
                                                    ? EvmeNex2.Interop.Lang._("BuyNowBar.Tiral.DayLeft", "Only *one day* left of your trial period.")
                                                    : EvmeNex2.Interop.Lang._("BuyNowBar.Trial.DaysLeft", "*%DAYS% days* left of your trial period.").Replace("%DAYS%", nDaysLeft.ToString());

                // Splitting on '*' yields alternating plain and bold pieces; "*5 days* left..."
                // gives "", "5 days" and " left...", and the second becomes bold.
                string[] asTextBlockBreakUps = sBuyNowTextToUse.Split(new char[] { '*' });
                bool bBoldScan = false;
                foreach (string sText in asTextBlockBreakUps)
                {
                    if (String.IsNullOrEmpty(sText) == false)
                    {
                        TextBlock block2 = new TextBlock();
                        block2.Text = sText;
                        if (bBoldScan == true)
                        {
                            block2.FontWeight = FontWeights.Bold;
                        }
                        BuyNowDaysLeftLabel.Children.Add(block2);
                    }
                    // Toggles for empty pieces too, so a leading '*' still makes the next piece
                    // bold.
                    bBoldScan = !bBoldScan;
                }
            }
        }//updateBuyNowLabelText

        private void BuyNowButtonClick(object sender, RoutedEventArgs e)
        {
            IxveNoManager.OpenWebTargetInBrowser2("buynow", "x-pos=buynow_bottom_bar");
            // EnsureHandle creates the interop window's handle if it doesn't exist yet, so the
            // native call always gets one.
            IxveNo2.ainet_ProcessMenuItem(MainWindow.Instance.AshInetInteropWindow.EnsureHandle(), 23);

            // Re-checked so the bar collapses if the registration state became full version.
            Update();
        }

    }
}
