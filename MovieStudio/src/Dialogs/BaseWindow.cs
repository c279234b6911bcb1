/*
 * Provides a chromeless dialog base that finds OK, Yes, No and Cancel buttons and two panels in
 * its control template, gives the buttons localized labels and binds their visibility, enabled
 * state and default status to DialogButtons and DefaultButton. Each button click first asks the
 * CanClose event for approval, then sets DialogResult and Result and closes. With BlurMainWindow
 * set, showing blurs the main window, and the first close is cancelled until the main window
 * background has been reverted; the callback then sets m_bShouldClose and calls Close again, which
 * takes the plain path. A help button is shown only while HelpTopic is non-empty and opens help
 * for that topic.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Interop;
using System.ComponentModel;

using Ash_Lang2.Interop;

using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Classes;
using MovieStudio.Classes.Valueconverter;

namespace MovieStudio.Dialogs
{
    /// <summary>
    /// General utility window for dialogs with a chromeless skin.
    /// </summary>
    [TemplatePart(Name = "PART_OKButton", Type = typeof(Button))]
    [TemplatePart(Name = "PART_YesButton", Type = typeof(Button))]
    [TemplatePart(Name = "PART_NoButton", Type = typeof(Button))]
    [TemplatePart(Name = "PART_CancelButton", Type = typeof(Button))]
    [TemplatePart(Name = "PART_BottomPanel", Type = typeof(StackPanel))]
    [TemplatePart(Name = "PART_ButtonPanel", Type = typeof(StackPanel))]
    public class  BaseWindow : ChromelessShortCutWindow
    {
        /// <summary>
        /// Used by OnClosing to trace the deferred second Close call.
        /// </summary>
        static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Return false to keep the dialog open; bIsAborted is true for No, Cancel and
        /// HandleOnCloseClicked and false for OK and Yes.
        /// </summary>
        public delegate bool BaseWindowCanCloseHandler(bool bIsAborted);
        /// <summary>
        /// With several subscribers, the multicast invocation yields only the last handler's return
        /// value.
        /// </summary>
        public event BaseWindowCanCloseHandler CanClose;

        /// <summary>
        /// Set once the main window background has been reverted, or at once when no blur applies;
        /// OnClosing lets a close go through only when this is set or blur is off.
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
        /// Set in OnContentRendered; the deferred close assigns DialogResult only when this is
        /// true.
        /// </summary>
        protected bool m_dialogWasShown;

        /// <summary>
        /// Defaults to OK; each button's IsDefault is bound to this through a converter built with
        /// that button's value.
        /// </summary>
        public static readonly DependencyProperty DefaultButtonProperty =
            DependencyProperty.Register("DefaultButton", typeof(MessageBoxResult), typeof(BaseWindow), new UIPropertyMetadata(MessageBoxResult.OK));

        /// <summary>
        /// Defaults to OKCancel; converters built with each button's value derive that button's
        /// Visibility and IsEnabled from it.
        /// </summary>
        public static readonly DependencyProperty DialogButtonsProperty =
            DependencyProperty.Register("DialogButtons", typeof(MessageBoxButton), typeof(BaseWindow), new UIPropertyMetadata(MessageBoxButton.OKCancel));

        public static readonly DependencyProperty BottomContentProperty =
            DependencyProperty.Register("BottomContent", typeof(object), typeof(BaseWindow), new PropertyMetadata(null));

        /// <summary>
        /// Points the default style key at BaseWindow, so WPF looks up the theme style keyed by
        /// this type.
        /// </summary>
        static BaseWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BaseWindow), new FrameworkPropertyMetadata(typeof(BaseWindow)));
        }

        public BaseWindow()
        {
            m_okButton = null;
            m_yesButton = null;
            m_noButton = null;
            m_cancelButton = null;
            m_helpButton = null;

            // Loaded is hooked here, so CenterOnParent runs each time the window loads.
            Init();
            Loaded += new RoutedEventHandler(BaseWindow_Loaded);
            AllowsTransparency = false;
            TopMovableArea = 80;
            Resizable = false;
            Moveable = true;
            BlurMainWindow = true;
            Result = MessageBoxResult.OK;

            // Falls back to the application resource "CommonDialogStyle.BaseWindow" only when no
            // style is set yet.
            if (Style == null)
            {
                Style = Application.Current.Resources["CommonDialogStyle.BaseWindow"] as Style;
            }
        }

        /// <summary>
        /// Detaches the click handlers from any template buttons still referenced and drops the
        /// part references.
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

        /// <summary>
        /// Returns true only when ShowDialog returns true; both false and null give false.
        /// </summary>
        public virtual bool HandleShowModal()
        {
            return ShowDialog() == true;
        }

        /// <summary>
        /// Declared with new, so this blur step runs only when the call is made through a
        /// BaseWindow-typed reference; a call through a Window reference goes straight to
        /// Window.ShowDialog.
        /// </summary>
        public new bool? ShowDialog()
        {
            if (BlurMainWindow && MainWindow.Instance != null)
            {
                MainWindow.Instance.BlurBackground();
            }
            return base.ShowDialog();
        }

        /// <summary>
        /// Sizes from the main window, not from parent: with a 1000x800 main window and MinSize
        /// 900x700, the dialog becomes 950x760; with MinSize 1000x700 it becomes 1000x760.
        /// </summary>
        public bool ShowModalFitToParent(Window parent, Size MinSize)
        {
            double width = MainWindow.Instance.Width * 0.95;
            double height = MainWindow.Instance.Height * 0.95;
            Width = Math.Max(width, MinSize.Width);
            Height = Math.Max(height, MinSize.Height);

            if (BlurMainWindow && MainWindow.Instance != null)
            {
                MainWindow.Instance.BlurBackground();
            }
            return base.ShowModal(parent);
        }

        /// <summary>
        /// Hides the base ShowModal with new, adding the same blur step as ShowDialog.
        /// </summary>
        public new bool ShowModal(Window parent)
        {
            if (BlurMainWindow && MainWindow.Instance != null)
            {
                MainWindow.Instance.BlurBackground();
            }
            return base.ShowModal(parent);
        }

        /// <summary>
        /// Centers on the owner only when both Width and Height are explicit, since NaN means the
        /// size is still automatic.
        /// </summary>
        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (Owner != null && !double.IsNaN(Width) && !double.IsNaN(Height))
            {
                CenterOnParent(Owner);
            }
        }

        /// <summary>
        /// F1 is registered only if the help button is visible at first render; a HelpTopic set
        /// later shows the button but adds no shortcut here.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            if (m_helpButton != null && m_helpButton.Visibility == Visibility.Visible)
            {
                AddShortCut(this, new KeyGesture(Key.F1), "Help", "");
            }
            m_dialogWasShown = true;
            base.OnContentRendered(e);
        }

        /// <summary>
        /// First pass with blur active: cancels the close and waits for RevertBackground; its
        /// callback sets m_bShouldClose and calls Close, whose second pass takes the else branch.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (BlurMainWindow && MainWindow.Instance != null && !m_bShouldClose)
            {
                e.Cancel = true;
                MainWindow.Instance.RevertBackground(new EventHandler((s1, e1) =>
                {
                    m_bShouldClose = true;
                    if (m_dialogWasShown)
                    {
                        // Derives DialogResult from Result: OK and Yes give true, any other value
                        // gives false.
                        DialogResult = (Result == MessageBoxResult.OK || Result == MessageBoxResult.Yes);
                    }
                    log.Info("start call close from BaseWindow after unblur of mainwindow");
                    Close();
                    log.Info("end call close from BaseWindow after unblur of mainwindow");
                }));
            }
            else
            {
                // Plain path, on the second pass or when blur is off: removes this window's
                // shortcuts, including any F1 added in OnContentRendered.
                m_bShouldClose = true;
                RemoveShortCutsOfObject(this);
                log.Info("Closing Dialog");
            }

            base.OnClosing(e);

            // Only when the close really proceeds: releases mouse capture and hands focus back to
            // a visible main window.
            if (!e.Cancel)
            {
                Mouse.Capture(null);
                if (MainWindow.Instance != null && MainWindow.Instance.IsVisible)
                {
                    MainWindow.Instance.Focus();
                }
            }
        }

        /// <summary>
        /// Does nothing for a missing template part or for None. Otherwise sets a localized label
        /// and the click handler matching btnValue, then binds Visibility, IsEnabled and IsDefault
        /// to this window's DialogButtons and DefaultButton, each converter built with btnValue.
        /// </summary>
        private void setButtonBindings(Button btn, MessageBoxResult btnValue)
        {
            if (btn == null || btnValue == MessageBoxResult.None)
                return;

            switch (btnValue)
            {
                case MessageBoxResult.OK:
                    btn.Content = Lang._to("MovieStudio.MessageBox.Ok", "OK", btn, ContentControl.ContentProperty);
                    btn.Click += new RoutedEventHandler(m_okButton_MouseButtonUp);
                    break;
                case MessageBoxResult.Yes:
                    btn.Content = Lang._to("MovieStudio.MessageBox.Yes", "Yes", btn, ContentControl.ContentProperty);
                    btn.Click += new RoutedEventHandler(m_yesButton_MouseButtonUp);
                    break;
                case MessageBoxResult.No:
                    btn.Content = Lang._to("MovieStudio.MessageBox.No", "No", btn, ContentControl.ContentProperty);
                    btn.Click += new RoutedEventHandler(m_noButton_MouseButtonUp);
                    break;
                case MessageBoxResult.Cancel:
                    btn.Content = Lang._to("MovieStudio.MessageBox.Cancel", "Cancel", btn, ContentControl.ContentProperty);
                    btn.Click += new RoutedEventHandler(m_cancelButton_MouseButtonUp);
                    break;
            }

            Binding visibilityBinding = new Binding("DialogButtons");
            visibilityBinding.Source = this;
            visibilityBinding.Converter = new MessageBoxButtonsToVisibilityConverter(btnValue);
            btn.SetBinding(UIElement.VisibilityProperty, visibilityBinding);

            Binding enabledBinding = new Binding("DialogButtons");
            enabledBinding.Source = this;
            enabledBinding.Converter = new MessageBoxButtonsToBooleanConverter(btnValue);
            btn.SetBinding(UIElement.IsEnabledProperty, enabledBinding);

            Binding defaultBinding = new Binding("DefaultButton");
            defaultBinding.Source = this;
            defaultBinding.Converter = new MessageBoxResultToBooleanConverter(btnValue);
            btn.SetBinding(Button.IsDefaultProperty, defaultBinding);
        }

        /// <summary>
        /// Click handlers on previously found buttons are removed before the parts are looked up
        /// again in the new template; any part that is absent stays null and setButtonBindings
        /// skips it.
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
            // Found by the name "HelpButton", not by a PART_ name, then shown or hidden by
            // UpdateHelpButton.
            m_helpButton = Template.FindName("HelpButton", this) as Button;
            UpdateHelpButton();
        }

        /// <summary>
        /// Acts only when the state changes: a visible button with an empty topic is collapsed and
        /// its click handler removed; a hidden button with a non-empty topic is shown and its
        /// handler added; in every other case nothing changes.
        /// </summary>
        private void UpdateHelpButton()
        {
            if (m_helpButton == null)
                return;

            m_helpButton.Content = Lang._to("MovieStudio.BaseWindow.Help", "Help", m_helpButton, ContentControl.ContentProperty);

            if (m_helpButton.Visibility == Visibility.Visible)
            {
                if (m_Helptopic.Length < 1)
                {
                    m_helpButton.Visibility = Visibility.Collapsed;
                    m_helpButton.Click -= new RoutedEventHandler(HelpButton_Click);
                }
            }
            else if (m_Helptopic.Length > 0)
            {
                m_helpButton.Visibility = Visibility.Visible;
                m_helpButton.Click += new RoutedEventHandler(HelpButton_Click);
            }
        }

        /// <summary>
        /// The setter re-runs UpdateHelpButton; before the template is applied m_helpButton is
        /// null, and OnApplyTemplate applies the topic later.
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

        /// <summary>
        /// OK, Yes, No and Cancel share one pattern: CanClose may veto, then DialogResult and
        /// Result are set before Close, so OnClosing sees the final Result.
        /// </summary>
        protected virtual void m_okButton_MouseButtonUp(object sender, RoutedEventArgs e)
        {
            if (CanClose != null && !CanClose(false))
                return;

            DialogResult = true;
            Result = MessageBoxResult.OK;
            Close();
        }

        protected virtual void m_yesButton_MouseButtonUp(object sender, RoutedEventArgs e)
        {
            if (CanClose != null && !CanClose(false))
                return;

            DialogResult = true;
            Result = MessageBoxResult.Yes;
            Close();
        }

        protected virtual void m_noButton_MouseButtonUp(object sender, RoutedEventArgs e)
        {
            if (CanClose != null && !CanClose(true))
                return;

            DialogResult = false;
            Result = MessageBoxResult.No;
            Close();
        }

        /// <summary>
        /// Public path for closing without a button: behaves like Cancel, passing true to CanClose
        /// and leaving Result at Cancel.
        /// </summary>
        public void HandleOnCloseClicked()
        {
            if (CanClose != null && !CanClose(true))
                return;

            DialogResult = false;
            Result = MessageBoxResult.Cancel;
            Close();
        }

        protected virtual void m_cancelButton_MouseButtonUp(object sender, RoutedEventArgs e)
        {
            if (CanClose != null && !CanClose(true))
                return;

            DialogResult = false;
            Result = MessageBoxResult.Cancel;
            Close();
        }

        /// <summary>
        /// EnsureHandle creates the native window handle if it does not exist yet, so ShowHelp
        /// always receives a handle.
        /// </summary>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            WindowInteropHelper helper = new WindowInteropHelper(this);
            IntPtr handle = helper.EnsureHandle();
            MainWindow.Instance.ShowHelp(handle, m_Helptopic);
        }

        /// <summary>
        /// Set to true in the constructor; when false, show and close skip blurring and the
        /// deferred close.
        /// </summary>
        protected bool BlurMainWindow
        {
            get;
            set;
        }

        /// <summary>
        /// Starts as OK, so a shown dialog closed without any button handler reports DialogResult
        /// true through the deferred close.
        /// </summary>
        public MessageBoxResult Result
        {
            get;
            set;
        }

        /// <summary>
        /// Sets IsDefault on the OK button directly instead of going through DefaultButton.
        /// </summary>
        protected void setOkButtonAsDefault(bool bIsDefault)
        {
            if (m_okButton == null)
                return;
            m_okButton.IsDefault = bIsDefault;
        }

        public MessageBoxResult DefaultButton
        {
            get { return (MessageBoxResult)GetValue(DefaultButtonProperty); }
            set { SetValue(DefaultButtonProperty, value); }
        }

        public MessageBoxButton DialogButtons
        {
            get { return (MessageBoxButton)GetValue(DialogButtonsProperty); }
            set { SetValue(DialogButtonsProperty, value); }
        }

        [Description("Gets or sets the content to be displayed at the bottom left of the dialog.")]
        [Category("Layout")]
        public object BottomContent
        {
            get { return GetValue(BottomContentProperty); }
            set { SetValue(BottomContentProperty, value); }
        }
    }
}
