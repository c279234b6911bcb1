/*
 * Static helpers shared across the editor's WPF user interface, grouped only by convenience. They
 * turn Peru URIs, byte counts, times, codec and enum values into display strings, most of them
 * through Lang._ so the text can be translated. They load images into frozen WPF bitmaps from
 * embedded resources or, through FreeImage, from disk. Other helpers walk ordered ItemData
 * timelines, derive export settings from preview items, and filter keys in time-edit text boxes.
 * The only shared state is the resource image cache and the lock that serializes FreeImage loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Xceed.Wpf.Toolkit;
using MovieStudio.Interop.ItemData;
using FreeImageAPI;
using MovieStudio.TimelinePanel;
using MovieStudio.Interop;
using MovieStudio.Controls;
using MovieStudio.Classes.AccordionItems;
using Ash_Lang2.Interop;
using Peru.FileSystems;
using Peru;
using Uri = Peru.Uri;

namespace MovieStudio.Classes
{
    /// <summary>
    /// Stateless apart from the two static fields below, so its helpers can be called from anywhere
    /// without setup; EqualizerPresetToString is the one member that needs an instance.
    /// </summary>
    public class utils
    {
        /// <summary>
        /// Cache of resource images keyed by the lower-cased resource name, filled by
        /// getImageSourceFromResourceFile and used as that method's lock object; entries are never
        /// removed here.
        /// </summary>
        private static Dictionary<string,BitmapSource> m_mapImageSources = new Dictionary<string,BitmapSource>();
        /// <summary>
        /// Lock taken around every FreeImage load in LoadImageWithFreeImage.
        /// </summary>
        private static object m_FreeImageLock = new object();

        /// <summary>
        /// Returns "" for a null or empty URI, otherwise the native file path when Pathes can
        /// produce a non-empty one; on a conversion exception or an empty path it falls back to the
        /// URI's own string form.
        /// </summary>
        public static string PeruUriToString( Uri uri )
        {
            if( uri == null || uri.IsEmpty )
                return "";
            string v = uri.ToString();
            try
            {
                string p = Pathes.UriToNativePath(uri);
                if( !String.IsNullOrEmpty(p) )
                    v = p;
            }
            catch (Exception)
            {
            }

            return v;
        }

        /// <summary>
        /// Puts translated captions on the four header texts of an Xceed ColorPicker; call it on
        /// each picker after creation, since the control's built-in captions are not translated.
        /// </summary>
        public static void SetColorPickerTexts(ColorPicker picker)
        {
            picker.StandardColorsHeader = Lang._("MovieStudio.ColorPicker.StandardColorsHeader", "Standard colors");
            picker.AvailableColorsHeader = Lang._("MovieStudio.ColorPicker.AvailableColorsHeader", "Available colors");
            picker.StandardButtonHeader = Lang._("MovieStudio.ColorPicker.StandardButtonHeader", "Standard");
            picker.AdvancedButtonHeader = Lang._("MovieStudio.ColorPicker.AdvancedButtonHeader ", "Advanced");
        }

        /// <summary>
        /// Turns a path string into a Peru URI: forward slashes become backslashes, and a folder
        /// path gets a trailing backslash, so "media/clips" with bIsFolder becomes "media\clips\"
        /// before conversion. Null or empty input gives null.
        /// </summary>
        public static Uri getRelativePeruUriFromString(string sPath, bool bIsFolder)
        {
            if (String.IsNullOrEmpty(sPath))
                return null;

            string p = sPath.Replace("/", "\\");
            if (bIsFolder && !p.EndsWith("\\"))
                p = p + "\\";
            return Pathes.NativePathToUri(p);
        }

        /// <summary>
        /// Parses a folder URI string and decides whether to keep it or fall back to defaultUri.
        /// Blank input, an empty parse result, a non-file scheme when only file URIs are wanted, or
        /// a folder that does not exist when bCheckFolderExists is set all return defaultUri.
        /// </summary>
        public static Uri ConvertStringToFolderUri(string sFolderUriString, Uri defaultUri, bool bCheckFolderExists, bool bReturnFileSchemeUrisOnly, bool bTryEnsureFileSchemeUri = true)
        {
            if (!String.IsNullOrWhiteSpace(sFolderUriString))
            {
                // Check for valid folder
                Uri tmpUri = new Uri(sFolderUriString);
                if ((tmpUri == null) || (tmpUri.IsEmpty))
                    return defaultUri;

                // Only non-file schemes need the extra handling; a file URI goes straight to the
                // optional existence check.
                if (!tmpUri.Scheme.Equals("file"))
                {
                    if (bTryEnsureFileSchemeUri)
                    {
                        // make URI into a local URI so that we can write files to the folder
                        using (FileSystemWin32 fs = new FileSystemWin32())
                        {
                            // The Win32 file system object is disposed once the conversion is
                            // done; if it gives no usable local URI, tmpUri keeps its original
                            // scheme and the check below decides.
                            Uri local = fs.ToFileUri(tmpUri);
                            if ((local != null) && (!local.IsEmpty))
                            {
                                tmpUri = local;
                            }
                        }
                        if (bReturnFileSchemeUrisOnly && !tmpUri.Scheme.Equals("file"))
                            return defaultUri;
                    }
                    else
                    {
                        if (bReturnFileSchemeUrisOnly)
                            return defaultUri;
                    }
                }

                // Without bCheckFolderExists the URI is returned even if the folder is missing.
                if (!bCheckFolderExists || Peru.System.FolderExists(tmpUri))
                {
                    return tmpUri;
                }
            }
            return defaultUri;
        }

        /// <summary>
        /// Reads or writes the exit action of the running AshApplication. When the current WPF
        /// application is not an AshApplication, reading yields the value -1 cast to ExitOptions
        /// and writing does nothing, so callers should compare against -1 before using the result.
        /// </summary>
        public static Common.AshApplication.ExitOptions ApplicationOnExitAction
        {
            get
            {
                Common.AshApplication app = Application.Current as Common.AshApplication;
                if (app != null)
                    return app.OnExitAction;

                return (Common.AshApplication.ExitOptions)(-1);
            }

            set
            {
                Common.AshApplication app = Application.Current as Common.AshApplication;
                if (app != null)
                    app.OnExitAction = value;
            }
        }

        /// <summary>
        /// Negative sizes give an empty string; anything else is formatted by bytesToString.
        /// </summary>
        public static string signedBytesToString(long bytes)
        {
            if (bytes < 0)
                return "";

            UInt64 nUnsignedBytes = (UInt64)(bytes);
            return bytesToString(nUnsignedBytes);
        }

        /// <summary>
        /// Divides by 1024 up to three times, changing unit only while the value is strictly above
        /// 1024, with integer division throughout. 1024 stays "1024 B", 1536 gives "1 KB", 2048
        /// gives "2 KB", and 5 TB shows as "5120 GB" because GB is the largest unit.
        /// </summary>
        public static string bytesToString(UInt64 bytes)
        {
            string sLabel = "B";
            UInt64 nVal = bytes;
            if (nVal > 1024)
            {
                nVal /= 1024;
                sLabel = "KB";
            }
            if (nVal > 1024)
            {
                nVal /= 1024;
                sLabel = "MB";
            }
            if (nVal > 1024)
            {
                nVal /= 1024;
                sLabel = "GB";
            }

            string sResult = nVal.ToString();
            sResult += " " + sLabel;
            return sResult;
        }


        /// <summary>
        /// True means the codec may be used. It is false only when the Dolby feature is enabled,
        /// the registration is not a full version, and the codec is Dolby Digital.
        /// </summary>
        public static bool checkForDolbyInTrial(Amf2_Mediainfo.Interop.Stream.CodecIDs audioCodecID)
        {
            if (!Moviestudio.Instance.GetFeatures().DolbyEnabled) // Dolby no available assume true
                return true;

            if( Ash_Inet.AshInetManager.RegistrationManagerIsFullVersion() )
                return true;

            return ( audioCodecID != Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_DolbyDigital );
        }

        /// <summary>
        /// Same rule as checkForDolbyInTrial, applied to a file. Only the first audio stream is
        /// inspected. Files the main window does not guess to be video or audio, files with no
        /// audio stream, null media info and any exception all count as allowed.
        /// </summary>
        public static bool checkUriForDolbyInTrial(Uri uri)
        {
            if (!Moviestudio.Instance.GetFeatures().DolbyEnabled) // Dolby no available assume true
                return true;

            if (Ash_Inet.AshInetManager.RegistrationManagerIsFullVersion())
                return true;
            
            try
            {
                MainWindow mw = MainWindow.Instance;
                if (!mw.GuessCanHandleFile(uri, Filetypes.ft_video, Filetypes.ft_audio))
                    return true;

                // The media file and audio stream wrappers are disposed by their using blocks even
                // when the return happens inside them.
                using( Amf2_Mediainfo.Interop.MediaFile mFile = MediaInfoManager.GetMediaFileInfo(uri))
                {
                    if (mFile != null)
                    {
                        if (mFile.AudioStreamCount > 0)
                        {
                            using (Amf2_Mediainfo.Interop.AudioStream aStream = mFile.GetAudioStream(0))
                            {
                                return (aStream.CodecID != Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_DolbyDigital);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
 
            return true; 
        }

        

        /// <summary>
        /// Derives export DisplaySettings from the preview items: a frame rate snapped to one of
        /// the standard values, the largest target width and height, a 16:9 or 4:3 choice, and an
        /// audio channel count. datas must not be null, while audioDatas and single entries in
        /// either array may be null.
        /// </summary>
        public static DisplaySettings GetOptimalSettings(VideoPreviewItem[] datas, AudioPreviewItem[] audioDatas)
        {
            double fCummulatedAspect = 0.0;
            double fCummulatedFramerate = 0.0;
            int nTotalItemCount = 0;
            int nMaxTargetWidth = 0;
            int nMaxTargetHeight = 0;

            // Int32.MinValue marks "no channel count seen", which happens when multichannel
            // encoding is disabled or there are no items; it turns into stereo further down.
            int nMaxAudioChannelCount = Int32.MinValue;

            // scan all...
            if (audioDatas != null)
            {
                for (int i = 0; i < audioDatas.Length; i++)
                {
                    AudioPreviewItem api = audioDatas[i];
                    if (api != null)
                    {
                        if (Moviestudio.Instance.GetFeatures().EnableMultiChannelEncoding)
                        {
                            // use 5.1 max... 
                            nMaxAudioChannelCount = Math.Min(6, Math.Max(nMaxAudioChannelCount, api.AudioChannelCount));
                        }
                    }
                }
            }

            for (int i = 0; i < datas.Length; i++)
            {
                VideoPreviewItem item = datas[i];
                if (item != null)
                {
                    // Width and height cancel in the next line, so each item adds just
                    // PixelAspectNum / PixelAspectDen to the sum. For a 1920x1080 item with 1:1
                    // pixels, fAspect is 0.5625 and the item adds 1.0.
                    double fAspect = (double)(item.PixelAspectNum * item.Height) / (double)(item.PixelAspectDen * item.Width) ;
                    fCummulatedAspect += (item.Width * fAspect) / item.Height;
                    fCummulatedFramerate += ((double)item.FrameRateNum / (double)item.FrameRateDen);
                    // The target width is Width * fAspect rounded down to an even number by
                    // clearing the lowest bit; for the 1920x1080 square-pixel item that is 1080.
                    nMaxTargetWidth = Math.Max(nMaxTargetWidth, ((int)(item.Width * fAspect)) & 0x7FFFFFFE);
                    nMaxTargetHeight = Math.Max(nMaxTargetHeight, item.Height);

                    // Video items add their own channel counts to the same capped maximum as the
                    // audio items.
                    if (Moviestudio.Instance.GetFeatures().EnableMultiChannelEncoding)
                    {
                        // use 5.1 max... 
                        nMaxAudioChannelCount = Math.Min(6, Math.Max(nMaxAudioChannelCount, item.AudioChannelCount));
                    }
                    nTotalItemCount++;
                }
            }

            // The channel count is normalised to 2 when none was seen, and any count above stereo
            // becomes 6. A maximum of 4 therefore becomes 6, while 1 or 2 are kept as they are.
            if (nMaxAudioChannelCount == Int32.MinValue)
                nMaxAudioChannelCount = 2;

            if (nMaxAudioChannelCount > 6)
                nMaxAudioChannelCount = 6;

            if (nMaxAudioChannelCount > 2)
                nMaxAudioChannelCount = 6;


            // With no non-null video item the defaults are 1/25 per frame (PAL), 16:9 and
            // 1920x1080, plus the channel count found above.
            if (nTotalItemCount == 0)
                return new DisplaySettings()
                {
                    FrameRateNum = 1,
                    FrameRateDen = 25,
                    IsPal = true,
                    Is169 = true,

                    MaxVideoWidth = 1920,
                    MaxVideoHeight = 1080,

                    AudioChannelCount = (nMaxAudioChannelCount == Int32.MinValue) ? 2 : nMaxAudioChannelCount
                };

            fCummulatedAspect /= nTotalItemCount;
            fCummulatedFramerate /= nTotalItemCount;

            DisplaySettings s = new DisplaySettings();
            int nNum = 1, nDen = 25;
            // The averaged value of FrameRateNum / FrameRateDen is snapped to the nearest standard
            // entry with no tolerance, so nNum and nDen always come from that table.
            GetOptimalFramerate(fCummulatedFramerate, -1.0, out nNum, out nDen);
            s.FrameRateNum = nNum;
            s.FrameRateDen = nDen;
            s.MaxVideoHeight = nMaxTargetHeight;
            s.MaxVideoWidth = nMaxTargetWidth;
            // Picks 16:9 when the averaged value is closer to 16/9 than to 4/3; an average of
            // exactly 1.0 is closer to 4/3 and gives false.
            s.Is169 = Math.Abs(fCummulatedAspect - (16.0 / 9.0)) < Math.Abs(fCummulatedAspect - (4.0 / 3.0));

            s.AudioChannelCount = nMaxAudioChannelCount;

            // PAL is inferred only from the 1/25 entry of the frame rate table.
            s.IsPal = (s.FrameRateDen == 25);

            return s;
        }

        /// <summary>
        /// Finds the closest entry among the four per-frame durations 1001/24000, 1001/30000, 1/25
        /// and 1/24. A positive fMinDelta skips entries farther away than that; zero or negative
        /// means no limit. On a tie the earlier entry wins because the test is strict. If every
        /// entry is skipped, the outputs still hold entry 0 (1001/24000) and the return value is
        /// false. Example: 0.04 differs from the entries by about 0.0017, 0.0066, 0 and 0.0017, so
        /// 1/25 is chosen.
        /// </summary>
        public static bool GetOptimalFramerate(double fAverageTimePerFrame, double fMinDelta, out int nFrameRateNum, out int nFrameRateDen)
        {
            int[] nums = { 1001, 1001, 1, 1 };
            int[] dens = { 24000, 30000, 25, 24 };
            int nBestMatch = 0;
            double fError = 999999.0;
            bool bResults = false;
            for (int i = 0; i < nums.Length; i++)
            {
                double d = Math.Abs(fAverageTimePerFrame - ((double)(nums[i]) / (double)(dens[i])));
                if (fMinDelta > 0.0 && d > fMinDelta)
                    continue;

                if (d < fError)
                {
                    fError = d;
                    nBestMatch = i;
                    bResults = true;
                }
            }

            nFrameRateNum = nums[nBestMatch];
            nFrameRateDen = dens[nBestMatch];

            return bResults;
        }

        /// <summary>
        /// Encodes the bitmap as a single-frame PNG. FileMode.Create replaces any existing file at
        /// that path.
        /// </summary>
        internal static void saveImageToFile(BitmapSource image, string sImagePath)
        {
            PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
            pngBitmapEncoder.Frames.Add(BitmapFrame.Create(image));
            using (System.IO.FileStream fileStream = new System.IO.FileStream(sImagePath, System.IO.FileMode.Create))
            {
                pngBitmapEncoder.Save(fileStream);
            }
        }

        /// <summary>
        /// Loads an image from this assembly's embedded resources through a pack URI and caches it.
        /// The name is appended right after ";component", so it must start with "/" (for example
        /// "/Images/icon.png"). Lookups ignore case because the cache key is lower-cased.
        /// </summary>
        public static BitmapSource getImageSourceFromResourceFile(string sResourceName, bool bCatchExceptions = false)
        {
            // The whole lookup and load runs under the cache lock, so two threads asking for the
            // same new name cannot both add it, which would make Dictionary.Add throw.
            lock (m_mapImageSources)
            {
                string sFilename = sResourceName.ToLower();

                if (m_mapImageSources.ContainsKey(sFilename))
                    return m_mapImageSources[sFilename];

                try
                {
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    String assemblyName = System.Reflection.Assembly.GetExecutingAssembly().FullName;
                    img.UriSource = new System.Uri("pack://application:,,,/" + assemblyName + ";component" + sResourceName);
                    img.EndInit();
                    if (img.CanFreeze)
                    {
                        // Freezing makes the cached image read-only, so the same instance can be
                        // handed to callers on other threads.
                        img.Freeze();
                    }
                    m_mapImageSources.Add(sFilename, img);
                    return img;
                }
                catch (Exception e)
                {
                    // A failed load is not cached, so the next call tries again; it returns null
                    // only when the caller asked for exceptions to be caught.
                    if (bCatchExceptions)
                        return null;
                    throw e;
                }
            }
        }

        /// <summary>
        /// Convenience overload for callers that do not need the image's original size.
        /// </summary>
        public static BitmapSource LoadImageWithFreeImage(Uri uri, bool scaleImage = true)
        {
            int nUnused = 0, nUnused2 = 0;
            return LoadImageWithFreeImage(uri, scaleImage, ref nUnused, ref nUnused2);
        }

        /// <summary>
        /// Loads an image file with FreeImage and turns it into a frozen 96 dpi Bgra32
        /// WriteableBitmap. nRealWidth and nRealHeight receive the size before any scaling. With
        /// scaleImage the image is resized with bicubic filtering to the timeline item height,
        /// keeping the aspect ratio: an image twice that height is halved in both directions. Any
        /// failure is rethrown wrapped in an exception whose message is the URI string.
        /// </summary>
        public static BitmapSource LoadImageWithFreeImage(Uri uri, bool scaleImage, ref int nRealWidth, ref int nRealHeight)
        {
            //! FreeImage needs object creation locked, else it fails...
            lock (m_FreeImageLock)
            {
                BitmapSource result = null;
                try
                {
                     if (uri == null )
                         throw new Exception("LoadImageWithFreeImage - uri is null");

                     string sUri = Pathes.UriToNativePath(uri);

                     FreeImageBitmap bmp = new FreeImageBitmap(sUri);
                     if (bmp == null)
                         throw new Exception("LoadImageWithFreeImage - FreeImageBitmap is null");

                     using (bmp)
                     {
                         nRealWidth = bmp.Width;
                         nRealHeight = bmp.Height;

                         if (scaleImage)
                         {
                             // The scale factor is original height over target height, and the
                             // width is divided by the same factor so the proportions stay as they
                             // are.
                             double fScaleFactor = nRealHeight/(double)GlobalDefines.timeline_imageitem_height;
                             bmp.Rescale(new System.Drawing.Size((int)(bmp.Width / fScaleFactor), (int)(GlobalDefines.timeline_imageitem_height)), FREE_IMAGE_FILTER.FILTER_BICUBIC);
                         }


                         using (System.Drawing.Bitmap bitmap = bmp.ToBitmap())
                         {
                             // Locking the System.Drawing bitmap as 32bpp ARGB gives B, G, R, A
                             // bytes in memory, which is the same layout as WPF Bgra32, so the
                             // rows can be copied directly.
                             System.Drawing.Imaging.BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                             WriteableBitmap source = new WriteableBitmap(data.Width, data.Height, 96.0, 96.0, PixelFormats.Bgra32, null);
                             source.Lock();
                             // Copies all rows in one call; the buffer size is stride times
                             // height, and the WPF bitmap uses the same stride as the locked GDI+
                             // data.
                             source.WritePixels(new Int32Rect(0, 0, data.Width, data.Height), data.Scan0, data.Stride * data.Height, data.Stride, 0, 0);
                             source.Unlock();
                             // The GDI+ bits are unlocked only after WritePixels has copied them,
                             // because Scan0 points into that locked memory.
                             bitmap.UnlockBits(data);
                             data = null;
                             if (source.CanFreeze)
                                 source.Freeze();
                             result = source;
                         }
                     }
                }
                catch( Exception e)
                {
                    result = null;
                    if (uri != null)
                        throw new Exception(uri.ToString(), e);
                    else
                        throw new Exception("uri is null", e);
                }
                // Reached only on success, since the catch block always throws. The forced
                // collection runs while the lock is still held, so the next load waits until the
                // native FreeImage and GDI+ resources of this one have been finalized.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                return result;
            }
        }

        /// <summary>
        /// Makes a frozen copy with its own pixel buffer, keeping the size, dpi, pixel format and
        /// palette of the source. Null or zero-sized sources give null. If copying fails, the
        /// exception is logged as a warning and the original source is returned instead.
        /// </summary>
        public static BitmapSource createRealBitmapClone(BitmapSource source)
        {
            if (source == null || (source.PixelWidth < 0.01) || (source.PixelHeight < 0.01))
                return null;

            BitmapSource b = null;
            try
            {
                Int32Rect sourceRect = new Int32Rect(0, 0, source.PixelWidth, source.PixelHeight);
                
                WriteableBitmap bitmap = new WriteableBitmap(source.PixelWidth, source.PixelHeight, source.DpiX, source.DpiY, source.Format, source.Palette);
                bitmap.Lock();
                // The buffer size passed is the back buffer stride times the height, matching the
                // WriteableBitmap's own row layout.
                source.CopyPixels(sourceRect, bitmap.BackBuffer, bitmap.BackBufferStride * source.PixelHeight, bitmap.BackBufferStride);
                // Marks the whole area dirty before unlocking so WPF picks up the pixels written
                // directly into the back buffer.
                bitmap.AddDirtyRect(sourceRect);
                bitmap.Unlock();

                if (bitmap.CanFreeze)
                    bitmap.Freeze();

                b = bitmap;
            }
            catch (Exception e)
            {
                Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger().Warning("utils::createRealBitmapClone -> Exception:\n"+e.ToString());
                b = source;
            }
            return b;
        }

        /// <summary>
        /// Linear search by UniqueId that returns the index of the first match, or -1 when the list
        /// is null or no item matches.
        /// </summary>
        public static int IsItemInList(long nItemid, List<ItemData> Items)
        {
            if (Items == null)
                return -1;

            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].UniqueId == nItemid)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Builds a file name with the wanted extension and an optional " (n)" counter, adding a
        /// leading dot to the extension if it lacks one. For example ("clip.mp4","mp4",0) gives
        /// "clip.mp4", ("clip.mp4",".mp4",2) gives "clip (2).mp4", ("clip","mp4",0) gives
        /// "clip.mp4" and ("clip","mp4",3) gives "clip (3).mp4". The suffix test is case-sensitive,
        /// so "clip.MP4" with "mp4" gets ".mp4" appended.
        /// </summary>
        public static string GetFilename(string sInputFilename, string sWantedExtension, int nCounter)
        {
            if (!sWantedExtension.StartsWith("."))
                sWantedExtension = "." + sWantedExtension;

            // already correct file name?
            if (sInputFilename.EndsWith(sWantedExtension) && (nCounter == 0))
                return sInputFilename;

            if (sInputFilename.EndsWith(sWantedExtension))
            {
                string sResult = sInputFilename.Substring(0, sInputFilename.Length - sWantedExtension.Length);
                sResult += " (" + nCounter + ")" + sWantedExtension;
                return sResult;
            }


            if (nCounter == 0)
                return sInputFilename + sWantedExtension;

            return sInputFilename + " (" + nCounter + ")" + sWantedExtension;
        }

        /// <summary>
        /// These item kinds are the ones that stop the chain searches in GetPrevChainedItemIndex
        /// and GetNextChainedItemIndex.
        /// </summary>
        public static bool IsVideoPictureOrThemeBackgroundItem(ItemData item)
        {
            return ( (item is VideoItemData) || (item is PictureItemData) || (item is ThemeItemDataBackground) );
        }

        /// <summary>
        /// Checks for subtitle-with-text, plain text and background-with-text items.
        /// </summary>
        public static bool IsThemeItemWithText(ItemData item)
        {
            return (   ((item as ThemeItemDataSubtitleWithText) != null) 
                    || ((item as TextItemData) != null)
                    || ((item as ThemeItemDataBackgroundWithText) != null));
        }

        /// <summary>
        /// Theme backgrounds are excluded even when they implement IReferenceItemData.
        /// </summary>
        public static bool IsReferenceItem(ItemData item)
        {
            return (item is IReferenceItemData) && ((item as ThemeItemDataBackground) == null);
        }

        public static bool IsTransitionItem(ItemData item)
        {
            return ((item as TransitionItemData)!=null);
        }

        public static void logItemdataSequence(List<ItemData> data)
        {
        }

        /// <summary>
        /// Walks backwards from nIndex - 1 and stops at the first item that is either a video,
        /// picture or theme background item or a transition; items of any other kind are skipped.
        /// It returns that index only if it is the kind being looked for (a transition when
        /// bSearchTransition is set), otherwise -1. Example: for [video, transition, other, video]
        /// starting at 3, a transition search returns 1, and a media search also stops at 1 and
        /// returns -1.
        /// </summary>
        public static int GetPrevChainedItemIndex(List<ItemData> data, int nIndex, bool bSearchTransition)
        {
            while (nIndex > 0)
            {
                nIndex--;
                if (IsVideoPictureOrThemeBackgroundItem(data[nIndex]) )
                {
                    return (bSearchTransition) ? -1 : nIndex;
                }
                else if (IsTransitionItem(data[nIndex]) )
                {
                    return (bSearchTransition) ? nIndex : -1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Mirror image of GetPrevChainedItemIndex, walking forward from nIndex + 1 to the end of
        /// the list with the same stop and return rules.
        /// </summary>
        public static int GetNextChainedItemIndex(List<ItemData> data, int nIndex, bool bSearchTransition)
        {
            while (nIndex < data.Count - 1)
            {
                nIndex++;
                if (IsVideoPictureOrThemeBackgroundItem(data[nIndex]) )
                {
                    return (bSearchTransition) ? -1 : nIndex;
                }
                else if (IsTransitionItem(data[nIndex]) )
                {
                    return (bSearchTransition) ? nIndex : -1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Gives the insertion index that keeps a list ordered by StartTime: the first item that
        /// starts after fTimestamp, or at or after it when bInsertBeforeOnSameStartTime is set.
        /// Negative timestamps give -1, and an empty list gives 0. With start times [0, 5, 10], a
        /// timestamp of 5 gives 1 when inserting before and 2 otherwise, and 12 gives 3.
        /// </summary>
        public static int FindIndexToAddItemAtTimestamp(List<ItemData> data, double fTimestamp, bool bInsertBeforeOnSameStartTime)
        {
            int nMaxIndex = data.Count - 1;
            int targetIndex = 0;

            if (fTimestamp < 0.0)
                return -1;

            for (int i = 0; i <= nMaxIndex; i++)
            {
                if ((bInsertBeforeOnSameStartTime && (data[i].StartTime >= fTimestamp)) ||
                     (data[i].StartTime > fTimestamp))
                {
                    targetIndex = i;
                    break;
                }
                else if( i==nMaxIndex)
                {
                    targetIndex = nMaxIndex +1;
                }

            }
            return targetIndex;
        }

        /// <summary>
        /// False for a null URI or a null scheme; otherwise the scheme must compare equal to the
        /// given string.
        /// </summary>
        public static bool uriHasScheme(Uri uri, string scheme)
        {
            if (uri == null)
                return false;

            string sUriScheme = uri.Scheme;
            if (sUriScheme == null)
                return false;

            return (sUriScheme.CompareTo(scheme) == 0);
        }

        /// <summary>
        /// Builds a Verdana, left-to-right FormattedText. An unknown culture name falls back to
        /// "en-us", and the method returns null only if that also fails. nSize is taken in points
        /// and turned into device-independent pixels, so 12 becomes 16.
        /// </summary>
        public static FormattedText createTextObject(string sText, string sLanguage, double nSize, Brush TextColor)
        {
            System.Globalization.CultureInfo ci = null;
            try
            {
                ci = System.Globalization.CultureInfo.GetCultureInfo(sLanguage);
            }
            catch (Exception)
            {
                ci = null;
            }
            try
            {
                if (ci == null)
                    ci = System.Globalization.CultureInfo.GetCultureInfo("en-us");
            }
            catch (Exception)
            {
                ci = null;
            }

            if (ci == null)
                return null;

            FormattedText textObject = new FormattedText(sText, ci, FlowDirection.LeftToRight, new Typeface("Verdana"), nSize * (96.0 / 72.0), TextColor);
            return textObject;
        }

        /// <summary>
        /// Formats whole seconds, dropping the fraction. Values above 3600 give "HH:MM:SS"; smaller
        /// values give minutes without padding, as "M:SS". For example 75.9 gives "1:15" and 3725
        /// gives "01:02:05". Exactly 3600 takes the short branch and gives "60:00".
        /// </summary>
        public static string FormatTimeStringWOFrame(double fTime)
        {
            Int32 nTimeMs = (Int32)(Math.Truncate(fTime) );
            string sResult = string.Empty;
            if (nTimeMs > 3600)
            {
                sResult += String.Format("{0:D2}", (nTimeMs / 3600)) + ":";
                nTimeMs %= 3600;
                sResult += String.Format("{0:D2}", (nTimeMs / 60)) + ":";
            }
            else
                sResult += String.Format("{0:D1}", (nTimeMs / 60)) + ":";

            sResult += String.Format("{0:D2}", (nTimeMs % 60));


            return sResult;
        }

        /// <summary>
        /// Formats seconds as "HH:MM:SS,mmm" with hours always shown. The milliseconds are
        /// truncated, not rounded, for example 1.5 gives "00:00:01,500".
        /// </summary>
        public static string FormatTimeString(double fTime)
        {
            Int32 nTimeMs = (Int32)(Math.Truncate(fTime) );
            double f = (fTime - nTimeMs) * 1000.0;
            int nMs = (int)(f);

            // round correctly?
            if (nMs >= 998)
            {
                nTimeMs++;
                nMs = 0;
            }

            string sResult = String.Format("{0:D2}", (nTimeMs / 3600)) + ":";
            nTimeMs %= 3600;
            sResult += String.Format("{0:D2}", (nTimeMs / 60)) + ":";
            sResult += String.Format("{0:D2}", (nTimeMs % 60)) + ",";
            sResult += String.Format("{0:D3}", (int)nMs);

            return sResult;
        }

        /// <summary>
        /// Unknown effect values share the translated "None" text.
        /// </summary>
        public static string SimpleShaderEffectToString(VideoEffectsControl.SimpleVideoEffect effect)
        {
            switch (effect)
            {
                case VideoEffectsControl.SimpleVideoEffect.GreyScale:
                    return Lang._("MovieStudio.utils.ShaderEffect.GreyScale", "Greyscale");
                case VideoEffectsControl.SimpleVideoEffect.Sepia:
                    return Lang._("MovieStudio.utils.ShaderEffect.Sepia", "Sepia");
                case VideoEffectsControl.SimpleVideoEffect.Inverse:
                    return Lang._("MovieStudio.utils.ShaderEffect.Inverse", "Inverse");
                case VideoEffectsControl.SimpleVideoEffect.OldMovie:
                    return Lang._("MovieStudio.utils.ShaderEffect.Oldmovie", "Old movie");
                default:
                    return Lang._("MovieStudio.utils.ShaderEffect.None", "None");
            }
        }

        /// <summary>
        /// Values other than None and FadeInOut show the raw, untranslated enum name.
        /// </summary>
        public static string TextEffectToString(TextItemData.FontEffect fontEffect)
        {
            switch (fontEffect)
            {
                case TextItemData.FontEffect.None:
                    return Lang._("MovieStudio.utils.FontEffect.None", "None");
                case TextItemData.FontEffect.FadeInOut:
                    return Lang._("MovieStudio.utils.FontEffect.FadeInOut", "Fade In/Out");
                default:
                    return fontEffect.ToString();
            }
        }
        /// <summary>
        /// Maps each preset to a translated label whose key repeats the enum member name; unlisted
        /// presets fall back to the enum name.
        /// </summary>
        public string EqualizerPresetToString(AudioEqualizerEffect.PresetEnum preset)
        {
            switch (preset)
            {
                case AudioEqualizerEffect.PresetEnum.linear:
                    return Lang._("MovieStudio.utils.Equalizer.linear", "No effect");
                case AudioEqualizerEffect.PresetEnum.increasebass:
                    return Lang._("MovieStudio.utils.Equalizer.increasebass", "Increase bass");
                case AudioEqualizerEffect.PresetEnum.decreasebass:
                    return Lang._("MovieStudio.utils.Equalizer.decreasebass", "Decrease bass");
                case AudioEqualizerEffect.PresetEnum.increaseheights:
                    return Lang._("MovieStudio.utils.Equalizer.increaseheights", "Increase heights");
                case AudioEqualizerEffect.PresetEnum.decreaseheigths:
                    return Lang._("MovieStudio.utils.Equalizer.decreaseheigths", "Decrease heights");
                case AudioEqualizerEffect.PresetEnum.loudness:
                    return Lang._("MovieStudio.utils.Equalizer.loudness", "Loudness");
                case AudioEqualizerEffect.PresetEnum.acousting:
                    return Lang._("MovieStudio.utils.Equalizer.acousting", "Acoustic");
                case AudioEqualizerEffect.PresetEnum.dance:
                    return Lang._("MovieStudio.utils.Equalizer.dance", "Dance");
                case AudioEqualizerEffect.PresetEnum.electronic:
                    return Lang._("MovieStudio.utils.Equalizer.electronic", "Electronic");
                case AudioEqualizerEffect.PresetEnum.singing:
                    return Lang._("MovieStudio.utils.Equalizer.singing", "Singing");
                case AudioEqualizerEffect.PresetEnum.hall:
                    return Lang._("MovieStudio.utils.Equalizer.hall", "Hall");
                case AudioEqualizerEffect.PresetEnum.hiphop:
                    return Lang._("MovieStudio.utils.Equalizer.hiphop", "HipHop");
                case AudioEqualizerEffect.PresetEnum.jazz:
                    return Lang._("MovieStudio.utils.Equalizer.jazz", "Jazz");
                case AudioEqualizerEffect.PresetEnum.classic:
                    return Lang._("MovieStudio.utils.Equalizer.classic", "Classic");
                case AudioEqualizerEffect.PresetEnum.latin:
                    return Lang._("MovieStudio.utils.Equalizer.latin", "Latin");
                case AudioEqualizerEffect.PresetEnum.pop:
                    return Lang._("MovieStudio.utils.Equalizer.pop", "Pop");
                case AudioEqualizerEffect.PresetEnum.rnb:
                    return Lang._("MovieStudio.utils.Equalizer.rnb", "R'n'B");
                case AudioEqualizerEffect.PresetEnum.rock:
                    return Lang._("MovieStudio.utils.Equalizer.rock", "Rock");
                case AudioEqualizerEffect.PresetEnum.voice:
                    return Lang._("MovieStudio.utils.Equalizer.voice", "Voice");
                default:
                    return preset.ToString();
            }
        }
        /// <summary>
        /// Answers RoutedEventHandlerInfo[] array of the subscribers of the given routed event.
        /// </summary>
        public static RoutedEventHandlerInfo[] GetRoutedEventHandlers(UIElement element, RoutedEvent routedEvent)
        {
            // The handler store is not public WPF API, so both the property and its method are
            // reached by reflection with public and non-public binding flags.
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static |
                    BindingFlags.Instance | BindingFlags.FlattenHierarchy;

            PropertyInfo p = typeof(UIElement).GetProperty("EventHandlersStore", flags);
            // The store is null when no handler has been added to the element.
            object store = p.GetValue(element, null);

            if (store != null)
            {
                MethodInfo m = store.GetType().GetMethod("GetRoutedEventHandlers", flags);

                RoutedEventHandlerInfo[] handlers =
                        (RoutedEventHandlerInfo[])m.Invoke(store, new object[] { routedEvent });

                return handlers;
            }
            else
                return null;
        }

        /// <summary>
        /// Removes every handler registered for MouseUp on the control. Each handler is cast to
        /// MouseButtonEventHandler, and the array was fetched before any removal, so changing the
        /// store inside the loop does not disturb the iteration.
        /// </summary>
        public static void CleanMouseButtonUpEvents(UserControl el)
        {
            RoutedEventHandlerInfo[] arr = GetRoutedEventHandlers(el, UserControl.MouseUpEvent);
            if (arr != null)
            {
                foreach( RoutedEventHandlerInfo hi in arr )
                    el.MouseUp    -= (MouseButtonEventHandler)hi.Handler;
            }
        }

        // returns the file filter for project files
        public static string GetFilterStringForProject()
        {
            // Fills the %APPNAME% and %EXTENSION% placeholders of the translated template, which
            // appear in both the description and the pattern of the file dialog filter.
            return Lang._("MovieStudio.utils.ProjectFilter", "%APPNAME% project files (*%EXTENSION%)|*%EXTENSION%").Replace("%APPNAME%", Codeman.ApplicationName).Replace("%EXTENSION%", GlobalDefines.MovieEditorProjectExtension);
        }

        /// <summary>
        /// Builds a file dialog filter: first an "All supported files" entry with every extension
        /// joined by ";", then one entry per extension. With ".mp4" and ".avi" the result is "All
        /// supported files|*.mp4;*.avi|mp4 file (*.mp4)|*.mp4|avi file (*.avi)|*.avi". Extensions
        /// are expected to start with a dot, duplicates across file types are kept, and no
        /// extensions gives an empty string.
        /// </summary>
        public static string GetFilterStringForFileTypes(MovieStudio.Interop.Filetypes[] filetypes)
        {
            string sFile = Lang._("MovieStudio.utils.File", "file");
            StringBuilder extensionFilter = new StringBuilder();

            List<String> allExtensions = new List<String>();

            foreach(Filetypes ft in filetypes)
            {
                // Each FileExtensions collection is disposed once its strings have been copied
                // into allExtensions.
                using(FileExtensions exts = MovieStudio.Interop.Moviestudio.Instance.GetFileExtensions(ft)) {
                    foreach (string s in exts)
                    {
                        allExtensions.Add(s);
                    }
                }
            }

            if (allExtensions.Count > 0)
            {
                extensionFilter.Append(Lang._("MovieStudio.utils.AllFiles", "All supported files")).Append("|");
                bool bFirst = true;
                foreach (string s in allExtensions)
                {
                    if (!bFirst)
                        extensionFilter.Append(";");
                    bFirst = false;
                    extensionFilter.Append("*").Append(s);
                }

                foreach (string s in allExtensions)
                {
                    extensionFilter.Append("|");
                    extensionFilter.Append(s.Substring(1)).Append(" " + sFile + " (*")
                        .Append(s).Append(")|*")
                        .Append(s);
                }
            }
            return extensionFilter.ToString();
        }

        /// <summary>
        /// Walks up the visual tree from "from", including "from" itself, and returns the first
        /// element of type T. It returns null when "from" is not a DependencyObject, when the top
        /// of the tree is reached, or when "parent" is reached first; "parent" itself is never
        /// tested.
        /// </summary>
        public static T FindParentItem<T>(object from, DependencyObject parent) where T : class
        {
            T tChild = null;

            DependencyObject child = from as DependencyObject;

            while (tChild == null && child != null && child != parent)
            {
                if (child is T)
                {
                    tChild = child as T;
                }
                else
                {
                    child = VisualTreeHelper.GetParent(child);
                }
            }

            return tChild;
        }

        /// <summary>
        /// Rounds a timestamp down to a multiple of nSnapDelta, but never below one step. With a
        /// step of 5, 3 gives 5 and 12.7 gives 10.
        /// </summary>
        public static int getSnappedTime(double fTimestamp, int nSnapDelta)
        {
            if (fTimestamp < nSnapDelta)
                return nSnapDelta;

            int nDeltaTimestamp = (int)(fTimestamp / nSnapDelta);
            return nDeltaTimestamp * nSnapDelta;
        }

        /// <summary>
        /// KeyDown filter for numeric time text boxes; setting e.Handled swallows the key. The
        /// first stage enforces the length limit, the second allows only digits, the decimal point
        /// and editing or navigation keys.
        /// </summary>
        public static void CheckKeyDownTimeEdit(System.Windows.Input.KeyEventArgs e, TextBox box, int nMaxDigitCount)
        {
            bool bAllowed = true;
            // The keys listed here bypass the length limit. Up, Down, PageUp and PageDown are not
            // in this list, so they count against the limit even though the second stage accepts
            // them.
            if ((box != null) &&
                (e.Key != Key.Back) && (e.Key != Key.Delete) && (e.Key != Key.Insert) &&
                (e.Key != Key.Left) && (e.Key != Key.Right) && (e.Key != Key.Tab) &&
                (e.Key != Key.Return) && (e.Key != Key.Return) && (e.Key != Key.Escape) &&
                (e.Key != Key.Home) && (e.Key != Key.End)
                )
            {
                // we allow only editing when in edit mode, means selection of any text
                bAllowed = (box.Text.Length < nMaxDigitCount) || (box.SelectedText.Length > 0);
            }
            if (!bAllowed)
            {
                e.Handled = true;
                return;
            }

            
            // standard number key pressed?
            bool bIsDecimalKey = ((e.Key >= Key.NumPad0) && ( e.Key <= Key.NumPad9)) || (e.Key == Key.Decimal);
            // Digits with any modifier, Shift included, are rejected, so Shift+digit cannot enter
            // symbols.
            bool bIsNumberKey = ((e.Key >= Key.D0) && ( e.Key <= Key.D9)) || (e.Key == Key.OemPeriod);
            if (bIsNumberKey || bIsDecimalKey)
            {
                if (Keyboard.Modifiers != ModifierKeys.None)
                {
                    e.Handled = true;
                    return;
                }
            }

            // Any modifier other than none or Shift lets the key through, so shortcuts like Ctrl+C
            // and Ctrl+V still reach the box.
            bool bAccept =
                ((Keyboard.Modifiers != ModifierKeys.None) && (Keyboard.Modifiers != ModifierKeys.Shift)) ||
                (e.Key == Key.Back) ||
                (e.Key == Key.Delete) || (e.Key == Key.Insert) ||
                (e.Key == Key.Down) || (e.Key == Key.Left) ||
                (e.Key == Key.Right) || (e.Key == Key.Up) ||
                (e.Key == Key.Tab) || (e.Key == Key.PageDown) || (e.Key == Key.PageUp) ||
                (e.Key == Key.Return) || (e.Key == Key.Return) || (e.Key == Key.Escape) ||
                (e.Key == Key.Home) || (e.Key == Key.End);

            e.Handled = !bAccept && !bIsNumberKey && !bIsDecimalKey;
        }

        /// <summary>
        /// Splits one source video into timeline pieces around the provider's cuts. Each cut's
        /// range from fStartTime to fEndTime is left out: the current piece ends at the cut's
        /// start, and the next piece resumes in the source at the cut's end, placed on the timeline
        /// at the previous piece's EndTime. The result always has CuttingCounts + 1 items, and the
        /// cuts are expected in ascending order. Example: source start 0, cuts 10–15 and 30–40, end
        /// 60 gives durations 10, 15 and 20.
        /// </summary>
        public static List<VideoItemData> CreateSplittedItemDatas(Uri videoUri, double videoSourceDuration, ICuttingDataProvider CuttingDataprovider)
        {
            List<VideoItemData> vidItems = new List<VideoItemData>();

            double fCurrentStartTimestamp = 0.0;

            VideoItemData data = new VideoItemData();
            data.Init(videoUri, videoSourceDuration);
            data.StartTime = fCurrentStartTimestamp;
            data.VideoStartTime = CuttingDataprovider.VideoStartTimeForPlayer;

            // now check all cuttings...
            for (int i = 0; i < CuttingDataprovider.CuttingCounts; i++)
            {
                AdvCuttingTimelinePanel.Cutting c = CuttingDataprovider.GetCut(i);

                data.Duration = (c.fStartTime - data.VideoStartTime); // start - videostart (1 frame) -> start = 5s, videostart = 5s --> 0s (latest cut)

                // EndTime is read after Duration has been set, so the next piece starts right
                // where this one ends.
                fCurrentStartTimestamp = data.EndTime;
                vidItems.Add(data);

                data = new VideoItemData();
                data.Init(videoUri, videoSourceDuration);
                data.StartTime = fCurrentStartTimestamp;
                data.VideoStartTime = c.fEndTime;
            }

            // The last piece runs from the last cut's end, or from the source start if there are
            // no cuts, to the provider's end time.
            data.Duration = (CuttingDataprovider.VideoEndTimeForPlayer - data.VideoStartTime);

            vidItems.Add(data);

            return vidItems;
        }

        /// <summary>
        /// Unknown view styles show "--".
        /// </summary>
        public static string ViewStyleToString(VideoDataViewStyle.ViewStyle viewStyle)
        {
            switch (viewStyle)
            {
                case VideoDataViewStyle.ViewStyle.vs_detailed:
                    return Lang._("MovieStudio.utils.ViewStyle.detailes", "Detailed view");
                case VideoDataViewStyle.ViewStyle.vs_largeitem:
                    return Lang._("MovieStudio.utils.ViewStyle.largeitems", "Large items");
                case VideoDataViewStyle.ViewStyle.vs_list:
                    return Lang._("MovieStudio.utils.ViewStyle.listview", "List view");
                case VideoDataViewStyle.ViewStyle.vs_smallitem:
                    return Lang._("MovieStudio.utils.ViewStyle.smallitems", "Small items");
                default:
                    return "--";
            }
        }

        /// <summary>
        /// Every overlay type uses Arial. Small, midsize and big map to sizes 72, 100 and 160, in
        /// white or black; unlisted types fall through to the defaults set first (Arial, 100,
        /// white).
        /// </summary>
        internal static void OverlayTypeToFontSettings(MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType type, out string sFontFamily, out double fFontSize, out System.Windows.Media.Color fontColor)
        {
            sFontFamily = "Arial";
            fFontSize = 100.0;
            fontColor = Colors.White;
            switch (type)
            {
                default:
                    break;
                case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_SmallWhiteText:
                    sFontFamily = "Arial";
                    fFontSize = 72.0;
                    fontColor = Colors.White;
                    break;
                case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_MidsizeWhiteText:
                    sFontFamily = "Arial";
                    fFontSize = 100.0;
                    fontColor = Colors.White;
                    break;
                case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_BigWhiteText:
                    sFontFamily = "Arial";
                    fFontSize = 160.0;
                    fontColor = Colors.White;
                    break;
                case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_SmallBlackText:
                    sFontFamily = "Arial";
                    fFontSize = 72.0;
                    fontColor = Colors.Black;
                    break;
                case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_MidsizeBlackText:
                    sFontFamily = "Arial";
                    fFontSize = 100.0;
                    fontColor = Colors.Black;
                    break;
                case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_BigBlackText:
                    sFontFamily = "Arial";
                    fFontSize = 160.0;
                    fontColor = Colors.Black;
                    break;
            }
        }

        /// <summary>
        /// Codec names are fixed, untranslated strings; only the fallback "Unknown" is translated.
        /// </summary>
        internal static string CodecIdToA(Amf2_Mediainfo.Interop.Stream.CodecIDs id)
        {
            switch (id)
            {
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_AVC: return "AVC";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_AAC: return "AAC";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_WAV: return "WAV";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_MPEG_Video: return "Mpeg Video";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_MPEG_Audio: return "Mpeg Audio";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_VC1: return "VC1";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_WMA: return "WMA";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_DolbyDigital: return "Dolby Digital";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_MPEG4Video: return "Mpeg-4";
                default: return Lang._("MovieStudio.Utils.CodecIdToA.unknown", "Unknown");
            }

        }

        /// <summary>
        /// Unknown overlay types show "--".
        /// </summary>
        internal static string OverlayTypeToA(MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType type)
        {
            switch (type)
            {
                case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_SmallWhiteText:
                    return Lang._("MovieStudio.Utils.OverlayType.SmallWhiteText", "Small white text");
                case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_MidsizeWhiteText:
                    return Lang._("MovieStudio.Utils.OverlayType.MidsizeWhiteText", "Midsize white text");
                case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_BigWhiteText:
                    return Lang._("MovieStudio.Utils.OverlayType.BigWhiteText", "Big white text");
                case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_SmallBlackText:
                    return Lang._("MovieStudio.Utils.OverlayType.SmallBlackText", "Small black text");
                case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_MidsizeBlackText:
                    return Lang._("MovieStudio.Utils.OverlayType.MidsizeBlackText", "Midsize black text");
                case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_BigBlackText:
                    return Lang._("MovieStudio.Utils.OverlayType.BigBlackText", "Big black text");
                default: return "--";
            }
        }

        /// <summary>
        /// The return type is object, but every branch returns a string.
        /// </summary>
        internal static object EncoderPhaseToString(ProjectEncoder.EncoderPhase phase)
        {
            switch (phase)
            {
                case ProjectEncoder.EncoderPhase.Burning:
                    return Lang._("MovieStudio.Utils.EncoderPhase.burning", "Burning...");
                case ProjectEncoder.EncoderPhase.Copying:
                    return Lang._("MovieStudio.Utils.EncoderPhase.copying", "Copying...");
                case ProjectEncoder.EncoderPhase.Encoding:
                    return Lang._("MovieStudio.Utils.EncoderPhase.encoding", "Encoding...");
                default:
                    return "--";
            }
            
        }

        /// <summary>
        /// True when all four fields match within 1e-5 each.
        /// </summary>
        public static bool IsEqualMovieStudioRect(MovieStudioRect r1, MovieStudioRect r2)
        {
            if (IsDoubleEqual(r1.x, r2.x, 0.00001) && IsDoubleEqual(r1.y, r2.y, 0.00001) && IsDoubleEqual(r1.w, r2.w, 0.00001) && IsDoubleEqual(r1.h, r2.h, 0.00001))
                return true;
            return false;
        }

        /// <summary>
        /// Checks for the rectangle x = 0, y = 0, w = 1, h = 1, each within 1e-5.
        /// </summary>
        public static bool IsDefaultMovieStudioRect(MovieStudioRect r)
        {
            if ( IsDoubleEqual(r.x, 0.0, 0.00001) && IsDoubleEqual(r.y, 0.0, 0.00001) && IsDoubleEqual(r.w, 1.0, 0.00001) && IsDoubleEqual(r.h, 1.0, 0.00001) )
                return true;
            return false;
        }


        /// <summary>
        /// Both comparisons are strict, so a difference exactly equal to epsilon is neither equal
        /// here nor not-equal in IsDoubleNotEqual.
        /// </summary>
        public static bool IsDoubleEqual(double d1, double d2, double epsilon = 0.00001)
        {
            return (Math.Abs(d1 - d2) < epsilon);
        }

        public static bool IsDoubleNotEqual(double d1, double d2, double epsilon = 0.00001)
        {
            return (Math.Abs(d1 - d2) > epsilon);
        }

        /// <summary>
        /// Turns NaN into 0 and infinities into the largest finite negative or positive double, so
        /// that later arithmetic and formatting receive finite values.
        /// </summary>
        public static double EnsureDoubleVal(double fValue)
        {
            if (Double.IsNaN(fValue))
                return 0.0;
            if (Double.IsNegativeInfinity(fValue))
                return Double.MinValue;
            if (Double.IsPositiveInfinity(fValue))
                return Double.MaxValue;
            return fValue;
        }

        public static void CleanUpWizardPageSequence(BaseWizardPage firstPage)
        {
            // Each page's CleanUp returns the next page to clean, and the loop stops when it
            // returns null.
            for (BaseWizardPage p = firstPage; p != null; p = p.CleanUp()) ;
        }
    }
}
