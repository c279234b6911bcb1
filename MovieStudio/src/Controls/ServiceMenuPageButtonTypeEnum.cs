/*
 * Two kinds of service menu page button, numbered 0 and 1.
 */
namespace MovieStudio.Controls
{
   public enum ServiceMenuPageButtonTypeEnum
   {
      AinetMenu,
      InAppMessage
   }
}
