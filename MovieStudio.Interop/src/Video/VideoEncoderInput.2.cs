/*
 * Wraps a native encoder input that groups item data under a title, for VideoEncoder's Blu-ray and
 * DVD methods, which pass its Instance pointer. The constructor creates the native object, and
 * addItemData appends an item's pointer to it. Title reads and writes through native calls and
 * keeps no managed copy.
 */
using System;
using Peru;
using System.Runtime.InteropServices;
using MovieStudio.Interop.ItemData;

namespace MovieStudio.Interop.Video
{
    public class VideoEncoderInput : BaseObject
    {
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_videoencoder_createEncoderInput();

        public VideoEncoderInput()
            : base(moviestudio_videoencoder_createEncoderInput())
        {
        }

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_videoencoder_EncoderInput_addItemData(IntPtr a_pInstance, IntPtr a_pItemData);

        /// <summary>
        /// itemData must be non-null, and only its Instance pointer reaches the native side.
        /// </summary>
        public void addItemData(ItemData.ItemData itemData)
        {
            moviestudio_videoencoder_EncoderInput_addItemData(Instance, itemData.Instance);
        }


        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_videoencoder_EncoderInput_getTitle(IntPtr a_pInstance);
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_videoencoder_EncoderInput_setTitle(IntPtr a_pInstance, [MarshalAs(UnmanagedType.LPWStr)] string a_pTitle);

        public string Title
        {
            get
            {
                // Each read queries native again and converts the returned pointer with
                // Peru.String.getString.
                return Peru.String.getString(moviestudio_videoencoder_EncoderInput_getTitle(Instance));
            }
            set
            {
                moviestudio_videoencoder_EncoderInput_setTitle(Instance, value);
            }
        }
    }
}
