using System;

namespace MovieStudio.Controls
{
    /// <summary>
    /// Video filter effects known to FilterEffectsProvider; stored as an int in
    /// VideoEffectItemData.FilterEffectType, where 0 means none.
    /// </summary>
    public enum FilterEffects
    {
        None,
        Color,
        Sharpen,
        OldMovie,
        Greyscale,
        Sepia,
        Inverse,
        Linoleum,
        Nightvision,
        Tvset,
        Water
    }

    /// <summary>
    /// Where an effect may be used: the video effects control, the effects timeline, or both.
    /// </summary>
    [Flags]
    public enum EffectDestinationControl
    {
        VideoEffectsControl = 1,
        EffectsTimeline = 2,
        BothControls = VideoEffectsControl | EffectsTimeline
    }
}
