/*
 * Callbacks a parser calls with each theme, effect or overlay it finds. Theme and effect items
 * come with the BackgroundWorker making the call, overlays come only with their type, and
 * OnParserCompleted carries no data.
 */
namespace MovieStudio.Classes.AccordionItems
{
   using MovieStudio.Interop.EffectXml;
   using MovieStudio.Interop.ThemeXml;
   using System.ComponentModel;

   /// <summary>
   /// Receives the themes, effects and overlays a ThemesEffectsOverlayParser finds.
   /// </summary>
   public interface IMixedThemeEffectOverlayParserListener : IDirParserListener
   {
      void AddThemeXmlbasedItem (ThemeXml xml, BackgroundWorker w);
      void AddEffectXmlbasedItem (EffectXml xml, BackgroundWorker w);
      void AddOverlaybasedItem (OverlayPreviewItem.OverlayType type);
      void OnParserCompleted ();
   }
}
