/*
 * Adapts a subtitle-with-text theme item to ITextItemValueProvider so a text editing control can
 * read and write it. Text, FontFamily, FontSize and FontColor pass straight through to the wrapped
 * item, which is the only state held here. The three Available flags all return false, and
 * ContentAlign, FontStyles and Effect throw NotImplementedException on get or set.
 */
using System;
using MovieStudio.Classes;
using MovieStudio.Interop.ItemData;

namespace MovieStudio.Controls
{
	// This class shows how to use the TextToolControl without having to use the internal TextItemData,
	// everything is wrapped into ITextItemValueProvider, which provides the value for the Text Control

	class ThemeItemTextDataValueProvider : ITextItemValueProvider
	{
		public ThemeItemTextDataValueProvider(ThemeItemDataSubtitleWithText item)
		{
			m_Item = item;
		}

		public bool ContentAlignAvailable { get { return false; } }

		public bool FontStylesAvailable { get { return false; } }
		public bool FontEffectsAvailable { get { return false; } }

		public MovieStudioAlign ContentAlign
		{
			get { throw new NotImplementedException(); }
			set { throw new NotImplementedException(); }
		}

		public string Text
		{
			get { return m_Item.Text; }
			set { m_Item.Text = value; }
		}

		public string FontFamily
		{
			get { return m_Item.FontName; }
			set { m_Item.FontName = value; }
		}

		public int FontStyles
		{
			get { throw new NotImplementedException(); }
			set { throw new NotImplementedException(); }
		}

		public int FontSize
		{
			get { return m_Item.FontSize; }
			set { m_Item.FontSize = value; }
		}

		public MovieStudioColor FontColor
		{
			// Colours are converted through MovieStudioColorUtils on every access, in both
			// directions; no converted copy is kept.
			get { return MovieStudioColorUtils.FromSystemColor(m_Item.FontColor); }
			set { m_Item.FontColor = MovieStudioColorUtils.ToSystemMediaColor(value); }
		}

		public TextItemData.FontEffect Effect
		{
			get { throw new NotImplementedException(); }
			set { throw new NotImplementedException(); }
		}

		#region private
		private ThemeItemDataSubtitleWithText m_Item;
		#endregion
	}
}
