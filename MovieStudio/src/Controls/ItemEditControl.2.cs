using System;
using System.Linq;
using System.Windows.Controls;
using MovieStudio.Classes;
using MovieStudio.Interop.ItemData;
using System.Windows.Threading;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Derive all user containers to show the current item from this class.
    /// default paramterless constructor is needed to create type in runtime 
    /// </summary>
    public class ItemEditControl : UserControl
    {
        protected MovieStudio.Interop.ItemData.ItemData m_ItemData;
        protected ItemEditControlListener               m_Listener;
        private DispatcherTimer                         m_Timer;

        /// <summary>
        /// A parameterless form exists so the type can be created at runtime. It has no item or
        /// listener and uses a 500 ms delay.
        /// </summary>
        public ItemEditControl()
        {
            constructionInit(null, null, 500);
        }

        public ItemEditControl(ItemData item,ItemEditControlListener listener)
        {
            constructionInit(item, listener, 300);
        }

        private void constructionInit(ItemData item, ItemEditControlListener listener, int nTimerIntervalMillis)
        {
            m_Listener = listener;
            // The item is a shallow clone, so edits do not touch the caller's object before they
            // are committed.
            m_ItemData = item != null ? item.Clone(false) : null; //containers don't need their own copy of the track
            m_Timer = new DispatcherTimer();
            m_Timer.Interval = new TimeSpan(0, 0, 0, 0, nTimerIntervalMillis);
            m_Timer.Tick += new EventHandler(dispatcherTimer_Tick);
        }

        public long getItemId()
        {
            return m_ItemData.UniqueId;
        }

        public virtual ItemData getModifiedItemData()
        {
            // A fresh clone goes back each time, so the caller cannot change this control's copy.
            return m_ItemData.Clone(false); // in most cases their is nothing to modify here, but the data needed is the m_ItemData
        }

        /// <summary>
        /// For items that have to be constructed before they can show the current ItemData correctly
        /// </summary>
        public virtual void Init()
        {
        }

        //
        // Event handler for timer notifies the listener on Tick;
        // 
        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped first, so a single burst of changes notifies the listener only
            // once.
            m_Timer.Stop();
            // This needs a listener, so it fails for a control built without one.
            m_Listener.ItemChanged();
        }

        //
        // called when the item changes container data so that the item in the app gets updated once the timer interval has passed;
        // every item changed event restarts the timer
        //
        protected virtual void HandleItemChanged()
        {
            if (null != m_Timer)
            {
                // Restarting the timer debounces the changes: the listener fires only after the
                // interval passes with no further change.
                m_Timer.Stop();
                m_Timer.Start();
            }
        }

        protected virtual void Button_OK_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // true commits the edit; Cancel passes false.
            m_Listener.EndEdit(true);
        }

        protected void Button_Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            m_Listener.EndEdit(false);
        }


    }
}
