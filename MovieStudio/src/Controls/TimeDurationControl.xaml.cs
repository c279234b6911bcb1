/*
 * Edits a time in seconds as four integer fields: hours, minutes, seconds, and thousandths padded
 * to three digits. It also has an optional Goto button and a label. Typing in a field recomposes
 * the total and writes it to the Timestamp dependency property, and every Timestamp change runs
 * HandleUpdateTimes. That method splits the value back into the fields on the dispatcher and
 * raises OnTimestampChanged. The m_bHideDurationChangedEvent flag breaks this loop while the
 * fields are rewritten, and layout measurement decides whether the label fits.
 */
using Xceed.Wpf.Toolkit;

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MovieStudio.Controls
{
	/// <summary>
	/// Interaction logic for TimeDurationControl.xaml
	/// </summary>
	public partial class TimeDurationControl : Border
	{
		public TimeDurationControl()
		{
			InitializeComponent();
			// Left-pads the thousandths field when the user leaves it, so a typed "5" shows as
			// "005".
			this.edFrame.LostKeyboardFocus += EdFrame_LostKeyboardFocus;
		}

		/// <summary>
		/// Sets the go to button as default, so a RETURN press leads to Goto being used.
		/// </summary>
		/// <param name="bIsDefault">Do we want it to be the default (true) or not (false)</param>
		public void SetGotoButtonAsDefault(bool bIsDefault = true)
		{
			GotoButton.IsDefault = bIsDefault;
		}


		private void GotoButton_Click(object sender, RoutedEventArgs e)
		{
			if (OnGotoButtonClicked != null)
			{
				OnGotoButtonClicked(this, new EventArgs());
			}
			e.Handled = true;
		}

		private void EdFrame_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			while (edFrame.Text.Length < 3)
			{
				edFrame.Text = "0" + edFrame.Text;
			}
		}

		/// <summary>
		/// Composes seconds from the four fields, e.g. 1 h, 2 min, 3 s and 250 give 3600 + 120 + 3
		/// + 0.25 = 3723.25. It returns early while HandleUpdateTimes fills the fields, so those
		/// writes are not read back. Timestamp is written only when the sum differs.
		/// </summary>
		private void IntegerTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (m_bHideDurationChangedEvent)
			{
				return;
			}

			double fTime = 3600 * edHour.CurrentIntValue;
			fTime += 60 * edMinute.CurrentIntValue;
			fTime += edSecond.CurrentIntValue;
			fTime += edFrame.CurrentIntValue / 1000.0;

			if (fTime != Timestamp)
			{
				Timestamp = fTime;
			}
		}

		/// <summary>
		/// Called from the Timestamp property callback with bFireDurationChangedEvent true. The
		/// work is queued with Dispatcher.BeginInvoke, so it runs later on the UI thread rather
		/// than inside the caller.
		/// </summary>
		public void HandleUpdateTimes(double fTime, bool bFireDurationChangedEvent)
		{
			if (m_bHideDurationChangedEvent)
			{
				return;
			}

			this.Dispatcher.BeginInvoke(new Action<double, bool>((_fTime, _bFireEvent) =>
			{
				// Set before any field is written, so the resulting TextChanged events are ignored
				// and nested HandleUpdateTimes calls return early.
				m_bHideDurationChangedEvent = true;

				Timestamp = fTime;

				// Rounding to milliseconds before truncating stops a value just under a whole
				// second from showing 1000. For example, 3723.9996 rounds to 3724.000, giving 3724
				// whole seconds and a fraction that rounds to 0, shown as "000".
				int nFullSecs = (int)Math.Truncate(Math.Round(fTime, 3));

				// Set frames if necessary
				if (!edFrame.IsKeyboardFocused)
				{
					// Skipped while the field has keyboard focus, so digits being typed are not
					// replaced; 3723.25 writes 250.
					edFrame.Text = ((int)Math.Round((fTime - nFullSecs) * 1000)).ToString();
					while (edFrame.Text.Length < 3)
					{
						edFrame.Text = "0" + edFrame.Text;
					}
				}

				// Hours are not capped, so 90000 s shows 25. For 3723 s this gives 1 hour, then
				// the remainder 123 gives 2 minutes and 3 seconds.
				edHour.Text = (nFullSecs / 3600).ToString();
				nFullSecs %= 3600;
				edMinute.Text = (nFullSecs / 60).ToString();
				edSecond.Text = (nFullSecs % 60).ToString();

				m_bHideDurationChangedEvent = false;

				if (bFireDurationChangedEvent)
				{
					if (OnTimestampChanged != null)
					{
						OnTimestampChanged(this, new EventArgs());
					}
				}
			}),
			fTime, bFireDurationChangedEvent);
		}

		/// <summary>
		/// Hides the label, keeping its space, when the offered width is less than the measured or
		/// last desired width; this check reruns on every measure pass.
		/// </summary>
		protected override Size MeasureOverride(Size constraint)
		{
			Size ret = base.MeasureOverride(constraint);
			if (constraint.Width < ret.Width ||
				constraint.Width < this.DesiredSize.Width)
			{
				m_bHideLabelInternal = true;
			}
			else
			{
				m_bHideLabelInternal = false;
			}

			UpdateTextLabelVisibility();
			return ret;
		}

		[Description("Gets or sets the label.")]
		[Category("Appearance")]
		public string Label
		{
			get { return (string)GetValue(LabelProperty); }
			set { SetValue(LabelProperty, value); UpdateTextLabelVisibility(); }
		}

		public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label",
			typeof(string), typeof(TimeDurationControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, null));

		public static Style DefaultGotoButtonStyle
		{
			// Read once, as the registered default of GotoButtonStyleProperty; TryFindResource
			// yields null if no resource has this key.
			get { return Application.Current.TryFindResource("TimelineDurationControl.GoToButtonStyle") as Style; }
		}
		
		[Description("Gets or sets the style of the Goto button.")]
		[Category("Layout")]
		public Style GotoButtonStyle
		{
			get { return (Style)GetValue(GotoButtonStyleProperty); }
			set { SetValue(GotoButtonStyleProperty, value);}
		}

		public static readonly DependencyProperty GotoButtonStyleProperty = DependencyProperty.Register("GotoButtonStyle",
			typeof(Style), typeof(TimeDurationControl), new FrameworkPropertyMetadata(DefaultGotoButtonStyle, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, null));

		[Description("Gets or sets a value to indicate if the Goto button is displayed or not.")]
		[Category("Layout")]
		public bool HasGotoButton
		{
			get { return (bool)GetValue(HasGotoButtonProperty); }
			set { SetValue(HasGotoButtonProperty, value); }
		}

		public static readonly DependencyProperty HasGotoButtonProperty = DependencyProperty.Register("HasGotoButton",
			typeof(bool), typeof(TimeDurationControl), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, null));

		[Description("Gets or sets the content of the Goto button.")]
		[Category("Appearance")]
		public object GotoButtonToolTip
		{
			get { return GetValue(GotoButtonToolTipProperty); }
			set { SetValue(GotoButtonToolTipProperty, value); }
		}

		public static readonly DependencyProperty GotoButtonToolTipProperty = DependencyProperty.Register("GotoButtonToolTip",
			typeof(object), typeof(TimeDurationControl), new FrameworkPropertyMetadata(">", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, null));

		/// <summary>
		/// Every Timestamp change, whether from code, binding or typing, passes through here and
		/// raises OnTimestampChanged once the dispatcher runs the update.
		/// </summary>
		private static void OnTimestampPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			TimeDurationControl ctrl = d as TimeDurationControl;
			ctrl.HandleUpdateTimes((double)e.NewValue, true);
		}

		[Description("Gets or sets the timestamp in seconds.")]
		[Category("Appearance")]
		public double Timestamp
		{
			get { return (double)GetValue(TimestampProperty); }
			set { SetValue(TimestampProperty, value); }
		}

		public static readonly DependencyProperty TimestampProperty = DependencyProperty.Register("Timestamp",
			typeof(double), typeof(TimeDurationControl), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnTimestampPropertyChanged)));

		[Description("Gets or sets a value to indicate if the label is displayed or collapse.")]
		[Category("Layout")]
		public bool DisplayLabel
		{
			get { return (bool)GetValue(DisplayLabelProperty); }
			set { SetValue(DisplayLabelProperty, value); }
		}

		public static readonly DependencyProperty DisplayLabelProperty = DependencyProperty.Register("DisplayLabel",
			typeof(bool), typeof(TimeDurationControl), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnDisplayLabelChanged)));

		private static void OnDisplayLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			TimeDurationControl ctrl = d as TimeDurationControl;
			if (ctrl != null)
			{
				ctrl.UpdateTextLabelVisibility();
			}
		}

		/// <summary>
		/// An empty or null Label always collapses the label. Otherwise, lack of width hides it,
		/// and DisplayLabel false collapses it even when it would only be hidden.
		/// </summary>
		internal void UpdateTextLabelVisibility()
		{
			Visibility visibility = Visibility.Visible;
			if (Label == null || Label.Length == 0)
			{
				visibility = Visibility.Collapsed;
			}
			else
			{
				if (m_bHideLabelInternal)
				{
					visibility = Visibility.Hidden;
				}

				if (!DisplayLabel)
				{
					visibility = Visibility.Collapsed;
				}
			}

			this.textLabel.Visibility = visibility;
		}

		public event EventHandler OnGotoButtonClicked;
		public event EventHandler OnTimestampChanged;

		private bool m_bHideDurationChangedEvent = false;

		// Additional hiding of all label stuff, e.g. when not enough space
		private bool m_bHideLabelInternal = false;
	}
}
