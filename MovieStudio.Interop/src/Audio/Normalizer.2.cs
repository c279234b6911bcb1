/*
 * Runs the native normalizer analysis of a media URI against a target dB value and reports
 * progress to a managed listener. Each Analyze call pins the listener in a GCHandle and passes
 * that handle's pointer as user data. One static native callback turns the pointer back into the
 * listener and converts its bool answer to the native boolean. The overloads for video and audio
 * items pass the item's URI to the URI overload, so all three use the same native call.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using MovieStudio.Interop.ItemData;


namespace MovieStudio.Interop.Audio
{
    public class Normalizer
    {
        public delegate bool ProgressDelegate(double fPosition);
        /// <summary>
        /// Kept in a static field so the delegate handed to native code stays reachable and is not
        /// collected while an analysis runs. One instance serves every listener, because the
        /// listener itself travels in the user-data pointer.
        /// </summary>
        private static NormalizeProgressCallbackDelegate progress = new NormalizeProgressCallbackDelegate(
            delegate(double fPosition2, IntPtr pUserData2)
            {
                // restore safe state
                GCHandle sender2 = GCHandle.FromIntPtr(pUserData2);
                // The handle's target is the ProgressDelegate allocated in Analyze. The listener's
                // bool is converted to MS_TRUE or MS_FALSE before it goes back to native code.
                ProgressDelegate listener = (ProgressDelegate)sender2.Target;

                return Constants.Converter.Convert(listener(fPosition2));
            }
        );


        #region native delegates
        unsafe private delegate Constants.MovieStudioBool
            NormalizeProgressCallbackDelegate(
                double fPosition,
                IntPtr pUserData
           );
        #endregion


        #region native functions
        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern double moviestudio_normalizer_analyzeURI(
                [MarshalAs(UnmanagedType.LPWStr)] string pURI,
                double fTargetDBValue,
                NormalizeProgressCallbackDelegate pListener,
                IntPtr pUserData
        );

        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern double moviestudio_normalizer_analyzeVideo(
                IntPtr pVideoItemData,
                double fTargetDBValue,
                NormalizeProgressCallbackDelegate pListener,
                IntPtr pUserData
        );


        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern double moviestudio_normalizer_analyzeAudio(
                IntPtr pAudioItemData,
                double fTargetDBValue,
                NormalizeProgressCallbackDelegate pListener,
                IntPtr pUserData
        );
        #endregion


        public static double Analyze(
                Peru.Uri uri,
                double fTargetDB,
                ProgressDelegate listener
        )
        {
            // The handle lives only for the length of the native call, and the finally block frees
            // it even if the call throws. The callback must therefore not run after Analyze has
            // returned.
            GCHandle user = GCHandle.Alloc(listener);
            try
            {
                unsafe
                {
                    return moviestudio_normalizer_analyzeURI(
                        uri.ToString(),
                        fTargetDB,
                        progress,
                        GCHandle.ToIntPtr(user)
                    );
                }
            }
            finally
            {
                user.Free();
            }
        }

        public static double Analyze(
                VideoItemData videoItemData,
                double fTargetDB,
                ProgressDelegate listener
        )
        {
            // Forwards the item's URI, so the result is the same as analyzing that URI directly.
            return Analyze(
                videoItemData.URI,
                fTargetDB,
                listener
            );
        }

        public static double Analyze(
                AudioItemData audioItemData,
                double fTargetDB,
                ProgressDelegate listener
        )
        {
            return Analyze(
                audioItemData.URI,
                fTargetDB,
                listener
            );

        }

    }
}
