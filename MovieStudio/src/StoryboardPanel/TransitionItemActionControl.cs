/*
 * Action button on a storyboard transition that shows the transition's icon and carries the
 * item-duration-dialog command through the base class. It passes no parent item, so the base
 * creates no enabled binding, and its tooltip names the transition.
 */
using System;
using System.Windows.Controls;
using MovieStudio.Classes;
using Ash_Lang2.Interop;
using MovieStudio.TimelinePanel;
using System.Windows;

namespace MovieStudio.StoryboardPanel
{
    public class TransitionItemActionControl : ItemActionControl
    {
        private string m_sTransitionName = "";

        public TransitionItemActionControl(TransitionItem item)
            : base(MainCommands.itemDurationDlg, null)
        {
            // Set after the base constructor has run, so the button's enablement never depends on
            // the cursor position.
            m_bNeedsCursorInsideItem = false;
            m_sTransitionName = item.TransitionItemname;

            Image img = new Image();
            img.Source = item.TransitionItemIcon;
            img.SnapsToDevicePixels = true;
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
            Content = img;
            Style = Application.Current.TryFindResource("TransitionItemActionControlStyle") as Style;
        }

        public override string GetToolTipString()
        {
            // Replaces the %TRANSITION_NAME% placeholder in the localized template with the stored
            // transition name.
            return Lang._("MovieStudio.TransitionItemActionControl.SetDurationTooltip", "Set duration of Transition: %TRANSITION_NAME%")
                .Replace("%TRANSITION_NAME%", m_sTransitionName);
        }
    }
}
