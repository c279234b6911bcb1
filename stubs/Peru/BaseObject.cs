// Stand-in for the Peru library: base class of the wrappers around native object handles.
using IntPtr = global::System.IntPtr;

namespace Peru
{
    public class BaseObject : global::System.IDisposable
    {
        protected IntPtr instance;
        private bool m_bDisposed;

        public BaseObject(IntPtr _instance)
        {
            instance = _instance;
            OwnsInstance = true;
        }

        public IntPtr Instance
        {
            get { return instance; }
        }

        /// <summary>False when the native object belongs to someone else and must not be released.</summary>
        public bool OwnsInstance { get; set; }

        /// <summary>True when the finalizer must not report a wrapper that was never disposed.</summary>
        public bool IgnoreDefaultDestructorWarnings { get; set; }

        /// <summary>Releases what the wrapper holds; native objects themselves are released by their own library.</summary>
        protected virtual void ReleaseInstance()
        {
        }

        public virtual void Dispose()
        {
            if (m_bDisposed)
                return;
            m_bDisposed = true;
            if (OwnsInstance)
                ReleaseInstance();
            instance = IntPtr.Zero;
            global::System.GC.SuppressFinalize(this);
        }

        ~BaseObject()
        {
            if (!m_bDisposed && !IgnoreDefaultDestructorWarnings && instance != IntPtr.Zero)
                global::System.Diagnostics.Debug.WriteLine("Peru.BaseObject not disposed: " + GetType().FullName);
            if (!m_bDisposed && OwnsInstance)
                ReleaseInstance();
        }
    }
}
