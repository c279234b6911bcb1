/*
 * Internal get/set view of a text item's content, alignment and font settings. Three boolean
 * flags, paired by name with content alignment, font styles and font effects, let an editor check
 * whether each of those settings is available.
 */
namespace MovieStudio.Controls
{
   using MovieStudio.Interop.ItemData;

   internal interface ITextItemValueProvider
   {
      bool ContentAlignAvailable { get; }
      bool FontStylesAvailable { get; }
      bool FontEffectsAvailable { get; }

      MovieStudioAlign ContentAlign { get; set; }
      string Text { get; set; }
      string FontFamily { get; set; }
      int FontStyles { get; set; }
      int FontSize { get; set; }
      MovieStudioColor FontColor { get; set; }
      MovieStudio.Interop.ItemData.TextItemData.FontEffect Effect { get; set; }
   }
}
