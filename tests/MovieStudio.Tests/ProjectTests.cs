/*
 * Checks that a clip keeps picture effects, audio effects and its subtitle apart, and that
 * Clone(true) carries all three. The clone is taken before the original is changed, so the later
 * asserts show that the copy kept its own effects while the original changed.
 */
using MovieStudio.Interop.ItemData;
using Xunit;

namespace MovieStudio.Tests
{
    /// <summary>Item data as the editors fill it and the engine keeps it (stubs/moviestudio_shared).</summary>
    public class ProjectTests
    {
        [Fact]
        public void ClipKeepsPictureEffectsAudioEffectsAndSubtitleApartAndCloneCarriesThem()
        {
            var video = new VideoItemData();
            video.Init(new Peru.Uri("file:///clip.avi"), 10);
            video.AddEffect(new VideoColorCorrectionEffect { Brightness = 0.25 });
            video.AddAudioEffect(new AudioVolumeChangeEffect { VolumeFactor = 1.5 });
            var equalizer = new AudioEqualizerEffect { Preset = AudioEqualizerEffect.PresetEnum.preset_rock };
            video.AddAudioEffect(equalizer);
            video.SubtitleItem = new SubtitleItem { URI = new Peru.Uri("file:///clip.srt"), StartOffsetSeconds = 1.5 };

            // After cloning, the volume effect is removed from the original and the equalizer gets
            // a band level of its own.
            var copy = (VideoItemData)video.Clone(true);
            video.RemoveAudioEffect(0);
            equalizer.SetDB(0, 3.3);

            Assert.Equal(1, copy.EffectCount);
            Assert.Equal(0.25, ((VideoColorCorrectionEffect)copy.GetEffect(0)).Brightness);
            Assert.Equal(2, copy.AudioEffectCount);
            Assert.Equal(1.5, ((AudioVolumeChangeEffect)copy.GetAudioEffect(0)).VolumeFactor);
            Assert.Equal(AudioEqualizerEffect.PresetEnum.preset_rock, ((AudioEqualizerEffect)copy.GetAudioEffect(1)).Preset);
            Assert.Equal("file:///clip.srt", copy.SubtitleItem.URI.ToString());
            Assert.Equal(1, video.EffectCount);
            // Setting a band level switches the preset to preset_custom, while the copy keeps
            // preset_rock. With the volume effect gone, the equalizer is now at index 0 of the
            // original.
            Assert.Equal(AudioEqualizerEffect.PresetEnum.preset_custom, ((AudioEqualizerEffect)video.GetAudioEffect(0)).Preset);
            Assert.Null(new VideoItemData().SubtitleItem);
        }
    }
}
