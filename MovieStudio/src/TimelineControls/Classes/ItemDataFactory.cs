/*
 * Builds timeline data items for subtitle and background themes from a theme definition. Each
 * factory starts from a plain item and swaps in the matching "with text" variant when the theme
 * has a text layer, copying that layer's font settings. Both factories then set timing from the
 * theme and turn the theme URI into one relative to the primary or secondary themes root.
 * isDirectChild decides which root applies.
 */
using System;
using System.Linq;
using MovieStudio.Interop.ItemData;
using Moviestudio = MovieStudio.Interop.Moviestudio;
using Peru;
using Lang = Ash_Lang2.Interop.Lang;

namespace MovieStudio.TimelineControls.Classes
{
	public class ItemDataFactory
	{
		/// <summary>
		/// Case-insensitive prefix test that treats backslash and slash as equal. The full path
		/// must be strictly longer than the base, so an equal path returns false. Example:
		/// "C:\Themes\a.xml" against "c:/themes" takes the first 9 characters "C:\Themes",
		/// normalizes them to "c:/themes" and returns true. Any deeper descendant also matches,
		/// because only the prefix is compared.
		/// </summary>
		public static bool isDirectChild(String sFullPath, String sBaseDir)
		{
			int iLength = sBaseDir.Length;
			if (iLength >= sFullPath.Length) { return false; }

			String sCompareStr = sFullPath.Substring(0, iLength).ToLower().Replace('\\', '/');

			String sBase = sBaseDir.ToLower();
			sBase = sBase.Replace('\\', '/');
			return sCompareStr.CompareTo(sBase) == 0;
		}

		public static ThemeItemDataSubtitle CreateThemeItemDataSubtitleFromTheme(MovieStudio.Interop.ThemeXml.ThemeItem themeItem)
		{
			ThemeItemDataSubtitle dataItem = new ThemeItemDataSubtitle();

			// Only the first text layer counts; the break stops the scan, and a theme without one
			// keeps the plain subtitle item.
			for (int i = 0; i < themeItem.ThemeLayerCount; i++)
			{
				MovieStudio.Interop.ThemeXml.ThemeLayer themeLayer = themeItem.GetThemeLayer(i);
				if (themeLayer != null)
				{
					MovieStudio.Interop.ThemeXml.ThemeTextLayer textLayer = themeLayer as MovieStudio.Interop.ThemeXml.ThemeTextLayer;
					if (textLayer != null)
					{
						dataItem = new ThemeItemDataSubtitleWithText()
						{
							 Text = Lang._("MovieStudio.ThemeItemDataSubtitleWithText.Defaulttext", "Please enter your text")
							,FontName = textLayer.FontName
							,FontColor = textLayer.FontColor
							,FontSize = textLayer.FontSize
						};
						break;
					}
				}
			}
			// A reference id of -1 and a start time of 0 give a fresh item that is not yet placed
			// on the timeline.
			dataItem.ReferenceId = -1;
			dataItem.StartTime = 0;
			dataItem.Duration = themeItem.DefaultDuration;
			dataItem.MinimumDuration = themeItem.MinimumDuration;
			// A default duration of exactly 60 (within 1e-5) is shortened to 110% of a positive
			// minimum, capped at 60. Example: minimum 20 gives 22; minimum 60 gives 66, so 60
			// stays.
			if (dataItem.MinimumDuration > 0 && Math.Abs(dataItem.Duration - 60) < 0.00001)
			{
				dataItem.Duration = Math.Min(dataItem.MinimumDuration * 1.1, dataItem.Duration);
			}
			
			Peru.Uri uri = themeItem.ThemeItemURI;
			// The URI becomes relative to the primary themes root when it lies under it; otherwise
			// it is made relative to the secondary root, with no further check.
			if (isDirectChild(uri.ToString(), Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_ThemesPrimary).ToString()))
			{
				uri.MakeRelative(Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_ThemesPrimary));
			}
			else
			{
				uri.MakeRelative(Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_ThemesSecondary));
			}

			dataItem.URI = uri;

			return dataItem;
		}

		public static ThemeItemDataBackground CreateThemeItemDataBackgroundFromTheme(MovieStudio.Interop.ThemeXml.ThemeItem themeItem)
		{
			ThemeItemDataBackground dataItem = new ThemeItemDataBackground();

			// Same first-text-layer rule as the subtitle factory, but a background item keeps the
			// theme's default duration unchanged.
			for (int i = 0; i < themeItem.ThemeLayerCount; i++)
			{
				MovieStudio.Interop.ThemeXml.ThemeLayer themeLayer = themeItem.GetThemeLayer(i);
				if (themeLayer != null)
				{
					MovieStudio.Interop.ThemeXml.ThemeTextLayer textLayer = themeLayer as MovieStudio.Interop.ThemeXml.ThemeTextLayer;
					if (textLayer != null)
					{
						dataItem = new ThemeItemDataBackgroundWithText()
						{
							Text = Lang._("MovieStudio.ThemeItemDataBackgroundWithText.Defaulttext", "Please enter your\nmultiline text")
							,
							FontName = textLayer.FontName
							,
							FontColor = textLayer.FontColor
							,
							FontSize = textLayer.FontSize
						};
						break;
					}
				}
			}
			dataItem.ReferenceId = -1;
			dataItem.StartTime = 0;
			dataItem.Duration = themeItem.DefaultDuration;
			dataItem.MinimumDuration = themeItem.MinimumDuration;
			
			Peru.Uri uri = themeItem.ThemeItemURI;
			if (isDirectChild(uri.ToString(), Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_ThemesPrimary).ToString()))
			{
				uri.MakeRelative(Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_ThemesPrimary));
			}
			else
			{
				uri.MakeRelative(Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_ThemesSecondary));
			}

			dataItem.URI = uri;


			return dataItem;
		}
	}
}
