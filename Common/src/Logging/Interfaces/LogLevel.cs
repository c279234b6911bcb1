namespace Common.Logging.Interfaces
{
  /// <summary>
  /// Levels used for logging
  /// </summary>
  public enum LogLevel
  {
    /// <summary>
    /// Higher values are more verbose. DEBUG includes all lower levels; Trace logs as DEBUG.
    /// </summary>
    ERROR = 0,
    WARNING = 1,
    INFO = 2,
    DEBUG = 3,
    Trace = 4
  }
}
