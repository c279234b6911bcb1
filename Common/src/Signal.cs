/*
 * A flag that one thread sets and another reads. Nothing blocks, so waiting code must poll IsSet.
 */
namespace Common
{
    /// <summary>
    /// helper class for signalling threads
    /// </summary>
    public class Signal
    {
        /// <summary>
        /// volatile makes each read see the latest write from another thread instead of a cached
        /// value.
        /// </summary>
        volatile bool m_bSignalSet;
        public void Set() 
        {
            m_bSignalSet = true; 
        }
        
        public bool IsSet  
        {
            get { return m_bSignalSet; }
        }

        public void Reset()
        {
            m_bSignalSet = false;
        }
        
    }
}
