/*
 * Builds a track command that rotates a target video. The angle, in radians, is stored in and read
 * from the native command on every access.
 */
using System;
using System.Runtime.InteropServices;
using Peru;
using PString = Peru.String;


namespace MovieStudio.Interop.VideoPreview
{
    public class SetVideoRotationCommand : TrackCommand
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr
        moviestudio_amf2_CSetVideoRotationCommand_create( [MarshalAs(UnmanagedType.LPWStr)] string sTargetName);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void
        moviestudio_amf2_CSetVideoRotationCommand_setRotationRadians(IntPtr pInstance, double fRotationRadians);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern double
        moviestudio_amf2_CSetVideoRotationCommand_getRotationRadians(IntPtr pInstance);

        /// <summary>
        /// The native command is created from the target name after the base has been built with a
        /// zero handle.
        /// </summary>
        public
        SetVideoRotationCommand(string sTarget)
        :   base(System.IntPtr.Zero)
        {
            instance = moviestudio_amf2_CSetVideoRotationCommand_create(sTarget);
        }

        public double
        RotationRadians
        {
            get
            {
                return
                    moviestudio_amf2_CSetVideoRotationCommand_getRotationRadians(base.Instance);
            }
            // The value is passed through unchanged, with no normalisation to a range here.
            set
            {
                moviestudio_amf2_CSetVideoRotationCommand_setRotationRadians(base.Instance, value);
            }
        }
    }
}
