/*
 * Edits the subtitle attached to a video item by showing the chosen file's name, its subtitle
 * count and duration, and a synchronization offset in milliseconds, all bound through DataContext.
 * Init loads these values from the item's SubtitleItem while m_bBlockUpdate keeps
 * HandleItemChanged from running. The select and delete buttons both go through UpdateValues,
 * which reads the file with SubtitleUtils and raises PropertyChanged for every bound property it
 * sets. The OK handler checks the offset only when a file is present, then builds a new
 * SubtitleItem whose StartOffsetSeconds is the negated offset in seconds, and stores it on the
 * video item before the base handler runs.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ash_Lang2.Interop;
using MovieStudio.Classes;
using MovieStudio.Dialogs;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.VideoPreview;
using MovieStudio.Interop.SubtitleUtils;

namespace MovieStudio.Controls
{
    /// <summary>
    /// This Control allows the user to select a subtitle file and set its  
    /// properties
    /// </summary>
    public partial class SubtitleControl : ItemEditControl, INotifyPropertyChanged
    {
        #region enums
        #endregion

        #region event definitions

        /// <summary>
        /// Raised through notifyPropertyChanged. The data properties below are auto-properties, so
        /// each assignment must be followed by an explicit notification for the bindings to
        /// refresh.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region variable declarations

        /// <summary>
        /// The same object as m_ItemData, cast once in the constructor. The hard cast throws
        /// InvalidCastException if the item is not a VideoItemData.
        /// </summary>
        private VideoItemData m_VideoItem = null;
        /// <summary>
        /// True only while Init runs, so that HandleItemChanged returns without calling the base
        /// implementation.
        /// </summary>
        private bool m_bBlockUpdate = false;
        /// <summary>
        /// Offset in milliseconds as last parsed from OffsetString. Button_OK_Click accepts only
        /// values from -7,200,000 to 7,200,000.
        /// </summary>
        private int m_nOffsetInteger = 0;
        /// <summary>
        /// Set when the last OffsetString assignment could not be parsed; Button_OK_Click refuses
        /// to close while it is true.
        /// </summary>
        private bool m_bOffsetError = false;

        #endregion

        #region construction, initialization and destruction

        public SubtitleControl(ItemData item, ItemEditControlListener listener)
            : base(item, listener)
        {
            m_bBlockUpdate = false;
            m_VideoItem = (VideoItemData)m_ItemData;
            m_nOffsetInteger = 0;
            m_bOffsetError = false;
            this.InitializeComponent();

            // Bindings in the XAML resolve against this control's own properties.
            this.DataContext = this;
        }

        public override void Init()
        {
            // Blocks change propagation while InitDataFromItem assigns values that would otherwise
            // report item changes.
            m_bBlockUpdate = true;
            InitDataFromItem();
            m_bBlockUpdate = false;
        }
        #endregion

        #region Data Properties (public)
        public double Duration
        {
            get;
            set;
        }
        public int ItemCount
        {
            get;
            set;
        }
        /// <summary>
        /// Text view of m_nOffsetInteger. For example, "1500" gives 1500; null or "" gives 0 with
        /// no error; "abc" gives 0 and sets m_bOffsetError. Every assignment clears the previous
        /// error before parsing.
        /// </summary>
        public string OffsetString
        {
            get
            {
                return m_nOffsetInteger.ToString();
            }
            set
            {
                m_bOffsetError = false;
                string text = value;
                if (string.IsNullOrEmpty(text))
                {
                    m_nOffsetInteger = 0;
                }
                else if (int.TryParse(text, out m_nOffsetInteger) == false)
                {
                    m_nOffsetInteger = 0;
                    m_bOffsetError = true;
                }

                notifyPropertyChanged("OffsetString");
            }
        }
        public Peru.Uri FileUri
        {
            get;
            set;
        }
        public string FilenameNoPath
        {
            get;
            set;
        }
        #endregion

        #region Interop Methods and Logic

        #endregion

        #region Methods and Data Properties (protected)

        /// <summary>
        /// Shows a single-file open dialog filtered to subtitle types and returns the chosen file
        /// as a Peru.Uri, or null when the dialog is cancelled. The start folder is the stored last
        /// folder, falling back to My Videos, and is applied only when FileExists accepts the
        /// stored path.
        /// </summary>
        protected Peru.Uri HandleOpenFile()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = false;
            dialog.CheckFileExists = true;

            string sFilename = MainWindow.Instance.LoadLastFolder(GlobalDefines.REG_LAST_FOLDER_OPENSUBTITLES, Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
            
            if (Peru.System.FileExists(Peru.Pathes.NativePathToUri(sFilename)))
            {
                dialog.InitialDirectory = sFilename;
            }

            dialog.Filter = utils.GetFilterStringForSubtitleTypes();

            dialog.FilterIndex = 0;

            if (dialog.ShowDialog() == true)
            {
                // Multiselect is off, so there is at most one name. The chosen path is remembered
                // for the next time the dialog opens.
                if (dialog.FileNames.Count() > 0)
                {
                    MainWindow.Instance.StoreLastFolder(GlobalDefines.REG_LAST_FOLDER_OPENSUBTITLES, dialog.FileNames[0]);
                }
               
                return Peru.Pathes.NativePathToUri(dialog.FileNames[0]);
            }
            return null;
        }

        /// <summary>
        /// Fills the bound properties from fileUri, where fOffsetSeconds is in seconds. A null or
        /// missing file resets every value to empty or zero. A file with no subtitle entries shows
        /// a warning and zeroes the count, duration and offset, but FileUri and FilenameNoPath stay
        /// set to that file.
        /// </summary>
        protected void UpdateValues(Peru.Uri fileUri, double fOffsetSeconds)
        {
            /* Update controls with data from the file*/
            if ((fileUri == null) || (Peru.System.FileExists(fileUri) == false))
            {
                FilenameNoPath = "";
                FileUri = null;
                ItemCount = 0;
                Duration = 0;
                OffsetString = "0";
                notifyPropertyChanged("FilenameNoPath");
                notifyPropertyChanged("FileUri");
                notifyPropertyChanged("Duration");
                notifyPropertyChanged("ItemCount");
                notifyPropertyChanged("OffsetString");
                return;
            }

            FileUri = fileUri;
            FilenameNoPath = fileUri.Filename;
            notifyPropertyChanged("FilenameNoPath");
            notifyPropertyChanged("FileUri");

            int nItemCount = 0;
            double fDurationInSeconds = 0.0;
            double fOffsetSecondsForSubtitle = fOffsetSeconds;
            // Fills the duration and entry count through the ref parameters; a count of zero or
            // below is treated as an invalid file.
            SubtitleUtils.DurationAndTextCount(FileUri, ref fDurationInSeconds, ref nItemCount);
            if (nItemCount <= 0)
            {
                var title = Lang._("MovieStudio.Subtitle.NoSubtitleFileSelected.Caption",
                    "No valid subtitle file selected");
                var message = Lang._("MovieStudio.Subtitle.NoSubtitleFileSelected.Message",
                    "Please select a valid subtitle file.");

                MessageDialog.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

                nItemCount = 0;
                fDurationInSeconds = 0;
                fOffsetSecondsForSubtitle = 0;
            }

            ItemCount = nItemCount;
            Duration = fDurationInSeconds;
            // The cast truncates toward zero, so 1.2345 s becomes 1234 ms and -0.0009 s becomes 0.
            int nOffsetInMilliseconds = (int)(fOffsetSecondsForSubtitle * 1000);
            // Assigning through OffsetString reparses the value and clears any earlier offset
            // error.
            OffsetString = nOffsetInMilliseconds.ToString();

            notifyPropertyChanged("Duration");
            notifyPropertyChanged("ItemCount");
            notifyPropertyChanged("OffsetString");
        }
        #endregion

        #region Methods and Data Properties (private)
        #endregion



        #region EventHandlers

        /// <summary>
        /// Clearing the values leaves FileUri null, so OK then stores an empty SubtitleItem on the
        /// video item.
        /// </summary>
        protected void DeleteFileButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateValues(null, 0);
        }
        protected void SelectFileButton_Click(object sender, RoutedEventArgs e)
        {
            /* Lets the user select a file and updates the values with the data of the given file */

            Peru.Uri fileUri = HandleOpenFile();

    
            // A cancelled dialog returns null, which resets all values just as the delete button
            // does.
            UpdateValues(fileUri, 0);
        }
        #endregion

        #region init / update methods

        /// <summary>
        /// Loads the item's subtitle into the controls. The displayed offset is the negated
        /// StartOffsetSeconds, so a stored value of -2.5 is shown as 2500 ms.
        /// </summary>
        private void InitDataFromItem()
        {
            SubtitleItem item = m_VideoItem.SubtitleItem;
            if ((item == null) || (item.URI == null))
            {
                UpdateValues(null, 0);
                return;
            }

            /* Use offsetSeconds: positive values means shifting the subtitle to the right. negative values means shifting to the left.
             * That means we need to reverse the sign of StartOffsetSeconds */
            UpdateValues(item.URI, -item.StartOffsetSeconds);
        }

        /// <summary>
        /// Returns a clone of m_ItemData; the subtitle reaches m_VideoItem only in Button_OK_Click.
        /// </summary>
        public override MovieStudio.Interop.ItemData.ItemData getModifiedItemData()
        {
            return m_ItemData.Clone(false);
        }
        /// <summary>
        /// Ignores change notifications while Init is loading values.
        /// </summary>
        protected override void HandleItemChanged(bool bForceNewItemDatas)
        {
            if (m_bBlockUpdate)
            {
                return;
            }
            base.HandleItemChanged(bForceNewItemDatas);
        }

        public override void DoLiveUpdate(MovieStudio.Interop.VideoPreview.VideoPreview Preview)
        {
        }
        #endregion

        /// <summary>
        /// Checks the offset and writes the subtitle back into the video item. For example, an
        /// offset of 2000 ms is stored as StartOffsetSeconds -2.0.
        /// </summary>
        protected override void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            if ((FileUri != null) && Peru.System.FileExists(FileUri))
            {
                // The limit is two hours in milliseconds, checked on both sides, together with any
                // earlier parse failure.
                if ((m_nOffsetInteger < (-7200 * 1000)) || (m_nOffsetInteger > (7200 * 1000)) || (m_bOffsetError))
                {
                    var title = Lang._("MovieStudio.MovieStudio.Subtitle.Caption",
                        "Invalid time value");
                    var message = Lang._(
                        "MovieStudioMovieStudio.Subtitle.Message", "Please select a valid value for the subtitle synchronization.");

                    MessageDialog.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Hand);

                    // Returning before the base handler keeps the control open, so the user can
                    // correct the value.
                    return;
                }
            }
            

            // A new item is always created, so with no valid file any existing subtitle is
            // replaced by an empty SubtitleItem.
            SubtitleItem item = new SubtitleItem();
            if ((FileUri != null) && Peru.System.FileExists(FileUri))
            {
                item.URI = FileUri;
                /* Use offsetSeconds: positive values means shifting the subtitle to the right. negative values means shifting to the left.
                 * That means we need to reverse the sign of StartOffsetSeconds */
                item.StartOffsetSeconds = -((double)m_nOffsetInteger/1000.0);   
            }
            m_VideoItem.SubtitleItem = item;

            base.Button_OK_Click(sender, e);
        }

        #region helper methods

        /// <summary>
        /// Raises PropertyChanged for the named property when any handler is attached.
        /// </summary>
        private void notifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        #endregion
    }
}
