/*
 * Wraps a native picture item whose URI is stored in the engine. The default constructor creates a
 * new native object, while the pointer constructor wraps one that already exists.
 */
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData
{
    /// <summary>
    /// A still picture on the timeline; the URI is kept in the native object.
    /// </summary>
    public class PictureItemData : ImageEffectItemData
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CPictureItemData_getURI(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CPictureItemData_setURI(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string pURI);

        public PictureItemData() : base(IntPtr.Zero)
        {
            // The base is given a null pointer and the native object is created afterwards, so the
            // instance field is only usable once this assignment has run.
            instance = createNativeClass("CPictureItemData");
        }

        public PictureItemData(IntPtr _instance) : base(_instance)
        {
        }

        public Peru.Uri URI
        {
            get { return new Peru.Uri(Peru.String.getString(moviestudio_CPictureItemData_getURI(Instance))); }
            set
            {
                // The URI goes out as a wide-character string, and listeners are told of the
                // change only after the native call has returned.
                moviestudio_CPictureItemData_setURI(Instance, value.ToString());
                firePropertyChanged("URI");
            }
        }
    }
}
