using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Common
{
    /// <summary>
    /// Base window that keeps a DPI scale factor for converting screen pixels from Windows Forms
    /// into WPF device independent units.
    /// </summary>
    public class AshWindowBase : Window
    {

        //works for in and out
        protected double m_DpiX;
        protected double m_DpiY;

        public AshWindowBase()
            : base()
        {
            // Factor of the first monitor only, e.g. 144 DPI gives 1.5; the Y factor is assumed
            // equal to X.
            m_DpiX = Peru.SystemInformation.GetMontiorDPI(0) / 96.0;
            m_DpiY = m_DpiX;
        }


        /// <summary>
        /// Translate Window from translation resource on loaded.
        /// <remarks>Attach to Loaded event</remarks>
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Eventargs</param>
        public void translateOnWindowLoaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Shows modal dialogs
        /// </summary>
        /// <param name="parent">parent window</param>
        /// <returns>True, if Dialog exited through OK button (DialogResult == true).</returns>
        public bool ShowModal(Window parent)
        {
            // Setting Owner before ShowDialog keeps the dialog above the parent; it is also hidden
            // from the taskbar.
            this.Owner = parent;
            ShowInTaskbar = false;

            var result = this.ShowDialog();
            // A null result (closed without setting DialogResult) counts as cancel.
            if (false == result.HasValue)
                return false;

            return result.Value;
        }

        /// <summary>
        /// Returns the first screen whose bounds contain the point, in physical pixels; null when
        /// none does and no fallback is requested.
        /// </summary>
        protected System.Windows.Forms.Screen findScreenForCoordinates(int nX, int nY, bool bReturnPrimaryScreenAsFallback)
        {
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                if (screen.Bounds.Contains(nX, nY))
                {
                    return screen;
                }
            }

            if (bReturnPrimaryScreenAsFallback)
            {
                return System.Windows.Forms.Screen.PrimaryScreen;
            }

            return null;
        }

        /// <summary>
        /// Moves and clips a saved window rectangle in pixels so it lies on a screen; off-screen
        /// windows go to the primary screen.
        /// </summary>
        protected void correctWindowCoordinates(ref int nX, ref int nY, ref int nWidth, ref int nHeight, bool bFitWindowToScreen = false)
        {
            var screen = findScreenForCoordinates(nX, nY, false);

            if (screen != null)
            {
                //window is on screen, correct if necessary
				if (bFitWindowToScreen)
                {
                    int nNewX;
                
                    // Largest X that keeps the right edge inside the working area, e.g. 1920 - 800
                    // = 1120, clamped to 0 for windows wider than the screen.
                    nNewX = screen.WorkingArea.Right - nWidth;
                    if (nNewX < 0) // window exceeds screen, thus resize to fit screen
                    {
                        nNewX = 0;
                    }
                    if (nX > nNewX ) // also check if window is in visible area completely
                    {
                        nX = nNewX;
                    }

                    int nNewY;

                    nNewY = screen.WorkingArea.Bottom - nHeight;
                    if (nNewY < 0) // window exceeds screen, thus resize to fit screen
                    {
                        nNewY = 0;
                    }
                    if (nY > nNewY) // also check if window is in visible area completely
                    {
                        nY = nNewY;
                    }
                }

                // Width and height are clipped so the window ends at the working area edge even
                // when not moved.
                nWidth = Math.Min(nWidth, screen.WorkingArea.Right - nX);
                nHeight = Math.Min(nHeight, screen.WorkingArea.Bottom - nY);
            }
            else
            {
                //eg window is not on any screen (because resolution changed etc) 

                nX = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Left;
                nY = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Top;
                if (bFitWindowToScreen)
                {
                    //we can just guess the screen here, use screen dimensions as fallback (may still be too large because display resolution was decreased)
                    nWidth = Math.Min(nWidth, Math.Max((int)this.MinWidth, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Right));
                    nHeight = Math.Min(nHeight, Math.Max((int)this.MinHeight, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Bottom));
                }
                else
                {
                    // Without fitting, a fixed 1024x768 size is used for windows that were off
                    // screen.
                    nWidth = 1024;
                    nHeight = 768;
                }
            }
        }

        /// <summary>
        /// Centers this window on its parent window. If parent is null, the screen is used.
        /// </summary>
        /// <param name="parent">Window relative to which this window is centered. If null, screen is used.</param>
        public void CenterOnParent(System.Windows.Window parent)
        {
            if (parent == null)
            {
                // Note: Using primary screen isn't very good on a 2-screen desktop/3-screen desktop
                // because windows are always shown on the primary screen.
                // This depends on the application that uses this function and whether or not it properly
                // passes a handle to the parent window.
                System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.PrimaryScreen;
                // Working area is in pixels, so it is divided by the DPI factor before centering
                // in WPF units.
                Left = screen.WorkingArea.X / m_DpiX + (screen.WorkingArea.Width /m_DpiX - Width) /2.0;
                Top = screen.WorkingArea.Y / m_DpiX +(screen.WorkingArea.Height /m_DpiX- Height) /2.0;
            }
            else
            {
                if (parent.WindowState == WindowState.Maximized)
                {
                    // Left and Top of a maximized parent, scaled to pixels, pick its screen; the
                    // primary screen is used if that point is on none.
                    var screen = findScreenForCoordinates((int)(parent.Left * m_DpiX), (int)(parent.Top * m_DpiY), true);

					Left = screen.WorkingArea.X / m_DpiX + (screen.WorkingArea.Width / m_DpiX - Width) / 2.0;
					Top = screen.WorkingArea.Y / m_DpiX + (screen.WorkingArea.Height / m_DpiX - Height) / 2.0;
                }
                else
                {
                    //centers the dialog to its GUI window of origin
                    //@important this must be double otherwise we loose info!
                    double parentLeft = parent.Left;
                    double parentTop = parent.Top;
                    double parentWidth = parent.Width;
                    double parentHeight = parent.Height;

                    double ownW = this.ActualWidth;
                    double ownH = this.ActualHeight;

                    // ActualWidth is 0 before layout, so the requested Width is used; if that is
                    // NaN (auto size) 0 is used, centering the top-left corner.
                    if (Math.Abs(ownW) < double.Epsilon)
                        ownW = Width;
                    if (Math.Abs(ownH) < double.Epsilon)
                        ownH = Height;

                    if (double.IsNaN(ownW))
                        ownW = 0;
                    if (double.IsNaN(ownH))
                        ownH = 0;

                    Left = parentLeft + ((parentWidth - ownW) / 2);
                    Top = parentTop + ((parentHeight - ownH) / 2);
                }
            }
        }
    }
}
