using System;
using System.Diagnostics;
using Common.Logging.Interfaces;

namespace Common.Logging.Classes
{
    /// <summary>
    /// The logger LogfileManager hands out. Each line goes with its component to the Peru log
    /// manager, whose logs (set up by LogfileManager.Initialize) keep the lines at their level.
    /// </summary>
    public class Log : ILog
    {
        private readonly string m_sComponent;

        public Log(string component)
        {
            m_sComponent = component;
        }

        public void Info(string text)
        {
            Peru.LogManager.Instance.logInfo(m_sComponent, text);
        }

        public void Debug(string text)
        {
            Peru.LogManager.Instance.logDebug(m_sComponent, text);
        }

        public void Error(string text)
        {
            Peru.LogManager.Instance.logError(m_sComponent, text);
        }

        public void Exception(Exception exception)
        {
            Peru.LogManager.Instance.logException(m_sComponent, ExceptionLogger.getExceptionStringForLogging(exception));
        }

        public void Exception(string text)
        {
            // The caller's stack is added, so the line tells where it was logged.
            Peru.LogManager.Instance.logException(m_sComponent, text + Environment.NewLine + new StackTrace(1));
        }

        public void Warning(string text)
        {
            Peru.LogManager.Instance.logWarning(m_sComponent, text);
        }
    }
}
