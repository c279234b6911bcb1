/*
 * Base user control that raises PropertyChanged for derived controls, reusing one event-args
 * object per property name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;

namespace MovieStudio.Controls
{
    public class NotifyPropertyChangedUserControl : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        //for caching property changed event argument objects
        private readonly Dictionary<string, PropertyChangedEventArgs> _propertyChangedArgsCache = new Dictionary<string, PropertyChangedEventArgs>();

        /// <summary>
        /// Does nothing and caches nothing while there are no subscribers. The first notification
        /// for a name creates its args, and later ones reuse them; a null name throws from the
        /// dictionary.
        /// </summary>
        protected void firePropertyChanged(String sName)
        {
            PropertyChangedEventHandler propertyHandler = this.PropertyChanged;
            if (propertyHandler != null)
            {
                if (_propertyChangedArgsCache != null)
                {
                    if (!_propertyChangedArgsCache.ContainsKey(sName))
                        _propertyChangedArgsCache[sName] = new PropertyChangedEventArgs(sName);

                    propertyHandler(this, _propertyChangedArgsCache[sName]);
                }
            }
        }
    }
}
