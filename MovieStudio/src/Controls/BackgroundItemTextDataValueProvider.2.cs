/*
 * Adapts a theme background-with-text item to the ITextItemValueProvider interface used for
 * editing text. Text, font name and font size are passed straight through to the wrapped item.
 * Colour is converted between MovieStudioColor and the item's media colour on each access. Content
 * alignment, font styles and font effects always report as unavailable.
 */
using System.Windows.Media;

namespace MovieStudio.Controls
{
    partial class BackgroundItemTextDataValueProvider : ITextItemValueProvider
    {
        MovieStudio.Interop.ItemData.ThemeItemDataBackgroundWithText m_Item;
        public BackgroundItemTextDataValueProvider( MovieStudio.Interop.ItemData.ThemeItemDataBackgroundWithText item)
        {
            this.m_Item = item;
        }

        #region ITextItemValueProvider Members
        public bool ContentAlignAvailable
        {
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

        public MovieStudio.Interop.ItemData.MovieStudioColor FontColor
        {
            get
            {
                // A new MovieStudioColor is made from the item's colour on every read, and the
                // setter converts back, so the item keeps its own colour type.
                return Classes.MovieStudioColorUtils.FromSystemColor(m_Item.FontColor);
            }
            set
            {
                m_Item.FontColor = Classes.MovieStudioColorUtils.ToSystemMediaColor(value);
            }
        }

        #endregion
    }
}
