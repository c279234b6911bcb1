/*
 * A BackgroundWorker that carries an arbitrary UserData object and rethrows worker errors on
 * completion.
 */
using System;
using System.ComponentModel;

namespace Common
{
    public class AshBackgroundWorker : BackgroundWorker
    {
        public AshBackgroundWorker()
            : base()
        {
        }

        public object UserData { get; set; }

        protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
        {
            if (e != null && e.Error != null)
            {
                // The error is wrapped as the inner exception, and base.OnRunWorkerCompleted is
                // skipped, so RunWorkerCompleted handlers never see a failed run.
                throw new Exception("Exception in Backgroundworker", e.Error);
            }
            base.OnRunWorkerCompleted(e);
        }
    }

}
