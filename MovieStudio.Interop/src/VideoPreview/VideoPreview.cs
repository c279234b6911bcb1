/*
 * Wraps a native video preview window created under a parent window handle. The wrapper handles
 * playback of item lists, transport control, volume, visible controls, display aspect, looping and
 * track commands. The constructor creates the native preview, and later calls forward to it
 * through Instance. Playback is started by PlayItemDatas, which can first recalculate sort indexes
 * with Utils.correctSortOrder and then hands the native side one pointer per item. Play, Pause,
 * Stop and SkipToTime turn the native result into a bool, while attribute queries return raw
 * native values selected by the Attribute enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Peru;
using PString = Peru.String;


namespace MovieStudio.Interop.VideoPreview
{
    public class VideoPreview : BaseObject
    {
        /// <summary>
        /// Returns the native preview instance and also writes a second handle through
        /// ppResultHandle. The three URIs are passed as UTF-16 strings.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr
        moviestudio_videopreview_createinstance(IntPtr pParentHandle,
                                                double fDefaultVolume,
                                                Constants.MovieStudioBool bResetAudioDevices,
                                                [MarshalAs(UnmanagedType.LPWStr)] string pSkinPathURI,
                                                [MarshalAs(UnmanagedType.LPWStr)] string pEffectPrimaryURI,
                                                [MarshalAs(UnmanagedType.LPWStr)] string pEffectSecondaryURI,
                                                ref IntPtr ppResultHandle);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void
        moviestudio_videopreview_setTargetDisplayAspect(IntPtr pInstance, Constants.MovieStudioBool bIs169);

        /// <summary>
        /// Receives the items as a marshalled array of native pointers plus an explicit count.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern Constants.MoviestudioCallResult
        moviestudio_videopreview_playItemDatas(IntPtr pInstance,
                                               [MarshalAs(UnmanagedType.LPArray)] IntPtr[] itemDatas,
                                               int nItemDataCount,
                                               double fSkipToTime);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int
        moviestudio_videopreview_queryIntAttribute(IntPtr pInstance,
                                                   int nAttribute);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern double
        moviestudio_videopreview_queryDoubleAttribute(IntPtr pInstance,
                                                      int nAttribute);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern Constants.MovieStudioBool
        moviestudio_videopreview_queryBoolAttribute(IntPtr pInstance,
                                                    int nAttribute);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern Constants.MoviestudioCallResult
        moviestudio_videopreview_Play(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern Constants.MoviestudioCallResult
        moviestudio_videopreview_Pause(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void
        moviestudio_viedopreview_setControlsAlwaysVisible(IntPtr pInstance, Constants.MovieStudioBool bAlwaysVisible);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern Constants.MoviestudioCallResult
        moviestudio_videopreview_Stop(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern Constants.MoviestudioCallResult
        moviestudio_videopreview_SkipToTime(IntPtr pInstance, double fTime);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void
        moviestudio_videopreview_setVolume(IntPtr pInstance, double fVolume);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern double
        moviestudio_videopreview_getVolume(IntPtr pInstance);

        /// <summary>
        /// Takes an int bit field built from PreviewControls flags.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void
        moviestudio_videopreview_setControlsVisible(IntPtr pInstance, int nControlsVisibleBitField);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void
        moviestudio_videopreview_processCommand(IntPtr pInstance, IntPtr pCommandInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void
        moviestudio_videopreview_setLoopInfile(IntPtr pInstance, Constants.MovieStudioBool bSetLoopInFile);

        /// <summary>
        /// Values are cast to int and sent as is, so they must match the attribute codes the native
        /// preview expects.
        /// </summary>
        public enum Attribute
        {
            pa_isStopped    = 1,
            pa_isPlaying    = 2,
            pa_isPaused    = 3,
            pa_PlayTime = 4
        }

        /// <summary>
        /// Each control is its own bit so they can be combined. For example, pc_playpause | pc_stop
        /// | pc_volume = 1 + 2 + 8 = 11 shows those three controls.
        /// </summary>
        public enum PreviewControls
        {
            pc_playpause    = 1<<0,
            pc_stop         = 1<<1,
            pc_timestamp    = 1<<2,
            pc_volume       = 1<<3,
            pc_progress     = 1<<4,
            pc_close        = 1<<5,
            pc_fullscreen   = 1<<6
        }

        /// <summary>
        /// Set only in the constructor, and Zero when native creation failed.
        /// </summary>
        public IntPtr NativeHandle
        {
            get; private set;
        }

        public VideoPreview(IntPtr       pParenthandle,
                            double       fDefaultVolume,
                            bool         bResetAudioDevice,
                            Peru.Uri     SkinPathUri,
                            Peru.Uri     EffectPrimaryUri,
                            Peru.Uri     EffectSecondaryUri)
        :   base(System.IntPtr.Zero)
        {
            // The handle written by the native call is only kept if an instance was actually
            // created.
            var pHandle = System.IntPtr.Zero;
            instance =
            moviestudio_videopreview_createinstance(pParenthandle,
                                                    fDefaultVolume,
                                                    Constants.Converter.Convert(bResetAudioDevice),
                                                    SkinPathUri.ToString(),
                                                    EffectPrimaryUri.ToString(),
                                                    EffectSecondaryUri.ToString(),
                                                    ref pHandle);
            // A failed creation does not throw. Callers can detect it from NativeHandle being
            // Zero.
            if(instance == System.IntPtr.Zero)
            {
                NativeHandle                 = System.IntPtr.Zero;
                return;
            }

            NativeHandle = pHandle;
        }

        /// <summary>
        /// Sends the items to the native preview and starts at fSkipToTime. With bSortItems set,
        /// the SortIndex values of the caller's items are rewritten in place first.
        /// </summary>
        public void
        PlayItemDatas(ItemData.ItemData[] itemDatas, double fSkipToTime = 0.0, bool bSortItems = false)
        {
            if (bSortItems)
            {
                // Sorting changes the SortIndex on each item, not the order of the array, so it
                // must happen before the native side reads the items.
                Utils.correctSortOrder(itemDatas);
            }
            // Collects each item's native instance in array order. The count passed below is the
            // length of the same array.
            var pinners = new List<IntPtr>();
            for (var n = 0; n < itemDatas.Count (); ++n)
            {
                pinners.Add(itemDatas[n].Instance);
            }
            moviestudio_videopreview_playItemDatas(Instance, pinners.ToArray(), itemDatas.Count(), fSkipToTime);
        }

        public void
        SetControlsVisible(int nControlsVisible)
        {
            moviestudio_videopreview_setControlsVisible(Instance, nControlsVisible);
        }

        /// <summary>
        /// Returns the raw native int for the attribute; QueryDoubleAttribute and
        /// QueryBoolAttribute follow the same pattern.
        /// </summary>
        public int
        QueryIntAttribute(Attribute attribute)
            => moviestudio_videopreview_queryIntAttribute(Instance, (int) attribute);

        public double
        QueryDoubleAttribute(Attribute attribute)
            => moviestudio_videopreview_queryDoubleAttribute(Instance, (int) attribute);

        public bool
        QueryBoolAttribute(Attribute attribute)
            => Constants.Converter.Convert(moviestudio_videopreview_queryBoolAttribute(Instance, (int) attribute));

        /// <summary>
        /// MS_OK maps to true and any other native result to false. Pause, Stop and SkipToTime use
        /// the same mapping.
        /// </summary>
        public bool
        Play()
        {
            return
                moviestudio_videopreview_Play(Instance) == Constants.MoviestudioCallResult.MS_OK;
        }

        public bool
        Pause()
        {
            return
                moviestudio_videopreview_Pause(Instance) == Constants.MoviestudioCallResult.MS_OK;
        }

        public bool
        Stop()
        {
            return
                moviestudio_videopreview_Stop(Instance) == Constants.MoviestudioCallResult.MS_OK;
        }

        public bool
        SkipToTime(double fTime)
        {
            return
                moviestudio_videopreview_SkipToTime(Instance, fTime) == Constants.MoviestudioCallResult.MS_OK;
        }

        /// <summary>
        /// Every get and set goes to the native preview, so the value always reflects the native
        /// state.
        /// </summary>
        public double
        Volume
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

        /// <summary>
        /// Forwards the flag to the native preview after converting it with Constants.Converter.
        /// </summary>
        public void
        SetControlAlwaysVisible(bool bAlwaysVisible)
        {
            moviestudio_viedopreview_setControlsAlwaysVisible(Instance, Constants.Converter.Convert(bAlwaysVisible));
        }

        public void
        SetTargetDisplayAspect(bool bIs169)
        {
            moviestudio_videopreview_setTargetDisplayAspect(Instance, Constants.Converter.Convert(bIs169));
        }

        /// <summary>
        /// Accepts any TrackCommand subclass and passes only its native instance, so the command
        /// must have a native object behind it.
        /// </summary>
        public void ProcessCommand(TrackCommand command)
        {
            moviestudio_videopreview_processCommand(Instance, command.Instance);
        }

        /// <summary>
        /// Converts the flag to the native boolean type and passes it to the native preview.
        /// </summary>
        public void SetLoopInfile(bool bLoopInfile)
        {
            moviestudio_videopreview_setLoopInfile(Instance, Constants.Converter.Convert(bLoopInfile));
        }
    }
}
