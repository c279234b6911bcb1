/*
 * Makes a deep copy by serialising the object into a memory stream with BinaryFormatter and
 * deserialising it back.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace Common
{
    public class ObjectCloner
    {
        /// <summary>
        /// The check uses the static type T, not the runtime type. Because it runs before the null
        /// check, a null of a non-serializable T still throws. Every object reachable from source
        /// must also be serializable, or Serialize throws.
        /// </summary>
        public static T Clone<T>(T source)
        {
            // check if the type is serializable
            if (!typeof(T).IsSerializable)
            {
                throw new Exception("object must be serializable to be cloned");
            }

            // check if the object is null
            if (Object.ReferenceEquals(source, null))
            {
                return default(T);
            }

            // clone
            BinaryFormatter formatter = new BinaryFormatter();
            Stream stream = new MemoryStream();
            using (stream)
            {
                formatter.Serialize(stream, source);
                // Rewinds the stream so deserialisation reads from the start.
                stream.Seek(0, SeekOrigin.Begin);
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
