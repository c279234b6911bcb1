/*
 * Renders the project at one timestamp to a still image and writes it to disk as JPEG, PNG, GIF or
 * BMP. Execute fills the resolution list for a 16:9 or 4:3 frame and preselects its middle entry.
 * It then shows the window and calls saveFile only when ShowModal returns true. The target name
 * comes from a system save-file dialog, opened by the browse button or by clicking the text box;
 * switching the format radio buttons rewrites that name's extension. The CanClose handler holds a
 * confirmed close back until the name maps to a writable, non-folder location, and saveFile logs
 * and reports any failure instead of letting it escape.
 */
using Ash_Lang2.Interop;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Microsoft.Win32;
using MovieStudio.Classes;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.StillPreview;
using MovieStudio.Interop.Video;
using Peru;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Dlg = System.Windows.Forms;
namespace MovieStudio.Dialogs
{
    public partial class SavePictureDialog : BaseWindow, INotifyPropertyChanged
    {
        #region public members

        /// <summary>
        /// Declared with new, so it hides the inherited member of the same name; this is the event
        /// behind the class's INotifyPropertyChanged implementation and the one firePropertyChanged
        /// raises.
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// One entry of the resolution list; ToString supplies the display text, so new
        /// ResolutionItem(1920, 1080) shows as "1920 x 1080".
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
                return Width + " x " + Height;
            }
        } // class ResolutionItem

        #endregion

        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        #region private members

        /// <summary>
        /// Readonly and only cleared and refilled in place, so a binding to ResolutionList keeps
        /// the same collection and sees the changes through its collection notifications.
        /// </summary>
        private readonly ObservableCollection<ResolutionItem> m_aResolutionItems = new ObservableCollection<ResolutionItem>();
        private string m_sOutputFilename;
        private ResolutionItem m_selectedResolution;

        #endregion

        public SavePictureDialog()
        {
            InitializeComponent();
            // Bindings in the window's markup resolve against this instance's SelectedResolution,
            // ResolutionList and OutputFileName.
            DataContext = this;
            HelpTopic = GlobalDefines.HelpIDSavePictureDialog;

            Loaded += SavePictureDialog_Loaded;
            CanClose += SavePictureDialog_CanClose;
        }

        private void SavePictureDialog_Loaded(object sender, EventArgs e)
        {
            string sTitle = Lang._("MovieStudio.SavePictureDialog.Title", "Save current picture");
            this.Title = sTitle;
            wizardtitle.Data.Title = sTitle;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Guarded because the template may not supply the OK button, in which case the label
            // is left unchanged.
            if (m_okButton != null)
            {
                m_okButton.Content = Lang._("MovieStudio.SavePictureDialog.Save", "Save");
            }
        }

        public ResolutionItem SelectedResolution
        {
            get { return m_selectedResolution; }
            // Notifies so a bound selector follows the preselection that Execute makes before
            // showing the window.
            set { m_selectedResolution = value; firePropertyChanged("SelectedResolution"); }
        }

        public ObservableCollection<ResolutionItem> ResolutionList
        {
            get { return m_aResolutionItems; }
        }

        public string OutputFileName
        {
            get { return m_sOutputFilename; }
            set { m_sOutputFilename = value; firePropertyChanged("OutputFileName"); }
        }

        public void Execute(Window parentWindow, bool bIs169, List<ItemData> itemDatas, double fTimestamp)
        {
            fillComboBox(bIs169);
            // Count / 2 picks the middle of the nine entries, index 4: 1920 x 1080 for 16:9 or
            // 1920 x 1440 for 4:3. fillComboBox always adds nine items, so the index is in range.
            SelectedResolution = m_aResolutionItems[m_aResolutionItems.Count / 2];
            if(ShowModal(parentWindow))
            {
                // Runs after the window has closed and still reads the radio buttons and
                // OutputFileName that the user left set.
                saveFile(itemDatas, fTimestamp);
            }
        }

        private void saveFile(List<ItemData> itemDatas, double fTimestamp)
        {
            try
            {
                // The picture is rendered at the chosen width and height, and the using block
                // disposes it once encoding has finished.
                using (VideoPicture vp = StillPreview.CreatePicture(itemDatas.ToArray(), fTimestamp, SelectedResolution.Width, SelectedResolution.Height))
                {
                    BitmapSource im = vp.CreateBitmapSource();

                    BitmapEncoder enc;

                    // IsChecked is a bool?, so it is compared with true; if none of the first
                    // three buttons is checked, the image is saved as BMP.
                    if (rbJpeg.IsChecked == true)
                        enc = new JpegBitmapEncoder();
                    else if (rbPng.IsChecked == true)
                        enc = new PngBitmapEncoder();
                    else if (rbGif.IsChecked == true)
                        enc = new GifBitmapEncoder();
                    else
                        enc = new BmpBitmapEncoder();

                    enc.Frames.Add(BitmapFrame.Create(im));

                    // FileMode.Create replaces a file that already exists at the path.
                    using (var s = new System.IO.FileStream(OutputFileName, System.IO.FileMode.Create))
                    {
                        enc.Save(s);
                    }
                }
            }
            catch (System.Exception ex)
            {
                log.Exception(ex);
                // The exception text is passed as the delegate's argument; BeginInvoke only queues
                // the message box and returns at once.
                Dispatcher.BeginInvoke(new Action<string>(
                delegate(string _msg)
                {
                    string sInfo = Lang._("MovieStudio.SavePictureDialog.CouldNotSaveFile.Caption", "Could not save file");
                    string sWarning = Lang._("MovieStudio.SavePictureDialog.CouldNotSaveFile.Mesage", "The file could not be saved to your designated location. System message:\n%SYSTEM_ERROR%").Replace("%SYSTEM_ERROR%", _msg);
                    MessageDialog.Show(sWarning, sInfo, MessageBoxButton.OK, MessageBoxImage.Hand);
                }), ex.Message); // we have to display it in the UI thread, just in case it was created in a different thread
            }
        }

        private void fillComboBox(bool bIs169)
        {
            // Cleared first so that repeated calls to Execute do not stack a second set of
            // entries.
            m_aResolutionItems.Clear();
            // Both lists hold nine sizes in descending order, in a 16:9 ratio (4096 x 2304 down to
            // 640 x 360) or a 4:3 ratio (4096 x 3072 down to 640 x 480).
            if (bIs169)
            {
                m_aResolutionItems.Add(new ResolutionItem(4096, 2304));
                m_aResolutionItems.Add(new ResolutionItem(3840, 2160));
                m_aResolutionItems.Add(new ResolutionItem(2560, 1440));
                m_aResolutionItems.Add(new ResolutionItem(2048, 1152));
                m_aResolutionItems.Add(new ResolutionItem(1920, 1080));
                m_aResolutionItems.Add(new ResolutionItem(1600, 900));
                m_aResolutionItems.Add(new ResolutionItem(1280, 720));
                m_aResolutionItems.Add(new ResolutionItem(1024, 576));
                m_aResolutionItems.Add(new ResolutionItem(640, 360));
            }
            else
            {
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
        }

        /// <summary>
        /// An aborted close is always allowed. A confirmed close must pass three checks in turn,
        /// and each failure shows its own message and keeps the window open.
        /// </summary>
        private bool SavePictureDialog_CanClose(bool bIsAbort)
        {
            if (bIsAbort)
                return true;

            if (string.IsNullOrWhiteSpace(m_sOutputFilename))
            {
                string sInfo = Lang._("MovieStudio.SavePictureDialog.NoFileSelected.Caption", "Please select a file");
                string sMessage = Lang._("MovieStudio.DriveSelectionPage.NoFileSelected.Message", "Please select a file for your image.");
                MessageDialog.Show(sMessage, sInfo, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }

            // A path that gives no URI, an empty one or a folder gets the same message as a blank
            // name.
            Peru.Uri uri = Pathes.NativePathToUri(m_sOutputFilename);
            if (uri == null || uri.IsEmpty || uri.IsFolder)
            {
                string sInfo = Lang._("MovieStudio.SavePictureDialog.NoFileSelected.Caption", "Please select a file");
                string sMessage = Lang._("MovieStudio.DriveSelectionPage.NoFileSelected.Message", "Please select a file for your image.");
                MessageDialog.Show(sMessage, sInfo, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }

            // The main instance decides whether the target directory may be written to.
            if (!MovieStudio.Interop.Moviestudio.Instance.WriteInDirectoryAllowed(uri))
            {
                string sInfo = Lang._("MovieStudio.SavePictureDialog.ReadOnlyLocation.Caption", "Please select a writable file");
                string sMessage = Lang._("MovieStudio.SavePictureDialog.ReadOnlyLocation.Message", "Can not write the file at the given location. Please select another location for your image.");
                MessageDialog.Show(sMessage, sInfo, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        private void firePropertyChanged(string sPropertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(sPropertyName));
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DoSaveFile();
        }

        /// <summary>
        /// The filter offers only the extension of the selected format. The start folder is the
        /// last stored one, with the user's Pictures folder as the fallback.
        /// </summary>
        private void DoSaveFile()
        {
            var dlg = new Dlg.SaveFileDialog();
            if (rbJpeg.IsChecked == true)
                dlg.Filter = "Jpeg (*.jpg)|*.jpg";
            else if (rbPng.IsChecked == true)
                dlg.Filter = "Png (*.png)|*.png";
            else if (rbGif.IsChecked == true)
                dlg.Filter = "Gif (*.gif)|*.gif";
            else
                dlg.Filter = "Bmp (*.bmp)|*.bmp";

            dlg.InitialDirectory = MainWindow.Instance.LoadLastFolder(GlobalDefines.REG_LAST_FOLDER_SAVEIMAGE, System.Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            if (dlg.ShowDialog() == Dlg.DialogResult.OK)
            {
                // The stored folder and OutputFileName change only on OK; cancelling leaves the
                // previous name in place.
                MainWindow.Instance.StoreLastFolder(GlobalDefines.REG_LAST_FOLDER_SAVEIMAGE, dlg.FileName);
                OutputFileName = dlg.FileName;
            }
        }

        /// <summary>
        /// Handles the Checked event of all four format buttons; any sender other than the JPEG,
        /// PNG or GIF button is treated as BMP.
        /// </summary>
        private void radioButtonChecked(object sender, RoutedEventArgs e)
        {
            if (rbJpeg == sender)
            {
                fixExtension(".jpg");
            }
            else if (rbPng == sender)
            {
                fixExtension(".png");
            }
            else if (rbGif == sender)
            {
                fixExtension(".gif");
            }
            else
            {
                fixExtension(".bmp");
            }
        }

        private void fixExtension(string sExtension)
        {
            // No name has been chosen yet, so there is nothing to rewrite.
            if (string.IsNullOrEmpty(m_sOutputFilename))
                return;
            // EndsWith compares case-sensitively, so "shot.JPG" does not match ".jpg" and is
            // rewritten to "shot.jpg".
            if (m_sOutputFilename.EndsWith(sExtension))
                return;
            // Cuts at the last dot and appends the new extension, for example "C:\pics\shot.jpg"
            // with ".png" becomes "C:\pics\shot.png".
            OutputFileName = m_sOutputFilename.Substring(0, m_sOutputFilename.LastIndexOf("."))+ sExtension;
        }

        private void OutputFileTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press as handled stops the text box's own mouse handling, so clicking
            // opens the save dialog and the name changes only through it.
            e.Handled = true;
            DoSaveFile();
        }

        private void OutputFileTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Moves focus to the box and puts the caret at the end of the text, so the end of a
            // long path is in view.
            OutputFileTextBox.Focus();
            OutputFileTextBox.CaretIndex = OutputFileTextBox.Text!=null ? OutputFileTextBox.Text.Length : 0;
        }
    }
}
