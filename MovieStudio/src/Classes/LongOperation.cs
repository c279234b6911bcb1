/*
 * Runs an action on its own STA thread, then calls the OnFinished callback synchronously on the
 * WPF dispatcher, and exposes manual-reset events for abort requests and for completion. The
 * action receives AbortSignal and can poll it. Start resets that signal and, when no thread
 * exists, resets FinishedSignal and launches a thread that calls run and then sets the finished
 * event. WaitUntilFinished spins while pumping events until the finished event is set. Dispose
 * waits for completion, except when called from within OnFinished, and then drops the events;
 * after that IsFinished reports true and IsAborted reports false.
 */
using Common;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace MovieStudio.Classes
{
    public class LongOperation : IDisposable
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        Thread m_thread;
        /// <summary>
        /// True only while OnFinished runs, so that doDispose does not wait for a thread that
        /// cannot finish yet.
        /// </summary>
        bool m_bInFinishedHandler;
        /// <summary>
        /// When null, run only sets Result and calls OnFinished.
        /// </summary>
        protected Action<ManualResetEvent> m_actionToRun;
        public bool ShowAbortButton { get; protected set; }
        public ManualResetEvent AbortSignal { get; protected set; }
        public ManualResetEvent FinishedSignal { get; protected set; }
        public delegate void LongOperationFinishedHandler(LongOperation operation);
        /*========================================================================*/
        public LongOperationFinishedHandler OnFinished;
        public object UserData { get; protected set; }
        public ApartmentState ThreadApartmentState { get; protected set; }
        public ThreadPriority ThreadPriority { get; protected set; }

        protected bool m_bIsDisposed = false;

        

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
        /// The finalizer goes through Dispose and can therefore wait for a running thread.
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
        /// Result starts as true and becomes false only when the action throws; OnFinished is
        /// called in both cases.
        /// </summary>
        public void run()
        {
            Result = true;

            try
            {
                if (m_actionToRun != null)
                    m_actionToRun(AbortSignal);
            }
            catch (Exception e)
            {
                log.Exception(e);
                Result = false;
                // still calling OnFinish afterwards
            }


            // call "after" delegate in main loop
            if (Application.Current != null)
            {
                try
                {
                    // Invoke is synchronous, so the worker thread sets FinishedSignal only after
                    // OnFinished has returned.
                    Application.Current.Dispatcher.Invoke(new Action<LongOperation>((_op) =>
                    {
                        if (_op.OnFinished != null)
                        {
                            _op.m_bInFinishedHandler = true;
                            try { _op.OnFinished(_op); }
                            finally { _op.m_bInFinishedHandler = false; }
                        }
                    }), this);
                }
                catch (Exception e)
                {
                    log.Exception(e);
                }
            }
            else
            {
                log.Warning("Could not call OnFinish, because App.Current is null.");
            }
        }


        public void Start()
        {
            AbortSignal.Reset();

            // A second Start while the thread is running only resets AbortSignal, which clears an
            // abort request that was already made.
            if (m_thread != null)
                return; // there could be multiple startes, we have to ensure that only one thread gets started

            FinishedSignal.Reset();
            // Captured in a local so the thread can still set the event even if Dispose clears the
            // property in the meantime.
            ManualResetEvent finishedSignal = FinishedSignal;

            m_thread = new Thread(() =>
            {
                run();

                // Cleared before the Set, so IsRunning is already false by the time IsFinished
                // becomes true.
                m_thread = null;
                finishedSignal.Set();
            });
            m_thread.SetApartmentState(ApartmentState.STA);
            m_thread.Priority = ThreadPriority.Normal;
            m_thread.Start();
        }

        public void WaitUntilFinished()
        {
            // Returns immediately when the operation was never started or has already ended.
            if (m_thread == null)
                return;

            // A busy loop that pumps application events; when Application.Current is null it spins
            // without pumping.
            while (!IsFinished)
            {
                if (Application.Current != null)
                    ((AshApplication)Application.Current).DoEvents();
            }
        }

        public bool IsRunning { get { return m_thread != null; } }
        /// <summary>
        /// A null signal, as after disposal, counts as finished.
        /// </summary>
        public bool IsFinished { get { return FinishedSignal == null || FinishedSignal.WaitOne(0); } }
        public bool IsAborted { get { return AbortSignal != null && AbortSignal.WaitOne(0); } }
        public bool Result { get; protected set; }

        /*========================================================================*/

        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void DisposeInstance()
        {
            // The Synchronized attribute serializes concurrent Dispose calls, so doDispose runs
            // only once.
            if (!m_bIsDisposed)
            {
                doDispose();
                m_bIsDisposed = true;
            }
        }

        /// <summary>
        /// Overrides that release their own resources still need this base body, which waits for
        /// the thread and clears the signals.
        /// </summary>
        protected virtual void doDispose()
        {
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
            GC.SuppressFinalize(this);
        }
    }
}
