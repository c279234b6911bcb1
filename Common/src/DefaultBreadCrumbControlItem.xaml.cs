/*
 * Code-behind for a bread-crumb item that shows text, an optional icon and a drop-down image.
 * Styles for the text and the drop-down are pushed into those XAML elements through dependency
 * property callbacks. The constructor makes sure a context menu exists and hooks its Closed event.
 * Pressing the drop-down image switches to the "OnClick" visual state and calls fireOnContextMenu;
 * closing the menu clears it and returns to "OnReleaseClick".
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace Common
{
	public partial class DefaultBreadCrumbControlItem : BreadCrumbControlItem
	{
		public static readonly DependencyProperty TextStyleProperty = DependencyProperty.Register("TextStyle", typeof(Style), typeof(DefaultBreadCrumbControlItem), new PropertyMetadata(null, new PropertyChangedCallback(OnButtonTextStyleChanged)));

		/// <summary>
		/// Each change of TextStyle is copied straight onto mainText, so a null value clears that
		/// element's local style.
		/// </summary>
		public static void OnButtonTextStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			DefaultBreadCrumbControlItem control = (DefaultBreadCrumbControlItem)d;
			Style style = (Style)e.NewValue;
			control.mainText.Style = style;
		}

		public static readonly DependencyProperty DropdownStyleProperty = DependencyProperty.Register("DropdownStyle", typeof(Style), typeof(DefaultBreadCrumbControlItem), new PropertyMetadata(null, new PropertyChangedCallback(OnDropDownStylePropertyChanged)));

		public static void OnDropDownStylePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			DefaultBreadCrumbControlItem control = (DefaultBreadCrumbControlItem)d;
			Style style = (Style)e.NewValue;
			control.dropDownImage.Style = style;
		}



		public object UserData { get; set; }
		public DefaultBreadCrumbControlItem(BreadCrumbControl parent)
			: base(parent)
		{
			this.InitializeComponent();

			// A menu may already be set, and only when none exists is an empty one created, so the
			// Closed handler below has a menu to attach to.
			if (ContextMenu == null)
				ContextMenu = new ContextMenu();

			ContextMenu.Closed += ContextMenu_Closed;
			// Going through the property rather than the element collapses the icon image, so a
			// new item takes no icon space until a source is set.
			ItemIcon = null;
		}

		public bool DropDownVisible
		{
			get { return dropDownImage.Visibility == System.Windows.Visibility.Visible; }
			set
			{
				// Hidden rather than Collapsed keeps the drop-down image's layout space, so the
				// item's width does not change when it is toggled.
				if (value)
					dropDownImage.Visibility = System.Windows.Visibility.Visible;
				else
					dropDownImage.Visibility = System.Windows.Visibility.Hidden;
			}
		}

		public Style DropdownStyle
		{
			get { return (Style) GetValue(DropdownStyleProperty); }
			set { SetValue(DropdownStyleProperty, value); }
		}

		public Style TextStyle
		{
			get { return (Style)GetValue(TextStyleProperty); }
			set { SetValue(TextStyleProperty, value);}
		}

		public string ItemText
		{
			get { return mainText.Text; }
			set { mainText.Text = value; }
		}

		public ImageSource ItemIcon
		{
			get { return mainIcon.Source; }
			set
			{
				mainIcon.Source = value;

				// A null source collapses the image so it takes no space; any other source makes
				// it visible again.
				if (value == null)
					mainIcon.Visibility = Visibility.Collapsed;
				else
					mainIcon.Visibility = Visibility.Visible;
			}
		}

		private void dropDownImage_MouseDown(object sender, MouseButtonEventArgs e)
		{
			VisualStateManager.GoToState(this, "OnClick", true);

			fireOnContextMenu();
		}

		private void ContextMenu_Closed(object sender, System.Windows.RoutedEventArgs e)
		{
			ClearContextMenu();

			VisualStateManager.GoToState(this, "OnReleaseClick", true);
		}

		private void dropDownImage_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// Mouse up also returns to the released state, so the pressed look is reset even when
			// no menu stays open.
			VisualStateManager.GoToState(this, "OnReleaseClick", true);
		}

		private void dropDownImage_MouseLeave(object sender, MouseEventArgs e)
		{
		}
	}
}
