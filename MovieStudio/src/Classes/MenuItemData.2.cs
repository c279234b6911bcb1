/*
 * Bindable menu-enable flags kept in a dictionary keyed by property name, all false at first.
 * Setters raise PropertyChanged only when a value changes. A change to EnableUndo or EnableRedo
 * recomputes the read-only separator flag as their OR.
 */
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;
using Ash_Lang2;

namespace MovieStudio.Classes
{
    public class MenuItemData : INotifyPropertyChanged
    {
        private Dictionary<string, bool> m_values = new Dictionary<string, bool>();

        public MenuItemData()
        {
            m_values.Add("EnableRedo", false);
            m_values.Add("EnableUndo", false);
            m_values.Add("EnableUndoRedoSeparator", false);
            m_values.Add("EnableNewProject", false);
            m_values.Add("EnableSaveProject", false);
        }


        private void notifyPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }


        private bool getValue(string name)
        {
            // Only the five keys added in the constructor exist; any other name throws
            // KeyNotFoundException.
            return m_values[name];
        }
        private void setValue(string name, bool value)
        {
            if (m_values[name] != value)
            {
                m_values[name] = value;
                notifyPropertyChanged(name);
                if ((name == "EnableRedo") ||
                    (name == "EnableUndo"))
                {
                    // For example, EnableUndo true and EnableRedo false give a separator of true.
                    // The separator notification is raised even when its value stays the same.
                    m_values["EnableUndoRedoSeparator"] = m_values["EnableRedo"] || m_values["EnableUndo"];
                    notifyPropertyChanged("EnableUndoRedoSeparator");
                }
            }
        }

        public bool EnableRedo
        {
            get { return getValue("EnableRedo"); }
            set { setValue("EnableRedo", value); }
        }
        public bool EnableUndo
        {
            get { return getValue("EnableUndo"); }
            set { setValue("EnableUndo", value); }
        }

        public bool EnableUndoRedoSeparator { get { return getValue("EnableUndoRedoSeparator"); } }
        public bool EnableNewProject
        {
            get { return getValue("EnableNewProject"); }
            set { setValue("EnableNewProject", value); }
        }
        public bool EnableSaveProject
        {
            get { return getValue("EnableSaveProject"); }
            set { setValue("EnableSaveProject", value); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

    }
}
