/*
 * Wraps the video part of a native profile as a small tree. Video gives its type, extension and
 * two aspect entries, Aspect43 and Aspect169. Each VideoAspect lists VideoQuality entries by
 * index, and each VideoQuality holds a width and a height. Every property reads from native code
 * when accessed, and every child accessor builds a new wrapper; where the code checks for a zero
 * pointer, it returns null instead. VideoAspect also implements IEnumerable, so a foreach over it
 * walks the qualities through the native count and index functions.
 */
using Peru;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.Profile
{
    public class Video : BaseObject
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_profile_IVideo_getExtension(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_profile_IVideo_get43Aspect(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_profile_IVideo_get169Aspect(IntPtr pInstance);

        /// <summary>
        /// Mirrors the native values by position, with vt_unknown as 0; the getter returns this
        /// enum directly, so the order must match.
        /// </summary>
        public enum VideoTypeEnum
        {
            vt_unknown,
            vt_mpeg4,
            vt_mpeg2,
            vt_vc1,
            vt_h263,
            vt_h264,
            vt_webm_vp8,
            vt_webm_vp9
        }

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern VideoTypeEnum moviestudio_amf2_profile_IVideo_getType(IntPtr pInstance);

        internal Video(IntPtr _instance)
            : base(_instance)
        {
        }

        public VideoAspect Aspect43
        {
            get
            {
                // A zero pointer gives null instead of a wrapper around zero.
                IntPtr aspect = moviestudio_amf2_profile_IVideo_get43Aspect(instance);
                if (aspect == IntPtr.Zero)
                {
                    return null;
                }
                return new VideoAspect(aspect);
            }
        }

        public VideoAspect Aspect169
        {
            get
            {
                IntPtr aspect = moviestudio_amf2_profile_IVideo_get169Aspect(instance);
                if (aspect == IntPtr.Zero)
                {
                    return null;
                }
                return new VideoAspect(aspect);
            }
        }

        public VideoTypeEnum VideoType
        {
            get
            {
                return moviestudio_amf2_profile_IVideo_getType(instance);
            }
        }

        public string Extension
        {
            get
            {
                return Peru.String.getString(moviestudio_amf2_profile_IVideo_getExtension(instance));
            }
        }
    }

    public class VideoAspect : BaseObject, IEnumerable<VideoQuality>
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 moviestudio_amf2_IVideoAspect_getQualityCount(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_IVideoAspect_getQuality(IntPtr pInstance, Int32 nIndex);

        internal VideoAspect(IntPtr _instance)
            : base(_instance)
        {
        }

        public int VideoQualityCount
        {
            get
            {
                return moviestudio_amf2_IVideoAspect_getQualityCount(instance);
            }
        }

        public VideoQuality GetVideoQuality(int nIndex)
        {
            // No null check: the native pointer for the index, zero or not, is wrapped as is, and
            // the index is not range-checked here.
            return new VideoQuality(moviestudio_amf2_IVideoAspect_getQuality(instance, nIndex));
        }

        /// <summary>
        /// Steps through qualities by index instead of copying them, so it holds only the aspect
        /// and the current position.
        /// </summary>
        private class VideoQualityEnumerator : IEnumerator<VideoQuality>
        {
            private VideoAspect m_aspect;
            private int m_nIndex;

            public VideoQualityEnumerator(VideoAspect aspect)
            {
                m_aspect = aspect;
                // Starts before the first element, as IEnumerator requires, so the first MoveNext
                // moves to index 0.
                m_nIndex = -1;
            }

            public VideoQuality Current
            {
                get
                {
                    // Builds a new VideoQuality on each read of Current, even at the same index.
                    return m_aspect.GetVideoQuality(m_nIndex);
                }
            }

            /// <summary>
            /// Nothing to release; the enumerator holds only a reference and an int.
            /// </summary>
            public void Dispose()
            {
            }

            object System.Collections.IEnumerator.Current
            {
                get
                {
                    return m_aspect.GetVideoQuality(m_nIndex);
                }
            }

            public bool MoveNext()
            {
                ++m_nIndex;
                // The count is fetched from native code on every step; with 3 qualities, MoveNext
                // returns true for indexes 0, 1 and 2 and false once the index reaches 3.
                return (m_nIndex < m_aspect.VideoQualityCount);
            }

            public void Reset()
            {
                m_nIndex = -1;
            }
        }

        public IEnumerator<VideoQuality> GetEnumerator()
        {
            return new VideoAspect.VideoQualityEnumerator(this);
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public class VideoQuality : BaseObject
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 moviestudio_amf2_IVideoQuality_getWidth(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 moviestudio_amf2_IVideoQuality_getHeight(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_amf2_IVideoQuality_setHeight(IntPtr pInstance, Int32 nHeight);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_amf2_IVideoQuality_setWidth(IntPtr pInstance, Int32 nWidth);

        internal VideoQuality(IntPtr _instance)
            : base(_instance)
        {
        }

        /// <summary>
        /// Width and Height setters write straight through without raising any change event, unlike
        /// the item data wrappers.
        /// </summary>
        public int Width
        {
            get
            {
                return moviestudio_amf2_IVideoQuality_getWidth(instance);
            }
            set
            {
                moviestudio_amf2_IVideoQuality_setWidth(instance, value);
            }
        }

        public int Height
        {
            get
            {
                return moviestudio_amf2_IVideoQuality_getHeight(instance);
            }
            set
            {
                moviestudio_amf2_IVideoQuality_setHeight(instance, value);
            }
        }
    }
}
