/*
 * Builds a track command that mirrors a target video horizontally, vertically or both. The two
 * flags are independent, and each property reads or writes the native command directly on every
 * access.
 */
using System;
using System.Runtime.InteropServices;
using Peru;
using PString = Peru.String;


namespace MovieStudio.Interop.VideoPreview
{
    public class SetVideoMirrorCommand : TrackCommand
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr
        moviestudio_amf2_CSetVideoMirrorCommand_create( [MarshalAs(UnmanagedType.LPWStr)] string sTargetName);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void
        moviestudio_amf2_CSetVideoMirrorCommand_setMirrorH(IntPtr pInstance, Constants.MovieStudioBool bMirrorH);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern Constants.MovieStudioBool
        moviestudio_amf2_CSetVideoMirrorCommand_isMirrorH(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void
        moviestudio_amf2_CSetVideoMirrorCommand_setMirrorV(IntPtr pInstance, Constants.MovieStudioBool bMirrorH);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern Constants.MovieStudioBool
        moviestudio_amf2_CSetVideoMirrorCommand_isMirrorV(IntPtr pInstance);

        /// <summary>
        /// The native command is created from the target name after the base constructor has run
        /// with a zero handle.
        /// </summary>
        public
        SetVideoMirrorCommand(string sTarget)
        :   base(System.IntPtr.Zero)
        {
            instance = moviestudio_amf2_CSetVideoMirrorCommand_create(sTarget);
        }

        public bool
        IsMirrorH
        {
            get
            {
                return
                    Constants.Converter.Convert(moviestudio_amf2_CSetVideoMirrorCommand_isMirrorH(Instance));
            }
            // Converts the bool to the native boolean type before storing it in the native
            // command.
            set
            {
                moviestudio_amf2_CSetVideoMirrorCommand_setMirrorH(Instance, Constants.Converter.Convert(value));
            }
        }

        /// <summary>
        /// The vertical flag works like IsMirrorH but through the separate vertical native calls,
        /// so setting one flag does not touch the other.
        /// </summary>
        public bool
        IsMirrorV
        {
            get
            {
                return
                    Constants.Converter.Convert(moviestudio_amf2_CSetVideoMirrorCommand_isMirrorV(Instance));
            }
            set
            {
                moviestudio_amf2_CSetVideoMirrorCommand_setMirrorV(Instance, Constants.Converter.Convert(value));
            }
        }
    }
}
