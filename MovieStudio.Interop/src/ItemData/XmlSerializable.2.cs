/*
 * Common base for managed wrappers around native XML-serializable objects. It creates native
 * objects by class name, compares and clones them, and builds a managed wrapper for a native
 * pointer. Clone and createObjectFromClassname ask the native object for its class name and drop
 * the first character. They then look up that name in the MovieStudio.Interop.ItemData namespace
 * and construct it through reflection with the pointer. It also supplies the PropertyChanged event
 * that subclass setters raise through firePropertyChanged.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;


namespace MovieStudio.Interop.ItemData
{
    public class XmlSerializable : Peru.BaseObject, INotifyPropertyChanged
    {
        protected XmlSerializable(IntPtr _instance) : base(_instance)
        {
            base.IgnoreDefaultDestructorWarnings = true;  // refcount handled by native class
        }

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern System.IntPtr moviestudio_XmlSerializable_getClassName(IntPtr instance);
        protected string ClassName
        {
            get {
                unsafe {
                    return Peru.String.getString(moviestudio_XmlSerializable_getClassName(Instance));
                }
            }
        }
        
        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern IntPtr moviestudio_XmlSerializable_createClass(
                [MarshalAs(UnmanagedType.LPWStr)] string sNativeClassName
        );
        /// <summary>
        /// Throws instead of returning a zero handle, so a subclass constructor that stores the
        /// result never holds an empty native object.
        /// </summary>
        protected static IntPtr createNativeClass(string sClassName)
        {
            IntPtr pNewInstance = moviestudio_XmlSerializable_createClass(sClassName);
            if (pNewInstance == IntPtr.Zero)
            {
                throw new Exception("could not create native object for classname: " + sClassName);
            }

            return pNewInstance;
        }

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern int moviestudio_XmlSerializable_compare(IntPtr instance1, IntPtr instance2);
        /// <summary>
        /// Neither argument is checked for null; both must wrap live native objects.
        /// </summary>
        public static int Compare(XmlSerializable Object1, XmlSerializable Object2)
        {
            return moviestudio_XmlSerializable_compare(Object1.Instance, Object2.Instance);
        }

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern IntPtr moviestudio_XmlSerializable_clone(IntPtr instance);

        /// <summary>
        /// clone this instance and return a clone of the correct class
        /// </summary>
        /// <param name="ObjectToCopy">object whose native instance is cloned</param>
        /// <returns>a ItemData.child_class managed object (subclass of ItemData.XmlSerializable)</returns>
        public static XmlSerializable Clone(XmlSerializable ObjectToCopy)
        {
            IntPtr pNewInstance = moviestudio_XmlSerializable_clone(ObjectToCopy.Instance);

            unsafe
            {
                string classname = Peru.String.getString(moviestudio_XmlSerializable_getClassName(pNewInstance));
                // Example: the native name CSplitVideoItemData becomes
                // MovieStudio.Interop.ItemData.SplitVideoItemData.
                classname = classname.Substring(1); // remove 'C'
                classname = "MovieStudio.Interop.ItemData." + classname;

                // With throwOnError true, an unknown name throws instead of returning null. The
                // name carries no assembly, so it resolves only in the calling assembly or the
                // core library. The resolved type needs a constructor taking a single IntPtr that
                // Activator.CreateInstance can reach.
                Type newObjectType = Type.GetType(classname, true);

                // will automatically call the XmlSerializable(IntPtr instance) constructor
                XmlSerializable newObject = (XmlSerializable)Activator.CreateInstance(
                    newObjectType,
                    new object[] { pNewInstance }
                );
                return newObject;
            }
        }

        /// <summary>
        /// Same lookup as Clone, but it wraps the given pointer itself rather than a native copy,
        /// so the new wrapper and the caller's pointer refer to the same native object.
        /// </summary>
        public static XmlSerializable createObjectFromClassname(IntPtr targetInstance)
        {
            unsafe
            {
                string classname = Peru.String.getString(moviestudio_XmlSerializable_getClassName(targetInstance));
                classname = classname.Substring(1); // remove 'C'
                classname = "MovieStudio.Interop.ItemData." + classname;

                Type newObjectType = Type.GetType(classname, true);

                // will automatically call the XmlSerializable(IntPtr instance) constructor
                XmlSerializable newObject = (XmlSerializable)Activator.CreateInstance(
                    newObjectType,
                    new object[] { targetInstance }
                );

                return newObject;
            }
        }


        //=============================================================================
        #region public member

        #region INotifyPropertyChanged Members
        
        public event PropertyChangedEventHandler PropertyChanged;

        protected void firePropertyChanged(string name)
        {
            // Checks for subscribers so a setter can fire before anything has subscribed without
            // throwing.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        #endregion
        //=============================================================================
    }
}
