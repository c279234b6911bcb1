/*
 * Runs debug commands: two open dialogs on fixed sample files, and two render preview thumbnails
 * to PNG files. Each thumbnail path builds ItemData objects, such as a background picture plus a
 * text or theme item. It renders them with StillPreview.CreatePicture, converts the picture to a
 * BitmapSource and saves it, then disposes the picture and item data. Theme thumbnails walk every
 * theme from ThemeManager and every item in it. They write a theme.png from a theme's first
 * background item, when it has one, and one PNG per background, subtitle or overlay item.
 */
using MovieStudio.Classes;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Dialogs;
using MovieStudio.Interop;
using MovieStudio.Interop.StillPreview;
using MovieStudio.Interop.ThemeXml;
using MovieStudio.Interop.Video;
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ItemData = MovieStudio.Interop.ItemData;

namespace MovieStudio
{
    class DebugTools
    {
        /// <summary>
        /// The massive-clicks command and any unlisted command do nothing.
        /// </summary>
        internal static void HandleMainCommand(Classes.MainCommands command)
        {
            switch (command)
            {
                case MainCommands.Debug_CreateThemeThumbnails:
                    createThemeThumbnails();
                    break;
                case MainCommands.Debug_CreateTextThumbnails:
                    createTextThumbnails();
                    break;
                case MainCommands.Debug_TestKenBurnsDialog:
                    showKenBurnsDialog();
                    break;
                case MainCommands.Debug_TestMultipleCuttingDialog:
                    showMultipleCuttingsDialog();
                    break;
                case MainCommands.Debug_TestMassiveClicksToPreview:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Builds a video item from a fixed local file and shows the multiple-cutting dialog
        /// modally; the item is disposed once that call returns.
        /// </summary>
        private static void showMultipleCuttingsDialog()
        {
            Interop.ItemData.VideoItemData data = new Interop.ItemData.VideoItemData();
            data.Init(new Peru.Uri("file:///c:/temp/video/Jan Hammer - Crockett_s Theme (2004) - Copy.mp4"), 210);

            ItemMultipleCuttingDialog dlg = new ItemMultipleCuttingDialog("");
            dlg.Owner = MainWindow.Instance;
            dlg.HandleShowModal(data, null);

            data.Dispose();
            data = null;
        }

        /// <summary>
        /// Same pattern for the Ken Burns dialog, using a picture item with a duration of 5 that is
        /// disposed after the dialog call returns.
        /// </summary>
        private static void showKenBurnsDialog()
        {
            Interop.ItemData.PictureItemData data = new Interop.ItemData.PictureItemData();
            data.URI = new Peru.Uri("file:///c:/temp/bla.jpg");
            data.Duration = 5;

            KenBurnsDialog dlg = new KenBurnsDialog();
            dlg.executeDialog(null, data, false);

            data.Dispose();
            data = null;
        }

        /// <summary>
        /// Fixed background images placed behind the theme subtitle thumbnails and the text overlay
        /// thumbnails.
        /// </summary>
        private static readonly string g_sPreviewBackgroundURI169 = @"file:///C:/Development/own/trunk-cs/MovieStudio/MovieStudio/Resources/thumb_fx_preview_transparent_169.png";
        private static readonly string g_sPreviewBackgroundURIText = @"file:///C:/Development/own/trunk-cs/MovieStudio/MovieStudio/Resources/thumb_fx_preview_surfers_textbackground.png";
        /// <summary>
        /// Renders one icon per OverlayType value: a background picture plus a sample text item
        /// styled by that type's font settings, saved as textoverlayicon_&lt;type&gt;.png in a
        /// fixed temp folder.
        /// </summary>
        private static void createTextThumbnails()
        {
            foreach (OverlayPreviewItem.OverlayType type in System.Enum.GetValues(typeof(OverlayPreviewItem.OverlayType)))
            {
                ItemData.PictureItemData background = new ItemData.PictureItemData();
                background.StartTime = 0;
                background.Duration = 10;
                background.URI = new Peru.Uri(g_sPreviewBackgroundURIText);

                TextItem dummyItem = new TextItem("Lorem ipsum", 10);
                ItemData.TextItemData text = dummyItem.Data;
                string sFontFamily;
                double dFontSize;
                System.Windows.Media.Color color;
                utils.OverlayTypeToFontSettings(type, out sFontFamily, out dFontSize, out color);
                text.FontColor = MovieStudioColorUtils.FromSystemColor(color);
                // The font size is truncated to an int; for example, 13.7 becomes 13.
                text.FontSize = (int)dFontSize;
                text.FontFamily = sFontFamily;

                // The using block disposes the rendered picture, while the two item data objects
                // are disposed separately after the bitmap has been saved.
                using (VideoPicture thumb = StillPreview.CreatePicture(new ItemData.ItemData[2] { background, text }, 5, 256, 256, true))
                {
                    if (thumb == null)
                        throw new System.Exception("could not create thumbnail for textitem");

                    string sPath = @"c:\temp\";
                    string sName = @"textoverlayicon_" + type.ToString() + @".png";
                    BitmapSource source = thumb.CreateBitmapSource();
                    utils.saveImageToFile(source, sPath + sName);
                }

                text.Dispose();
                text = null;

                background.Dispose();
                background = null;
            }
        }

        private static void createThemeThumbnails()
        {
            ThemeManager manager = ThemeManager.Get(
                Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_ThemesPrimary),
                Moviestudio.Instance.GetThemeOrEffectURI(Moviestudio.ThemesUriType.MS_TUT_EffectsPrimary));

            manager.ClearCache();

            // bHandled limits theme.png to the first background item of each theme; that same item
            // also gets its own thumbnail, with text, from the switch below.
            foreach (ThemeXml theme in manager)
            {
                bool bHandled = false;
                foreach (ThemeItem item in theme)
                {
                    // Forces a full collection and waits for pending finalizers before each item,
                    // so objects left from the previous render are finalized before the next one
                    // starts.
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();

                    if (!bHandled && item.ThemeType == ThemeItem.ThemeTypeEnum.tt_background)
                    {
                        bHandled = true;
                        BitmapSource source = createBitmapFromThemeBackground(item, false);
                        // theme.png goes into the folder that holds the theme item and is rendered
                        // with an empty text.
                        Peru.Uri uri = new Peru.Uri(item.ThemeItemURI.ParentFolderURI, new Peru.Uri("theme.png"));
                        utils.saveImageToFile(source, Peru.Pathes.UriToNativePath(uri));
                    }

                    BitmapSource thumb = null;
                    // Items of any other type leave thumb null, so nothing is saved for them.
                    switch (item.ThemeType)
                    {
                        case ThemeItem.ThemeTypeEnum.tt_background:
                            thumb = createBitmapFromThemeBackground(item, true);
                            break;
                        case ThemeItem.ThemeTypeEnum.tt_subtitle:
                        case ThemeItem.ThemeTypeEnum.tt_overlay:
                            thumb = createBitmapFromThemeSubtitle(item);
                            break;
                    }

                    if (thumb != null)
                        utils.saveImageToFile(thumb, getPathForThemeItem(item));
                }
            }
        }
        /// <summary>
        /// Names the PNG after the URI fragment inside the item's parent folder; a fragment value
        /// of name gives name.png.
        /// </summary>
        private static string getPathForThemeItem(ThemeItem item)
        {
            Peru.Uri uri = item.ThemeItemURI;
            string name = uri.Fragment;
            return Peru.Pathes.UriToNativePath(new Peru.Uri(uri.ParentFolderURI, new Peru.Uri(name + ".png")));
        }

        /// <summary>
        /// When the item has a text layer, a subtitle with sample text is built in that layer's
        /// font, name, size and colour; otherwise a plain subtitle item is used. Either one is
        /// layered over the fixed background.
        /// </summary>
        private static BitmapSource createBitmapFromThemeSubtitle(ThemeItem item)
        {
            ItemData.PictureItemData background = new ItemData.PictureItemData();
            background.StartTime = 0;
            background.Duration = 10;
            background.URI = new Peru.Uri(g_sPreviewBackgroundURI169);

            ItemData.ItemData[] datas = null;
            ThemeTextLayer textLayer = getTextLayerForItem(item);
            if (textLayer != null)
            {
                ItemData.ThemeItemDataSubtitleWithText text = new ItemData.ThemeItemDataSubtitleWithText();
                text.Text = "Lorem ipsum dolor sit amet";
                text.FontName = textLayer.FontName;
                text.FontSize = textLayer.FontSize;
                text.FontColor = textLayer.FontColor;
                text.URI = item.ThemeItemURI;
                text.StartTime = 0;
                text.Duration = 10;

                datas = new ItemData.ItemData[2] { background, text };
            }
            else
            {
                ItemData.ThemeItemDataSubtitle subTitle = new ItemData.ThemeItemDataSubtitle();
                subTitle.URI = item.ThemeItemURI;
                subTitle.StartTime = 0;
                subTitle.Duration = 10;

                datas = new ItemData.ItemData[2] { background, subTitle };
            }

            // The BitmapSource is created before the picture and item data are disposed, and it is
            // what the caller saves.
            VideoPicture thumb = StillPreview.CreatePicture(datas, 5, 256, 144, true);

            if (thumb == null)
                throw new System.Exception("could not create thumbnail for theme");

            BitmapSource source = thumb.CreateBitmapSource();
            thumb.Dispose();

            foreach (ItemData.ItemData data in datas)
                data.Dispose();

            datas = null;
            return source;
        }
        /// <summary>
        /// Renders the background item on its own. bWithText chooses sample text (true, for the
        /// per-item thumbnail) or an empty string (false, for theme.png). The item is expected to
        /// contain a text layer, because its font settings are copied unconditionally.
        /// </summary>
        private static BitmapSource createBitmapFromThemeBackground(ThemeItem item, bool bWithText)
        {
            ItemData.ThemeItemDataBackgroundWithText data = new ItemData.ThemeItemDataBackgroundWithText();
            if (bWithText)
                data.Text = "Lorem ipsum dolor sit amet";
            else
                data.Text = "";

            ThemeTextLayer textLayer = getTextLayerForItem(item);
            data.FontName = textLayer.FontName;
            data.FontSize = textLayer.FontSize;
            data.FontColor = textLayer.FontColor;

            data.URI = item.ThemeItemURI;
            data.StartTime = 0;
            data.Duration = 10;

            VideoPicture thumb = StillPreview.CreatePicture(new ItemData.ItemData[1] { data }, 5, 256, 144, true);

            if (thumb == null)
                throw new System.Exception("could not create thumbnail for theme");

            BitmapSource source = thumb.CreateBitmapSource();

            thumb.Dispose();
            data.Dispose();

            return source;
        }

        /// <summary>
        /// Returns the first ThemeTextLayer among the item's layers, or null when none is a text
        /// layer; the subtitle path uses null to choose the plain subtitle item.
        /// </summary>
        private static ThemeTextLayer getTextLayerForItem(ThemeItem item)
        {
            foreach (ThemeLayer layer in item)
            {
                if (layer is ThemeTextLayer)
                    return ((ThemeTextLayer)layer);
            }
            return null;
        }
    }
}
