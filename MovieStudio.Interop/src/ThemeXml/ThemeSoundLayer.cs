/*
 * Wraps a native sound layer and exposes its audio source as a Uri built from the native string.
 */
using System;
using Peru;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.ThemeXml
{
    public class ThemeSoundLayer : BaseObject
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_CThemeSoundLayer_getAudioSourceUri(IntPtr instance);

        internal ThemeSoundLayer(IntPtr _instance)
            : base(_instance)
        {

        }

        public Peru.Uri AudioSourceUri
        {
            get
            {
                // Builds a new Uri on every read; nothing is cached.
                return new Peru.Uri(Peru.String.getString( moviestudio_CThemeSoundLayer_getAudioSourceUri(Instance)));
            }
        }

    }
}
