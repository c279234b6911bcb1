/*
 * Wraps a native shader effect so its shader URI can be read and written from managed code; the
 * parameterless constructor creates a new native object by class name, and the other adopts an
 * existing handle.
 */
using Peru;
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ItemData
{
    public class SimpleShaderEffect : VideoEffect
    {
        #region dll imports
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr moviestudio_CSimpleShaderEffect_getURI(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void moviestudio_CSimpleShaderEffect_setURI(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string pURI);
        #endregion

        public SimpleShaderEffect()
            : base(IntPtr.Zero)
        {
            instance = createNativeClass("CSimpleShaderEffect");
        }

        public SimpleShaderEffect(IntPtr _instance)
            : base(_instance)
        {
        }

        public Peru.Uri URI {
            // Each read parses the native string into a new Peru.Uri; nothing is cached.
            get { return new Peru.Uri(Peru.String.getString(moviestudio_CSimpleShaderEffect_getURI(Instance))); }
            // value must not be null, because ToString is called on it before the native write and
            // the "URI" change notification.
            set { moviestudio_CSimpleShaderEffect_setURI(Instance, value.ToString()); firePropertyChanged("URI"); }
        }
    }
}
