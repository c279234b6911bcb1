// Stand-in for the Peru library: conversions between native paths and URIs, and URI path helpers.
namespace Peru
{
    public static class Pathes
    {
        /// <summary>"C:\a\b.txt" gives "file:///C:/a/b.txt", "\\srv\s\x" gives "file://srv/s/x", "/tmp/x" gives "file:///tmp/x"; a relative path is taken from the working folder.</summary>
        public static Uri NativePathToUri(string sPath)
        {
            if (string.IsNullOrEmpty(sPath))
                return new Uri();
            if (sPath.IndexOf("://", global::System.StringComparison.Ordinal) > 0)
                return new Uri(sPath);
            string s = sPath.Replace('\\', '/');
            if (s.StartsWith("//"))
                return new Uri("file:" + s);
            if (s.Length >= 2 && s[1] == ':' && char.IsLetter(s[0]))
                return new Uri("file:///" + (s.Length == 2 ? s + "/" : s));
            if (s.StartsWith("/"))
                return new Uri("file://" + s);
            return NativePathToUri(global::System.IO.Path.GetFullPath(sPath));
        }

        /// <summary>The inverse of NativePathToUri; a URI that is not a file URI gives "".</summary>
        public static string UriToNativePath(Uri uri)
        {
            if (uri == null)
                return "";
            string s = uri.ToString();
            int h = s.IndexOf('#');
            if (h >= 0)
                s = s.Substring(0, h);
            char sep = global::System.IO.Path.DirectorySeparatorChar;
            if (uri.IsRelative)
                return s.Replace('/', sep);
            if (uri.Scheme != "file")
                return "";
            s = s.Substring(5);
            if (s.StartsWith("///"))
                s = s.Substring(2);
            if (s.Length >= 3 && s[0] == '/' && s[2] == ':' && char.IsLetter(s[1]))
                return s.Substring(1).Replace('/', '\\');
            return s.Replace('/', sep);
        }

        public static string GetFilename(Uri uri)
        {
            return uri.Filename;
        }

        public static string GetFileNameWithoutExtension(Uri uri)
        {
            string f = uri.Filename;
            return f.Substring(0, f.Length - uri.FileExtension.Length);
        }

        public static string GetFileExtension(Uri uri)
        {
            return uri.FileExtension;
        }

        public static Uri GetParentFolderUri(Uri uri)
        {
            return uri.ParentFolderURI;
        }

        /// <summary>False at a root such as "file:///C:/".</summary>
        public static bool HasParentFolder(Uri uri)
        {
            return uri.HasParentFolder;
        }

        /// <summary>True when child lies inside the folder parent (at any depth).</summary>
        public static bool IsChildOf(Uri child, Uri parent)
        {
            string p = parent.ToString();
            if (!p.EndsWith("/"))
                p += "/";
            string c = child.ToString();
            return c.Length > p.Length && new Uri(c.Substring(0, p.Length)).Equals(new Uri(p));
        }
    }
}
