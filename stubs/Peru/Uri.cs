// Stand-in for the Peru library: URI value type ("file:///C:/a/b.txt", "filesystem://...", relative "sub/b.ifo#2").
namespace Peru
{
    public class Uri : global::System.IDisposable, global::System.IEquatable<Uri>
    {
        private string m_s;

        public Uri()
        {
            m_s = "";
        }

        public Uri(string s)
        {
            m_s = s ?? "";
        }

        /// <summary>Resolves a relative URI against a base (its folder when the base names a file).</summary>
        public Uri(Uri baseUri, Uri relative)
        {
            m_s = Resolve(baseUri, relative);
        }

        public override string ToString()
        {
            return m_s;
        }

        public bool IsEmpty
        {
            get { return m_s.Length == 0; }
        }

        /// <summary>Lower-case scheme without ':', "" for a relative URI.</summary>
        public string Scheme
        {
            get
            {
                int n = m_s.IndexOf(':');
                if (n < 2)
                    return "";
                for (int i = 0; i < n; ++i)
                {
                    char c = m_s[i];
                    if (!(char.IsLetterOrDigit(c) || c == '+' || c == '-' || c == '.'))
                        return "";
                }
                return m_s.Substring(0, n).ToLowerInvariant();
            }
        }

        public bool IsRelative
        {
            get { return Scheme.Length == 0; }
        }

        /// <summary>Text after '#', "" when there is none.</summary>
        public string Fragment
        {
            get
            {
                int n = m_s.IndexOf('#');
                return n < 0 ? "" : m_s.Substring(n + 1);
            }
        }

        /// <summary>The URI without fragment and query.</summary>
        private string PathPart
        {
            get
            {
                int n = m_s.IndexOfAny(new char[] { '#', '?' });
                return n < 0 ? m_s : m_s.Substring(0, n);
            }
        }

        /// <summary>Length of the part that no parent folder can go above: "scheme://authority/" and a drive "C:/".</summary>
        private static int RootLength(string p)
        {
            int n = p.IndexOf("://", global::System.StringComparison.Ordinal);
            if (n < 0)
                return p.StartsWith("/") ? 1 : 0;
            int slash = p.IndexOf('/', n + 3);
            if (slash < 0)
                return p.Length;
            int root = slash + 1;
            int next = p.IndexOf('/', root);
            if (next == root + 2 && p[root + 1] == ':')
                root = next + 1;
            return root;
        }

        public bool IsFolder
        {
            get { return PathPart.EndsWith("/"); }
        }

        /// <summary>Last path segment, "" for a folder.</summary>
        public string Filename
        {
            get
            {
                string p = PathPart;
                if (p.Length <= RootLength(p))
                    return "";
                return p.Substring(p.LastIndexOf('/') + 1);
            }
        }

        public bool HasFilename
        {
            get { return Filename.Length > 0; }
        }

        /// <summary>Extension of the file name with the dot, "" when there is none.</summary>
        public string FileExtension
        {
            get
            {
                string f = Filename;
                int n = f.LastIndexOf('.');
                return n < 0 ? "" : f.Substring(n);
            }
        }

        public bool HasFileExtension
        {
            get { return FileExtension.Length > 0; }
        }

        /// <summary>The folder this URI is in, or itself when it names a folder.</summary>
        public Uri FolderURI
        {
            get
            {
                string p = PathPart;
                return new Uri(p.Substring(0, p.LastIndexOf('/') + 1));
            }
        }

        /// <summary>The folder holding this file or folder, ending in '/'; a root is its own parent.</summary>
        public Uri ParentFolderURI
        {
            get
            {
                string p = PathPart;
                int root = RootLength(p);
                if (p.Length <= root)
                    return new Uri(p);
                string s = p.EndsWith("/") ? p.Substring(0, p.Length - 1) : p;
                int n = s.LastIndexOf('/');
                if (n + 1 < root)
                    return new Uri(p.Substring(0, root));
                return new Uri(s.Substring(0, n + 1));
            }
        }

        internal bool HasParentFolder
        {
            get { return PathPart.Length > RootLength(PathPart); }
        }

        /// <summary>Turns this URI, in place, into one relative to the folder of baseUri, e.g. "sub/b.ifo" or "index.xml#2".</summary>
        public void MakeRelative(Uri baseUri)
        {
            string b = baseUri.FolderURI.m_s;
            if (b.Length == 0 || IsRelative)
                return;
            int rb = RootLength(b);
            if (rb > m_s.Length || !Same(m_s.Substring(0, rb), b.Substring(0, rb)))
                return;
            string[] aB = b.Substring(rb).Split('/');
            string[] aS = m_s.Substring(rb).Split('/');
            int i = 0;
            while (i < aB.Length - 1 && i < aS.Length - 1 && Same(aB[i], aS[i]))
                ++i;
            var sb = new global::System.Text.StringBuilder();
            for (int j = i; j < aB.Length - 1; ++j)
                sb.Append("../");
            sb.Append(string.Join("/", aS, i, aS.Length - i));
            m_s = sb.ToString();
        }

        private bool Same(string a, string b)
        {
            return string.Equals(a, b, IgnoreCase ? global::System.StringComparison.OrdinalIgnoreCase : global::System.StringComparison.Ordinal);
        }

        /// <summary>File URIs compare without case, as Windows paths do.</summary>
        private bool IgnoreCase
        {
            get { return m_s.Length > 9 && m_s[9] == ':' && Scheme == "file"; }
        }

        private static string Resolve(Uri baseUri, Uri relative)
        {
            if (relative == null || baseUri == null)
                return relative == null ? (baseUri == null ? "" : baseUri.m_s) : relative.m_s;
            string r = relative.m_s;
            if (!relative.IsRelative || baseUri.IsEmpty)
                return r;
            string b = baseUri.PathPart;
            if (r.Length == 0)
                return baseUri.m_s;
            if (r[0] == '#' || r[0] == '?')
                return b + r;
            if (r[0] == '/')
                return b.Substring(0, global::System.Math.Max(RootLength(b) - 1, 0)) + r;
            string s = b.Substring(0, b.LastIndexOf('/') + 1) + r;
            int root = RootLength(s);
            var segs = new global::System.Collections.Generic.List<string>();
            string rest = s.Substring(root);
            int h = rest.IndexOfAny(new char[] { '#', '?' });
            string tail = h < 0 ? "" : rest.Substring(h);
            if (h >= 0)
                rest = rest.Substring(0, h);
            foreach (string seg in rest.Split('/'))
            {
                if (seg == ".")
                    continue;
                if (seg == ".." && segs.Count > 0 && segs[segs.Count - 1] != "..")
                    segs.RemoveAt(segs.Count - 1);
                else if (seg != ".." || root == 0)
                    segs.Add(seg);
            }
            string joined = string.Join("/", segs.ToArray());
            if ((rest.EndsWith("/") || rest.EndsWith("/.") || rest.EndsWith("/..") || rest == "." || rest == "..") && !joined.EndsWith("/") && joined.Length > 0)
                joined += "/";
            return s.Substring(0, root) + joined + tail;
        }

        public bool Equals(Uri other)
        {
            if (ReferenceEquals(other, null))
                return false;
            return string.Equals(m_s, other.m_s, IgnoreCase || other.IgnoreCase ? global::System.StringComparison.OrdinalIgnoreCase : global::System.StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Uri);
        }

        public override int GetHashCode()
        {
            return (IgnoreCase ? m_s.ToLowerInvariant() : m_s).GetHashCode();
        }

        public void Dispose()
        {
        }
    }
}
