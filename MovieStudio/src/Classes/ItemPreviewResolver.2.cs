/*
 * Runs queued preview workers on background threads, one worker at a time per thread, in queue
 * order. There are two lazily created singletons: a low-priority one whose threads are not started
 * until Init or EnableWorker is called, and a below-normal one that starts its threads at once.
 * EnqueueItem appends a worker and signals an event. Each thread pauses about half a second, waits
 * up to five seconds for that signal, takes the first worker under the queue lock and runs it
 * outside the lock. Deinit stops and joins the threads and drops the event, and EnqueueItem
 * ignores new workers until Init runs again.
 */
using Common;
using Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Peru;

namespace MovieStudio.Classes
{
    class ItemPreviewResolver
    {
        private static ItemPreviewResolver _instance = null;
        private static ItemPreviewResolver _instancePriority = null;
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// One lock guards creation of both singletons.
        /// </summary>
        private static object _instanceLock = new object();

        public static ItemPreviewResolver Instance
        {
            get
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                        _instance = new ItemPreviewResolver(GlobalDefines.NUMBER_OF_RESOLVER_THREADS, ThreadPriority.Lowest, true);
                    return _instance;
                }
            }
        }

        public static ItemPreviewResolver InstancePriority
        {
            get
            {
                lock (_instanceLock)
                {
                    if (_instancePriority == null)
                        _instancePriority = new ItemPreviewResolver(GlobalDefines.NUMBER_OF_PRIORITY_RESOLVER_THREADS, ThreadPriority.BelowNormal, false);
                    return _instancePriority;
                }
            }
        }

        /// <summary>
        /// Null while the resolver is stopped; DisableWorker and EnableWorker decide what to do
        /// from this.
        /// </summary>
        private Thread[] resolverThread;
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Volatile because worker threads read it without taking the queue lock.
        /// </summary>
        private volatile bool m_bTerminateThread;
        /// <summary>
        /// An AutoResetEvent releases one waiting thread per Set. While it is null, EnqueueItem and
        /// DequeueItem act as if the resolver were stopped.
        /// </summary>
        private volatile AutoResetEvent m_QueueNotEmpty;
        /// <summary>
        /// Every access locks on this list, and its first node is the next worker to run.
        /// </summary>
        private LinkedList<ItemPreviewResolverWorker> resolverQueue = new LinkedList<ItemPreviewResolverWorker>();
        private int m_nNumberOfThreads;
        private ThreadPriority m_threadPriority;

        private ItemPreviewResolver(int nNumberOfThreads, ThreadPriority threadPriority, bool bDisableThreading)
        {
            m_nNumberOfThreads = nNumberOfThreads;
            m_threadPriority = threadPriority;
            IsEnabled = false;
            if (bDisableThreading == false)
                Init();
        }

        public void Init()
        {
            m_bTerminateThread = false;
            m_QueueNotEmpty = new AutoResetEvent(false);
            resolverThread = new Thread[m_nNumberOfThreads];
            for (int i = 0; i < resolverThread.Length; ++i)
            {
                resolverThread[i] = new Thread(threadedWork);
                resolverThread[i].Priority = m_threadPriority;
                resolverThread[i].SetApartmentState(ApartmentState.STA);
                resolverThread[i].Name = i.ToString();
                resolverThread[i].Start();
            }
            IsEnabled = true;
            // Workers still queued from before a Deinit are kept, so the event is set and a new
            // thread can take them at once.
            if (resolverQueue != null && resolverQueue.Count() > 0)
                m_QueueNotEmpty.Set();
        }

        public void Deinit()
        {
            m_bTerminateThread = true;
            // Setting the event wakes any thread blocked in WaitOne so it can see the flag and
            // exit.
            if (m_QueueNotEmpty != null)
                m_QueueNotEmpty.Set();

            if (resolverThread != null)
                Parallel.ForEach<Thread>(resolverThread, t => t.Join());

            // The flag is cleared after the join so that a later Init starts threads that do not
            // exit straight away.
            m_bTerminateThread = false;
            resolverThread = null;
            m_QueueNotEmpty = null;
            IsEnabled = false;
        }

        /// <summary>
        /// Does nothing when the worker is not queued or is already first.
        /// </summary>
        public void MoveToFront(ItemPreviewResolverWorker worker)
        {
            lock (resolverQueue)
            {
                LinkedListNode<ItemPreviewResolverWorker> node = resolverQueue.Find(worker);
                if (node != null)
                {
                    if (resolverQueue.First != node)
                    {
                        resolverQueue.Remove(node);
                        // The same node is removed and relinked at the head, so no node is
                        // allocated.
                        resolverQueue.AddFirst(node);
                    }
                }
            }
        }

        public void EnqueueItem(ItemPreviewResolverWorker worker)
        {
            // A worker offered while the resolver is stopped is dropped without notice.
            if (worker == null || m_QueueNotEmpty == null)
                return;

            lock (resolverQueue)
            {
                resolverQueue.AddLast(worker);
                m_QueueNotEmpty.Set();
            }
        }

        /// <summary>
        /// remove the given worker from the queue.
        /// </summary>
        /// <param name="dequeueWorker">worker to remove</param>
        /// <returns>true, if worker was found in queue and removed before the worker
        /// have been running. false, if worker wasn't in the queue and has already
        /// finished</returns>
        public bool DequeueItem(ItemPreviewResolverWorker dequeueWorker)
        {
            // Returns true for a null worker or a stopped resolver. It returns false when the
            // worker is no longer queued, for example because a thread has already taken it.
            if (dequeueWorker == null || m_QueueNotEmpty == null)
                return true;

            lock (resolverQueue)
            {
                if (resolverQueue.Contains(dequeueWorker))
                {
                    resolverQueue.Remove(dequeueWorker);
                    if (resolverQueue.Count() < 1)
                        m_QueueNotEmpty.Reset();
                    return true;
                }
            }

            return false;
        }

        private void threadedWork()
        {
            try
            {
                while ((!m_bTerminateThread) || (m_QueueNotEmpty == null))
                {
                    //we sleep in steps of 100ms to be more responsive
                    //(also to signal thread-termination)
                    for (int i = 0; i < 5; ++i)
                    {
                        System.Threading.Thread.Sleep(100);
                        (App.Current as AshApplication).DoEvents();
                        if (m_bTerminateThread || (m_QueueNotEmpty == null))
                            break;
                    }

                    // Even if the wait times out after five seconds, the queue is still checked,
                    // so a missed signal delays a worker by at most one cycle.
                    m_QueueNotEmpty.WaitOne(5000);

                    if (m_bTerminateThread)
                        break;

                    ItemPreviewResolverWorker worker = null;

                    lock (resolverQueue)
                    {
                        if (resolverQueue.Count() > 0)
                        {
                            worker = resolverQueue.First.Value;
                            resolverQueue.RemoveFirst();
                            if (resolverQueue.Count() < 1)
                                m_QueueNotEmpty.Reset();
                            else
                                m_QueueNotEmpty.Set();
                        }
                        else
                        {
                            m_QueueNotEmpty.Reset();
                        }
                    }

                    if (worker != null)
                    {
                        try
                        {
                            // The worker runs outside the lock, so other callers can enqueue,
                            // reorder or dequeue while it works.
                            worker.doWork();
                        }
                        catch (Exception E)
                        {
                            // An exception from one worker is logged and the thread goes on to the
                            // next.
                            log.Warning("Exception in ItemPreviewResolver" + Thread.CurrentThread.Name + " worker method @ " + m_threadPriority.ToString());
                            log.Exception(E);
                        }
                        worker = null;
                        (App.Current as AshApplication).DoEvents();
                    }
                }
            }
            catch (Exception E)
            {
                // An exception outside a worker ends this thread; the other threads keep running.
                log.Warning("Exception in ItemPreviewResolver" + Thread.CurrentThread.Name + " @ " + m_threadPriority.ToString());
                log.Exception(E);
            }
        }

        internal void DisableWorker()
        {
            // Stops the threads only when they exist, so repeated calls are harmless.
            if (resolverThread != null)
                Deinit();
        }

        internal void EnableWorker()
        {
            // Starts threads only when none exist, which keeps Init from creating a second set.
            if (resolverThread == null)
                Init();
        }
    }
}
