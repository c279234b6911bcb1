/*
 * Reads codec details for a video item and hands them to its data context on the UI thread. doWork
 * asks MediaInfoManager about the item's URI. It takes the channel count and codec of the first
 * audio stream and the codec of the first video stream, and gathers them in a DispatcherData. The
 * update is then posted with Dispatcher.BeginInvoke, so updateCodecInformation runs later on the
 * dispatcher thread, not inside doWork.
 */
using Amf2_Mediainfo.Interop;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Classes;
using Peru;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;

namespace MovieStudio.TimelineControls.Classes
{
  internal class VideoItemInfoWorker : ItemPreviewResolverWorker
  {
    private VideoItemDataDataContext m_InputData;
    /// <summary>
    /// Snapshot of the results passed to the dispatcher callback; fields keep their defaults when
    /// the file or a stream is missing.
    /// </summary>
    private class DispatcherData
    {
      public VideoItemDataDataContext Data { get; set; }
      public int AudioChannelCount { get; set; }
      public Stream.CodecIDs VideoCodecID { get; set; }
      public Stream.CodecIDs AudioCodecID { get; set; }
      public string Title { get; set; }
    };

    private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

    public VideoItemInfoWorker(VideoItemDataDataContext data)
    {
      m_InputData = data;
      Aborted = false;
    }

    public void doWork()
    {
      if(Aborted)
        return;

      // A missing context, item or URI ends the run without posting any update.
      if(m_InputData == null || m_InputData.VideoItemData == null || m_InputData.VideoItemData.URI == null)
      {
        return;
      }

      log.Debug("Fetching media Info for " + m_InputData.VideoItemData.URI.ToString());

      try
      {
        DispatcherData dispatcherData = new DispatcherData();
        dispatcherData.AudioChannelCount = 0;
        dispatcherData.AudioCodecID = Stream.CodecIDs.Cid_None;
        dispatcherData.VideoCodecID = Stream.CodecIDs.Cid_None;
        dispatcherData.Data         = m_InputData;
        dispatcherData.Title = "";

        using(MediaFile file = MediaInfoManager.GetMediaFileInfo(m_InputData.VideoItemData.URI))
        {
          if(file != null)
          {
            if(file.AudioStreamCount > 0)
            {
              using(AudioStream stream = file.GetAudioStream(0))
              {
                dispatcherData.AudioChannelCount = stream.ChannelCount;
                dispatcherData.AudioCodecID = stream.CodecID;
              }
            }

            if(file.VideoStreamCount > 0)
            {
              using(VideoStream stream = file.GetVideoStream(0))
              {
                dispatcherData.VideoCodecID = stream.CodecID;
              }
              // The title is set to the file name only when a video stream exists; otherwise it
              // stays empty.
              dispatcherData.Title = m_InputData.VideoItemData.URI.Filename;
            }
          }
        }

        // An exception before this point skips the post, so no update is made; an exception inside
        // the callback is not caught here, because it runs later on the dispatcher.
        Application.Current.Dispatcher.BeginInvoke(new Action<DispatcherData>((info) =>
        {
          info.Data.updateCodecInformation(info.AudioChannelCount, info.AudioCodecID, info.VideoCodecID, info.Title);
        }), dispatcherData);


      }
      catch(Exception e)
      {
        log.Exception(e);
      }
    }


    public bool Aborted { get; set; }


  }
}
