/*
 * Exposes a 64-bit reference id, held by a native item, through two exported functions. It is the
 * base for items that point at another item, and its constructor is protected, so only subclasses
 * wrap a native pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData
{
    /// <summary>
    /// Base of the items that refer to another item by its unique id (texts, themes, effects).
    /// </summary>
    public class ReferenceItemData : ItemData, IReferenceItemData
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int64 moviestudio_IReferenceItemData_getReferenceId(IntPtr instance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_IReferenceItemData_setReferenceId(IntPtr instance, Int64 nReferenceId);

        protected ReferenceItemData(IntPtr _instance) : base(_instance)
        {
        }

        public Int64 ReferenceId
        {
            get
            {
                return moviestudio_IReferenceItemData_getReferenceId(Instance);
            }
            set
            {
                moviestudio_IReferenceItemData_setReferenceId(Instance, value);
                // The change is announced only after the native setter has stored the new id, so a
                // listener that reads ReferenceId back gets the new value.
                firePropertyChanged("ReferenceId");
            }
        }
    }
}
