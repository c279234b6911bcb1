/*
 * Runs developer commands chosen by MainCommands value. HandleMainCommand sends each command to a
 * static helper. Most helpers build short lists of item data, render one frame with
 * StillPreview.CreatePicture, and save the result as PNG thumbnails for text overlays or theme
 * items. Another helper opens the Ken Burns dialog on a fixed picture.
 */
using System;
using MovieStudio.Interop;
using MovieStudio.Classes.AccordionItems;
using System.Windows.Media.Imaging;
using MovieStudio.Interop.StillPreview;
using Peru;
using MovieStudio.Interop.ThemeXml;
using MovieStudio.Interop.ItemData;
using System.Windows.Media;
using MovieStudio.Classes;
using System.Windows;
using MovieStudio.Dialogs;
using MovieStudio.Interop.Video;
using Uri = Peru.Uri;




namespace MovieStudio
{
    class DebugTools
    {
        private static readonly String g_sPreviewBackgroundURI169 = "file:///C:/Development/own/trunk-cs/MovieStudio/MovieStudio/Resources/thumb_fx_preview_sea_169.png";
        private static readonly String g_sPreviewBackgroundURIText = "file:///C:/Development/own/trunk-cs/MovieStudio/MovieStudio/Resources/thumb_fx_preview_surfers_textbackground.png";

        /// <summary>
        /// Debug_TestMassiveClicksToPreview is accepted but runs nothing here, and values not
        /// listed are ignored.
        /// </summary>
        internal static void HandleMainCommand(MovieStudio.Classes.MainCommands command)
        {
            switch (command)
            {
                case MovieStudio.Classes.MainCommands.Debug_CreateThemeThumbnails:
                    createThemeThumbnails();
                    break;
                case MovieStudio.Classes.MainCommands.Debug_CreateTextThumbnails:
                    createTextThumbnails();
                    break;
                case MovieStudio.Classes.MainCommands.Debug_TestKenBurnsDialog:
                    showKenBurnsDialog();
                    break;
                case MovieStudio.Classes.MainCommands.Debug_TestMassiveClicksToPreview:
                    break;
            }
        }

        /// <summary>
        /// Builds a five-second picture item and opens the Ken Burns dialog on it without an owner,
        /// then disposes the item.
        /// </summary>
        private static void showKenBurnsDialog()
        {
            PictureItemData pid = new PictureItemData();
            pid.URI = new Uri("file:///c:/temp/bla.jpg");
            pid.Duration = 5;

            KenBurnsDialog dlg = new KenBurnsDialog();

            dlg.executeDialog(null, pid, false);

            pid.Dispose();
            pid = null;
        }

