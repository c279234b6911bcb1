/*
 * Builds the drag-and-drop hint about modifier keys: the localized Ctrl text about turning off
 * snapping always, plus the Shift text about moving items when the constructor flag is true,
 * joined by a space and shown in the MessageBox element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Interaction logic for DragDropHelpOverlay.xaml
    /// </summary>
    public partial class DragDropHelpOverlay : UserControl
    {
        public DragDropHelpOverlay(bool bDisplayPressShiftToMoveItemsMessage)
        {
            InitializeComponent();

            string sMessage = EvmeNex2.Interop.Lang._("MovieStudio.DragDropHelpOverlay.DisableSnapCtrl.Description", "Press and hold Ctrl to disable item snapping.");

            if (bDisplayPressShiftToMoveItemsMessage)
            {
                sMessage += " " + EvmeNex2.Interop.Lang._("MovieStudio.DragDropHelpOverlay.MoveOnDropShift.Description",
                           "Press and hold Shift to move items at drop positions.");
            }

            MessageBox.Text = sMessage;
        }

    }
}
