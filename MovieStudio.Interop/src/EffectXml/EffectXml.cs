/*
 * Read-only view of one native effect description: its type, text identifier, default text,
 * absolute and relative effect URIs and size-specific icon. Every accessor calls the native getter
 * on each use and turns the returned string pointer into a string with Peru.String.getString. URI
 * accessors then wrap that string in Peru.Uri. Instances are created only inside this assembly,
 * for example by EffectManager.
 */
using System;
using System.Runtime.InteropServices;

using Peru;

namespace MovieStudio.Interop.EffectXml
{
    public class EffectXml : BaseObject
    {
        #region DllImport
        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern Int32 moviestudio_CEffectXml_getType(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CEffectXml_getDefaultText(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CEffectXml_getTextID(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CEffectXml_getEffectURIRelative(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CEffectXml_getEffectURI(IntPtr pInstance);
        
        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CEffectXml_getIconURIForSize(IntPtr pInstance, Int32 nSize);
        #endregion


        /// <summary>
        /// Values match the integer returned by the native type getter. A native value outside 0 to
        /// 2 casts to an undefined EffectType without error.
        /// </summary>
        public enum EffectType
        {
            et_unknown = 0,
            et_transition = 1,
            et_filter = 2,
        };

        // Internal use only
        internal EffectXml(IntPtr _instance) : base(_instance)
        { }

        /// <summary>
        /// A property despite its name; each read queries the native object again.
        /// </summary>
        public EffectType GetEffectType { get { return (EffectXml.EffectType)moviestudio_CEffectXml_getType(Instance); } }

        public string GetTextID()
        {
            return Peru.String.getString(moviestudio_CEffectXml_getTextID(Instance));
        }

        public string GetDefaultText()
        {
            return Peru.String.getString(moviestudio_CEffectXml_getDefaultText(Instance));
        }

        public Peru.Uri GetEffectUriRelative()
        {
            return new Peru.Uri(Peru.String.getString(moviestudio_CEffectXml_getEffectURIRelative(Instance)));
        }

        public Peru.Uri GetEffectUri()
        {
            return new Peru.Uri(Peru.String.getString(moviestudio_CEffectXml_getEffectURI(Instance)));
        }

        /// <summary>
        /// nSize is passed on unchanged. A null, empty or whitespace path gives null instead of a
        /// Uri, whereas GetEffectUri always wraps whatever string it receives.
        /// </summary>
        public Peru.Uri GetIconURIForSize(int nSize)
        {
            string path = Peru.String.getString(moviestudio_CEffectXml_getIconURIForSize(Instance, nSize));
            if (string.IsNullOrWhiteSpace(path)) { return null; }
            return new Peru.Uri(path);
        }
    }
}
