/*
 * Shared base for audio effect wrappers; it only passes the native pointer up.
 */
using System;

namespace MovieStudio.Interop.ItemData
{
    public class AudioEffect : XmlSerializable
    {
        public AudioEffect(IntPtr _instance) : base(_instance)
        {
        }
    }
}
