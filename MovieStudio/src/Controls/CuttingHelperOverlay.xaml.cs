/*
 * Fades the cutting help overlay in or out by starting the show or hide storyboard from its
 * resources, looked up by key on each call.
 */
using System.Windows.Controls;
using Ash_Lang2.Interop;

namespace MovieStudio.Controls
{
    public partial class CuttingHelperOverlay : UserControl
    {
        public CuttingHelperOverlay()
        {
            InitializeComponent();
        }

        public void FadeIn()
        {
            this.BeginStoryboard(this.Resources["ShowCuttingHelperOverlay"] as System.Windows.Media.Animation.Storyboard);
        }

        public void FadeOut()
        {
            this.BeginStoryboard(this.Resources["HideCuttingHelperOverlay"] as System.Windows.Media.Animation.Storyboard);
        }
    }
}
