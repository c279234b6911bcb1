/*
 * Draws a bitmap as a nine-patch: the corners keep their size, the edges stretch along one axis
 * and the center stretches along both to fill the control. Whenever ImageSource or ScaleSizes
 * changes, the change callbacks cut the bitmap into nine cropped pieces cached in croppedImages,
 * and OnRender lays those pieces over the control's current size. Both properties are registered
 * with AffectsRender, so a change also schedules a new render after the cache is rebuilt. Pieces
 * with zero width or height are stored as null and skipped when drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Common
{
	/// <summary>
	/// Interaction logic for NinePatchImage.xaml
	/// </summary>
	public partial class NinePatchImage : UserControl
	{
		/// <summary>
		/// Holds the nine pieces in row order: index 0 is top-left, 4 the center and 8
		/// bottom-right; a null entry marks a zero-sized piece. Stays empty until an image is set.
		/// </summary>
		private List<ImageSource> croppedImages = new List<ImageSource>();

		public NinePatchImage()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Typed as BitmapSource because the slicing needs the source's PixelWidth and PixelHeight.
		/// </summary>
		public BitmapSource ImageSource
		{
			get
			{
				return (BitmapSource)base.GetValue(NinePatchImage.SourceProperty);
			}
			set
			{
				base.SetValue(NinePatchImage.SourceProperty, value);
			}
		}

		/// <summary>
		/// Left, Top, Right and Bottom give the widths of the fixed borders, read as bitmap pixels
		/// when slicing and as layout units when drawing; each is capped at the bitmap's size.
		/// </summary>
		public Thickness ScaleSizes
		{
			get
			{
				return (Thickness)base.GetValue(NinePatchImage.ScaleSizesProperty);
			}
			set
			{
				base.SetValue(NinePatchImage.ScaleSizesProperty, value);
			}
		}

		// Using a DependencyProperty as the backing store for ImageSource.
		// This enables animation, styling, binding, etc...
		public static readonly DependencyProperty SourceProperty =
			DependencyProperty.Register("ImageSource", typeof(BitmapSource),
				typeof(NinePatchImage), new FrameworkPropertyMetadata(null,
					FrameworkPropertyMetadataOptions.AffectsRender, OnImageSourceChanged));

		// Using a DependencyProperty as the backing store for ScaleSizes.
		// This enables animation, styling, binding, etc...
		public static readonly DependencyProperty ScaleSizesProperty =
			DependencyProperty.Register("ScaleSizes", typeof(Thickness),
				typeof(NinePatchImage), new FrameworkPropertyMetadata(new Thickness(0),
					FrameworkPropertyMetadataOptions.AffectsRender, OnScaleSizesChanged));

		/// <summary>
		/// Rebuilds the piece cache whenever the border sizes change, just as a new image does
		/// below.
		/// </summary>
		public static void OnScaleSizesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			NinePatchImage image = (NinePatchImage)d;
			image.updateGridSizesAndBitmapResource();
		}

		public static void OnImageSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			NinePatchImage image = (NinePatchImage)d;
			image.updateGridSizesAndBitmapResource();
		}

		/// <summary>
		/// Fits the nine pieces to ActualWidth and ActualHeight: corners keep the border sizes and
		/// the middle column and row take the rest, at least 1 unit. Example: a 100-wide control
		/// with left and right borders of 10 gives contentWidth 80 and vertical guidelines at 0,
		/// 10, 90 and 100.
		/// </summary>
		protected override void OnRender(DrawingContext dc)
		{
			base.OnRender(dc);

			if (ImageSource == null)
				return;

			BitmapSource backgroundImage = ImageSource;
			Thickness scaleSizes = ScaleSizes;

			if (ImageSource == null)
				return;

			/** Original bitmap dimensions. */
			double bitmapWidth = backgroundImage.PixelWidth;
			double bitmapHeight = backgroundImage.PixelHeight;

			/** Actual fixed border sizes in pixels. */
			double borderLeft = Math.Min(bitmapWidth, scaleSizes.Left);
			double borderRight = Math.Min(bitmapWidth, scaleSizes.Right);
			double borderTop = Math.Min(bitmapHeight, scaleSizes.Top);
			double borderBottom = Math.Min(bitmapHeight, scaleSizes.Bottom);

			/** Computed sizes of content areas. */
			double contentWidth = Math.Max(1, this.ActualWidth - borderLeft - borderRight);
			double contentHeight = Math.Max(1, this.ActualHeight - borderTop - borderBottom);

			/** Create a set of snapping lines. */
			GuidelineSet guidelines = new GuidelineSet();
			// Guidelines on every piece boundary snap the edges to device pixels, so adjacent
			// pieces meet on whole pixels.
			guidelines.GuidelinesX.Add(0);
			guidelines.GuidelinesX.Add(borderLeft);
			guidelines.GuidelinesX.Add(borderLeft + contentWidth);
			guidelines.GuidelinesX.Add(borderLeft + contentWidth + borderRight);
			guidelines.GuidelinesY.Add(0);
			guidelines.GuidelinesY.Add(borderTop);
			guidelines.GuidelinesY.Add(borderTop + contentHeight);
			guidelines.GuidelinesY.Add(borderTop + contentHeight + borderBottom);
			dc.PushGuidelineSet(guidelines);

			/** Draw the 9 parts of the whole new image. */
			if (croppedImages[0] != null)
				dc.DrawImage(croppedImages[0], new Rect(0, 0, borderLeft, borderTop));
			if (croppedImages[1] != null)
				dc.DrawImage(croppedImages[1], new Rect(borderLeft, 0, contentWidth, borderTop));
			if (croppedImages[2] != null)
				dc.DrawImage(croppedImages[2], new Rect(borderLeft + contentWidth, 0, borderRight, borderTop));

			if (croppedImages[3] != null)
				dc.DrawImage(croppedImages[3], new Rect(0, borderTop, borderLeft, contentHeight));
			if (croppedImages[4] != null)
				dc.DrawImage(croppedImages[4], new Rect(borderLeft, borderTop, contentWidth, contentHeight));
			if (croppedImages[5] != null)
				dc.DrawImage(croppedImages[5], 
					new Rect(borderLeft + contentWidth, borderTop, borderRight, contentHeight));

			if (croppedImages[6] != null)
				dc.DrawImage(croppedImages[6], new Rect(0, borderTop + contentHeight, borderLeft, borderBottom));
			if (croppedImages[7] != null)
				dc.DrawImage(croppedImages[7],
					new Rect(borderLeft, borderTop + contentHeight, contentWidth, borderBottom));
			if (croppedImages[8] != null)
				dc.DrawImage(croppedImages[8], 
					new Rect(borderLeft + contentWidth, borderTop + contentHeight, borderRight, borderBottom));

			// Removes the guideline set pushed above so it does not apply to later drawing on this
			// context.
			dc.Pop();
		}

		/// <summary>
		/// This method has to get called each time the scaling sizes or the source image changes.
		/// It rebuilds the cached bitmap parts of the image.
		/// </summary>
		private void updateGridSizesAndBitmapResource()
		{
			BitmapSource backgroundImage = ImageSource;
			Thickness scaleSizes = ScaleSizes;

			// Without an image the previous cache is left as it was.
			if (backgroundImage == null)
				return;

			/** Original bitmap dimensions. */
			int bitmapWidth = backgroundImage.PixelWidth;
			int bitmapHeight = backgroundImage.PixelHeight;

			/** Fixed border sizes in pixels. */
			int fixedLeft = (int)Math.Min(bitmapWidth, scaleSizes.Left);
			// Like the left border, each border is capped at the bitmap size and its fraction cut
			// off, so 10.7 becomes 10.
			int fixedRight = (int)Math.Min(bitmapWidth, scaleSizes.Right);
			int fixedTop = (int)Math.Min(bitmapHeight, scaleSizes.Top);
			int fixedBottom = (int)Math.Min(bitmapHeight, scaleSizes.Bottom);

			/** Computed sizes of content areas. */
			int contentWidth = bitmapWidth - fixedLeft - fixedRight;
			// Example: a 30 by 20 bitmap with all borders 10 gives contentWidth 10 and
			// contentHeight 0, so the three middle-row pieces become null and only the top and
			// bottom rows are drawn.
			int contentHeight = bitmapHeight - fixedTop - fixedBottom;

			/** Define the parts to cut out. */
			croppedImages.Clear();
			// Pieces are added in the row order OnRender expects, each cut at offsets derived from
			// the borders.
			croppedImages.Add(createCroppedBitmap(0, 0, fixedLeft, fixedTop));
			croppedImages.Add(createCroppedBitmap(fixedLeft, 0, contentWidth, fixedTop));
			croppedImages.Add(createCroppedBitmap(fixedLeft + contentWidth, 0, fixedRight, fixedTop));
			croppedImages.Add(createCroppedBitmap(0, fixedTop, fixedLeft, contentHeight));
			croppedImages.Add(createCroppedBitmap(fixedLeft, fixedTop, contentWidth, contentHeight));
			croppedImages.Add(createCroppedBitmap(fixedLeft + contentWidth, fixedTop, fixedRight, contentHeight));
			croppedImages.Add(createCroppedBitmap(0, fixedTop + contentHeight, fixedLeft, fixedBottom));
			croppedImages.Add(createCroppedBitmap(fixedLeft, fixedTop + contentHeight, contentWidth, fixedBottom));
			croppedImages.Add(createCroppedBitmap(fixedLeft + contentWidth, fixedTop + contentHeight, 
				fixedRight, fixedBottom));
		}

		/// <summary>
		/// Returns null for an empty width or height so no zero-sized crop is created; OnRender
		/// treats null as nothing to draw.
		/// </summary>
		private ImageSource createCroppedBitmap(int x, int y, int w, int h)
		{
			if (w == 0 || h == 0)
				return null;

			CroppedBitmap bitmap = new CroppedBitmap(ImageSource, new Int32Rect(x, y, w, h));

			/** This one does the trick to stop bilinear from destroying our content. */
			bitmap.SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);

			return bitmap;
		}
	}
}
