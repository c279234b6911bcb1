/*
 * A TextBox that accepts typed input only while its text stays within a length limit and an
 * integer range, and exposes that text as a clamped int. Before each keystroke is inserted,
 * OnPreviewTextInput builds the would-be text with GetModifiedTextResult. It cancels the input if
 * that text breaks MaxDigits, MinValue or MaxValue.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows;

namespace MovieStudio.Controls
{
    public class IntegerTextBox : TextBox
    {
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        public int MaxDigits { get; set; }

        /// <summary>
        /// Parses the text as decimal, clamps it into the int range and truncates toward zero.
        /// "12.7" gives 12, "99999999999" gives int.MaxValue, and empty or sign-only text gives 0.
        /// </summary>
        public int CurrentIntValue
        {
            get 
            {
                decimal d;
                if (Decimal.TryParse(Text, out d))
                    return Decimal.ToInt32(Math.Max(int.MinValue, Math.Min(int.MaxValue, d)));
                else
                    return 0;
            }
        }

        public IntegerTextBox()
            : base()
        {
            Text            = "0";
            // These defaults leave range and length unrestricted until the limits are set.
            MinValue        = int.MinValue;
            MaxValue        = int.MaxValue;
            MaxDigits       = int.MaxValue;
        }
        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if(e.Key == System.Windows.Input.Key.Space)
            {
                //Do not allow Space
                e.Handled = true;
            }
            else
                base.OnPreviewKeyDown(e);
        }
        protected override void OnPreviewTextInput(System.Windows.Input.TextCompositionEventArgs e)
        {
            // Rejects input that contains any character other than digits, plus or minus; setting
            // Handled keeps the base class from inserting it.
            e.Handled = new Regex("[^\\+\\-0-9]+").IsMatch(e.Text);

            if (!e.Handled)
            {
                string sNewText     = GetModifiedTextResult(e.Text);
                // The length counts signs too, so with MaxDigits 3 the text "-12" is already full.
                if(sNewText.Length> MaxDigits)
                {
                    e.Handled = true;
                }
                else
                {
                    int nNewValue = 0;
                    double dNewValue;
                    // Text that parses as neither int nor double, such as "-" alone, is let
                    // through. With MaxValue 100, text "10" and the caret at the end, typing "5"
                    // yields "105", which is rejected.
                    if (int.TryParse(sNewText, out nNewValue))
                    {
                        e.Handled = (nNewValue < MinValue || nNewValue > MaxValue);
                    }
                    else if (double.TryParse(sNewText, out dNewValue))
                    {
                        // The double branch catches numeric text beyond the int range, so such
                        // values are still compared against the limits.
                        e.Handled = (dNewValue < MinValue || dNewValue > MaxValue);
                    }
                }
            }

            if (!e.Handled)
            {
                base.OnPreviewTextInput(e);
            }
        }
        /// <summary>
        /// Predicts the text after inserting sNewText: it removes the selected characters starting
        /// at CaretIndex, then inserts there. Text "1234" with caret 1 and selection "23", plus
        /// input "9", gives "194".
        /// </summary>
        protected string GetModifiedTextResult(string sNewText)
        {
            int selLen                  = this.SelectedText != null ? SelectedText.Length : 0;
            int cursorPos               = Math.Max(0, this.CaretIndex);
            string sResult              = this.Text;

            //Remove marked text
            if (selLen > 0)
                sResult                 = sResult.Remove(cursorPos, selLen);
            sResult                     = sResult.Insert(cursorPos, sNewText);
            return sResult;
        }
    }
}
