/*
 * Holds a BitmapSource that cannot be serialized directly. Just before serialization it encodes
 * the image into a JPEG byte array, clears the array afterwards, and on deserialization decodes
 * the bytes back into a bitmap.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace MovieStudio.Classes
{
	[Serializable]
	public class BitmapSourceSerializable 
	{
		[NonSerialized]
		protected BitmapSource m_source = null;
		private Byte[] m_SerializedImageData = null;

		public BitmapSourceSerializable(BitmapSource source)
		{
			m_source = source;
		}

		public BitmapSource Source
		{
			get { return m_source; }
			set { m_source = value; }
		}

		[System.Runtime.Serialization.OnSerializing]
		public void createSerializableImageCacheField(System.Runtime.Serialization.StreamingContext context)
		{
			m_SerializedImageData = null;
			if (m_source != null)
			{
				using (var stream = new MemoryStream())
				{
					// JPEG at quality 80 is lossy, so a restored image is not bit-identical to the
					// original.
					var bitmapEncoder = new JpegBitmapEncoder { QualityLevel = 80 };
					bitmapEncoder.Frames.Add(BitmapFrame.Create(m_source));
					bitmapEncoder.Save(stream);
					m_SerializedImageData = stream.ToArray();
				}
			}
		}

		[System.Runtime.Serialization.OnSerialized]
		public void cleanupSerializableCacheField(System.Runtime.Serialization.StreamingContext context)
		{
			m_SerializedImageData = null;
		}

		[System.Runtime.Serialization.OnDeserialized]
		public void createPreviewImageFromData(System.Runtime.Serialization.StreamingContext context)
		{
			if (m_SerializedImageData != null)
			{
				using (MemoryStream ms = new MemoryStream(m_SerializedImageData, false))
				{
					JpegBitmapDecoder decoder = new JpegBitmapDecoder(ms, BitmapCreateOptions.None, BitmapCacheOption.Default);
					// The decoded frame is cloned, and the stream that backed it is then disposed.
					m_source = utils.createRealBitmapClone(decoder.Frames[0]);
				}
				GC.Collect();
				GC.WaitForPendingFinalizers();
				m_SerializedImageData = null;
			}
		}
	}
}
