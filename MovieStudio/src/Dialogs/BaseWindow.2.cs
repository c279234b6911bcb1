/*
 * Provides a chromeless dialog window whose template supplies OK, Yes, No, Cancel and help
 * buttons. OnApplyTemplate looks these up, and setButtonBindings gives each a caption, a click
 * handler and bindings to DialogButtons and DefaultButton. A button handler asks the CanClose
 * subscribers, sets DialogResult and Result, then calls Close. When BlurMainWindow is set and a
 * main window exists, showing blurs that window, and the first closing attempt is cancelled until
 * its background has been reverted. The callback for that revert sets m_bShouldClose and closes
 * again, and this time the close goes through.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Data;
using MovieStudio.Classes.Valueconverter;
using Common.Logging.Interfaces;
using Common.Logging.Classes;
using Ash_Lang2.Interop;

namespace MovieStudio.Dialogs
{
	[TemplatePart(Name = "PART_BottomPanel", Type = typeof(StackPanel))]
	[TemplatePart(Name = "PART_NoButton", Type = typeof(Button))]
	[TemplatePart(Name = "PART_CancelButton", Type = typeof(Button))]
	[TemplatePart(Name = "PART_OKButton", Type = typeof(Button))]
	[TemplatePart(Name = "PART_YesButton", Type = typeof(Button))]
	[TemplatePart(Name = "PART_ButtonPanel", Type = typeof(StackPanel))]
	public class BaseWindow : Classes.ChromelessShortCutWindow
	{
		/// <summary>
		/// Shared by all instances; here it only records that a dialog is closing.
		/// </summary>
		private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

		/// <summary>
		/// true wenn close möglich
		/// </summary>
		protected bool m_bShouldClose;
        protected Button m_helpButton;
		protected Button m_okButton;
		protected Button m_yesButton;
		protected Button m_noButton;
		protected Button m_cancelButton;
		protected StackPanel m_BottomPanel;
		protected StackPanel m_buttonPanel;
        /// <summary>
        /// Set once content has rendered; the delayed close in OnClosing assigns DialogResult only
        /// when this is true.
        /// </summary>
        protected bool m_dialogWasShown;

		#region Events
		/// <summary>
		/// No and Cancel pass true, OK and Yes pass false; a false return keeps the dialog open.
		/// </summary>
		public delegate bool BaseWindowCanCloseHandler(bool bIsAborted);
		BaseWindowCanCloseHandler CanCloseHandler;
		public event BaseWindowCanCloseHandler CanClose
		{
			// Combines the handler with a snapshot of the field and publishes it with
			// CompareExchange, retrying if another thread replaced the field in between, so
			// concurrent subscriptions are not lost.
			add
			{
				BaseWindowCanCloseHandler tmFoundLt;
				BaseWindowCanCloseHandler tmFoundFt = this.CanCloseHandler;

				do
				{
					tmFoundLt = tmFoundFt;
					BaseWindowCanCloseHandler handler4 = (BaseWindowCanCloseHandler) Delegate.Combine(tmFoundLt, value);
					tmFoundFt = System.Threading.Interlocked.CompareExchange(ref this.CanCloseHandler, handler4, tmFoundLt);
				}
				while (tmFoundFt != tmFoundLt);
			}
			// Same retry loop as add, using Delegate.Remove on the snapshot.
			remove
			{
				BaseWindowCanCloseHandler tmFoundFt;
				BaseWindowCanCloseHandler tmFoundLt = this.CanCloseHandler;

				do
				{
					tmFoundFt = tmFoundLt;
					BaseWindowCanCloseHandler handler4 = (BaseWindowCanCloseHandler) Delegate.Remove(tmFoundFt, value);
					tmFoundLt = System.Threading.Interlocked.CompareExchange(ref this.CanCloseHandler, handler4, tmFoundFt);
				}
				while (tmFoundLt != tmFoundFt);
			}
		}
		#endregion

		/// <summary>
		/// Each button's IsDefault is bound to this through a converter given that button's own
		/// result value.
		/// </summary>
		public static readonly DependencyProperty DefaultButtonProperty = DependencyProperty.Register("DefaultButton",
							typeof(MessageBoxResult), typeof(BaseWindow), new UIPropertyMetadata(MessageBoxResult.OK));

		/// <summary>
		/// Drives each button's Visibility and IsEnabled through converters given that button's own
		/// result value.
		/// </summary>
		public static readonly DependencyProperty DialogButtonsProperty = DependencyProperty.Register("DialogButtons",
							 typeof(MessageBoxButton), typeof(BaseWindow), new UIPropertyMetadata(MessageBoxButton.OKCancel));

		/// <summary>
		/// Used to display content on the bottom left of the dialog.
		/// </summary>
		public static readonly DependencyProperty BottomContentProperty = DependencyProperty.Register("BottomContent",
											typeof(object), typeof(BaseWindow), new PropertyMetadata(null));

		/// <summary>
		/// True by default from the constructor; it makes showing blur the main window and makes
		/// closing wait for the background to be reverted.
		/// </summary>
		protected bool BlurMainWindow { get; set; }

		#region Construction
		/// <summary>
		/// Makes a theme style keyed on BaseWindow apply as the default style.
		/// </summary>
		static BaseWindow()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(BaseWindow),
								new FrameworkPropertyMetadata(typeof(BaseWindow)));
		}

		/// <summary>
		/// Result starts as OK, so a close that never passes through a button handler still yields
		/// DialogResult true in the delayed close path.
		/// </summary>
		public BaseWindow()
		{
			m_okButton = null;
			m_yesButton = null;
			m_noButton = null;
			m_cancelButton = null;
            m_helpButton = null;

			Init();
			Loaded += BaseWindow_Loaded;

			AllowsTransparency = false;
			TopMovableArea = 80;
			this.Resizable = false;
			this.Moveable = true;
			BlurMainWindow = true;

			Result = MessageBoxResult.OK;

			// Uses the application's shared dialog style only when no Style is set at this point.
			if (Style == null)
			{
				Style = Application.Current.Resources["CommonDialogStyle.BaseWindow"] as Style;
			}
		}

		/// <summary>
		/// Detaches each button's click handler and drops the template part references.
		/// </summary>
		~BaseWindow()
		{
			if (m_okButton != null)
				m_okButton.Click -= new RoutedEventHandler(m_okButton_MouseButtonUp);
			m_okButton = null;

			if (m_yesButton != null)
				m_yesButton.Click -= new RoutedEventHandler(m_yesButton_MouseButtonUp);
			m_yesButton = null;

			if (m_noButton != null)
				m_noButton.Click -= new RoutedEventHandler(m_noButton_MouseButtonUp);
			m_noButton = null;

			if (m_cancelButton != null)
				m_cancelButton.Click -= new RoutedEventHandler(m_cancelButton_MouseButtonUp);
			m_cancelButton = null;

		    if (m_helpButton != null)
                m_helpButton.Click -= new RoutedEventHandler(HelpButton_Click);
		    m_helpButton = null;

			m_BottomPanel = null;
			m_buttonPanel = null;
		}
		#endregion

		#region Operation
		/// <summary>
		/// A null or false dialog result both give false; only an explicit true returns true.
		/// </summary>
		public virtual bool HandleShowModal()
		{
			var dr = this.ShowDialog();
			return dr.GetValueOrDefault() && dr.HasValue;
		}

		/// <summary>
		/// This hides ShowDialog rather than overriding it, so a call made through a plain Window
		/// reference skips the blur.
		/// </summary>
		new public bool? ShowDialog()
		{
			if (BlurMainWindow && MainWindow.Instance != null)
				MainWindow.Instance.BlurBackground();

			return base.ShowDialog();
		}

		public bool ShowModal(Window parent)
		{
			if (BlurMainWindow && MainWindow.Instance != null)
				MainWindow.Instance.BlurBackground();

			return base.ShowModal(parent);
		}

		/// <summary>
		/// NaN Width or Height means the window sizes to content, so centering is only done with
		/// explicit sizes and an owner.
		/// </summary>
		void BaseWindow_Loaded(object sender, RoutedEventArgs e)
		{
			if (Owner != null && !(double.IsNaN(Width) || double.IsNaN(Height)))
			{
				CenterOnParent(Owner);
			}
		}

		/// <summary>
		/// F1 is registered only if the help button is already visible at first render.
		/// </summary>
		protected override void OnContentRendered(EventArgs e)
		{
			if(m_helpButton!=null && m_helpButton.Visibility == Visibility.Visible)
			{
			    AddShortCut(this, new KeyGesture(Key.F1), "Help");
			}
			m_dialogWasShown = true;
			base.OnContentRendered(e);
		}

		/// <summary>
		/// With blur active, the first pass sets Cancel and starts the background revert. Its
		/// callback sets m_bShouldClose and calls Close again. That second pass takes the else
		/// branch, removes the window's shortcuts and lets the close continue. Without the flag,
		/// every close would be cancelled again.
		/// </summary>
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			if (BlurMainWindow && MainWindow.Instance != null && !m_bShouldClose)
			{
				e.Cancel = true;

				MainWindow.Instance.RevertBackground(delegate(object s1, EventArgs e1)
				{
					m_bShouldClose = true;

					if(m_dialogWasShown)
                        DialogResult = Result == MessageBoxResult.OK || Result == MessageBoxResult.Yes;

					Close();
				});
			}
			else
			{
				m_bShouldClose = true;
				RemoveShortCutsOfObject(this);
				log.Info("Closing Dialog");
			}

			base.OnClosing(e);

			// Runs only when the close proceeds: it releases any mouse capture and hands focus
			// back to a visible main window.
			if (!e.Cancel)
			{
				Mouse.Capture(null);
				if (MainWindow.Instance != null && MainWindow.Instance.IsVisible)
					MainWindow.Instance.Focus();
			}
		}

		/// <summary>
		/// A null button, meaning the template lacks that part, or None is ignored. Otherwise the
		/// button gets a localized caption, the click handler for its result and three bindings.
		/// </summary>
		private void setButtonBindings(Button btn, MessageBoxResult btnValue)
		{
			if (btn == null || btnValue == MessageBoxResult.None)
				return;

			if (btnValue == MessageBoxResult.OK)
			{
				btn.Content = Lang._to("MovieStudio.MessageBox.Ok", "OK", btn, Button.ContentProperty);
				btn.Click += m_okButton_MouseButtonUp;
			}
			else if (btnValue == MessageBoxResult.Yes)
			{
				btn.Content = Lang._to("MovieStudio.MessageBox.Yes", "Yes", btn, Button.ContentProperty);
				btn.Click += m_yesButton_MouseButtonUp;
			}
			else if (btnValue == MessageBoxResult.No)
			{
				btn.Content = Lang._to("MovieStudio.MessageBox.No", "No", btn, Button.ContentProperty);
				btn.Click += m_noButton_MouseButtonUp;
			}
			else if (btnValue == MessageBoxResult.Cancel)
			{
				btn.Content = Lang._to("MovieStudio.MessageBox.Cancel", "Cancel", btn, Button.ContentProperty);
				btn.Click += m_cancelButton_MouseButtonUp;
			}

			btn.SetBinding(Button.VisibilityProperty,
				new Binding("DialogButtons") { Source = this, Converter = new MessageBoxButtonsToVisibilityConverter(btnValue) });

			btn.SetBinding(Button.IsEnabledProperty,
				new Binding("DialogButtons") { Source = this, Converter = new MessageBoxButtonsToBooleanConverter(btnValue) });

			btn.SetBinding(Button.IsDefaultProperty,
				new Binding("DefaultButton") { Source = this, Converter = new MessageBoxResultToBooleanConverter(btnValue) });
		}
		#endregion

		#region Overridden Methods
		/// <summary>
		/// The template can be applied more than once, so each old button's handler is detached
		/// before the field is replaced by the new lookup. Parts the template lacks become null,
		/// and setButtonBindings skips them.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			if (Template == null)
				return;

			if (m_okButton != null)
				m_okButton.Click -= new RoutedEventHandler(m_okButton_MouseButtonUp);

			m_okButton = Template.FindName("PART_OKButton", this) as Button;
			setButtonBindings(m_okButton, MessageBoxResult.OK);

			if (m_yesButton != null)
				m_yesButton.Click -= new RoutedEventHandler(m_yesButton_MouseButtonUp);

			m_yesButton = Template.FindName("PART_YesButton", this) as Button;
			setButtonBindings(m_yesButton, MessageBoxResult.Yes);
			
			if (m_noButton != null)
				m_noButton.Click -= new RoutedEventHandler(m_cancelButton_MouseButtonUp);

			m_noButton = Template.FindName("PART_NoButton", this) as Button;
			setButtonBindings(m_noButton, MessageBoxResult.No);
			
			if (m_cancelButton != null)
				m_cancelButton.Click -= new RoutedEventHandler(m_cancelButton_MouseButtonUp);

			m_cancelButton = Template.FindName("PART_CancelButton", this) as Button;
			setButtonBindings(m_cancelButton, MessageBoxResult.Cancel);

			m_BottomPanel = Template.FindName("PART_BottomPanel", this) as StackPanel;
			m_buttonPanel = Template.FindName("PART_ButtonPanel", this) as StackPanel;

            if (m_helpButton != null)
                m_helpButton.Click -= new RoutedEventHandler(m_okButton_MouseButtonUp);

            // This part is found as "HelpButton", without the PART_ prefix used for the others.
            m_helpButton = Template.FindName("HelpButton", this) as Button;

            UpdateHelpButton();
		}

        /// <summary>
        /// Switches between a visible button with Click attached and a collapsed one with it
        /// detached. The current Visibility decides which branch runs, so repeated calls don't
        /// attach the handler twice. For example, an empty topic on a visible button collapses it,
        /// and a later non-empty topic shows it again and attaches the handler.
        /// </summary>
        private void UpdateHelpButton()
        {
            if (m_helpButton != null)
            {
                m_helpButton.Content = Lang._to("MovieStudio.BaseWindow.Help", "Help", m_helpButton, Button.ContentProperty);
                if (m_helpButton.Visibility == Visibility.Visible)
                {
                    if (m_Helptopic.Length < 1)
                    {
                        m_helpButton.Visibility = Visibility.Collapsed;
                        m_helpButton.Click -= new RoutedEventHandler(HelpButton_Click);
                    }
                }
                else
                {
                    if (m_Helptopic.Length > 0)
                    {
                        m_helpButton.Visibility = Visibility.Visible;
                        m_helpButton.Click += new RoutedEventHandler(HelpButton_Click);
                    }
                } 
            }
        }

        /// <summary>
        /// Setting the topic after the template is applied updates the help button at once.
        /// </summary>
        public string HelpTopic
        {
            get { return m_Helptopic; }
            set
            {
                m_Helptopic = value;
                UpdateHelpButton();
            }
        }

		#endregion

		#region Event handlers
		/// <summary>
		/// With several CanClose subscribers, the multicast call returns only the last one's
		/// result, and that result alone decides.
		/// </summary>
		protected virtual void m_okButton_MouseButtonUp(object sender, RoutedEventArgs e)
		{
			if (CanCloseHandler != null)
				if (!CanCloseHandler(false))
					return;

			DialogResult = true;
			Result = MessageBoxResult.OK;
			Close();
		}

		protected virtual void m_yesButton_MouseButtonUp(object sender, RoutedEventArgs e)
		{
			if (CanCloseHandler != null)
				if (!CanCloseHandler(false))
					return;

			DialogResult = true;
			Result = MessageBoxResult.Yes;
			Close();
		}

		/// <summary>
		/// No and Cancel report an aborted close to CanClose and set DialogResult to false.
		/// </summary>
		protected virtual void m_noButton_MouseButtonUp(object sender, RoutedEventArgs e)
		{
			if (CanCloseHandler != null)
				if (!CanCloseHandler(true))
					return;

			DialogResult = false;
			Result = MessageBoxResult.No;
			Close();
		}

		protected virtual void m_cancelButton_MouseButtonUp(object sender, RoutedEventArgs e)
		{
			if (CanCloseHandler != null)
				if (!CanCloseHandler(true))
					return;

			DialogResult = false;
			Result = MessageBoxResult.Cancel;
			Close();
		}
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            // Passes the current topic to the main window's help display.
            MainWindow.Instance.ShowHelp(m_Helptopic);
		}
		#endregion

		#region Public Property.
		public MessageBoxResult Result { get; set; }
		#endregion

		/// <summary>
		/// Does nothing before the template has supplied the OK button. A value set here takes the
		/// place of the DefaultButton binding on IsDefault.
		/// </summary>
		protected void setOkButtonAsDefault(bool bIsDefault)
		{
			if (m_okButton == null)
				return;

			m_okButton.IsDefault = bIsDefault;
		}

		/// <summary>
		/// Gets or sets the default button.
		/// </summary>
		/// <value>The default button.</value>
		public MessageBoxResult DefaultButton
		{
			get {return (MessageBoxResult)GetValue(DefaultButtonProperty); }
			set {SetValue(DefaultButtonProperty, value); }
		}

		/// <summary>
		/// Gets or sets the dialog buttons.
		/// </summary>
		/// <value>The dialog buttons.</value>
		public MessageBoxButton DialogButtons
		{
			get { return (MessageBoxButton)GetValue(DialogButtonsProperty); }
			set { SetValue(DialogButtonsProperty, value); }
		}

		/// <summary>
		/// Gets or sets the content to be displayed at the bottom left of the dialog.
		/// </summary>
		[Description("Gets or sets the content to be displayed at the bottom left of the dialog.")]
		[Category("Layout")]
		public object BottomContent
		{
			get { return GetValue(BottomContentProperty); }
			set { SetValue(BottomContentProperty, value); }
		}

		/// <summary>
		/// Registers the gesture with this window as its target, passing null for the last
		/// argument.
		/// </summary>
		protected override bool AddShortCut(KeyGesture gesture, string sCommand)
		{
			return AddShortCut(this, gesture, sCommand, null);
		}
	}
}
