/*
 * Describes one startup problem for display: its severity, caption, message and description, plus
 * flags for ignoring it, offering a problem report and closing the application.
 */
namespace MovieStudio.Classes
{
    public class StartupErrorCheck
    {
        public enum StartupErrorType
        {
            Warning,
            Error,
            Information
        };

        public StartupErrorCheck(StartupErrorType errorType, string errorCaption, string errorMessage, string errorDescription)
        {
            this.IsIgnorable = false;
            this.CanSendProblemReport = true;
            // Only the Error type forces the application to close by default. IsIgnorable starts
            // false and CanSendProblemReport starts true, and all three flags stay settable
            // afterwards.
            this.ForceApplicationClose = errorType == StartupErrorType.Error;
            this.ErrorType = errorType;
            this.ErrorCaption = errorCaption;
            this.ErrorMessage = errorMessage;
            this.ErrorDescription = errorDescription;
        }

        public StartupErrorType ErrorType
        {
            get;
            private set;
        }

        public string ErrorDescription
        {
            get;
            private set;
        }

        public string ErrorCaption
        {
            get;
            private set;
        }

        public string ErrorMessage
        {
            get;
            private set;
        }

        public bool IsIgnorable
        {
            get;
            set;
        }

        /// <summary>
        /// The constructor does not set this, so it is null until a caller assigns it.
        /// </summary>
        public string RegistryKey
        {
            get;
            set;
        }

        public bool CanSendProblemReport
        {
            get;
            set;
        }

        public bool ForceApplicationClose
        {
            get;
            set;
        }

    }
}
