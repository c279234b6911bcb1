/*
 * Adapts a ThemeItemDataBackgroundWithText to ITextItemValueProvider, passing its text, font name,
 * font size and font colour straight to the item. Colours are converted between MovieStudioColor
 * and the item's system color type on each get and set. Alignment, font styles and font effects
 * are reported unavailable by the three Available flags, and their properties throw
 * NotSupportedException on get and on set.
 */
using System;
using MovieStudio.Interop.ItemData;
using MovieStudio.Classes;

namespace MovieStudio.Controls
{
    class BackgroundItemTextDataValueProvider : ITextItemValueProvider
    {
        /// <summary>
        /// Held by reference; every setter writes to this item at once, with no copy or undo.
        /// </summary>
        private ThemeItemDataBackgroundWithText m_Item;

        public BackgroundItemTextDataValueProvider(ThemeItemDataBackgroundWithText item)
        {
            m_Item = item;
        }

        public bool ContentAlignAvailable
        {
            // Callers should check this before using ContentAlign, which throws.
            get { return false; }
        }

        public bool FontStylesAvailable
        {
            get { return false; }
        }

        public bool FontEffectsAvailable
        {
            get { return false; }
        }

        public MovieStudioAlign ContentAlign
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public string Text
        {
            get
            {
                return m_Item.Text;
            }
            set
            {
                m_Item.Text = value;
            }
        }

        public string FontFamily
        {
            get
            {
                return m_Item.FontName;
            }
            set
            {
                m_Item.FontName = value;
            }
        }

        public int FontStyles
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public int FontSize
        {
            get
            {
                return m_Item.FontSize;
            }
            set
            {
                m_Item.FontSize = value;
            }
        }

        public MovieStudioColor FontColor
        {
            get
            {
                // Converted on each read, so the returned value does not follow later changes to
                // the item.
                return MovieStudioColorUtils.FromSystemColor(m_Item.FontColor);
            }
            set
            {
                m_Item.FontColor = MovieStudioColorUtils.ToSystemMediaColor(value);
            }
        }

        public TextItemData.FontEffect Effect
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }
    }
}
