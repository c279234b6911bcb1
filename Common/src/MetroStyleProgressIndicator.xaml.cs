/*
 * Shows a looping progress animation of ten points. Each point gets its own copies of two
 * animations from the control's resources: a matrix transform moving along a path and an opacity
 * keyframe animation. Start times are staggered so the points follow one another. The storyboard
 * is built on Loaded and then started or stopped as visibility changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Common
{
    public partial class MetroStyleProgressIndicator : UserControl
    {
        /// <summary>
        /// Stays null until Loaded builds it, and stays null in design mode.
        /// </summary>
        private Storyboard sb;

        public MetroStyleProgressIndicator()
        {
            // Required to initialize variables
            InitializeComponent();
        }

        /// <summary>
        /// Returns early before Loaded or in design mode, because there is no storyboard yet.
        /// </summary>
        private void MetroStyleProgressIndicator_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // not loaded yet? exit
            if (sb == null)
                return;

            // start/stop our animation
            if ((bool)e.NewValue)
                this.BeginStoryboard(sb, HandoffBehavior.SnapshotAndReplace, true);
            else
                sb.Stop(this);
        }

        /// <summary>
        /// Hides the element and gives it a fresh MatrixTransform. It then adds clones of both
        /// resource animations to the storyboard, each starting startOffset seconds in.
        /// </summary>
        void addStoryboardToPoint(FrameworkElement element, Storyboard sb, double startOffset)
        {
            element.Opacity = 0;

            MatrixTransform mt = new MatrixTransform();
            element.RenderTransform = mt;


            Guid tmpGuid = System.Guid.NewGuid();

            byte[] tmpByte = tmpGuid.ToByteArray();

            // Builds a unique name from the first eight bytes of a new Guid. The transform is
            // targeted by registered name, while the opacity animation targets the element
            // directly.
            string sGuid = "MetroProgress" + System.BitConverter.ToInt64(tmpByte, 0);

            // name registering of our matrix transform
            RegisterName(sGuid, mt);

            // clone animation to transform
            MatrixAnimationUsingPath mapath = ((MatrixAnimationUsingPath)Resources["pointMatrixAnimationPart"]).Clone();
            mapath.BeginTime = TimeSpan.FromSeconds(startOffset);
            Storyboard.SetTargetName(mapath, sGuid);
            sb.Children.Add(mapath);

            // clone animation to element
            DoubleAnimationUsingKeyFrames da = ((DoubleAnimationUsingKeyFrames)Resources["pointOpacityAnimationPart"]).Clone();
            da.BeginTime = TimeSpan.FromSeconds(startOffset);
            Storyboard.SetTarget(da, element);
            sb.Children.Add(da);

        }

        private void MetroStyleProgressIndicator_Loaded(object sender, RoutedEventArgs e)
        {
            // design mode?
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                return;

            // create storyboard
            sb = new Storyboard();

            // and make it repeat forevery
            sb.RepeatBehavior = RepeatBehavior.Forever;

            // Start times are 0.15 s apart, so point10 starts 1.35 s after point1 in each cycle.
            addStoryboardToPoint(point1, sb, 0.0);
            addStoryboardToPoint(point2, sb, 0.15);
            addStoryboardToPoint(point3, sb, 0.3);
            addStoryboardToPoint(point4, sb, 0.45);
            addStoryboardToPoint(point5, sb, 0.6);
            addStoryboardToPoint(point6, sb, 0.75);
            addStoryboardToPoint(point7, sb, 0.9);
            addStoryboardToPoint(point8, sb, 1.05);
            addStoryboardToPoint(point9, sb, 1.2);
            addStoryboardToPoint(point10, sb, 1.35);

            // limit to 20 fps (performance)
            Timeline.SetDesiredFrameRate(sb, 20);

            // if we are visible (designer sets visibility after the loaded event)
            if (this.IsVisible)
                this.BeginStoryboard(sb, HandoffBehavior.SnapshotAndReplace, true);
        }
    }


}
