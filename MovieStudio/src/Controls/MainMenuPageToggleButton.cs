/*
 * Toggle button for the main menu whose checked state is limited by its action. A GoToPage button
 * can be checked only by a click, and a timer unchecks it when the pointer is off it as an
 * interval ends. Buttons with other actions uncheck themselves right after being checked. The
 * timer ticks on a worker thread, so its work is posted to the dispatcher, and the finalizer stops
 * and disposes it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MovieStudio.Interfaces;
using System.Windows.Input;


namespace MovieStudio.Controls
{
    public class MainMenuPageToggleButton : ToggleButton, IMainMenuPageButton
    {
        /// <summary>
        /// Milliseconds between hover checks.
        /// </summary>
        private static readonly double UNCHECK_TIMEOUT = 5000;

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(ImageSource), typeof(MainMenuPageToggleButton), new PropertyMetadata(null));

        public static readonly DependencyProperty ToggleContentProperty =
            DependencyProperty.Register("ToggleContent", typeof(object), typeof(MainMenuPageToggleButton), new PropertyMetadata(null));

        private System.Timers.Timer m_uncheckTimer = null;

        public MainMenuPageToggleButton() : base()
        {
            m_uncheckTimer = new System.Timers.Timer(UNCHECK_TIMEOUT);

            // AutoReset is on, but the Elapsed handler stops the timer on each tick and restarts
            // it only while the pointer hovers.
            m_uncheckTimer.AutoReset = true;
            m_uncheckTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_uncheckTimer_Elapsed);
        }
        ~MainMenuPageToggleButton()
        {
            if (m_uncheckTimer != null)
            {
                m_uncheckTimer.Stop();
                m_uncheckTimer.Dispose();
            }
            m_uncheckTimer = null;
        }


        private void m_uncheckTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The finalizer sets the timer to null, so a tick arriving after it is ignored.
            if (m_uncheckTimer == null)
                return; //object doesn't exist anymore

            m_uncheckTimer.Stop();
            // Elapsed runs on a thread pool thread, while IsChecked, the mouse position and the
            // size must be read on the UI thread, hence the dispatcher call.
            this.Dispatcher.BeginInvoke((System.Action)
                delegate()
                {
                    // Already unchecked, e.g. by code, so nothing is left to do and the timer
                    // stays stopped.
                    if (IsChecked != true)
                        return;

                    //check if the mouse is over the button (hovering)
                    Point mousePosition = Mouse.GetPosition(this);
                    // The bounds include the edges: on a 100 x 40 button, a pointer at (100, 40)
                    // counts as hovering and one at (101, 20) does not.
                    bool bIsHovering = 
                        (mousePosition.X >= 0) && 
                        (mousePosition.Y >= 0) && 
                        (mousePosition.X <= this.ActualWidth) && 
                        (mousePosition.Y <= this.ActualHeight);

                    //only uncheck if the user is not hovering the button
                    if (!bIsHovering)
                        IsChecked = false;
                    else //retry so that we detect when they are no longer hovering
                        m_uncheckTimer.Start();
                }
            );
        }

        /// <summary>
        /// Only GoToPage buttons start the timer, and only when it is not already running.
        /// </summary>
        protected override void OnChecked(RoutedEventArgs e)
        {
            //no need to start the uncheck timer, we are just closing the menu
            if (ButtonAction == MainMenuControl.MainMenuAction.GoToPage &&
                m_uncheckTimer != null && !m_uncheckTimer.Enabled)
                m_uncheckTimer.Start();

            // The base call comes first, so Checked is raised before a non-GoToPage button resets
            // itself.
            base.OnChecked(e);

            //close all toggle buttons when any one of them is pressed (they're grouped)
            if (ButtonAction != MainMenuControl.MainMenuAction.GoToPage)
                IsChecked = false;
        }

        /// <summary>
        /// Stops a pending timer, so an uncheck leaves no stray tick behind.
        /// </summary>
        protected override void OnUnchecked(RoutedEventArgs e)
        {
            if (m_uncheckTimer != null)
            {
                //stop the timer when the button is toggled twice
                if (m_uncheckTimer.Enabled)
                    m_uncheckTimer.Stop();
            }

            base.OnUnchecked(e);
        }

        //make toggle buttons toggleable only through open/close menu buttons
        protected override void OnToggle()
        {
            // A click can check a GoToPage button but never uncheck it; buttons with other actions
            // toggle only from checked to unchecked.
            if (ButtonAction == MainMenuControl.MainMenuAction.GoToPage)
            {
                if (IsChecked != true)
                    base.OnToggle();
            }
            else if (IsChecked == true)
                base.OnToggle();
        }


        #region IMainMenuPageButton Members

        [Category("Layout"), Description("Gets or sets the action of the button.")]
        public MainMenuControl.MainMenuAction ButtonAction
        {
            get;
            set;
        }

        /// <summary>
        /// Explicit implementation that forwards to ToggleButton.IsChecked, so menu code using the
        /// interface drives the real checked state.
        /// </summary>
        Nullable<bool> IMainMenuPageButton.IsChecked
        {
            get { return IsChecked; }
            set { IsChecked = value; }
        }

        #endregion


        [Description("Gets or sets the icon of the button."), Category("Appearance")]
        public ImageSource Icon
        {
            get { return (ImageSource)this.GetValue(IconProperty); }
            set { this.SetValue(IconProperty, value); }
        }

        [Description("Gets or sets the content of the checked button."), Category("Appearance")]
        public object ToggleContent
        {
            get { return this.GetValue(ToggleContentProperty); }
            set { this.SetValue(ToggleContentProperty, value); }
        }
    }
}
