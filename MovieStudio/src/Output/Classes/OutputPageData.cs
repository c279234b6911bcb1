/*
 * Holds the state behind the movie output page and recomputes derived values when an input
 * changes. Media formats are loaded once at construction. Choosing a format rebuilds the profile
 * list and selects its first profile. Changes to the profile, the quality or the items feed
 * updateQualitySettings, which turns the selected quality into an estimated file size through
 * BitrateCalculator. A background worker renders preview images, from the project items or from a
 * file list, while blank placeholders stand in. UpdateQualityImageIndex cycles which preview the
 * bound properties expose, and changes are announced through PropertyChanged by property name.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using Microsoft.Win32;
using Common;
using MovieStudio.Classes;
using MovieStudio.Interop.Profile;
using MovieStudio.Interop.StillPreview;
using MovieStudio.Interop.Video;
using MovieStudio.Interop;
using Peru;
using Common.Logging.Classes;
using Ash_Lang2.Interop;

namespace MovieStudio.Output.Classes
{
  public class OutputPageData : INotifyPropertyChanged
  {
    private static readonly Common.Logging.Interfaces.ILog log = LogfileManager.Instance.GetCurrentClassLogger();
    private MediaFormat m_selectedMediaFormat;
    private GroupedProfileWrapper m_selectedMediaFormatProfile;
    private double m_fDuration;
    private bool m_bErrorDuringEncode;
    private string m_sFilename;
    private int m_nEstimatedSizeMB;

    /// <summary>
    /// Timeline items whose latest EndTime gives the movie duration; they are also rendered for the
    /// previews.
    /// </summary>
    private List<MovieStudio.Interop.ItemData.ItemData> m_aItemDatas;

    private System.Collections.ObjectModel. ObservableCollection<MediaFormat> m_mediaFormatList;

    private System.Collections.ObjectModel.ObservableCollection<GroupedProfileWrapper> m_mediaFormatProfileList;
    private bool m_bDisplayBurningOutputs;
    private double m_fSelectedQuality;
    private double m_fCalculatedQuality;
    private Peru.Uri m_targetDirectoryURI;
    /// <summary>
    /// The four preview arrays are parallel and share one index, m_nCurrentQualityIndex: image,
    /// source filename, estimated size in MB and source duration for each slot.
    /// </summary>
    private ImageSource[] m_aQualityPreviewImageSourceArray;
    private string[] m_aQualityPreviewFilename;
    private double[] m_aQualityPreviewFileSizeMB;
    private double[] m_aQualityPreviewDurations;
    private int m_nCurrentQualityIndex;
    /// <summary>
    /// Set while a preview job is pending and cleared by the completion handler; WorkerRunning
    /// reports whether it is set.
    /// </summary>
    private AshBackgroundWorker m_qualityPreviewImageWorker;

    public event PropertyChangedEventHandler PropertyChanged;

    public bool DisablePreviewLoading { get; set; }

    /// <summary>
    /// Starts with four preview slots and a quality of 50, the midpoint between the calculator's
    /// minimum and maximum sizes. Media formats are loaded first, then placeholders sized from the
    /// aspect setting are created, and the duration is computed last from the item list.
    /// </summary>
    public OutputPageData( List<MovieStudio.Interop.ItemData.ItemData> itemDatas, bool bDisplayBurningOutputs=true )
    {
      m_bDisplayBurningOutputs = bDisplayBurningOutputs;
      m_aItemDatas = itemDatas;
      m_fSelectedQuality = 50;
      m_aQualityPreviewImageSourceArray = new ImageSource[4];
      m_aQualityPreviewFilename = new string[4];
      m_aQualityPreviewFileSizeMB = new double[4];
      m_aQualityPreviewDurations = new double[4];
      DisablePreviewLoading = false;
      m_sFilename = Lang._( "MovieStudio.OutputPageData.DefaultFilename", "My movie" );
      InitMediaFormats();
      createDummyQualityPreviewImages();
      calculateDuration();
    }

    /// <summary>
    /// On finalization, disposes each loaded MediaFormat and drops the references to the item and
    /// profile lists.
    /// </summary>
    ~OutputPageData()
    {
      m_aItemDatas = null;
      m_mediaFormatProfileList = null;
      if( m_mediaFormatList != null ) {
        foreach( MediaFormat format in m_mediaFormatList ) {
          format.Dispose();
        }
      }
      m_mediaFormatList = null;
    }

    /// <summary>
    /// Fills every preview slot with a blank frozen bitmap of the preview size, so bindings have an
    /// image while real previews load. With 16:9 settings this is 600 by 337 pixels (337.5
    /// truncated), with a stride of 2400 bytes and a zero-filled buffer of 808,800 bytes, which in
    /// Bgra32 is fully transparent.
    /// </summary>
    private void createDummyQualityPreviewImages()
    {
      double dWidth, dHeight;
      getWidthHeight( out dWidth, out dHeight );
      byte[] aPixels = new byte[(int) dWidth * (int) dHeight * 4];

      // The image array becomes null when a finished preview job returned no result. In that case
      // all four arrays are recreated with four slots.
      if( m_aQualityPreviewImageSourceArray == null ) {
        m_aQualityPreviewImageSourceArray = new ImageSource[4];
        m_aQualityPreviewFilename = new string[4];
        m_aQualityPreviewFileSizeMB = new double[4];
        m_aQualityPreviewDurations = new double[4];
      }
      // Each slot gets its own BitmapSource built from the same pixel buffer. Freezing lets the
      // image be used from threads other than the one that created it.
      for( int i = 0; i < m_aQualityPreviewImageSourceArray.Length; i++ ) {
        BitmapSource imageSource = BitmapSource.Create(
          (int) dWidth, (int) dHeight,
          96, 96, PixelFormats.Bgra32,
          BitmapPalettes.WebPaletteTransparent,
          aPixels, (int) dWidth * 4 );
        if( imageSource.CanFreeze ) {
          imageSource.Freeze();
        }
        m_aQualityPreviewImageSourceArray[i] = imageSource;
      }
    }

    /// <summary>
    /// Duration is the latest EndTime among the items, not the sum of their lengths; an empty list
    /// gives 0.
    /// </summary>
    private void calculateDuration()
    {
      m_fDuration = 0;
      foreach( MovieStudio.Interop.ItemData.ItemData itemData in m_aItemDatas ) {
        m_fDuration = Math.Max( m_fDuration, itemData.EndTime );
      }
      firePropertyChanged( "Duration" );
    }

    private void firePropertyChanged( string propertyName )
    {
      if( PropertyChanged != null ) {
        PropertyChanged( this, new PropertyChangedEventArgs( propertyName ) );
      }
    }

    /// <summary>
    /// Recomputes EstimatedFileSizeMB and CalculatedQuality for the whole movie, then the estimated
    /// size of each file preview with a known duration. Nothing is computed until a profile is
    /// selected, and nothing is computed for DVD or Blu-ray burning formats.
    /// </summary>
    private void updateQualitySettings()
    {
      if( m_selectedMediaFormatProfile == null )
        return;
      if( m_selectedMediaFormat != null )
      {
        if( m_selectedMediaFormat.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.msf_burnDVD
          || m_selectedMediaFormat.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.msf_burnBluray )
          return;
      }

      MovieStudio.Interop.Profile.VideoAspect videoAspect = null;
      // Only the aspect for the current 16:9 or 4:3 setting is kept. The Video wrapper is disposed
      // here, while the aspect lives until the end of the method. A profile without video passes a
      // null aspect to the calculator.
      using( MovieStudio.Interop.Profile.Video video = m_selectedMediaFormatProfile.Profile.Video )
      {
        if( video == null )
          videoAspect = null;
        else if( Is169 )
          videoAspect = video.Aspect169;
        else
          videoAspect = video.Aspect43;
      }

      using( MovieStudio.Interop.Profile.Audio audio = m_selectedMediaFormatProfile.Profile.Audio )
      {
        using( BitrateCalculator bitrateCalculator = new BitrateCalculator(
          videoAspect, audio, 
          m_fDuration , FrameRateNum, FrameRateDen,AudioChannelCount ) )
        {
          // The selected quality interpolates linearly between the calculator's minimum and
          // maximum sizes. With MinSize 10, MaxSize 110 and quality 50, this is 10 + 100 × 0.5 =
          // 60.
          double fSize = bitrateCalculator.MinSize + (bitrateCalculator.MaxSize - bitrateCalculator.MinSize) * (m_fSelectedQuality / 100.0);
          using( BitrateCalculatorResult result = bitrateCalculator.GetResultForSize( fSize, videoAspect, audio ) )
          {
            // Rounds to the nearest whole MB with a floor of 1: a size of 0.3 gives (int)0.8 = 0,
            // which is shown as 1.
            int nSizeMB = (int) (0.5 + fSize);
            if( nSizeMB == 0 )
              nSizeMB = 1;
            EstimatedFileSizeMB = nSizeMB;
            CalculatedQuality = result.Quality * 100;
          }
        }
      }

      // Slots from still pictures or failed files have a duration of 0 and are skipped, so their
      // size keeps its current value.
      for( int i = 0; i < m_aQualityPreviewDurations.Length; i++ )
      {
        if( Math.Abs(m_aQualityPreviewDurations[i]) > 0.001 )
        {
          using( MovieStudio.Interop.Profile.Audio audio = m_selectedMediaFormatProfile.Profile.Audio )
          {
            using( BitrateCalculator bitrateCalculator = new BitrateCalculator(
              videoAspect, audio,
              m_aQualityPreviewDurations[i], FrameRateNum, FrameRateDen, AudioChannelCount ) )
            {
              double fSize = bitrateCalculator.MinSize + (bitrateCalculator.MaxSize - bitrateCalculator.MinSize) * (m_fSelectedQuality / 100.0);
              using( BitrateCalculatorResult result = bitrateCalculator.GetResultForSize( fSize, videoAspect, audio ) )
              {
                int nSizeMB = (int) (0.5 + fSize);
                // Unlike the movie estimate, a per-preview size has no floor and can round to 0.
                m_aQualityPreviewFileSizeMB[i] = nSizeMB;
              }
            }
          }
        }
      }

      if( videoAspect != null ) {
        videoAspect.Dispose();
      }
    }

    /// <summary>
    /// Runs once: later calls return while the list exists. Each format from the application's
    /// profile location is added, except DVD and Blu-ray burning formats when the page was created
    /// with bDisplayBurningOutputs false.
    /// </summary>
    private void InitMediaFormats()
    {
      if( m_mediaFormatList != null )
        return;

      ObservableCollection<MediaFormat> list = new ObservableCollection<MediaFormat>();

      using( MediaFormats mediaFormats = new MediaFormats( ((App) System.Windows.Application.Current).ProfileUri ) )
      {
        foreach( MediaFormat mf in mediaFormats )
        {
          if( m_bDisplayBurningOutputs || (mf.MediaFormatSubType != MediaFormat.MediaFormatSubTypeEnum.msf_burnDVD
          && mf.MediaFormatSubType != MediaFormat.MediaFormatSubTypeEnum.msf_burnBluray)
          )
          {
            mf.IgnoreDefaultDestructorWarnings = true;
            list.Add( mf );
          }
        }
      }

      MediaFormatList = list;
    }

    /// <summary>
    /// Advances to the next preview slot and wraps around. The index is 0 before the first call, so
    /// with four slots it goes 1, 2, 3, 0. Change notifications fire only when the new slot already
    /// holds an image. Returns the slot count, or 0 when there are no previews.
    /// </summary>
    public int UpdateQualityImageIndex()
    {
      if( m_aQualityPreviewImageSourceArray == null || m_aQualityPreviewImageSourceArray.Length == 0 )
        return 0;
      m_nCurrentQualityIndex++;
      m_nCurrentQualityIndex %= m_aQualityPreviewImageSourceArray.Length;

      lock( m_aQualityPreviewImageSourceArray )
      {
        if( m_aQualityPreviewImageSourceArray.Length > m_nCurrentQualityIndex && m_aQualityPreviewImageSourceArray[m_nCurrentQualityIndex] != null )
        {
          firePropertyChanged( "QualityPreviewImageSource" );
          firePropertyChanged( "SelectedQualityFilename" );
          firePropertyChanged( "SelectedQualityEstimatedFileSizeMB" );
        }
      }

      return m_aQualityPreviewImageSourceArray.Length;
    }

    public bool WorkerRunning
    {
      get
      {
        return m_qualityPreviewImageWorker != null;
      }
    }

    /// <summary>
    /// Cancels any running job, shows placeholders and starts a new job that renders one preview
    /// per slot from the project items. The new worker replaces the field at once, so the sender
    /// check in the completion handler ignores the cancelled job's completion.
    /// </summary>
    public void LoadQualityImageSourceImages()
    {
      if( DisablePreviewLoading )
        return;

      if( m_qualityPreviewImageWorker != null && m_qualityPreviewImageWorker.IsBusy )
      {
        m_qualityPreviewImageWorker.CancelAsync();
      }

      createDummyQualityPreviewImages();

      m_qualityPreviewImageWorker = new AshBackgroundWorker();
      m_qualityPreviewImageWorker.WorkerSupportsCancellation = true;
      m_qualityPreviewImageWorker.RunWorkerCompleted += m_qualityPreviewImageWorker_RunWorkerCompleted;
      m_qualityPreviewImageWorker.DoWork += m_qualityPreviewImageWorker_DoWork;
      m_qualityPreviewImageWorker.RunWorkerAsync( m_aQualityPreviewImageSourceArray.Length );

      firePropertyChanged( "WorkerRunning" );
    }

    /// <summary>
    /// Works like LoadQualityImageSourceImages but previews at most the first 10 given files. The
    /// slot arrays are resized to that count and the filenames filled in before placeholders are
    /// drawn. The worker gets its own copy of the truncated file list.
    /// </summary>
    public void LoadQualityImageSourceImagesFromFiles( Peru.Uri[] aFiles )
    {
      if( DisablePreviewLoading )
        return;

      if( m_qualityPreviewImageWorker != null && m_qualityPreviewImageWorker.IsBusy )
      {
        m_qualityPreviewImageWorker.CancelAsync();
      }

      int nCount = Math.Min( 10, aFiles.Length );
      m_aQualityPreviewImageSourceArray = new ImageSource[nCount];
      m_aQualityPreviewFilename = new string[nCount];
      m_aQualityPreviewFileSizeMB = new double[nCount];
      m_aQualityPreviewDurations = new double[nCount];
      for( int i = 0; i < nCount; i++ )
      {
        m_aQualityPreviewFilename[i] = aFiles[i].Filename;
      }

      createDummyQualityPreviewImages();

      m_qualityPreviewImageWorker = new AshBackgroundWorker();
      m_qualityPreviewImageWorker.WorkerSupportsCancellation = true;
      m_qualityPreviewImageWorker.RunWorkerCompleted += m_qualityPreviewImageWorker_RunWorkerCompleted;
      m_qualityPreviewImageWorker.DoWork += m_qualityPreviewImageWorker_DoWork_FileArray;
      Peru.Uri[] aArray = new Peru.Uri[nCount];
      for( int i = 0; i < aArray.Length; i++ )
      {
        aArray[i] = aFiles[i];
      }
      m_qualityPreviewImageWorker.RunWorkerAsync( aArray );

      firePropertyChanged( "WorkerRunning" );
    }

    /// <summary>
    /// The preview width is always 600 pixels; the height follows the project aspect, 337.5 for
    /// 16:9 and 450 for 4:3.
    /// </summary>
    private void getWidthHeight( out double fWidth, out double fHeight )
    {
      fWidth = 600;
      if( Is169 )
        fHeight = fWidth * 9.0 / 16.0;
      else
        fHeight = fWidth * 3.0 / 4.0;
    }

    /// <summary>
    /// Runs on the worker. For a movie file it takes the picture after the midpoint and records the
    /// duration. A still picture is loaded scaled to the timeline image height, and any other file
    /// leaves its slot null. Durations go straight into m_aQualityPreviewDurations, which
    /// updateQualitySettings reads on completion.
    /// </summary>
    private void m_qualityPreviewImageWorker_DoWork_FileArray( object sender, System.ComponentModel.DoWorkEventArgs e )
    {
      AshBackgroundWorker worker = sender as AshBackgroundWorker;
      Peru.Uri[] aFiles = (Peru.Uri[]) e.Argument;

      ImageSource[] aImageSources = new ImageSource[aFiles.Length];
      int i = 0;
      foreach( Peru.Uri targetFile in aFiles )
      {
        if( worker.CancellationPending )
        {
          e.Cancel = true;
          break;
        }

        // A failing file is only logged. The counter advances after the try block, so later files
        // stay in their own slots.
        try
        {
          if( MainWindow.Instance.GuessCanHandleFile( targetFile, new Filetypes[] { Filetypes.ftMovie } ) )
          {
            using( VideoSource _source = new VideoSource( targetFile, false ) )
            {
              if( !_source.IsOpened ) {
                _source.Open();
              }

              // A cancellation that arrives while the file opens stops the job before any frame is
              // decoded.
              if( worker.CancellationPending ) {
                e.Cancel = true;
                _source.Close();
                break;
              }

              _source.SkipToTime( _source.Duration / 2.0 );
              m_aQualityPreviewDurations[i] = _source.Duration;

              using( VideoPicture picture = _source.getNextPicture( true ) )
              {
                if( picture != null )
                {
                  aImageSources[i] = picture.CreateBitmapSource();

                  if( aImageSources[i].CanFreeze )
                    aImageSources[i].Freeze();
                }
              }
              _source.Close();
            }
          }
          else if( MainWindow.Instance.GuessCanHandleFile( targetFile, new Filetypes[] { Filetypes.ftPicture } ) )
          {
            aImageSources[i] = MovieStudio.Classes.utils.LoadImageScaled( targetFile, GlobalDefines.timeline_imageitem_height_double );
            if( aImageSources[i].CanFreeze )
              aImageSources[i].Freeze();
          }
        }
        catch( Exception ex )
        {
          log.Exception( ex );
        }
        i++;
      }
      e.Result = aImageSources;
    }

    /// <summary>
    /// Runs on the worker and renders nImageCount stills of the project at evenly spaced times
    /// starting at 0. With a duration of 20 and four slots, the frames are taken at 0, 5, 10 and
    /// 15. A time with no picture gets an empty frozen BitmapImage.
    /// </summary>
    private void m_qualityPreviewImageWorker_DoWork( object sender, System.ComponentModel.DoWorkEventArgs e )
    {
      AshBackgroundWorker worker = sender as AshBackgroundWorker;
      int nImageCount = (int) e.Argument;
      try
      {
        double fDuration = 0;
        foreach( MovieStudio.Interop.ItemData.ItemData itemData in m_aItemDatas )
        {
          fDuration = Math.Max( fDuration, itemData.EndTime );
        }

        if( worker.CancellationPending )
        {
          e.Cancel = true;
          return;
        }

        ImageSource[] aImageSources = new ImageSource[nImageCount];
        double fTimeDiff = fDuration / aImageSources.Length;
        for( int i = 0; i < aImageSources.Length; i++ )
        {
          if( worker.CancellationPending )
          {
            e.Cancel = true;
            return;
          }
          double fTime = fTimeDiff * i;

          double fWidth, fHeight;
          getWidthHeight( out fWidth, out fHeight );

          using( VideoPicture picture = MovieStudio.Interop.StillPreview.StillPreview.CreatePicture(
            m_aItemDatas.ToArray(), fTime, fWidth, fHeight, true ) )
          {
            if( picture != null )
            {
              aImageSources[i] = picture.CreateBitmapSource();
            }
            else
            {
              aImageSources[i] = new BitmapImage();
              aImageSources[i].Freeze();
            }
          }
        }
        e.Result = aImageSources;
      }
      catch( Exception ex )
      {
        // An exception leaves e.Result unset. The completion handler then stores null as the image
        // array, and the getters fall back to their defaults.
        log.Exception( ex );
      }
      // A cancel requested after the last frame still marks the job as cancelled, so its images
      // are discarded.
      if( worker.CancellationPending )
        e.Cancel = true;
    }

    /// <summary>
    /// Only the current worker's result is used. If the job was not cancelled, its images replace
    /// the preview array and the sizes are recomputed, because a file job has just filled in the
    /// preview durations. The worker field is cleared either way.
    /// </summary>
    void m_qualityPreviewImageWorker_RunWorkerCompleted( object sender, System.ComponentModel.RunWorkerCompletedEventArgs e )
    {
      if( sender != m_qualityPreviewImageWorker )
        return;
      if( !e.Cancelled )
      {
        m_aQualityPreviewImageSourceArray = (ImageSource[]) e.Result;
        updateQualitySettings();
        firePropertyChanged( "QualityPreviewImageSource" );
        firePropertyChanged( "SelectedQualityFilename" );
        firePropertyChanged( "SelectedQualityEstimatedFileSizeMB" );
      }
      m_qualityPreviewImageWorker = null;
      firePropertyChanged( "WorkerRunning" );
    }

    /// <summary>
    /// The three Selected getters read the slot at m_nCurrentQualityIndex. They fall back to 0, an
    /// empty string or null when the arrays are missing or shorter than the index, as after
    /// switching to a smaller file list.
    /// </summary>
    public double SelectedQualityEstimatedFileSizeMB
    {
      get
      {
        if( m_aQualityPreviewFileSizeMB != null && m_nCurrentQualityIndex < m_aQualityPreviewFileSizeMB.Length )
          return m_aQualityPreviewFileSizeMB[m_nCurrentQualityIndex];
        return 0.0;
      }
    }

    public string SelectedQualityFilename
    {
      get
      {
        if( m_aQualityPreviewFilename != null && m_nCurrentQualityIndex < m_aQualityPreviewFilename.Length )
          return m_aQualityPreviewFilename[m_nCurrentQualityIndex];
        return string.Empty;
      }
    }

    public ImageSource QualityPreviewImageSource
    {
      get
      {
        if( m_aQualityPreviewImageSourceArray != null && m_nCurrentQualityIndex < m_aQualityPreviewImageSourceArray.Length )
          return m_aQualityPreviewImageSourceArray[m_nCurrentQualityIndex];
        return null;
      }
      set
      {
      }
    }

    /// <summary>
    /// Computes the bitrate result for explicit settings, using the same size interpolation as
    /// updateQualitySettings. The aspect is disposed before returning, but the result is not, so
    /// the caller owns it.
    /// </summary>
    public BitrateCalculatorResult GetBitrateCalculatorResult( bool bIs169, int nFrameRateNum, int nFrameRateDen, double fDuration, double fSelectedQuality, int nAudioChannelCount )
    {
      MovieStudio.Interop.Profile.VideoAspect videoAspect;
      using( MovieStudio.Interop.Profile.Video video = m_selectedMediaFormatProfile.Profile.Video )
      {
        if( bIs169 )
          videoAspect = video.Aspect169;
        else
          videoAspect = video.Aspect43;
      }

      using( MovieStudio.Interop.Profile.Audio audio = m_selectedMediaFormatProfile.Profile.Audio )
      {
        using( BitrateCalculator bitrateCalculator = new BitrateCalculator(
          videoAspect, audio, 
          fDuration, nFrameRateNum, nFrameRateDen, nAudioChannelCount ) )
        {
          double fSize = bitrateCalculator.MinSize + (bitrateCalculator.MaxSize - bitrateCalculator.MinSize) * (fSelectedQuality / 100.0);
          BitrateCalculatorResult result = bitrateCalculator.GetResultForSize( fSize, videoAspect, audio );
          videoAspect.Dispose();
          return result;
        }
      }
    }

    /// <summary>
    /// Uses the current project settings, the movie duration and the selected quality.
    /// </summary>
    public BitrateCalculatorResult GetBitrateCalculatorResult()
    {
      return this.GetBitrateCalculatorResult( Is169, FrameRateNum, FrameRateDen, m_fDuration, m_fSelectedQuality, AudioChannelCount );
    }

    public bool ErrorDuringEncode
    {
      get
      {
        return m_bErrorDuringEncode;
      }
      set
      {
        m_bErrorDuringEncode = value;
        firePropertyChanged( "ErrorDuringEncode" );
      }
    }

    /// <summary>
    /// Aspect, frame rate and audio channel count are read from the main window's settings on each
    /// access, not cached.
    /// </summary>
    public bool Is169
    {
      get
      {
        return MainWindow.Instance.Settings.Is169;
      }
    }
    public int FrameRateNum
    {
      get
      {
        return MainWindow.Instance.Settings.FrameRateNum;
      }
    }
    public int FrameRateDen
    {
      get
      {
        return MainWindow.Instance.Settings.FrameRateDen;
      }
    }
    public int AudioChannelCount
    {
      get
      {
        return MainWindow.Instance.Settings.AudioChannelCount;
      }
    }

    /// <summary>
    /// Setting the items recomputes the duration first, because the preview job and the size
    /// estimate both depend on it. It then restarts preview loading and recomputes the estimate.
    /// </summary>
    public List<MovieStudio.Interop.ItemData.ItemData> ItemDatas
    {
      get
      {
        return m_aItemDatas;
      }
      set
      {
        m_aItemDatas = value;
        calculateDuration();
        firePropertyChanged( "ItemDatas" );
        LoadQualityImageSourceImages();
        updateQualitySettings();
      }
    }

    public System.Collections.ObjectModel.ObservableCollection<GroupedProfileWrapper> MediaFormatProfileList
    {
      get
      {
        return m_mediaFormatProfileList;
      }
      set
      {
        m_mediaFormatProfileList = value;
        firePropertyChanged( "MediaFormatProfileList" );
      }
    }

    public object RootItems
    {
      get
      {
        return null;
      }
    }

    public System.Collections.ObjectModel.ObservableCollection<MediaFormat> MediaFormatList
    {
      get
      {
        return m_mediaFormatList;
      }
      set
      {
        m_mediaFormatList = value;
        firePropertyChanged( "MediaFormatList" );
      }
    }

    public GroupedProfileWrapper SelectedMediaFormatProfile
    {
      get
      {
        return m_selectedMediaFormatProfile;
      }
      set
      {
        // The size estimate is recomputed before listeners are notified.
        m_selectedMediaFormatProfile = value;
        updateQualitySettings();
        firePropertyChanged( "SelectedMediaFormatProfile" );
      }
    }

    /// <summary>
    /// A profile fits if any of its qualities is within 150% of the maximum video size in the
    /// settings; with a maximum of 1920×1080, the limit is 2880×1620. A null aspect counts as
    /// fitting, but an aspect with no qualities does not.
    /// </summary>
    private bool isValidSize( MovieStudio.Interop.Profile.VideoAspect aspect )
    {
      if( aspect == null )
        return true;
      int nWidth = MainWindow.Instance.Settings.MaxVideoWidth;
      int nHeight = MainWindow.Instance.Settings.MaxVideoHeight;

      int nMaxWidth = nWidth * 150 / 100;
      int nMaxHeight = nHeight * 150 / 100;

      foreach( MovieStudio.Interop.Profile.VideoQuality quality in aspect )
      {
        // Each enumerated quality is disposed after its check, including the one that ends the
        // loop early.
        using( quality )
        {
          if( quality.Width <= nMaxWidth && quality.Height <= nMaxHeight )
            return true;
        }
      }

      return false;
    }

    public MediaFormat SelectedMediaFormat
    {
      get
      {
        return m_selectedMediaFormat;
      }
      set
      {
        // Rebuilds the profile list for the new format. Each profile starts enabled and is
        // disabled when its aspect for the current setting has no fitting size. If that disables
        // every profile, the last one is re-enabled so at least one stays selectable. A null
        // format yields an empty list and leaves the previous profile selected.
        m_selectedMediaFormat = value;

        ObservableCollection<GroupedProfileWrapper> list = new ObservableCollection<GroupedProfileWrapper>();
        if( m_selectedMediaFormat != null )
        {
          bool bOneProfileEnabled = false;
          foreach( MovieStudio.Interop.Profile.Profile profile in m_selectedMediaFormat )
          {
            profile.IgnoreDefaultDestructorWarnings = true;
            list.Add( new GroupedProfileWrapper( profile, m_selectedMediaFormat.TranslatedText ) );
            profile.IsEnabled = true;
            using( MovieStudio.Interop.Profile.Video video = profile.Video )
            {
              if( !m_selectedMediaFormat.TextId.Equals( "moviestudio.profile.format.mp4.apple" ) //Ignore qt.mp4 format, useable sizes are not tested
              && video != null )
              {
                MovieStudio.Interop.Profile.VideoAspect aspect;
                if( MainWindow.Instance.Settings.Is169 )
                {
                  aspect = video.Aspect169;
                }
                else
                {
                  aspect = video.Aspect43;
                }
                profile.IsEnabled = isValidSize( aspect );
                if( aspect != null ) {
                  aspect.Dispose();
                }
              }
            }
            if( profile.IsEnabled )
              bOneProfileEnabled = true;
          }
          if( !bOneProfileEnabled && list.Count > 0 )
          {
            list[list.Count-1].Profile.IsEnabled = true;
          }
        }

        MediaFormatProfileList = list;
        if( m_selectedMediaFormat != null && m_selectedMediaFormat.ProfileCount > 0 )
        {
          // Selects a new wrapper around profile 0 regardless of the enabled flags computed above;
          // going through the property recomputes the size estimate.
          SelectedMediaFormatProfile = new GroupedProfileWrapper( m_selectedMediaFormat.GetProfile( 0 ), m_selectedMediaFormat.TranslatedText );
          if( SelectedMediaFormatProfile != null ) {
            SelectedMediaFormatProfile.Profile.IgnoreDefaultDestructorWarnings = true;
          }
        }
        firePropertyChanged( "SelectedMediaFormat" );
      }
    }

    public double SelectedQuality
    {
      get
      {
        return m_fSelectedQuality;
      }
      set
      {
        m_fSelectedQuality = value;
        // The estimate is recomputed before notifying, so listeners read the new sizes, including
        // the current preview's size.
        updateQualitySettings();
        firePropertyChanged( "SelectedQuality" );
        firePropertyChanged( "SelectedQualityEstimatedFileSizeMB" );
      }
    }

    public double CalculatedQuality
    {
      get
      {
        return m_fCalculatedQuality;
      }
      private set
      {
        // The two colours are derived from this value, so they are announced with it.
        m_fCalculatedQuality = value;
        firePropertyChanged( "CalculatedQuality" );
        firePropertyChanged( "LowQualityColor" );
        firePropertyChanged( "HighQualityColor" );
      }
    }

    public System.Windows.Media.Color LowQualityColor
    {
      get
      {
        System.Windows.Media.Color red = System.Windows.Media.Colors.OrangeRed;
        System.Windows.Media.Color green = System.Windows.Media.Colors.GreenYellow;

        // (q / 200) / 0.5 equals q / 100, so the colour blends from OrangeRed to GreenYellow as
        // CalculatedQuality runs from 0 to 100. At 50, each channel is the average of the two
        // colours.
        double fQ = (CalculatedQuality / 200) / 0.5;
        double fANti = 1.0 - fQ;

        return System.Windows.Media.Color.FromRgb(
          (byte) ((red.R * fANti) + (green.R * fQ)),
          (byte) ((red.G * fANti) + (green.G * fQ)),
          (byte) ((red.B * fANti) + (green.B * fQ)) );
      }
    }

    public System.Windows.Media.Color HighQualityColor
    {
      get
      {
        System.Windows.Media.Color red = System.Windows.Media.Colors.Orange;
        System.Windows.Media.Color green = System.Windows.Media.Colors.Green;

        // Same linear blend, from Orange at quality 0 to Green at 100.
        double fQ = CalculatedQuality / 100;
        double fANti = 1.0 - fQ;

        return System.Windows.Media.Color.FromRgb(
          (byte) ((red.R * fANti) + (green.R * fQ)),
          (byte) ((red.G * fANti) + (green.G * fQ)),
          (byte) ((red.B * fANti) + (green.B * fQ)) );
      }
    }

    public int EstimatedFileSizeMB
    {
      get
      {
        return m_nEstimatedSizeMB;
      }
      private set
      {
        m_nEstimatedSizeMB = value;
        firePropertyChanged( "EstimatedFileSizeMB" );
      }
    }

    public string Filename
    {
      get
      {
        return m_sFilename;
      }
      set
      {
        m_sFilename = value;
        firePropertyChanged( "Filename" );
      }
    }

    public Peru.Uri TargetDirectoryURI
    {
      get
      {
        return m_targetDirectoryURI;
      }
      set
      {
        // TargetDirectoryString is derived from the URI, so both are announced.
        m_targetDirectoryURI = value;
        firePropertyChanged( "TargetDirectoryURI" );
        firePropertyChanged( "TargetDirectoryString" );
      }
    }

    public string TargetDirectoryString
    {
      get
      {
        return MovieStudio.Classes.utils.PeruUriToString( m_targetDirectoryURI );
      }
    }

    /// <summary>
    /// Joins the target directory with Filename plus the selected profile's extension, so a profile
    /// and a target directory must be set first.
    /// </summary>
    internal Peru.Uri GetTargetFileURI()
    {
      return new Peru.Uri(TargetDirectoryURI, Pathes.NativePathToUri( MovieStudio.Classes.utils.GetFilename( this.Filename, this.SelectedMediaFormatProfile.Profile.Extension, 0 ) ) );
    }
  }
}
