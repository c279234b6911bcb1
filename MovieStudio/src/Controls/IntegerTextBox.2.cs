/*
 * A TextBox that limits typing to integer input. OnPreviewTextInput rejects characters other than
 * digits and signs, builds the text the box would hold once the input replaces the selection, and
 * rejects it if it's longer than MaxDigits or parses to a number outside MinValue to MaxValue.
 * CurrentIntValue reads the current text as a number clamped to int range, or 0 when it can't be
 * parsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;




namespace MovieStudio.Controls
{
    public class IntegerTextBox: TextBox
    {
        public int                    MinValue
        { get; set; }
        public int                    MaxValue
        { get; set; }
        public int                    MaxDigits
        { get; set; }
        public int                    CurrentIntValue
        {
            get
            {
                decimal retVal;
                if (decimal.TryParse(Text, out retVal))
                {
                    // Parsing as decimal lets text beyond int range clamp, so "99999999999" gives
                    // int.MaxValue.
                    return decimal.ToInt32(Math.Max(int.MinValue, Math.Min(int.MaxValue, retVal)));
                }
                else
                {
                    return 0;
                }
            }
        }

        public IntegerTextBox()
            : base()
        {
            // The defaults place no limit on value or length.
            Text = "0";
            MinValue = int.MinValue;
            MaxValue = int.MaxValue;
            MaxDigits = int.MaxValue;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Space is swallowed at key level so it never reaches the box.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            // Handled means rejected: any character outside +, - and 0-9 stops the input.
            e.Handled = new System.Text.RegularExpressions.Regex("[^\\+\\-0-9]+").IsMatch(e.Text);

            if (e.Handled == false)
            {
                string sNewText = GetModifiedTextResult(e.Text);

                // The length counts every character, a sign included.
                if (sNewText.Length > MaxDigits)
                {
                    e.Handled = true;
                    return;
                }

                int nVal = 0;
                double fVal;

                // Text that parses as neither number, such as "-" or "1-", leaves Handled false
                // and is accepted, so a lone sign can be typed first.
                if (int.TryParse(sNewText, out nVal))
                {
                    e.Handled = nVal < MinValue || nVal > MaxValue;
                }
                else if (double.TryParse(sNewText, out fVal))
                {
                    e.Handled = fVal < MinValue || fVal > MaxValue;
                }
            }

            if (!e.Handled)
                base.OnPreviewTextInput(e);
        }//OnPreviewTextInput

        protected string GetModifiedTextResult(string sNewText)
        {
            // Removes the selected length starting at the caret, then inserts there: Text "123"
            // with "2" selected at caret 1 and input "9" gives "193".
            int selLen = SelectedText != null ? SelectedText.Length : 0;
            int selStart = Math.Max(0, CaretIndex);
            string sNewString = Text;
            if (selLen > 0)
            {
                sNewString = sNewString.Remove(selStart, selLen);
            }
            sNewString = sNewString.Insert(selStart, sNewText);
            return sNewString;
        }//GetModifiedTextResult
    }
}
