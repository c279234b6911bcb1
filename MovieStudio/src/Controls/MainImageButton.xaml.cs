/*
 * Image button control that binds its own Source and Content and can show the current module's
 * image behind itself.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MovieStudio.Controls
{
    public partial class MainImageButton : UserControl
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(ImageSource),
                typeof(MainImageButton));

        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register("Content", typeof(Object),
                typeof(MainImageButton));

        public MainImageButton()
        {
            InitializeComponent();
            // Bindings in this control's XAML resolve against the control itself, so they read
            // Source and Content directly.
            this.DataContext = this;
            this.backgroundImage.Visibility = Visibility.Collapsed;
            this.ShowMainImageButtonBackground = false;
            
            this.Loaded += MainImageButton_Loaded;
        }

        /// <summary>
        /// ShowMainImageButtonBackground is a plain property read only here, so it has an effect
        /// only if set before Loaded; the design-mode check keeps the designer from reaching
        /// MainWindow.Instance.
        /// </summary>
        void MainImageButton_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.ShowMainImageButtonBackground && !DesignerProperties.GetIsInDesignMode(this))
            {
                this.backgroundImage.Visibility = Visibility.Visible;
                this.backgroundImage.Source = MainWindow.Instance.CurrentModuleImageSource;
            }
        }

        /// <summary>
        /// Backed by this class's own Content dependency property, which hides the inherited
        /// UserControl content when accessed through this type.
        /// </summary>
        public Object Content
        {
            get { return (Object)GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        public Boolean ShowMainImageButtonBackground { get; set; }

        public ImageSource Source
        {
            get { return (ImageSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }
    }
}
