/*
 * Wraps a native command that sets horizontal and vertical mirroring for a named target. Each
 * property reads or writes the native object directly through moviestudio_shared.dll, converting
 * between bool and MovieStudioBool with Converter.Convert, and the command is handed to
 * VideoPreview.ProcessCommand, which passes its pointer to native code.
 */
namespace MovieStudio.Interop.VideoPreview
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    using Constants;

    public class SetVideoMirrorCommand : TrackCommand
    {
        [DllImport("moviestudio_shared.dll")]
        private static extern IntPtr moviestudio_amf2_CSetVideoMirrorCommand_create([MarshalAs(UnmanagedType.LPWStr)] string sTargetName);

        [DllImport("moviestudio_shared.dll")]
        private static extern void moviestudio_amf2_CSetVideoMirrorCommand_setMirrorH(IntPtr pInstance, MovieStudioBool bMirrorH);

        [DllImport("moviestudio_shared.dll")]
        private static extern MovieStudioBool moviestudio_amf2_CSetVideoMirrorCommand_isMirrorH(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll")]
        private static extern void moviestudio_amf2_CSetVideoMirrorCommand_setMirrorV(IntPtr pInstance, MovieStudioBool bMirrorH);

        [DllImport("moviestudio_shared.dll")]
        private static extern MovieStudioBool moviestudio_amf2_CSetVideoMirrorCommand_isMirrorV(IntPtr pInstance);

        /// <summary>
        /// IntPtr.Zero goes to the base, and the created native pointer is stored afterwards in the
        /// inherited instance field.
        /// </summary>
        public SetVideoMirrorCommand(string sTarget) : base(IntPtr.Zero)
        {
            instance = moviestudio_amf2_CSetVideoMirrorCommand_create(sTarget);
        }

        /// <summary>
        /// Nothing is cached here; each get and set is a separate native call, and the horizontal
        /// and vertical flags use separate exports.
        /// </summary>
        public bool IsMirrorH
        {
            get { return Converter.Convert(moviestudio_amf2_CSetVideoMirrorCommand_isMirrorH(Instance)); }
            set { moviestudio_amf2_CSetVideoMirrorCommand_setMirrorH(Instance, Converter.Convert(value)); }
        }

        public bool IsMirrorV
        {
            get { return Converter.Convert(moviestudio_amf2_CSetVideoMirrorCommand_isMirrorV(Instance)); }
            set { moviestudio_amf2_CSetVideoMirrorCommand_setMirrorV(Instance, Converter.Convert(value)); }
        }
    }
}
