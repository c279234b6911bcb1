/*
 * Adapts a subtitle theme item to ITextItemValueProvider. Text, font name and size are passed
 * straight through, and colour is converted between MovieStudioColor and the item's colour type on
 * each access. Alignment, font styles and effects are reported as unavailable and throw
 * NotSupportedException, so callers must check the availability flags first.
 */
using System;
using MovieStudio.Interop.ItemData;
using System.Windows.Media;
using MovieStudio.Classes;

namespace MovieStudio.Controls
{
    internal class ThemeItemTextDataValueProvider : ITextItemValueProvider
    {
        private ThemeItemDataSubtitleWithText m_Item;

        public ThemeItemTextDataValueProvider(ThemeItemDataSubtitleWithText item)
        {
            m_Item = item;
        }

        public bool ContentAlignAvailable { get { return false; } }
        public bool FontStylesAvailable { get { return false; } }
        public bool FontEffectsAvailable { get { return false; } }
        /// <summary>
        /// TextItemEditControl checks ContentAlignAvailable before using this, so it never reaches
        /// the throw.
        /// </summary>
        public MovieStudioAlign ContentAlign { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public string Text { get { return m_Item.Text; } set { m_Item.Text = value; } }
        public string FontFamily { get { return m_Item.FontName; } set { m_Item.FontName = value; } }
        public int FontStyles { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        
        public int FontSize { get { return m_Item.FontSize; } set { m_Item.FontSize = value; } }
        /// <summary>
        /// Each get and set converts the colour, so the item keeps its own colour type.
        /// </summary>
        public MovieStudioColor FontColor { get { return MovieStudioColorUtils.FromSystemColor(m_Item.FontColor); } set { m_Item.FontColor = MovieStudioColorUtils.ToSystemMediaColor(value); } }
        /// <summary>
        /// TextItemEditControl only uses Effect when FontEffectsAvailable is true, which is never
        /// the case here.
        /// </summary>
        public MovieStudio.Interop.ItemData.TextItemData.FontEffect Effect { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    }
}
