/*
 * Plain data holder with settable properties for a frame rate as numerator and denominator, two
 * flags, maximum video size and audio channel count.
 */
namespace MovieStudio.Classes
{
    public class DisplaySettings
    {
        public int FrameRateNum { get; set; }
        public int FrameRateDen { get; set; }
        public bool Is169 { get; set; }
        public bool IsPal { get; set; }
        public int MaxVideoWidth { get; set; }
        public int MaxVideoHeight { get; set; }
        public int AudioChannelCount { get; set; }
    }
}
