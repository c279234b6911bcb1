/*
 * Plain menu button that implements IMainMenuPageButton, so menu code can treat it like the toggle
 * variant: it carries a menu action and an icon dependency property, but it is never checked.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MovieStudio.Interfaces;

namespace MovieStudio.Controls
{
   public class MainMenuPageButton : Button, IMainMenuPageButton
   {
      public static readonly DependencyProperty IconProperty =
         DependencyProperty.Register("Icon", typeof(ImageSource), typeof(MainMenuPageButton), new PropertyMetadata(null));

      public MainMenuPageButton()
      {
      }

      #region IMainMenuPageButton Members
      [Category("Layout"), Description("Gets or sets the action of the button.")]
      public MainMenuControl.MainMenuAction ButtonAction
      {
         get;
         set;
      }

      /// <summary>
      /// Always reports false and ignores writes, so this button never appears checked.
      /// </summary>
      public Nullable<bool> IsChecked
      {
         get { return false; }
         set
         {
             //just implement IsChecked in this class, because it is read/writable
             //actually we don't need it for this subclass of Button
         }
      }

      #endregion

      [Description("Gets or sets the icon of the button."), Category("Appearance")]
      public ImageSource Icon
      {
         get { return (ImageSource)this.GetValue(IconProperty); }
         set { this.SetValue(IconProperty, value); }
      }
   }
}
