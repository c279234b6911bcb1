/*
 * Base class for item editor controls that work on a copy of an ItemData and tell a listener about
 * edits once changes pause. Subclasses call HandleItemChanged on each edit, which restarts a
 * DispatcherTimer. A burst of edits therefore yields one ItemChanged call once the interval passes
 * with no further edits. A force flag is OR-ed across the burst and reset when the timer fires,
 * and OK and Cancel end editing through the same listener.
 */
using System.Windows.Controls;
using MovieStudio.Interop.ItemData;
using System;
using System.Windows.Threading;
using System.Windows;

namespace MovieStudio.Controls
{
    public class ItemEditControl : UserControl
    {
        protected ItemData                  m_ItemData;
        protected ItemEditControlListener   m_Listener;

        private DispatcherTimer m_Timer;
        protected string m_filterItemDataId;
        /// <summary>
        /// Static, so one lock is shared by all editor instances.
        /// </summary>
        private static object _instanceLock = new object();
        private bool m_bForceNewItemDatas;

        public ItemEditControl()
            : base()
        {
            // Uses a 500 ms interval and starts with no item and no listener.
            constructionInit(null, null, 500);
        }
        public ItemEditControl(ItemData item, ItemEditControlListener listener)
            : base()
        {
            constructionInit(item, listener, 300);
        }
        private void constructionInit(ItemData item, ItemEditControlListener listener, int nTimerIntervalMillis)
        {
            m_bForceNewItemDatas    = false;
            m_Listener              = listener;
            // getItemId and getModifiedItemData read this field, so they expect an item to have
            // been passed in.
            m_ItemData              = item != null ? item.Clone(false) : null;
            m_Timer                 = new DispatcherTimer();
            m_Timer.Interval        = new TimeSpan(0, 0, 0, 0, nTimerIntervalMillis);
            m_Timer.Tick            += new EventHandler(dispatcherTimer_Tick);
        }
        public long getItemId()
        {
            return m_ItemData.UniqueId;
        }
        public virtual ItemData getModifiedItemData()
        {
            return m_ItemData.Clone(false);
        }
        public virtual void Init()
        {
        }
        /// <summary>
        /// Fires once per quiet interval: it stops the timer so it does not repeat, takes and
        /// clears the accumulated force flag under the lock, then calls the listener.
        /// </summary>
        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            m_Timer.Stop();
            bool bForceNewItemDatas = false;
            lock (_instanceLock)
            {
                bForceNewItemDatas      = m_bForceNewItemDatas;
                m_bForceNewItemDatas    = false;
            }
            m_Listener.ItemChanged(bForceNewItemDatas);
        }
        /// <summary>
        /// The base version only records the item's string id in m_filterItemDataId for subclasses
        /// to use.
        /// </summary>
        public virtual void AddAllEmptyEffectsToItem(ItemData item)
        {
            m_filterItemDataId      = item.UniqueIdAsString;
        }
        public virtual void DoLiveUpdate(MovieStudio.Interop.VideoPreview.VideoPreview Preview)
        {
        }
        /// <summary>
        /// Debounces edits, since each stop and restart pushes the tick out by a full interval.
        /// With 300 ms and edits at 0, 100 and 250 ms, the listener is called once near 550 ms,
        /// forced if any of the three asked for it.
        /// </summary>
        protected virtual void HandleItemChanged(bool bForceNewItemDatas)
        {
            if (m_Timer != null)
            {
                m_Timer.Stop();
                lock (_instanceLock)
                {
                    m_bForceNewItemDatas    |= bForceNewItemDatas;
                }
                m_Timer.Start();
            }
        }
        /// <summary>
        /// OK ends editing with true and Cancel with false; only the OK path is virtual.
        /// </summary>
        protected virtual void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            m_Listener.EndEdit(true);
        }
        protected void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            m_Listener.EndEdit(false);
        }
    }
}
