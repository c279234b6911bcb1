using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop
{
    /// <summary>
    /// This enum takes over the index numbers of the filetypes vector
    /// </summary>
    public enum Filetypes
    {
        /// <summary>
        /// Values are indices into a native vector, so neither order nor numbers may change.
        /// </summary>
        ftMovie = 0,
        ftEffects = 1,
        ftOverlays = 2,
        ftAudio = 3,
        ftPicture = 4,
        ftMainThemes = 5,
        fThemeItems = 6,
        fFilters = 7
    };

    /// <summary>
    /// This structure handles data delivered across the application boundary.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    internal struct FeaturesStruct
    {
        /// <summary>
        /// Pack = 1 leaves no padding, giving 6 bytes: 4 + 1 + 1. The layout must match the native
        /// side byte for byte.
        /// </summary>
        public Int32    nStructSize;
        public byte     bEnableX264;
        public byte     bEnableMpeg2;
    }
}
