/*
 * Container that wraps each StoryboardBaseItem shown by StoryboardList and exposes it as Item,
 * which is null for any other content. It copies the mouse-over state into the item's IsHovered
 * flag, which StoryboardList.CheckIsItemDraggable reads.
 */
using Common.Logging.Interfaces;

using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using MovieStudio.Interfaces;
using MovieStudio.TimelinePanel;

namespace MovieStudio.StoryboardPanel.InnerItems
{
    public class StoryboardListItem : ContentControl
    {
        static StoryboardListItem()
        {
            // Points the default style key at this type, so a theme style keyed to
            // StoryboardListItem can be found.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(StoryboardListItem), new FrameworkPropertyMetadata(typeof(StoryboardListItem)));
        }

        public StoryboardListItem()
        {
        }

        
        public StoryboardBaseItem Item
        {
            get
            {
                return Content as StoryboardBaseItem;
            }
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            if (Item != null)
            {
                Item.IsHovered = IsMouseOver;
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            if (Item != null)
            {
                Item.IsHovered = IsMouseOver;
            }
        }
    }
}
