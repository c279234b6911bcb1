/*
 * Runs a modal dialog that saves one still frame of the given items as an image file. Execute
 * fills the resolution list for a 16:9 or 4:3 frame and preselects its middle entry, then shows
 * the dialog. The CanClose handler checks the output path before the dialog may close with OK.
 * Only after that does saveFile render the frame at the chosen size and encode it in the format
 * picked by the radio buttons. The radio buttons drive both the save-dialog filter and the
 * extension of the path already entered, and bound properties raise PropertyChanged so the view
 * follows these changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Ash_Lang2.Interop;
using MovieStudio.Classes;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.StillPreview;
using MovieStudio.Interop.Video;

namespace MovieStudio.Dialogs
{
    public partial class SavePictureDialog : BaseWindow, INotifyPropertyChanged
    {
        private static readonly Common.Logging.Interfaces.ILog log = Common.Logging.Classes.LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Path of the target image; it is set from the save-file dialog or rewritten by
        /// fixExtension, and read by both CanClose and saveFile.
        /// </summary>
        private string m_sOutputFilename;
        private ResolutionItem m_selectedResolution;
        /// <summary>
        /// Backing list for ResolutionList; the same instance is cleared and refilled by
        /// fillComboBox, so bindings to it stay valid across calls.
        /// </summary>
        private ObservableCollection<ResolutionItem> m_aResolutionItems = new ObservableCollection<ResolutionItem>();

        public event PropertyChangedEventHandler PropertyChanged;

        public SavePictureDialog()
        {
            InitializeComponent();
            // Binding against the dialog itself is what lets SelectedResolution, ResolutionList
            // and OutputFileName reach the view and their PropertyChanged notifications update it.
            DataContext = this;
            HelpTopic = GlobalDefines.HelpIDSavePictureDialog;
            Loaded += SavePictureDialog_Loaded;
            // CanClose runs before the dialog closes, so it can refuse an OK while the output path
            // is unusable.
            CanClose += SavePictureDialog_CanClose;
        }

        private void SavePictureDialog_Loaded(object sender, EventArgs e)
        {
            string sTitle = Lang._("MovieStudio.SavePictureDialog.Title", "Save current picture");
            Title = sTitle;
            wizardtitle.Data.Title = sTitle;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The OK button comes from the base window's template and may not exist, so it is
            // relabelled only when present.
            if (m_okButton != null)
            {
                m_okButton.Content = Lang._("MovieStudio.SavePictureDialog.Save", "Save");
            }
        }

        public ResolutionItem SelectedResolution
        {
            get { return m_selectedResolution; }
            set
            {
                m_selectedResolution = value;
                // Raising the notification keeps a bound selector in step when the selection is
                // set from code, as Execute does.
                firePropertyChanged("SelectedResolution");
            }
        }

        public ObservableCollection<ResolutionItem> ResolutionList
        {
            get { return m_aResolutionItems; }
        }

        public string OutputFileName
        {
            get { return m_sOutputFilename; }
            set
            {
                m_sOutputFilename = value;
                firePropertyChanged("OutputFileName");
            }
        }

        /// <summary>
        /// The bIs169 flag picks the aspect ratio of the offered sizes, and fTimestamp is the point
        /// in time rendered from itemDatas once the user confirms.
        /// </summary>
        public void Execute(Window parentWindow, bool bIs169, List<ItemData> itemDatas, double fTimestamp)
        {
            fillComboBox(bIs169);
            // Both lists hold 9 entries, so Count / 2 = 4 selects the fifth one: 1920 x 1080 for
            // 16:9, or 1920 x 1440 for 4:3.
            SelectedResolution = m_aResolutionItems[m_aResolutionItems.Count / 2];
            // A true result means CanClose has already accepted the path, so saveFile can go ahead
            // without checking it again.
            if (ShowModal(parentWindow))
            {
                saveFile(itemDatas, fTimestamp);
            }
        }

        private void saveFile(List<ItemData> itemDatas, double fTimestamp)
        {
            try
            {
                // The frame is rendered at exactly the selected width and height, and the using
                // block disposes the picture after encoding.
                using (VideoPicture picture = StillPreview.CreatePicture(itemDatas.ToArray(), fTimestamp, SelectedResolution.Width, SelectedResolution.Height, true))
                {
                    BitmapSource bitmapSource = picture.CreateBitmapSource();
                    BitmapEncoder encoder;
                    if (rbJpeg.IsChecked == true)
                    {
                        encoder = new JpegBitmapEncoder();
                    }
                    else if (rbPng.IsChecked == true)
                    {
                        encoder = new PngBitmapEncoder();
                    }
                    else if (rbGif.IsChecked == true)
                    {
                        encoder = new GifBitmapEncoder();
                    }
                    else
                    {
                        // Bitmap is the fallback whenever none of the JPEG, PNG or GIF radio
                        // buttons is checked.
                        encoder = new BmpBitmapEncoder();
                    }
                    encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                    // FileMode.Create replaces any existing file at that path.
                    using (FileStream stream = new FileStream(OutputFileName, FileMode.Create))
                    {
                        encoder.Save(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Exception(ex);
                // The error dialog is queued on the dispatcher instead of shown inline, and it
                // receives ex.Message as its argument to fill the %SYSTEM_ERROR% placeholder.
                Dispatcher.BeginInvoke(new Action<string>(sMessage =>
                {
                    string sCaption = Lang._("MovieStudio.SavePictureDialog.CouldNotSaveFile.Caption", "Could not save file");
                    MessageDialog.Show(Lang._("MovieStudio.SavePictureDialog.CouldNotSaveFile.Mesage", "The file could not be saved to the location selected. System message:\n%SYSTEM_ERROR%").Replace("%SYSTEM_ERROR%", sMessage), sCaption, MessageBoxButton.OK, MessageBoxImage.Hand);
                }), ex.Message);
            }
        }

        private void fillComboBox(bool bIs169)
        {
            // The list is cleared first so that repeated calls do not keep adding entries.
            m_aResolutionItems.Clear();
            if (bIs169)
            {
                // These sizes are listed from largest to smallest; each is 16:9, for example 1920
                // / 1080 = 16 / 9.
                m_aResolutionItems.Add(new ResolutionItem(4096, 2304));
                m_aResolutionItems.Add(new ResolutionItem(3840, 2160));
                m_aResolutionItems.Add(new ResolutionItem(2560, 1440));
                m_aResolutionItems.Add(new ResolutionItem(2048, 1152));
                m_aResolutionItems.Add(new ResolutionItem(1920, 1080));
                m_aResolutionItems.Add(new ResolutionItem(1600, 900));
                m_aResolutionItems.Add(new ResolutionItem(1280, 720));
                m_aResolutionItems.Add(new ResolutionItem(1024, 576));
                m_aResolutionItems.Add(new ResolutionItem(640, 360));
                return;
            }
            // The 4:3 sizes, also from largest to smallest, for example 1024 / 768 = 4 / 3.
            m_aResolutionItems.Add(new ResolutionItem(4096, 3072));
            m_aResolutionItems.Add(new ResolutionItem(3840, 2880));
            m_aResolutionItems.Add(new ResolutionItem(2560, 1920));
            m_aResolutionItems.Add(new ResolutionItem(2048, 1536));
            m_aResolutionItems.Add(new ResolutionItem(1920, 1440));
            m_aResolutionItems.Add(new ResolutionItem(1600, 1200));
            m_aResolutionItems.Add(new ResolutionItem(1280, 960));
            m_aResolutionItems.Add(new ResolutionItem(1024, 768));
            m_aResolutionItems.Add(new ResolutionItem(640, 480));
        }

        /// <summary>
        /// Returning false keeps the dialog open. Cancelling (bIsAbort) is always allowed, while OK
        /// needs a non-blank path that maps to a non-empty, non-folder location where writing is
        /// permitted.
        /// </summary>
        private bool SavePictureDialog_CanClose(bool bIsAbort)
        {
            if (bIsAbort)
            {
                return true;
            }
            if (string.IsNullOrWhiteSpace(m_sOutputFilename))
            {
                string sCaption = Lang._("MovieStudio.SavePictureDialog.NoFileSelected.Caption", "Please select a file");
                MessageDialog.Show(Lang._("MovieStudio.DriveSelectionPage.NoFileSelected.Message", "Please select a file for your image."), sCaption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }
            Peru.Uri uri = Peru.Pathes.NativePathToUri(m_sOutputFilename);
            // A path that cannot be converted, or that names a folder, gets the same "select a
            // file" message as an empty one.
            if (uri == null || uri.IsEmpty || uri.IsFolder)
            {
                string sCaption = Lang._("MovieStudio.SavePictureDialog.NoFileSelected.Caption", "Please select a file");
                MessageDialog.Show(Lang._("MovieStudio.DriveSelectionPage.NoFileSelected.Message", "Please select a file for your image."), sCaption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }
            if (!MovieStudio.Interop.Moviestudio.Instance.WriteInDirectoryAllowed(uri))
            {
                string sCaption = Lang._("MovieStudio.SavePictureDialog.ReadOnlyLocation.Caption", "Please select a writable file");
                MessageDialog.Show(Lang._("MovieStudio.SavePictureDialog.ReadOnlyLocation.Message", "Can not write the file at the given location. Please select another location for your image."), sCaption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            return true;
        }

        private void firePropertyChanged(string sPropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(sPropertyName));
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DoSaveFile();
        }

        private void DoSaveFile()
        {
            // The filter offers only the format currently selected by the radio buttons, so the
            // chosen name gets that format's extension.
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            if (rbJpeg.IsChecked == true)
            {
                dialog.Filter = "Jpeg (*.jpg)|*.jpg";
            }
            else if (rbPng.IsChecked == true)
            {
                dialog.Filter = "Png (*.png)|*.png";
            }
            else if (rbGif.IsChecked == true)
            {
                dialog.Filter = "Gif (*.gif)|*.gif";
            }
            else
            {
                dialog.Filter = "Bmp (*.bmp)|*.bmp";
            }
            string sLastFolder = MainWindow.Instance.LoadLastFolder(GlobalDefines.REG_LAST_FOLDER_SAVEIMAGE, Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            // The remembered location is used as the start directory only if the existence check
            // on it succeeds; otherwise the dialog opens at its own default.
            if (Peru.System.FileExists(Peru.Pathes.NativePathToUri(sLastFolder)))
            {
                dialog.InitialDirectory = sLastFolder;
            }
            if (dialog.ShowDialog() == true)
            {
                // The full chosen file name is stored under the save-image key, and on the next
                // call it is read back through LoadLastFolder.
                MainWindow.Instance.StoreLastFolder(GlobalDefines.REG_LAST_FOLDER_SAVEIMAGE, dialog.FileName);
                OutputFileName = dialog.FileName;
            }
        }

        private void radioButtonChecked(object sender, RoutedEventArgs e)
        {
            // Each radio button is recognised by reference. Any sender other than the JPEG, PNG or
            // GIF button falls through to ".bmp", which matches the BMP fallback in saveFile.
            if (rbJpeg == sender)
            {
                fixExtension(".jpg");
                return;
            }
            if (rbPng == sender)
            {
                fixExtension(".png");
                return;
            }
            if (rbGif == sender)
            {
                fixExtension(".gif");
                return;
            }
            fixExtension(".bmp");
        }

        /// <summary>
        /// Keeps an existing path consistent with a newly chosen format. An empty path is left
        /// alone, and a path that already ends with the extension is unchanged; the check is
        /// case-sensitive, so "FRAME.JPG" would become "FRAME.jpg".
        /// </summary>
        private void fixExtension(string sExtension)
        {
            if (string.IsNullOrEmpty(m_sOutputFilename))
            {
                return;
            }
            if (m_sOutputFilename.EndsWith(sExtension))
            {
                return;
            }
            // Everything from the last dot onward is replaced, for example "C:\pics\frame.jpg"
            // with ".png" gives "C:\pics\frame.png".
            OutputFileName = m_sOutputFilename.Substring(0, m_sOutputFilename.LastIndexOf(".")) + sExtension;
        }

        private void OutputFileTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the click handled stops the text box from taking the mouse input, so
            // clicking it opens the save-file dialog instead of placing a caret for typing.
            e.Handled = true;
            DoSaveFile();
        }

        private void OutputFileTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            OutputFileTextBox.Focus();
            // Moving the caret to the end keeps the file name, the tail of a long path, in view
            // after the text changes.
            OutputFileTextBox.CaretIndex = OutputFileTextBox.Text != null ? OutputFileTextBox.Text.Length : 0;
        }

        /// <summary>
        /// One selectable output size. ToString gives the text shown for it, for example "1920 x
        /// 1080".
        /// </summary>
        public class ResolutionItem
        {
            public int Width { get; private set; }

            public int Height { get; private set; }

            public ResolutionItem(int nWidth, int nHeight)
            {
                Width = nWidth;
                Height = nHeight;
            }

            public override string ToString()
            {
                return Width.ToString() + " x " + Height.ToString();
            }
        }
    }
}
