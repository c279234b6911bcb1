/*
 * Bridges managed callers to the native moviestudio_shared library so they can encode item lists
 * to video, audio, DVD or Blu-ray output, estimate disc quality, and burn or erase discs. Each
 * public encode or quality method turns its managed wrappers into an array of native Instance
 * pointers. It also turns URIs into strings and bools into MovieStudioBool, then calls the
 * matching import. Encode calls give native code a delegate to callbackFunction, which raises
 * VideoEncoderCallback; burn and erase calls use burnCallbackFunction, which raises
 * VideoEncoderBurnCallback. CopyFolder reuses that burn event to report byte progress while it
 * copies a folder tree file by file.
 */
using Peru;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Uri = Peru.Uri;

namespace MovieStudio.Interop.Video
{
    public class VideoEncoder
    {
        /// <summary>
        /// Burn imports take the adav and adavDrive handles as given by the caller, plus a burn
        /// callback that receives a plain double progress value rather than a progress object.
        /// </summary>
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_videoencoder_burnDVD", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_videoencoder_burnDVD(IntPtr pAdav, IntPtr pAdavDrive,
                [MarshalAs(UnmanagedType.LPWStr)] string sFolderURI,
                [MarshalAs(UnmanagedType.LPWStr)] string sTitle,
                double fWriteSpeed,
                VideoEncoderBurnCallbackNative pCallback, IntPtr pUserData);
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_videoencoder_burnBluray", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_videoencoder_burnBluray(IntPtr pAdav, IntPtr pAdavDrive,
                [MarshalAs(UnmanagedType.LPWStr)] string sFolderURI,
                [MarshalAs(UnmanagedType.LPWStr)] string sTitle,
                double fWriteSpeed,
                VideoEncoderBurnCallbackNative pCallback, IntPtr pUserData);
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_videoencoder_eraseDisc", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_videoencoder_eraseDisc(IntPtr pAdav, IntPtr pAdavDrive,
                VideoEncoderBurnCallbackNative pCallback, IntPtr pUserData);

        /// <summary>
        /// Encode imports receive the item pointer array together with its count, so the count must
        /// match the array length; every wrapper below passes Length of the array it just built.
        /// </summary>
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_amf2_videoencoder_encodeVideo", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_amf2_videoencoder_encodeVideo([MarshalAs(UnmanagedType.LPArray)] IntPtr[] itemDatas, int nItemDataCount,
                [MarshalAs(UnmanagedType.LPWStr)] string sTargetURI,
                IntPtr pVideoFormat,
                IntPtr pAudioFormat,
                IntPtr pBitrateCalculatorResult,
                int nFrameRateNum,
                int nFrameRateDen,
                VideoEncoderCallbackNative pCallback, IntPtr pUserData);
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_amf2_videoencoder_encodeAudio", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_amf2_videoencoder_encodeAudio([MarshalAs(UnmanagedType.LPArray)] IntPtr[] itemDatas, int nItemDataCount,
                [MarshalAs(UnmanagedType.LPWStr)] string sTargetURI,
                IntPtr pAudioFormat,
                int nAudioQualityIndex,
                VideoEncoderCallbackNative pCallback, IntPtr pUserData);

        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_amf2_videoencoder_encodeBluray", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_amf2_videoencoder_encodeBluray(
                [MarshalAs(UnmanagedType.LPArray)] IntPtr[] itemDatas, int nItemDataCount,
                [MarshalAs(UnmanagedType.LPWStr)] string sProfileFolderURI,
                [MarshalAs(UnmanagedType.LPWStr)] string sTargetFolderURI,
                [MarshalAs(UnmanagedType.LPWStr)] string sSelectedMenuThemeURI,
                [MarshalAs(UnmanagedType.LPWStr)] string sDiscTitle,
                Constants.MovieStudioBool bIsPal,
                Constants.MovieStudioBool bIs720,
                BlurayMediaSize nBlurayMediaSize,
                VideoEncoderCallbackNative pCallback, IntPtr pUserData);
        /// <summary>
        /// Quality imports return a double directly and take no callback, so they raise no events.
        /// </summary>
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_amf2_videoencoder_getBlurayQuality", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_amf2_videoencoder_getBlurayQuality(
                [MarshalAs(UnmanagedType.LPArray)] IntPtr[] itemDatas, int nItemDataCount,
                [MarshalAs(UnmanagedType.LPWStr)] string sProfileFolderURI,
                [MarshalAs(UnmanagedType.LPWStr)] string sSelectedMenuThemeURI,
                Constants.MovieStudioBool bIsPal,
                Constants.MovieStudioBool bIs720,
                BlurayMediaSize nBlurayMediaSize);
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_amf2_videoencoder_encodeDVD", CallingConvention = CallingConvention.StdCall)]
        private static extern Constants.MovieStudioBool moviestudio_amf2_videoencoder_encodeDVD(
                [MarshalAs(UnmanagedType.LPArray)] IntPtr[] itemDatas, int nItemDataCount,
                [MarshalAs(UnmanagedType.LPWStr)] string sProfileFolderURI,
                [MarshalAs(UnmanagedType.LPWStr)] string sTargetFolderURI,
                [MarshalAs(UnmanagedType.LPWStr)] string sSelectedMenuThemeURI,
                [MarshalAs(UnmanagedType.LPWStr)] string sDiscTitle,
                Constants.MovieStudioBool bIsPal,
                Constants.MovieStudioBool bIs169,
                DVDMediaSize nBlurayMediaSize,
                VideoEncoderCallbackNative pCallback, IntPtr pUserData);
        [DllImport("moviestudio_shared.dll", EntryPoint = "moviestudio_amf2_videoencoder_getDVDQuality", CallingConvention = CallingConvention.StdCall)]
        private static extern double moviestudio_amf2_videoencoder_getDVDQuality(
                [MarshalAs(UnmanagedType.LPArray)] IntPtr[] itemDatas, int nItemDataCount,
                [MarshalAs(UnmanagedType.LPWStr)] string sProfileFolderURI,
                [MarshalAs(UnmanagedType.LPWStr)] string sSelectedMenuThemeURI,
                Constants.MovieStudioBool bIsPal,
                Constants.MovieStudioBool bIs169,
                DVDMediaSize nDVDMediaSize);
        /// <summary>
        /// Passed to native code by value, so declaration order fixes the integers (ms_25gb = 0,
        /// ms_50gb = 1); reordering members changes what the library receives.
        /// </summary>
        public enum BlurayMediaSize
        {
            ms_25gb,
            ms_50gb
        }
        /// <summary>
        /// Same ordering rule as BlurayMediaSize: MiniDVD = 0, DVD_4 = 1, DVD_8 = 2 reach the
        /// native side as these integers.
        /// </summary>
        public enum DVDMediaSize
        {
            MiniDVD,
            DVD_4,
            DVD_8
        }
        /// <summary>
        /// Raised from callbackFunction during Encode, EncodeAudio, EncodeBluray and EncodeDVD; the
        /// handler's bool return is converted and handed back to native code.
        /// </summary>
        public event VideoEncoderCallbackEvent VideoEncoderCallback;
        /// <summary>
        /// Raised from burnCallbackFunction during EraseDisc, BurnDVD and BurnBluray, and directly
        /// by CopyFolder's per-file copy callback.
        /// </summary>
        public event VideoEncoderBurnCallbackEvent VideoEncoderBurnCallback;
        public bool Encode(List<ItemData.ItemData> aItemData,
            Uri targetUri,
            Profile.Video videoFormat,
            Profile.Audio audioFormat,
            MovieStudio.Interop.Profile.BitrateCalculatorResult bitrateCalculatorResult,
            int nFrameRateNum, int nFrameRateDen)
        {

            // Each ItemData contributes its native Instance pointer, in list order.
            IntPtr[] itemDatas = getItemDataIntPtrArray(aItemData);
            // The user-data pointer is zero because the delegate is bound to this instance, so
            // callbackFunction reaches the events without a lookup; the native MovieStudioBool
            // result is converted back to bool.
            return Constants.Converter.Convert(
                moviestudio_amf2_videoencoder_encodeVideo(itemDatas, itemDatas.Length, targetUri.ToString(),
                videoFormat.Instance, audioFormat.Instance, bitrateCalculatorResult.Instance,
                nFrameRateNum, nFrameRateDen,
                new VideoEncoderCallbackNative(callbackFunction), IntPtr.Zero));


        }
        public bool EncodeAudio(List<ItemData.ItemData> aItemData, Uri targetUri, Profile.Audio audioFormat
            , int nAudioQualityIndex)
        {

            IntPtr[] itemDatas = getItemDataIntPtrArray(aItemData);

            return Constants.Converter.Convert(
                moviestudio_amf2_videoencoder_encodeAudio(itemDatas, itemDatas.Length, targetUri.ToString(),
                audioFormat.Instance,
            nAudioQualityIndex,
                new VideoEncoderCallbackNative(callbackFunction), IntPtr.Zero));
        }
        public bool EncodeBluray(List<VideoEncoderInput> aVideoEncoderInput, Uri profileFolderURI, Uri targetFolderURI, Uri selectedMenuThemeURI,
            string sDiscTitle, bool bIsPal, bool bIs720, BlurayMediaSize nBlurayMediaSize)
        {
            // Here each element is a VideoEncoderInput, not an ItemData, so the encoder receives
            // pointers to native encoder-input objects.
            IntPtr[] aVideoEncoderInputPtr = getVideoEncoderInputPtrArray(aVideoEncoderInput);
            // A null menu theme URI or disc title is sent as an empty string, so the native side
            // never receives a null string for these two; profile and target URIs have no such
            // guard.
            return Constants.Converter.Convert(
                moviestudio_amf2_videoencoder_encodeBluray(aVideoEncoderInputPtr, aVideoEncoderInputPtr.Length, profileFolderURI.ToString(),
                targetFolderURI.ToString(), (selectedMenuThemeURI == null) ? "" : selectedMenuThemeURI.ToString(),
                (sDiscTitle == null) ? "" : sDiscTitle, Constants.Converter.Convert(bIsPal), Constants.Converter.Convert(bIs720), nBlurayMediaSize,
                new VideoEncoderCallbackNative(callbackFunction), IntPtr.Zero));
        }
        public bool EncodeDVD(List<VideoEncoderInput> aVideoEncoderInput, Uri profileFolderURI, Uri targetFolderURI, Uri selectedMenuThemeURI,
            string sDiscTitle, bool bIsPal, bool bIs169, DVDMediaSize nDVDMediaSize)
        {
            IntPtr[] aVideoEncoderInputPtr = getVideoEncoderInputPtrArray(aVideoEncoderInput);
            return Constants.Converter.Convert(
                moviestudio_amf2_videoencoder_encodeDVD(aVideoEncoderInputPtr, aVideoEncoderInputPtr.Length, profileFolderURI.ToString(),
                targetFolderURI.ToString(), (selectedMenuThemeURI == null) ? "" : selectedMenuThemeURI.ToString(),
                (sDiscTitle == null) ? "" : sDiscTitle, Constants.Converter.Convert(bIsPal), Constants.Converter.Convert(bIs169), nDVDMediaSize,
                new VideoEncoderCallbackNative(callbackFunction), IntPtr.Zero));
        }

        public double GetDVDQuality(List<VideoEncoderInput> aVideoEncoderInput, Uri profileFolderURI, Uri selectedMenuThemeURI,
            string sDiscTitle, bool bIsPal, bool bIs169, DVDMediaSize nDVDMediaSize)
        {
            IntPtr[] aVideoEncoderInputPtr = getVideoEncoderInputPtrArray(aVideoEncoderInput);
            // Receives the same inputs as EncodeDVD except the target folder and callback, and
            // returns the native estimate unchanged; sDiscTitle is not forwarded.
            return moviestudio_amf2_videoencoder_getDVDQuality(aVideoEncoderInputPtr, aVideoEncoderInputPtr.Length, profileFolderURI.ToString(),
                (selectedMenuThemeURI == null) ? "" : selectedMenuThemeURI.ToString(),
                Constants.Converter.Convert(bIsPal), Constants.Converter.Convert(bIs169), nDVDMediaSize);
        }
        public double GetBlurayQuality(List<VideoEncoderInput> aVideoEncoderInput, Uri profileFolderURI, Uri selectedMenuThemeURI,
            string sDiscTitle, bool bIsPal, bool bIs720, BlurayMediaSize nBlurayMediaSize)
        {
            IntPtr[] aVideoEncoderInputPtr = getVideoEncoderInputPtrArray(aVideoEncoderInput);
            return moviestudio_amf2_videoencoder_getBlurayQuality(aVideoEncoderInputPtr, aVideoEncoderInputPtr.Length, profileFolderURI.ToString(),
                (selectedMenuThemeURI == null) ? "" : selectedMenuThemeURI.ToString(),
                Constants.Converter.Convert(bIsPal), Constants.Converter.Convert(bIs720), nBlurayMediaSize);

        }

        /// <summary>
        /// Builds a pointer array the same size as the list; an empty list yields a zero-length
        /// array and count 0, and a null list or null element throws before any native call.
        /// </summary>
        private static IntPtr[] getVideoEncoderInputPtrArray(List<VideoEncoderInput> aItemData)
        {
            IntPtr[] itemDatas = new IntPtr[aItemData.Count];
            for (int i = 0; i < aItemData.Count; i++)
            {
                itemDatas[i] = aItemData[i].Instance;
            }
            return itemDatas;
        }

        /// <summary>
        /// Same flattening as getVideoEncoderInputPtrArray, for ItemData wrappers used by Encode
        /// and EncodeAudio.
        /// </summary>
        private static IntPtr[] getItemDataIntPtrArray(List<ItemData.ItemData> aItemData)
        {
            IntPtr[] itemDatas = new IntPtr[aItemData.Count];
            for (int i = 0; i < aItemData.Count; i++)
            {
                itemDatas[i] = aItemData[i].Instance;
            }
            return itemDatas;
        }

        /// <summary>
        /// Managed handler for encode progress; its return value is what callbackFunction sends
        /// back to native code.
        /// </summary>
        public delegate bool VideoEncoderCallbackEvent(VideoEncoder encoder, VideoEncoderProgress progress);

        public delegate bool VideoEncoderBurnCallbackEvent(VideoEncoder encoder, double fProgress);

        /// <summary>
        /// Native-facing signatures: the library passes a progress pointer (or a double for
        /// burning) and the user-data pointer, and expects a MovieStudioBool back.
        /// </summary>
        delegate Constants.MovieStudioBool VideoEncoderCallbackNative(IntPtr pProgress, IntPtr pUserData);

        delegate Constants.MovieStudioBool VideoEncoderBurnCallbackNative(double fProgress, IntPtr pUserData);
        delegate void VideoEncoderErrorCallbackNative(IntPtr sUri, IntPtr pUserData);

        /// <summary>
        /// Wraps the native progress pointer in a VideoEncoderProgress that does not own it, then
        /// returns the subscriber's answer; with no subscriber it returns MS_TRUE, the same value a
        /// handler returning true gives.
        /// </summary>
        private Constants.MovieStudioBool callbackFunction(IntPtr pProgress, IntPtr pUserData)
        {
            if (VideoEncoderCallback != null)
            {
                return Constants.Converter.Convert(VideoEncoderCallback(this, new VideoEncoderProgress(pProgress)));
            }
            else
            {
                return Constants.MovieStudioBool.MS_TRUE;
            }
        }

        /// <summary>
        /// Burn counterpart of callbackFunction: forwards the raw double progress and returns
        /// MS_TRUE when nothing is subscribed.
        /// </summary>
        private Constants.MovieStudioBool burnCallbackFunction(double fProgress, IntPtr pUserData)
        {
            if (VideoEncoderBurnCallback != null)
            {
                return Constants.Converter.Convert(VideoEncoderBurnCallback(this, fProgress));
            }
            else
            {
                return Constants.MovieStudioBool.MS_TRUE;
            }
        }

        /// <summary>
        /// Takes only the drive handles; progress arrives through burnCallbackFunction.
        /// </summary>
        public bool EraseDisc(IntPtr adav, IntPtr adavDrive)
        {
            return Constants.Converter.Convert(moviestudio_videoencoder_eraseDisc(adav, adavDrive, new VideoEncoderBurnCallbackNative(burnCallbackFunction), IntPtr.Zero));
        }
        /// <summary>
        /// Writes the folder at folderURI to disc; the title is adjusted only when null or empty,
        /// and any non-empty title, even whitespace, passes unchanged.
        /// </summary>
        public bool BurnDVD(IntPtr adav, IntPtr adavDrive, Uri folderURI, string sTitle, double fWriteSpeed)
        {
            if (string.IsNullOrEmpty(sTitle)) sTitle = " "; // must have at minimum one whitespace character, or else internal wxWidgets converter fails
            return Constants.Converter.Convert(moviestudio_videoencoder_burnDVD(adav, adavDrive,
                folderURI.ToString(), sTitle, fWriteSpeed, new VideoEncoderBurnCallbackNative(burnCallbackFunction), IntPtr.Zero));
        }
        public bool BurnBluray(IntPtr adav, IntPtr adavDrive, Uri folderURI, string sTitle, double fWriteSpeed)
        {
            if (string.IsNullOrEmpty(sTitle)) sTitle = " "; // must have at minimum one whitespace character, or else internal wxWidgets converter fails
            return Constants.Converter.Convert(moviestudio_videoencoder_burnBluray(adav, adavDrive,
                folderURI.ToString(), sTitle, fWriteSpeed, new VideoEncoderBurnCallbackNative(burnCallbackFunction), IntPtr.Zero));
        }

        // returns total filesize
        private Int64 traverseList(Uri srcUri, Uri orgSrcUri, List<Uri> relativeUris)
        {
            Int64 ret = 0;

            using (FileObjectCursor cursor = FileSystemManager.CreateFolderContentsCursor(srcUri))
            {
                while (cursor.Next())
                {
                    if (cursor.IsFile())
                    {
                        Uri thisUri = cursor.GetURI();
                        // Size is read while thisUri still holds the cursor's URI, before
                        // MakeRelative is called on it.
                        ret += Peru.System.GetFileSize(thisUri);
                        thisUri.MakeRelative(orgSrcUri);

                        // The entry added is the URI on which MakeRelative was called against the
                        // root; CopyFolder combines it with both the source and target roots.
                        relativeUris.Add(thisUri);
                    }
                    else
                    {
                        // Subfolders recurse with the same orgSrcUri, so nested files stay
                        // relative to the top folder.
                        ret += traverseList(cursor.GetURI(), orgSrcUri, relativeUris);
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Copies a folder recursively, FileSystem has no such functionality
        /// </summary>
        public bool CopyFolder(Uri fromUri, Uri toUri)
        {
            // Makes sure toUri ends with "/" before relative file URIs are combined with it as a
            // base.
            if (!toUri.ToString().EndsWith("/"))
            {
                toUri = new Uri(toUri.ToString() + "/");
            }

            List<Uri> relativeUris = new List<Uri>();
            // First pass gathers all files and the total byte count, which the progress ratio
            // needs before any copying starts.
            long nCompleteFileSize = traverseList(fromUri, fromUri, relativeUris);
            long nCurrentFileSize = 0;

            foreach (Uri thisRelativeUri in relativeUris)
            {
                Uri thisFromUri = new Uri(fromUri, thisRelativeUri);
                Uri thisToUri = new Uri(toUri, thisRelativeUri);

                // Creates each file's parent folder before copying, because the relative list
                // holds files only and the target subfolders may not exist.
                Peru.System.CreateFolder(thisToUri.ParentFolderURI, false);

                Peru.System.CopyFileProgressCallback copyFileCallback = delegate(long position, long maxBytes)
                {
                    if (VideoEncoderBurnCallback != null)
                    {
                        // Overall progress counts bytes of finished files plus the current file's
                        // position; e.g. 300 bytes total, first file of 100 done, 50 bytes into
                        // the second gives (100 + 50) / 300 = 0.5.
                        double fProgress = (nCurrentFileSize + position) / (double)nCompleteFileSize;
                        // A handler returning false makes this copy callback return false, which
                        // is passed on to Peru.System.CopyFile.
                        if (!VideoEncoderBurnCallback(this, fProgress))
                        {
                            return false;
                        }
                    }
                    return true;
                };
                // If a file copy reports failure, CopyFolder returns false at once; files already
                // copied remain.
                if (!Peru.System.CopyFile(thisFromUri, thisToUri, true, copyFileCallback))
                {
                    return false;
                }
                // Adds the finished file's size, read again from the source, so the next file's
                // ratio starts from the right offset.
                nCurrentFileSize += Peru.System.GetFileSize(thisFromUri);
            }

            return true;
        }
    }

}
