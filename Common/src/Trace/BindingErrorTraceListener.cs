/*
 * Collects WPF data binding trace output and logs it as warnings. Write gathers message pieces in
 * a buffer, and WriteLine adds the last piece, logs the whole message and empties the buffer.
 * SetTrace hooks one shared listener into the binding trace source.
 */
using System.Diagnostics;
using System.Text;
using Common.Logging.Classes;
using Common.Logging.Interfaces;

namespace Common.Trace
{
    /// <summary>
    /// Writes the WPF data binding errors into the application log.
    /// </summary>
    public class BindingErrorTraceListener : TraceListener
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        private static BindingErrorTraceListener s_listener;

        private readonly StringBuilder m_message = new StringBuilder();

        /// <summary>
        /// Registers the listener once; later calls do nothing.
        /// </summary>
        public static void SetTrace()
        {
            if (s_listener != null)
                return;

            s_listener = new BindingErrorTraceListener();
            PresentationTraceSources.Refresh();
            PresentationTraceSources.DataBindingSource.Listeners.Add(s_listener);
            // The level is set after Refresh, so only binding errors reach this listener.
            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
        }

        public override void Write(string message)
        {
            m_message.Append(message);
        }

        public override void WriteLine(string message)
        {
            m_message.Append(message);
            log.Warning(m_message.ToString());
            // Emptied so that the next Write starts a new message.
            m_message.Length = 0;
        }
    }
}
