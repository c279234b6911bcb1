// Stand-in for the Peru library: key/value tree with sub-stores, kept as XML.
// Its Instance is a native UTF-16 buffer holding that XML; ValueStore(IntPtr) reads such a buffer.
using IntPtr = global::System.IntPtr;
using Marshal = global::System.Runtime.InteropServices.Marshal;
using CultureInfo = global::System.Globalization.CultureInfo;
using XElement = global::System.Xml.Linq.XElement;
using XAttribute = global::System.Xml.Linq.XAttribute;

namespace Peru
{
    public class ValueStore : BaseObject
    {
        public enum Access
        {
            Read,
            Write,
            kVS_Read = Read,
            ReadOnly = Read,
            st_READ = Read,
            kVS_Insert = Write,
            WriteOnly = Write,
            st_WRITE = Write
        }

        private readonly XElement m_node;
        private IntPtr m_pXml;

        private ValueStore(XElement node)
            : base(IntPtr.Zero)
        {
            m_node = node;
        }

        /// <summary>Wraps a native buffer holding the XML text of a store; zero or unreadable text gives an empty store.</summary>
        public ValueStore(IntPtr pXml)
            : base(IntPtr.Zero)
        {
            m_node = null;
            if (pXml != IntPtr.Zero)
            {
                try
                {
                    m_node = XElement.Parse(Marshal.PtrToStringUni(pXml));
                }
                catch (global::System.Xml.XmlException)
                {
                }
            }
            if (m_node == null)
                m_node = new XElement("valuestore");
        }

        public static ValueStore CreateEmptyXmlValueStore()
        {
            return new ValueStore(new XElement("valuestore"));
        }

        /// <summary>A native copy of the store's current XML, valid until the next call or Dispose.</summary>
        public new IntPtr Instance
        {
            get
            {
                FreeXml();
                m_pXml = Marshal.StringToHGlobalUni(m_node.ToString());
                instance = m_pXml;
                return m_pXml;
            }
        }

        private void FreeXml()
        {
            if (m_pXml != IntPtr.Zero)
                Marshal.FreeHGlobal(m_pXml);
            m_pXml = IntPtr.Zero;
            instance = IntPtr.Zero;
        }

        protected override void ReleaseInstance()
        {
            FreeXml();
        }

        /// <summary>The child store; reading a missing one gives null, writing creates it.</summary>
        public ValueStore OpenSubStore(string sName, Access access)
        {
            XElement child = Find("store", sName);
            if (child == null)
            {
                if (access == Access.Read)
                    return null;
                child = new XElement("store", new XAttribute("name", sName));
                m_node.Add(child);
            }
            return new ValueStore(child);
        }

        private XElement Find(string sKind, string sName)
        {
            foreach (XElement e in m_node.Elements(sKind))
            {
                if ((string)e.Attribute("name") == sName)
                    return e;
            }
            return null;
        }

        public string LoadString(string sKey, string sDefault)
        {
            XElement e = Find("value", sKey);
            return e == null ? sDefault : e.Value;
        }

        public void StoreString(string sKey, string sValue)
        {
            XElement e = Find("value", sKey);
            if (e == null)
                m_node.Add(new XElement("value", new XAttribute("name", sKey), sValue ?? ""));
            else
                e.Value = sValue ?? "";
        }

        public double LoadDouble(string sKey, double fDefault)
        {
            double f;
            return double.TryParse(LoadString(sKey, null), global::System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : fDefault;
        }

        public void StoreDouble(string sKey, double fValue)
        {
            StoreString(sKey, fValue.ToString("R", CultureInfo.InvariantCulture));
        }

        public int LoadInt(string sKey, int nDefault)
        {
            int n;
            return int.TryParse(LoadString(sKey, null), global::System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : nDefault;
        }

        public void StoreInt(string sKey, int nValue)
        {
            StoreString(sKey, nValue.ToString(CultureInfo.InvariantCulture));
        }
    }
}
