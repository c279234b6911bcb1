/*
 * Serves as the base for preview track commands and exposes the native command's type and target
 * names as managed strings. The constructor is protected, so only derived commands such as the
 * shader, mirror and rotation commands create instances.
 */
using System;
using System.Runtime.InteropServices;
using Peru;
using PString = Peru.String;


namespace MovieStudio.Interop.VideoPreview
{
    public class TrackCommand : BaseObject
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr
        moviestudio_amf2_ITrackCommand_getType(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr
        moviestudio_amf2_ITrackCommand_getTarget(IntPtr pInstance);

        protected
        TrackCommand(IntPtr _Instance)
        :   base(_Instance)
        {
        }

        /// <summary>
        /// Each read fetches the native string pointer again and converts it with
        /// PString.getString; Target works the same way.
        /// </summary>
        public string
        Type
        {
            get
            {
                return
                    PString.getString(moviestudio_amf2_ITrackCommand_getType(Instance));
            }
        }

        public string
        Target
        {
            get
            {
                return
                    PString.getString(moviestudio_amf2_ITrackCommand_getTarget(Instance));
            }
        }
    }
}
