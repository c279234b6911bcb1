/*
 * Runs a worker action on its own thread with a chosen apartment and priority, passing it an abort
 * event to poll. Start creates the thread, which calls run, clears the thread reference and then
 * sets FinishedSignal. run turns an exception into a false Result and calls OnFinished
 * synchronously on the application dispatcher. Dispose waits for the thread unless it is called
 * from inside OnFinished, then drops the action and both events; derived classes extend that
 * cleanup through doDispose.
 */
using Common;
using Common.Logging;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Peru;

namespace MovieStudio.Classes
{
    public class LongOperation : IDisposable
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        private Thread m_thread;
        private bool m_bInFinishedHandler;
        /// <summary>
        /// Receives AbortSignal. When it is null, run does no work but still reports success and
        /// calls OnFinished.
        /// </summary>
        protected Action<ManualResetEvent> m_actionToRun;
        public bool ShowAbortButton { get; protected set; }

        /// <summary>
        /// Abort-signal, used to signal, that worker
        /// method should cancel working and leave immediately.
        /// </summary>
        public ManualResetEvent AbortSignal { get; protected set; }

        /// <summary>
        /// signal will be set, when worker method has finished, or
        /// if it's aborted.
        /// </summary>
        public ManualResetEvent FinishedSignal { get; protected set; }

        /// <summary>
        /// user-data, supplied when creating this class. only used
        /// to store user-data for derived classes.
        /// </summary>
        public object UserData { get; protected set; }

        /// <summary>
        /// holds theapartment-state for the thread, that is started.
        /// </summary>
        public ApartmentState ThreadApartmentState { get; protected set; }

        /// <summary>
        /// Defines the priority to use for the thread, that will be started.
        /// </summary>
        public ThreadPriority ThreadPriority { get; protected set; }

        /// <summary>
        /// This constructor leaves m_actionToRun null; because the field is protected, a derived
        /// class can assign it.
        /// </summary>
        public LongOperation(bool bShowAbortButton, object userData = null, ApartmentState threadApartmentState = ApartmentState.STA, ThreadPriority threadPriority = ThreadPriority.Normal)
        {
            init(bShowAbortButton, userData, threadApartmentState, threadPriority);
        }

        public LongOperation(bool bShowAbortButton, Action<ManualResetEvent> actionToRun)
        {
            m_actionToRun = actionToRun;
            init(bShowAbortButton, null, ApartmentState.STA, ThreadPriority.Normal);
        }

        /// <summary>
        /// The finalizer goes through the same synchronized dispose path as an explicit Dispose.
        /// </summary>
        ~LongOperation()
        {
            Dispose();
        }

        private void init(bool bShowAbortButton, object userData, ApartmentState threadApartmentState, ThreadPriority threadPriority)
        {
            ShowAbortButton = bShowAbortButton;
            UserData = userData;
            ThreadApartmentState = threadApartmentState;
            ThreadPriority = threadPriority;
            m_thread = null;
            AbortSignal = new ManualResetEvent(false);
            FinishedSignal = new ManualResetEvent(false);
        }

        /// <summary>
        /// Dispatcher.Invoke blocks this worker thread until OnFinished returns, so FinishedSignal
        /// is set only after the handler has run.
        /// </summary>
        public void run()
        {
            //calls the given worker-method.
            Result = true;
            try
            {
                if (m_actionToRun != null)
                    m_actionToRun(AbortSignal);
            }
            catch (Exception E)
            {
                log.Exception(E);
                Result = false;
            }

            if (App.Current != null)
            {
                App.Current.Dispatcher.Invoke(new Action<LongOperation>((_op) =>
                {
                    if (_op.OnFinished != null)
                    {
                        // The finally block clears the flag even if the handler throws.
                        _op.m_bInFinishedHandler = true;
                        try { _op.OnFinished(_op); }
                        finally { _op.m_bInFinishedHandler = false; }
                    }
                }), this);
            }
            else
                log.Warning("Could not call OnFinish, because App.Current is null.");
        }

        public void Start()
        {
            // The abort reset comes before the running check, so calling Start on a running
            // operation clears a pending abort but starts nothing new.
            AbortSignal.Reset();
            if (m_thread != null)
                return;

            FinishedSignal.Reset();
            // The event is captured in a local, so the thread can still set it after Dispose has
            // nulled the property.
            ManualResetEvent finishedSignal = FinishedSignal;
            m_thread = new Thread(() =>
                {
                    run();
                    // The reference is cleared before the event is set, so IsRunning turns false a
                    // moment before IsFinished turns true.
                    m_thread = null;
                    finishedSignal.Set();
                }
                );

            m_thread.SetApartmentState(ThreadApartmentState);
            m_thread.Priority = ThreadPriority;
            m_thread.Start();
        }

        public void WaitUntilFinished()
        {
            if (m_thread == null)
                return;

            // This loop polls and pumps the UI queue. On the UI thread that pumping lets run's
            // Dispatcher.Invoke complete; without it, this wait and the worker would block each
            // other.
            while (!IsFinished)
            {
                if (App.Current != null)
                    ((AshApplication)App.Current).DoEvents();
            }
        }

        public bool IsRunning
        {
            get { return (m_thread != null); }
        }

        public bool IsFinished
        {
            // After dispose FinishedSignal is null, which counts as finished. WaitOne(0) polls
            // without blocking.
            get { return (FinishedSignal == null) || FinishedSignal.WaitOne(0); }
        }

        public bool IsAborted
        {
            // After dispose this returns false.
            get { return ((AbortSignal != null) && AbortSignal.WaitOne(0)); }
        }

        public bool Result { get; protected set; }
        protected bool m_bIsDisposed = false;

        /// <summary>
        /// thread-safe instance-dispose.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected void DisposeInstance()
        {
            // Synchronized locks on the instance, so concurrent Dispose calls run doDispose only
            // once.
            if (m_bIsDisposed)
                return;

            doDispose();
            m_bIsDisposed = true;
        }

        protected virtual void doDispose()
        {
            // The flag check covers callers that reach doDispose without going through
            // DisposeInstance.
            if (m_bIsDisposed)
                return;

            // Waits for the thread before the signals are dropped, unless called from OnFinished,
            // where the thread cannot finish until the handler returns.
            if (!m_bInFinishedHandler)
                WaitUntilFinished();

            m_thread = null;
            m_actionToRun = null;
            AbortSignal = null;
            FinishedSignal = null;
            UserData = null;
        }

        public void Dispose()
        {
            DisposeInstance();
            // The finalizer is suppressed after cleanup so it does not repeat the work.
            GC.SuppressFinalize(this);
        }

        public delegate void LongOperationFinishedHandler(LongOperation operation);
        /// <summary>
        /// A public delegate field that run invokes on the dispatcher thread with this operation as
        /// its argument.
        /// </summary>
        public LongOperationFinishedHandler OnFinished;
    }
}
