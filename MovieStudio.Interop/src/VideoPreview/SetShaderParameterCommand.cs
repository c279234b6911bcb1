/*
 * Builds a track command that sets named numeric shader parameters on a target. The native command
 * is created from the target name and filled with AddParameter. It can then be read back by index,
 * from 0 to ParameterCounter − 1, or by name. All storage lives in the native object, and the
 * wrapper only forwards calls.
 */
using System;
using System.Runtime.InteropServices;
using Peru;
using PString = Peru.String;


namespace MovieStudio.Interop.VideoPreview
{
    public class SetShaderParameterCommand : TrackCommand
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr
        moviestudio_amf2_CSetShaderParameterCommand_create([MarshalAs(UnmanagedType.LPWStr)] string sTargetName);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void
        moviestudio_amf2_CSetShaderParameterCommand_addParameter(IntPtr pInstance,
                                                                 [MarshalAs(UnmanagedType.LPWStr)] string sName,
                                                                 double fValue);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int
        moviestudio_amf2_CSetShaderParameterCommand_getParameterCount(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr
        moviestudio_amf2_CSetShaderParameterCommand_getParameterName(IntPtr pInstance, int nIndex);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern double
        moviestudio_amf2_CSetShaderParameterCommand_getParameterValue(IntPtr pInstance, int nIndex);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern double
        moviestudio_amf2_CSetShaderParameterCommand_getParameterValueByName(IntPtr pInstance,
                                                                            [MarshalAs(UnmanagedType.LPWStr)] string sName);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern Constants.MovieStudioBool
        moviestudio_amf2_CSetShaderParameterCommand_hasParameter(IntPtr pInstance,
                                                                 [MarshalAs(UnmanagedType.LPWStr)] string sName);

        /// <summary>
        /// The base constructor receives a zero handle, and the native command is created
        /// afterwards and stored in the inherited instance field.
        /// </summary>
        public
        SetShaderParameterCommand(string sTarget)
        :   base(System.IntPtr.Zero)
        {
            instance = moviestudio_amf2_CSetShaderParameterCommand_create(sTarget);
        }

        /// <summary>
        /// The name and value go straight to the native command. Handling of repeated names is
        /// decided on the native side.
        /// </summary>
        public void
        AddParameter(string sName, double fValue)
        {
            moviestudio_amf2_CSetShaderParameterCommand_addParameter(Instance, sName, fValue);
        }

        /// <summary>
        /// Asks the native command for its count on every read, so it reflects parameters added
        /// since the last read.
        /// </summary>
        public int
        ParameterCounter
        {
            get
            {
                return
                    moviestudio_amf2_CSetShaderParameterCommand_getParameterCount(Instance);
            }
        }

        /// <summary>
        /// Converts the native string pointer for the parameter at nIndex into a managed string
        /// with PString.getString. Valid indexes run from 0 to ParameterCounter − 1.
        /// </summary>
        public string
        GetParameterName(int nIndex)
        {
            return PString.getString(moviestudio_amf2_CSetShaderParameterCommand_getParameterName(Instance, nIndex));
        }

        public double
        GetParameterValue(int nIndex)
        {
            return
                moviestudio_amf2_CSetShaderParameterCommand_getParameterValue(Instance, nIndex);
        }

        /// <summary>
        /// Looks up the value by name on the native side. HasParameter lets callers check first,
        /// since the result for a missing name is decided natively.
        /// </summary>
        public double
        GetParameterValue(string sName)
        {
            return
                moviestudio_amf2_CSetShaderParameterCommand_getParameterValueByName(Instance, sName);
        }

        /// <summary>
        /// Converts the native boolean answer to bool through Constants.Converter.
        /// </summary>
        public bool
        HasParameter(string sName)
        {
            return
                Constants.Converter.Convert(
                    moviestudio_amf2_CSetShaderParameterCommand_hasParameter(base.Instance, sName));
        }
    }
}
