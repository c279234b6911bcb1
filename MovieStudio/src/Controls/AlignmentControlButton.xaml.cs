/*
 * A toggle button that a click can check but not uncheck: OnToggle stops when the button is
 * already checked, so only code that sets IsChecked can clear it.
 */
using System.Windows.Controls.Primitives;

namespace MovieStudio.Controls
{
    public class AlignmentControlButton : ToggleButton
    {
        public AlignmentControlButton() : base()
        {
        }

        protected override void OnToggle()
        {
            if (IsChecked == true)
            {
                return;
            }
            
            base.OnToggle();
        }
    }
}
