/*
 * Container for one storyboard item, exposing its Content as Item and copying IsMouseOver into
 * Item.IsHovered on mouse enter and leave, which StoryboardList.CheckIsItemDraggable reads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MovieStudio.StoryboardPanel.InnerItems {
    public class StoryboardListItem : ContentControl {

        /// <summary>
        /// Makes the default style lookup use this type's own key.
        /// </summary>
        static StoryboardListItem() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(StoryboardListItem), new FrameworkPropertyMetadata(typeof(StoryboardListItem)));
        }

        #region Properties

        public StoryboardBaseItem Item {
            get { return Content as StoryboardBaseItem; }
        }

        #endregion Properties

        protected override void OnMouseEnter(MouseEventArgs e) {
            base.OnMouseEnter(e);
            if (Item != null) {
                Item.IsHovered = IsMouseOver;
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e) {
            base.OnMouseLeave(e);
            if (Item != null) {
                Item.IsHovered = IsMouseOver;
            }
        }
    }
}
