// Stand-in for the Peru library: clocks, natural-sort string comparer, display information, shell icons.
using IntPtr = global::System.IntPtr;
using Drawing = global::System.Drawing;

namespace Peru
{
    public static class TimeManager
    {
        private static readonly global::System.DateTime s_epoch = new global::System.DateTime(1970, 1, 1, 0, 0, 0, global::System.DateTimeKind.Utc);

        internal static long ToMicros(global::System.DateTime utc)
        {
            return (utc - s_epoch).Ticks / 10;
        }

        /// <summary>Microseconds since 1970 (UTC), the epoch of file times.</summary>
        public static long TimeMicros
        {
            get { return ToMicros(global::System.DateTime.UtcNow); }
        }

        public static long TimeMillis
        {
            get { return TimeMicros / 1000; }
        }
    }

    public class StringComparer : BaseObject
    {
        /// <summary>ALPHANUMERIC sorts as text; ALPHANUMERIC_NUMBER_BASED compares runs of digits by value ("a2" before "a10").</summary>
        public enum Mode
        {
            ALPHANUMERIC = 1,
            ALPHANUMERIC_NUMBER_BASED = 3
        }

        private readonly Mode m_mode;

        private StringComparer(Mode mode)
            : base(IntPtr.Zero)
        {
            m_mode = mode;
        }

        public static StringComparer CreateStringComparer(Mode mode)
        {
            return new StringComparer(mode);
        }

        public static StringComparer CreateStringComparer(int nMode)
        {
            return new StringComparer((Mode)nMode);
        }

        public int CompareStrings(string s1, string s2)
        {
            var ci = global::System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
            var opt = global::System.Globalization.CompareOptions.IgnoreCase;
            if (m_mode != Mode.ALPHANUMERIC_NUMBER_BASED)
                return global::System.Math.Sign(ci.Compare(s1, s2, opt));
            int i = 0, j = 0;
            while (i < s1.Length && j < s2.Length)
            {
                if (char.IsDigit(s1[i]) && char.IsDigit(s2[j]))
                {
                    int i0 = i, j0 = j;
                    while (i < s1.Length && char.IsDigit(s1[i])) ++i;
                    while (j < s2.Length && char.IsDigit(s2[j])) ++j;
                    string a = s1.Substring(i0, i - i0).TrimStart('0'), b = s2.Substring(j0, j - j0).TrimStart('0');
                    if (a.Length != b.Length)
                        return a.Length < b.Length ? -1 : 1;
                    int c = string.CompareOrdinal(a, b);
                    if (c != 0)
                        return global::System.Math.Sign(c);
                }
                else
                {
                    int i0 = i, j0 = j;
                    while (i < s1.Length && !char.IsDigit(s1[i])) ++i;
                    while (j < s2.Length && !char.IsDigit(s2[j])) ++j;
                    int c = ci.Compare(s1.Substring(i0, i - i0), s2.Substring(j0, j - j0), opt);
                    if (c != 0)
                        return global::System.Math.Sign(c);
                }
            }
            return global::System.Math.Sign((s1.Length - i) - (s2.Length - j));
        }
    }

    public static class SystemInformation
    {
        /// <summary>Dots per inch of the display (96 at 100 %); 96 when it cannot be read.</summary>
        public static int GetMontiorDPI(int nMonitor)
        {
            try
            {
                using (var g = Drawing.Graphics.FromHwnd(IntPtr.Zero))
                    return (int)global::System.Math.Round(g.DpiX);
            }
            catch (global::System.Exception)
            {
                return 96;
            }
        }

        /// <summary>True when the primary screen, in 96-dpi units, is at least nWidth x nHeight (or cannot be measured).</summary>
        public static bool CheckAvailableDisplaySize(int nWidth, int nHeight)
        {
            try
            {
                Drawing.Rectangle r = global::System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                double fScale = GetMontiorDPI(0) / 96.0;
                return r.Width / fScale >= nWidth && r.Height / fScale >= nHeight;
            }
            catch (global::System.Exception)
            {
                return true;
            }
        }
    }

    /// <summary>A picture in memory as 32-bit BGRA rows.</summary>
    public class PeruImageObject : global::System.IDisposable
    {
        private IntPtr m_pBuffer;
        private readonly int m_nWidth, m_nHeight, m_nStride;

        private PeruImageObject(Drawing.Bitmap bmp)
        {
            var data = bmp.LockBits(new Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), Drawing.Imaging.ImageLockMode.ReadOnly, Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                m_nWidth = bmp.Width;
                m_nHeight = bmp.Height;
                m_nStride = data.Stride;
                m_pBuffer = global::System.Runtime.InteropServices.Marshal.AllocHGlobal(m_nStride * m_nHeight);
                byte[] a = new byte[m_nStride * m_nHeight];
                global::System.Runtime.InteropServices.Marshal.Copy(data.Scan0, a, 0, a.Length);
                global::System.Runtime.InteropServices.Marshal.Copy(a, 0, m_pBuffer, a.Length);
            }
            finally
            {
                bmp.UnlockBits(data);
            }
        }

        /// <summary>The shell icon of the file at the URI, scaled to size; null when there is none.</summary>
        public static PeruImageObject LoadIcon(Uri uri, Drawing.Size size)
        {
            try
            {
                string s = Pathes.UriToNativePath(uri);
                if (!global::System.IO.File.Exists(s))
                    return null;
                using (Drawing.Icon icon = Drawing.Icon.ExtractAssociatedIcon(s))
                {
                    if (icon == null)
                        return null;
                    using (Drawing.Bitmap src = icon.ToBitmap())
                    using (var bmp = new Drawing.Bitmap(src, size))
                        return new PeruImageObject(bmp);
                }
            }
            catch (global::System.Exception)
            {
                return null;
            }
        }

        public IntPtr GetBuffer() { return m_pBuffer; }
        public int GetWidth() { return m_nWidth; }
        public int GetHeight() { return m_nHeight; }
        public int GetStride() { return m_nStride; }

        public void Dispose()
        {
            if (m_pBuffer != IntPtr.Zero)
                global::System.Runtime.InteropServices.Marshal.FreeHGlobal(m_pBuffer);
            m_pBuffer = IntPtr.Zero;
        }
    }
}
