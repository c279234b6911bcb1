/*
 * A popup that edits an item's duration in a timestamp panel: assigning Item loads its Duration,
 * and the panel's goto button writes back a clamped value, sets Result to true and closes. While
 * open, it hooks InputManager's PreProcessInput so that Escape, or a mouse press outside the
 * popup, closes it and cancels that input. The hook is added in OnOpened and removed in OnClosed
 * or the finalizer, and m_bHookRegistered keeps it from being removed twice.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using Ash_Lang2.Interop;
using MovieStudio.Controls;
using MovieStudio.Interop;

using MovieStudio.Interop.ItemData;

namespace MovieStudio.Dialogs
{
    /// <summary>
    /// Interaction logic for DurationPopup.xaml
    /// </summary>
    public partial class DurationPopup : NonTopMostPopup
    {
        /// <summary>
        /// True from OnOpened until UnregisterInputHook runs.
        /// </summary>
        private bool m_bHookRegistered;
        private ItemData m_data;

        /// <summary>
        /// Result starts false and becomes true only through the goto button, so an Escape or
        /// outside-click close leaves it false.
        /// </summary>
        public DurationPopup() { 
            InitializeComponent ();
            
            TimestampStackPanel.SetGotoButtonAsDefault( true );
            Result          = false;
            TimestampStackPanel.Label = Lang._("MovieStudio.DurationPopup.Duration", "Duration:");
            TimestampStackPanel.DisplayLabel = true;
            TimestampStackPanel.GotoButtonToolTip = Lang._("MovieStudio.DurationPopup.SetDuration", "Set Duration");
            VerticalOffset  = -12;
			HorizontalOffset   = 5;
		}
		
		~DurationPopup() 
		{
            UnregisterInputHook();
        }

        /// <summary>
        /// Receives all application input before routing while registered, so each branch first
        /// checks IsOpen; routed events are matched by their Name.
        /// </summary>
        private void OnPreProcessInputEvent (object sender, PreProcessInputEventArgs e)
        {
            if (e.StagingItem.Input.RoutedEvent.Name.Equals("PreviewKeyDown"))
            {
                // Get the Keyboard event arguments.
                KeyEventArgs key = e.StagingItem.Input as KeyEventArgs;
                if (key != null)
                {
                    if (this.IsOpen == true)
                    {
                        if (key.Key == Key.Escape)
                        {
                            // Needed in order to be able to exit this menu in template or track property mode.
                            this.IsOpen = false;
                            key.Handled = true;

                            // Cancel the routed event.
                            e.Cancel();
                        }
                    }
                }
            }

            if (e.StagingItem.Input.RoutedEvent.Name.Equals("MouseDown"))
            {
                if (this.IsOpen == true)
                {
                    // A press outside the popup closes it and cancels the input, so that press
                    // never reaches the control underneath.
                    if (this.IsMouseOver == false)
                    {
                        this.IsOpen = false;
                        e.StagingItem.Input.Handled = true;

                        e.Cancel();
                    }
                }
            }
        }

        #region Properties
        /// <summary>
        /// The setter reads value.Duration at once; the goto handler also depends on m_data, so
        /// Item must be set before confirming.
        /// </summary>
        public ItemData Item
        {
            get { return m_data; }
            set { 
                m_data      = value;
				TimestampStackPanel.Timestamp   = m_data.Duration;                
            }
        }

        public bool Result
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Hides the base property with new; the 3-pixel right and bottom margin leaves room for
        /// the drop shadow effect.
        /// </summary>
        public new bool AllowsTransparency
        {
            get
            {
                return base.AllowsTransparency;
            }
            set
            {
                base.AllowsTransparency = value;
                // Need to adjust the margin / Alignment of panel containing the border otherwise
                // the dropshadow will not appear.
                if (value)
                {
                    SubMenu.Margin = new Thickness(0, 0, 3, 3);
                    SubMenu.SnapsToDevicePixels = true;

                    SubMenuBorder.Effect = (System.Windows.Media.Effects.Effect)this.FindResource("PopupDropShadowStyle");
                }
                else
                {
                    SubMenu.Margin = new Thickness(0, 0, 0, 0);
                    SubMenu.SnapsToDevicePixels = false;

                    SubMenuBorder.Effect = null;
                }
            }
        }

        #region Event handling
        /**
		 * On Opened event,
		 * Register for preview input events
		 * 
		 **/
        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);

            // Dispatcher.Invoke runs the registration synchronously on the popup's dispatcher
            // thread.
            this.Dispatcher.Invoke( 
                () =>
                {
                    InputManager.Current.PreProcessInput += new PreProcessInputEventHandler(OnPreProcessInputEvent);
                    m_bHookRegistered = true;
                });
        }

        /**
		 * Unregister from preview input events
		 * 
		 **/
        private void UnregisterInputHook()
        {
            // Allows OnClosed and the finalizer to both call this while detaching only once.
            if (false == m_bHookRegistered)
                return;
            m_bHookRegistered = false;
            
            this.Dispatcher.Invoke(
                () =>
                {
                    InputManager.Current.PreProcessInput -= new PreProcessInputEventHandler(OnPreProcessInputEvent);
                });
        }

        /**
		 * On Closed
		 * Unregister from preview input events
		 **/
        protected override void OnClosed(EventArgs e)
        {
            UnregisterInputHook();

            base.OnClosed(e);
        }

        /// <summary> ends input by confirmation via Goto Button</summary>
        private void TimestampStackPanel_OnGotoButtonClicked(object sender, EventArgs e)
        {
            // For a ThemeItemData with MinimumDuration 0.5, an entry of 0.2 becomes 0.5; other
            // items use a floor of 0.1. If the maximum cannot be overwritten and the suggested
            // maximum is 3, an entry of 5 becomes 3.
            double minDuration = 0.1;
            ThemeItemData t = m_data as ThemeItemData;
            if (t != null)
            {
                minDuration = Math.Max(0.1, t.MinimumDuration);
            }
            double newDuration = Math.Max(TimestampStackPanel.Timestamp, minDuration);
            if (m_data.MaxDurationCanBeOverwritten())
            {
                m_data.Duration = newDuration;
            }
            else 
            {
                m_data.Duration = Math.Min(m_data.GetSuggestedMaximumAllowedDuration(), newDuration);
            }
			Result          = true;
			IsOpen = false;
        }

        /// <summary>
        /// Second Escape path, used when the key reaches the popup itself.
        /// </summary>
        private void Popup_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Escape) && IsOpen)
            {
                this.IsOpen = false;
            }
        }
        #endregion
    }
}
