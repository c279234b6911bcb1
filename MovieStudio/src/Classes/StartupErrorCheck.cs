/*
 * Holds the caption, message, description and handling flags for a problem detected at startup.
 */
namespace MovieStudio.Classes
{
    public class StartupErrorCheck
    {
        public enum StartupErrorType
        {
            Warning, Error, Information
        }

        /// <summary>
        /// By default only the Error type forces the application to close. Ignorable starts off and
        /// problem reports start on, and these flags and RegistryKey stay settable afterwards.
        /// </summary>
        public StartupErrorCheck(StartupErrorType errorType, string errorCaption, string errorMessage, string errorDescription)
        {
            IsIgnorable = false;
            CanSendProblemReport = true;
            ForceApplicationClose = (errorType == StartupErrorType.Error);

            ErrorType = errorType;
            ErrorCaption = errorCaption;
            ErrorMessage = errorMessage;
            ErrorDescription = errorDescription;
        }

        public StartupErrorType ErrorType {get; private set;}
        public string ErrorDescription { get; private set; }
        public string ErrorCaption { get; private set; }
        public string ErrorMessage { get; private set; }
        public bool IsIgnorable { get; set; }
        public string RegistryKey { get; set; }
        public bool CanSendProblemReport { get; set; }
        public bool ForceApplicationClose { get; set; }
    }
}
