// Stand-in for the Peru library: native UTF-16 strings to managed strings.
// Only the interop layer reads native strings: visible to it alone, this String leaves bare
// "String" meaning System.String in files that have both "using System;" and "using Peru;".
[assembly: global::System.Runtime.CompilerServices.InternalsVisibleTo("MovieStudio.Interop")]

namespace Peru
{
    internal static class String
    {
        /// <summary>Copies a native zero-terminated UTF-16 string; the pointer is not freed. Null gives "".</summary>
        public static string getString(global::System.IntPtr p)
        {
            if (p == global::System.IntPtr.Zero)
                return "";
            return global::System.Runtime.InteropServices.Marshal.PtrToStringUni(p);
        }
    }
}
