using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Common
{
	/// <summary>
	/// A help overlay window that ShowHelpManager shows and hides with a fade.
	/// </summary>
	public class HelpWindow : Window
	{
		public void ShowHelp()
		{
			BeginAnimation(OpacityProperty, new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(300)));
		}

		/// <summary>
		/// Fades out, then hides the window; it can be shown again.
		/// </summary>
		public void HideHelp()
		{
			DoubleAnimation fadeOut = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(300));
			fadeOut.Completed += (s, e) => Hide();
			BeginAnimation(OpacityProperty, fadeOut);
		}
	}
}
