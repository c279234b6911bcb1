/*
 * Shows an image and cross-fades when it changes: the old picture is moved to a background image,
 * the new one is set on the front image, and a copy of FadeStoryboard runs on the front image.
 * When that copy finishes, the background is cleared. The fade runs only when there was a previous
 * image, so the first image appears at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;


namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for AnimatedImage.xaml
    /// </summary>
    public partial class AnimatedImage : System.Windows.Controls.UserControl
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(ImageSource),
            typeof(AnimatedImage), new PropertyMetadata((ImageSource)null, OnSourceChanged));

        Storyboard m_fadeStoryboard = null;
        public static readonly DependencyProperty FadeStoryboardProperty =
            DependencyProperty.Register("FadeStoryboard", typeof(Storyboard),
            typeof(AnimatedImage), new PropertyMetadata((Storyboard)null, OnFadeStoryboardChanged));

        public static void OnFadeStoryboardChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AnimatedImage animatedImage = (AnimatedImage)d;
            Storyboard fadeStoryboard = (Storyboard)e.NewValue;
            if (fadeStoryboard != null)
            {
                // The control attaches its Completed handler to its own clone, so the storyboard
                // that was assigned is never changed.
                animatedImage.m_fadeStoryboard = fadeStoryboard.Clone();
                animatedImage.m_fadeStoryboard.Completed += new EventHandler(animatedImage.m_fadeStoryboard_Completed);
            }
            else
            {
                animatedImage.m_fadeStoryboard = null;
            }

        }

        public static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AnimatedImage animatedImage = (AnimatedImage)d;
            ImageSource newImageSource = (ImageSource)e.NewValue;
            ImageSource prevImageSource = animatedImage.image0.Source;
            // Compares against what the front image shows now, not against the old property value.
            if (prevImageSource == newImageSource)
            {
                // no change
                return;
            }
            bool bDoFade = animatedImage.image0.Source != null ;
            int nWidth = (int)animatedImage.image0.ActualWidth;
            int nHeight = (int)animatedImage.image0.ActualHeight;
            // The old image is kept as a background only when the front image has a laid-out size
            // greater than zero.
            if ( nWidth > 0 && nHeight > 0)
            {
                animatedImage.backgroundImage.Source = animatedImage.image0.Source;
            }
            animatedImage.image0.Source = newImageSource;
            if( bDoFade )
                animatedImage.image0.BeginStoryboard(animatedImage.m_fadeStoryboard);


        }

        public AnimatedImage()
        {
            InitializeComponent();
        }
        public Storyboard FadeStoryboard
        {
            get { return (Storyboard)GetValue(FadeStoryboardProperty); }
            set { SetValue(FadeStoryboardProperty, value); }
        }

        private void m_fadeStoryboard_Completed(object sender, EventArgs e)
        {
            // Clearing the background after the fade means only the new image stays visible.
            backgroundImage.Source = null;
        }

        public ImageSource Source
        {
            get { return (ImageSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        internal void SetLowQuality()
        {
            // Nearest-neighbour scaling is applied to both layers, so the front and background
            // images scale the same way during a fade.
            RenderOptions.SetBitmapScalingMode(backgroundImage, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetBitmapScalingMode(image0, BitmapScalingMode.NearestNeighbor);
        }
    }
}
