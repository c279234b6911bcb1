/*
 * Builds theme item data, either a subtitle or a background, from a theme definition. Each factory
 * scans the theme's layers for the first text layer. If one exists, it returns the with-text
 * variant, seeded with localized placeholder text and that layer's font name, color and size;
 * otherwise it returns the plain variant. Both then reset the reference id and start time, take
 * the theme's default duration and store the theme URI relative to the application's theme base
 * URI.
 */
using MovieStudio.Interop.ItemData;
using Ash_Lang2.Interop;

namespace MovieStudio.TimelineControls.Classes
{
	public class ItemDataFactory
    {
        public static ThemeItemDataSubtitle CreateThemeItemDataSubtitleFromTheme(MovieStudio.Interop.ThemeXml.ThemeItem themeItem)
        {
            ThemeItemDataSubtitle ret = new ThemeItemDataSubtitle();
            // Null and non-text layers are skipped, and the loop stops at the first text layer, so
            // later text layers never affect the fonts.
            for (int i = 0; i < themeItem.ThemeLayerCount; ++i)
            {
                MovieStudio.Interop.ThemeXml.ThemeLayer layer = themeItem.GetThemeLayer(i);
                if (layer != null)
                {
                    MovieStudio.Interop.ThemeXml.ThemeTextLayer textLayer = layer as MovieStudio.Interop.ThemeXml.ThemeTextLayer;
                    if (textLayer != null)
                    {
                        ret = new ThemeItemDataSubtitleWithText()
                            {
                                Text = Lang._("MovieStudio.ThemeItemDataSubtitleWithText.Defaulttext", "Please enter your text"),
                                FontName = textLayer.FontName,
                                FontColor = textLayer.FontColor,
                                FontSize = textLayer.FontSize
                            };
                        break;
                    }
                }
            }
            // Reference id -1 and start time 0 give a fresh item that has not yet been placed.
            ret.ReferenceId = -1;
            ret.StartTime = 0;
            ret.Duration = themeItem.DefaultDuration;
            Peru.Uri themeItemUri = themeItem.ThemeItemURI;
            // The URI is made relative to the theme base URI before it is stored, so the item data
            // refers to the theme by a path relative to that base.
            themeItemUri.MakeRelative(Interop.Moviestudio.Instance.ThemeBaseURI);
            ret.URI = themeItemUri;
            return ret;
        }

        public static ThemeItemDataBackground CreateThemeItemDataBackgroundFromTheme(MovieStudio.Interop.ThemeXml.ThemeItem themeItem)
        {
            ThemeItemDataBackground ret = new ThemeItemDataBackground();
            for (int i = 0; i < themeItem.ThemeLayerCount; ++i)
            {
                MovieStudio.Interop.ThemeXml.ThemeLayer layer = themeItem.GetThemeLayer(i);
                if (layer != null)
                {
                    MovieStudio.Interop.ThemeXml.ThemeTextLayer textLayer = layer as MovieStudio.Interop.ThemeXml.ThemeTextLayer;
                    if (textLayer != null)
                    {
                        // Same scan as the subtitle factory, except that the default placeholder
                        // text spans two lines.
                        ret = new ThemeItemDataBackgroundWithText()
                        {
                            Text = Lang._("MovieStudio.ThemeItemDataBackgroundWithText.Defaulttext", "Please enter your\nmultiline text"),
                            FontName = textLayer.FontName,
                            FontColor = textLayer.FontColor,
                            FontSize = textLayer.FontSize
                        };
                        break;
                    }
                }
            }
            ret.ReferenceId = -1;
            ret.StartTime = 0;
            ret.Duration = themeItem.DefaultDuration;
            Peru.Uri themeItemUri = themeItem.ThemeItemURI;
            themeItemUri.MakeRelative(Interop.Moviestudio.Instance.ThemeBaseURI);
            ret.URI = themeItemUri;
            return ret;
        }
	}
}
