using System;
using System.Diagnostics;
using System.Threading;
using Common.Logging.Classes;
using Common.Logging.Interfaces;

namespace Common.Classes_and_Structs
{
    /// <summary>
    /// Logs the managed heap and the working set of the process every five minutes, at debug
    /// level, so a trace log shows how memory grows during a session.
    /// </summary>
    public class AllocationTracker
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        private static readonly AllocationTracker s_instance = new AllocationTracker();

        public static AllocationTracker Instance
        {
            get { return s_instance; }
        }

        private Timer m_timer;

        private AllocationTracker()
        {
        }

        /// <summary>
        /// Starts the timer; later calls do nothing.
        /// </summary>
        public void Init()
        {
            if (m_timer != null)
                return;

            m_timer = new Timer(s =>
                {
                    log.Debug("managed heap: " + GC.GetTotalMemory(false) / 1024 + " KB, working set: " + Process.GetCurrentProcess().WorkingSet64 / 1024 + " KB");
                }, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        }
    }
}
