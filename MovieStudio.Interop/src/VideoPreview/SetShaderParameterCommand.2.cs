/*
 * Wraps a native shader-parameter command: the constructor creates it for a named target, named
 * double values are added one at a time, and they can be read back by index or by name. Every
 * member forwards the inherited Instance pointer to a moviestudio_shared.dll export, and the
 * object is handed on through VideoPreview.ProcessCommand like the other track commands.
 */
namespace MovieStudio.Interop.VideoPreview
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    using Constants;

    /// <summary>
    /// Wrapper for C++ Class CSetShaderParameterCommand.
    /// </summary>
    public class SetShaderParameterCommand : TrackCommand
    {
        /// <summary>
        /// Because of LPWStr, strings cross to native code as UTF-16 null-terminated wide strings.
        /// </summary>
        [DllImport("moviestudio_shared.dll")]
        private static extern IntPtr moviestudio_amf2_CSetShaderParameterCommand_create([MarshalAs(UnmanagedType.LPWStr)] string sTargetName);

        [DllImport("moviestudio_shared.dll")]
        private static extern void moviestudio_amf2_CSetShaderParameterCommand_addParameter(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string sName, double fValue);

        [DllImport("moviestudio_shared.dll")]
        private static extern int moviestudio_amf2_CSetShaderParameterCommand_getParameterCount(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll")]
        private static extern IntPtr moviestudio_amf2_CSetShaderParameterCommand_getParameterName(IntPtr pInstance, int nIndex);

        [DllImport("moviestudio_shared.dll")]
        private static extern double moviestudio_amf2_CSetShaderParameterCommand_getParameterValue(IntPtr pInstance, int nIndex);

        [DllImport("moviestudio_shared.dll")]
        private static extern double moviestudio_amf2_CSetShaderParameterCommand_getParameterValueByName(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string sName);

        [DllImport("moviestudio_shared.dll")]
        private static extern MovieStudioBool moviestudio_amf2_CSetShaderParameterCommand_hasParameter(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string sName);

        /// <summary>
        /// The base constructor receives IntPtr.Zero, and the pointer returned by the native create
        /// call is then stored in the inherited instance field, which Instance passes to every
        /// later call.
        /// </summary>
        public SetShaderParameterCommand(string sTarget)
            : base(IntPtr.Zero)
        {
            instance = moviestudio_amf2_CSetShaderParameterCommand_create(sTarget);
        }

        public void AddParameter(string sName, double fValue)
        {
            moviestudio_amf2_CSetShaderParameterCommand_addParameter(Instance, sName, fValue);
        }

        /// <summary>
        /// Nothing is cached on the managed side; the count is asked of the native object on each
        /// access.
        /// </summary>
        public int ParameterCounter { get { return moviestudio_amf2_CSetShaderParameterCommand_getParameterCount(Instance); } }

        public string GetParameterName(int nIndex)
        {
            // The native call returns a pointer to text, which Peru.String.getString turns into a
            // managed string.
            return Peru.String.getString(moviestudio_amf2_CSetShaderParameterCommand_getParameterName(Instance, nIndex));
        }

        public double GetParameterValue(int nIndex)
        {
            return moviestudio_amf2_CSetShaderParameterCommand_getParameterValue(Instance, nIndex);
        }

        public double GetParameterValue(string sName)
        {
            return moviestudio_amf2_CSetShaderParameterCommand_getParameterValueByName(Instance, sName);
        }

        public bool HasParameter(string sName)
        {
            // The native MovieStudioBool is turned into bool by Converter.Convert, so callers can
            // test for a name before reading its value with GetParameterValue(string).
            return Converter.Convert(moviestudio_amf2_CSetShaderParameterCommand_hasParameter(Instance, sName));
        }
    }
}
