using System;
using System.Windows;

namespace Common
{
    /// <summary>
    /// Weak event manager for AshApplication.PropertyChanged, so listeners can be collected while
    /// the application still holds the event.
    /// </summary>
    public class AshApplicationPropertyChangedEventManager : WeakEventManager
    {
        #region Constructors

        private AshApplicationPropertyChangedEventManager()
        {
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Lazily creates the single manager for this type and registers it with WPF; later calls
        /// return the registered instance.
        /// </summary>
        public static AshApplicationPropertyChangedEventManager CurrentManager
        {
            get
            {
                Type managerType = typeof(AshApplicationPropertyChangedEventManager);

                var manager = GetCurrentManager(managerType) as AshApplicationPropertyChangedEventManager;

                if (manager == null)
                {
                    manager = new AshApplicationPropertyChangedEventManager();
                    SetCurrentManager(managerType, manager);
                }

                return manager;
            }
        }

        // <summary>
        // Add a listener to the given source.
        // </summary>
        // <param name="source">Event source.</param>
        // <param name="listener">Listener.</param>
        public static void AddListener(object source, IWeakEventListener listener)
        {
            CurrentManager.ProtectedAddListener(source, listener);
        }

        // <summary>
        // Remove a listener to the given source.
        // </summary>
        // <param name="source">Event source.</param>
        // <param name="listener">Listener.</param>
        public static void RemoveListener(object source, IWeakEventListener listener)
        {
            CurrentManager.ProtectedRemoveListener(source, listener);
        }

        // <summary>
        // Attach to the given source.
        // </summary>
        // <param name="source">Event source.</param>
        protected override void StartListening(object source)
        {
            // The source argument is ignored; the manager always attaches to the current
            // application, which must be an AshApplication or the cast throws.
            if (Application.Current != null)
                ((AshApplication)Application.Current).PropertyChanged += DeliverEvent;

        }

        // <summary>
        // Detach from the given source.
        // </summary>
        // <param name="source">Event source.</param>
        protected override void StopListening(object source)
        {
            // Detaches from whatever application is current at stop time, which should be the same
            // one attached in StartListening.
            if (Application.Current != null)
                ((AshApplication)Application.Current).PropertyChanged -= DeliverEvent;
        }


        #endregion Methods
    }
}
