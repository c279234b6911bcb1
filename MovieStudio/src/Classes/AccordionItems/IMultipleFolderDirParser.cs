namespace MovieStudio.Classes.AccordionItems
{
   using System;

   /// <summary>
   /// Parser that collects items from several folder pairs, each added with its parser type.
   /// </summary>
   public interface IMultipleFolderDirParser : IDisposable
   {
      void ParserInitInitial ();
      void SetListener (IDirParserListener listener);
      void addUriPair (Peru.Uri primaryUri, Peru.Uri secondaryUri, ThemesEffectsOverlayParser.ParserType type);
      void Start ();
   }
}
