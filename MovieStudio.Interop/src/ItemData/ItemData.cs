/*
 * Base managed view of a native timeline item. Start time, duration, enabled flag, sort index and
 * unique id all live in the native object, and their setters raise PropertyChanged. EndTime is the
 * one derived value cached on the managed side, in m_fEndTime. It is recomputed as start plus
 * duration whenever StartTime or Duration is set, and on a read while it is still negative.
 * Cloning goes through XmlSerializable.Clone, which picks the managed subclass from the native
 * class name and can also give the copy a fresh unique id.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;


namespace MovieStudio.Interop.ItemData
{
    public class ItemData : XmlSerializable
    {
        protected ItemData(IntPtr _instance) : base(_instance)
        {

        }
        /// <summary>
        /// A negative value marks the cache as not yet computed. A computed end time that is itself
        /// negative is therefore recomputed on every read.
        /// </summary>
        protected double m_fEndTime = -1.0;

        #region Native DLL functions
        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern IntPtr moviestudio_CItemData_getUniqueIdAsString(IntPtr instance);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern IntPtr moviestudio_CItemData_generateNewUniqueId(IntPtr instance);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern Int64 moviestudio_CItemData_getUniqueId(IntPtr instance);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern double moviestudio_CItemData_getStartTime(IntPtr instance);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern void moviestudio_CItemData_setStartTime(IntPtr instance, double fStartTime);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern double moviestudio_CItemData_getDuration(IntPtr instance);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern void moviestudio_CItemData_setDuration(IntPtr instance, double fDuration);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern Constants.MovieStudioBool moviestudio_CItemData_isEnabled(IntPtr instance);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern void moviestudio_CItemData_setEnabled(
                IntPtr instance,
                Constants.MovieStudioBool bIsEnabled
        );

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern Int32 moviestudio_CItemData_getSortIndex(IntPtr instance);

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern void moviestudio_CItemData_setSortIndex(IntPtr instance, Int32 nSortIndex);
        #endregion

        public double StartTime
        {
            get {
                unsafe
                {
                    return moviestudio_CItemData_getStartTime(Instance);
                }
            }
            set
            {
                unsafe
                {
                    moviestudio_CItemData_setStartTime(Instance, value);
                }
                // The StartTime notification fires before UpdateEndTime, so listeners see
                // StartTime change first and EndTime afterwards.
                firePropertyChanged("StartTime");
                UpdateEndTime();
            }
        }

        public double Duration
        {
            get {
                unsafe
                {
                    return moviestudio_CItemData_getDuration(Instance);
                }
            }
            set
            {
                unsafe
                {
                    // Negative durations are clamped to 0: setting -5 stores 0, and EndTime then
                    // equals StartTime.
                    moviestudio_CItemData_setDuration(Instance, Math.Max(0, value));
                }
                firePropertyChanged("Duration");
                UpdateEndTime();
            }
        }

        public double EndTime
        {
            get {
                // Fills the cache on the first read. Later reads return the stored value until a
                // StartTime or Duration setter, or a subclass, calls UpdateEndTime again.
                if( m_fEndTime < 0.0 )
                {
                    UpdateEndTime();
                }

                return m_fEndTime;
            }
        }

        public int SortIndex
        {
            get {
                unsafe
                {
                    return moviestudio_CItemData_getSortIndex(Instance);
                }
            }
            set
            {
                unsafe
                {
                    moviestudio_CItemData_setSortIndex(Instance, value);
                }

                firePropertyChanged("SortIndex");
            }
        }

        /// <summary>
        /// Row within the item's track, set by the timeline layout; kept on the managed side only.
        /// </summary>
        public int SubTrack { get; set; }

        /// <summary>
        /// Base of the 100000 block Utils.correctSortOrder gives the item; -1 until first set.
        /// </summary>
        public int HelperSortIndex { get; set; } = -1;

        /// <summary>
        /// Reads both values straight from native code rather than through the properties; for
        /// example, start 10.0 and duration 2.5 give 12.5. It always raises an EndTime change, and
        /// subclasses may override how the end is derived.
        /// </summary>
        protected virtual void UpdateEndTime()
        {
            unsafe
            {
                m_fEndTime = moviestudio_CItemData_getStartTime(Instance)
                           + moviestudio_CItemData_getDuration(Instance);
            }

            firePropertyChanged("EndTime");
        }

        public bool IsEnabled
        {
            get {
                unsafe
                {
                    return Constants.Converter.Convert(moviestudio_CItemData_isEnabled(Instance));
                }
            }
            set
            {
                unsafe
                {
                    moviestudio_CItemData_setEnabled(Instance, Constants.Converter.Convert(value));
                }

                firePropertyChanged("IsEnabled");
            }
        }

        public string UniqueIdAsString
        {
            get {
                unsafe
                {
                    return Peru.String.getString(moviestudio_CItemData_getUniqueIdAsString(Instance));
                }
            }
        }

        public Int64 UniqueId
        {
            get {
                unsafe
                {
                    return moviestudio_CItemData_getUniqueId(Instance);
                }
            }
        }

        public void GenerateNewUniqueId()
        {
            unsafe
            {
                // The pointer returned by the native call is discarded here. Read UniqueId or
                // UniqueIdAsString afterwards to get the new value.
                moviestudio_CItemData_generateNewUniqueId(Instance);
            }
        }

        public virtual ItemData Clone(bool bGenerateNewId)
        {
            // Clone chooses the managed type from the native class name; the cast throws if that
            // type is not an ItemData.
            var newItemData = (ItemData)XmlSerializable.Clone(this);

            // A new id is generated only when asked for. Otherwise the copy has whatever id the
            // native clone carries.
            if (bGenerateNewId == true)
            {
                newItemData.GenerateNewUniqueId();
            }

            return newItemData;
        }

        public virtual int Compare(ItemData other)
        {
            // The result and its sign convention come from the native comparison of the two
            // wrapped objects.
            return XmlSerializable.Compare(this, other);
        }

        /// <summary>
        /// Base defaults, which subclasses can override: the maximum duration may be overwritten,
        /// and the suggested cap is 240.0.
        /// </summary>
        public virtual bool MaxDurationCanBeOverwritten()
        {
            return true;
        }

        public virtual double GetSuggestedMaximumAllowedDuration()
        {
            return 240.0;
        }
    }
}
