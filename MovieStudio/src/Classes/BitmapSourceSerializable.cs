/*
 * Lets a WPF BitmapSource take part in .NET serialization. The image field is marked
 * NonSerialized, and the serialization callbacks put a byte array of JPEG data in its place.
 * OnSerializing encodes the image just before writing and OnSerialized drops the bytes afterwards.
 * OnDeserialized decodes the bytes back into Source and drops them again, so the byte field holds
 * data only during a serialization pass. The round trip loses detail because it uses JPEG at
 * quality level 80.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;




namespace MovieStudio.Classes
{
    [Serializable()]
    public class BitmapSourceSerializable
    {
        [NonSerialized()]
        protected BitmapSource m_source;
        
        /// <summary>
        /// Non-null only between OnSerializing and OnSerialized, or after reading until
        /// OnDeserialized has run.
        /// </summary>
        private byte[] m_SerializedImageData;

        public BitmapSourceSerializable(BitmapSource source)
        {
            m_source = source;
        }

        public BitmapSource Source
        {
            get
            {
                return m_source;
            }

            set
            {
                m_source = value;
            }
        }

        [System.Runtime.Serialization.OnSerializing()]
        public void createSerializableImageCacheField(System.Runtime.Serialization.StreamingContext context)
        {
            // Reset first so that a null Source is written as no image data rather than as bytes
            // left over from an earlier pass.
            m_SerializedImageData = null;

            if (m_source != null)
            {
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
                {
                    JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                    encoder.QualityLevel = 80;
                    encoder.Frames.Add(BitmapFrame.Create(m_source));
                    encoder.Save(stream);
                    m_SerializedImageData = stream.ToArray();
                }
            }
        }

        [System.Runtime.Serialization.OnSerialized()]
        public void cleanupSerializableCacheField(System.Runtime.Serialization.StreamingContext context)
        {
            m_SerializedImageData = null;
        }

        [System.Runtime.Serialization.OnDeserialized()]
        public void createPreviewImageFromData(System.Runtime.Serialization.StreamingContext context)
        {
            // A null byte array, as written for a null Source, leaves Source null after reading.
            if (m_SerializedImageData != null)
            {
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream(m_SerializedImageData, false))
                {
                    JpegBitmapDecoder decoder = new JpegBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.Default);
                    // Only the first frame is used, and the clone is made inside the using block
                    // while the stream the decoder reads from is still open.
                    m_source = utils.createRealBitmapClone(decoder.Frames[0]);
                }

                GC.Collect();
                GC.WaitForPendingFinalizers();

                // Cleared after decoding so the encoded copy is not kept alongside the decoded
                // image.
                m_SerializedImageData = null;
            }
        }

    }
}
