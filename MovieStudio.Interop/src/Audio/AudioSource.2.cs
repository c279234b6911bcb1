/*
 * Wraps a native audio source opened from a URI and inherits the open, close, seek and query
 * members of Video.Source once the native handle is stored.
 */
using System;
using System.Runtime.InteropServices;


namespace MovieStudio.Interop.Audio
{
    public class AudioSource : Video.Source
    {
        [DllImport(Constants.DllName, CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern IntPtr moviestudio_IAudioSource_create(
                [MarshalAs(UnmanagedType.LPWStr)] string sUri
        );

        public AudioSource(Peru.Uri uri)
        {
            unsafe
            {
                IntPtr pInstance = moviestudio_IAudioSource_create(uri.ToString());
                // A zero handle means the native side could not open the URI, so construction
                // throws instead of leaving a zero handle for the inherited calls.
                if (pInstance == IntPtr.Zero)
                {
                    throw new Exception("could not open audiofile " + uri.ToString());
                }
                instance = pInstance;
            }
        }
    }
}
