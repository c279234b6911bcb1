// Stand-in for the FreeImageAPI image library: System.Drawing loads and rescales the picture.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace FreeImageAPI
{
	public enum FREE_IMAGE_FILTER
	{
		FILTER_BICUBIC,
	}

	public class FreeImageBitmap : IDisposable
	{
		private Bitmap bitmap;

		public FreeImageBitmap(string filename)
		{
			using (Image image = Image.FromFile(filename))
			{
				bitmap = new Bitmap(image);
			}
		}

		public int Width
		{
			get { return bitmap.Width; }
		}

		public int Height
		{
			get { return bitmap.Height; }
		}

		public void Rescale(Size newSize, FREE_IMAGE_FILTER filter)
		{
			Bitmap scaled = new Bitmap(newSize.Width, newSize.Height);
			using (Graphics g = Graphics.FromImage(scaled))
			{
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				g.DrawImage(bitmap, 0, 0, newSize.Width, newSize.Height);
			}
			bitmap.Dispose();
			bitmap = scaled;
		}

		/// <summary>A copy of the picture; the caller disposes it.</summary>
		public Bitmap ToBitmap()
		{
			return new Bitmap(bitmap);
		}

		public void Dispose()
		{
			bitmap.Dispose();
		}
	}
}
