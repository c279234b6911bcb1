/*
 * Base for managed wrappers of native serializable objects. It creates native objects by class
 * name, compares and clones them natively, and rebuilds the matching managed subclass from a
 * native pointer. That rebuild reads the native class name, drops its first character, prefixes
 * this namespace and then calls the subclass's IntPtr constructor by reflection. Subclasses raise
 * property change events through firePropertyChanged after each native write.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

using Peru;

namespace MovieStudio.Interop.ItemData
{
    public class XmlSerializable : BaseObject, INotifyPropertyChanged
    {
        #region DllImport
        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_XmlSerializable_getClassName(IntPtr instance);

        
        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_XmlSerializable_createClass(
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]string sNativeClassName);


        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_XmlSerializable_clone(IntPtr instance);

        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int moviestudio_XmlSerializable_compare(IntPtr instance1, IntPtr instance2);
        #endregion


        protected XmlSerializable(IntPtr _instance) : base(_instance)
        {
            IgnoreDefaultDestructorWarnings = true;
        }

        // Property used by inheritated classes to communicate their native class name
        protected string ClassName { get { return Peru.String.getString(moviestudio_XmlSerializable_getClassName(Instance)); } }

        /// <summary>
        /// Throws instead of returning a zero pointer, so subclass default constructors cannot end
        /// up wrapping nothing.
        /// </summary>
        protected static IntPtr createNativeClass(string sClassName)
        {
            IntPtr p = moviestudio_XmlSerializable_createClass(sClassName);
            if (p == IntPtr.Zero) { throw new Exception("could not create native object for classname: " + sClassName); }
            return p;
        }

        
        public static int Compare(XmlSerializable Object1, XmlSerializable Object2)
        {
            // The native integer is returned unchanged. Both arguments must be non-null because
            // Instance is read from each.
            return moviestudio_XmlSerializable_compare(Object1.Instance, Object2.Instance);
        }

        public static XmlSerializable Clone(XmlSerializable ObjectToCopy)
        {
            // Clone the native object instance
            IntPtr p = moviestudio_XmlSerializable_clone(ObjectToCopy.Instance);

            // Create appropriate interop object with the cloned native object instance - match the class first
            string className = Peru.String.getString(moviestudio_XmlSerializable_getClassName(p));
            // For example, CVideoSpeedEffect becomes VideoSpeedEffect and then
            // MovieStudio.Interop.ItemData.VideoSpeedEffect. Type.GetType with throwOnError true
            // throws if no such type exists in this assembly or the core library.
            className = className.Substring(1); // Cut off the leading "C"
            className = "MovieStudio.Interop.ItemData." + className;
            // The new wrapper holds the pointer returned by the native clone call, not
            // ObjectToCopy's pointer. The target class needs a public IntPtr constructor.
            return (XmlSerializable)Activator.CreateInstance(Type.GetType(className, true), new object[] { p });
        }


        /// <summary>
        /// Uses the same name mapping as Clone, but wraps targetInstance itself without cloning it.
        /// </summary>
        public static XmlSerializable createObjectFromClassname(IntPtr targetInstance)
        {
            string className = Peru.String.getString(moviestudio_XmlSerializable_getClassName(targetInstance));
            className = className.Substring(1); // Cut off the leading "C"
            className = "MovieStudio.Interop.ItemData." + className;
            return (XmlSerializable)Activator.CreateInstance(Type.GetType(className, true), new object[] { targetInstance });
        }


        // INotifyPropertyChanged member
        public event PropertyChangedEventHandler PropertyChanged;

        protected void firePropertyChanged(string name)
        {
            // With no subscribers, nothing is raised.
            if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(name)); }
        }

    }
}
