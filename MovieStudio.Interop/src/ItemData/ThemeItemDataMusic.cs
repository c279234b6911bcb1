/*
 * Theme music item that keeps two values in its own fields rather than in the native object: the
 * audio source duration and an audio-effect flag. Clone copies both explicitly, Compare orders by
 * duration after the base comparison, and the duration also serves as the suggested maximum.
 */
using System;
using Peru;

namespace MovieStudio.Interop.ItemData
{
    public class ThemeItemDataMusic: ThemeItemData
    {
        /// <summary>
        /// Starts at 0.0, so GetSuggestedMaximumAllowedDuration returns 0 until it is set.
        /// </summary>
        private double m_fAudioSourceDuration = 0.0;
        private bool m_bIsAudioEffect = false;

        public ThemeItemDataMusic(IntPtr _instance): base(_instance)
        {
        }

        public ThemeItemDataMusic() : base(IntPtr.Zero)
        {
            instance = createNativeClass("CThemeItemDataMusic");
        }

        public override ItemData Clone(bool bGenerateNewId)
        {
            ThemeItemDataMusic themeItemDataMusic = base.Clone(bGenerateNewId) as ThemeItemDataMusic;
            // Copied by hand because these are plain fields of this class.
            themeItemDataMusic.AudioSourceDuration = AudioSourceDuration;
            themeItemDataMusic.IsAudioEffect = IsAudioEffect;

            return themeItemDataMusic;
        }

        public override int Compare(ItemData other)
        {
            // compare first by base members
            int nCompareResult = base.Compare(other);
            if (nCompareResult != 0)
            {
                return nCompareResult;
            }

            ThemeItemDataMusic themeItemDataMusic = other as ThemeItemDataMusic;
            if (themeItemDataMusic == null)
            {
                // If other is not a music item, this item always compares as smaller.
                return -1;
            }

            // For example, 12.5 against 30.0 gives a negative result; IsAudioEffect plays no part
            // in the ordering.
            return AudioSourceDuration.CompareTo(themeItemDataMusic.AudioSourceDuration); 
        }

        public double AudioSourceDuration
        {
            get { return m_fAudioSourceDuration; }
            set{ m_fAudioSourceDuration = value; }
        }

        public bool IsAudioEffect {
            get { return m_bIsAudioEffect; }
            set { m_bIsAudioEffect = value; }
        }

        public override bool MaxDurationCanBeOverwritten()
        {
            return false;
        }

        public override double GetSuggestedMaximumAllowedDuration()
        {
            return m_fAudioSourceDuration;
        }
    }
}
