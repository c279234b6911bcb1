/*
 * Gives derived user controls a PropertyChanged event and a helper that raises it, reusing one
 * PropertyChangedEventArgs per property name so repeated notifications for the same name allocate
 * nothing new.
 */
using System.ComponentModel;
using System.Windows.Controls;

namespace MovieStudio.Controls
{
    public class NotifyPropertyChangedUserControl : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private readonly System.Collections.Generic.Dictionary<string, PropertyChangedEventArgs> _propertyChangedArgsCache = new System.Collections.Generic.Dictionary<string, PropertyChangedEventArgs>();


        /// <summary>
        /// Fires the property changed event.
        /// </summary>
        /// <param name="sName">The name of the property to fire the event for.</param>
        protected void firePropertyChanged(string sName)
        {
            // Copying the delegate to a local first means the null check and the call see the same
            // handler list.
            PropertyChangedEventHandler handler = PropertyChanged;

            if (handler == null || _propertyChangedArgsCache==null)
                return;

            // Args are created only when someone listens, and the cache gains one entry per
            // distinct name.
            if (!_propertyChangedArgsCache.ContainsKey(sName))
                _propertyChangedArgsCache[sName] = new PropertyChangedEventArgs(sName);

            handler(this, _propertyChangedArgsCache[sName]);
        }
    }
}
