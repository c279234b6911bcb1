using Ash_Lang2.Interop; // Lang

using Peru;

using Common;
using Common.Logging.Classes;

using MovieStudio.Classes;
using MovieStudio.Interop;
using MovieStudio.Interop.StillPreview;
using MovieStudio.Interop.Profile;
using MovieStudio.Interop.Video;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.MediaInfo;

using System;
using System.IO;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MovieStudio.Output.Classes
{
    /// <summary>
    /// Datenobjekt für Ausgabeseite
    /// </summary>
    public class OutputPageData : INotifyPropertyChanged
    {

        #region Konstruktor, Destruktor

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="itemDatas">Alle Mediendateien und ihre Positionen</param>
        public OutputPageData(List<ItemData> itemDatas, bool bDisplayBurningOutputs = true)
        {
            this.m_aItemDatas = itemDatas;

            // Defaults to the midpoint between the calculator's minimum and maximum size.
            m_fSelectedQuality = 50.0;
            // Project mode always uses four preview slots.
            m_aQualityPreviewImageSourceArray = new ImageSource[4];
            m_aQualityPreviewFilename = new string[4];
            m_aQualityPreviewFileSizeMB = new double[4];
            m_aQualityPreviewDurations = new double[4];
            this.DisablePreviewLoading = false;

            // The key is looked up with "My movie" as fallback text.
            this.m_sFilename = Lang._("MovieStudio.OutputPageData.DefaultFilename", "My movie");

            ObservableCollection<MediaFormat> mediaFormatList = new ObservableCollection<MediaFormat>();
            // The MediaFormats collection is disposed after enumeration. The formats taken into
            // the list are kept and are disposed in the finalizer.
            using (MediaFormats mediaFormats = new MediaFormats(((MovieStudio.App)(App.Current)).ProfileUri))
            {
                foreach (MediaFormat mediaFormat in mediaFormats)
                {
                    // When bDisplayBurningOutputs is false, the disc formats phDvd and bd are left
                    // out.
                    if (bDisplayBurningOutputs || ((mediaFormat.MediaFormatSubType != MediaFormat.MediaFormatSubTypeEnum.phDvd) && (mediaFormat.MediaFormatSubType != MediaFormat.MediaFormatSubTypeEnum.bd)))
                    {
                        mediaFormat.IgnoreDefaultDestructorWarnings = true;
                        mediaFormatList.Add(mediaFormat);
                    }
                }
            }
            // Fill list (links)
            this.MediaFormatList = mediaFormatList;
            // Placeholders exist before any load, so the preview getters have images to return
            // straight away.
            createDummyQualityPreviewImages();

            calculateDuration();
        }

        /// <summary>
        /// Destruktor
        /// </summary>
        ~OutputPageData()
        {
            m_aItemDatas = null;
            m_mediaFormatProfileList = null;
            if (m_mediaFormatList != null)
            {
                foreach (MediaFormat mediaFormat in m_mediaFormatList)
                {
                    mediaFormat.Dispose(); // Die Profile wieder freigeben
                }
            }
            m_mediaFormatList = null;

        }
        #endregion

        #region Methoden


        /// <summary>
        /// Dummy-Bilder erstellen, die während des Ladevorganges gezeigt werden 
        /// </summary>
        private void createDummyQualityPreviewImages()
        {
            double fWidth, fHeight;
            getWidthHeight(out fWidth, out fHeight);
            //
            // BGRA
            //
            byte[] aPixels = new byte[((int)fWidth) * ((int)fHeight) * 4];

            // Image-Array anpassen
            if (m_aQualityPreviewImageSourceArray == null)
            {
                m_aQualityPreviewImageSourceArray = new ImageSource[4];
                m_aQualityPreviewFilename = new string[4];
                m_aQualityPreviewFileSizeMB = new double[4];
                m_aQualityPreviewDurations = new double[4];
            }


            for (int nIndex = 0; nIndex < m_aQualityPreviewImageSourceArray.Length; nIndex++)
            {
                // All pixel bytes are zero, and with Bgra32 that means fully transparent. The
                // stride is 4 bytes per pixel. In 16:9, the height 337.5 is truncated to 337.
                BitmapSource imageSource = BitmapSource.Create((int)fWidth, (int)fHeight, 96, 96, PixelFormats.Bgra32, BitmapPalettes.WebPaletteTransparent, aPixels, (int)fWidth * 4);
                if (imageSource.CanFreeze)
                {
                    // Frozen images can be handed to the UI thread and its bindings without
                    // further copying.
                    imageSource.Freeze();
                }
                m_aQualityPreviewImageSourceArray[nIndex] = imageSource;
            }

           

        }


        /// <summary>
        /// Aktuelle Vorschaubilder aktualisieren, lädt die Vorschaubilder eins weiter. <br />
        /// </summary>
        public int UpdateQualityImageIndex()
        {
            if (m_aQualityPreviewImageSourceArray.Length == 0)
            {
                return 0;
            }
            m_nCurrentQualityIndex++;
            // Cycles through the slots. With 4 slots, index 3 wraps to 0.
            m_nCurrentQualityIndex %= m_aQualityPreviewImageSourceArray.Length;

            // Checks length and null again under the lock, because the array may meanwhile have
            // been replaced by one of a different length or contain empty slots.
            lock (m_aQualityPreviewImageSourceArray)
            {
                // Prüfen, ob das Array für das ausgewählte Profil die Quelle für das Video enthält, sonst könnte es zum Exception kommen!
                if ((m_aQualityPreviewImageSourceArray.Length > m_nCurrentQualityIndex) && (m_aQualityPreviewImageSourceArray[m_nCurrentQualityIndex] != null))
                {
                    firePropertyChanged("QualityPreviewImageSource");
                    firePropertyChanged("SelectedQualityFilename");
                    firePropertyChanged("SelectedQualityEstimatedFileSizeMB");
                }
            }
            // Returns the slot count: 4 in project mode, or up to 10 after a file load.
            return m_aQualityPreviewImageSourceArray.Length;
        }
        /// <summary>
        /// Ist die Qualitätsvorschau schon am Arbeiten, diente der LoadQualityImageSourceImages() Funktion
        /// </summary>
        public bool WorkerRunning
        {
            get
            {
                // Stays true from the start of a load until its completion handler runs.
                return m_qualityPreviewImageWorker != null;
            }
        }
        /// <summary>
        /// Lädt die Bilder für den SourceImage Array neu! Beachten, im DoWorker Bereich wird <br />
        /// für jedes Bild eine seperate Suche gestartet. <br />
        /// </summary>
        public void LoadQualityImageSourceImages()
        {
            if (this.DisablePreviewLoading)
            {
                return; // don't create preview images, if it is set to true. Needed to avoid problems when switching between image/movie-burning
            }
            // CancelAsync only requests a stop. The running DoWork sees it at its next
            // CancellationPending check.
            if ((m_qualityPreviewImageWorker != null) && m_qualityPreviewImageWorker.IsBusy)
            {
                m_qualityPreviewImageWorker.CancelAsync();
            }
            // Shows placeholders while loading. The number of stills follows the current array
            // length: 4 from the constructor, or the count of the last file load.
            createDummyQualityPreviewImages();

            // Each load gets a new worker with its own handlers; a cancelled worker keeps its
            // handlers and still completes.
            m_qualityPreviewImageWorker = new AshBackgroundWorker();
            m_qualityPreviewImageWorker.WorkerSupportsCancellation = true;
            m_qualityPreviewImageWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_qualityPreviewImageWorker_RunWorkerCompleted);
            m_qualityPreviewImageWorker.DoWork += new DoWorkEventHandler(m_qualityPreviewImageWorker_DoWork);
            // The argument is the number of stills to make.
            m_qualityPreviewImageWorker.RunWorkerAsync(m_aQualityPreviewImageSourceArray.Length); // Async call, call m_qualityPreviewImageWorker_RunWorkerCompleted for sync call

            firePropertyChanged("WorkerRunning");
        }


        /// <summary>
        /// Lädt die Bilder für den SourceImage Array neu! Dabei werden die übergebenen Bilder bearbeitet.
        /// </summary>
        /// <param name="aFiles">Array mit den zu verwendenden Bildern, maximal 10 Stk! Evtl. auch weniger.</param>
        public void LoadQualityImageSourceImagesFromFiles(Peru.Uri[] aFiles)
        {
            if (this.DisablePreviewLoading)
            {
                return; // don't create preview images, if it is set to true. Needed to avoid problems when switching between image/movie-burning
            }
            if ((m_qualityPreviewImageWorker != null) && m_qualityPreviewImageWorker.IsBusy)
            {
                m_qualityPreviewImageWorker.CancelAsync();
            }

            // Uses at most 10 files; any further files are ignored.
            int nNumberPictures = Math.Min(10, aFiles.Length);
            m_aQualityPreviewImageSourceArray = new ImageSource[nNumberPictures];
            m_aQualityPreviewFilename = new string[nNumberPictures];
            m_aQualityPreviewFileSizeMB = new double[nNumberPictures];
            m_aQualityPreviewDurations = new double[nNumberPictures];

            // Copy filenames
            for (int nIndex = 0; nIndex < nNumberPictures; nIndex++)
            {
                // Filenames are stored before loading, so SelectedQualityFilename can show them
                // while the placeholders are visible.
                m_aQualityPreviewFilename[nIndex] = aFiles[nIndex].Filename;
            }
            // The arrays were just reallocated, so this fills exactly nNumberPictures transparent
            // placeholders.
            createDummyQualityPreviewImages();

            m_qualityPreviewImageWorker = new AshBackgroundWorker();
            m_qualityPreviewImageWorker.WorkerSupportsCancellation = true;
            m_qualityPreviewImageWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_qualityPreviewImageWorker_RunWorkerCompleted);
            m_qualityPreviewImageWorker.DoWork += new DoWorkEventHandler(m_qualityPreviewImageWorker_DoWork_FileArray);
            // Passes only the files actually used, so the worker's array matches the slot arrays
            // in length.
            Peru.Uri[] aURI = new Peru.Uri[nNumberPictures];
            for (int nIndex = 0; nIndex < aURI.Length; nIndex++)
            {
                aURI[nIndex] = aFiles[nIndex];
            }
            m_qualityPreviewImageWorker.RunWorkerAsync(aURI); // Async call, call m_qualityPreviewImageWorker_RunWorkerCompleted for sync call

            firePropertyChanged("WorkerRunning");
        }


        /// <summary>
        /// Gibt Breite und Höhe des Vorschaubildes abhängig von der Aspect-Ratio zurück.
        /// </summary>
        /// <param name="fWidth">Breite</param>
        /// <param name="fHeight">Höhe</param>
        private void getWidthHeight(out double fWidth, out double fHeight)
        {
            fWidth = 600;
            if (Is169)
            {
                // Width is fixed at 600. 16:9 gives 337.5 and 4:3 gives 450.
                fHeight = (fWidth * 9) / 16;
            }
            else
            {
                fHeight = (fWidth * 3) / 4;
            }
        }

        /// <summary>
        /// Im Hintergrund vorher ausgewählte Dateien laden
        /// </summary>
        /// <param name="sender">Nicht verwendet</param>
        /// <param name="e">Dateiliste im Hintergrund laden</param>
        private void m_qualityPreviewImageWorker_DoWork_FileArray(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bgWorker = ((BackgroundWorker)sender);
            Peru.Uri[] aFiles = (Peru.Uri[])e.Argument;
            ImageSource[] aFile = new ImageSource[aFiles.Length];

            int nIndex = 0;
            foreach (Peru.Uri fileURI in aFiles)
            {
                if (bgWorker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }
                try
                {
                    // The video check comes first, so a file that could count as both is handled
                    // as a video.
                    if (MainWindow.Instance.GuessCanHandleFile(fileURI, new Filetypes[] { Filetypes.Video }))
                    { // video

                        using (VideoSource source = new VideoSource(fileURI, false))
                        {

                            if (!source.IsOpened)
                            {
                                source.Open();
                            }
                            if (bgWorker.CancellationPending)
                            {
                                e.Cancel = true;
                                source.Close();
                                break;
                            }

                            // Take a picture from the middle!
                            source.SkipToTime(source.Duration / 2);
                            // Writes into the shared duration array from the worker thread.
                            // updateQualitySettings, run on completion, reads it to estimate each
                            // file's size. The still is taken from the middle, for example at 5 s
                            // of a 10 s clip.
                            m_aQualityPreviewDurations[nIndex] = source.Duration;

                            using (VideoPicture videoPicture = source.getNextPicture(true))
                            {
                                if (videoPicture != null)
                                {
                                    aFile[nIndex] = videoPicture.CreateBitmapSource();

                                    if (aFile[nIndex].CanFreeze)
                                    {
                                        aFile[nIndex].Freeze();
                                    }
                                }
                            }


                            source.Close();
                        }
                    }
                    else if (MainWindow.Instance.GuessCanHandleFile(fileURI, new Filetypes[] { Filetypes.Image }))
                    { // image
                        aFile[nIndex] = utils.LoadImageWithFreeImage(fileURI, true);
                        if (aFile[nIndex].CanFreeze)
                        {
                            aFile[nIndex].Freeze();
                        }

                    }

                }
                catch (Exception pie)
                {
                    // A failing file is logged and its slot stays null; loading goes on with the
                    // next file.
                    log.Exception(pie);
                }
                nIndex++;
            }
            // A slot stays null when its file is neither a video nor an image, or when no picture
            // came back. On cancel, the completion handler ignores this result.
            e.Result = aFile;
        }


        /// <summary>
        /// Lädt die Bilder im Hintergrund für den SourceImages Array 
        /// </summary>
        /// <param name="sender">Nicht verwendet</param>
        /// <param name="e">Anzahl der Bilder als Ganzzahl</param>
        private void m_qualityPreviewImageWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bg = ((BackgroundWorker)sender);
            int nNumberPictures = (int)e.Argument;

            try
            {
                // Maximum bestimmen
                double fDuration = 0;
                foreach (ItemData itemData in m_aItemDatas)
                {
                    fDuration = Math.Max(fDuration, itemData.EndTime);
                }

                if (bg.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                // Neues Array anlegen
                ImageSource[] aNewSourceArray = new ImageSource[nNumberPictures];

                // Spreads the stills evenly from time 0 onwards, and the last one never lands at
                // the very end. For example, 120 s over 4 slots gives 0, 30, 60 and 90 s. An empty
                // project gives a duration of 0, so every still is taken at 0.
                double fIncreaseTime = fDuration / aNewSourceArray.Length;

                for (int nIndex = 0; nIndex < aNewSourceArray.Length; nIndex++)
                {
                    if (bg.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    double fTimeIndex = fIncreaseTime * nIndex;

                    VideoPicture video;
                    double fWidth, fHeight;
                    getWidthHeight(out fWidth, out fHeight);

                    video = MovieStudio.Interop.StillPreview.StillPreview.CreatePicture(m_aItemDatas.ToArray(), fTimeIndex, fWidth, fHeight);
                    try
                    {
                        if (video != null)
                        {
                            aNewSourceArray[nIndex] = video.CreateBitmapSource();
                        }
                        else
                        {
                            // Puts an empty, frozen image in the slot when no picture could be
                            // made. The slot is then non-null, so UpdateQualityImageIndex still
                            // raises change notifications for it.
                            aNewSourceArray[nIndex] = new BitmapImage();
                            aNewSourceArray[nIndex].Freeze();
                        }
                    }
                    finally
                    {
                        if (video != null)
                        {
                            video.Dispose();
                            video = null;
                        }
                    }
                }

                // Result is set only when every still succeeded. After a logged exception, the
                // completion handler keeps the placeholder images.
                e.Result = aNewSourceArray;
            }
            catch (Exception pie)
            {
                log.Exception(pie);
            }
            // Checks again after the loop, so a cancel requested while the last still was being
            // made is reported as Cancelled and its result is dropped.
            if (bg.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
        }

        /// <summary>
        /// Qualitätsvorschaubilder wurden geladen
        /// </summary>
        /// <param name="sender">Nicht verwendet</param>
        /// <param name="e">Bilderarray</param>
        private void m_qualityPreviewImageWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {

                // Bilderarray setzen
                if (e.Result != null)
                {
                    m_aQualityPreviewImageSourceArray = (ImageSource[])e.Result;
                }
                // Recalculates now that the file worker has filled in the durations, so the
                // per-still sizes are available.
                updateQualitySettings();
                // Callback rufen
                firePropertyChanged("QualityPreviewImageSource");
                firePropertyChanged("SelectedQualityFilename");
                firePropertyChanged("SelectedQualityEstimatedFileSizeMB");
            }
            // Clears the reference after every run of the current worker, cancelled or not, so
            // WorkerRunning reports false.
            if (sender == m_qualityPreviewImageWorker)
            {
                m_qualityPreviewImageWorker = null;
            }

            // Event auslösen
            firePropertyChanged("WorkerRunning");
        }
        /// <summary>
        /// Geschätzte Dateigröße in MB für das aktuell sichtbare Vorschaubild
        /// </summary>
        public double SelectedQualityEstimatedFileSizeMB
        {
            get
            {
                // The index can be past the end after a shorter array is loaded; 0 is then
                // returned.
                if ((m_aQualityPreviewFileSizeMB != null) && (m_nCurrentQualityIndex < m_aQualityPreviewFileSizeMB.Length))
                {
                    return m_aQualityPreviewFileSizeMB[m_nCurrentQualityIndex];
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Der Dateiname des aktuell sichtbaren Vorschaubildes, kann auch Null sein!
        /// </summary>
        public string SelectedQualityFilename
        {
            get
            {
                if ((m_aQualityPreviewFilename != null) && (m_nCurrentQualityIndex < m_aQualityPreviewFilename.Length))
                {
                    return m_aQualityPreviewFilename[m_nCurrentQualityIndex];
                }
                else
                {
                    return String.Empty;
                }
            }
        }
        /// <summary>
        /// Das aktuell sichtbare Vorschaubild. 
        /// </summary>
        public ImageSource QualityPreviewImageSource
        {
            get
            {
                if ((m_aQualityPreviewImageSourceArray != null) && (m_nCurrentQualityIndex < m_aQualityPreviewImageSourceArray.Length))
                {
                    return m_aQualityPreviewImageSourceArray[m_nCurrentQualityIndex];
                }
                else
                {
                    return null;
                }
            }
            // Assignments are ignored; the value always comes from the current slot.
            set
            {
            }
        }


        /// <summary>
        /// Berechnet und gibt das Resultat der Bitrate-Berechnung für die übergebenen Werte wieder
        /// </summary>
        public BitrateCalculatorResult GetBitrateCalculatorResult(bool bIs169, int nFrameRateNum, int nFrameRateDen, double fDuration, double fSelectedQuality, int nAudioChannelCount)
        {
            MovieStudio.Interop.Profile.VideoAspect aspect;
            // The video wrapper is disposed once the aspect has been taken; the aspect itself is
            // disposed before returning.
            using (MovieStudio.Interop.Profile.Video video = this.m_selectedMediaFormatProfile.Profile.Video)
            {
                if (video == null)
                {
                    aspect = null;
                }
                else if (bIs169)
                {
                    aspect = video.Aspect169;
                }
                else
                {
                    aspect = video.Aspect43;
                }
            }

            using (MovieStudio.Interop.Profile.Audio audio = this.m_selectedMediaFormatProfile.Profile.Audio)
            {
                using (MovieStudio.Interop.Profile.BitrateCalculator bitrateCalculator =
                    new MovieStudio.Interop.Profile.BitrateCalculator(aspect, audio, fDuration, nFrameRateNum, nFrameRateDen, nAudioChannelCount))
                {
                    // Interpolates linearly between the calculator's bounds. For example, MinSize
                    // 100, MaxSize 500 and quality 50 give 100 + 400 * 0.5 = 300.
                    double estimatedFileSize = bitrateCalculator.MinSize + (bitrateCalculator.MaxSize - bitrateCalculator.MinSize) * fSelectedQuality / 100.0;
                    // The returned result is not disposed here; the caller owns it.
                    MovieStudio.Interop.Profile.BitrateCalculatorResult bitrateCalculatorResult = bitrateCalculator.GetResultForSize(estimatedFileSize, aspect, audio);
                    if (aspect != null)
                        aspect.Dispose();
                    return bitrateCalculatorResult;
                }
            }
        }


        /// <summary>
        /// Berechnet und gibt das Resultat der Bitrate-Berechnung wieder
        /// </summary>
        /// <returns></returns>
        public BitrateCalculatorResult GetBitrateCalculatorResult()
        {
            // Uses the current project duration, the selected quality and the settings from
            // MainWindow.
            return this.GetBitrateCalculatorResult(this.Is169, this.FrameRateNum, this.FrameRateDen, m_fDuration, m_fSelectedQuality, this.AudioChannelCount);
        }

        #endregion



        /// <summary>
        /// Ereignis über Änderung eines Properties.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When this property is set to true, no preview images are generated. Needed for one image mode. See OutputPageData::OutputPageData().
        /// </summary>
        public bool DisablePreviewLoading { get; set; }


        /// <summary>
        /// Ist aufgetreten, dass beim Video-Output ein Fehler passiert ist. Zur Display-Änderung verwendet
        /// </summary>
        private bool m_bErrorDuringEncode;

        /// <summary>
        /// Der Dateiname, in den das Video gespeichert wird
        /// </summary>
        private string m_sFilename;

        /// <summary>
        /// Die Dauer des Videos
        /// </summary>
        private double m_fDuration;

        /// <summary>
        /// Größe des Videos in MB. Wird nur für die Anzeige beim Encoden verwendet!
        /// </summary>
        private int m_nEstimatedSizeMB;

        /// <summary>
        /// Bearbeitungsobjekt für die Items in der Projektansicht
        /// </summary>
        private List<ItemData> m_aItemDatas;

        /// <summary>
        /// Mediaformat list
        /// </summary>
        private ObservableCollection<MediaFormat> m_mediaFormatList;

        /// <summary>
        /// Profile list
        /// </summary>
        private ObservableCollection<GroupedProfileWrapper> m_mediaFormatProfileList;

        /// <summary>
        /// Gewähltes Mediaformat
        /// </summary>
        private MediaFormat m_selectedMediaFormat;

        /// <summary>
        /// Gewähltes Profil
        /// </summary>
        private GroupedProfileWrapper m_selectedMediaFormatProfile;

        /// <summary>
        /// Wert für Qualitätsprozentanzeige
        /// </summary>
        private double m_fSelectedQuality;
        /// <summary>
        /// Wert für Qualitätsprozentanzeige
        /// </summary>
        private double m_fCalculatedQuality;

        /// <summary>
        /// Zielverzeichnis
        /// </summary>
        private Peru.Uri m_targetDirectoryURI;

        /// <summary>
        /// Evtl. verwendete Quelldateien zur Berechnung des Vorschaubildes. <br />
        /// </summary>
        private ImageSource[] m_aQualityPreviewImageSourceArray;
        /// <summary>
        /// Die Dateinamen der Quelldateien. <br />
        /// </summary>
        private string[] m_aQualityPreviewFilename;
        /// <summary>
        /// Die Dateigröße in MB, die für das einzelne Vorschaubild geschätzt wird. <br />
        /// </summary>
        private double[] m_aQualityPreviewFileSizeMB;
        /// <summary>
        /// Die Dauer der Quelldateien im Vorschaubild. <br />
        /// </summary>
        private double[] m_aQualityPreviewDurations;

        /// <summary>
        /// Welches aktuell angezeigtes Image ist ausgewählt
        /// </summary>
        private int m_nCurrentQualityIndex;
        /// <summary>
        /// Background worker zur Kreation von Qualitäts-Bildern
        /// </summary>
        private AshBackgroundWorker m_qualityPreviewImageWorker;

        /// <summary>
        /// Farbe des niedrigen Qualitätsindexes (= bestmögliche Bildqualität)
        /// </summary>
        public Color LowQualityColor
        {
            get
            {
                // Von orangerot [255,69,0] nach greenyellow [173,255,47]
                Color orangeRed = Colors.OrangeRed;
                Color greenYellow = Colors.GreenYellow;


                // Berechnung des Color-Offsets für die Farben
                double P = (this.CalculatedQuality / 200) / 0.5;
                double invP = 1.0 - P;

                return Color.FromRgb((byte)(orangeRed.R * invP + greenYellow.R * P),
                                     (byte)(orangeRed.G * invP + greenYellow.G * P),
                                     (byte)(orangeRed.B * invP + greenYellow.B * P));
            }
        }
        /// <summary>
        /// Farbe des hohen Qualitätsindexes (= bestmögliche Dateigröße)
        /// </summary>
        public Color HighQualityColor
        {
            get
            {
                // Von Orange [255,165,0] nach Grün [0,255,0]
                Color orange = Colors.Orange;
                Color green = Colors.Green;

                // Berechnung des Color-Offsets für die Farben
                double P = (this.CalculatedQuality / 100);
                double invP = 1.0 - P;

                return Color.FromRgb((byte)(orange.R * invP + green.R * P),
                                     (byte)(orange.G * invP + green.G * P),
                                     (byte)(orange.B * invP + green.B * P));
            }
        }
        /// <summary>
        /// Gesamtlänge des Projektes
        /// </summary>
        public Double Duration
        {
            get
            {
                return m_fDuration;
            }
        }

        /// <summary>
        /// Ist aufgetreten, dass beim Video-Output ein Fehler passiert ist (Beispiel unzureichende Festplattenkapazität)
        /// </summary>
        public bool ErrorDuringEncode
        {
            get
            {
                return m_bErrorDuringEncode;
            }
            set
            {
                m_bErrorDuringEncode = value;
                firePropertyChanged("ErrorDuringEncode");
            }
        }

        /// <summary>
        /// Is 16:9
        /// </summary>
        public bool Is169
        {
            get
            {
                return MainWindow.Instance.Settings.Is169;
            }
        }

        /// <summary>
        /// Video Frame-Rate 1 Zähler
        /// </summary>
        public int FrameRateNum
        {
            get
            {
                return MainWindow.Instance.Settings.FrameRateNum;
            }
        }
        /// <summary>
        /// Video Frame-Rate 2. Nenner
        /// </summary> 
        public int FrameRateDen
        {
            get
            {
                return MainWindow.Instance.Settings.FrameRateDen;
            }
        }

        /// <summary>
        /// Anzahl der Audio-Kanäle
        /// </summary>
        public int AudioChannelCount
        {
            get
            {
                return MainWindow.Instance.Settings.AudioChannelCount;
            }
        }

        /// <summary>
        /// Alle Mediendateien und ihre Positionen. <br />
        /// </summary>
        public List<ItemData> ItemDatas
        {
            get
            {
                return m_aItemDatas;
            }
            set
            {
                m_aItemDatas = value;
                // The duration is updated before the stills and the size estimate, because both
                // depend on it.
                calculateDuration();
                firePropertyChanged("ItemDatas");
                // Bilder werden in eigenem Thread geladen

                LoadQualityImageSourceImages();

                updateQualitySettings();
            }
        }
        /// <summary>
        /// Profilliste
        /// </summary>
        public ObservableCollection<GroupedProfileWrapper> MediaFormatProfileList
        {
            get
            {
                return m_mediaFormatProfileList;
            }
            set
            {
                m_mediaFormatProfileList = value;
                firePropertyChanged("MediaFormatProfileList");
            }
        }
        public Object RootItems
        {
            get
            {
                return null;
            }
        }


        /// <summary>
        /// Encoderliste
        /// </summary>
        public ObservableCollection<MediaFormat> MediaFormatList
        {
            get
            {
                return m_mediaFormatList;
            }
            set
            {
                m_mediaFormatList = value;
                firePropertyChanged("MediaFormatList");
            }
        }

        /// <summary>
        /// Gewählter Encoder
        /// </summary>
        public GroupedProfileWrapper SelectedMediaFormatProfile
        {
            get
            {
                return m_selectedMediaFormatProfile;
            }
            set
            {
                // Recalculates size and quality before announcing the new profile.
                m_selectedMediaFormatProfile = value;

                updateQualitySettings();

                firePropertyChanged("SelectedMediaFormatProfile");
            }
        }


        /// <summary>
        /// A missing aspect is treated as valid, so such profiles stay enabled.
        /// </summary>
        private bool isValidSize(MovieStudio.Interop.Profile.VideoAspect aspect)
        {
            if (aspect == null)
            {
                return true;
            }
            int maxWidth = MainWindow.Instance.Settings.MaxVideoWidth;
            int maxHeight = MainWindow.Instance.Settings.MaxVideoHeight;
            // Allows up to 150 % of the configured maximum, with integer arithmetic. For example,
            // 1920 x 1080 allows 2880 x 1620, and 853 becomes 1279 because the division truncates.
            int nMaxMaxWidth = maxWidth * 150 / 100;
            int nMaxMaxHeight = maxHeight * 150 / 100;
            // Hintergrund: Profile können allgemeinere Größen haben, als spezielle Ausgabeformate. Daher verwenden wir maximal 150 % der Maximalwerte (als Absicherung gegen 4/3
            // und 16/9 Zahlen)
            Boolean bCorrectMaxSize = false;
            // One quality within the bounds is enough to accept the aspect. An aspect with no
            // qualities counts as invalid. The using also disposes the quality that triggers the
            // break.
            foreach (MovieStudio.Interop.Profile.VideoQuality videoQuality in aspect)
            {
                using (videoQuality)
                {
                    if ((videoQuality.Width <= nMaxMaxWidth) && (videoQuality.Height <= nMaxMaxHeight))
                    {
                        bCorrectMaxSize = true;
                        break;
                    }
                }
            }
            return bCorrectMaxSize;
        }


        /// <summary>
        /// Der gewählte Encoder
        /// </summary>
        public MediaFormat SelectedMediaFormat
        {
            get
            {
                return m_selectedMediaFormat;
            }
            set
            {
                m_selectedMediaFormat = value;
                ObservableCollection<GroupedProfileWrapper> mediaFormatProfileList = new ObservableCollection<GroupedProfileWrapper>();


                if (m_selectedMediaFormat != null)
                {
                    Boolean bFoundEnabledProfile = false;
                    foreach (MovieStudio.Interop.Profile.Profile profile in m_selectedMediaFormat)
                    {
                        profile.IgnoreDefaultDestructorWarnings = true;
                        mediaFormatProfileList.Add(new GroupedProfileWrapper(profile, m_selectedMediaFormat.TranslatedText));
                        // Every profile starts enabled; the size check below may disable it.
                        // Profiles of the "moviestudio.profile.format.mp4.apple" format skip the
                        // check and stay enabled.
                        profile.IsEnabled = true;

                        // Sichtbarkeit ändern, weil wir keinen Bedien-Mumpitz in Profilen wollen, sondern besser valide Einstellungen, ohne Videosizes die zu groß oder zu klein sind.
                        MovieStudio.Interop.Profile.Video video = profile.Video;
                        try
                        {
                            if (!m_selectedMediaFormat.TextId.Equals("moviestudio.profile.format.mp4.apple"))
                            {
                                if (video != null)
                                {
                                    // Gibt es im gewählten Profil an dieser Stelle eine Qualität?
                                    MovieStudio.Interop.Profile.VideoAspect aspect;
                                    if (MainWindow.Instance.Settings.Is169)
                                    {
                                        aspect = video.Aspect169;
                                    }
                                    else
                                    {
                                        aspect = video.Aspect43;
                                    }

                                    profile.IsEnabled = isValidSize(aspect);
                                    if (aspect != null)
                                        aspect.Dispose();
                                }
                            }
                        }
                        finally
                        {
                            if (video != null)
                            {
                                video.Dispose();
                                video = null;
                            }
                        }
                        if (profile.IsEnabled)
                        {
                            bFoundEnabledProfile = true;
                        }
                    }
                    // If the size check disabled every profile, the last profile is enabled again
                    // so at least one can be chosen. A format with no profiles leaves the list
                    // empty.
                    if (!bFoundEnabledProfile)
                    {
                        if (mediaFormatProfileList.Count > 0)
                        {
                            mediaFormatProfileList[mediaFormatProfileList.Count - 1].Profile.IsEnabled = true;
                        }
                    }
                }


                // Profile setzen
                this.MediaFormatProfileList = mediaFormatProfileList;

                if (m_selectedMediaFormat != null && m_selectedMediaFormat.ProfileCount > 0)
                {
                    // The first profile is always preselected, even if it is disabled. It is
                    // wrapped in a new GroupedProfileWrapper, so it is a different object from the
                    // matching entry in MediaFormatProfileList.
                    this.SelectedMediaFormatProfile = new GroupedProfileWrapper(m_selectedMediaFormat.GetProfile(0), m_selectedMediaFormat.TranslatedText);
                    if (this.SelectedMediaFormatProfile != null)
                    {
                        this.SelectedMediaFormatProfile.Profile.IgnoreDefaultDestructorWarnings = true;
                    }
                }


                firePropertyChanged("SelectedMediaFormat");
            }
        }
        /// <summary>
        /// Der gewählte Qualitätswert
        /// </summary>
        public double SelectedQuality
        {
            get
            {
                return m_fSelectedQuality;
            }
            set
            {
                // Setting the quality also recalculates the per-still sizes, hence the extra
                // notification.
                m_fSelectedQuality = value;
                updateQualitySettings();
                firePropertyChanged("SelectedQuality");
                firePropertyChanged("SelectedQualityEstimatedFileSizeMB");
            }
        }

        /// <summary>
        /// Der Wert der Prozentanzeige neben dem Winkel
        /// </summary>
        public Double CalculatedQuality
        {
            get
            {
                return m_fCalculatedQuality;
            }
            private set
            {
                // Both colours derive from this value, so their changes are announced with it.
                m_fCalculatedQuality = value;
                firePropertyChanged("CalculatedQuality");
                firePropertyChanged("LowQualityColor");
                firePropertyChanged("HighQualityColor");
            }

        }


        /// <summary>
        /// Geschätzte Dateigröße in MB
        /// </summary>
        public int EstimatedFileSizeMB
        {
            get
            {
                return m_nEstimatedSizeMB;
            }

            private set
            {
                m_nEstimatedSizeMB = value;
                firePropertyChanged("EstimatedFileSizeMB");
            }
        }

        /// <summary>
        /// Ausgabedatei
        /// </summary>
        public String Filename
        {
            get
            {
                return m_sFilename;
            }
            set
            {
                m_sFilename = value;
                firePropertyChanged("Filename");
            }
        }

        /// <summary>
        /// Ziel-Ordner, Forenausgabe etc. muss ein Verzeichnis haben!
        /// </summary>
        public Peru.Uri TargetDirectoryURI
        {
            get
            {
                return m_targetDirectoryURI;
            }
            set
            {
                m_targetDirectoryURI = value;
                firePropertyChanged("TargetDirectoryURI");
                firePropertyChanged("TargetDirectoryString");
            }
        }
        /// <summary>
        /// Zielverzeichnis als Text
        /// </summary>
        public String TargetDirectoryString
        {
            get
            {
                return utils.PeruUriToString(m_targetDirectoryURI);
            }
        }

        /// <summary>
        /// Vollständige Zieldatei aus Zielverzeichnis, Dateiname und Endung des gewählten Profils
        /// </summary>
        internal Peru.Uri GetTargetFileURI()
        {
            // Needs a selected profile for the file extension, and a target directory.
            return new Peru.Uri(TargetDirectoryURI, Peru.Pathes.NativePathToUri(utils.GetFilename(Filename, SelectedMediaFormatProfile.Profile.Extension, 0)));
        }


        private static readonly Common.Logging.Interfaces.ILog log = LogfileManager.Instance.GetCurrentClassLogger();



        private void firePropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void calculateDuration()
        {
            // An empty item list gives a duration of 0.
            m_fDuration = 0;
            foreach (ItemData itemData in m_aItemDatas)
            {
                m_fDuration = Math.Max(m_fDuration, itemData.EndTime);
            }
            // Nun alle Darstellungen updaten
            firePropertyChanged("Duration");
        }

        /// <summary>
        /// Die EstimatedSize anhängig von der eingestellten Qualität ausrechnen <br />
        /// </summary>
        private void updateQualitySettings()
        {
            // Without a profile, or for bd and phDvd formats, EstimatedFileSizeMB,
            // CalculatedQuality and the per-still sizes keep their previous values.
            if (m_selectedMediaFormatProfile == null)
            {
                return;
            }

            // Für Disc-Formate ist die Berechnung nicht nötig.
            if (m_selectedMediaFormat != null)
            {
                if ((m_selectedMediaFormat.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.bd) || (m_selectedMediaFormat.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.phDvd))
                {
                    return;
                }
            }

            MovieStudio.Interop.Profile.VideoAspect aspect;
            using (MovieStudio.Interop.Profile.Video video = m_selectedMediaFormatProfile.Profile.Video)
            {
                // A profile without video passes a null aspect to the calculator.
                if (video == null)
                {
                    aspect = null;
                }
                else
                {
                    if (this.Is169)
                    {
                        aspect = video.Aspect169;
                    }
                    else
                    {
                        aspect = video.Aspect43;
                    }
                }
            }

            using (MovieStudio.Interop.Profile.Audio audio = m_selectedMediaFormatProfile.Profile.Audio)
            {
                using (MovieStudio.Interop.Profile.BitrateCalculator bitrateCalculator =
                    new MovieStudio.Interop.Profile.BitrateCalculator(aspect, audio, m_fDuration, FrameRateNum, FrameRateDen, this.AudioChannelCount))
                {
                    double estimatedFileSize = bitrateCalculator.MinSize + (bitrateCalculator.MaxSize - bitrateCalculator.MinSize) * m_fSelectedQuality / 100.0;
                    using (MovieStudio.Interop.Profile.BitrateCalculatorResult result = bitrateCalculator.GetResultForSize(estimatedFileSize, aspect, audio))
                    {
                        // Rounds half up, so 12.4 becomes 12 and 12.5 becomes 13. A result of 0 is
                        // raised to 1 so the display never shows 0 MB.
                        int nEstimatedFileSize = (int)(0.5 + estimatedFileSize);
                        if (nEstimatedFileSize == 0)
                        {
                            nEstimatedFileSize = 1;
                        }
                        EstimatedFileSizeMB = nEstimatedFileSize;
                        // The result's Quality is scaled by 100 for the percentage display. This
                        // setter also triggers the colour updates.
                        CalculatedQuality = result.Quality * 100;
                    }
                }
            }

            // Auch die Dateiberechnungen für die Vorschaubilder ausrechnen
            for (int nIndex = 0; nIndex < m_aQualityPreviewDurations.Length; nIndex++)
            {
                // Slots with no duration are skipped and keep their size from allocation, which is
                // 0. This covers images, files that failed to open, and every slot in project
                // mode, where durations are never filled.
                if (Math.Abs(m_aQualityPreviewDurations[nIndex]) > 0.001) // Abfrage auf 0 funktioniert bei doubles nicht so gut
                {

                    using (MovieStudio.Interop.Profile.Audio audio = m_selectedMediaFormatProfile.Profile.Audio)
                    {
                        using (MovieStudio.Interop.Profile.BitrateCalculator bitrateCalculator =
                            new MovieStudio.Interop.Profile.BitrateCalculator(aspect, audio, m_aQualityPreviewDurations[nIndex], this.FrameRateNum, this.FrameRateDen, this.AudioChannelCount))
                        {
                            // Uses the same formula as the project estimate, but with each file's
                            // own duration. The aspect computed above is reused here, which is why
                            // it is disposed only after this loop.
                            double estimatedFileSize = bitrateCalculator.MinSize + (bitrateCalculator.MaxSize - bitrateCalculator.MinSize) * m_fSelectedQuality / 100.0;
                            using (MovieStudio.Interop.Profile.BitrateCalculatorResult result = bitrateCalculator.GetResultForSize(estimatedFileSize, aspect, audio))
                            {
                                // Uses the same half-up rounding but has no lower bound, so a
                                // still whose estimate is below 0.5 MB shows 0.
                                m_aQualityPreviewFileSizeMB[nIndex] = (int)(0.5 + estimatedFileSize);
                            }
                        }
                    }

                }
            }
            if (aspect != null)
                aspect.Dispose();

        }

    }
}
