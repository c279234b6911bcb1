/*
 * Wraps a native command holding a rotation angle for a named target, read and written in radians
 * through moviestudio_shared.dll; like the other track commands it is passed on through
 * VideoPreview.ProcessCommand.
 */
namespace MovieStudio.Interop.VideoPreview
{
    using System;
    using System.Runtime.InteropServices;

    using Constants;

    public class SetVideoRotationCommand : TrackCommand
    {
        [DllImport("moviestudio_shared.dll")]
        private static extern IntPtr moviestudio_amf2_CSetVideoRotationCommand_create([MarshalAs(UnmanagedType.LPWStr)] string sTargetName);

        [DllImport("moviestudio_shared.dll")]
        private static extern void moviestudio_amf2_CSetVideoRotationCommand_setRotationRadians(IntPtr pInstance, double fRotationRadians);

        [DllImport("moviestudio_shared.dll")]
        private static extern double moviestudio_amf2_CSetVideoRotationCommand_getRotationRadians(IntPtr pInstance);

        /// <summary>
        /// IntPtr.Zero goes to the base, and the native pointer from the create call is stored
        /// afterwards in the inherited instance field.
        /// </summary>
        public SetVideoRotationCommand(string sTarget)
            : base(IntPtr.Zero)
        {
            instance = moviestudio_amf2_CSetVideoRotationCommand_create(sTarget);
        }

        /// <summary>
        /// The value is in radians with no managed conversion or range check, so a quarter turn of
        /// 90 degrees is passed as π/2 ≈ 1.5708.
        /// </summary>
        public double RotationRadians
        {
            get
            {
                return moviestudio_amf2_CSetVideoRotationCommand_getRotationRadians(Instance);
            }

            set
            {
                moviestudio_amf2_CSetVideoRotationCommand_setRotationRadians(Instance, value);
            }
        }
    }
}
