/*
 * Describes pan-and-zoom presets and loads them from an XML resource. Each KenBurnsEffect holds
 * start and end rectangles, a caption looked up through the language manager, an icon loaded on
 * first use and a reset-background flag. KenBurnsEffectManager builds one effect for each "effect"
 * element under the first "moviestudio" element and offers a count, an indexer and enumeration.
 * Matches lets callers find the preset whose rectangles equal a given pair.
 */
using System.Windows.Media.Effects;
using System.Xml;
using Amf2_Mediainfo.Interop;
using MovieStudio.Interop.ItemData;
using MovieStudio.Classes;
using Ash_Lang2;
using System;
using System.Collections.Generic;
using System.Windows.Resources;
using System.Windows;
using System.Windows.Media;
using System.IO;
using System.Globalization;

namespace MovieStudio.Classes.KenBurns
{
    public class KenBurnsEffect
    {
        public MovieStudioRect StartRect { get; set; }
        public MovieStudioRect EndRect { get; set; }
        private string m_sTextId = "";
        private string m_sText = "";
        private bool m_bDoResetBackground;
        private ImageSource m_icon = null;

        public KenBurnsEffect()
        {
            // Both rectangles start as the unit rectangle at the origin until Load replaces them.
            StartRect = new MovieStudioRect(0,0,1,1);
            EndRect = new MovieStudioRect(0,0,1,1);
            m_bDoResetBackground = false;
        }

        public bool DoResetBackground
        {
            get { return m_bDoResetBackground; }
        }


        public string Caption
        {
            get {
                return AshLangManager.GetLocalString(m_sTextId, m_sText);
            }
        }

        public System.Windows.Media.ImageSource Icon
        {
            get {
                if (m_icon == null)
                {
                    // For example, a textId of "MovieStudio.KenBurns.ZoomIn" becomes
                    // "/Resources/KenBurns_ZoomIn.png". The result is cached, and a null result is
                    // retried on the next get.
                    string idstr = m_sTextId.Replace("MovieStudio.", "").Replace(".", "_");
                    m_icon = utils.getImageSourceFromResourceFile("/Resources/" + idstr + ".png", true);
                }
                return m_icon;
            }
        }

        private MovieStudioRect loadRect(XmlElement element)
        {
            MovieStudioRect result = new MovieStudioRect();

            // With AllowDecimalPoint and the invariant culture, "0.25" parses. A minus sign, an
            // exponent, surrounding spaces or a missing attribute (an empty string) throw
            // FormatException.
            result.x = double.Parse(element.GetAttribute("x"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            result.y = double.Parse(element.GetAttribute("y"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            result.w = double.Parse(element.GetAttribute("w"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            result.h = double.Parse(element.GetAttribute("h"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);

            return result;
        }
        public void Load(XmlElement xmlElement)
        {
            m_sTextId = xmlElement.GetAttribute("textId");
            m_sText = xmlElement.GetAttribute("text");
            // A missing attribute gives false. An unparsable value leaves the current value
            // unchanged. Boolean.TryParse accepts "true" and "false" in any letter case.
            if (xmlElement.HasAttribute("resetBackground"))
            {
                bool tmpResetBackground = false;
                if(Boolean.TryParse(xmlElement.GetAttribute("resetBackground"), out tmpResetBackground))
                    m_bDoResetBackground = tmpResetBackground;
            }
            else
                m_bDoResetBackground = false;
            // Only the first startRect and endRect descendants are read. If either is missing,
            // Item(0) is null and loadRect throws.
            StartRect = loadRect((XmlElement)xmlElement.GetElementsByTagName("startRect").Item(0));
            EndRect = loadRect((XmlElement)xmlElement.GetElementsByTagName("endRect").Item(0));
        }

        public bool Matches(MovieStudioRect start, MovieStudioRect end)
        {
            // Both ends must match, each compared by utils.IsEqualMovieStudioRect.
            return utils.IsEqualMovieStudioRect(start, StartRect) && utils.IsEqualMovieStudioRect(end, EndRect);
        }
    }

    class KenBurnsEffectManager : System.Collections.Generic.IEnumerable<KenBurnsEffect>, System.Collections.IEnumerable
    {
        private List<KenBurnsEffect> m_aEffects = new List<KenBurnsEffect>();

        public KenBurnsEffectManager()
        {
        }

        public void loadFromResource()
        {
            var resourceStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/KenBurnsEffects.xml"));
            // A null stream leaves the list unchanged.
            if (resourceStream != null)
                loadFromXml(resourceStream.Stream);
        }

        public void loadFromXml(Stream inStream)
        {
            XmlDocument dom = new XmlDocument();
            // With no resolver, external DTDs and entities in the document are not fetched.
            dom.XmlResolver = null;
            dom.Load(inStream);

            XmlElement topElement = (XmlElement)dom.GetElementsByTagName("moviestudio").Item(0);
            // Effects are appended, so loading twice yields duplicates. A document without a
            // moviestudio element makes topElement null, and the next call throws.
            XmlNodeList effectNodes = topElement.GetElementsByTagName("effect");
            for (int i = 0; i < effectNodes.Count; ++i)
            {
                KenBurnsEffect newEffect = new KenBurnsEffect();
                newEffect.Load((XmlElement)effectNodes.Item(i));
                m_aEffects.Add(newEffect);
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
            // The enumerator reads the manager's own list rather than a snapshot.
            return new KenBurnsEffectEnumerator(m_aEffects);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // Custom enumerator for moving through the collection of effects
        private class KenBurnsEffectEnumerator : IEnumerator<KenBurnsEffect>
        {
            private int m_nIndex;
            private List<KenBurnsEffect> m_aEffects;

            internal KenBurnsEffectEnumerator(List<KenBurnsEffect> aEffects)
            {
                m_aEffects = aEffects;
                // Starting at -1 means the first MoveNext moves to index 0. Reading Current before
                // that throws ArgumentOutOfRangeException.
                m_nIndex = -1;
            }

            public KenBurnsEffect Current
            {
                get { return m_aEffects[m_nIndex]; }
            }

            public void Dispose()
            { }

            object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                m_nIndex++;
                // The index keeps growing past the end while MoveNext returns false.
                return m_nIndex < m_aEffects.Count;

            }

            public void Reset()
            {
                m_nIndex = -1;
            }
        }

    }
}
