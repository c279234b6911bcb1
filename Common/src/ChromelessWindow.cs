/*
 * Makes a borderless window that the user drags by its client area and resizes from a band along
 * its edges, and adds a custom maximize. The mouse-down handler classifies the press point as an
 * edge, a corner or the interior and records the mode, the press point, the window origin and the
 * size. Mouse moves then apply the offset from that snapshot, capturing the mouse while dragging,
 * and mouse-up ends the drag. Positions and sizes are multiplied by m_DpiX or m_DpiY when compared
 * with PointToScreen values and divided again when written back to Left, Top, Width and Height.
 * Maximized fills the working area of the screen under the mouse and restores the saved bounds
 * when cleared.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Screen = System.Windows.Forms.Screen;

namespace Common
{
    public class ChromelessWindow : AshWindowBase
    {
        /// <summary>
        /// Backs Maximized. While it is set, no drag can start and the resize cursors are not
        /// shown.
        /// </summary>
        public bool _maximized;            
        public event EventHandler WindowMaximized;
        private Point mouseDownPoint;
        private Point startWindowPosition;
        /// <summary>
        /// Set on mouse-down, cleared on mouse-up; MouseMove uses it to choose between moving,
        /// resizing or releasing capture.
        /// </summary>
        private MouseDownMode mouseDownMode;
        private CursorResizePosition cursorResizePosition;
        /// <summary>
        /// Recorded in the same scaled units as the screen-space mouse delta, so they can be added
        /// to it directly.
        /// </summary>
        private double startWidth;
        private double startHeight;
        /// <summary>
        /// Despite the Point type, X holds the scaled Top and Y the scaled Left; the restore branch
        /// of Maximized reads them back in that order.
        /// </summary>
        private Point windowPostitionBeforeMaximized;
        private Size windowSizeBeforeMaximized;
        public bool Resizable { get; set; }
        public bool Moveable { get; set; }
        /// <summary>
        /// Zero lets a drag start anywhere in the interior; otherwise a drag only starts from a
        /// press at or above this Y offset.
        /// </summary>
        public double TopMovableArea { get; set; }
        public bool DontCaptureMouseEvents { get; set; }
        /// <summary>
        /// Width of the edge band, in window units, where a press resizes instead of moving.
        /// </summary>
        public double ResizeBorderSize { get; set; }

        private enum CursorResizePosition
        {
            None,
            TopLeft,
            Top,
            TopRight,
            Right,
            BottomRight,
            Bottom,
            BottomLeft,
            Left
        }

        private enum MouseDownMode
        {
            None,
            Resize,
            Move
        }

        /// <summary>
        /// The chromeless style is not applied here; subclasses call Init for it, and Resizable
        /// stays false until then.
        /// </summary>
        public ChromelessWindow()
        {
            Moveable = true;
            DontCaptureMouseEvents = false;

            // Handle window events
            this.MouseLeftButtonDown += new MouseButtonEventHandler(ChromelessWindow_MouseLeftButtonDown);
            this.MouseLeftButtonUp += new MouseButtonEventHandler(ChromelessWindow_MouseLeftButtonUp);
            this.MouseMove += new MouseEventHandler(ChromelessWindow_MouseMove);

            TopMovableArea = 0;

            mouseDownMode = MouseDownMode.None;
            windowPostitionBeforeMaximized = new Point(0, 0);
            windowSizeBeforeMaximized = new Size(0, 0);
            ResizeBorderSize = 20;
        }

        protected void Init()
        {
            // Chromeless settings
            ResizeMode = ResizeMode.CanMinimize;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Resizable = true;            
            _maximized = false;
        }

        /// <summary>
        /// Runs only when not maximized and the window is connected to a presentation source, which
        /// PointToScreen needs. The snapshot is taken even when the mode stays None.
        /// </summary>
        private void ChromelessWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_maximized && PresentationSource.FromVisual(this) != null)
            {
                Point pt = e.GetPosition(this);
                cursorResizePosition = getCursorPosition(pt);

                if (cursorResizePosition == CursorResizePosition.None)
                {
                    // Window moving
                    if (Moveable && (TopMovableArea == 0 || TopMovableArea >= pt.Y))
                        mouseDownMode = MouseDownMode.Move;
                }
                else
                {
                    // Window resizing
                    if (Resizable)
                    {
                        mouseDownMode = MouseDownMode.Resize;
                    }
                }

                // Snapshot of the mouse and the window origin in screen coordinates; every later
                // move is measured against these.
                mouseDownPoint = PointToScreen(e.GetPosition(this));
                startWindowPosition = PointToScreen(new Point(0, 0));
                startWidth = Width * m_DpiX;
                startHeight = Height * m_DpiY;
            }
        }

        private void ChromelessWindow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            mouseDownMode = MouseDownMode.None;
        }

        /// <summary>
        /// Corners are tested before edges so the overlap of two bands resolves to the diagonal.
        /// With ResizeBorderSize 20 and ActualWidth 300, the point (290, 5) is TopRight, and (150,
        /// 5) is Top.
        /// </summary>
        private CursorResizePosition getCursorPosition(Point position)
        {
            if (position.X < ResizeBorderSize && position.Y < ResizeBorderSize)
                return CursorResizePosition.TopLeft;

            if (position.X > ActualWidth - ResizeBorderSize && position.Y < ResizeBorderSize)
                return CursorResizePosition.TopRight;

            if (position.X < ResizeBorderSize && position.Y > ActualHeight - ResizeBorderSize)
                return CursorResizePosition.BottomLeft;

            if (position.X > ActualWidth - ResizeBorderSize && position.Y > ActualHeight - ResizeBorderSize)
                return CursorResizePosition.BottomRight;

            if (position.X < ResizeBorderSize)
                return CursorResizePosition.Left;

            if (position.Y < ResizeBorderSize)
                return CursorResizePosition.Top;

            if (position.X > ActualWidth - ResizeBorderSize)
                return CursorResizePosition.Right;

            if (position.Y > ActualHeight - ResizeBorderSize)
                return CursorResizePosition.Bottom;

            return CursorResizePosition.None;
        }

        /// <summary>
        /// Updates the cursor on every move. While dragging it captures the mouse so moves outside
        /// the window keep arriving, and once the mode is None it releases the capture, unless
        /// DontCaptureMouseEvents is set.
        /// </summary>
        private void ChromelessWindow_MouseMove(object sender, MouseEventArgs e)
        {
            if (PresentationSource.FromVisual(this) != null)
            {
                updateCursor(e.GetPosition(this));

                switch (mouseDownMode)
                {
                    case MouseDownMode.Resize:
                        if (!DontCaptureMouseEvents && Mouse.Captured != this)
                            Mouse.Capture(this);
                        handleResize(e.GetPosition(this), cursorResizePosition);
                        break;

                    case MouseDownMode.Move:
                        if (!DontCaptureMouseEvents && Mouse.Captured != this)
                            Mouse.Capture(this);
                        handleMoveWindow(e);
                        break;

                    case MouseDownMode.None:
                        if (!DontCaptureMouseEvents && Mouse.Captured == this)
                            Mouse.Capture(null);
                        break;
                }
            }
        }

        /// <summary>
        /// Falls back to the arrow whenever the window is maximized or not resizable.
        /// </summary>
        private void updateCursor(Point pt)
        {
            Cursor = Cursors.Arrow;

            if (!_maximized && Resizable)
            {
                CursorResizePosition curResizePos = getCursorPosition(pt);
                switch (curResizePos)
                {
                    case CursorResizePosition.None:
                        Cursor = Cursors.Arrow;
                        break;

                    case CursorResizePosition.TopLeft:
                    case CursorResizePosition.BottomRight:
                        Cursor = Cursors.SizeNWSE;
                        break;

                    case CursorResizePosition.TopRight:
                    case CursorResizePosition.BottomLeft:
                        Cursor = Cursors.SizeNESW;
                        break;

                    case CursorResizePosition.Top:
                    case CursorResizePosition.Bottom:
                        Cursor = Cursors.SizeNS;
                        break;

                    case CursorResizePosition.Right:
                    case CursorResizePosition.Left:
                        Cursor = Cursors.SizeWE;
                        break;
                }
            }
        }

        /// <summary>
        /// Measures the mouse offset from the press point in screen space and applies it to the
        /// starting size, so rounding does not build up over many moves. With startWidth 600 and a
        /// move of 50 to the right, Right sets Width to 650 / m_DpiX, never below MinWidth.
        /// </summary>
        private void handleResize(Point position, CursorResizePosition pos)
        {
            Vector moveDistanceWPF = Point.Subtract(PointToScreen(position), mouseDownPoint);
            Point newWindowPosWPF = Point.Add(startWindowPosition, moveDistanceWPF);  // for Left and Top props

            switch(pos)
            {
                case CursorResizePosition.Right:
                    Width = Math.Max(MinWidth * m_DpiX, startWidth + moveDistanceWPF.X) / m_DpiX;
                    break;

                case CursorResizePosition.Bottom:                
                    Height = Math.Max(MinHeight * m_DpiY, startHeight + moveDistanceWPF.Y) / m_DpiY;
                    break;

                // Top and Left change only while the new size stays above the minimum. Past it the
                // edge stops moving instead of pushing the window.
                case CursorResizePosition.Top:
                    // Top is a special case, because the window needs
                    // to move too.
                    if (MinHeight * m_DpiY < startHeight - moveDistanceWPF.Y)
                    {
                        Top = newWindowPosWPF.Y / m_DpiX;
                        Height = (startHeight - moveDistanceWPF.Y) / m_DpiY;
                    }
                    break;

                case CursorResizePosition.Left:
                    // Left is a special case, because the window needs
                    // to move too.
                    if (MinWidth * m_DpiX < startWidth - moveDistanceWPF.X)
                    {
                        Left = newWindowPosWPF.X / m_DpiX;
                        Width = (startWidth - moveDistanceWPF.X) / m_DpiY;
                    }
                    break;

                // Each corner is built from its two edges, so the move and clamp rules of each
                // edge still apply.
                case CursorResizePosition.BottomRight:
                    // Just the Bottom and Right part is enough, because
                    // they contain all necessary resize information.
                    handleResize(position, CursorResizePosition.Bottom);
                    handleResize(position, CursorResizePosition.Right);
                    break;

                case CursorResizePosition.BottomLeft:
                    // Special handling, because the left position info is contained
                    // in both pos values (TopLeft and BottomLeft).
                    // Left contains the logic to handle the moving
                    // the window correctly.
                    handleResize(position, CursorResizePosition.Bottom);
                    handleResize(position, CursorResizePosition.Left);
                    break;

                case CursorResizePosition.TopRight:
                    // Top does the same as Left (see above).
                    handleResize(position, CursorResizePosition.Top);
                    handleResize(position, CursorResizePosition.Right);
                    break;

                case CursorResizePosition.TopLeft:
                    handleResize(position, CursorResizePosition.Top);
                    handleResize(position, CursorResizePosition.Left);
                    break;
            }
        }

        /// <summary>
        /// The new origin is the starting origin plus the mouse offset. A start of (100, 100) and a
        /// move of (30, -10) gives (130, 90) before it is divided back into Left and Top.
        /// </summary>
        private void handleMoveWindow(MouseEventArgs e)
        {
            Vector moveDistanceWPF = Point.Subtract(PointToScreen(e.GetPosition(this)), mouseDownPoint);
            Point newWindowPos = Point.Add(startWindowPosition, moveDistanceWPF);
            Left = newWindowPos.X / m_DpiX;
            Top = newWindowPos.Y / m_DpiY;
        }

        /// <summary>
        /// Picks the screen whose bounds contain the mouse and falls back to the primary screen
        /// when none does.
        /// </summary>
        private Screen getScreenForMousePosition()
        {
            Point pos = Util.MousePosition;
            foreach (Screen s in Screen.AllScreens)
            {
                if (s.Bounds.Contains((int)pos.X, (int)pos.Y))
                {
                    return s;
                }
            }
            return Screen.PrimaryScreen;
        }

        /// <summary>
        /// Maximizing saves the scaled bounds and fills the working area of the screen under the
        /// mouse. Every other assignment, including setting true while already maximized, takes the
        /// restore branch. WindowMaximized is raised in both cases.
        /// </summary>
        public bool Maximized
        {
            get
            {
                return _maximized;
            }
            set
            {
                if (value == true && _maximized == false)
                {               
                    _maximized = true;                    
                    windowSizeBeforeMaximized = new Size(Width * m_DpiX, Height * m_DpiY);
                    windowPostitionBeforeMaximized = new Point(Top * m_DpiX, Left * m_DpiY);
                    Screen screen = getScreenForMousePosition();

                    // Uses WorkingArea rather than Bounds, so areas the system reserves on that
                    // screen are left uncovered.
                    Top = screen.WorkingArea.Top / m_DpiX;
                    Left = screen.WorkingArea.Left / m_DpiX;
                    Width = screen.WorkingArea.Width / m_DpiX;
                    Height = screen.WorkingArea.Height / m_DpiY;                  
                    if (WindowMaximized != null)
                        WindowMaximized(this, EventArgs.Empty);

                }
                else
                {                    
                    _maximized = false;                    
                    Top = windowPostitionBeforeMaximized.X / m_DpiX;
                    Left = windowPostitionBeforeMaximized.Y / m_DpiY;
                    Width = windowSizeBeforeMaximized.Width / m_DpiX;
                    Height = windowSizeBeforeMaximized.Height / m_DpiY;                    
                    if (WindowMaximized != null)
                        WindowMaximized(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Assigning false does nothing; only minimizing is handled here.
        /// </summary>
        public bool Minimized
        {
            get
            {
                return WindowState == WindowState.Minimized;
            }
            set
            {
                if (value)
                    WindowState = WindowState.Minimized;
            }
        }
    }
}
