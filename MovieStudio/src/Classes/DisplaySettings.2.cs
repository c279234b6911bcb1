namespace MovieStudio.Classes
{
    //	This class is used to temporary store the project settings.
    //	The user might change it in the options dialog in order to save CPU resources
    //	(using HD videos in the old computers with only 1 CPU core for example)
    //	but we store a version that is stored for saving the project separately.
    // because it is used for the project itself.
    public class DisplaySettings {
        /// <summary>
        /// The frame rate is stored as numerator over denominator, so 30000 and 1001 give about
        /// 29.97 fps; a denominator of 0 is not checked here.
        /// </summary>
        public int FrameRateNum {
            get;
            set;
        }

        public int FrameRateDen {
            get;
            set;
        }

        /// <summary>
        /// Play reads Is169 to set the preview's display aspect.
        /// </summary>
        public bool Is169 {
            get;
            set;
        }

        public bool IsPal {
            get;
            set;
        }

        public int MaxVideoWidth {
            get;
            set;
        }

        public int MaxVideoHeight {
            get;
            set;
        }

        public int AudioChannelCount {
            get;
            set;
        }
    }
}
