using System;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Input;
using System.Media;

using Peru;
using System.Drawing.Imaging;

namespace Common
{
    public class Util
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int ToUnicode(uint wVirtKey, uint wScanCode, byte[] lpKeyState,
            [System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr, SizeConst = 64)]
                    System.Text.StringBuilder pwszBuff, int cchBuff, uint wFlags);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetKeyboardState(byte[] lpKeyState);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint MapVirtualKey(uint uCode, MapType uMapType);

        /// <summary>
        /// The MAPVK_VSC_TO_VK (3) parameter must be specified when converting a scan code to a
        ///   virtual-key code May be one of the following values. 
        /// </summary>
        private enum MapType : uint
        {
            /// <summary>
            ///   uCode is a virtual-key code and is translated into a scan code. If it is a virtual-key code
            /// that does not distinguish between left- and right-hand keys, the left-hand scan code is returned.
            /// </summary>
            MAPVK_VK_TO_VSC = 0x0,

            /// <summary>
            ///   uCode is a scan code and is translated into a virtual-key code that does not distinguish
            /// between left- and right-hand keys.
            /// </summary>
            MAPVK_VSC_TO_VK = 0x1,

            /// <summary>
            ///   uCode is a virtual-key code and is translated into an unshifted
            /// character value in the low-order word of the return value. Dead keys (diacritics) are indicated
            /// by setting the top bit of the return value. If there is no translation, the function returns 0.
            /// </summary>
            MAPVK_VK_TO_CHAR = 0x2,

            /// <summary>
            ///   uCode is a scan code and is translated into a virtual-key code that distinguishes between
            /// left- and right-hand keys. If there is no translation, the function returns 0.
            /// </summary>
            MAPVK_VSC_TO_VK_EX = 0x3,
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetCursorPos(ref WindowsAPIPoint pt);

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct WindowsAPIPoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Returns null when the icon cannot be loaded or has no pixels; callers must handle that.
        /// </summary>
        public static BitmapSource LoadIcon(Peru.Uri iconUri, System.Drawing.Size size)
        {
            using (PeruImageObject piconObj = PeruImageObject.LoadIcon(iconUri, size))
            {
                if (piconObj == null)
                    return null;

                int width = piconObj.GetWidth();
                int height = piconObj.GetHeight();
                // A zero dimension would make the WriteableBitmap constructor throw, so an empty
                // icon yields null instead.
                if (width == 0 || height == 0)
                    return null;

                int strideValue = piconObj.GetStride();
                // Stride is the byte length of one row; a value below 1 would give a zero or
                // negative buffer size in WritePixels.
                if (strideValue < 1)
                    return null;

                WriteableBitmap icon = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
                
                icon.Lock();
                IntPtr buf = piconObj.GetBuffer();
                // WritePixels copies strideValue*height bytes from the native buffer, so the
                // buffer must hold at least that many bytes in Bgra32 layout; the copy happens
                // inside the using block because the buffer belongs to piconObj and is released
                // when it is disposed.
                icon.WritePixels(new Int32Rect(0, 0, width, height), buf, strideValue*height, strideValue);
                icon.Unlock();
                return icon;
            }
        }

        /// <summary>
        /// Kill throws if a process has already exited or access is denied, which stops the loop
        /// for the remaining processes.
        /// </summary>
        public static void FindAndKillProcess(string name)
        {
            foreach (System.Diagnostics.Process clsProcess in System.Diagnostics.Process.GetProcesses())
            {
                // name is a file name such as "app.exe"; a process matches when its name equals
                // that name without the extension. The current process is always skipped.
                if (clsProcess.Id != System.Diagnostics.Process.GetCurrentProcess().Id && string.Equals(clsProcess.ProcessName, System.IO.Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase))
                {
                    clsProcess.Kill();
                }
            }
        }

        public static System.Windows.Media.ImageSource createImageSourceFromFrameworkElement(int targetWidth, int targetHeight, System.Windows.FrameworkElement element)
        {
            // As we want to process MouseDownEvents, we have to manually force a complete layout pass. If we do not do this,
            // the element will not have its correct size and all MouseDownEvent-Coordinates will be wrong.
            element.Measure(new System.Windows.Size(targetWidth, targetHeight));
            element.Arrange(new Rect(0, 0, targetWidth, targetHeight));
            element.UpdateLayout();
            // The bitmap is exactly targetWidth x targetHeight; anything the element draws outside
            // that rectangle is cut off.
            System.Windows.Media.Imaging.RenderTargetBitmap rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(targetWidth, targetHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(element);
            return rtb;
        }

        public static Peru.Uri GetPathFromUri(Peru.Uri uri)
        {
            return uri.ParentFolderURI;
        }

        public static string GetFilenameFromUriWithoutQuotes(Peru.Uri uri)
        {
            try
            {
                string path = Peru.Pathes.UriToNativePath(uri);

                // get filename with extension
                int sep = path.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
                // A path without separators is already a bare file name.
                if (sep < 0)
                    return path; // return expression (no separator found?)

                return path.Substring(sep + 1);
            }
            catch (System.Exception e)
            {
                // Any failure to build a native path falls back to the file name held by the Uri
                // itself.
                return GetFilenameFromUri(uri);
            }
        }

        public static string GetFilenameFromUri(Peru.Uri uri)
        {
            // get filename with extension
            return uri.Filename;
        }

        public static System.Windows.Point MousePosition
        {
            get
            {
                WindowsAPIPoint pt = new WindowsAPIPoint();
                // Screen coordinates in physical pixels, not WPF device-independent units; on a
                // display scaled above 96 DPI they differ from WPF positions.
                GetCursorPos(ref pt);
                return new System.Windows.Point(pt.X, pt.Y);
            }
        }

        public static Panel GetItemsControlPanel(DependencyObject itemsControl)
        {
            // Finds the first ItemsPresenter depth-first; the template must already be applied,
            // otherwise presenter is null and GetChild throws.
            ItemsPresenter presenter = GetVisualChild<ItemsPresenter>(itemsControl);
            return VisualTreeHelper.GetChild(presenter, 0) as Panel;
        }

        /// <summary>
        /// Depth-first search returning the first descendant of type T, or null when none exists.
        /// </summary>
        private static T GetVisualChild<T>(DependencyObject parent) where T : System.Windows.Media.Visual
        {
            T child = default(T);

            int numVisuals = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < numVisuals; i++)
            {
                System.Windows.Media.Visual v = (System.Windows.Media.Visual)VisualTreeHelper.GetChild(parent, i);
                child = v as T;
                if (child == null)
                    child = GetVisualChild<T>(v);
                if (child != null)
                    break;
            }

            return child;
        }

        public static char GetCharFromWpfKey(Key key)
        {
            char res = '\0';
            
            int virtualKey = KeyInterop.VirtualKeyFromKey(key);
            byte[] keyboardState = new byte[256];
            // Uses the current shift, caps and dead-key state so the character matches what the
            // user typed.
            GetKeyboardState(keyboardState);

            uint scanCode = MapVirtualKey((uint)virtualKey, MapType.MAPVK_VK_TO_VSC);
            // ToUnicode can write more than one character, e.g. a dead key followed by a key it
            // cannot combine with; only the first is kept.
            StringBuilder stringBuilder = new StringBuilder(2); // 2 is what we need

            int result = ToUnicode((uint)virtualKey,
                              scanCode,
                              keyboardState,
                              stringBuilder,
                              stringBuilder.Capacity, 0);
            // -1 is a dead key and 0 means no character; both give '\0'. Values of 1 or more
            // return the first written character.
            switch (result)
            {
                case -1:
                    break;
                case 0:
                    break;
                case 1:
                    res = stringBuilder[0];
                    break;
                default:
                    res = stringBuilder[0];
                    break;
            }
            return res;
        }
    }
}
