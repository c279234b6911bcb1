/*
 * Wraps the native result of BitrateCalculator.GetResultForSize and exposes its single Quality
 * value, which is read through a fresh native call on each access.
 */
#region Imports
using System;

using System.Runtime.InteropServices;

using Peru;

#endregion
namespace MovieStudio.Interop.Profile
{
    /// <summary>
    /// .Net implementation of the BitrateCalculatorResult class
    /// </summary>
    public class BitrateCalculatorResult : BaseObject
    {
        #region DLL import
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_amf2_IBitrateCalculatorResult_getQuality(System.IntPtr pInstance);
        #endregion
        #region Construction
        /// <summary>
        /// BitrateCalculator.GetResultForSize creates these and passes the pointer through
        /// unchecked.
        /// </summary>
        internal BitrateCalculatorResult(System.IntPtr _instance)
            : base(_instance) { }
        #endregion
        #region Public Properties
        public double Quality
        {
            get
            {
                return moviestudio_amf2_IBitrateCalculatorResult_getQuality(Instance);
            }
        }

        #endregion
    }
}
