/*
 * Collects one line of text from the user in an OK/Cancel dialog with OK as the default button.
 * The constructor fills in the title and label and subscribes to the base CanClose event. Because
 * of that, OK closes the dialog only when the OnValidateInputText subscribers accept the current
 * text. InputText returns the text only after an OK result.
 */
using System;
using System.Windows;
using Common.Logging.Interfaces;
using MovieStudio.Classes;
using Common.Logging.Classes;

namespace MovieStudio.Dialogs
{
	public partial class EnterTextDialog : BaseWindow
	{

		#region members and events
		/// <summary>
		/// The sender is the dialog; returning false rejects the text and keeps the dialog open.
		/// </summary>
		public delegate bool ValidateInputTextHandler(object sender, string inputText);
		private ValidateInputTextHandler OnValidateInputTextHandler;
		public event ValidateInputTextHandler OnValidateInputText
		{
			// Same CompareExchange retry loop as the base window's CanClose add and remove.
			add
			{
				ValidateInputTextHandler tmFoundLt;
				ValidateInputTextHandler tmFoundFt = this.OnValidateInputTextHandler;

				do
				{
					tmFoundLt = tmFoundFt;
					ValidateInputTextHandler handler4 = (ValidateInputTextHandler)Delegate.Combine(tmFoundLt, value);
					tmFoundFt = System.Threading.Interlocked.CompareExchange(ref this.OnValidateInputTextHandler, handler4, tmFoundLt);
				}
				while (tmFoundFt != tmFoundLt);
			}
			remove
			{
				ValidateInputTextHandler tmFoundFt;
				ValidateInputTextHandler tmFoundLt = this.OnValidateInputTextHandler;

				do
				{
					tmFoundFt = tmFoundLt;
					ValidateInputTextHandler handler4 = (ValidateInputTextHandler)Delegate.Remove(tmFoundFt, value);
					tmFoundLt = System.Threading.Interlocked.CompareExchange(ref this.OnValidateInputTextHandler, handler4, tmFoundFt);
				}
				while (tmFoundLt != tmFoundFt);
			}
		}

		#endregion

		#region Construction
		public EnterTextDialog(string windowTitle, string inputBoxLabel)
		{
			InitializeComponent();

			DialogButtons = MessageBoxButton.OKCancel;
			DefaultButton = MessageBoxResult.OK;

			CanClose += new BaseWindowCanCloseHandler(EnterTextDialog_CanClose);

			title.Data.Title = windowTitle;
			title.Data.DisplayDescription = false;

			InputLabel.Content = inputBoxLabel;

			InputTextBox.Focus();
		}

		/// <summary>
		/// Cancel skips validation. With no subscribers, OK always closes. A rejection puts focus
		/// back in the text box so the text can be corrected.
		/// </summary>
		private bool EnterTextDialog_CanClose(bool bIsAborted)
		{
			if (bIsAborted)
				return true;

			if (OnValidateInputTextHandler == null || OnValidateInputTextHandler(this, InputTextBox.Text))
				return true;

			InputTextBox.Focus();
			return false;
		}
		#endregion

		#region Properties

		/// <summary>
		/// Returns "" unless the dialog ended with OK, so Cancel or a closed window never yields
		/// partial input.
		/// </summary>
		public string InputText
		{
			get
			{
				if (Result != MessageBoxResult.OK)
					return "";

				string txt = InputTextBox.Text;

				if (txt == null || txt.Length < 0)
					return "";

				return txt;
			}
		}

		#endregion
	}
}