        /// <summary>
        /// For each overlay type, renders sample text over a fixed picture background and saves it
        /// as textoverlayicon_&lt;type&gt;.png in the temp folder. The frame is taken at time 5 of
        /// a 10-second item and is 256 by 256.
        /// </summary>
        private static void createTextThumbnails()
        {
            String sFontFamily;
            double dFontSize;
            System.Windows.Media.Color fontColor;

            foreach(OverlayPreviewItem.OverlayType type in Enum.GetValues(typeof(OverlayPreviewItem.OverlayType)))
            {
                MovieStudio.Classes.utils.OverlayTypeToFontSettings(type, out sFontFamily, out dFontSize, out fontColor);


                

                PictureItemData pid = new PictureItemData();
                pid.StartTime = 0;
                pid.Duration = 10;
                pid.URI = new Uri(g_sPreviewBackgroundURIText);

                //TextItem
                TextItemData tid = new TextItem("Lorem ipsum", 10).Data;
                tid.FontColor = Classes.MovieStudioColorUtils.FromSystemColor( fontColor);
                // The font size is truncated to an int, so a size of 24.7 becomes 24.
                tid.FontSize = (int) dFontSize;
                tid.FontFamily = sFontFamily;

                ItemData[] dataList = new ItemData[] { pid, tid};


                VideoPicture vp = StillPreview.CreatePicture(dataList, 5, 256, 256);

                try
                {
                    if (null == vp)
                    {
                        throw new Exception("could not create thumbnail for textitem");
                    }

                    String sFilename = "textoverlayicon_" + type.ToString() + ".png";
                    utils.saveImageToFile(vp.CreateBitmapSource(), @"c:\temp\" + sFilename);
                }
                finally
                {
                    // The rendered picture is disposed even when saving fails. The item data is
                    // disposed after the try block.
                    if (null != vp)
                        vp.Dispose();
                }
                tid.Dispose();
                tid = null;

                pid.Dispose();
                pid = null;

                dataList = null;

            }
        }

        /// <summary>
        /// Clears the theme cache so the themes are read again, then renders each item of each
        /// theme. The first non-subtitle item of a theme also gives a text-free theme.png in its
        /// folder.
        /// </summary>
        private static void createThemeThumbnails()
        {
            ThemeManager themeManager = ThemeManager.Get(Moviestudio.Instance.ThemeBaseURI);
            themeManager.ClearCache();
            foreach (ThemeXml themeXml in themeManager)
            {

                bool bBackgroundCreated = false;
                foreach (ThemeItem themeItem in themeXml)
                {
                    // A full collection with finalizers runs before each render, so objects left
                    // from the previous item are finalized first.
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();

                    if (false == bBackgroundCreated && themeItem.ThemeType == ThemeItem.ThemeTypeEnum.THEMETYPE_NONSUBTITLE)
                    {
                        bBackgroundCreated = true;
                        //only one background-theme-png
                        BitmapSource background = createBitmapFromThemeBackground(themeItem, false);
                        Uri pngURI = new Uri(themeItem.ThemeItemURI.ParentFolderURI, new Uri("theme.png"));
                        utils.saveImageToFile(background, Pathes.UriToNativePath(pngURI));
                    }

                    BitmapSource bs = null;
                    switch (themeItem.ThemeType)
                    {
                        case ThemeItem.ThemeTypeEnum.THEMETYPE_NONSUBTITLE:
                            bs = createBitmapFromThemeBackground(themeItem, true);
                            break;
                        case ThemeItem.ThemeTypeEnum.THEMETYPE_SUBTITLE:
                            bs = createBitmapFromThemeSubtitle(themeItem);
                            break;
                    }

                    if (null != bs)
                    {
                        utils.saveImageToFile(bs, getPathForThemeItem(themeItem));
                    }
                }
            }
        }

        /// <summary>
        /// The PNG goes next to the theme file and is named after the item Uri's fragment, so a
        /// fragment of intro gives intro.png.
        /// </summary>
        private static String getPathForThemeItem(ThemeItem item)
        {
            Uri themeItemURI = item.ThemeItemURI;
            String sFileName = themeItemURI.Fragment;
            Uri pngURI = new Uri(themeItemURI.ParentFolderURI, new Uri(sFileName + ".png"));

            return Pathes.UriToNativePath(pngURI);
        }

        /// <summary>
        /// Renders a subtitle item over a 16:9 sample background, at 256 by 144 and at time 5. When
        /// the item has a text layer, its font settings are used with sample text. Throws if no
        /// picture is produced, and disposes all item data after the bitmap is made.
        /// </summary>
        private static BitmapSource createBitmapFromThemeSubtitle(ThemeItem item)
        {
            PictureItemData background = new PictureItemData();
            background.StartTime = 0;
            background.Duration = 10;
            background.URI = new Uri(g_sPreviewBackgroundURI169);

            ItemData[] dataList = null;

            ThemeTextLayer themeTextLayer = getTextLayerForItem(item);
            if (null != themeTextLayer)
            {
                ThemeItemDataSubtitleWithText tid = new ThemeItemDataSubtitleWithText();
                tid.Text = "Lorem ipsum dolor sit amet";
                tid.FontName = themeTextLayer.FontName;
                tid.FontSize = themeTextLayer.FontSize;
                tid.FontColor = themeTextLayer.FontColor;

                tid.URI = item.ThemeItemURI;
                tid.StartTime = 0;
                tid.Duration = 10;

                dataList = new ItemData[] { background, tid };
            }
            else
            {
                ThemeItemDataSubtitle tid = new ThemeItemDataSubtitle();
                tid.URI = item.ThemeItemURI;
                tid.StartTime = 0;
                tid.Duration = 10;

                dataList = new ItemData[] { background, tid };
            }

            VideoPicture vp = StillPreview.CreatePicture(dataList, 5, 256, 144);
            if (null == vp)
            {
                throw new Exception("could not create thumbnail for theme");
            }
            BitmapSource bs = vp.CreateBitmapSource();

            vp.Dispose();
            foreach (ItemData item2 in dataList)
            {
                item2.Dispose();
            }
            dataList = null;

            return bs;
        }

        /// <summary>
        /// Renders a background item alone at 256 by 144, with long sample text or an empty string.
        /// Its font settings are read straight from the item's text layer, so the item needs one.
        /// </summary>
        private static BitmapSource createBitmapFromThemeBackground(ThemeItem item, bool bWithText)
        {
            ThemeItemDataBackgroundWithText bid = new ThemeItemDataBackgroundWithText();

            if (bWithText)
            {
                bid.Text = "Lorem ipsum dolor sit amet,\n consetetur sadipscing elitr,\n sed diam nonumy eirmod tempor invidunt\n ut labore et dolore magna\n aliquyam erat, sed diam voluptua.\nLorem ipsum dolor sit amet,\n consetetur sadipscing elitr,\n sed diam nonumy eirmod tempor invidunt\n ut labore et dolore magna\n aliquyam erat, sed diam voluptua."; ;
            }
            else
            {
                bid.Text = "";
            }
            ThemeTextLayer themeTextLayer = getTextLayerForItem(item);
            bid.FontName = themeTextLayer.FontName;
            bid.FontSize = themeTextLayer.FontSize;
            bid.FontColor = themeTextLayer.FontColor;

            bid.URI = item.ThemeItemURI;
            bid.StartTime = 0;
            bid.Duration = 10;

            ItemData[] dataList = new ItemData[] { bid };
            VideoPicture vp = StillPreview.CreatePicture(dataList,
                5, 256,
                144);
            if (null == vp)
            {
                throw new Exception("could not create thumbnail for theme");
            }
            BitmapSource bs = vp.CreateBitmapSource();
            vp.Dispose();
            bid.Dispose();
            dataList = null;

            return bs;
        }

        /// <summary>
        /// Returns the first text layer in the item's layer order, or null when the item has none.
        /// </summary>
        private static ThemeTextLayer getTextLayerForItem(ThemeItem item)
        {
            foreach (ThemeLayer themelayer in item)
            {
                if (themelayer is ThemeTextLayer)
                {
                    return (ThemeTextLayer)themelayer;
                }
            }
            return null;
        }
    }
}
