/*
 * Help overlay whose message is a localized hint about holding Ctrl to turn off snapping, with the
 * English text as the fallback.
 */
using System.Windows.Controls;
using Ash_Lang2.Interop;

namespace MovieStudio.Controls
{    
    public partial class DragDropHelpOverlay : UserControl
    {
        public DragDropHelpOverlay()
        {
            InitializeComponent();
            this.MessageBox.Text = Lang._("MovieStudio.DragDropHelpOverlay.DisableSnapCtrl.Description", "Press and hold Ctrl to disable item snapping.");
        }
    }
}
