/*
 * Chooses the encoder implementation from the media format subtype selected in the output data. A
 * Blu-ray or DVD burn subtype gets a burning encoder that also receives the burning data. Any
 * other subtype gets the plain ProjectEncoder, built from the output data alone.
 */
using System.Windows;

using MovieStudio.Classes;
using MovieStudio.Dialogs;
using MovieStudio.Interop;
using MovieStudio.Output;


namespace MovieStudio.Output.Classes
{
  public class EncoderProgressFactory
  {
    private static bool isDvdProject(OutputPageData data)
    {
      return data.SelectedMediaFormat.MediaFormatSubType == Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.msf_burnDVD;
    }

    private static bool isBlurayProject(OutputPageData data)
    {
      return data.SelectedMediaFormat.MediaFormatSubType == Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.msf_burnBluray;
    }

    public static IProjectEncoder CreateEncoder(OutputPageData data, Adav.classes.BurningData burningData)
    {
      if (isBlurayProject(data))
      {
        return new ProjectEncoderBluray(data, burningData);
      }
      if (isDvdProject(data))
      {
        return new ProjectEncoderDVD(data, burningData);
      }

      // Fallback for every subtype that is neither msf_burnBluray nor msf_burnDVD; burningData is
      // not passed on here.
      return new ProjectEncoder(data);
    }
  }
}
