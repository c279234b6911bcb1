using System;

using System.Runtime.InteropServices;

namespace MovieStudio.Interop.Audio
{
    /// <summary>
    /// Audio item management for use in the application layer.
    /// </summary>
    public class AudioSource : Video.Source
    {
        #region DllImport
        [DllImport("moviestudio_shared.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_IAudioSource_create(
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]string sUri
            );
        #endregion


        /// <summary>
        /// Create a managed audio source object for something we know is audio.
        /// </summary>
        /// <param name="uri">the URI of an audio file to open.</param>
        public AudioSource(Peru.Uri uri)
        {
            // A zero pointer means the file could not be opened and becomes an exception, so a
            // constructed AudioSource always holds a native instance.
            IntPtr p = moviestudio_IAudioSource_create(uri.ToString());
            if (p == IntPtr.Zero) { throw new Exception("could not open audiofile " + uri.ToString()); }
            instance = p;
        }

    }
}
