/*
 * Gives managed access to a native progress record that the encoder passes to VideoEncoder's
 * callback. The wrapper is built around the pointer received in that callback and is marked as not
 * owning it. Each property calls into native code on every read, so nothing is cached, and Picture
 * builds a new VideoPicture wrapper each time. ProgressType tells a handler which of the other
 * fields the record is about, for example a preview picture, per-item progress or plugin names.
 */
using System;
using System.Runtime.InteropServices;
using Peru;

namespace MovieStudio.Interop.Video
{
    public class VideoEncoderProgress : BaseObject
    {
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_amf2_videoencoder_progress_getPicture", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_videoencoder_progress_getPicture(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_amf2_videoencoder_progress_getProgress", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_amf2_videoencoder_progress_getProgress(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_amf2_videoencoder_progress_getIndividualProgress", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_amf2_videoencoder_progress_getIndividualProgress(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_amf2_videoencoder_progress_getId", CallingConvention = CallingConvention.StdCall)]
        private static extern int moviestudio_amf2_videoencoder_progress_getId(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_amf2_videoencoder_progress_getProgressType", CallingConvention = CallingConvention.StdCall)]
        private static extern ProgressTypeEnum moviestudio_amf2_videoencoder_progress_getProgressType(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_amf2_videoencoder_progress_getVideoPluginName", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_videoencoder_progress_getVideoPluginName(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_amf2_videoencoder_progress_getAudioPluginName", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_videoencoder_progress_getAudioPluginName(IntPtr pInstance);
        /// <summary>
        /// Returned by native code as an integer, so member order must match the library's values:
        /// Undefined = 0, Picture = 1, up to OverallProgress = 8.
        /// </summary>
        public enum ProgressTypeEnum
        {
            Undefined,
            Picture,
            StartEncoding,
            EndEncoding,
            IndividualProgress,
            StartMuxing,
            EndMuxing,
            SetPluginNames,
            OverallProgress,
        };

        /// <summary>
        /// Internal because only VideoEncoder's callback creates these from a pointer it receives.
        /// </summary>
        internal VideoEncoderProgress(IntPtr _instance)
            : base(_instance)
        {
            // The native record belongs to the encoder, so this wrapper is marked as not owning
            // the pointer it holds.
            OwnsInstance = false;
        }

        /// <summary>
        /// Returns a new VideoPicture around whatever pointer native code returns; reading it twice
        /// gives two wrappers.
        /// </summary>
        public VideoPicture Picture { get { return new VideoPicture(moviestudio_amf2_videoencoder_progress_getPicture(Instance)); } }
        public double Progress { get { return moviestudio_amf2_videoencoder_progress_getProgress(Instance); } }
        public double IndividualProgress { get { return moviestudio_amf2_videoencoder_progress_getIndividualProgress(Instance); } }
        public int Id { get { return moviestudio_amf2_videoencoder_progress_getId(Instance); } }
        public ProgressTypeEnum ProgressType { get { return moviestudio_amf2_videoencoder_progress_getProgressType(Instance); } }
        /// <summary>
        /// Plugin names come back as native string pointers and are converted with
        /// Peru.String.getString on each read.
        /// </summary>
        public string VideoPluginName { get { return Peru.String.getString(moviestudio_amf2_videoencoder_progress_getVideoPluginName(Instance)); } }
        public string AudioPluginName { get { return Peru.String.getString(moviestudio_amf2_videoencoder_progress_getAudioPluginName(Instance)); } }
    };
}
