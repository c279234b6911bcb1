/*
 * Asks the native normalizer to analyze a media item against a target decibel value and returns
 * its double result, while forwarding progress to a managed listener. Both item-data overloads
 * pass their URI to the URI overload. The listener reaches native code as a GCHandle pointer in
 * the user data. One shared static bridge delegate turns that pointer back into the listener on
 * each progress report.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Peru;
using MovieStudio.Interop.ItemData;


namespace MovieStudio.Interop.Audio
{
    public class Normalizer
    {
        #region DllImport
        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern double moviestudio_normalizer_analyzeURI(
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]string pURI,
            double fTargetDBValue,
            NormalizeProgressCallbackDelegate pListener,
            IntPtr pUserData
        );

        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern double moviestudio_normalizer_analyzeVideo(
            IntPtr pVideoItemData,
            double fTargetDBValue,
            NormalizeProgressCallbackDelegate pListener,
            IntPtr pUserData
        );

        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern double moviestudio_normalizer_analyzeAudio(
            IntPtr pAudioItemData,
            double fTargetDBValue,
            NormalizeProgressCallbackDelegate pListener,
            IntPtr pUserData
        );
        #endregion        


        public delegate bool ProgressDelegate(double fPosition);


        #region native progress connection
        delegate Constants.MovieStudioBool NormalizeProgressCallbackDelegate(double fPosition, IntPtr pUserData);


        /// <summary>
        /// Kept in a static field so the delegate marshalled to native code stays reachable for the
        /// life of the class. One instance serves every call, and the user data pointer selects the
        /// listener.
        /// </summary>
        static NormalizeProgressCallbackDelegate progress = (fPosition2, pUserData2) =>
            {
                // Convert pUserData into a keepalive GCHandle, then resolve it to a callback function
                GCHandle userDataHandle = GCHandle.FromIntPtr(pUserData2);
                return Constants.Converter.Convert(((ProgressDelegate)userDataHandle.Target)(fPosition2));
            };
        #endregion

        public static double Analyze(Peru.Uri uri, double fTargetDB, ProgressDelegate listener)
        {
            // The handle keeps the listener reachable while the native analysis runs, and its
            // pointer is what the bridge delegate resolves.
            GCHandle callbackHandle = GCHandle.Alloc(listener);
            try
            {
                return moviestudio_normalizer_analyzeURI(
                    uri.ToString(),
                    fTargetDB,
                    progress,
                    GCHandle.ToIntPtr(callbackHandle)
                 );
            }
            finally
            {
                // Freed in finally so the handle is released even when the native call throws. The
                // listener is reachable through it only until the call returns.
                callbackHandle.Free();
            }
        }

        public static double Analyze(VideoItemData videoItemData, double fTargetDB, ProgressDelegate listener)
        {
            return Analyze(videoItemData.URI, fTargetDB, listener);
        }

        public static double Analyze(AudioItemData audioItemData, double fTargetDB, ProgressDelegate listener)
        {
            return Analyze(audioItemData.URI, fTargetDB, listener);
        }
    }
}
