/*
 * Runs queued preview workers on fixed sets of background STA threads, with three lazily created
 * shared pools: two for user media and one for library items. Callers add workers with EnqueueItem
 * and can reorder them with MoveToFront or withdraw them with DequeueItem; every access to the
 * linked-list queue happens under a lock on that list. An AutoResetEvent tells the threads that
 * work is pending. Each thread pumps application events, waits on the event for up to five
 * seconds, removes the head worker and calls doWork on it, logging any exception. Init starts the
 * threads and Deinit signals and joins them, and PowerUp and ShutDown call these depending on
 * whether the thread array exists.
 */
using Common;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using FreeImageAPI;
using LangID2.Interop;
using MovieStudio.Interop;
using Peru;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MovieStudio.Classes
{
    class ItemPreviewResolver
    {
        static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// All three pools are created inside the getters while holding _instanceLock, so
        /// concurrent first calls still get a single instance each.
        /// </summary>
        static ItemPreviewResolver _instance = null;
        static ItemPreviewResolver _instancePriority = null;
        static ItemPreviewResolver _instanceLibrary = null;

        /// <summary>
        /// Set to null by Deinit; PowerUp and ShutDown use its null state to tell whether the pool
        /// is running.
        /// </summary>
        Thread[] resolverThread;
        /// <summary>
        /// Also serves as the lock object for every queue operation; it is kept across Deinit, so
        /// workers still queued stay queued.
        /// </summary>
        LinkedList<ItemPreviewResolverWorker> resolverQueue = new LinkedList<ItemPreviewResolverWorker>();
        volatile bool m_bTerminateThread = false;
        /// <summary>
        /// Null between Deinit and Init, which makes EnqueueItem drop workers and DequeueItem
        /// return true.
        /// </summary>
        volatile AutoResetEvent m_QueueNotEmpty;

        int m_nNumberOfThreads = 0;
        ThreadPriority m_threadPriority;
        /// <summary>
        /// EnqueueItem accepts only workers whose type equals this value.
        /// </summary>
        ItemTypes m_EnabledTypes;

        static object _instanceLock = new object();

        public static ItemPreviewResolver Instance
        {
            get
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                        _instance = new ItemPreviewResolver(GlobalDefines.NUMBER_OF_RESOLVER_THREADS, ThreadPriority.Normal, ItemTypes.rt_UserMedia);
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
                        _instancePriority = new ItemPreviewResolver(GlobalDefines.NUMBER_OF_PRIORITY_RESOLVER_THREADS, ThreadPriority.Normal, ItemTypes.rt_UserMedia);
                    return _instancePriority;
                }
            }
        }

        public static ItemPreviewResolver InstanceLibrary
        {
            get
            {
                lock (_instanceLock)
                {
                    if (_instanceLibrary == null)
                        _instanceLibrary = new ItemPreviewResolver(GlobalDefines.NUMBER_OF_LIBRARY_RESOLVER_THREADS, ThreadPriority.Normal, ItemTypes.rt_Library);
                    return _instanceLibrary;
                }
            }
        }

        public bool IsEnabled { get; set; }
        public enum ItemTypes
        {
            rt_Library,
            rt_UserMedia
        }

        /// <summary>
        /// The constructor calls Init, so the threads are already running when the getter returns
        /// the new instance.
        /// </summary>
        private ItemPreviewResolver(int nNumberOfThreads, ThreadPriority threadPriority, ItemTypes enabledItemTypes)
        {
            m_EnabledTypes = enabledItemTypes;
            m_nNumberOfThreads = nNumberOfThreads;
            m_threadPriority = threadPriority;
            IsEnabled = false;
            Init();
        }

        /// <summary>
        /// PowerUp calls this only when resolverThread is null, that is, after Deinit.
        /// </summary>
        public void Init()
        {
            m_bTerminateThread = false;
            m_QueueNotEmpty = new AutoResetEvent(false);

            resolverThread = new Thread[m_nNumberOfThreads];

            for (int i = 0; i < resolverThread.Length; i++)
            {
                resolverThread[i] = new Thread(threadedWork);
                resolverThread[i].Priority = m_threadPriority;
                resolverThread[i].SetApartmentState(ApartmentState.STA);
                // Thread names are the indexes 0 to n-1 and show up in the log messages from
                // threadedWork.
                resolverThread[i].Name = i.ToString();
                resolverThread[i].Start();
            }
            IsEnabled = true;


            // Trigger previously added items to be resolved
            if (resolverQueue != null && resolverQueue.Count() > 0)
            {
                // The new event starts unsignaled, so workers left in the queue from before a
                // Deinit would otherwise wait until the next EnqueueItem.
                m_QueueNotEmpty.Set();
            }
        }

        public void Deinit()
        {
            // Set releases only one waiting thread. The others see the flag after WaitOne times
            // out, so Deinit can block for about five seconds, plus the time any running doWork
            // takes.
            m_bTerminateThread = true;
            if (m_QueueNotEmpty != null)
                m_QueueNotEmpty.Set();
            if (resolverThread != null)
                Parallel.ForEach(resolverThread, t =>
                {
                    t.Join();
                });
            // The flag is cleared only after all threads have exited, so a later Init starts with
            // it false.
            m_bTerminateThread = false;
            resolverThread = null;
            m_QueueNotEmpty = null;
            IsEnabled = false;
        }

        public void MoveToFront(ItemPreviewResolverWorker worker)
        {
            lock (resolverQueue)
            {
                // Find is a linear search; nothing happens if the worker is not queued or is
                // already at the head.
                LinkedListNode<ItemPreviewResolverWorker> linkedListItem = resolverQueue.Find(worker);
                if (linkedListItem != null && resolverQueue.First != linkedListItem)
                {
                    resolverQueue.Remove(linkedListItem);
                    resolverQueue.AddFirst(linkedListItem);
                }
            }
        }

        public void EnqueueItem(ItemPreviewResolverWorker worker, ItemTypes type)
        {
            // A null worker is ignored silently, and so is any worker added while the pool is
            // deinitialized.
            if (worker == null || m_QueueNotEmpty == null) return;

            // Workers of the other type are dropped, for example an rt_Library worker passed to
            // Instance, which accepts only rt_UserMedia.
            if (m_EnabledTypes != type) return;
            lock (resolverQueue)
            {
                resolverQueue.AddLast(worker);
                m_QueueNotEmpty.Set();
            }
        }

        /// <returns>True when item was dequeued -- false when item was not found any longer in list</returns>
        public bool DequeueItem(ItemPreviewResolverWorker dequeueWorker)
        {
            // Returns true when the pool is stopped, the same result as a successful removal.
            if (dequeueWorker == null || m_QueueNotEmpty == null) return true;

            lock (resolverQueue)
            {
                if (resolverQueue.Contains(dequeueWorker))
                {
                    resolverQueue.Remove(dequeueWorker);
                    // Resets the event when the list becomes empty so that no thread wakes up to
                    // an empty queue.
                    if (resolverQueue.Count() < 1)
                        m_QueueNotEmpty.Reset();

                    return true;
                }
            }

            return false;
        }

        void threadedWork()
        {
            try
            {
                while (m_bTerminateThread == false || m_QueueNotEmpty == null)
                {
                    // Wait little bit before requeueing otherwise dequeing would not be possible
                    // (only one thread would be at work) because m_QueueNotEmpty.WaitOne()
                    // by MovieStudioMediaBinItem.DeqequeItem() was not triggert in right time
                    for (int i = 0; i < 5; i++)
                    {
                        ((AshApplication)Application.Current).DoEvents();
                        // This break leaves only the pumping loop; the flag check after WaitOne is
                        // what ends the thread.
                        if (m_bTerminateThread || m_QueueNotEmpty == null) break;
                        Thread.Sleep(100);
                    }

                    // Termination point for "AutoResetEvent.WaitOne()" call
                    m_QueueNotEmpty.WaitOne(5000);

                    // Termination point for early reaction
                    if (m_bTerminateThread)
                        break;

                    ItemPreviewResolverWorker worker = null;

                    // The removal happens under the same lock as EnqueueItem, DequeueItem and
                    // MoveToFront, so each worker goes to only one thread.
                    lock (resolverQueue)
                    {
                        if (resolverQueue.Count() > 0)
                        {
                            worker = resolverQueue.First.Value;
                            resolverQueue.RemoveFirst();
                            // Several Sets on an already signaled AutoResetEvent merge into one
                            // wake-up, so the event is set again while items remain. For example,
                            // with three workers queued, each taking thread re-signals until the
                            // last item is removed.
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
                            // doWork runs outside the lock, so other threads can enqueue and
                            // dequeue while it runs.
                            worker.doWork();
                        }
                        catch (Exception e)
                        {
                            // A failing worker is logged and the loop continues with the next one.
                            log.Warning("Exception in ItemPreviewResolver" + Thread.CurrentThread.Name + " worker method @ " + m_threadPriority.ToString());
                            log.Exception(e);
                        }

                        worker = null;
                        ((AshApplication)Application.Current).DoEvents();
                    }
                }
            }
            catch (Exception e)
            {
                // An exception outside a worker ends only this thread; the rest of the pool keeps
                // running.
                log.Warning("Exception in ItemPreviewResolver" + Thread.CurrentThread.Name + " @ " + m_threadPriority.ToString());
                log.Exception(e);
            }
        }

        /// <summary>
        /// Does nothing when the threads are already stopped.
        /// </summary>
        internal void ShutDown()
        {
            if (resolverThread != null)
                Deinit();
        }

        internal void PowerUp()
        {
            if (resolverThread == null)
                Init();
        }
    }
}
