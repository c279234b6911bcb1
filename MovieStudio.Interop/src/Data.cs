using System;
using System.Text;
using Peru;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop
{
    #region utility structures

    /// <summary>
    /// Pack = 1 removes padding, so the Int64 sits right after six bytes at offset 10; reordering
    /// or resizing fields changes the byte layout the native side reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    internal struct FeaturesStruct
    {
        /// <summary>
        /// has to be set! structSize must be set in bytes! 
        /// </summary>
        public Int32 nStructSize;

        /// <summary>
        /// Enables mpeg2 HD-encoding in Movie Studio Interface
        /// </summary>
        public Byte bHdEncodingEnabled;
        /// <summary>
        /// Enable Use of Dolby Digital AC3 Encoder in MovieStudioInterface
        /// </summary>
        public Byte bEnableDolby;
        /// <summary>
        /// Enables Use of H264 Encoding Profiles in X264 Encoder in MovieStudioInterface
        /// </summary>
        public Byte bEnableX264;
        /// <summary>
        /// Enables Use of Mpeg2 Encoding in Movie Studio
        /// Dependent on bEnableX264 and bEnableMpeg4
        /// </summary>
        public Byte bEnableMpeg2;
        /// <summary>
        /// Enables Use of AAC codec in Movie Studio
        /// </summary>
        public Byte bEnableAAC;
        /// <summary>
        /// Enables Use of Mpeg4 Encoding in Movie Studio
        /// Dependent on bEnableX264
        /// </summary>
        public Byte bEnableMpeg4;
        /// <summary>
        /// Flags describing which effects are available
        /// </summary>
        public Int64 nEffectFilterFeatures;
        /// <summary>
        /// Shows Converter button in SAL Interface
        /// </summary>
        public Byte bEnableConverterModule;
        /// <summary>
        /// Shows Commercial Cutter Button in SAL Interface
        /// </summary>
        public Byte bEnableCutCommercialsModule;
        /// <summary>
        /// Shows Create Movie Button in Save Interface
        /// </summary>
        public Byte bEnableCreateMovieModule;
        /// <summary>
        /// Shows Splitter in Main Window in Save Interface
        /// </summary>
        public Byte bShowMainWindowSplitter;
        /// <summary>
        /// Show the Marketing Buttons in Movie Studio
        /// </summary>
        public Byte bEnableMarketingButtons;

        /// <summary>
        /// enables theme creation Wizard in Movie Studio Interface
        /// </summary>
        public Byte bEnableThemeCreationWizard;

        /// <summary> disables system message box. Whole Error Reporting in MovieStudio and MovieStudioInterface will be removed! </summary>
        public Byte bDisableSystemMessageBox;
        /// <summary>
        /// enables multichannel audio encoding in MovieStudio Interface
        /// </summary>
        public Byte bEnableMultiChannelEncoding;

        /// <summary>
        /// enables codec information in MovieStudio Interface and MS
        /// </summary>
        public Byte bEnableCodecInformation;

        /// <summary>
        /// enables animated themes in MovieStudio Interface and MS
        /// </summary>
        public Byte bAnimatedThemes;

        /// <summary>
        /// enable second timeline in MS and MS Interface
        /// </summary>
        public Byte bEnableMultipleTimelines;
    }
    #endregion

    #region static data

    /// <summary>
    /// Members take implicit values 0 to 7 in declaration order; inserting or reordering members
    /// changes the number of every member after it.
    /// </summary>
    public enum Filetypes
    {
        ftMovie,
        ftEffects,
        ftOverlays,
        ftAudio,
        ftPicture,
        ftMainThemes,
        fThemeItems,
        fFilters
    };

    /// <summary>
    /// Powers of two, so types combine as bit flags. For example, tt_Transition | tt_Audio = 17.
    /// </summary>
    public enum ThemeTypes
    {
        tt_Transition = 1,
        tt_TextOverlay = 2,
        tt_IntrosCredits = 4,
        tt_VideoEffects = 8,
        tt_Audio = 16,
        tt_overlay = 32,
        tt_sticker = 64,
    }
    #endregion
}
