/*
 * A modal OK/Cancel prompt for one line of text, built on BaseWindow. Its CanClose handler lets
 * aborting closes through, but on OK asks the optional OnValidateInputText handler and keeps the
 * dialog open, refocusing the box, when it returns false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Ash_Lang2.Interop;

namespace MovieStudio.Dialogs
{
    /// <summary>
    /// Interaction logic for EnterTextDialog.xaml
    /// </summary>
    public partial class EnterTextDialog : BaseWindow
    {
        /// <summary>
        /// Return true to accept the text and let OK close the dialog.
        /// </summary>
        public delegate bool ValidateInputTextHandler(object sender, string inputText);
        public event ValidateInputTextHandler OnValidateInputText = null;

        public EnterTextDialog(string windowTitle, string inputBoxLabel, string defaultText)
        {
            InitializeComponent();

            this.DialogButtons = System.Windows.MessageBoxButton.OKCancel;
            this.DefaultButton = System.Windows.MessageBoxResult.OK;
            this.CanClose += new BaseWindowCanCloseHandler(EnterTextDialog_CanClose);

            title.Data.Title            = windowTitle;
            title.Data.DisplayDescription = false;
            InputLabel.Content  = inputBoxLabel;
            InputTextBox.Text   = defaultText;

            InputTextBox.Focus();
        }

        private bool EnterTextDialog_CanClose(bool bIsAborted)
        {
            // Cancel, No and HandleOnCloseClicked close without validation.
            if (bIsAborted)
                return true;

            if ((OnValidateInputText == null) || OnValidateInputText(this, InputTextBox.Text))
                return true;

            InputTextBox.Focus();
            return false;
        }

        public string InputText
        {
            get
            {
                // Any result other than OK, such as Cancel, yields an empty string instead of the
                // typed text.
                if (Result != System.Windows.MessageBoxResult.OK)
                    return "";

                string txt = InputTextBox.Text;
                if ((txt == null) || (txt.Length < 0))
                    return "";
                return txt;
            }
        }
    }
    
}
