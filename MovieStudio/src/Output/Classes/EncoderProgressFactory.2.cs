/*
 * Picks the encoder from the selected media format subtype. Blu-ray and DVD get disc encoders that
 * also receive the burning data, and any other subtype gets the plain ProjectEncoder built from
 * the output data alone. SelectedMediaFormat must be set, because both checks dereference it.
 */
using MovieStudio.Interop.Profile;
using MovieStudio.Classes;
using Ash_Inet2.Interop;
using Ash_Lang2.Interop;
using MovieStudio.Output.Profiles;
using Microsoft.Win32;

namespace MovieStudio.Output.Classes {
    public class EncoderProgressFactory {

        private static bool isDvdProject(OutputPageData data) {
            return data.SelectedMediaFormat.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.DVD;
        }

        private static bool isBlurayProject(OutputPageData data) {
            return data.SelectedMediaFormat.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.BLURAY;
        }

        public static IProjectEncoder CreateEncoder(OutputPageData data, MovieStudio.Adav.classes.BurningData burningData) {

            // A subtype matches at most one of these checks, so the order only decides which test
            // runs first.
            if (isBlurayProject(data)) {
                return new ProjectEncoderBluray(data, burningData);
            }
            if (isDvdProject(data)) {
                return new ProjectEncoderDVD(data, burningData);
            }
            // Here burningData is not used; only the output page data reaches the encoder.
            return new ProjectEncoder(data);

        }

    }
}
