/*
 * A VideoEncoder that carries the ConverterProgressItem given at construction; only this class or
 * a subclass can replace Item.
 */
using System;
using MovieStudio.Interop.Video;

namespace MovieStudio.Convert.Classes
{
    public class ConverterVideoEncoder : VideoEncoder
    {
        public ConverterProgressItem Item { get; protected set; }

        public ConverterVideoEncoder(ConverterProgressItem item)
        {
            Item = item;
        }
    }
}
