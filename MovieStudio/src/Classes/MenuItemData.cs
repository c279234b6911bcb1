/*
 * Holds two bindable menu enablement flags in a dictionary keyed by property name, and raises
 * PropertyChanged only when a flag's value actually changes.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace MovieStudio.Classes
{
    public class MenuItemData : INotifyPropertyChanged
    {
        void notifyPropertyChanged(string name) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name)); }

        Dictionary<string, bool> m_values = new Dictionary<string, bool>();
        /// <summary>
        /// Throws KeyNotFoundException for any name that the constructor did not add.
        /// </summary>
        bool getValue(string name) { return m_values[name]; }
        /// <summary>
        /// Assigning the current value raises no event; an unknown name throws as it does in
        /// getValue.
        /// </summary>
        void setValue(string name, bool value) { if (m_values[name] != value) { m_values[name] = value; notifyPropertyChanged(name); } }
        /*========================================================================*/

        public event PropertyChangedEventHandler PropertyChanged;

        public MenuItemData()
        {
            // Each key must match its property's name exactly, because that name is what
            // PropertyChanged reports to bindings.
            m_values.Add("EnableNewProject", false);
            m_values.Add("EnableSaveProject", false);
        }


        /*========================================================================*/

        public bool EnableNewProject { get { return getValue("EnableNewProject"); } set { setValue("EnableNewProject", value); } }
        public bool EnableSaveProject { get { return getValue("EnableSaveProject"); } set { setValue("EnableSaveProject", value); } }
    }
}
