/*
 * Hosts a TimelineCanvas element, clips drawing to its own bounds, and forwards scale and offset
 * values unchanged to that canvas, which redraws its ticks from them.
 */
using MovieStudio.TimelinePanel;
using System.Windows.Controls;

namespace MovieStudio
{
    /// <summary>
    /// Interaktionslogik für InnerTimePanel.xaml
    /// </summary>
    public partial class InnerTimePanel : UserControl
    {
        public InnerTimePanel()
        {
            this.InitializeComponent();
            this.ClipToBounds = true;
        }

        public void setScale(double fValue)
        {
            this.TimelineCanvas.setScale(fValue);
        }

        public void SetOffset(double fValue)
        {
            this.TimelineCanvas.setOffset(fValue);
        }

    }
}
