/*
 * Lets the user pick a color by pressing or dragging over the control's background image, and
 * marks the chosen spot with a cross element. A press or drag reads the opaque pixel under the
 * mouse, stores it and moves the cross to the mouse. Setting SelectedColor in code searches the
 * image for the nearest pixel and moves the cross there; a resize repeats that search. Both paths
 * raise PropertyChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.ComponentModel;
using System.Linq;

namespace Common
{    
    public partial class ColorPicker : UserControl, INotifyPropertyChanged
    {
        public static readonly string SelectedColorPropertyName = "SelectedColor";       
        private bool m_bMouseDown;
        public event PropertyChangedEventHandler PropertyChanged;

        private void notifyPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The setter moves the cross to the nearest image pixel; the mouse path writes the field
        /// directly and keeps the cross at the mouse instead.
        /// </summary>
        private System.Drawing.Color m_selectedColor;
        public System.Drawing.Color SelectedColor
        {
            get { return m_selectedColor; }
            set 
            { 
                m_selectedColor = value;
                updateCrossByColor(m_selectedColor);

                notifyPropertyChanged(SelectedColorPropertyName);
            }
        }

        public ColorPicker()
        {
            InitializeComponent();
            
            m_bMouseDown = false;
        }


        /// <summary>
        /// Scans every pixel, reading 4 bytes each with stride PixelWidth * 4, and compares squared
        /// BGRA distance. The first pixel wins a tie, and index 0 is the default.
        /// </summary>
        private void updateCrossByColor(System.Drawing.Color m_selectedColor)
        {
            BitmapSource bmpSource = getBitmapSource();
            if (bmpSource == null)
                return;

            byte[] colorArray = new byte[bmpSource.PixelWidth * bmpSource.PixelHeight * 4];
            bmpSource.CopyPixels(colorArray, bmpSource.PixelWidth * 4, 0);

            double closestDistance = double.MaxValue;
            int nClosestIndex = 0;
            for (int i = 0; i < colorArray.Length; i += 4)
            {
                // Pixel Order is BGRA
                double dist =
                    (m_selectedColor.B - colorArray[i + 0]) * (m_selectedColor.B - colorArray[i + 0]) +
                    (m_selectedColor.G - colorArray[i + 1]) * (m_selectedColor.G - colorArray[i + 1]) +
                    (m_selectedColor.R - colorArray[i + 2]) * (m_selectedColor.R - colorArray[i + 2]) +
                    (m_selectedColor.A - colorArray[i + 3]) * (m_selectedColor.A - colorArray[i + 3]);

                if (dist < closestDistance)
                {
                    closestDistance = dist;
                    nClosestIndex = i;
                }
                    
            }

            // The divisions are integer math before the result is stored. With PixelWidth 100 and
            // index 820, the pixel number is 205, so Y is 2 and X is 205 - 200 = 5.
            double nImgCoordY = nClosestIndex / 4 / bmpSource.PixelWidth;
            double nRelativeImgCoordY = nImgCoordY / bmpSource.PixelHeight;
            double nImgCoordX = (nClosestIndex / 4 - nImgCoordY * bmpSource.PixelWidth);
            double nRelativeImgCoordX = nImgCoordX / bmpSource.PixelWidth;

            // Scales the relative pixel position to the control's size, then offsets by half the
            // cross size to center the cross on it.
            double nRelPosX = nRelativeImgCoordX * ActualWidth;
            double nRelPosY = nRelativeImgCoordY * ActualHeight;
            double x = nRelPosX - crossCanvas.Width / 2;
            double y = nRelPosY - crossCanvas.Height / 2 ;

            this.crossCanvas.Margin = new Thickness(x, y, 0, 0);
        }

        private BitmapSource getBitmapSource()
        {
            ImageBrush ib = Background as ImageBrush;
            if (ib == null)
                return null;

            return ib.ImageSource as BitmapSource;            
        }

        /// <summary>
        /// Maps the mouse to a pixel in proportion to the control size, clamped to the last row and
        /// column so the right or bottom edge stays inside the image.
        /// </summary>
        private void updatePixel()
        {            
            BitmapSource bmpSource = getBitmapSource();
            if (bmpSource == null)
                return;

            Point mPos = System.Windows.Input.Mouse.GetPosition(this);
            double nRelativeX = mPos.X / ActualWidth;
            double nRelativeY = mPos.Y / ActualHeight;

            int nImgCoordX = Math.Min((int)(bmpSource.PixelWidth * nRelativeX), bmpSource.PixelWidth-1);
            int nImgCoordY = Math.Min((int)(bmpSource.PixelHeight * nRelativeY), bmpSource.PixelHeight-1);
            CroppedBitmap cb = new CroppedBitmap(bmpSource, new Int32Rect(nImgCoordX, nImgCoordY, 1, 1));
            byte[] colorArray = new byte[4];
            cb.CopyPixels(colorArray, 4, 0);
            if (colorArray[3] != 255) // kick transparent pixels, otherwise all pixel outside the circle would be 'valid'
                return;            

            // FromArgb with three components yields an opaque color.
            m_selectedColor = System.Drawing.Color.FromArgb(colorArray[2], colorArray[1], colorArray[0]);
            notifyPropertyChanged(SelectedColorPropertyName);
            //  adjust cross position
            double x = mPos.X - crossCanvas.Width / 2;
            double y = mPos.Y - crossCanvas.Height / 2;
            this.crossCanvas.Margin = new Thickness(x, y, 0, 0);
        }

        /// <summary>
        /// Only drags that started with a press inside the control pick colors.
        /// </summary>
        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (!m_bMouseDown)
                return;
            updatePixel();      
        }

        private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {            
            m_bMouseDown = true;
            updatePixel();            
        }

        private void UserControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            m_bMouseDown = false;
        }

        /// <summary>
        /// Leaving the control ends the drag, so moving back in without a new press does not pick
        /// colors.
        /// </summary>
        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            m_bMouseDown = false;
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            updateCrossByColor(m_selectedColor);
        }                
    }
}
