/*
 * Exposes the aspect ratio and video standard of a native project data object, on top of the XML
 * serialization base ItemData.XmlSerializable. Both properties read and write straight through to
 * native code, converting between the enums here and the plain ints the native functions use.
 */
#region Imports
using System;

using System.Runtime.InteropServices;

using Peru;
using MovieStudio.Interop.ItemData;

#endregion

namespace MovieStudio.Interop.ProjectData
{

    /// <summary>
    /// .Net implementation of the CProjectData class
    /// </summary>
    public class ProjectData : ItemData.XmlSerializable
    {
        #region DLL import
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_CProjectData_getAspectRatio(System.IntPtr instance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CProjectData_setAspectRatio(System.IntPtr instance, int nAspectRatio);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_CProjectData_getVideoStandard(System.IntPtr instance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_CProjectData_setVideoStandard(System.IntPtr instance, int nVideoStandard);

        #endregion

        #region Construction
        /// <summary>
        /// Takes an existing native pointer, which is handed to the base unchanged.
        /// </summary>
        public ProjectData(System.IntPtr _instance)
            : base(_instance)
        {
        }
        #endregion

        /// <summary>
        /// Numbers start at 1, so a native 0, or any value other than 1 or 2, becomes an unnamed
        /// enum value when the getter casts it, because C# enum casts do not validate.
        /// </summary>
        public enum AspectRatioEnum
        {
            ar_16_9 = 1,
            ar_4_3 = 2
        }

        public enum VideoStandardEnum
        {
            vs_pal = 1,
            vs_ntsc = 2
        }


        #region Public Properties

        public AspectRatioEnum AspectRatio
        {
            get
            {
                return (AspectRatioEnum)moviestudio_CProjectData_getAspectRatio(Instance);
            }
            set
            {
                // Casts to int with no range check, so an unnamed value such as (AspectRatioEnum)5
                // reaches native code as 5.
                moviestudio_CProjectData_setAspectRatio(Instance, (int)value);
            }
        }


        public VideoStandardEnum VideoStandard
        {
            get
            {
                return (VideoStandardEnum)moviestudio_CProjectData_getVideoStandard(Instance);
            }
            set
            {
                moviestudio_CProjectData_setVideoStandard(Instance, (int)value);
            }
        }

        #endregion
    }
}
