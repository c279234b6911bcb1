/*
 * An integer-only TextBox with the same space, length and range checks as IntegerTextBox, plus
 * select-all on Tab focus. The first instance built registers a static class handler for
 * TextBox.GotKeyboardFocusEvent. From then on, any editable TextBox that gains focus while Tab is
 * held selects its whole text. Typed input is checked by building the prospective text in
 * GetModifiedTextResult and cancelling the keystroke if it is too long or outside MinValue and
 * MaxValue.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace MovieStudio.Controls
{
    public class IntegerTextBoxAutoSelect : TextBox
    {
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        public int MaxDigits { get; set; }

        /// <summary>
        /// Decimal parse clamped to the int range and truncated toward zero; "-7.9" gives -7, and
        /// unparsable text gives 0.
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

        public IntegerTextBoxAutoSelect()
            : base()
        {
            Text = "0";
            MinValue = int.MinValue;
            MaxValue = int.MaxValue;
            MaxDigits = int.MaxValue;
            // The handler is registered for every TextBox in the application, not only this type.
            // It is registered only once.
            if (!s_bFocusHandlerRegistered)
            {
                s_bFocusHandlerRegistered = true;
                EventManager.RegisterClassHandler(typeof(TextBox), GotKeyboardFocusEvent, new System.Windows.Input.KeyboardFocusChangedEventHandler(OnGotKeyboardFocus));
            }
        }
        /// <summary>
        /// Static, so it is shared by all instances; the first constructor call sets it, which
        /// keeps the class handler from being registered again.
        /// </summary>
        private static bool s_bFocusHandlerRegistered;
        /// <summary>
        /// Selects all text only when focus arrives while Tab is down, so focusing by mouse keeps
        /// the clicked caret position. Read-only boxes and senders that are not TextBoxes are
        /// skipped.
        /// </summary>
        private static void OnGotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            TextBox tb                  = sender as TextBox;
            if (null != tb && !tb.IsReadOnly)
            {
                if (e.KeyboardDevice.IsKeyDown(System.Windows.Input.Key.Tab))
                    tb.SelectAll();
            }
        }
        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Space is blocked at the key level, before it can become text input.
            if (e.Key == System.Windows.Input.Key.Space)
            {
                //Do not allow Space
                e.Handled = true;
            }
            else
                base.OnPreviewKeyDown(e);
        }
        protected override void OnPreviewTextInput(System.Windows.Input.TextCompositionEventArgs e)
        {
            // Any character besides digits, plus and minus cancels the whole input.
            e.Handled = new Regex("[^\\+\\-0-9]+").IsMatch(e.Text);

            if (!e.Handled)
            {
                string sNewText = GetModifiedTextResult(e.Text);
                // The limit applies to the full predicted text, signs included.
                if (sNewText.Length > MaxDigits)
                {
                    e.Handled = true;
                }
                else
                {
                    int nNewValue = 0;
                    // Text that does not parse as a number yet, such as "+", is allowed; the range is
                    // applied to numeric text, including values beyond the int range.
                    double dNewValue;
                    if (int.TryParse(sNewText, out nNewValue))
                    {
                        // With MinValue -50, typing "1" after "-5" gives "-51", which parses as
                        // int and is rejected.
                        e.Handled = (nNewValue < MinValue || nNewValue > MaxValue);
                    }
                    else if (double.TryParse(sNewText, out dNewValue))
                    {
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
        /// Removes the selected span starting at CaretIndex, then inserts the new text there; with
        /// no selection it is a plain insert at the caret.
        /// </summary>
        protected string GetModifiedTextResult(string sNewText)
        {
            int selLen = this.SelectedText != null ? SelectedText.Length : 0;
            int cursorPos = Math.Max(0, this.CaretIndex);
            string sResult = this.Text;

            //Remove marked text
            if (selLen > 0)
                sResult = sResult.Remove(cursorPos, selLen);
            sResult = sResult.Insert(cursorPos, sNewText);
            return sResult;
        }
    }
}
