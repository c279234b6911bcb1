using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace Common
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : AshWindowBase
    {

        public static readonly DependencyProperty ProductTextProperty = DependencyProperty.Register("ProductText", typeof(string), typeof(AboutDialog));
        public static readonly DependencyProperty ProductCopyrightProperty = DependencyProperty.Register("ProductCopyright", typeof(string), typeof(AboutDialog), 
            new PropertyMetadata("Copyright (C) 2008-2012 Pelmerel Technology GmbH Co. KG"));
        public static readonly DependencyProperty BackgroundBrushProperty = DependencyProperty.Register("BackgroundBrush", typeof(System.Windows.Media.Brush), typeof(AboutDialog));
        /// <summary>
        /// Typed as UserControl, so only UserControl instances can be assigned as the header.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(UserControl), typeof(AboutDialog));
        public static readonly DependencyProperty ButtonGridStyleProperty = DependencyProperty.Register("ButtonGridStyle", typeof(Style), typeof(AboutDialog));

        /// <summary>
        /// Create about Dialog.
        /// </summary>
        /// <param name="bBetaLogo">Enable this flag when adding a beta logo.</param>
        public AboutDialog(bool bBetaLogo)
        {
            InitializeComponent();
            // Without this, bindings to ProductText, Header and the other properties would have no
            // source.
            DataContext = this;
            ResizeMode = ResizeMode.NoResize;
            // Collapsed rather than Hidden, so the unused logo takes no layout space.
            if (!bBetaLogo)
                BetaLogoImage.Visibility = System.Windows.Visibility.Collapsed;
        }


        /// <summary>
        /// Set content header.
        /// </summary>
        public UserControl Header
        {
            get
            {
                return (UserControl)GetValue(HeaderProperty);
            }
            set
            {
                SetValue(HeaderProperty, value);
            }
        }


        /// <summary>
        /// Close button click handler
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Eventargs</param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and makes it return
            // true, which lets ShowModal report true. It throws if the window was opened with
            // Show.
            DialogResult = true;
        }  
        
        /// <summary>
        /// Add static text to copyright area.
        /// </summary>
        public void addStaticTextBlock(string text)
        {
            TextBlock textOut = new TextBlock();
            textOut.Text = text;
            // Wrapping keeps long notices inside the panel width instead of clipping them.
            textOut.TextWrapping = TextWrapping.Wrap; 
            CopyrightStackPanel.Children.Add(textOut);
        }

        /// <summary>
        /// Add an image to the copyright area.
        /// </summary>
        /// <param name="imageSource">Image source (eg from Common.Utilities.LoadBitmapFromResource)</param>
        /// <param name="alignment">Horizontal alignment</param>
        public void addImage(ImageSource imageSource, HorizontalAlignment alignment)
        {
            Image image = new Image();
            image.HorizontalAlignment = alignment;
            // Stretch.None draws the bitmap at its natural size, and alignment positions it within
            // the panel width.
            image.Stretch = System.Windows.Media.Stretch.None;
            image.Source = imageSource;
            // High-quality scaling matters only if layout or DPI still scales the bitmap.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.HighQuality);
            CopyrightStackPanel.Children.Add(image);
        }

        /// <summary>
        /// Add smth..
        /// </summary>
        /// <param name="element"></param>
        public void addElement(UIElement element)
        {
            // A WPF element can have only one parent, so adding an element that already sits in
            // another panel throws.
            CopyrightStackPanel.Children.Add(element);
        }

        /// <summary>
        /// Add free image copyright info
        /// </summary>
		public void addFreeImageText()
        {
            // Each notice is looked up by its key and passes default text along with that key.
            addStaticTextBlock(Ash_Lang2.Interop.Lang._("Common.AboutDialog.FreeImage", "This software uses the FreeImage open source image library. See http://freeimage.sourceforge.net for details."));
        }

        /// <summary>
        /// Works like the other notice helpers, adding one wrapping text block for its key.
        /// </summary>
        public void addFfmpegText()
        {
            addStaticTextBlock(Ash_Lang2.Interop.Lang._("Common.AboutDialog.FFmpeg", "This software uses parts of the ffmpeg library, which is copyright (c)2001 Fabrice Bellard. The library is covered by the GNU Lesser General Public Licence version 2.1 which can be found in the installation directory"));
        }

        /// <summary>
        /// Adds sounds copyright
        /// </summary>
        public void addFreeSfxText()
        {
            addStaticTextBlock(Ash_Lang2.Interop.Lang._("Common.AboutDialog.sfxtext", "This software uses sounds from the http://www.freesfx.co.uk/ website."));
        }

        /// <summary>
        /// Gets/sets backgroundbrush for content area
        /// </summary>
        public System.Windows.Media.Brush BackgroundBrush
        {
            get
            {
                return (System.Windows.Media.Brush)GetValue(BackgroundBrushProperty);
            }
            set
            {
                SetValue(BackgroundBrushProperty, value);
            }
        }

        /// <summary>
        /// Gets/sets copyright text
        /// </summary>
        public string ProductCopyright
        {
            get
            {
                return (string)GetValue(ProductCopyrightProperty);
            }
            set
            {
                SetValue(ProductCopyrightProperty, value);
            }
        }

        /// <summary>
        /// Gets/sets product name
        /// </summary>
        public string ProductText
        {
            get
            {
                return (string)GetValue(ProductTextProperty);
            }
            set
            {
                SetValue(ProductTextProperty, value);
            }
        }

        /// <summary>
        /// Sets custom style
        /// </summary>
        public System.Windows.Style ButtonGridStyle
        {
            get
            {
                return (System.Windows.Style)GetValue(ButtonGridStyleProperty);
            }
            set
            {
                SetValue(ButtonGridStyleProperty, value);
            }
        }

        /// <summary>
        /// Runs when the hyperlink is used.
        /// </summary>
        private void onHyperlinkNavigate(object sender, RoutedEventArgs e)
        {
            // Hands the link's NavigateUri to the shell, which opens it with the registered
            // handler for that scheme.
            Process.Start(new ProcessStartInfo(linkPelmerel.NavigateUri.ToString()));
            // Marks the event handled so it does not route further.
            e.Handled = true;
        }

    }
}
