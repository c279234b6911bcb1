/*
 * Wraps a native encoding library so managed callers can encode lists of items into video or audio
 * files, author DVD and Blu-ray folders, estimate disc quality, burn or erase discs, and copy a
 * folder with progress. Each encode or quality method turns its managed inputs into an array of
 * native pointers and converts URIs to strings and booleans to MovieStudioBool. It then calls the
 * matching native export. Encoding reports progress through callbackFunction to the
 * VideoEncoderCallback event. Burning, erasing and CopyFolder report a fraction through
 * VideoEncoderBurnCallback. Every call that takes a user-data pointer passes IntPtr.Zero, and the
 * callbacks reach this instance through the delegate itself.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.Profile;
using Peru;

namespace MovieStudio.Interop.Video
{
    /// <summary>
    /// Holds no native instance of its own. Each method builds its arguments fresh, and the two
    /// event subscriptions are the only state kept between calls.
    /// </summary>
    public class VideoEncoder
    {
        /// <summary>
        /// Raised by callbackFunction for each native progress report during Encode, EncodeAudio,
        /// EncodeBluray and EncodeDVD. A false return is converted to MS_FALSE and handed back to
        /// the native encoder.
        /// </summary>
        public delegate bool VideoEncoderCallbackEvent(VideoEncoder encoder, VideoEncoderProgress progress);
        /// <summary>
        /// Native-facing shape of the encode progress callback. callbackFunction wraps the first
        /// pointer as a VideoEncoderProgress and ignores the user-data pointer.
        /// </summary>
        private delegate Constants.MovieStudioBool VideoEncoderCallbackNative(IntPtr a_EncoderProgress, IntPtr a_pUserData);
        /// <summary>
        /// Raised with a progress fraction during disc burn or erase, and by CopyFolder with copied
        /// bytes over total bytes. In CopyFolder, a false return ends the copy and makes it return
        /// false.
        /// </summary>
        public delegate bool VideoEncoderBurnCallbackEvent(VideoEncoder encoder, double fProgress);
        private delegate Constants.MovieStudioBool VideoEncoderBurnCallbackNative(double a_DproProgress, IntPtr a_pUserData);
        private delegate void VideoEncoderErrorCallbackNative(IntPtr a_suri, IntPtr a_pUserData);

        public event VideoEncoderCallbackEvent VideoEncoderCallback;
        public event VideoEncoderBurnCallbackEvent VideoEncoderBurnCallback;

        /// <summary>
        /// All imports use StdCall. String parameters marshal as UTF-16 LPWStr, and callback
        /// delegates are marshaled as function pointers.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_videoencoder_burnDVD(
            IntPtr a_pAdav, IntPtr a_pAdavDrive, [MarshalAs(UnmanagedType.LPWStr)] string a_sFolderURI, 
            [MarshalAs(UnmanagedType.LPWStr)] string a_sTitle, double a_fWriteSpeed,
            VideoEncoderBurnCallbackNative a_pCallback, IntPtr a_pUserData);


        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_videoencoder_burnBluray(
            IntPtr a_pAdav, IntPtr a_pAdavDrive, [MarshalAs(UnmanagedType.LPWStr)] string a_sFolderURI,
            [MarshalAs(UnmanagedType.LPWStr)] string a_sTitle, double a_fWriteSpeed,
            VideoEncoderBurnCallbackNative a_pCallback, IntPtr a_pUserData);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_videoencoder_eraseDisc(
            IntPtr a_pAdav, IntPtr a_pAdavDrive,
            VideoEncoderBurnCallbackNative a_pCallback, IntPtr a_pUserData);


        /// <summary>
        /// SizeParamIndex = 1 ties the marshaled length of the pointer array to the count argument,
        /// which every wrapper sets to the array's Length.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_amf2_videoencoder_encodeVideo(
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] a_pItemdatas, int a_nItemDataCount, [MarshalAs(UnmanagedType.LPWStr)] string a_sTargetURI,
            IntPtr a_pVideoFormat, IntPtr a_pAudioFormat, IntPtr a_pBitrateCalculatorResult, int a_nFrameRateNum, int a_nFrameRateDen, VideoEncoderCallbackNative a_pCallback, IntPtr a_pUserData);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_amf2_videoencoder_encodeAudio(
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] a_pItemdatas, int a_nItemDataCount, [MarshalAs(UnmanagedType.LPWStr)] string a_sTargetURI,
            IntPtr a_pAudioFormat, int a_nAudioQualityIndex, VideoEncoderCallbackNative a_pCallback, IntPtr a_pUserData);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_amf2_videoencoder_encodeBluray(
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] a_pItemdatas, int a_nItemDataCount, [MarshalAs(UnmanagedType.LPWStr)] string a_sProfileFolderURI,
            [MarshalAs(UnmanagedType.LPWStr)] string a_sTargetFolderURI, [MarshalAs(UnmanagedType.LPWStr)] string a_sSelectedMenuURI,
            [MarshalAs(UnmanagedType.LPWStr)] string a_sDiscTitle, Constants.MovieStudioBool a_bIsPal, Constants.MovieStudioBool a_bIs720,
            BlurayMediaSize a_nBlurayMediaSize,
            VideoEncoderCallbackNative a_pCallback, IntPtr a_pUserData);


        /// <summary>
        /// Returns a quality estimate as a double and takes no callback, so it raises no progress
        /// events.
        /// </summary>
        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_amf2_videoencoder_getBlurayQuality(
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] a_pItemdatas, int a_nItemDataCount, [MarshalAs(UnmanagedType.LPWStr)] string a_sProfileFolderURI,
            [MarshalAs(UnmanagedType.LPWStr)] string a_sSelectedMenuURI, Constants.MovieStudioBool a_bIsPal, Constants.MovieStudioBool a_bIs720,
            BlurayMediaSize a_nBlurayMediaSize);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_amf2_videoencoder_encodeDVD(
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] a_pItemdatas, int a_nItemDataCount, [MarshalAs(UnmanagedType.LPWStr)] string a_sProfileFolderURI,
            [MarshalAs(UnmanagedType.LPWStr)] string a_sTargetFolderURI, [MarshalAs(UnmanagedType.LPWStr)] string a_sSelectedMenuURI,
            [MarshalAs(UnmanagedType.LPWStr)] string a_sDiscTitle, Constants.MovieStudioBool a_bIsPal, Constants.MovieStudioBool a_bIs169,
            DVDMediaSize a_nBlurayMediaSize,
            VideoEncoderCallbackNative a_pCallback, IntPtr a_pUserData);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_amf2_videoencoder_getDVDQuality(
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] a_pItemdatas, int a_nItemDataCount, [MarshalAs(UnmanagedType.LPWStr)] string a_sProfileFolderURI,
            [MarshalAs(UnmanagedType.LPWStr)] string a_sSelectedMenuURI, Constants.MovieStudioBool a_bIsPal, Constants.MovieStudioBool a_bIs169,
            DVDMediaSize a_nDVDMediaSize);


        /// <summary>
        /// Reads videoFormat.Instance, audioFormat.Instance and bitrateCalculatorResult.Instance
        /// directly, so none of them may be null. The frame rate is a numerator/denominator pair,
        /// for example 30000 and 1001 for about 29.97 frames per second.
        /// </summary>
        public bool Encode(List<ItemData.ItemData> aItemData, Peru.Uri targetUri,
            Profile.Video videoFormat, Profile.Audio audioFormat, BitrateCalculatorResult bitrateCalculatorResult,
            int nFrameRateNum, int nFrameRateDen)
        {
            IntPtr[] inputProfiles = getItemDataIntPtrArray(aItemData);
            return Constants.Converter.Convert(moviestudio_amf2_videoencoder_encodeVideo(inputProfiles, inputProfiles.Length,
                targetUri.ToString(), videoFormat.Instance, audioFormat.Instance, bitrateCalculatorResult.Instance, nFrameRateNum,
                nFrameRateDen, callbackFunction, IntPtr.Zero));
        }

        /// <summary>
        /// Same flow as Encode but without a video format or bitrate result. nAudioQualityIndex is
        /// forwarded without any check.
        /// </summary>
        public bool EncodeAudio(List<ItemData.ItemData> aItemData, Peru.Uri targetUri,
            Profile.Audio audioFormat, int nAudioQualityIndex)
        {
            IntPtr[] inputProfiles = getItemDataIntPtrArray(aItemData);
            return Constants.Converter.Convert(moviestudio_amf2_videoencoder_encodeAudio(inputProfiles, inputProfiles.Length,
                targetUri.ToString(), audioFormat.Instance, nAudioQualityIndex,
                callbackFunction, IntPtr.Zero));
        }

        /// <summary>
        /// Passed to native by value, so declaration order fixes the numbers: ms_25gb is 0 and
        /// ms_50gb is 1.
        /// </summary>
        public enum BlurayMediaSize
        {
            ms_25gb,
            ms_50gb
        }

        /// <summary>
        /// Takes VideoEncoderInput groups rather than single items. profileFolderURI and
        /// targetFolderURI must be non-null, while a null menu theme or disc title is sent as an
        /// empty string.
        /// </summary>
        public bool EncodeBluray(List<VideoEncoderInput> aVideoEncoderInput, Peru.Uri profileFolderURI, Peru.Uri targetFolderURI, Peru.Uri selectedMenuThemeURI, string sDiscTitle, bool bIsPal, bool bIs720, BlurayMediaSize nBlurayMediaSize)
        {
            IntPtr[] inputProfiles = getVideoEncoderInputPtrArray(aVideoEncoderInput);
            return Constants.Converter.Convert(moviestudio_amf2_videoencoder_encodeBluray(inputProfiles, inputProfiles.Length, profileFolderURI.ToString(), targetFolderURI.ToString(), selectedMenuThemeURI != null ? selectedMenuThemeURI.ToString() : "", sDiscTitle != null ? sDiscTitle : "",
                Constants.Converter.Convert(bIsPal), Constants.Converter.Convert(bIs720), nBlurayMediaSize, callbackFunction, IntPtr.Zero));
        }

        /// <summary>
        /// Passed by value in declaration order: MiniDVD is 0, DVD_4 is 1 and DVD_8 is 2.
        /// </summary>
        public enum DVDMediaSize
        {
            MiniDVD,
            DVD_4,
            DVD_8
        }

        /// <summary>
        /// Mirrors EncodeBluray, with bIs169 in place of bIs720 and the DVD media sizes.
        /// </summary>
        public bool EncodeDVD(List<VideoEncoderInput> aVideoEncoderInput, Peru.Uri profileFolderURI, Peru.Uri targetFolderURI, Peru.Uri selectedMenuThemeURI, string sDiscTitle, bool bIsPal, bool bIs169, DVDMediaSize nDVDMediaSize)
        {
            IntPtr[] inputProfiles = getVideoEncoderInputPtrArray(aVideoEncoderInput);
            return Constants.Converter.Convert(moviestudio_amf2_videoencoder_encodeDVD(inputProfiles, inputProfiles.Length, profileFolderURI.ToString(), targetFolderURI.ToString(), selectedMenuThemeURI != null ? selectedMenuThemeURI.ToString() : "", sDiscTitle != null ? sDiscTitle : "",
                Constants.Converter.Convert(bIsPal), Constants.Converter.Convert(bIs169), nDVDMediaSize, callbackFunction, IntPtr.Zero));
        }

        /// <summary>
        /// Returns the native estimate unchanged and writes no output. profileFolderURI must be
        /// non-null, and a null menu theme is sent as an empty string.
        /// </summary>
        public double GetDVDQuality(List<VideoEncoderInput> aVideoEncoderInput, Peru.Uri profileFolderURI, Peru.Uri selectedMenuThemeURI, string sDiscTitle, bool bIsPal, bool bIs169, DVDMediaSize nDVDMediaSize)
        {
            IntPtr[] inputProfiles = getVideoEncoderInputPtrArray(aVideoEncoderInput);
            return (moviestudio_amf2_videoencoder_getDVDQuality(inputProfiles, inputProfiles.Length, profileFolderURI.ToString(), selectedMenuThemeURI != null ? selectedMenuThemeURI.ToString() : "",
                Constants.Converter.Convert(bIsPal), Constants.Converter.Convert(bIs169), nDVDMediaSize));
        }

        /// <summary>
        /// Same as GetDVDQuality, but with the Blu-ray 720 flag and Blu-ray media size.
        /// </summary>
        public double GetBlurayQuality(List<VideoEncoderInput> aVideoEncoderInput, Peru.Uri profileFolderURI, Peru.Uri selectedMenuThemeURI, string sDiscTitle, bool bIsPal, bool bIs720, BlurayMediaSize nBlurayMediaSize)
        {
            IntPtr[] inputProfiles = getVideoEncoderInputPtrArray(aVideoEncoderInput);
            return (moviestudio_amf2_videoencoder_getBlurayQuality(inputProfiles, inputProfiles.Length, profileFolderURI.ToString(), selectedMenuThemeURI != null ? selectedMenuThemeURI.ToString() : "",
                Constants.Converter.Convert(bIsPal), Constants.Converter.Convert(bIs720), nBlurayMediaSize));
        }

        /// <summary>
        /// Copies each input's Instance pointer in list order. An empty list gives a zero-length
        /// array and a count of 0, and a null list throws on Count.
        /// </summary>
        private static IntPtr[] getVideoEncoderInputPtrArray(List<VideoEncoderInput> a_aItemData)
        {
            IntPtr[] arr = new IntPtr[a_aItemData.Count];
            for (int i = 0; i < a_aItemData.Count; i++)
                arr[i] = a_aItemData[i].Instance;
            return arr;
        }

        /// <summary>
        /// Same flattening for the ItemData lists used by Encode and EncodeAudio.
        /// </summary>
        private static IntPtr[] getItemDataIntPtrArray(List<ItemData.ItemData> a_aItemData)
        {
            IntPtr[] arr = new IntPtr[a_aItemData.Count];
            for (int i = 0; i < a_aItemData.Count; i++)
                arr[i] = a_aItemData[i].Instance;
            return arr;
        }

        /// <summary>
        /// Wraps the native progress pointer in a new VideoEncoderProgress for each report. With
        /// several subscribers, invoking the event returns only the last handler's answer; with
        /// none, MS_TRUE is returned.
        /// </summary>
        private Constants.MovieStudioBool callbackFunction(IntPtr a_pProgress, IntPtr a_pUserData)
        {
            if (VideoEncoderCallback != null)
            {
                return Constants.Converter.Convert(VideoEncoderCallback(this, new VideoEncoderProgress(a_pProgress)));
            }
            else
                return Constants.MovieStudioBool.MS_TRUE;
        }

        /// <summary>
        /// Same pattern for the burn fraction, used by EraseDisc, BurnDVD and BurnBluray.
        /// </summary>
        private Constants.MovieStudioBool burnCallbackFunction(double a_fProgress, IntPtr a_pUserData)
        {
            if (VideoEncoderBurnCallback != null)
                return Constants.Converter.Convert(VideoEncoderBurnCallback(this, a_fProgress));
            else
                return Constants.MovieStudioBool.MS_TRUE;
        }

        /// <summary>
        /// adav and adavDrive are passed through unchanged, and progress goes to
        /// VideoEncoderBurnCallback.
        /// </summary>
        public bool EraseDisc(IntPtr adav, IntPtr adavDrive)
        {
            return Constants.Converter.Convert(moviestudio_videoencoder_eraseDisc(adav, adavDrive, burnCallbackFunction, IntPtr.Zero));
        }

        public bool BurnDVD(IntPtr adav, IntPtr adavDrive, Peru.Uri folderURI, string sTitle, double fWriteSpeed)
        {
            // A null or empty title becomes a single space, so the native call never receives a
            // null or empty title.
            if (string.IsNullOrEmpty(sTitle))
                sTitle = " ";
            return Constants.Converter.Convert(moviestudio_videoencoder_burnDVD(adav, adavDrive, folderURI.ToString(), sTitle, fWriteSpeed, burnCallbackFunction, IntPtr.Zero));
        }

        public bool BurnBluray(IntPtr adav, IntPtr adavDrive, Peru.Uri folderURI, string sTitle, double fWriteSpeed)
        {
            // Same title substitution as BurnDVD.
            if (string.IsNullOrEmpty(sTitle))
                sTitle = " ";
            return Constants.Converter.Convert(moviestudio_videoencoder_burnBluray(adav, adavDrive, folderURI.ToString(), sTitle, fWriteSpeed, burnCallbackFunction, IntPtr.Zero));
        }

        /// <summary>
        /// Walks srcUri depth first and returns the total byte size of every file below it. Each
        /// file's Uri is appended to relativeUris after MakeRelative against orgSrcUri. Subfolders
        /// recurse with the same orgSrcUri, so every entry is relative to the top folder. Example:
        /// files of 100 and 50 bytes at the top plus one of 25 bytes in a subfolder give 175.
        /// </summary>
        private long traverseList(Peru.Uri srcUri, Peru.Uri orgSrcUri, List<Peru.Uri> relativeUris)
        {
            long nSum = 0;
            // The using block disposes the cursor even if a size lookup or the recursion throws.
            using (FileObjectCursor cursor = FileSystemManager.CreateFolderContentsCursor(srcUri, null))
            {
                while (cursor.Next())
                {
                    if (cursor.IsFile())
                    {
                        Peru.Uri childUri = cursor.GetURI();
                        // The size is read before MakeRelative is called on the same Uri.
                        nSum += Peru.System.GetFileSize(childUri);
                        childUri.MakeRelative(orgSrcUri);
                        relativeUris.Add(childUri);
                    }
                    else
                    {
                        nSum += traverseList(cursor.GetURI(), orgSrcUri, relativeUris);
                    }
                }
            }
            return nSum;
        }

        /// <summary>
        /// Copies every file under fromUri to the same relative path under toUri, reporting overall
        /// byte progress through VideoEncoderBurnCallback. If the handler returns false, the method
        /// returns false once that CopyFile call returns, and files already copied stay in place.
        /// </summary>
        public bool CopyFolder(Peru.Uri fromUri, Peru.Uri toUri)
        {
            // A trailing slash is added so toUri is treated as a folder when each relative path is
            // combined with it.
            if (!toUri.ToString().EndsWith("/"))
                toUri = new Peru.Uri(toUri.ToString() + "/");

            List<Peru.Uri> relativeUris = new List<Peru.Uri>();
            // Passes fromUri twice so the recursion keeps the top folder as the base for relative
            // paths. The returned total is the denominator of the progress fraction.
            long nCompleteFileSize = traverseList(fromUri, fromUri, relativeUris);
            long nCurrentFileSize = 0;


            Peru.System.CopyFileProgressCallback cb = null;
            bool bCancelled = false;

            foreach (Peru.Uri relativeUri in relativeUris)
            {
                Peru.Uri src = new Peru.Uri(fromUri, relativeUri);
                Peru.Uri dst = new Peru.Uri(toUri, relativeUri);
                // Parent folders are created per file, so nested folders appear as their files are
                // copied. Folders holding no files are never listed and so never recreated.
                Peru.System.CreateFolder(dst.ParentFolderURI, false);
                // The lambda is built once and reused. It captures nCurrentFileSize and bCancelled
                // as variables, so it sees the running total and can signal cancellation back to
                // the loop.
                if (cb == null)
                {
                    cb = (position, maxBytes) => 
                    { if (VideoEncoderBurnCallback != null) 
                    {
                        // Example: files of 400 and 600 bytes give a total of 1000. At 300 bytes
                        // into the second file, this is (400 + 300) / 1000 = 0.7.
                        double fProgress = (double)(nCurrentFileSize + position) / (double)nCompleteFileSize;
                        if(!VideoEncoderBurnCallback(this, fProgress))
                        {
                            bCancelled = true;
                            return false;
                        }
                    } return true; };
                }
                Peru.System.CopyFileProgressCallback progressCb = cb;
                Peru.System.CopyFile(src, dst, true, progressCb);
                // Stops right after the cancelled CopyFile, so nCurrentFileSize is not advanced
                // for that file.
                if (bCancelled)
                    return false;
                // The running total advances only after a file finishes, by that file's size,
                // matching what traverseList summed.
                nCurrentFileSize += Peru.System.GetFileSize(src);
            }
            // Returns true unless the progress handler asked to stop; the result of each CopyFile call is not checked.
            return true;
        }
    }
}
