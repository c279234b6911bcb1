/*
 * Drives a native video preview window hosted inside a parent window handle. The constructor
 * creates the native proxy and records the window handle it reports. Playback starts when the
 * native pointers of ItemData objects are passed in, and is then controlled with Play, Pause, Stop
 * and SkipToTime, each giving true only for MS_OK. Visible controls, volume, display aspect and
 * state queries are plain forwards to moviestudio_shared.dll. ProcessCommand hands any
 * TrackCommand, such as the shader, mirror and rotation commands, to the native side by its
 * pointer. Every member except the constructor passes the inherited Instance.
 */
namespace MovieStudio.Interop.VideoPreview
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows.Interop;

    using Constants;

    using MovieStudio.Interop.ItemData;

    using Peru;

    /// <summary>
    /// Encapsulates the C++ class CVideoPreviewProxy.
    /// </summary>
    public class VideoPreview : BaseObject
    {
        /// <summary>
        /// The return value is the proxy instance pointer, while the handle of the created window
        /// is written back through the ref argument.
        /// </summary>
        [DllImport("moviestudio_shared.dll")]
        private static extern IntPtr moviestudio_videopreview_createinstance(IntPtr pParentHandle, [MarshalAs(UnmanagedType.LPWStr)] string pSkinPathURI, [MarshalAs(UnmanagedType.LPWStr)] string pEffectBaseURI, ref IntPtr ppResultHandle);

        [DllImport("moviestudio_shared.dll")]
        private static extern void moviestudio_videopreview_setTargetDisplayAspect(IntPtr pInstance, MovieStudioBool bIs169);

        /// <summary>
        /// The array is marshalled as a C array of pointers, and its length travels separately in
        /// nItemDataCount.
        /// </summary>
        [DllImport("moviestudio_shared.dll")]
        private static extern MoviestudioCallResult moviestudio_videopreview_playItemDatas(IntPtr pInstance, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] itemDatas, int nItemDataCount, double fSkipToTime);
        
        [DllImport("moviestudio_shared.dll")]
        private static extern int moviestudio_videopreview_queryIntAttribute(IntPtr pInstance, int nAttribute);

        [DllImport("moviestudio_shared.dll")]
        private static extern double moviestudio_videopreview_queryDoubleAttribute(IntPtr pInstance, int nAttribute);

        [DllImport("moviestudio_shared.dll")]
        private static extern MovieStudioBool moviestudio_videopreview_queryBoolAttribute(IntPtr pInstance, int nAttribute);

        [DllImport("moviestudio_shared.dll")]
        private static extern MoviestudioCallResult moviestudio_videopreview_Play(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll")]
        private static extern MoviestudioCallResult moviestudio_videopreview_Pause(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll")]
        private static extern void moviestudio_viedopreview_setControlsAlwaysVisible(IntPtr pInstance, MovieStudioBool bAlwaysVisible);

        [DllImport("moviestudio_shared.dll")]
        private static extern MoviestudioCallResult moviestudio_videopreview_Stop(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll")]
        private static extern MoviestudioCallResult moviestudio_videopreview_SkipToTime(IntPtr pInstance, double fTime);

        [DllImport("moviestudio_shared.dll")]
        private static extern void moviestudio_videopreview_setVolume(IntPtr pInstance, double fVolume);

        [DllImport("moviestudio_shared.dll")]
        private static extern double moviestudio_videopreview_getVolume(IntPtr pInstance);

        /// <summary>
        /// The int is a bit mask built from PreviewControls values.
        /// </summary>
        [DllImport("moviestudio_shared.dll")]
        private static extern void moviestudio_videopreview_setControlsVisible(IntPtr pInstance, int nControlsVisibleBitField);

        [DllImport("moviestudio_shared.dll")]
        private static extern void moviestudio_videopreview_processCommand(IntPtr pInstance, IntPtr pCommandInstance);

        /// <summary>
        /// Values for usage with setControlsVisible().
        /// </summary>
        public enum PreviewControls
        {
            /// <summary>
            /// Each value is a single bit so they can be ORed together: pc_playpause | pc_stop |
            /// pc_volume gives 1 + 2 + 8 = 11.
            /// </summary>
            pc_playpause   = 1,
            pc_stop        = 2,
            pc_timestamp   = 4,
            pc_volume      = 8,
            pc_progress    = 16,
            pc_close       = 32,
            pc_fullscreen  = 64
        }

        /// <summary>
        /// Each value is sent to the native query functions as its int, so pa_PlayTime travels as
        /// 4; the caller picks the int, double or bool query for it.
        /// </summary>
        public enum Attribute
        {
            pa_isStopped = 1,
            
            pa_isPlaying = 2,

            pa_isPaused = 3,

            pa_PlayTime = 4
        }

        /// <summary>
        /// Returns the native window handle created by CVideoPreview.
        /// </summary>
        public IntPtr NativeHandle { get; private set; }

        /// <summary>
        /// Create an instance of type CVideoPreview.
        /// </summary>
        /// <param name="pParenthandle">Handle of the widget/window that should be the parent of the window created by CVideoPreview.</param>
        /// <param name="SkinPathUri">Path to load the SLD layout from.</param>
        /// <param name="EffectBaseUri">Path to load effect textures from.</param>
        public VideoPreview(IntPtr pParenthandle, Peru.Uri SkinPathUri, Peru.Uri EffectBaseUri) : base(IntPtr.Zero)
        {
            // Starts at zero, so the handle stays zero if the native call does not write it.
            IntPtr nativehandle = IntPtr.Zero;

            instance = moviestudio_videopreview_createinstance(pParenthandle, SkinPathUri.ToString(), EffectBaseUri.ToString(), ref nativehandle);
            
            // A zero instance is treated as failure, and NativeHandle is then forced to zero
            // whatever the native call wrote, so callers can test either value.
            if (instance == IntPtr.Zero)
            {
                NativeHandle = IntPtr.Zero;
            }
            else
            {
                NativeHandle = nativehandle;
            }
        }

        /// <summary>
        /// Gathers each item's native pointer in order and passes them with their count; for three
        /// items the array holds three pointers and nItemDataCount is 3. An empty array sends a
        /// count of 0, and a null element throws NullReferenceException when its Instance is read.
        /// </summary>
        public void PlayItemDatas(ItemData[] itemDatas, double fSkipToTime = 0)
        {
            List<IntPtr> vec = new List<IntPtr>();

            for (int i = 0; i < itemDatas.Count(); i++)
            {
                vec.Add(itemDatas[i].Instance);
            }

            IntPtr[] itemDatasArray = vec.ToArray();

            moviestudio_videopreview_playItemDatas(Instance, itemDatasArray, itemDatas.Count(), fSkipToTime);
        }

        /// <summary>
        /// Selects the visible controls. Use the constants from PreviewControls for this.
        /// </summary>
        /// <param name="nControlsVisible">Mask with visible controls.</param>
        public void SetControlsVisible(int nControlsVisible)
        {
            // The mask is passed on unchecked, so bits outside PreviewControls reach native code
            // as they are.
            moviestudio_videopreview_setControlsVisible(Instance, nControlsVisible);
        }

        public int QueryIntAttribute(Attribute attribute)
        {
            return moviestudio_videopreview_queryIntAttribute(Instance, (int)attribute);
        }

        public double QueryDoubleAttribute(Attribute attribute)
        {
            return moviestudio_videopreview_queryDoubleAttribute(Instance, (int)attribute);
        }

        public bool QueryBoolAttribute(Attribute attribute)
        {
            return Converter.Convert(moviestudio_videopreview_queryBoolAttribute(Instance, (int)attribute));
        }

        /// <summary>
        /// True only when the native call returns MS_OK; any other result becomes false with no
        /// further detail.
        /// </summary>
        public bool Play()
        {
            return moviestudio_videopreview_Play(Instance) == MoviestudioCallResult.MS_OK;
        }

        public bool Pause()
        {
            return moviestudio_videopreview_Pause(Instance) == MoviestudioCallResult.MS_OK;
        }

        public bool Stop()
        {
            return moviestudio_videopreview_Stop(Instance) == MoviestudioCallResult.MS_OK;
        }

        public bool SkipToTime(double fTime)
        {
            return moviestudio_videopreview_SkipToTime(Instance, fTime) == MoviestudioCallResult.MS_OK;
        }

        /// <summary>
        /// There is no caching or clamping on the managed side; each access is a native call.
        /// </summary>
        public double Volume
        {
            get
            {
                return moviestudio_videopreview_getVolume(Instance);
            }

            set
            {
                moviestudio_videopreview_setVolume(Instance, value);
            }
        }

        public void SetControlAlwaysVisible(bool bAlwaysVisible)
        {
            // bAlwaysVisible is converted to MovieStudioBool for the native call.
            moviestudio_viedopreview_setControlsAlwaysVisible(Instance, Converter.Convert(bAlwaysVisible));
        }

        /// <summary>
        /// trick for aspect ratio
        /// </summary>
        public void SetTargetDisplayAspect(bool bIs169)
        {
            moviestudio_videopreview_setTargetDisplayAspect(Instance, Converter.Convert(bIs169));
        }

        /// <summary>
        /// Only the command's native pointer is passed, so every TrackCommand subclass, such as
        /// SetVideoRotationCommand, goes through this same call.
        /// </summary>
        public void ProcessCommand(TrackCommand command)
        {
            moviestudio_videopreview_processCommand(Instance, command.Instance);
        }
    }
}
