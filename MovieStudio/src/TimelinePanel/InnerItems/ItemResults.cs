/*
 * Result codes for item operations; ir_ok is 0 and the others count up from 1.
 */
namespace MovieStudio.TimelinePanel.InnerItems
{

   public enum ItemResults
   {
      ir_ok = 0,
      ir_replaced,
      ir_not_allowed,
      ir_not_supported,
      ir_additional_items_deleted,
   }
}
