/*
 * Wraps a native encoder-input object, created by the constructor, that holds a title and a list
 * of item data. Title reads and writes go straight to the native object, and addItemData adds a
 * native item pointer to it. EncodeBluray, EncodeDVD and the quality estimates in VideoEncoder
 * take lists of these and pass each Instance pointer on.
 */
using System;
using System.Runtime.InteropServices;
using Peru;

namespace MovieStudio.Interop.Video
{
    public class VideoEncoderInput : BaseObject
    {
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_videoencoder_createEncoderInput", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_videoencoder_createEncoderInput();
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_videoencoder_EncoderInput_getTitle", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_videoencoder_EncoderInput_getTitle(IntPtr pInstance);
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_videoencoder_EncoderInput_setTitle", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_videoencoder_EncoderInput_setTitle(IntPtr pInstance, [MarshalAs(UnmanagedType.LPWStr)] string pTitle);
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_videoencoder_EncoderInput_addItemData", CallingConvention = CallingConvention.StdCall)]
        private static extern void moviestudio_videoencoder_EncoderInput_addItemData(IntPtr pInstance, IntPtr pItemData);

        public VideoEncoderInput()
            : base(moviestudio_videoencoder_createEncoderInput())
        { }

        public string Title
        {
            get
            {
                // Reads the title from native code each time, converting the returned native
                // string pointer with Peru.String.getString.
                return Peru.String.getString(moviestudio_videoencoder_EncoderInput_getTitle(Instance));
            }
            set
            {
                moviestudio_videoencoder_EncoderInput_setTitle(Instance, value);
            }
        }

        public void addItemData(ItemData.ItemData itemData)
        {
            // Only the item's native pointer is passed; the managed ItemData wrapper is not stored
            // here.
            moviestudio_videoencoder_EncoderInput_addItemData(Instance, itemData.Instance);
        }
    }
}
