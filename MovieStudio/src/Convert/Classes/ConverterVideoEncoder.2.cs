/*
 * A VideoEncoder that carries the ConverterProgressItem passed in at construction.
 */
using System;
using MovieStudio.Interop.Video;

namespace MovieStudio.Convert.Classes
{
    public class ConverterVideoEncoder : VideoEncoder
    {
        public ConverterProgressItem Item { get; protected set; }

        public ConverterVideoEncoder(ConverterProgressItem item) : base()
        {
            Item = item;
        }

    }
}
