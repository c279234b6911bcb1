using System;

namespace Common.Logging.Interfaces
{
  /// <summary>
  /// Common Interface for Logging Implementation
  /// </summary>
  public interface ILog
  {
    /// <summary>
    /// Logs an information
    /// </summary>
    /// <param name="text">information</param>
    void Info(string text);

    /// <summary>
    /// Log-Functionality making only sense when LogLvel= DEBUG is set
    /// </summary>
    /// <param name="text">debug text</param>
    void Debug(string text);

    /// <summary>
    /// Log-Functionality making only sense when LogLvel is <= ERROR
    /// </summary>
    /// <param name="text">error text</param>
    void Error(string text);

    /// <summary>
    /// Logs an exception and the full path where it is located 
    /// </summary>
    /// <param name="exception">an exception to be logged</param>
    void Exception(Exception exception);

    /// <summary>
    /// Logs a fatal exception point and the full path where it is located
    /// </summary>
    /// <param name="text">Name of the breakpoint or additional info</param>
    void Exception(string text);

    /// <summary>
    /// Logs a warning text
    /// </summary>
    /// <param name="text">warning text</param>
    void Warning(string text);
  }
}
