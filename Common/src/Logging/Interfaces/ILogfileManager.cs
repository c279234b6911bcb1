using System;

namespace Common.Logging.Interfaces
{
	/// <summary>
	/// Common Interface for Logging Implementation
	/// </summary>
	public interface ILogfileManager
	{
	  /// <summary>
	  /// Initializes LogfileManager Object
	  /// </summary>
	  /// <param name="sApplicationName">Name of your Application. Used for naming of an subdirectory which will 
	  /// contain your logfiles.</param>
	  /// <param name="component">The main-component which will contain your logfiles</param>
	  /// <param name="level">The <see cref="LogLevel"/> used for logging</param>
	  /// <param name="targetPath">The directory where logfiles are saved to. If 'null' it will fallback
		/// to setting defined in registry</param>
		void Initialize(string sApplicationName, string component, LogLevel level, string targetPath = null);

	  /// <summary>
	  /// Retrieves file name for logfile.
	  /// </summary>
	  /// <param name="sModuleName">Name of Module</param>
	  /// <returns>full path+filename of log-file</returns>
	  string CreateLogFilenameForModule(string sModuleName);

	  /// <summary>
	  /// Retrieves file name for crashlog of library file.
	  /// </summary>
	  /// <param name="sLibraryName">Name of the library file</param>
	  /// <returns>full path+filename of crash-file</returns>
	  string CreateCrashlogFilenameForLibrary(string sLibraryName);

	  /// <summary>
	  /// Searches logfiles and crashlog-files
	  /// </summary>
	  /// <returns>true if a least one crash report has been found</returns>
	  bool HasCrashes();

	  /// <summary>
	  /// Retrieves all Logfiles and crash logs
	  /// </summary>
	  /// <returns>Returns a filename list of logs and crashlogs. NULL if are no log entries</returns>
	  string[] AllLogsAndAllCrashes();

	  /// <summary>
	  /// Retrieves actual Logfile and all crash logs
	  /// </summary>
	  /// <returns>Returns a filename list of log and crashlogs. NULL if are no log entries</returns>
	  string[] ActualLogAndAllCrashes();

	  /// <summary>
	  /// Cleans up crash files (deletes them physically)
	  /// </summary>
	  void CleanupLastCrashes();

	  /// <summary>
	  /// Retrieves a named logger
	  /// </summary>
	  /// <param name="component">The components name you want the logger for</param>
	  /// <returns>The initialized Logger or the dummyLogger in case of an error</returns>
	  ILog GetLog(string component);

	  /// <summary>
	  /// Returns a log with the correct component for the current class scope
	  /// </summary>
	  /// <returns>The logger for the calling class</returns>
	  ILog GetCurrentClassLogger();

	  /// <summary>
	  /// Logs an exception and the full path where it is located
	  /// </summary>
	  /// <param name="exception">an exception to be logged</param>
	  void LogException(Exception exception);

	  /// <summary>
	  /// Logs a crash and the full path where it is located
	  /// </summary>
	  /// <param name="sText">Name of the breakpoint or additional info</param>
	  void LogException(string sText);
	}
}
