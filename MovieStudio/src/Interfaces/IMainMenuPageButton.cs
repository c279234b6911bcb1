/*
 * Main menu page button with an action, a nullable IsChecked whose null value is a third state, an
 * icon and content.
 */
namespace MovieStudio.Interfaces
{
   using System;
   using System.Windows.Media;

   public interface IMainMenuPageButton
   {
      MovieStudio.MainMenuControl.MainMenuAction ButtonAction { get; set; }

      Nullable<bool> IsChecked { get; set; }

      ImageSource Icon { get; set; }
      object Content { get; set; }
   }
}
