/*
 * Describes pan-and-zoom presets loaded from XML. Each KenBurnsEffect holds a start and an end
 * rectangle, plus its text, icon and reset-background flag, and can tell whether a given rectangle
 * pair matches it. KenBurnsEffectManager reads the "effect" elements of an embedded resource or a
 * stream into a list. It exposes them by index and by enumeration, in load order.
 */
using MovieStudio.Interop.ItemData;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Xml;

namespace MovieStudio.Classes.KenBurns
{
    public class KenBurnsEffect
    {

        private string m_sTextId = "";
        private string m_sText = "";
        private bool m_bDoResetBackground;
        private System.Windows.Media.ImageSource m_icon;

        public MovieStudioRect StartRect { get; set; }
        public MovieStudioRect EndRect { get; set; }

        public KenBurnsEffect()
        {
            // Both defaults cover the full frame with unit width and height, so an effect that is
            // never loaded has identical start and end rectangles.
            StartRect = new MovieStudioRect(0, 0, 1.0, 1.0);
            EndRect = new MovieStudioRect(0, 0, 1.0, 1.0);
            m_bDoResetBackground = false;
        }

        public bool DoResetBackground
        {
            get { return m_bDoResetBackground; }
        }

        public string Caption
        {
            get
            {
                // Resolved on every read, passing the id and the plain text attribute to the
                // language manager.
                return Ash_Lang2.AshLangManager.GetLocalString(m_sTextId, m_sText);
            }
        }

        public System.Windows.Media.ImageSource Icon
        {
            get
            {
                // Built once and cached; a null result leaves the field null, so the lookup is
                // tried again on the next read. Example: textId "MovieStudio.KenBurns.ZoomIn" maps
                // to "/Resources/KenBurns_ZoomIn.png".
                if (m_icon == null)
                {
                    string iconName = m_sTextId.Replace("MovieStudio.", "").Replace(".", "_");
                    m_icon = MovieStudio.Classes.utils.getImageSourceFromResourceFile("/Resources/" + iconName + ".png");
                }
                return m_icon;
            }
        }

        private MovieStudioRect loadRect(System.Xml.XmlElement element)
        {
            MovieStudioRect rect = new MovieStudioRect();
            // AllowDecimalPoint alone accepts only digits and a decimal point, so a value with a
            // sign or an exponent makes Parse throw a FormatException; the invariant culture keeps
            // "." as the separator whatever the user's locale.
            rect.x = double.Parse(element.GetAttribute("x"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            rect.y = double.Parse(element.GetAttribute("y"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            rect.w = double.Parse(element.GetAttribute("w"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            rect.h = double.Parse(element.GetAttribute("h"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            return rect;
        }

        public void Load(System.Xml.XmlElement xmlElement)
        {
            m_sTextId = xmlElement.GetAttribute("textId");
            m_sText = xmlElement.GetAttribute("text");
            // A value that is present but not "true" or "false" is ignored, keeping the flag set
            // before; an absent attribute resets it to false.
            if (xmlElement.HasAttribute("resetBackground"))
            {
                bool bParse = false;
                if (bool.TryParse(xmlElement.GetAttribute("resetBackground"), out bParse))
                {
                    m_bDoResetBackground = bParse;
                }
            }
            else
            {
                m_bDoResetBackground = false;
            }
            // Only the first startRect and endRect descendants are read; if either is absent, the
            // cast yields null and loadRect throws on it.
            StartRect = loadRect((XmlElement)xmlElement.GetElementsByTagName("startRect").Item(0));
            EndRect = loadRect((XmlElement)xmlElement.GetElementsByTagName("endRect").Item(0));
        }

        public bool Matches(MovieStudioRect start, MovieStudioRect end)
        {
            // Both rectangles must match; the comparison rule lives in
            // utils.IsEqualMovieStudioRect.
            return utils.IsEqualMovieStudioRect(start, StartRect) && utils.IsEqualMovieStudioRect(end, EndRect);
        }
    }

    class KenBurnsEffectManager : IEnumerable<KenBurnsEffect>
    {
        private List<KenBurnsEffect> m_aEffects = new List<KenBurnsEffect>();

        public KenBurnsEffectManager()
        {
        }

        public void loadFromResource()
        {
            // Reads the embedded XML through a WPF pack URI; when GetResourceStream returns null,
            // the list stays as it was.
            Uri uri = new Uri("pack://application:,,,/Resources/KenBurnsEffects.xml");
            System.Windows.Resources.StreamResourceInfo resource = Application.GetResourceStream(uri);

            if (resource != null)
            {
                loadFromXml(resource.Stream);
            }
        }

        public void loadFromXml(Stream inStream)
        {
            XmlDocument doc = new XmlDocument();
            // Effects are appended, so loading twice keeps the earlier entries and adds
            // duplicates. Only the first moviestudio element is searched, and GetElementsByTagName
            // also finds effect elements nested at any depth below it.
            doc.Load(inStream);
            XmlElement element = (XmlElement)doc.GetElementsByTagName("moviestudio").Item(0);

            XmlNodeList ndlist = element.GetElementsByTagName("effect");

            for (int i = 0; i < ndlist.Count; ++i)
            {
                KenBurnsEffect effect = new KenBurnsEffect();
                effect.Load((System.Xml.XmlElement)ndlist.Item(i));
                m_aEffects.Add(effect);
            }
        }

        public int Count
        {
            get { return m_aEffects.Count; }
        }

        public KenBurnsEffect this[int index]
        {
            get { return m_aEffects[index]; }
        }

        public IEnumerator<KenBurnsEffect> GetEnumerator()
        {
            // Each call gets a fresh enumerator over the live list rather than a snapshot, so
            // effects added during enumeration are also visited.
            return new KenBurnsEffectEnumerator(m_aEffects);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        class KenBurnsEffectEnumerator : IEnumerator<KenBurnsEffect>
        {
            private int m_nIndex;
            private List<KenBurnsEffect> m_aEffects;

            internal KenBurnsEffectEnumerator(List<KenBurnsEffect> aEffects)
            {
                m_aEffects = aEffects;
                // Starts before the first element, as IEnumerator requires; reading Current before
                // the first MoveNext indexes -1 and the list throws.
                m_nIndex = -1;
            }

            public KenBurnsEffect Current
            {
                get { return m_aEffects[m_nIndex]; }
            }

            public void Dispose()
            {
            }

            object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                // The index keeps growing on repeated calls past the end, and each such call
                // returns false.
                m_nIndex++;
                return m_nIndex < m_aEffects.Count;
            }

            public void Reset()
            {
                m_nIndex = -1;
            }
        }
    }
}
