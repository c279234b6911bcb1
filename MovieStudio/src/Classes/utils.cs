/*
 * Static helpers for the editor. They turn URIs into display paths and folder URIs, format byte
 * counts and times, derive export display settings from the source media, and load bitmaps through
 * WPF with a FreeImage fallback. They also find insert positions and neighbours in timeline item
 * lists, map enums to localized labels, filter keys for time boxes, and split a video into
 * segments around cuts. Shared state is limited to the resource image cache and the FreeImage lock
 * below. FindBestFittingIndexToAddItemAtTimestamp sorts a private copy of the list and maps its
 * answer back into the caller's order by UniqueId. LoadImageScaled and LoadImageUnscaled try the
 * WPF loader first and use FreeImage only when that returns null.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace MovieStudio.Classes
{
    public class utils
    {
		/// <summary>
		/// Cache for getImageSourceFromResourceFile, keyed by the lower-cased resource name. Only
		/// successful loads are added, entries are never removed, and access is guarded by locking
		/// this dictionary instance itself.
		/// </summary>
		private static Dictionary<string, System.Windows.Media.Imaging.BitmapSource> m_mapImageSources = new Dictionary<string, System.Windows.Media.Imaging.BitmapSource>();
		/// <summary>
		/// Serializes every call into LoadImageWithFreeImageIntern, so only one FreeImage decode,
		/// rescale and copy runs at a time.
		/// </summary>
		private static object m_FreeImageLock = new object();

		#region PERU

		/// <summary>
		/// Null or empty URIs give "". Otherwise the native path is preferred, and uri.ToString()
		/// is kept when the conversion throws or yields an empty string.
		/// </summary>
		public static String PeruUriToString(Peru.Uri uri)
		{
			if (uri == null || uri.IsEmpty)
				return "";
			String sString = uri.ToString();
			try
			{
				String sNativeString = Peru.Pathes.UriToNativePath(uri); // Path... physical path mind you
				if (!String.IsNullOrEmpty(sNativeString))
					sString = sNativeString;
			}
			catch (Exception)			// In case of unmount sources POST_SHOT.web
			{
				// There were no valid physical paths so the Uri itself is gonna be displayes
			}
			return sString;
		}

        /// <summary>
        /// Adds the URI with value 1 only when it is absent. A duplicate leaves the existing entry
        /// and its value untouched, so the value is not a counter.
        /// </summary>
        public static void addUriToMissingFileDictionary(Peru.Uri uri, ref Dictionary<Peru.Uri, int> missingFileDictionary)
        {
            // Check if we have already this image in our dictionary import
            if (missingFileDictionary.ContainsKey(uri))
                return;
            missingFileDictionary.Add(uri, 1);
        }

		#endregion

		/// <summary>
		/// Sets the four header texts of the picker, each through Lang._ with a key and an English
		/// default.
		/// </summary>
		public static void SetColorPickerTexts(Xceed.Wpf.Toolkit.ColorPicker picker)
		{
			picker.StandardColorsHeader = Ash_Lang2.Interop.Lang._("MovieStudio.ColorPicker.StandardColorsHeader", "Standard colors");
			picker.AvailableColorsHeader = Ash_Lang2.Interop.Lang._("MovieStudio.ColorPicker.AvailableColorsHeader", "Available colors");
			picker.StandardButtonHeader = Ash_Lang2.Interop.Lang._("MovieStudio.ColorPicker.StandardButtonHeader", "Standard");
			picker.AdvancedButtonHeader = Ash_Lang2.Interop.Lang._("MovieStudio.ColorPicker.AdvancedButtonHeader ", "Advanced");
		}

		/// <summary>
		/// Null or empty input gives null. Forward slashes become backslashes, and folders get a
		/// trailing backslash before conversion, e.g. ("C:/media/clips", true) is converted as
		/// "C:\media\clips\".
		/// </summary>
		public static Peru.Uri getRelativePeruUriFromString(string sPath, bool bIsFolder)
		{
			if (String.IsNullOrEmpty(sPath))
				return null;


			string sPathToFolder = sPath.Replace("/", @"\");
			if (bIsFolder && !sPathToFolder.EndsWith(@"\"))
				sPathToFolder += @"\";

			return Peru.Pathes.NativePathToUri(sPathToFolder);
		}

		/// <summary>
		/// Blank input, an empty parsed URI, a scheme rejected by bReturnFileSchemeUrisOnly, or a
		/// failed existence check all give defaultUri. Non-file schemes are first offered to
		/// FileSystemWin32.ToFileUri when bTryEnsureFileSchemeUri is set. The parsed URI is kept
		/// when that conversion returns null or empty.
		/// </summary>
		public static Peru.Uri ConvertStringToFolderUri(string sFolderUriString, Peru.Uri defaultUri, bool bCheckFolderExists, bool bReturnFileSchemeUrisOnly, bool bTryEnsureFileSchemeUri=true)
		{
			if (!String.IsNullOrWhiteSpace(sFolderUriString))
			{
				Peru.Uri tempFolderUri = new Peru.Uri(sFolderUriString);
				if (tempFolderUri == null || tempFolderUri.IsEmpty)
					return defaultUri;


				// NOTE: clean up string -> get rid of filesystem:// or something and check filesystem then
				if (!tempFolderUri.Scheme.Equals("file"))
				{
					if (bTryEnsureFileSchemeUri)
					{
						// The Win32 file system object is disposed right after the single
						// conversion, so none is kept between calls.
						using (Peru.FileSystems.FileSystemWin32 win32fs = new Peru.FileSystems.FileSystemWin32())
						{
							Peru.Uri convertedUri = win32fs.ToFileUri(tempFolderUri);
							if (convertedUri != null && !convertedUri.IsEmpty)
								tempFolderUri = convertedUri;
						}
						// Reached after the conversion attempt. A URI that is still not "file" is
						// rejected only when the caller asked for file URIs only.
						if (bReturnFileSchemeUrisOnly && !tempFolderUri.Scheme.Equals("file"))
							return defaultUri;
					}
					else if (bReturnFileSchemeUrisOnly)
						return defaultUri;
				}
				// With bCheckFolderExists false the URI is returned without touching the disk.
				if (!bCheckFolderExists || Peru.System.FolderExists(tempFolderUri))
					return tempFolderUri;
			}
			return defaultUri;
		}

		#region APP_FUNCTIONS

		/// <summary>
		/// Passes through to the running AshApplication. When Application.Current is not one, the
		/// getter returns -1 cast to ExitOptions and the setter does nothing.
		/// </summary>
		public static Common.AshApplication.ExitOptions ApplicationOnExitAction
		{
			get
			{
				Common.AshApplication ash = System.Windows.Application.Current as Common.AshApplication;
				if (ash != null)
					return ash.OnExitAction;
				else
					return (Common.AshApplication.ExitOptions)(-1);
			}
			set
			{
				Common.AshApplication ash = System.Windows.Application.Current as Common.AshApplication;
				if (ash != null)
					ash.OnExitAction = value;
			}
		}
		#endregion


		/// <summary>
		/// Negative sizes give an empty string. Zero and positive sizes are formatted by
		/// bytesToString.
		/// </summary>
		public static String signedBytesToString(long bytes)
		{
			if (bytes < 0)			// -1 if not available
				return "";

			return bytesToString((ulong)bytes);
		}
		/// <summary>
		/// Divides by 1024 up to three times with integer division, so results are truncated and
		/// never go beyond GB. The test is strictly greater than 1024, so 1024 stays "1024 B" while
		/// 1536 becomes "1 KB". 5,000,000 becomes 4882 and then "4 MB", and 2 TB prints as "2048
		/// GB".
		/// </summary>
		public static String bytesToString(ulong bytes)
		{
			String sScale = "B";
			ulong tempBytes = bytes;

			if (tempBytes > 1024)
			{
				tempBytes = tempBytes / 1024;
				sScale = "KB";
			}
			if (tempBytes > 1024)
			{
				tempBytes = tempBytes / 1024;
				sScale = "MB";
			}
			if (tempBytes > 1024)
			{
				tempBytes = tempBytes / 1024;
				sScale = "GB";
			}


			return tempBytes.ToString() + " " + sScale;
		}

		/// <summary>
		/// A full version accepts every codec. A trial accepts everything except
		/// CodecID_DolbyDigital.
		/// </summary>
		public static bool checkForDolbyInTrial(Amf2_Mediainfo.Interop.Stream.CodecIDs audioCodecID)
		{
			if (Ash_Inet.AshInetManager.RegistrationManagerIsFullVersion())
				return true;

			return audioCodecID != Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_DolbyDigital;
		}

		/// <summary>
		/// Returns false only in a trial when the file is guessed to be a movie or audio file and
		/// its first audio stream is CodecID_DolbyDigital. Further audio streams are not inspected.
		/// Files of other types, files without audio streams, and any exception all give true.
		/// </summary>
		public static bool checkUriForDolbyInTrial(Peru.Uri uri)
		{
			if (Ash_Inet.AshInetManager.RegistrationManagerIsFullVersion())
				return true;

			try
			{
				// NOTE: we dont need to check if the item is audible as the error will be reported upon import or performing
				if(!MainWindow.Instance.GuessCanHandleFile(uri, new MovieStudio.Interop.Filetypes[]{MovieStudio.Interop.Filetypes.ftMovie, MovieStudio.Interop.Filetypes.ftAudio}))
					return true;

				// Both the media file info and the audio stream are disposed by their using
				// blocks, also on the early return.
				using(Amf2_Mediainfo.Interop.MediaFile mediaInfo = MediaInfoManager.GetMediaFileInfo(uri))
				{
					if (mediaInfo != null && mediaInfo.AudioStreamCount > 0)
					{
						using(Amf2_Mediainfo.Interop.AudioStream audioStr = mediaInfo.GetAudioStream(0))
						{
							if (audioStr.CodecID == Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_DolbyDigital)
								return false;
						}
					}
				}
			}
			catch (System.Exception)
			{}

			return true;
		}

		/// <summary>
		/// Builds export settings from the previews. Aspect and time per frame are averaged over
		/// non-null videos, width and height take the maximum, and the channel count is the highest
		/// found among audio and video items. A null datas array throws at the foreach, while a
		/// null audioDatas is skipped.
		/// </summary>
		public static DisplaySettings GetOptimalSettings(MovieStudio.Classes.AccordionItems.VideoPreviewItem[] datas, MovieStudio.Classes.AccordionItems.AudioPreviewItem[] audioDatas)
		{
			double aspect = 0;
			double frameRate = 0;
			int numVideos = 0;
			int MaxWidth = 0;
			int MaxHeight = 0;
			// int.MinValue marks that no channel count was seen yet. It is replaced with 2 after
			// both loops.
			int MaxChannel = int.MinValue;


			if (audioDatas != null)
				foreach (var audioData in audioDatas)
				{
					if (audioData == null)
						continue;
					// Each step caps the running maximum at 6, so a 7.1 source still counts as 6
					// channels.
					MaxChannel = Math.Min(6, Math.Max(MaxChannel, audioData.AudioChannelCount));
				}

			foreach (MovieStudio.Classes.AccordionItems.VideoPreviewItem data in datas)
			{
				if (data == null)
					continue;
				
				// add the aspect, the calculation is only an estimation.
				double pixelAspectRatio = ((double)data.PixelAspectNum * data.Height) / ((double)data.PixelAspectDen * data.Width);
				aspect += (double)data.Width * pixelAspectRatio / data.Height;
				// add the frame rate.
				frameRate += (double)data.FrameRateNum / data.FrameRateDen;
				// "& ~1" clears the lowest bit so the width is even, e.g. a computed 1281 becomes
				// 1280.
				MaxWidth = Math.Max(MaxWidth, ((int)(data.Width * pixelAspectRatio)) & (~1));
				MaxHeight = Math.Max(MaxHeight, data.Height);

				MaxChannel = Math.Min(6, Math.Max(MaxChannel, data.AudioChannelCount));
				numVideos++;
			}

			// No audio info at all falls back to stereo. After these steps any count above 2
			// becomes 6, so the result is 0, 1, 2 or 6.
			if (MaxChannel == int.MinValue)
				MaxChannel = 2;
			if (MaxChannel > 6)
				MaxChannel = 6;

			// derzeit macht der encoder ueberraschungen beim 4ch export!
			if (MaxChannel > 2)
				MaxChannel = 6;

			// Without usable video the defaults are 1/25 s per frame (PAL), 16:9 and 1920x1080,
			// with the channel count computed above.
			if (numVideos == 0)
			{
				var defaultSettings = new DisplaySettings();
				defaultSettings.FrameRateNum = 1;
				defaultSettings.FrameRateDen = 25;
				defaultSettings.IsPal = true;
				defaultSettings.Is169 = true;
				defaultSettings.MaxVideoWidth = 1920;
				defaultSettings.MaxVideoHeight = 1080;
				if (MaxChannel == int.MaxValue) defaultSettings.AudioChannelCount = 2; else defaultSettings.AudioChannelCount = MaxChannel;
				return defaultSettings;
			}

			// Both sums are divided by the number of non-null videos, which is not zero here.
			aspect /= numVideos;
			frameRate /= numVideos;

			var settings = new DisplaySettings();
			int outFrameRateNum; int outFrameRateDen;
			// Snaps the averaged seconds per frame to the nearest standard rate. A negative
			// fMinDelta disables the distance filter, so some rate is always chosen and the
			// returned bool is ignored.
			GetOptimalFramerate(frameRate, -1, out outFrameRateNum, out outFrameRateDen);
			settings.FrameRateNum = outFrameRateNum;
			settings.FrameRateDen = outFrameRateDen;

			settings.MaxVideoHeight = MaxHeight;
			settings.MaxVideoWidth = MaxWidth;

			// Picks whichever of 16:9 (1.778) and 4:3 (1.333) is nearer. The switch point is about
			// 1.556, so an average of 1.5 gives 4:3.
			settings.Is169 = Math.Abs(aspect - (16.0 / 9.0)) < Math.Abs(aspect - (4.0 / 3.0));
			settings.AudioChannelCount = MaxChannel;

			// PAL is set only when the chosen entry is 1/25. 1/24 and the 1001-based rates give
			// false.
			settings.IsPal = settings.FrameRateDen == 25;

			return settings;

		}

		/// <summary>
		/// The table holds seconds per frame: 1001/24000 (0.041708), 1001/30000 (0.033367), 1/25
		/// (0.04) and 1/24 (0.041667). The nearest entry wins, and on a tie the earlier one wins
		/// because the test is strict. Input 0.0417 picks 1001/24000 (delta 0.000008) over 1/24
		/// (delta 0.000033). With fMinDelta &gt; 0, entries farther than it are skipped. If all are
		/// skipped, index 0 is returned with false.
		/// </summary>
		public static bool GetOptimalFramerate(double fAverageTimePerFrame, double fMinDelta, out int nFrameRateNum, out int nFrameRateDen)
		{
			// NOTE: this is a copy of encfram.c from Pal encoder
			int[] aFrameNum = new int[] { 1001, 1001, 1, 1 };
			int[] aFrameDen = new int[] { 24000, 30000, 25, 24 };
			int nUsingFrameRate = 0;
			double fMinFrameRateDelta = 999999f;
			bool bFoundSomeGoodFrameRate = false;

			for (int i = 0; i < aFrameNum.Length; i++)
			{
				double fNextFramerate = Math.Abs(fAverageTimePerFrame - ((double)aFrameNum[i]) / aFrameDen[i]);

				if (fMinDelta > 0 && fNextFramerate > fMinDelta)
					continue; // skip that throwing away the delta may have lost a little framerate but adjusting the global length will correct this

				// get nearest framerate
				if (fNextFramerate < fMinFrameRateDelta)
				{
					fMinFrameRateDelta = fNextFramerate;
					nUsingFrameRate = i;
					bFoundSomeGoodFrameRate = true;
				}
			}

			nFrameRateNum = aFrameNum[nUsingFrameRate];
			nFrameRateDen = aFrameDen[nUsingFrameRate];

			return bFoundSomeGoodFrameRate;
		}

		/// <summary>
		/// Always encodes PNG whatever extension sImagePath has. FileMode.Create creates or
		/// overwrites the file, and encoder and IO exceptions reach the caller.
		/// </summary>
		internal static void saveImageToFile(System.Windows.Media.Imaging.BitmapSource image, string sImagePath)
		{
			// Create a png bitmap encoder which knows how to save a .png file
			System.Windows.Media.Imaging.BitmapEncoder encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();

			// Create frame from the writable bitmap and add to encoder
			encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));

			using (System.IO.FileStream fs = new System.IO.FileStream(sImagePath, System.IO.FileMode.Create))
				encoder.Save(fs);
		}

		public static System.Windows.Media.Imaging.BitmapSource getImageSourceFromResourceFile(string sResourceName, bool bCatchExceptions = false)
		{
			// The lock is held while the image loads, so concurrent callers wait instead of
			// loading the same resource twice.
			lock (m_mapImageSources)
			{
				string sHashKey = sResourceName.ToLower();
				if (m_mapImageSources.ContainsKey(sHashKey))
					return m_mapImageSources[sHashKey];

				try
				{
					System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
					image.BeginInit();
					string assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
					image.UriSource = new Uri("pack://application:,,,/" + assemblyName + ";component" + sResourceName);
					image.EndInit();

					// A frozen image can be handed out from the cache to any thread.
					if (image.CanFreeze)
						image.Freeze();


					m_mapImageSources.Add(sHashKey, image);
					return image;
				}
				catch (Exception ex)
				{
					if (!bCatchExceptions)
						throw ex;

					return null;
				}
			}
		}

		/// <summary>
		/// Round-trips a System.Drawing image through PNG in memory. The result is not frozen.
		/// </summary>
		public static System.Windows.Media.Imaging.BitmapImage Convert(System.Drawing.Image img)
		{
			using (var memory = new System.IO.MemoryStream())
			{
				img.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
				// Save leaves the stream at its end, so it is rewound before WPF reads it.
				memory.Position = 0;

				var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
				bitmapImage.BeginInit();
				bitmapImage.StreamSource = memory;
				// OnLoad makes EndInit read the whole stream at once, which lets the using block
				// dispose the MemoryStream before the bitmap is used.
				bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
				bitmapImage.EndInit();

				return bitmapImage;
			}
		}

		/// <summary>
		/// Falls back to FreeImage with scaling off, so the size argument 1 has no effect. An
		/// exception thrown by the FreeImage path is logged and turned into null.
		/// </summary>
		public static System.Windows.Media.Imaging.BitmapSource LoadImageUnscaled(Peru.Uri uri)
		{
			try
			{
				System.Windows.Media.Imaging.BitmapSource theImage = null;

                theImage = LoadImageUnscaledWindowsIntern(uri); // Preference is given to the Windows intern implementation here because the freeimage .net implementation has ColorChannel issues when using seems dithering

				if (theImage != null)
					return theImage;

				if (theImage == null)
				{
					int nRealWidth = 0, nRealHeight = 0;
					theImage = LoadImageWithFreeImageIntern(uri, false, 1 /*as we are not scaling the image is width is not important*/, ref nRealWidth, ref nRealHeight);
				}

				return theImage;
			}
			catch(Exception ex)
			{
				Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger().Error("utils::LoadImage -> Exception:\n" + ex.ToString());
			}
			return null;
		}

		/// <summary>
		/// Same as the overload below, with the original size discarded.
		/// </summary>
		public static System.Windows.Media.Imaging.BitmapSource LoadImageScaled(Peru.Uri uri, double fMaxSize)
		{
			int nRealWidth = 0, nRealHeight = 0;
			return LoadImageScaled(uri, fMaxSize, ref nRealWidth, ref nRealHeight);
		}

		/// <summary>
		/// nRealWidth and nRealHeight come from whichever loader succeeds. The WPF path reports
		/// Width/Height in device-independent units, and the FreeImage path reports pixels. The two
		/// agree only for 96 DPI images.
		/// </summary>
		public static System.Windows.Media.Imaging.BitmapSource LoadImageScaled(Peru.Uri uri, double fMaxSize, ref int nRealWidth, ref int nRealHeight)
		{
			try
			{
				System.Windows.Media.Imaging.BitmapSource theImage = null;

				theImage = LoadImageScaledWindowsIntern(uri, fMaxSize, ref nRealWidth, ref nRealHeight);

				// FreeImage scales to fMaxSize by height alone, unlike the WPF path, which fits
				// the longer side.
				if (theImage == null)
					theImage = LoadImageWithFreeImageIntern(uri, true, fMaxSize, ref nRealWidth, ref nRealHeight);

				return theImage;
			}
			catch (Exception ex)
			{
				Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger().Error("utils::LoadImage -> Exception:\n" + ex.ToString());
			}
			return null;
		}

		/// <summary>
		/// Converts the URI to a native path and lets WPF decode it. Null input and any failure are
		/// logged and give null, which tells LoadImageScaled and LoadImageUnscaled to fall back to
		/// FreeImage.
		/// </summary>
		private static System.Windows.Media.Imaging.BitmapSource LoadImageUnscaledWindowsIntern(Peru.Uri uri)
		{
			try
			{
				if (uri == null)
				{
					Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger().Warning("utils::LoadThemesImage -> uri is null");
					return null;
				}

				System.Windows.Media.Imaging.BitmapImage originalImage = new System.Windows.Media.Imaging.BitmapImage(new Uri(Peru.Pathes.UriToNativePath(uri)));

				if (originalImage == null)
				{
					Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger().Warning("utils::LoadThemesImage -> uri is null");
					return null;
				}


				// Freeze so images can be accessed across threads if required. e.g. ThumbManager is creating DrawingVisual and in a Sta/Mta thing uth
				if (originalImage.CanFreeze)
					originalImage.Freeze();

				return originalImage;
			}
			catch (Exception ex)
			{
				Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger().Error("utils::LoadThemesImage -> Exception:\n" + ex.ToString());
			}
			return null;
		}

		/// <summary>
		/// Uses the smaller of the two scale factors, so the longer side becomes fMaxSize and the
		/// aspect ratio is kept. A 1920x1080 image with fMaxSize 200 scales by 200/1920 = 0.104 to
		/// 200x112.5. Smaller images are enlarged, e.g. 100x50 scales by 2.
		/// </summary>
		private static System.Windows.Media.Imaging.BitmapSource LoadImageScaledWindowsIntern(Peru.Uri uri, double fMaxSize, ref int nRealWidth, ref int nRealHeight)
		{
			try
			{
				System.Windows.Media.Imaging.BitmapSource originalImage = LoadImageUnscaledWindowsIntern(uri);
				if (originalImage == null)
				{
					Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger().Warning("utils::LoadImageScaled -> originalImage is null");
					return null;
				}

				// The real size is taken before scaling, in the units of
				// BitmapSource.Width/Height.
				nRealWidth = (int)originalImage.Width;
				nRealHeight = (int)originalImage.Height;

				double fWidth = originalImage.Width;
				double fHeight = originalImage.Height;

				double fWidthScale = fMaxSize / fWidth;
				double fHeightScale = fMaxSize / fHeight;
				double fScale = fHeightScale < fWidthScale ? fHeightScale : fWidthScale;

				System.Windows.Media.ScaleTransform scaleTransform = new System.Windows.Media.ScaleTransform(fScale, fScale);
				System.Windows.Media.Imaging.TransformedBitmap transformedImage = new System.Windows.Media.Imaging.TransformedBitmap(originalImage, scaleTransform);

				// Freeze so images can be accessed across threads if required. e.g. ThumbManager is creating DrawingVisual and in a Sta/Mta thing uth
				if (transformedImage.CanFreeze)
					transformedImage.Freeze();

				// Copies the transformed result into its own pixel buffer, so the returned bitmap
				// no longer needs the transform chain. It is frozen for cross-thread use like the
				// others.
				System.Windows.Media.Imaging.WriteableBitmap newImage = new System.Windows.Media.Imaging.WriteableBitmap(transformedImage);
				if (newImage.CanFreeze)
					newImage.Freeze();

				return newImage;
			}
			catch (Exception ex)
			{
				Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger().Error("utils::LoadImageWithWindows -> Exception:\n" + ex.ToString());
			}
			return null;
		}

		/// <summary>
		/// Scales to the timeline image item height and discards the original size.
		/// </summary>
		public static System.Windows.Media.Imaging.BitmapSource LoadImageWithFreeImage(Peru.Uri uri, bool scaleImage = true)
		{
			int nUnused = 0, nUnused2 = 0;
			return LoadImageWithFreeImage(uri, scaleImage, ref nUnused, ref nUnused2);
		}

		/// <summary>
		/// Loads any image FreeImage reads and returns a frozen Bgra32 bitmap at 96 DPI, scaled to
		/// the timeline item height. The original size is written to nRealWidth and nRealHeight
		/// before scaling. Every failure is rethrown wrapped, with the URI text as its message.
		/// </summary>
		public static System.Windows.Media.Imaging.BitmapSource LoadImageWithFreeImage(Peru.Uri uri, bool scaleImage, ref int nRealWidth, ref int nRealHeight)
		{
			return LoadImageWithFreeImageIntern(uri, scaleImage, GlobalDefines.timeline_imageitem_height_double, ref nRealWidth, ref nRealHeight);
		}

		/// <summary>
		/// Without scaling the image keeps its size. With scaling the height becomes fMaxSize and
		/// the width follows the same ratio, truncated: 1920x1080 at fMaxSize 60 gives ratio 18 and
		/// 106x60. Any failure is rethrown wrapped in an exception whose message is the URI text,
		/// or "uri is null".
		/// </summary>
		private static System.Windows.Media.Imaging.BitmapSource LoadImageWithFreeImageIntern(Peru.Uri uri, bool scaleImage, double fMaxSize, ref int nRealWidth, ref int nRealHeight)
		{
			// NOTE: There were problems loading the image with multiple threads!
			lock (m_FreeImageLock)
			{
				System.Windows.Media.Imaging.BitmapSource bitmapSource = null;
				try
				{
					if (uri == null)
						throw new System.Exception("LoadImageWithFreeImage - uri is null");


					var theImage = new FreeImageAPI.FreeImageBitmap(Peru.Pathes.UriToNativePath(uri));
					if (theImage == null)
						throw new System.Exception("LoadImageWithFreeImage - FreeImageBitmap is null");


					// Disposes the FreeImage bitmap once its pixels have been copied.
					using (theImage)
					{
						nRealWidth = theImage.Width;
						nRealHeight = theImage.Height;

						if (scaleImage)
						{
							double fRatio = nRealHeight / fMaxSize;
							theImage.Rescale(new System.Drawing.Size((int)(theImage.Width / fRatio), (int)(fMaxSize)), FreeImageAPI.FREE_IMAGE_FILTER.FILTER_BICUBIC);
						}

						// 32bpp ARGB in GDI+ is stored as B, G, R, A bytes in memory, the same
						// layout as WPF Bgra32. That is why the locked rows can be copied over
						// without conversion.
						using (System.Drawing.Bitmap bmp = theImage.ToBitmap()) // ignores alpha channel?
						{
							// theImage.Width/Height are read after the rescale, so the rectangle
							// covers the rescaled bitmap.
							System.Drawing.Imaging.BitmapData bitmapData = bmp.LockBits(new System.Drawing.Rectangle(0, 0, theImage.Width, theImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

							System.Windows.Media.Imaging.WriteableBitmap target = new System.Windows.Media.Imaging.WriteableBitmap(bitmapData.Width, bitmapData.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
							target.Lock();
							// Copies Stride*Height bytes with the source stride. The output is
							// always 96 DPI, whatever DPI the file has.
							target.WritePixels(new Int32Rect(0, 0, bitmapData.Width, bitmapData.Height), bitmapData.Scan0, bitmapData.Stride * bitmapData.Height, bitmapData.Stride, 0, 0);
							target.Unlock();

							// WritePixels has already copied the data, so the GDI+ lock can be
							// released.
							bmp.UnlockBits(bitmapData);
							bitmapData = null;

							if (target.CanFreeze)
								target.Freeze();

							bitmapSource = target;
						}
					}
				}
				catch (Exception ex)
				{
					bitmapSource = null;
					if (uri != null)
						throw new System.Exception(uri.ToString(), ex);
					else
						throw new System.Exception("uri is null", ex);
				}

				// Runs a full collection and waits for finalizers after every successful load
				// while the lock is still held. Each FreeImage load therefore also pays for a GC
				// pass.
				System.GC.Collect();
				System.GC.WaitForPendingFinalizers();
				return bitmapSource;
			}
		}

		
		/// <summary>
		/// Null input and bitmaps with zero or negative pixel size give null. Otherwise the pixels
		/// are copied into a new frozen WriteableBitmap with the same size, DPI, format and
		/// palette. On failure a warning is logged and the source itself is returned, so the result
		/// may be the same object.
		/// </summary>
		public static System.Windows.Media.Imaging.BitmapSource createRealBitmapClone(System.Windows.Media.Imaging.BitmapSource source)
		{
			if (source == null)
				return null;

			if (source.PixelWidth < 10E-2 || source.PixelHeight < 10E-2)
				return null;

			System.Windows.Media.Imaging.BitmapSource clonedBitmapSourceCopy = null;
			try
			{
				// Create Rect struct for source image
				System.Windows.Int32Rect rect = new System.Windows.Int32Rect(0, 0, source.PixelWidth, source.PixelHeight);

				// Create writeable bitmap copying information from source image
				System.Windows.Media.Imaging.WriteableBitmap target = new System.Windows.Media.Imaging.WriteableBitmap(source.PixelWidth, source.PixelHeight, source.DpiX, source.DpiY, source.Format, source.Palette);
				target.Lock();

				// The buffer size is the target's stride times the height, and rows are written at
				// the target's stride.
				source.CopyPixels(rect, target.BackBuffer, target.BackBufferStride * source.PixelHeight, target.BackBufferStride);
				// Marks the whole area as changed. This has to happen between Lock and Unlock for
				// the new pixels to take effect.
				target.AddDirtyRect(rect);

				target.Unlock();

				if (target.CanFreeze)
					target.Freeze();
				clonedBitmapSourceCopy = target;
			}
			catch (Exception ex)
			{
				Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger().Warning("utils::createRealBitmapClone -> Exception:\n" + ex.ToString());
				// use source bitmap as source has at least one reference (via the image element it is included)
                clonedBitmapSourceCopy = source;
			}

			return clonedBitmapSourceCopy;
		}

		/// <summary>
		/// Linear scan for the first item with the given UniqueId. A null list or no match gives
		/// -1.
		/// </summary>
		public static int FindItemInList(long nItemid, List<MovieStudio.Interop.ItemData.ItemData> Items)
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
		/// ("clip.mp4", "mp4", 0) gives "clip.mp4". ("clip.mp4", ".mp4", 2) gives "clip (2).mp4".
		/// ("clip", "mp4", 0) gives "clip.mp4". ("clip.avi", "mp4", 1) gives "clip.avi (1).mp4".
		/// EndsWith is case-sensitive, so "clip.MP4" with "mp4" gives "clip.MP4.mp4".
		/// </summary>
		public static string GetFilename(string sInputFilename, string sWantedExtension, int nCounter)
		{
			// append the file extension if needed
			if (!sWantedExtension.StartsWith("."))
				sWantedExtension = "." + sWantedExtension;

			// check if the input filename is the filename with the right extension and the counter is 0 -> just return the unchanged filename in this case.
			if (sInputFilename.EndsWith(sWantedExtension) && nCounter == 0)
				return sInputFilename;

			// if we have extension but the counter is not 0 then we should insert the counter before the extension
			if (sInputFilename.EndsWith(sWantedExtension))
			{
                string sFilenameWithoutExtension = sInputFilename.Substring(0, sInputFilename.Length - sWantedExtension.Length);
				sFilenameWithoutExtension = sFilenameWithoutExtension + " (" + nCounter + ")" + sWantedExtension;
				return sFilenameWithoutExtension;
			}
			else {
				if (nCounter == 0)
					return (sInputFilename + sWantedExtension);
				return (sInputFilename + " (" + nCounter + ")" + sWantedExtension);
			}
		}

		/// <summary>
		/// Type tests with "is" also match subclasses of these item types.
		/// </summary>
		public static bool IsUriBasedItem(MovieStudio.Interop.ItemData.ItemData item)
		{
			return (item is MovieStudio.Interop.ItemData.VideoItemData || item is MovieStudio.Interop.ItemData.PictureItemData);
		}

		/// <summary>
		/// These three kinds form the chain that the index searches below step through, while
		/// transitions sit between them.
		/// </summary>
		public static bool IsVideoPictureOrThemeBackgroundItem(MovieStudio.Interop.ItemData.ItemData item)
		{
			return (item is MovieStudio.Interop.ItemData.VideoItemData || item is MovieStudio.Interop.ItemData.PictureItemData || item is MovieStudio.Interop.ItemData.ThemeItemDataBackground);
		}

		/// <summary>
		/// True for subtitle-with-text theme items, plain text items and background-with-text theme
		/// items, subclasses included.
		/// </summary>
		public static bool IsThemeItemWithText(MovieStudio.Interop.ItemData.ItemData item)
		{
			return (item as MovieStudio.Interop.ItemData.ThemeItemDataSubtitleWithText) != null || (item as MovieStudio.Interop.ItemData.TextItemData) != null || (item as MovieStudio.Interop.ItemData.ThemeItemDataBackgroundWithText) != null;
		}

		public static bool IsVideoColorCorrectionEffect(MovieStudio.Controls.FilterEffects effect)
		{
			return (effect == MovieStudio.Controls.FilterEffects.Color);
		}

		public static bool IsVideoSharpenEffect(MovieStudio.Controls.FilterEffects effect)
		{
			return (effect == MovieStudio.Controls.FilterEffects.Sharpen);
		}

		/// <summary>
		/// True for the eight listed shader effects. Color and Sharpen, which have their own tests
		/// above, are not among them.
		/// </summary>
		public static bool IsSimpleShaderEffect(MovieStudio.Controls.FilterEffects effect)
		{
			return (effect == MovieStudio.Controls.FilterEffects.Sepia) || (effect == MovieStudio.Controls.FilterEffects.Greyscale) || (effect == MovieStudio.Controls.FilterEffects.Inverse) || (effect == MovieStudio.Controls.FilterEffects.Linoleum) || (effect == MovieStudio.Controls.FilterEffects.Nightvision) || (effect == MovieStudio.Controls.FilterEffects.OldMovie) || (effect == MovieStudio.Controls.FilterEffects.Tvset) || (effect == MovieStudio.Controls.FilterEffects.Water);
		}

		/// <summary>
		/// Any IReferenceItemData counts except ThemeItemDataBackground and its subclasses.
		/// </summary>
		public static bool IsReferenceItem(MovieStudio.Interop.ItemData.ItemData item)
		{
			return (item is MovieStudio.Interop.ItemData.IReferenceItemData && ((item as MovieStudio.Interop.ItemData.ThemeItemDataBackground) == null));
		}

		public static bool IsTransitionItem(MovieStudio.Interop.ItemData.ItemData item)
		{
			return (item as MovieStudio.Interop.ItemData.TransitionItemData) != null;
		}

		/// <summary>
		/// Starts at nIndex + 1, so the item at nIndex is never examined and -1 searches from 0. It
		/// returns the first chain item, or the first transition unless bIgnoreTransitions is set.
		/// Other item kinds are skipped, and reaching the end gives -1.
		/// </summary>
		public static int FindNextChainedItemIndex(List<MovieStudio.Interop.ItemData.ItemData> data, int nIndex, bool bIgnoreTransitions)
		{
			while (nIndex < (data.Count - 1)) // do not iterate to the last element but one - we cannot assume anything about the next because the last element was already the last
			{
				nIndex++; // Look at the next element
				if (utils.IsVideoPictureOrThemeBackgroundItem(data[nIndex]))
					return nIndex;

				if (!bIgnoreTransitions && utils.IsTransitionItem(data[nIndex]))
					return nIndex;
			}
			return -1;
		}

		/// <summary>
		/// Walks backwards past other item kinds and stops at the first chain item or transition.
		/// Its index is returned only when its kind matches bSearchTransition. With items [video,
		/// transition, text, video], nIndex 3 and bSearchTransition true, the text is skipped and 1
		/// is returned. With false the result is -1 because the transition comes first.
		/// </summary>
		public static int GetPrevChainedItemIndex(List<MovieStudio.Interop.ItemData.ItemData> data, int nIndex, bool bSearchTransition)
		{
			while (nIndex > 0)
			{
				nIndex--; // Look at the prev element
				if (utils.IsVideoPictureOrThemeBackgroundItem(data[nIndex]))
				{
					if (!bSearchTransition)
						return nIndex;
					else
						return -1;
				}
				else if (utils.IsTransitionItem(data[nIndex]))
				{
					if (!bSearchTransition)
						return -1;
					else
						return nIndex;
				}
			}
			return -1;
		}

		/// <summary>
		/// Mirror of GetPrevChainedItemIndex going forward. The first chain item or transition
		/// after nIndex decides the result, and the other kind yields -1.
		/// </summary>
		public static int GetNextChainedItemIndex(List<MovieStudio.Interop.ItemData.ItemData> data, int nIndex, bool bSearchTransition)
		{
			while (nIndex < (data.Count - 1)) // do not iterate to the last element but one - we cannot assume anything about the next because the last element was already the last
			{
				nIndex++; // Look at the next element
				if (utils.IsVideoPictureOrThemeBackgroundItem(data[nIndex]))
				{
					if (!bSearchTransition)
						return nIndex;
					else
						return -1;
				}
				else if (utils.IsTransitionItem(data[nIndex]))
				{
					if (!bSearchTransition)
						return -1;
					else
						return nIndex;
				}
			}
			return -1;
		}

		/// <summary>
		/// Converts a position in the time-sorted list into a position in the caller's list by looking up
		/// nGuid. nHelperIndex only decides between none (-1), append (Count) and a real lookup.
		/// </summary>
		private static int getDataIndexFromInternalIds(List<MovieStudio.Interop.ItemData.ItemData> data, long nGuid, int nHelperIndex)
		{
			if (nHelperIndex < 0)
				return -1;
			if (nHelperIndex >= data.Count)
				return data.Count;

			for (int i = 0; i < data.Count; i++)
			{
				if (data[i].UniqueId == nGuid)
					return i;
			}
			// An id not present in the caller's list also maps to Count, so the result means
			// append.
			return data.Count;
		}

		/// <summary>
		/// Result in the caller's own list order. bestFitIndex is the insert position, -1 for none
		/// or Count for append. referencedItemIndex is the hit item the insert refers to, or -1.
		/// </summary>
		public struct fittingResult
		{
			public int bestFitIndex;
			public int referencedItemIndex;
			public fittingResult(int nBestFitIndex, int nReferencedItemIndex)
			{
				this.bestFitIndex = nBestFitIndex;
				this.referencedItemIndex = nReferencedItemIndex;
			}
		}

		/// <summary>
		/// Indices point into the sorted copy, so each one carries the UniqueId that
		/// getDataIndexFromInternalIds uses to find it again in the caller's list. The id is -1
		/// when there is no item.
		/// </summary>
		private struct fittingResultInternal
		{
			public int bestFitIndex;
			public Int64 bestFitId;
			public int referencedItemIndex;
			public Int64 referencedItemId;

			public fittingResultInternal(int nBestFitIndex, Int64 nBestFitId, int nReferencedItemIndex, Int64 nReferencedItemId)
			{
				this.bestFitId = nBestFitId;
				this.bestFitIndex = nBestFitIndex;
				this.referencedItemIndex = nReferencedItemIndex;
				this.referencedItemId = nReferencedItemId;
			}
		}

		public static fittingResult FindBestFittingIndexToAddItemAtTimestamp(List<MovieStudio.Interop.ItemData.ItemData> data, long droppedItemId, double fTimestamp, MovieStudio.Interop.ThemeXml.ThemeItem.ThemePositionEnum preferedInsertPosition)
		{
			// The internal search below sorts its list in place by time, so it works on this
			// copy and the caller's list keeps its order. Both returned indices are translated
			// back into that order by UniqueId.
			List<MovieStudio.Interop.ItemData.ItemData> copyData = new List<MovieStudio.Interop.ItemData.ItemData>();
			for (int i = 0; i < data.Count; i++)
				copyData.Add(data[i]);

			// The data list is not modified here. Only copyData is sorted by the internal search.
			fittingResultInternal fiConverted = FindBestFittingIndexToAddItemAtTimestampInternal(copyData, droppedItemId, fTimestamp, preferedInsertPosition);
			int bestFitIndex = getDataIndexFromInternalIds(data, fiConverted.bestFitId, fiConverted.bestFitIndex);
			int referencedItemIndex = getDataIndexFromInternalIds(data, fiConverted.referencedItemId, fiConverted.referencedItemIndex);

			return new fittingResult(bestFitIndex, referencedItemIndex);
		}

		/// <summary>
		/// Returns an index, the first chain item after nId, or -1 when none follows or nId is at
		/// or beyond the end.
		/// </summary>
		private static int getNextVideoPictureOrThemeBackgroundItemId(List<MovieStudio.Interop.ItemData.ItemData> data, int nId)
		{
			if (nId >= data.Count)
				return -1;

			for(int i = nId+1; i<data.Count;i++)
			{
				if (IsVideoPictureOrThemeBackgroundItem(data[i]))
					return i;
			}
			return -1;
		}

		/// <summary>
		/// These four comparisons scale by 100000 and truncate toward zero, so differences in the
		/// fifth decimal place and below can vanish. 1.000004 and 1.0 both become 100000, so
		/// CompareABiggerB gives false and CompareABiggerEqualB gives true.
		/// </summary>
		public static bool CompareABiggerB(double a, double b)
		{
			int i_a = (int)(a * 100000);
			int i_b = (int)(b * 100000);

			return (i_a > i_b);
		}

		public static bool CompareABiggerEqualB(double a, double b)
		{
			int i_a = (int)(a * 100000);
			int i_b = (int)(b * 100000);

			return i_a >= i_b;
		}

		public static bool CompareASmallerB(double a, double b)
		{
			int i_a = (int)(a * 100000);
			int i_b = (int)(b * 100000);

			return i_a < i_b;
		}

		public static bool CompareASmallerEqualB(double a, double b)
		{
			int i_a = (int)(a * 100000);
			int i_b = (int)(b * 100000);

			return i_a <= i_b;
		}

		/// <summary>
		/// Negative timestamps give all -1, and an empty list gives insert at 0. After sorting by
		/// time, the chain items are visited in order. The first one that starts after fTimestamp
		/// gives an insert before it. One whose [StartTime, EndTime) covers fTimestamp is resolved
		/// by the preferred position. If neither happens the result is append.
		/// </summary>
		private static fittingResultInternal FindBestFittingIndexToAddItemAtTimestampInternal(List<MovieStudio.Interop.ItemData.ItemData> data, long droppedItemId, double fTimestamp, MovieStudio.Interop.ThemeXml.ThemeItem.ThemePositionEnum preferedInsertPosition)
		{
			if (fTimestamp < 0)
				return new fittingResultInternal(-1, -1, -1, -1);

			if (data.Count == 0)
				return new fittingResultInternal(0, -1, -1, -1);

			// Sorts the list it was given in place, which is why the public wrapper passes a copy.
			data.Sort(MovieStudio.TimelinePanel.TimelineUtils.AscItemDataTimeComparer);

			for (int i = 0; i < data.Count; i++)
			{
				var item = data[i];

				if (!IsTransitionItem(data[i]) && utils.IsVideoPictureOrThemeBackgroundItem(data[i]))
				{
                    // Computed for every chain item but only used by the tp_begin second-half
                    // branch.
                    int nNextMoveBackgroundItemId = getNextVideoPictureOrThemeBackgroundItemId(data, i);

					// Items are sorted, so this is the first chain item after the drop point and
					// the new item goes right before it.
					if (CompareABiggerB(item.StartTime, fTimestamp))
					{
						// NOTE: This means that the item is just left to the selected Items - ignore it if it is the same item as dragged.
						return new fittingResultInternal(i, item.UniqueId, -1, -1);
					}
					else if (CompareASmallerEqualB(item.StartTime, fTimestamp) && CompareABiggerB(item.EndTime, fTimestamp)) // hit exactly
					{
						// Dropping an item onto itself keeps its current position.
						if (item.UniqueId == droppedItemId)
							return new fittingResultInternal(i, item.UniqueId, -1, -1); // special case when the item has been dragged over itself
						else
						{
							if (preferedInsertPosition == MovieStudio.Interop.ThemeXml.ThemeItem.ThemePositionEnum.tp_begin)
							{
								// Midpoint of the hit item. For an item spanning 10 to 14 the
								// midpoint is 12: a drop at 11 inserts at the item and references
								// it, and a drop at 13 moves to the next chain item, or to append
								// when there is none.
								double fHalfDuration = (item.Duration / 2) + item.StartTime;
								if (utils.CompareASmallerEqualB(fTimestamp, fHalfDuration))
									return new fittingResultInternal(i, item.UniqueId, i, item.UniqueId);
								else
								{
									// insert before timecode, check if insert atrg place should be before or after
									if (nNextMoveBackgroundItemId < 0)
										return new fittingResultInternal(data.Count, -1, -1, -1);
									else if (nNextMoveBackgroundItemId < data.Count)
										return new fittingResultInternal(nNextMoveBackgroundItemId, data[nNextMoveBackgroundItemId].UniqueId, -1, -1);
									else
										return new fittingResultInternal(nNextMoveBackgroundItemId, -1, -1, -1);
								}
							}
							else if (preferedInsertPosition == MovieStudio.Interop.ThemeXml.ThemeItem.ThemePositionEnum.tp_end)
							{
                                // tp_end always inserts at the hit item's index and references it,
                                // whichever half was hit.
                                return new fittingResultInternal(i, item.UniqueId, i, item.UniqueId);
							}

							// ELSE: prefered insert position is: InsertToNextFreePosition

							int nReferenceIndexAt = i;			// start search for next possible videoPicture position
							int nNextNextVideoPictureOrTheme = getNextVideoPictureOrThemeBackgroundItemId(data, i);
							if (nNextNextVideoPictureOrTheme >= 0)			// if the current videoPicture are followed by more videoPictures - search the end of them
							{
								nReferenceIndexAt = nNextNextVideoPictureOrTheme;
								for (int j = nReferenceIndexAt; j < data.Count; j++)
								{
									var innerItem = data[j];
									if (!IsTransitionItem(innerItem) && utils.IsVideoPictureOrThemeBackgroundItem(innerItem))
									{
										if (CompareABiggerB(innerItem.StartTime, fTimestamp))
											break;		// videoPicturefollowed directly by another videoPicture
										else if (CompareASmallerEqualB(innerItem.StartTime, fTimestamp) && CompareABiggerB(innerItem.EndTime, fTimestamp))	// still slap in another videoPicture!
										{
											nReferenceIndexAt++;
											if (innerItem.UniqueId == droppedItemId)
												break;			// special case when drag item from position to position (Don't skip itself)
										}
									}
								}
							}

							// An index past the end means append, with no id to translate.
							if (nReferenceIndexAt < data.Count)
								return new fittingResultInternal(nReferenceIndexAt, data[nReferenceIndexAt].UniqueId, -1, -1);
							else
								return new fittingResultInternal(nReferenceIndexAt, -1, -1, -1);
						}
					}
				}
				// NOTE: if the item is a transition item then this is arranged in the fittingResult as referenced item and it is not calculated here
			}

			// No chain item starts after or covers fTimestamp, so the item is appended.
			return new fittingResultInternal(data.Count, -1, -1, -1);
		}


		/// <summary>
		/// Returns the first index whose StartTime is after fTimestamp, or at or after it when
		/// bInsertBeforeOnSameStartTime is set. Otherwise it returns Count. The list is expected to
		/// be sorted by StartTime. With starts [0, 5, 10] and fTimestamp 5 the result is 1 with the
		/// flag and 2 without it. An empty list gives 0, and a negative timestamp gives -1.
		/// </summary>
		public static int FindIndexToAddItemAtTimestamp(List<MovieStudio.Interop.ItemData.ItemData> data, double fTimestamp, bool bInsertBeforeOnSameStartTime)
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
		/// Null URI or null scheme gives false. CompareTo is a culture-sensitive, case-sensitive
		/// comparison, so "File" does not match "file".
		/// </summary>
		public static bool uriHasScheme(Peru.Uri uri, String scheme)
		{
			if (uri == null)
				return false;

			String sCurrScheme = uri.Scheme;
			if (sCurrScheme == null)
				return false;

			return (sCurrScheme.CompareTo(scheme) == 0);
		}


		/// <summary>
		/// The culture comes from sLanguage, falling back to "en-us". If both lookups fail the
		/// result is null. The size is treated as points and converted to 96 DPI units, so 12
		/// becomes 16.
		/// </summary>
		public static System.Windows.Media.FormattedText createTextObject(string sText, string sLanguage, double nSize, System.Windows.Media.Brush TextColor)
		{
			System.Globalization.CultureInfo cultureInfo = null;
			try
			{
				cultureInfo = System.Globalization.CultureInfo.GetCultureInfo(sLanguage);
			}
			catch (System.Exception)
			{
				cultureInfo = null;
			}

			try
			{
				if (cultureInfo == null)
					cultureInfo = System.Globalization.CultureInfo.GetCultureInfo("en-us");
			}
			catch (System.Exception)
			{
				cultureInfo = null;
			}
			if (cultureInfo == null)
				return null;


			return new System.Windows.Media.FormattedText( sText, cultureInfo, System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface("Verdana"), nSize * (96.0 / 72.0), TextColor);
		}

		/// <summary>
		/// Hours appear only above 3600 seconds, and fractions are dropped. 3725.7 gives "01:02:05"
		/// and 125 gives "2:05". Exactly 3600 stays in the short form as "60:00".
		/// </summary>
		public static string FormatTimeStringWOFrame(double fTime)
		{
			int nSeconds = (int)Math.Truncate(fTime);

			string sTime = String.Empty;

			if (nSeconds > 3600)
			{
				sTime = sTime + String.Format("{0:D2}", nSeconds / 3600) + ":";
				nSeconds = nSeconds % 3600;

				sTime = sTime + String.Format("{0:D2}", nSeconds / 60) + ":";
			}
			else {
				sTime = sTime + String.Format("{0:D1}", nSeconds / 60) + ":";
			}

			sTime = sTime + String.Format("{0:D2}", nSeconds % 60);

			return sTime;
		}

		/// <summary>
		/// Always prints hours:minutes:seconds,milliseconds with the milliseconds truncated. Values
		/// of 998 ms or more roll up into the next second, so 61.9985 gives "00:01:02,000" and
		/// 3725.5 gives "01:02:05,500".
		/// </summary>
		public static string FormatTimeString(double fTime)
		{
			int nSeconds = (int)Math.Truncate(fTime);
			int nMilliSec = (int)((fTime - nSeconds) * 1000);

			if (nMilliSec >= 998)
			{
				nSeconds++;
				nMilliSec = 000;
			}

			string sTime = String.Format("{0:D2}", nSeconds / 3600) + ":";
			nSeconds = nSeconds % 3600;

			sTime = sTime + String.Format("{0:D2}", nSeconds / 60) + ":";
			sTime = sTime + String.Format("{0:D2}", nSeconds % 60) + ",";
			sTime = sTime + String.Format("{0:D3}", nMilliSec);

			return sTime;
		}

		/// <summary>
		/// Listed values go through Lang._ with a key and an English default. Other values fall
		/// back to the enum member name.
		/// </summary>
		public static string TextEffectToString(MovieStudio.Interop.ItemData.TextItemData.FontEffect fontEffect)
		{
			switch (fontEffect)
			{
				case MovieStudio.Interop.ItemData.TextItemData.FontEffect.None:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.FontEffect.None", "None");
				case MovieStudio.Interop.ItemData.TextItemData.FontEffect.FadeInOut:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.FontEffect.FadeInOut", "Fade In/Out");
				default:
					return fontEffect.ToString();
			}
		}

		/// <summary>
		/// The MainThemes and ThemeItems cases have different keys but the same default label
		/// "Themes". Unlisted file types show their enum name.
		/// </summary>
		public static string FileTypesToString(MovieStudio.Interop.Filetypes filetype)
		{
			// NOTE: did we have to take care of localization? might be, as they are displayed in a browser...?
			switch (filetype)
			{
				case MovieStudio.Interop.Filetypes.ftMovie:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.FileType.Movie", "Movies");
				case MovieStudio.Interop.Filetypes.ftEffects:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.FileType.Effects", "Effects");
				case MovieStudio.Interop.Filetypes.ftOverlays:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.FileType.Overlays", "Overlays");
				case MovieStudio.Interop.Filetypes.ftAudio:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.FileType.Audio", "Audio");
				case MovieStudio.Interop.Filetypes.ftPicture:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.FileType.Picture", "Pictures");
				case MovieStudio.Interop.Filetypes.ftMainThemes:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.FileType.MainThemes", "Themes");
				case MovieStudio.Interop.Filetypes.fThemeItems:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.FileType.ThemeItems", "Themes");
				case MovieStudio.Interop.Filetypes.fFilters:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.FileType.Filters", "Filters");

				default:
					return filetype.ToString();
			}
		}

		/// <summary>
		/// Each preset goes through Lang._ with its own key and an English default. Presets without
		/// a case show their enum name.
		/// </summary>
		public static string EqualizerPresetToString(MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum preset)
		{
			switch (preset)
			{
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_custom:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.custom", "Custom");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_linear:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.linear", "No effect");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_increasebass:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.increasebass", "Increase bass");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_decreasebass:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.decreasebass", "Decrease bass");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_increaseheights:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.increaseheights", "Increase heights");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_decreaseheights:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.decreaseheigths", "Decrease heights");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_loudness:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.loudness", "Loudness");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_acoustic:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.acousting", "Acoustic");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_dance:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.dance", "Dance");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_electronic:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.electronic", "Electronic");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_singing:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.singing", "Singing");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_hall:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.hall", "Hall");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_hiphop:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.hiphop", "HipHop");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_jazz:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.jazz", "Jazz");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_classic:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.classic", "Classic");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_latin:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.latin", "Latin");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_pop:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.pop", "Pop");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_rnb:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.rnb", "R'n'B");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_rock:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.rock", "Rock");
				case MovieStudio.Interop.ItemData.AudioEqualizerEffect.PresetEnum.preset_voice:
					return Ash_Lang2.Interop.Lang._("MovieStudio.utils.Equalizer.voice", "Voice");
				default:
					return preset.ToString();
			}
		}

		/// <summary>
		/// Reads WPF's non-public UIElement.EventHandlersStore property and calls its
		/// GetRoutedEventHandlers method through reflection. It returns null when the element has
		/// no handler store yet. This depends on WPF internals with these exact names.
		/// </summary>
		public static RoutedEventHandlerInfo[] GetRoutedEventHandlers(UIElement element, RoutedEvent routedEvent)
		{
			 var eventHandlersStoreField = typeof(UIElement).GetProperty("EventHandlersStore", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			object eventHandlersStoreObject = eventHandlersStoreField.GetValue(element, null);

			if (eventHandlersStoreObject != null)
			{
				Type eventHandlersStoreType = eventHandlersStoreObject.GetType();
				var getRoutedEventHandlers = eventHandlersStoreType.GetMethod("GetRoutedEventHandlers", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
				return (RoutedEventHandlerInfo[])getRoutedEventHandlers.Invoke(eventHandlersStoreObject, new object[] { routedEvent });
			}
			return null;
		}

		/// <summary>
		/// Detaches every handler registered on the control for UIElement.MouseUpEvent, as found by
		/// GetRoutedEventHandlers. Each one is cast to MouseButtonEventHandler before removal.
		/// </summary>
		public static void CleanMouseButtonUpEvents(System.Windows.Controls.UserControl el)
		{
			var eventHandlers = utils.GetRoutedEventHandlers(el, System.Windows.UIElement.MouseUpEvent);
			if (eventHandlers != null)
			{
                foreach (var eventHandler in eventHandlers)
				{
					// the trackbar elements will have a mouse-up function bound which will cause an exception
					el.MouseUp -= (System.Windows.Input.MouseButtonEventHandler)eventHandler.Handler;
				}
			}
		}

		/// <summary>
		/// Placeholders are replaced after localization, so translations can keep the %APPNAME% and
		/// %EXTENSION% tokens. Both occurrences of %EXTENSION% become
		/// GlobalDefines.MovieEditorProjectExtension.
		/// </summary>
		public static String GetFilterStringForProject()
		{
			return ((Ash_Lang2.Interop.Lang._("MovieStudio.utils.AppProjectFiles", "%APPNAME% project files") + " (*%EXTENSION%)|*%EXTENSION%").Replace("%APPNAME%", Codeman.ApplicationName)).Replace("%EXTENSION%", GlobalDefines.MovieEditorProjectExtension);
		}

		public static String GetFilterStringForSubtitleTypes()
		{
			return Ash_Lang2.Interop.Lang._("MovieStudio.utils.AllFiles", "All supported files") + "|*.srt";
		}

		/// <summary>
		/// With extensions ".mp4" and ".avi" the result is "All supported files|*.mp4;*.avi|mp4
		/// file (*.mp4)|*.mp4|avi file (*.avi)|*.avi". Each extension must begin with a dot,
		/// because Substring(1) drops its first character for the label. Duplicates across file
		/// types are repeated, and no extensions gives "".
		/// </summary>
		public static String GetFilterStringForFileTypes(MovieStudio.Interop.Filetypes[] filetypes)
		{
            // NOTE: this is for the browse file load dialog!
            string sFileName = Ash_Lang2.Interop.Lang._("MovieStudio.utils.File", "file");
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			List<string> extensions = new List<string>();

			foreach (var filetype in filetypes)
			{
				// Each extension list is disposed as soon as its strings have been copied into the
				// local list.
				using (MovieStudio.Interop.FileExtensions fileExtensions = MovieStudio.Interop.Moviestudio.Instance.GetFileExtensions(filetype))
				{
					foreach (String ext in fileExtensions)
						extensions.Add(ext);
				}
			}

			#region CREATE_FILTER_STRING
			if (extensions.Count > 0)
			{
				builder.Append(Ash_Lang2.Interop.Lang._("MovieStudio.utils.AllFiles", "All supported files")).Append("|");
				bool bIsFirst = true;
				foreach (string itemExt in extensions)
				{
					if (!bIsFirst)
						builder.Append(";");
					bIsFirst = false;
					builder.Append("*").Append(itemExt);
				}

				foreach (string sExtension in extensions)
				{
					builder.Append("|");
					builder.Append(sExtension.Substring(1)).Append(" ").Append(sFileName).Append(" (*").Append(sExtension).Append(")|*").Append(sExtension);
				}
			}
			#endregion

			return builder.ToString();
		}

		/// <summary>
		/// Tests from itself and then each visual parent upward, and returns the first match of
		/// type T. The walk stops before reaching parent or at the root, giving null when nothing
		/// matches. Passing null for parent searches up to the root.
		/// </summary>
		public static T FindParentItem<T>(object from, DependencyObject parent) where T : class
		{
			T ret = default(T);
			DependencyObject current = from as DependencyObject;
			while (ret == null && current != null && current != parent)
			{
				if (current is T)
				{
					ret = (T)(object)current;
					break;
				}
				current = System.Windows.Media.VisualTreeHelper.GetParent(current);
			}
			return ret;
		}


		/// <summary>
		/// Timestamps below one snap step give nSnapDelta instead of 0. Larger ones are floored to
		/// a multiple. With delta 5, 2.0 gives 5, 7.9 gives 5 and 12.3 gives 10.
		/// </summary>
		public static int getSnappedTime(double fTimestamp, int nSnapDelta)
		{
			if (fTimestamp < nSnapDelta) //delta value cannot be 0 ever -> enforce at least one snap per sec
				return nSnapDelta;

			return ((int)(fTimestamp / nSnapDelta)) * nSnapDelta;
		}

		/// <summary>
		/// Text in the box may not exceed the number of digits (nMaxDigitCount) unless some text is selected.
		/// Only number input and edit relevant keys are allowed
		/// </summary>
		/// <param name="e">Key args from text box</param>
		/// <param name="box">Text box to interact with</param>
		/// <param name="nMaxDigitCount">How many digits may the box contain</param>
		public static void CheckKeyDownTimeEdit(System.Windows.Input.KeyEventArgs e, System.Windows.Controls.TextBox box, int nMaxDigitCount)
		{
			// For keys other than the editing and navigation keys listed here, input is refused
			// once the text has reached nMaxDigitCount, unless some text is selected for
			// replacement.
			bool bNothingToPress = true;
			if (box != null && e.Key != System.Windows.Input.Key.Back && e.Key != System.Windows.Input.Key.Delete && e.Key != System.Windows.Input.Key.Insert &&
				e.Key != System.Windows.Input.Key.Left && e.Key != System.Windows.Input.Key.Right && e.Key != System.Windows.Input.Key.Tab &&
				e.Key != System.Windows.Input.Key.Return && e.Key != System.Windows.Input.Key.Return && e.Key != System.Windows.Input.Key.Escape && e.Key != System.Windows.Input.Key.Home && e.Key != System.Windows.Input.Key.End)
				bNothingToPress = (box.Text.Length < nMaxDigitCount) || (box.SelectedText.Length> 0);

			if (!bNothingToPress)
			{
				e.Handled = true;
				return;
			}

			// Numpad digits and the numpad decimal key. The test below refuses them with any
			// modifier held.
			bool bKeyIsNUmLockOrNumKey = (e.Key >= System.Windows.Input.Key.NumPad0 && e.Key <= System.Windows.Input.Key.NumPad9) || e.Key == System.Windows.Input.Key.Decimal;
			bool isNumKey = (e.Key >= System.Windows.Input.Key.D0 && e.Key <= System.Windows.Input.Key.D9) || e.Key == System.Windows.Input.Key.OemPeriod;

			if (isNumKey)
			{
				// Top-row digits and the period are refused with any modifier, including Shift,
				// which on many layouts types a symbol instead.
				if ((System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None))
				{
					e.Handled = true;
					return;
				}
			}
			if (bKeyIsNUmLockOrNumKey)
			{
				if ((System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None))
				{
					e.Handled = true;
					return;
				}
			}

			// True for any modifier combination except none or Shift alone, so Ctrl+V and similar
			// shortcuts pass while Shift+letter does not.
			bool ctrl_Pressed = (System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None) &&
				(System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Shift); // Enable editor shortcuts (ctrl+v for example) but allow ctars and shift+key
			// This list also contains Up, Down, Next and Prior, which are not exempt from the
			// length check above. Those keys are therefore refused while the box is full and
			// nothing is selected.
			bool isCursorOrFunctionKey = (e.Key == System.Windows.Input.Key.Back || e.Key == System.Windows.Input.Key.Delete || e.Key == System.Windows.Input.Key.Insert ||
								e.Key == System.Windows.Input.Key.Down || e.Key == System.Windows.Input.Key.Left || e.Key == System.Windows.Input.Key.Right ||
								e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Tab || e.Key == System.Windows.Input.Key.Next ||
								e.Key == System.Windows.Input.Key.Prior || e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Return ||
								e.Key == System.Windows.Input.Key.Escape || e.Key == System.Windows.Input.Key.Home || e.Key == System.Windows.Input.Key.End);
			// Suppresses every key that is not a digit, an edit or navigation key, or a shortcut
			// with a non-Shift modifier.
			e.Handled = !isCursorOrFunctionKey && !ctrl_Pressed && !isNumKey && ! bKeyIsNUmLockOrNumKey;
		}

		/// <summary>
		/// Each cut's span, from fStartTime to fEndTime, is removed from the source, giving
		/// CuttingCounts + 1 segments. Each segment starts on the timeline at the previous one's
		/// EndTime. With player range 0 to 60 and cuts (10,20) and (30,35), the source spans are
		/// 0-10, 20-30 and 35-60. Cuts are used in index order.
		/// </summary>
		public static List<MovieStudio.Interop.ItemData.VideoItemData> CreateSplittedItemDatas(Peru.Uri videoUri, double videoSourceDuration, ICuttingDataProvider CuttingDataprovider)
		{
			var datas = new List<MovieStudio.Interop.ItemData.VideoItemData>();
			double time = 0.0;

			MovieStudio.Interop.ItemData.VideoItemData data = new MovieStudio.Interop.ItemData.VideoItemData();
			data.Init(videoUri, videoSourceDuration);
			data.StartTime = time;
			data.VideoStartTime = CuttingDataprovider.VideoStartTimeForPlayer;

			for (int i = 0; i < CuttingDataprovider.CuttingCounts; ++i)
			{
				var cut = CuttingDataprovider.GetCut(i);

                data.Duration = cut.fStartTime - data.VideoStartTime;
				time = data.EndTime;

                datas.Add(data);

				data = new MovieStudio.Interop.ItemData.VideoItemData();
				data.Init(videoUri, videoSourceDuration);
				data.StartTime = time;
				data.VideoStartTime = cut.fEndTime;
			}

			// The last segment runs from the end of the last cut, or from the player start when
			// there are no cuts, to the player end time.
			data.Duration = CuttingDataprovider.VideoEndTimeForPlayer - data.VideoStartTime;
			datas.Add(data);

			return datas;
		}

		/// <summary>
		/// Unlisted types keep the defaults set first: Arial, 100, white. Small, midsize and big
		/// map to 72, 100 and 160, in white or black.
		/// </summary>
		static internal void OverlayTypeToFontSettings(MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType type, out string sFontFamily, out double fFontSize, out System.Windows.Media.Color fontColor)
		{
			sFontFamily = "Arial";
			fFontSize = 100;
			fontColor = System.Windows.Media.Colors.White;

			switch(type)
			{
				case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_SmallWhiteText:
					sFontFamily = "Arial";
					fFontSize = 72;
					fontColor = System.Windows.Media.Colors.White;
					break;
				case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_MidsizeWhiteText:
					sFontFamily = "Arial";
					fFontSize = 100;
					fontColor = System.Windows.Media.Colors.White;
					break;
				case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_BigWhiteText:
					sFontFamily = "Arial";
					fFontSize = 160;
					fontColor = System.Windows.Media.Colors.White;
					break;
				case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_SmallBlackText:
					sFontFamily = "Arial";
					fFontSize = 72;
					fontColor = System.Windows.Media.Colors.Black;
					break;
				case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_MidsizeBlackText:
					sFontFamily = "Arial";
					fFontSize = 100;
					fontColor = System.Windows.Media.Colors.Black;
					break;
				case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_BigBlackText:
					sFontFamily = "Arial";
					fFontSize = 160;
					fontColor = System.Windows.Media.Colors.Black;
					break;
			}
		}

		/// <summary>
		/// Listed codecs get fixed English names. Any other codec gets a localized "Unknown".
		/// </summary>
		static internal string CodecIdToA(Amf2_Mediainfo.Interop.Stream.CodecIDs id)
		{
			switch(id)
            {
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_AVC:
                    return "AVC";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_AAC:
                    return "AAC";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_WAV:
                    return "WAV";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_MpegVideo:
                    return "Mpeg Video";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_MPegAudio:
                    return "Mpeg Audio";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_VC1:
                    return "VC1";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_WMA:
                    return "WMA";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_DolbyDigital:
                    return "Dolby Digital";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_Mpeg4:
                    return "Mpeg-4";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_Flac:
                    return "Flac";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_OggVorbis:
                    return "Ogg/Vorbis";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_MP3:
                    return "MP3";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_MP2:
                    return "MP2";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_AMR:
                    return "AMR";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_OPUS:
                    return "OPUS";
                case Amf2_Mediainfo.Interop.Stream.CodecIDs.CodecID_MJPEG:
                    return "MJPEG";
				default:
					return Ash_Lang2.Interop.Lang._("MovieStudio.Utils.CodecIdToA.unknown", "Unknown");
			}
		}

		/// <summary>
		/// Unlisted overlay types give "--" without localization.
		/// </summary>
		static internal string OverlayTypeToA(MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType type)
		{
			switch (type)
			{
				case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_SmallWhiteText:
					return Ash_Lang2.Interop.Lang._("MovieStudio.Utils.OverlayType.SmallWhiteText", "Small white text");
				case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_MidsizeWhiteText:
					return Ash_Lang2.Interop.Lang._("MovieStudio.Utils.OverlayType.MidsizeWhiteText", "Midsize white text");
				case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_BigWhiteText:
					return Ash_Lang2.Interop.Lang._("MovieStudio.Utils.OverlayType.BigWhiteText", "Big white text");
				case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_SmallBlackText:
					return Ash_Lang2.Interop.Lang._("MovieStudio.Utils.OverlayType.SmallBlackText", "Small black text");
				case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_MidsizeBlackText:
					return Ash_Lang2.Interop.Lang._("MovieStudio.Utils.OverlayType.MidsizeBlackText", "Midsize black text");
				case MovieStudio.Classes.AccordionItems.OverlayPreviewItem.OverlayType.ot_BigBlackText:
					return Ash_Lang2.Interop.Lang._("MovieStudio.Utils.OverlayType.BigBlackText", "Big black text");
				default:
					return "--";
			}
		}

		/// <summary>
		/// Returns an object holding a localized phase label, or "--" for unlisted phases.
		/// </summary>
		static internal object EncoderPhaseToString(ProjectEncoder.EncoderPhase phase)
		{
			switch (phase)
			{
				case ProjectEncoder.EncoderPhase.Burning:
					return Ash_Lang2.Interop.Lang._("MovieStudio.Utils.EncoderPhase.burning", "Burning...");
				case ProjectEncoder.EncoderPhase.Copying:
					return Ash_Lang2.Interop.Lang._("MovieStudio.Utils.EncoderPhase.copying", "Copying...");
				case ProjectEncoder.EncoderPhase.Encoding:
					return Ash_Lang2.Interop.Lang._("MovieStudio.Utils.EncoderPhase.encoding", "Encoding...");
				default:
					return "--";
			}
		}

		/// <summary>
		/// Equal when all four components differ by less than 0.00001.
		/// </summary>
		public static bool IsEqualMovieStudioRect(MovieStudio.Interop.ItemData.MovieStudioRect r1, MovieStudio.Interop.ItemData.MovieStudioRect r2)
		{
			if (IsDoubleEqual(r1.x, r2.x) &&
				IsDoubleEqual(r1.y, r2.y) &&
				IsDoubleEqual(r1.w, r2.w) &&
				IsDoubleEqual(r1.h, r2.h))
				return true;
			return false;
		}

		/// <summary>
		/// The default rectangle is x 0, y 0, w 1, h 1, compared with the same tolerance.
		/// </summary>
		public static bool IsDefaultMovieStudioRect(MovieStudio.Interop.ItemData.MovieStudioRect r)
		{
			if (IsDoubleEqual(r.x, 0) &&
				IsDoubleEqual(r.y, 0) &&
				IsDoubleEqual(r.w, 1) &&
				IsDoubleEqual(r.h, 1))
				return true;
			return false;
		}

		/// <summary>
		/// Both tests are strict, so a difference exactly equal to epsilon counts neither as equal
		/// nor as not equal.
		/// </summary>
		public static bool IsDoubleEqual(double d1, double d2, double epsilon = 0.00001)
		{
			return Math.Abs(d1 - d2) < epsilon;
		}

		public static bool IsDoubleNotEqual(double d1, double d2, double epsilon = 0.00001)
		{
			return Math.Abs(d1 - d2) > epsilon;
		}

		/// <summary>
		/// Maps NaN to 0 and the infinities to double.MinValue and double.MaxValue. Finite values
		/// pass through unchanged.
		/// </summary>
		public static double EnsureDoubleVal(double fValue)
		{
			if(double.IsNaN(fValue))
				return (double)0;
			if(double.IsNegativeInfinity(fValue))
				return double.MinValue;
			if(double.IsPositiveInfinity(fValue))
				return double.MaxValue;
			return fValue;
		}

		/// <summary>
		/// Calls CleanUp on the first page and then on each page it returns, stopping when CleanUp
		/// returns null.
		/// </summary>
		public static void CleanUpWizardPageSequence(MovieStudio.Controls.BaseWizardPage firstPage)
		{
			MovieStudio.Controls.BaseWizardPage nextPage = firstPage;
			while (nextPage != null)
				nextPage = nextPage.CleanUp();
		}
	}
}
