/*
 * Callbacks a folder parser uses to clear a file list and to pre-check whether a Uri can be
 * handled.
 */
namespace MovieStudio.Classes.AccordionItems
{
   using MovieStudio.Interop.EffectXml;
   using Peru;

   public interface IDirParserListener
   {
      void ClearFileList ();
      bool GuessCanHandleFile (Uri uri);
   }
}
