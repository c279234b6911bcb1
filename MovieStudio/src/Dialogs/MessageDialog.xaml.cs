using System;
using System.Windows;
using System.Windows.Controls;
using MovieStudio.Controls;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using Ash_Lang2.Interop;

namespace MovieStudio.Dialogs
{
    public partial class MessageDialog : BaseWindow
    {
        private static readonly ILog Log = LogfileManager.Instance.GetCurrentClassLogger();
        public MessageDialog()
        {

            InitializeComponent();
            IsIgnoredChecked = false;
            // The "don't show again" box stays collapsed unless a caller asks for it with
            // ShowIgnoreCheckbox.
            dontShowAgainCheckBox.Visibility = System.Windows.Visibility.Collapsed;
            messageBoxTitle.Data.DisplayDescription = false;
            // DataContext is set to the window itself so the check box binding reaches
            // IsIgnoredChecked.
            this.DataContext = this;
        }

        /// <summary>
        /// Zeigt eine MessageBox mit dem spezifizierten titel und throws schaltflächt an.
        /// </summary>
        /// <param name="messageBoxText">Anzeigetext</param>
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "");
        }
        /// <summary>
        /// Zeigt eine MessageBox mit dem spezifizierten titel und throws schaltflächt an.
        /// </summary>
        /// <param name="messageBoxText">Anzeigetext</param>
        /// <param name="caption">Überschrift Fenster.</param>
        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            return Show(null, messageBoxText, caption);
        }
        /// <summary>
        /// Zeigt eine MessageBox mit dem spezifizierten titel und throws schaltflächt an.
        /// </summary>
        /// <param name="owner">Besitzer Fenster.</param> 
        /// <param name="messageBoxText">Anzeigetext</param>
        public static MessageBoxResult Show(Window owner, string messageBoxText)
        {
            return Show(owner, messageBoxText, "");
        }
        /// <summary>
        /// Zeigt eine MessageBox mit dem spezifizierten titel und throws schaltflächt an.
        /// </summary>
        /// <param name="messageBoxText">Anzeigetext</param>
        /// <param name="caption">Überschrift Fenster.</param>
        /// <param name="button">Schaltflächen.</param>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return Show(null, messageBoxText, caption, button);
        }
        /// <summary>
        /// Zeigt eine MessageBox mit dem spezifizierten titel und throws schaltflächt an.
        /// </summary>
        /// <param name="owner">Besitzer Fenster.</param>
        /// <param name="messageBoxText">Anzeigetext</param>
        /// <param name="caption">Überschrift Fenster.</param>
        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption)
        {
            return Show(owner, messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        /// <summary>
        /// Zeigt eine MessageBox mit dem spezifizierten titel und throws schaltflächt an.
        /// </summary>
        /// <param name="messageBoxText">Anzeigetext</param>
        /// <param name="caption">Überschrift Fenster.</param>
        /// <param name="button">Schaltflächen.</param>
        /// <param name="icon">Bilder.</param>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return Show(null, messageBoxText, caption, button, icon);
        }

        /// <summary>
        /// Zeigt eine MessageBox mit dem spezifizierten titel und throws schaltflächt an.
        /// </summary>
        /// <param name="owner">Besitzer Fenster.</param>
        /// <param name="messageBoxText">Anzeigetext</param>
        /// <param name="caption">Überschrift Fenster.</param>
        /// <param name="button">Schaltflächen.</param>
        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button)
        {
            return Show(owner, messageBoxText, caption, button, MessageBoxImage.Information);
        }
        /// <summary>
        /// Zeigt eine MessageBox mit dem spezifizierten titel und throws schaltflächt an.
        /// </summary>
        /// <param name="messageBoxText">Anzeigetext</param>
        /// <param name="caption">Überschrift Fenster.</param>
        /// <param name="button">Schaltflächen.</param>
        /// <param name="icon">Bilder.</param>
        /// <param name="defaultResult">Standard Resultat.</param>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            return Show(null, messageBoxText, caption, button, icon, defaultResult);
        }

        /// <summary>
        /// Preselects the affirmative button, OK or Yes, for each button set. Any other value gets
        /// None.
        /// </summary>
        static public MessageBoxResult CreateDefaultResultFromButtons(MessageBoxButton buttons)
        {
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    return MessageBoxResult.OK;
                case MessageBoxButton.OKCancel:
                    return MessageBoxResult.OK;
                case MessageBoxButton.YesNo:
                    return MessageBoxResult.Yes;
                case MessageBoxButton.YesNoCancel:
                    return MessageBoxResult.Yes;
                default:
                    return MessageBoxResult.None;
            }
            
        }



        /// <summary>
        /// Zeigt eine MessageBox mit dem spezifizierten titel und throws schaltflächt an.
        /// </summary>
        /// <param name="owner">Besitzer Fenster.</param>
        /// <param name="messageBoxText">Anzeigetext</param>
        /// <param name="caption">Überschrift Fenster.</param>
        /// <param name="button">Schaltflächen.</param>
        /// <param name="icon">Bilder.</param>
        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return Show(owner, messageBoxText, caption, button, icon, CreateDefaultResultFromButtons(button));
        }


        /// <summary>
        /// Zeigt eine MessageBox mit dem spezifizierten titel und throws schaltflächt an.
        /// </summary>
        /// <param name="messageBoxText">Anzeigetext</param>
        /// <param name="caption">Überschrift Fenster.</param>
        /// <param name="button">Schaltflächen.</param>
        /// <param name="icon">Bilder.</param>
        /// <param name="defaultResult">Standard Resultat.</param>
        /// <param name="options">Optionen.</param>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxOptions options)
        {
            return Show(null, messageBoxText, caption, button, icon, defaultResult, options);
        }


        /// <summary>
        /// Zeigt eine MessageBox mit dem spezifizierten titel und throws schaltflächt an.
        /// </summary>
        /// <param name="owner">Besitzer Fenster.</param>
        /// <param name="messageBoxText">Anzeigetext</param>
        /// <param name="caption">Überschrift Fenster.</param>
        /// <param name="button">Schaltflächen.</param>
        /// <param name="icon">Bilder.</param>
        /// <param name="defaultResult">Standard Resultat.</param>
        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            return Show(owner, messageBoxText, caption, button, icon, defaultResult, MessageBoxOptions.None);
        }

        static public string CreateCaptionFromIcon(MessageBoxImage image)
        {
            // These return values are thrown away; only the calls themselves happen here.
            Lang._("MovieStudio.MessageBox.Ok", "OK");
            Lang._("MovieStudio.MessageBox.Cancel", "Cancel");
            Lang._("MovieStudio.MessageBox.Yes", "Yes");
            Lang._("MovieStudio.MessageBox.No", "No");
            Lang._("MovieStudio.MessageBox.Abort", "Abort");

            // In WPF, Warning has the same value as Exclamation, Error the same as Hand and Stop,
            // and Information the same as Asterisk, so these cases also cover those names.
            switch (image)
            {
                case MessageBoxImage.Error:
                    return Lang._("MovieStudio.MessageBox.Error", "Error");
                case MessageBoxImage.Information:
                    return Lang._("MovieStudio.MessageBox.Information", "Information");
                case MessageBoxImage.Warning:
                    return Lang._("MovieStudio.MessageBox.Warning", "Warning");
                case MessageBoxImage.None:
                    return Codeman.ApplicationName;
                case MessageBoxImage.Question:
                    return Lang._("MovieStudio.MessageBox.Question", "Question");
                default:
                    return Codeman.ApplicationName;
            }
        }

        /// <summary>
        /// Zeigt eine MessageBox mit dem spezifizierten titel und throws schaltflächt an.
        /// </summary>
        /// <param name="owner">Besitzer Fenster.</param>
        /// <param name="messageBoxText">Anzeigetext</param>
        /// <param name="caption">Überschrift Fenster.</param>
        /// <param name="button">Schaltflächen.</param>
        /// <param name="icon">Bilder.</param>
        /// <param name="defaultResult">Standard Resultat.</param>
        /// <param name="options">Optionen.</param>

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxOptions options)
        {
            // A null, empty or whitespace caption is replaced by one that matches the icon.
            if (String.IsNullOrWhiteSpace(caption)) // No caption given
            {
                caption = CreateCaptionFromIcon(icon);
            }

            if (owner == null)
            {
                // With no owner given, the main window is used. If that is also null, the system
                // box is shown without an owner.
                owner = MainWindow.Instance;
            }

            MessageBoxResult result;

            // The own styled window is used only when an owner exists and the feature switch turns
            // off the system box. All other paths use the system MessageBox.
            if (owner == null)
            {
                Log.Info("MessageBox: " + messageBoxText);
                result = MessageBox.Show(messageBoxText, caption, button, icon, defaultResult, options);
            }
            else if (MovieStudio.Interop.Moviestudio.Instance.GetFeatures().DisableSystemMessageBox)
            {
                // No log line before this call because HandleShowModal logs the text itself. The
                // options value is not passed on to the dialog.
                result = HandleShow(owner, messageBoxText, caption, button, icon, defaultResult, options);
            }
            else
            {
                Log.Info("MessageBox: " + messageBoxText);
                result = MessageBox.Show(owner, messageBoxText, caption, button, icon, defaultResult, options);
            }

            // Every path logs the result once more here, so the own-window path logs both text and
            // result twice.
            Log.Info("MessageBox-Result: " + result);
            return result;

        }

        /// <summary>
        /// Each call builds a new dialog instance, so no state carries over from an earlier
        /// message.
        /// </summary>
        public static MessageBoxResult HandleShow(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxOptions options)
        {
            MessageDialog dialog = new MessageDialog();
            return dialog.HandleShowModal(owner, messageBoxText, caption, button, icon, defaultResult);
        }

        /// <summary>
        /// Shows the dialog with the "don't show again" box unless the setting sKey says hidden;
        /// then ignoredResult is returned without asking. Same encoding as SettingsDialog: -2 (the
        /// default) shows, -1 hides; ticking the box stores -1.
        /// </summary>
        public static MessageBoxResult ShowIfNotIgnored(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, string sKey, MessageBoxResult ignoredResult)
        {
            if (MainWindow.Instance.LoadInt(sKey, -2) >= -1)
                return ignoredResult;

            MessageDialog dialog = new MessageDialog();
            dialog.ShowIgnoreCheckbox();
            MessageBoxResult result = dialog.HandleShowModal(MainWindow.Instance, messageBoxText, caption, button, icon);
            if (dialog.IsIgnoredChecked)
                MainWindow.Instance.StoreInt(sKey, -1);
            return result;
        }

        public bool IsIgnoredChecked { get; set; }

        public void ShowIgnoreCheckbox()
        {
            dontShowAgainCheckBox.Visibility =  System.Windows.Visibility.Visible;
        }
        /// <summary>
        /// Uses the same default button rule as the static Show overloads.
        /// </summary>
        public MessageBoxResult HandleShowModal(Window owner, string messageBoxText, string caption, MessageBoxButton buttons, MessageBoxImage images)
        {
            return HandleShowModal(owner, messageBoxText, caption, buttons, images, CreateDefaultResultFromButtons(buttons));
        }
        public MessageBoxResult HandleShowModal(Window owner, string messageBoxText, string caption, MessageBoxButton buttons, MessageBoxImage images, MessageBoxResult defaultResult)
        {
            if (owner != null)
            {
                // WPF throws if Owner is set to a window that has never been shown, so a hidden
                // owner is skipped and the dialog opens without one.
                if (owner.IsVisible)
                {
                    this.Owner = owner;
                }
            }

            messageBoxTitle.Data.Title = caption;
            Text.Text = messageBoxText;

            // The result is first set to the "back out" answer for each button set: Cancel, No or
            // OK. It is returned unchanged unless something sets Result while ShowDialog runs.
            // Closing the window without a button therefore gives that answer.
            Result = MessageBoxResult.OK;
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    Result = MessageBoxResult.OK;
                    break;
                case MessageBoxButton.OKCancel:
                    Result = MessageBoxResult.Cancel;
                    break;
                case MessageBoxButton.YesNo:
                    Result = MessageBoxResult.No;
                    break;
                case MessageBoxButton.YesNoCancel:
                    Result = MessageBoxResult.Cancel;
                    break;
            }

            // The default button and the button set are handed to the base window. The default is
            // separate from the initial Result above.
            DefaultButton = defaultResult;
            DialogButtons = buttons;

            // Hidden rather than Collapsed keeps each image's space, so the text column starts at
            // the same place even when no image shows. An icon value not listed shows none.
            Image_Error.Visibility = images == MessageBoxImage.Error ? Visibility.Visible : Visibility.Hidden;
            Image_Exclamation.Visibility = images == MessageBoxImage.Warning ? Visibility.Visible : Visibility.Hidden;
            Image_Information.Visibility = images == MessageBoxImage.Information ? Visibility.Visible : Visibility.Hidden;
            Image_Question.Visibility = images == MessageBoxImage.Question ? Visibility.Visible : Visibility.Hidden;

            Log.Info("MessageBox: " + messageBoxText);
            // ShowDialog blocks until the window closes, so Result is read only after that.
            this.ShowDialog();
            Log.Info("MessageBox-Result: " + Result);

            return Result;
        }
    }

}
