/*
 * Base wrapper for a native track command. Its Type and Target strings are read from native code
 * on every access.
 */
using System;
using System.Runtime.InteropServices;
using Peru;

namespace MovieStudio.Interop.VideoPreview
{
    public class TrackCommand : BaseObject
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        
        private static extern IntPtr moviestudio_amf2_ITrackCommand_getType(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        
        private static extern IntPtr moviestudio_amf2_ITrackCommand_getTarget(IntPtr pInstance);



        /// <summary>
        /// Protected, so only derived command types can wrap a native pointer.
        /// </summary>
        protected TrackCommand(IntPtr _Instance)
            : base(_Instance)
        {

        }

        public string Type
        {
            get
            {
                return Peru.String.getString(moviestudio_amf2_ITrackCommand_getType(Instance));
            }
        }
        public string Target
        {
            get
            {
                return Peru.String.getString(moviestudio_amf2_ITrackCommand_getTarget(Instance));
            }
        }
    }
}
