/*
 * Wraps a native CTransitionItemData, exposing the URI that selects the transition and declaring
 * native exports for an indexed parameter list. The URI passes through native code as a UTF-16
 * string in both directions, and a change notification follows each write.
 */
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData {
    public class TransitionItemData : ItemData {
        public TransitionItemData() : base(IntPtr.Zero) {
            instance = createNativeClass("CTransitionItemData");
        }

        public TransitionItemData(IntPtr _instance) : base(_instance) {
        }
        
        [DllImport("moviestudio_shared.dll")]
        static extern IntPtr moviestudio_CTransitionItemData_create();
        
        [DllImport("moviestudio_shared.dll")]
        static extern IntPtr moviestudio_CTransitionItemData_getURI(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CTransitionItemData_setURI(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string pURI);
        public Peru.Uri URI {
            get {
                // A new Peru.Uri is built from the native string on every read, so two reads give
                // separate objects.
                return new Peru.Uri(Peru.String.getString(moviestudio_CTransitionItemData_getURI(Instance)));
            }
            set {
                // value.ToString() runs before the native call, so assigning null throws
                // NullReferenceException and leaves both the native URI and the listeners
                // untouched.
                moviestudio_CTransitionItemData_setURI(Instance, value.ToString());
                firePropertyChanged("URI");
            }
        }



        /// <summary>
        /// Parameters are addressed by an int index in native code, and additions pass the native
        /// handle of another object rather than a managed reference.
        /// </summary>
        [DllImport("moviestudio_shared.dll")]
        static extern IntPtr moviestudio_CTransitionItemData_getParameter(IntPtr pInstance, int i);
        [DllImport("moviestudio_shared.dll")]
        static extern int moviestudio_CTransitionItemData_getParameterCount(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CTransitionItemData_addParameter(IntPtr pInstance, IntPtr pEffect);
        [DllImport("moviestudio_shared.dll")]
        static extern void moviestudio_CTransitionItemData_removeParameter(IntPtr pInstance, int i);
    }
}
