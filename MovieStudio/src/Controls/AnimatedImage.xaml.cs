/*
 * Cross-fades between images. When Source changes, the old picture is copied into backgroundImage,
 * the new one goes into image0, and this control's copy of FadeStoryboard runs on image0. When
 * that storyboard completes, backgroundImage is emptied and only the new image remains. The first
 * image is set without running the storyboard.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaktionslogik für AnimatedImage.xaml
    /// </summary>
    public partial class AnimatedImage : UserControl
    {
        private Storyboard m_fadeStoryboard;

        public AnimatedImage()
        {
            InitializeComponent();
        }

        public Storyboard FadeStoryboard
        {
            set { this.SetValue(FadeStoryboardProperty, value); }
            get { return (Storyboard)this.GetValue(FadeStoryboardProperty); }
        }

        /// <summary>
        /// Clones the storyboard so the Completed handler is attached to this control's own
        /// modifiable copy and not to the shared instance; a null value clears the copy.
        /// </summary>
        public static void OnFadeStoryboardChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AnimatedImage item = (AnimatedImage)d;

            Storyboard sb = (Storyboard)e.NewValue;

            if (sb != null)
            {
                item.m_fadeStoryboard = sb.Clone();

                item.m_fadeStoryboard.Completed += new EventHandler(item.m_fadeStoryboard_Completed);
            }
            else
            {
                item.m_fadeStoryboard = null;
            }

        }

        void m_fadeStoryboard_Completed(object sender, EventArgs e)
        {
            backgroundImage.Source = null;
        }

        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(ImageSource), typeof(AnimatedImage), new PropertyMetadata(null, new PropertyChangedCallback(OnSourceChanged)));

        public static readonly DependencyProperty FadeStoryboardProperty =
            DependencyProperty.Register("FadeStoryboard", typeof(Storyboard), typeof(AnimatedImage), new PropertyMetadata((Storyboard)null, new PropertyChangedCallback(OnFadeStoryboardChanged)));


        public static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AnimatedImage item = (AnimatedImage)d;

            ImageSource val = (ImageSource)e.NewValue;

            // Setting the same source again returns here, so no fade restarts.
            if (item.image0.Source == val) return;

            bool bFirstLoad = item.image0.Source == null;

            // Sizes are truncated to whole pixels, and the old image is kept behind only if image0
            // is laid out at least 1 by 1; a width of 0.4, for example, gives 0 and skips the
            // copy.
            int w = (int)item.image0.ActualWidth;
            int h = (int)item.image0.ActualHeight;

            if (w > 0 && h > 0)
            {
                item.backgroundImage.Source = item.image0.Source;
            }

            item.image0.Source = val;

            if (!bFirstLoad)
            {
                item.image0.BeginStoryboard(item.m_fadeStoryboard);
            }
        }

        public ImageSource Source
        {
            set { this.SetValue(SourceProperty, value); }
            get { return (ImageSource)this.GetValue(SourceProperty); }
        }

        /// <summary>
        /// Applies nearest-neighbour scaling to both layers, the background as well as the
        /// foreground.
        /// </summary>
        internal void SetLowQuality()
        {
            RenderOptions.SetBitmapScalingMode(backgroundImage, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetBitmapScalingMode(image0, BitmapScalingMode.NearestNeighbor);            
        }
    }

    
}
